/*
 * Two list layouts: List, the zero default, or Grid.
 */
namespace SolbeTec.Plugins.CorePlugins.StartScreen;

public enum eListStyle
{
	List,
	Grid
}
