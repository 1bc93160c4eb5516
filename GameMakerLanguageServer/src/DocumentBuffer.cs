using System;
using System.Text;
using SolbeTec.Resources;

namespace GameMakerLanguageServer
{
	/// <summary>
	/// The text of a document the client has open, which stands in for the file on disk while it is open.
	/// </summary>
	public sealed class DocumentBuffer
	{
		public ResourceBase Resource { get; }

		public string Content { get; private set; }

		/// <summary>
		/// The document's file URI.
		/// </summary>
		public string Path { get; }

		public DocumentBuffer(ResourceBase resource, string content, string path = null)
		{
			Resource = resource ?? throw new ArgumentNullException(nameof(resource));
			Content = content ?? "";
			Path = path;
		}

		public string GetContent() => Content;

		public void UpdateContent(string content)
		{
			Content = content ?? "";
		}

		/// <summary>
		/// Replaces the text between two positions (lines and columns from 0, as the client sends them).
		/// </summary>
		public void UpdateContent(string content, SourcePos start, SourcePos end)
		{
			int from = GetOffset(start);
			int to = GetOffset(end);
			Content = new StringBuilder(Content).Remove(from, to - from).Insert(from, content ?? "").ToString();
		}

		private int GetOffset(SourcePos pos)
		{
			SourceRange? bounds = GetLineBounds(Content, pos.Line);
			if (bounds is not SourceRange line)
				return Content.Length;
			return line.OffsetInto(pos.Column) ?? line.End;
		}

		/// <summary>
		/// The start and end offsets (end exclusive, before the line break) of a line (from 0) in a text, or null
		/// when the text has fewer lines.
		/// </summary>
		public static SourceRange? GetLineBounds(string source, int line)
		{
			if (source == null || line < 0)
				return null;

			int start = 0;
			for (int i = 0; i < line; i++)
			{
				int next = source.IndexOf('\n', start);
				if (next == -1)
					return null;
				start = next + 1;
			}

			int end = source.IndexOf('\n', start);
			if (end == -1)
				end = source.Length;
			if (end > start && source[end - 1] == '\r')
				end--;
			return new SourceRange(start, end);
		}
	}
}
