/*
 * Project kinds: GML, the zero default, or DnD.
 */
namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
	internal enum eProjectType
	{
		GML,
		DnD
	}
}
