/*
 * JSDoc comment forms: none, single-line or multi-line; None is the default.
 */
namespace DalroMex.Feather.Utility;

public enum JsDocCommentStyle
{
	None,
	SingleLine,
	MultiLine
}
