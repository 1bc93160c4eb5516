using System.Collections.Generic;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.Utility;

/// <summary>
/// The documentation comment written above a script, function or constructor: its description,
/// parameters, return type and flags, and the whitespace text it was read from.
/// </summary>
public sealed class JsDoc
{
	public string Description { get; set; }
	public List<JsDocType> Parameters { get; } = new List<JsDocType>();

	/// <summary>
	/// Unset when no @returns tag is written, so it never replaces a deduced return type.
	/// </summary>
	public JsDocType ReturnType { get; set; } = new JsDocType { Type = eGmlType.Unset };

	public bool Deprecated { get; set; }
	public bool Ignore { get; set; }
	public bool Pure { get; set; }

	/// <summary>
	/// The name given by @context: the object or struct the function runs in.
	/// </summary>
	public string Context { get; set; }

	/// <summary>
	/// The address given by @url: where the function is documented.
	/// </summary>
	public string Url { get; set; }

	public HashSet<string> IgnoredVariables { get; } = new HashSet<string>();

	/// <summary>
	/// The whitespace text the comment was read from, and the text before and after the comment
	/// lines within it.
	/// </summary>
	public string WhitespaceSource { get; set; }
	public string Preamble { get; set; }
	public string Postamble { get; set; }
	public JsDocCommentStyle CommentStyle { get; set; }
}
