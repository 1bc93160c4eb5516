/*
 * Build operations and stop states; Nothing, the first member, is the zero default.
 */
namespace SolbeTec.Plugins.CorePlugins.Build
{
	internal enum eBuildType
	{
		Nothing,
		Run,
		PrePackage,
		Package,
		Clean,
		Stopping,
		ForceStop
	}
}
