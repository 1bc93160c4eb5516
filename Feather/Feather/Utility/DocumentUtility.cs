using System;
using DalroMex.Feather.GML.Lexer;
using FendaRen;
using SolbeTec.TextEditor;

namespace DalroMex.Feather.Utility
{
	/// <summary>
	/// Cursor positions and identifiers in the code editor's documents, for the linter's gadgets.
	/// </summary>
	public static class DocumentUtility
	{
		/// <summary>
		/// Orders two positions: below 0 when the first comes before the second, 0 when equal, above 0 when after.
		/// </summary>
		public static int CompareCursorPos(CursorPos a, CursorPos b)
		{
			return CompareCursorPos(a.Line, a.Column, b.Line, b.Column);
		}

		public static int CompareCursorPos(int lineA, int columnA, int lineB, int columnB)
		{
			if (lineA != lineB)
				return lineA.CompareTo(lineB);
			return columnA.CompareTo(columnB);
		}

		/// <summary>
		/// Opens the token's script in the code editor at the token (lines and columns of tokens count from 1).
		/// </summary>
		public static void GoToToken(Token token)
		{
			if (token?.Resource == null)
				return;
			TextEditorManager.Function_OpenDocument(token.Resource, token.Line - 1, token.Column - 1);
		}

		/// <summary>
		/// The dotted identifier path (e.g. "a.b.c") that ends at the identifier under the cursor,
		/// with the columns it starts and ends at on the line.
		/// </summary>
		public static (string path, int start, int end) GetIdentifierPathAtCursor(Document doc, int line, int column)
		{
			string text = doc?.GetTextForLine(line) ?? "";
			column = Math.Clamp(column, 0, text.Length);
			int start = column;
			while (start > 0 && (IsIdentifierChar(text[start - 1]) || text[start - 1] == '.'))
				start--;
			int end = column;
			while (end < text.Length && IsIdentifierChar(text[end]))
				end++;
			return (text.Substring(start, end - start), start, end);
		}

		private static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';
	}
}
