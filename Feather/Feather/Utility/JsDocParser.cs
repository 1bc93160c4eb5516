using System;
using System.Collections.Generic;
using System.Text;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.Utility;

/// <summary>
/// Reads documentation comments out of the whitespace before a declaration: "///" lines or a
/// "/** ... */" block, with the tags @description (@desc), @param (@arg, @argument),
/// @returns (@return), @deprecated, @ignore, @pure and @context. Untagged lines add to the
/// description.
/// </summary>
public static class JsDocParser
{
	public static JsDoc Parse(string whitespace, FeatherProject project)
	{
		return Parse(whitespace, null, project);
	}

	public static JsDoc Parse(string whitespace, Token token, FeatherProject project)
	{
		// WhitespaceSource keeps the full input whether or not a comment is found; null or empty
		// input returns with nothing else set.
		var doc = new JsDoc { WhitespaceSource = whitespace };
		if (string.IsNullOrEmpty(whitespace))
		{
			return doc;
		}

		var lines = whitespace.Split('\n');
		int first = -1, last = -1;
		var description = new StringBuilder();
		bool inBlock = false;

		for (int i = 0; i < lines.Length; ++i)
		{
			string line = lines[i].Trim();
			string text;
			if (inBlock)
			{
				inBlock = !line.Contains("*/");
				text = line.Replace("*/", "").TrimStart('*').Trim();
			}
			else if (line.StartsWith("///"))
			{
				// CommentStyle ends up reflecting the last comment opening seen.
				doc.CommentStyle = JsDocCommentStyle.SingleLine;
				text = line.Substring(3).Trim();
			}
			else if (line.StartsWith("/**"))
			{
				doc.CommentStyle = JsDocCommentStyle.MultiLine;
				inBlock = !line.Contains("*/");
				text = line.Substring(3).Replace("*/", "").Trim();
			}
			else
			{
				continue;
			}

			if (first < 0) first = i;
			last = i;
			ParseLine(doc, text, description, project);
		}

		if (description.Length > 0)
		{
			doc.Description = description.ToString();
		}

		if (first >= 0)
		{
			// Example: "\n\t/// @pure\n\t" splits into "", "\t/// @pure" and "\t"; first and last
			// are both 1, so Preamble is "" and Postamble is "\t".
			doc.Preamble = string.Join("\n", lines, 0, first);
			doc.Postamble = string.Join("\n", lines, last + 1, lines.Length - last - 1);
		}

		return doc;
	}

	/// <summary>
	/// True when a documentation comment in the whitespace carries @ignore, e.g. "/// @ignore"
	/// above a variable assignment.
	/// </summary>
	public static bool IsVariableIgnored(string whitespace)
	{
		if (string.IsNullOrEmpty(whitespace))
		{
			return false;
		}

		foreach (var raw in whitespace.Split('\n'))
		{
			var line = raw.Trim();
			if ((line.StartsWith("///") || line.StartsWith("/**") || line.StartsWith("*")) && line.Contains("@ignore"))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The indentation of the whitespace's last line, e.g. "\t" for "\n\t".
	/// </summary>
	public static string DetectTabString(string whitespace)
	{
		if (string.IsNullOrEmpty(whitespace))
		{
			return string.Empty;
		}

		// LastIndexOf gives -1 when there is no newline, so the whole string is then taken as the
		// last line.
		var lastLine = whitespace.Substring(whitespace.LastIndexOf('\n') + 1);
		int n = 0;
		while (n < lastLine.Length && (lastLine[n] == ' ' || lastLine[n] == '\t'))
		{
			++n;
		}
		return lastLine.Substring(0, n);
	}

	private static void ParseLine(JsDoc doc, string text, StringBuilder description, FeatherProject project)
	{
		// Untagged non-empty text joins the description on a new line; empty lines add nothing.
		if (!text.StartsWith("@"))
		{
			if (text.Length > 0)
			{
				if (description.Length > 0) description.Append('\n');
				description.Append(text);
			}
			return;
		}

		// The tag ends at a space, tab or '{', so "@param{Real} x" yields tag "@param" and rest
		// "{Real} x"; tags match in any case, and unknown ones are ignored.
		int space = text.IndexOfAny(new[] { ' ', '\t', '{' });
		string tag = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
		string rest = space < 0 ? string.Empty : text.Substring(space).Trim();

		switch (tag)
		{
			case "@description":
			case "@desc":
				// @description text goes into the same buffer as untagged lines, in the order met.
				if (description.Length > 0) description.Append('\n');
				description.Append(rest);
				break;
			case "@param":
			case "@arg":
			case "@argument":
				doc.Parameters.Add(ParseEntry(rest, true, project));
				break;
			case "@returns":
			case "@return":
				// A later @returns replaces an earlier one, while each @param adds an entry.
				doc.ReturnType = ParseEntry(rest, false, project);
				break;
			case "@deprecated":
				doc.Deprecated = true;
				break;
			case "@ignore":
				doc.Ignore = true;
				break;
			case "@pure":
				doc.Pure = true;
				break;
			case "@context":
				doc.Context = rest.Trim();
				break;
			case "@url":
				doc.Url = rest.Trim();
				break;
		}
	}

	/// <summary>
	/// "{Type} name description" for a parameter, "{Type} description" for a return; the type
	/// is optional.
	/// </summary>
	private static JsDocType ParseEntry(string rest, bool named, FeatherProject project)
	{
		var entry = new JsDocType();
		// Trace: "{Real} [count=10] How many" gives a type from "Real", then name "count", Default
		// "10", IsOptional true and Description "How many".
		if (rest.StartsWith("{"))
		{
			int close = rest.IndexOf('}');
			string typeText = close < 0 ? rest.Substring(1) : rest.Substring(1, close - 1);
			entry.Type = GmlCompositeType.FromString(typeText, project);
			// Without a '}' the whole remainder becomes type text and nothing is left for a name
			// or description.
			rest = close < 0 ? string.Empty : rest.Substring(close + 1).Trim();
		}
		else if (!named)
		{
			// A return without braces has type Any and its whole text as description; a parameter
			// without braces leaves Type unset.
			entry.Type = eGmlType.Any;
		}

		if (named && rest.Length > 0)
		{
			string name;
			if (rest.StartsWith("["))
			{
				int close = rest.IndexOf(']');
				name = close < 0 ? rest.Substring(1) : rest.Substring(1, close - 1);
				rest = close < 0 ? string.Empty : rest.Substring(close + 1).Trim();
				entry.IsOptional = true;
			}
			else
			{
				int end = rest.IndexOfAny(new[] { ' ', '\t' });
				name = end < 0 ? rest : rest.Substring(0, end);
				rest = end < 0 ? string.Empty : rest.Substring(end).Trim();
			}

			// A default is split off the name whether or not it is bracketed, as in "x=5".
			int eq = name.IndexOf('=');
			if (eq >= 0)
			{
				entry.Default = name.Substring(eq + 1).Trim();
				name = name.Substring(0, eq);
			}
			entry.Name = name.Trim();
		}

		entry.Description = rest.Length > 0 ? rest : null;
		return entry;
	}
}
