/*
 * Tests of the code editor's documents, driven through an EditorHost that opens views on given
 * text and sends keys to them. They cover undo and redo of typing, word moves and Shift selection,
 * region folding that ignores markers inside comments and strings, builtin symbol lookup, and
 * breakpoints that move with their line. Each test makes its own host, so no editor state carries
 * from one test to the next.
 */
using Core.CoreOS.Input;
using FendaRen;
using FendaRen.Config;
using Xunit;

namespace SolbeTec.Tests.FendaRen
{
	public class DocumentTests
	{
		[Fact]
		public void TypingAndDeletingAreUndoneAndRedone()
		{
			var host = new EditorHost();
			// The view opens on an empty document, so all of its text comes from the typing below.
			DocumentView view = host.Open("a.gml", "");
			Document doc = view.GetDocument();

			host.Type("hello world");
			host.Press(Key.BackSpace);
			host.Press(Key.BackSpace);
			Assert.Equal("hello wor", doc.GetText());
			Assert.True(doc.Modified);

			// A single Ctrl+Z only has to change the text, because how much one undo step takes
			// back is not pinned; the loop then undoes the rest until the text is empty or nothing
			// is left to undo.
			host.Press(Key.Z, KeyModifiers.LeftControl);
			Assert.NotEqual("hello wor", doc.GetText());
			while (doc.GetText().Length > 0 && doc.TextBuffer.UndoAvailable)
				host.Editor.PerformUndo();
			Assert.Equal("", doc.GetText());
			// Once it is back at its opening text, the document counts as unmodified again.
			Assert.False(doc.Modified);

			// Each Ctrl+Y replays one undone step, so the last redo gives back the text as it was
			// before the first undo.
			while (doc.TextBuffer.RedoAvailable)
				host.Press(Key.Y, KeyModifiers.LeftControl);
			Assert.Equal("hello wor", doc.GetText());
		}

		[Fact]
		public void WordMovesAndSelectsByWords()
		{
			var host = new EditorHost();
			DocumentView view = host.Open("b.gml", "alpha beta gamma");

			// From column 0, Ctrl+Right stops after "alpha" at 5 or 6, depending on whether it
			// takes the space, so only that range is checked.
			host.Press(Key.Right, KeyModifiers.LeftControl);
			int afterFirst = view.CursorPos.Column;
			Assert.InRange(afterFirst, 5, 6);
			host.Press(Key.Right, KeyModifiers.LeftControl | KeyModifiers.LeftShift);
			Assert.True(view.HasSelection());
			view.GetSelectionStart(out int startLine, out int startCol);
			view.GetSelectionEnd(out int endLine, out int endCol);
			Assert.Equal(afterFirst, startCol);
			Assert.InRange(endCol, 10, 11);
			// Taking the text from the selection start up to column 10 and trimming it gives
			// "beta" for either stopping rule: 5..10 is " beta" and 6..10 is "beta".
			Assert.Equal("beta", view.GetDocument().GetTextForLine(0).Substring(startCol, 10 - startCol).Trim());

			host.Press(Key.Left, KeyModifiers.LeftControl);
			Assert.False(view.HasSelection());
		}

		[Fact]
		public void RegionFoldsAndItsSymbolsAreFound()
		{
			var host = new EditorHost();
			DocumentView view = host.Open("c.gml", "#region draw\ndraw_text(1, 2, \"x\");\nif (a) b();\n#endregion\nlast();");
			// The view shows five lines; folding the region hides its body and #endregion, which
			// leaves the marker line and last(), two lines.
			Assert.Equal(5, view.GetVisibleLineCount());

			view.FoldAllRegions();
			Assert.Equal(2, view.GetVisibleLineCount());
			view.UnfoldAllRegions();
			Assert.Equal(5, view.GetVisibleLineCount());

			// a region opened inside a block comment or a string is no region
			DocumentView commented = host.Open("e.gml", "/*\n#region x\n*/\ns = \"#region z\";\n#region y\na\n#endregion");
			commented.FoldAllRegions();
			// Only the #region y block folds, so of its seven lines "a" and #endregion hide and
			// five stay visible.
			Assert.Equal(5, commented.GetVisibleLineCount());

			host.Editor.ActiveView = view;
			host.Press(Key.Right);
			// draw_text is classed as a builtin function and "if" as a keyword, while last, which
			// is never declared, is neither.
			Assert.Equal(eSymbolType.eFunction, view.IsBuiltinSymbol("draw_text", null));
			Assert.Equal(eSymbolType.eKeyword, view.IsBuiltinSymbol("if", null));
			Assert.Equal(eSymbolType.eNone, view.IsBuiltinSymbol("last", null));
		}

		[Fact]
		public void FoldingARegionFromItsMarkerMovesTheCursorOutOfIt()
		{
			var host = new EditorHost();
			DocumentView view = host.Open("f.gml", "#region draw\ndraw_text(1, 2, \"x\");\nif (a) b();\n#endregion\nlast();");
			for (int i = 0; i < 13; i++)
				host.Press(Key.Right);
			Assert.Equal(1, view.CursorPos.Line);

			// the fold marker click of the editor panel toggles the region of the start line
			RenderData.TextLine start = view.GetRenderData().TextLines[0];
			Assert.True(start.bFoldStart);
			view.ToggleFold(start.FoldRegionId);
			Assert.Equal(2, view.GetVisibleLineCount());
			Assert.Equal(0, view.CursorPos.Line);
		}

		[Fact]
		public void ADocumentWithNoFileOpensOnAViewWithFolding()
		{
			var host = new EditorHost();
			// A null file name still gives a view whose regions fold: four lines become the marker
			// line and last().
			DocumentView view = host.Open(null, "#region draw\ndraw_text(1, 2, \"x\");\n#endregion\nlast();");
			Assert.Equal(4, view.GetVisibleLineCount());
			view.FoldAllRegions();
			Assert.Equal(2, view.GetVisibleLineCount());
		}

		[Fact]
		public void BreakpointsFollowTheirLineAndGoWithIt()
		{
			var host = new EditorHost();
			DocumentView view = host.Open("d.gml", "a\nb\nc");
			Document doc = view.GetDocument();
			System.Collections.Generic.List<LineId> reported = null;
			// reported keeps the last line list that the editor sends with a breakpoint update.
			CodeEditor.BreakpointsUpdatedEvent onUpdated = (_doc, _lines) => reported = _lines;
			host.Editor.OnBreakpointsUpdated.DoEveryTime(onUpdated);
			Assert.True(doc.AddBreakpoint(new LineId(2, 7)));
			Assert.False(doc.AddBreakpoint(new LineId(9, 8)));

			host.Press(Key.Enter);
			Assert.NotNull(reported);
			Assert.Equal(3, Assert.Single(reported).LineNum);
			Assert.Equal(7, reported[0].Id);

			// Removal goes by id, so a second removal of id 7 finds nothing and returns false.
			Assert.True(doc.RemoveBreakpoint(7));
			Assert.False(doc.RemoveBreakpoint(7));
		}
	}
}
