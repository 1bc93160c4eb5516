using SolbeTec.Inspector;

namespace SolbeTec.Resources;

/// <summary>
/// Member order fixes the stored integers, Real being 0 through Color 7; new types belong at the
/// end.
/// </summary>
public enum eObjectPropertyType
{
	[Title("Real Number")]
	Real,

	[Title("Integer")]
	Integer,

	[Title("String")]
	String,

	[Title("True/False")]
	Boolean,

	[Title("Code (Expression)")]
	Expression,

	[Title("Resource")]
	Resource,

	[SolbeTec.Inspector.Title("List (Fixed Options)")]
	List,

	[SolbeTec.Inspector.Title("Colour")]
	Color,

	// No type: an options window that is not open for any type
	None = -1
}
