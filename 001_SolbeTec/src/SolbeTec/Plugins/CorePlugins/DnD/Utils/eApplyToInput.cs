/*
 * Apply-to input kinds: none, an item, or an expression.
 */
namespace SolbeTec.Plugins.CorePlugins.DnD.Utils;

public enum eApplyToInput
{
	None,
	Item,
	Expression
}
