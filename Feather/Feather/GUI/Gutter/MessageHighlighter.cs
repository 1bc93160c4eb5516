/*
 * Draws squiggly underlines under lint messages in the code editor and finds the messages under
 * the mouse pointer. RenderLine is called per line but draws only when called for the panel's top
 * line. It then hands off to RenderHighlightings, which walks the messages of a context and of its
 * nested function contexts. It turns token positions into screen rectangles with GetLineRanges and
 * GetStringWidth before calling DrawSquigglyUnderline. Colours come from a static map that Refresh
 * builds and Setup triggers. Edits made since the last parse are tracked per document by
 * HandleOnCursorMoved so that drawn ranges shift with the text, and ResetCursorTracking drops that
 * tracking.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DalroMex.Feather.Utility;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using FendaRen;
using FendaRen.Commands;
using DalroMex.Feather.GML.Lexer;
using System.Collections.Concurrent;

namespace DalroMex.Feather.GUI.Gutter
{
	/// <summary>
	/// Represents a highlighting plugin that highlights lint messages found during parsing.
	/// </summary>
	public sealed class MessageHighlighter : IGutterPlugin
	{
		/// <summary>
		/// Has entries for Error, Warn and Suggestion only; Ignore messages are skipped before any
		/// lookup, so the indexer never sees them.
		/// </summary>
		private static Dictionary<LintType, Colour> lintTypeColors;

		public int Priority => -100;
		public eGutterPluginType PluginType => eGutterPluginType.SyntaxErrors;

		/// <summary>
		/// Setup calls this without forcing, so after the first build, changed highlight settings
		/// take effect only when forceColorRefresh is true.
		/// </summary>
		public static void Refresh(bool forceColorRefresh = false)
		{
			if (forceColorRefresh || lintTypeColors == null)
			{
				lintTypeColors = new Dictionary<LintType, Colour>
				{
					[LintType.Error] = FeatherModule.Instance.Settings.Highlighting.Error,
					[LintType.Warn] = FeatherModule.Instance.Settings.Highlighting.Warning,
					[LintType.Suggestion] = FeatherModule.Instance.Settings.Highlighting.Suggestion
				};
			}
		}

		internal static IReadOnlyList<LintMessage> GetActiveMessages(DocumentView file)
		{
			// Recurses into nested function contexts before scanning this context's own messages;
			// a message is kept when the position lies between its start and end inclusive.
			void CollectMessages(ResourceContext context, List<LintMessage> list, int line, int column)
			{
				var messages = context.Messages;

				for (int i = 0; i < context.Meta.Functions.Count; i++)
					CollectMessages(context.Meta.Functions[i], list, line, column);

				for (int i = 0; i < messages.Count; i++)
				{
					LintMessage message = messages[i];
					if (message.Type == LintType.Ignore)
						continue;

					// A token with a MacroReference is located by that reference's line and column
					// instead of its own.
					Token startToken = message.StartToken.MacroReference ?? message.StartToken;
					Token endToken = message.EndToken?.MacroReference ?? message.EndToken;

					endToken ??= startToken;

					int startLine = startToken.Line;
					int startPos = startToken.Column;

					int endLine = endToken.Line;
					// End column is one past the token's last character, e.g. column 5 with value
					// "abc" gives 8; a null Value makes the sum null, so it falls back to 1.
					int endPos = (endToken.Column + endToken.Value?.Length) ?? 1;

					if (DocumentUtility.CompareCursorPos(startLine, startPos, line, column) <= 0 &&
						DocumentUtility.CompareCursorPos(endLine, endPos, line, column) >= 0)
					{
						list.Add(message);
					}
				}
			}

			// Any exception yields null, the same result as a missing context or panel, never an
			// empty list.
			try
			{
				var doc = file.GetDocument();
				var resource = doc.Subresource ?? doc.Resource;

				var context = FeatherModule.Instance.Project?.Contexts[resource];
				if (context == null)
					return null;

				var panel = file.Viewer as TextEditorPanel;
				if (panel == null)
					return null;

				// Get relative mouse position
				var vi = (GUIBase)file.Viewer;
				// The mouse position is made relative to the viewer's input rect, then moved to
				// gadget origin and snapped to a cursor position.
				float relativeX = (GUIBase.WindowManager.MouseX - vi.AbsoluteMouseInputRect.x);
				float relativeY = (GUIBase.WindowManager.MouseY - vi.AbsoluteMouseInputRect.y);

				panel.Layout.ConvertRelativePositionToGadgetOrigin((int)relativeX, (int)relativeY,
					out relativeX, out relativeY);

				panel.ClipPosToCursorPos((int)relativeX, (int)relativeY, out int x, out int y, null);
				int idx = panel.DocumentView.DisplayXToCharPos(x, y);
				if (y < 0 || idx < 0)
					return null;

				// Editor positions are zero-based while token lines and columns are one-based, so
				// both are bumped before comparing.
				y++;
				idx++;

				var list = new List<LintMessage>(context.Messages.Count);
				CollectMessages(context, list, y, idx);
				return list;
			}
			catch
			{
				return null;
			}
		}

		public int GetWidth(DocumentView file, float dpiPixelToScreenConversion)
		{
			return 0;
		}

		public void Setup(DocumentView file, ResourceBase res, float left)
		{
			Refresh();
		}

		public bool RequiresRender(DocumentView file, ResourceBase res)
		{
			return false;
		}

		/// <summary>
		/// Position is the character index where tracked editing began; LengthDelta is the net
		/// character change applied to later ranges.
		/// </summary>
		private sealed class ModificationTracking
		{
			public int Position;
			public int LengthDelta;
		}

		private static readonly ConcurrentDictionary<Document, ModificationTracking> DocumentModifications =
			new ConcurrentDictionary<Document, ModificationTracking>();

		private static readonly ConcurrentDictionary<Document, int> PreviousCursorIndices =
			new ConcurrentDictionary<Document, int>();

		public void RenderLine(DocumentView file, int lineNumber, rect pluginArea, rect fullLineArea, bool readOnly,
			int foldedLines, float dpiPixelToScreenConversion)
		{
			var contexts = FeatherModule.Instance.Project?.Contexts;
			if (contexts == null)
				return;

			var doc = file.GetDocument();
			var attachedRes = doc.Subresource ?? doc.Resource;

			var context = contexts[attachedRes];
			if (context == null)
				return;

			var panel = file.Viewer as TextEditorPanel;
			if (panel == null)
				return;

			bool debugging = panel.ActiveDebugView;
			if (debugging)
				return;

			// Called once per line, but a single pass draws every visible underline, so only the
			// top-line call does the work.
			if (panel.TopLine != lineNumber)
				return;

			// Calculate relevant panel bounds
			float left = panel.GetGutterWidth(true) - panel.HorizontalScrollValue;
			float top = -panel.VerticalScrollValue;
			float right = fullLineArea.right;

			panel.DocumentView.ResolveVisibleLineRange(panel.TopLine, panel.MaxVisibleLines, out int topLine,
				out int bottomLine);
			// The resolved range is zero-based; incrementing it matches the one-based token lines
			// checked below.
			topLine++;
			bottomLine++;

			// Render all applicable highlightings
			RenderHighlightings(doc, panel, context, left, top, right, topLine, bottomLine);
		}

		private static void RenderHighlightings(Document doc, TextEditorPanel view, ResourceContext context,
			float aleft, float atop, float aright, int topLine, int bottomLine)
		{
			var font = doc.Settings.StyleConfig.GetFont(FendaRen.Config.eColourType.PlainText).Parent;
			int tabLength = doc.Options.TabSize;
			float spaceWidth = doc.Settings.StyleConfig.SpaceWidth;
			float lineHeight = doc.Settings.StyleConfig.LineHeight;

			var messages = context.Messages;

			for (int i = 0; i < context.Meta.Functions.Count; i++)
				RenderHighlightings(doc, view, context.Meta.Functions[i], aleft, atop, aright, topLine, bottomLine);

			// Stays null when no edit has been tracked since the last reset, leaving token
			// positions unshifted.
			DocumentModifications.TryGetValue(doc, out var modifications);

			for (int i = 0; i < messages.Count; i++)
			{
				LintMessage message = messages[i];
				if (message.Type == LintType.Ignore)
					continue;

				Token startToken = message.StartToken.MacroReference ?? message.StartToken;
				Token endToken = message.EndToken?.MacroReference ?? message.EndToken;

				int startTokenPos = startToken.Position;
				int length = startToken.Value?.Length ?? 1;

				if (modifications != null)
				{
					int positionAfter = startTokenPos + length;

					// Determine how lint message token chain is moved

					if (startTokenPos > modifications.Position && positionAfter > modifications.Position)
						startTokenPos += modifications.LengthDelta;
					else if (startTokenPos <= modifications.Position && positionAfter > modifications.Position)
						length += modifications.LengthDelta;
				}

				int startLine = startToken.Line;
				if (startLine >= topLine && startLine <= bottomLine)
				{
					if (startToken.Type == TokenType.String)
						length += 2;
					else if (startToken.Type == TokenType.LiteralStringDouble ||
						startToken.Type == TokenType.LiteralStringSingle)
					{
						length += 3;
					}

					if (endToken != null)
					{
						int endTokenLength = endToken.Value?.Length ?? 1;
						// Net effect is length = end token position minus start position plus end
						// token length, e.g. 30 - 20 + 4 = 14, so earlier changes to length do not
						// carry over.
						length += ((endToken.Position - startToken.Position) + endTokenLength) - length;

						if (endToken.Type == TokenType.String)
							length += 2;
						else if (endToken.Type == TokenType.LiteralStringDouble ||
							endToken.Type == TokenType.LiteralStringSingle)
						{
							length += 3;
						}
					}

					// Keeps at least one character so a zero-length range still gets a visible
					// mark.
					length = Math.Max(length, 1);
					
					// A single comma or right parenthesis is underlined as just one character.
					if (length != 1 && startToken == endToken)
					{
						if (startToken.Type == TokenType.Comma || startToken.Type == TokenType.RightParen)
							length = 1;
					}

					int end = startTokenPos + length;
					// Lines here are zero-based; a collapsed start line means nothing is drawn for
					// the message.
					if (!view.DocumentView.IsLineCollapsed(startLine - 1))
					{
						int visibleLineIndex = view.DocumentView.GetVisibleLineIndex(startLine - 1);

						int endLine = (endToken ?? startToken).Line - 1;

						// Walks every document line the message spans, advancing the visible row
						// for each.
						for (int j = startLine - 1; j <= endLine; ++j)
						{
							// lineStart and lineEnd are document-wide character offsets; lineEnd
							// uses the tab-expanded length.
							GetLineRanges(doc, j, tabLength, out int lineStart, out int lineEnd);

							string line = doc.GetTextForLine(j);

							// True when the message covers the whole line.
							bool inclusive = startTokenPos <= lineStart && !(end < lineEnd);

							if ((startTokenPos >= lineStart && startTokenPos <= lineEnd) ||
								(end >= lineStart && !(end > lineEnd)) || inclusive)
							{
								// Zero when the message began on an earlier line; otherwise the
								// character offset into this line.
								int offsetIn = ((startTokenPos <= lineStart && !(lineStart > end)) || inclusive) ?
									0 : startTokenPos - lineStart;

								float x = aleft + GetStringWidth(font, line, 0, offsetIn, tabLength, spaceWidth);
								float y = atop + lineHeight * visibleLineIndex;

								float width = GetStringWidth(font, line, offsetIn, length, tabLength, spaceWidth);
								float height = lineHeight - 1;

								// aright is the gutter's right edge, so an underline is drawn only
								// where it reaches past the gutter. When x starts under the gutter,
								// it is moved to the gutter's edge and the width is reduced.
								if (x + width > aright)
								{
									if (x < aright)
									{
										float delta = aright - x;
										x += delta;
										width -= delta;
									}

									// Draw the squiggly underline
									DrawSquigglyUnderline(x, y + height, width, lintTypeColors[message.Type]);
								}
							}

							++visibleLineIndex;
						}
					}
				}
			}
		}

		public static void ResetCursorTracking(ResourceContext context)
		{
			// Climbs parent contexts until one owns the script, since only that one maps to an
			// editor document.
			while (context != null)
				if (context.OwnsScript)
					break;
				else
					context = context.ParentContext;

			if (context == null || !context.OwnsScript)
				return;

			var doc = TextEditorManager.TheCodeEditor.GetDocument(context.Container);
			if (doc == null)
				return;

			// Without an entry, the next render uses the parsed token positions as they are.
			DocumentModifications.TryRemove(doc, out _);
		}

		public static void HandleOnCursorMoved(DocumentView docView, CursorMovedArgs args)
		{
			var document = docView.GetDocument();
			// Arrow-key moves change no text and would otherwise be counted as edits.
			if (!IsEditOperation(docView.CurrentCommand))
				return;

			var curIndex = GetIndexFromCursorPos(document, args.Line, args.Column);

			// The delta is recomputed from the first tracked index, e.g. Position 40 and a cursor
			// now at 43 give 43 - 40 + 1 = 4.
			if (DocumentModifications.TryGetValue(document, out var value))
				value.LengthDelta = curIndex - value.Position + 1;
			else
			{
				// Forward delete counts as one removed character, any other edit as one added.
				int lengthDelta = docView.CurrentCommand == eCommand.DeleteFwd ? -1 : 1;

				DocumentModifications[document] = new ModificationTracking
				{
					Position = curIndex,
					LengthDelta = lengthDelta
				};
			}
		}

		public static void HandleOnSelectionChanged(DocumentView docView)
		{
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool IsEditOperation(eCommand command)
		{
			// The moves listed here are non-edits; every other command, the deletes, paste and line
			// break among them, is tracked.
			return (command != eCommand.MoveLeft && command != eCommand.MoveRight && command != eCommand.MoveUp &&
				command != eCommand.MoveDown);
		}

		private static void DrawSquigglyUnderline(float x, float y, float width, Colour color)
		{
			float offsetX = 0;
			bool down = false;

			var pb = new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, (int)width / 3,
				"lintHighlighting");

			// Every 3 pixels the vertex alternates between 2 below and 1 above y, forming the
			// zigzag.
			while (offsetX <= width)
			{
				pb.Position(x + offsetX, y + (down ? 2 : -1));
				pb.Colour(color);

				offsetX += 3;
				down = !down;
			}

			pb.End(true);
		}

		private static int GetIndexFromCursorPos(Document doc, int line, int column)
		{
			if (doc == null)
				throw new ArgumentNullException(nameof(doc));

			int i = 0;
			int result = 0;

			for (; i < line; i++)
				result += doc.GetLineLength(i, true);

			// Sums the lengths of all preceding lines, then treats column as one-based, so column
			// 1 maps to the line's first index.
			result += column - 1;
			return result;
		}

		private static void GetLineRanges(Document doc, int lineNumber, int tabLength, out int start, out int end)
		{
			if (doc == null)
				throw new ArgumentNullException(nameof(doc));

			int i = 0;

			start = 0;
			end = 0;

			for (; i < lineNumber; i++)
				start += doc.GetLineLength(i, true);

			// The end adds the tab-expanded length, so on lines with tabs it can exceed the raw
			// offset where the next line starts.
			end = start + GetCorrectedLineLength(doc.GetTextForLine(i), tabLength);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static int GetCorrectedLineLength(string line, int tabLength)
		{
			int result = 0;

			for (int i = 0; i < line.Length; i++)
			{
				if (line[i] == '\t')
					result += tabLength - (result % tabLength);
				else
					result++;
			}

			return result;
		}

		private static float GetStringWidth(FontTTF font, string line, int offset, int length, int tabSize, float spaceWidth)
		{
			if (offset < 0)
				return 0;

			// An empty line with a one-character range gets one space's advance, so messages on
			// blank lines still show.
			if (length == 1 && line == "")
				return font.GetGlyph(' ', false, true)?.advance ?? 0;

			float width = 0;
			int lineLength = 0;

			for (int i = offset; i < offset + length && i < line.Length; i++)
			{
				char c = line[i];

				if (c == '\t')
				{
					// lineLength starts at zero at offset, so tab stops are measured from the
					// offset, not the line's start.
					int tabsUp = tabSize - lineLength % tabSize;
					width += tabsUp * spaceWidth;

					lineLength += tabsUp;
				}
				else
				{
					lineLength++;

					var glyph = font.GetGlyph(c, false, true);

					if (glyph != null)
					{
						width += glyph.advance;
						// Kerning against the next character is added only when that character is
						// still inside the measured range.
						if (glyph.Kerning != null && i + 1 < offset + length && i < line.Length)
							if (glyph.Kerning.TryGetValue(line[i + 1], out int k))
								width += k;
					}
				}
			}

			return width;
		}
	}
}
