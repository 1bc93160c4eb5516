/*
 * Lists the project kinds the start screen works with.
 */
namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    enum eProjectType
    {
        GML,
        DnD
    }

}
