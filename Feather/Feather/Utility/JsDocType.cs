using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.Utility;

/// <summary>
/// One @param or @returns entry of a documentation comment.
/// </summary>
public sealed class JsDocType
{
	public string Name { get; set; }
	public GmlCompositeType Type { get; set; } = eGmlType.ArgumentIdentity;
	public string Description { get; set; }

	/// <summary>
	/// The value after '=' in "[name=value]".
	/// </summary>
	public string Default { get; set; }

	/// <summary>
	/// Set for a name written in square brackets, e.g. "[count]".
	/// </summary>
	public bool IsOptional { get; set; }
}
