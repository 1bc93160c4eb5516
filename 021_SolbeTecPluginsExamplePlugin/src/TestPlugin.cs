/*
 * Declares a package config whose single command is tied to TestModule; TestModule exposes
 * attribute-tagged functions, keeps the ModulePackage passed to its Initialise, and its disposal
 * only records a flag.
 */
using System;
using SolbeTec.Core.Utils;
using IDE.Core.Plugins;

using SolbeTec.Plugins.Attributes;


namespace SolbeTec.Plugins.ExamplePlugin
{
	public class TestPlugin : IPlugin
	{
		public PluginConfig Initialise ()
		{
			PluginConfig config = new PluginConfig ("TestPackage", "Standard Project Zeus Example package", false);
			// The command is linked to the TestModule type rather than an instance.
			config.AddCommand ("new_test_package", "new_project", "Create a new test package", "create", typeof(TestModule));


			return config;
		}
	}

	[ModuleName ("Test module", "Example module")]
	public class TestModule : IModule, IDisposable
	{

		[Function ("test_show_data", "", "Show some data from the test plugin", "command")]
		public object ShowData ()
		{
			Log.WriteLine (eLog.Developer, "12");
			return 12;
		}

		[Function ("test_tick", "ide_tick", "Allows us to \"tick\" once a frame if required", "command")]
		public void Tick ()
		{
            
		}

		[Function ("process_data", "", "Process some data", "command")]
		public int ProcessData (int _a, int _b)
		{
			// For example, 2 and 3 give 5; int addition wraps on overflow in the default unchecked
			// context.
			return _a + _b;
		}

		#region IDisposable Support

		public void Dispose ()
		{
			// Cleaning up using the IDisposable support
			Dispose (true);
			// Stops the finalizer from calling Dispose(false) after an explicit dispose.
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
			// This guard makes repeated Dispose calls no-ops.
			if (!disposed) {
				disposed = true;
			}
		}
		~TestModule ()
		{
			// Finalizer calls Dispose with the 'disposing' flag set to false
			Dispose (false);
		}
		#endregion

		private ModulePackage m_ide;
		private bool disposed = false;
		#region IModule implementation
		public void Initialise (ModulePackage _ide)
		{
			m_ide = _ide;
		}
		#endregion
	}
}
