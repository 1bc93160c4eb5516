/*
 * The debugger's view kinds, from source and variables through to rendering diagnostics.
 */
namespace SolbeTec.Plugins.CorePlugins.Debugger;

public enum eDebuggerView
{
	Source,
	Locals,
	Globals,
	Watch,
	Instance,
	AllInstances,
	SelectedInstance,
	ResourceView,
	Callstack,
	SurfacesAndTextures,
	Graph,
	Profiler,
	Buffers,
	RenderState
}
