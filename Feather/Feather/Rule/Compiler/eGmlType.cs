/// Feather ignore all
namespace DalroMex.Feather.Rule.Compiler;

/// <summary>
/// Type tags for GML values; Undefined, the first member, is the zero default.
/// </summary>
public enum eGmlType
{
	Undefined,
	String,
	Real,
	Bool,
	Array,
	Pointer,
	Function,
	Struct,
	
	Id,
	Asset,
	Constant,
	ArgumentIdentity,
	
	Any,
	Unset
}
