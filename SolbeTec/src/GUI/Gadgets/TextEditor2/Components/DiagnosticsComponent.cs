/*
 * Draws squiggly underlines under the open document's diagnostics. Render looks up the diagnostics
 * for the document's resource and skips hints and any diagnostic starting outside the visible
 * lines. It then maps each covered line to a virtual row and turns columns into x offsets before
 * drawing.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.TextEditor2;
using static SolbeTec.TextEditor2.Folding;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components;

public sealed class DiagnosticsComponent : TextEditorComponent {
	/// <summary>
	/// Filled once by the first constructor call and shared by all instances. It has no Hint entry,
	/// so hints must be skipped before it is indexed.
	/// </summary>
	private static Dictionary<DocumentDiagnosticSeverity, Colour> colors;

	public override int Priority { get => 100; }


	public DiagnosticsComponent(TextEditorPanel panel) : base(panel) {
		colors ??= new Dictionary<DocumentDiagnosticSeverity, Colour> {
			{ DocumentDiagnosticSeverity.Error, new Colour(212, 12, 13) },
			{ DocumentDiagnosticSeverity.Warn, new Colour(232, 232, 53) },
			{ DocumentDiagnosticSeverity.Suggestion, new Colour(86, 192, 242) },
		};
	}


	public override void Render(TimeSpan deltaTime, rect contentArea, VirtualPage page) {
		if (!LanguageManager.Diagnostics.TryGetValue(Document.Link.Resource, out List<DocumentDiagnostic> diagnostics))
			return;

		var offsetX = contentArea.x;
		var offsetY = contentArea.y;

		int startLine = Panel.TopVisibleLine;
		int endLine = Panel.BottomVisibleLine;

		float lineHeight = Panel.LineHeight;

		try {
			for (var i = 0; i < diagnostics.Count; i++) {
				var diagnostic = diagnostics[i];

				if (diagnostic.Severity == DocumentDiagnosticSeverity.Hint
					|| diagnostic.StartLine < startLine || diagnostic.StartLine > endLine)
					continue;

				var currentLineIndex = diagnostic.StartLine;
				var endLineIndex = diagnostic.EndLine;

				for (var lineIndex = diagnostic.StartLine; lineIndex <= endLineIndex; lineIndex++) {
					var line = Document.Lines[lineIndex];

					var virtualLineIndex = page.ToVirtualLine(currentLineIndex++);

					// A result of -1 means the line has no virtual row on the page.
					if (virtualLineIndex == -1)
						continue;

					var start = lineIndex == diagnostic.StartLine ? diagnostic.StartColumn : 0;

					// A single-line span runs from StartColumn to EndColumn, so columns 3 to 7
					// give 4. The first line of a multi-line span and its middle lines use the
					// line length, and the last line uses 0 to EndColumn.
					var length = lineIndex == diagnostic.StartLine
						? diagnostic.StartLine == diagnostic.EndLine ? diagnostic.EndColumn - diagnostic.StartColumn : line.Length
						: lineIndex == diagnostic.EndLine
							? diagnostic.EndColumn : line.Length;

					// Trims the span to the line end, so start 5 with length 10 on an 8-character
					// line gives 3.
					if (start + length >= line.Length)
						length -= start + length - line.Length;

					// Keeps zero-width spans visible as one column.
					length = Math.Max(1, length);

					var visualLine = line.Visual;

					var xOffset = visualLine.GetXOffsetFromColumn(start);
					var lineX = offsetX + xOffset;
					var lineY = offsetY + lineHeight * virtualLineIndex;
					var lineWidth = visualLine.GetXOffsetFromColumn(start + length) - xOffset;

					var yOffset = lineHeight - 1;

					DrawSquigglyUnderline(lineX, lineY + yOffset, lineWidth, colors[diagnostic.Severity]);
				}
			}
		} catch { /* Ignore any errors */ }
	}

	private static void DrawSquigglyUnderline(float x, float y, float width, Colour color) {
		if (width <= 0) return;

		var xLength = 0f;
		var flip = false;

		// Points every 3 units alternate between y+2 and y-1 to form the zigzag.
		var builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, (int) width / 3, "lintHighlighting");

		while (xLength <= width) {
			builder.AddXYC(x + xLength, y + (flip ? 2 : -1), color);

			xLength += 3;
			flip = !flip;
		}

		builder.End(true);
	}
}
