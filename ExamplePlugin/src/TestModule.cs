using System;

using SolbeTec.GUI;
using SolbeTec.Plugins;
using SolbeTec.Core.Utils;
using global::CorePlugins.Attributes;

namespace SolbeTec.Plugins.ExamplePlugin
{
    [global::CorePlugins.Attributes.Module("Test module", "Example module")]

    //This is the actual module, we must inherit from IModule and IDisposable
    public class TestModule : IModule, IDisposable
    {
        #region IPluginPackage Members

        #region Basic required functions

        [PluginFunction("test_show_data", "", "Show some data from the test plugin", "command")]
        public object ShowData()
        {
            Log.WriteLine(eLog.Default, "12");
            return 12;
        }

        [PluginFunction("test_tick", "ide_tick", "Allows us to \"tick\" once a frame if required", "command")]
        public void Tick()
        {
        }

        [PluginFunction("process_data", "", "Process some data", "command")]
        public int ProcessData(int _a, int _b)
        {
            // Overflow wraps to a negative value unless the build checks arithmetic, e.g.
            // int.MaxValue + 1 gives int.MinValue.
            return (_a + _b);
        }

        #endregion

        //Disposable object
        public void Dispose()
        { 
            // SuppressFinalize stops the finalizer from running cleanup a second time after an
            // explicit dispose.
            Dispose(true);System.GC.SuppressFinalize(this);
        }

        //Non public version of dispose
        protected virtual void Dispose(bool disposing)
        { 
            // The flag makes repeated Dispose calls do nothing after the first.
            if(!disposed)
            { 
                disposed=true; 
            } 
        }
            
        ~TestModule() 
        {  
            // False means other managed objects may already be finalized, so they must not be
            // touched here.
            Dispose(false);
        }

        //If we have a GUI we need to initialise it (CALLED AFTER CONSTRUCTOR) so not in the contructor
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
        }

        public ModulePackage Package { get { return m_ide; } }

        private ModulePackage m_ide;
        private bool disposed;

        #endregion
    }
}
