/*
 * Internal debugger view contract with a single Reset method that takes no arguments.
 */
namespace SolbeTec.Plugins.CorePlugins.Debugger;

internal interface IDebugView
{
	void Reset();
}
