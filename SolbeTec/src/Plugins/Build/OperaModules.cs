/*
 * Declares a group lookup returning id and name pairs, and a module with a window, cancellation
 * source and formatted output. The package program extends that module with a settable edit URL.
 */
using System.Collections.Generic;
using System.Threading;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.Build;

public interface IGroupsFinder
{
	List<IdNamePair> GXC_GetGroups();
}

public interface IOperaAuthorizedModule
{
	Window Window { get; }

	CancellationTokenSource CancelToken { get; }

	void Output(string _format, params object[] _parameters);
}

public interface IOperaPackageProgram : IOperaAuthorizedModule
{
	string EditUrl { get; set; }
}
