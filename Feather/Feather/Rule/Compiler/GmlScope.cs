/*
 * Lists three scope values, None, Local and Self, with None as the default value.
 */
namespace DalroMex.Feather.Rule.Compiler
{
	public enum GmlScope
	{
		None,
		Local,
		Self,
	}
}
