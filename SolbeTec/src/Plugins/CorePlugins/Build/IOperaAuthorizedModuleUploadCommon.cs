/*
 * Contracts for modules that expose a window, a cancellation source, formatted output and an
 * editable URL.
 */
using System.Threading;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    public interface IOperaAuthorizedModule
    {
        Window Window { get; }
        CancellationTokenSource CancelToken { get; }
        void Output(string _format, params object[] _parameters);
    }

    public interface IOperaPackageProgram :  IOperaAuthorizedModule
    {
        string EditUrl {
            get; set;
        }
        
    }


}
