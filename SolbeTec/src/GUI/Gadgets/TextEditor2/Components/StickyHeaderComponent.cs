/*
 * Pins a stack of header lines over the top of the editor while scrolling: the lines that open the
 * fold regions enclosing the current scroll position and, if enabled, a line holding the
 * document's name and icon. Each scroll event rebuilds the shared affixedLines list in
 * Panel_OnScroll. RenderGutter and Render then read that list each frame to paint the gutter and
 * content parts of the same band. Nothing is drawn while the list is empty, and nothing is drawn
 * when the computed top offset is zero or less.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;
using static SolbeTec.TextEditor2.Folding;
using SolbeTec.TextEditor2.Text;
using Graphics;
using Graphics.Text;
using SharpFont;
using Core.CoreOS.Input;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
public sealed class StickyHeaderComponent : TextEditorComponent
{
	public override int Priority => Int32.MaxValue;

	public override int GutterRail => 40;
	public override float GutterWidth => 0;

	public float Height { get; private set; }

	private readonly IconTTF fontIcon;
	/// <summary>
	/// Built once from the document link's localised name; it is the line appended when the
	/// document header option is on.
	/// </summary>
	private readonly TextBufferLine headerLine;
	/// <summary>
	/// Innermost region header first, then outer parents, then the document name line; Render walks
	/// it backwards so the outermost entry is drawn at the top.
	/// </summary>
	private readonly List<TextBufferLine> affixedLines;
	private readonly Text.BatchState textBatch;

	public StickyHeaderComponent(TextEditorPanel panel)
		: base(panel)
	{
		textBatch = new Text.BatchState();
		affixedLines = new List<TextBufferLine>();

		DocumentLink link = Document.Link;
		string name = Language.GetString(link.Name, link.NameArguments);

		headerLine = new TextBufferLine(name);

		if(link.IconPath != null)
			fontIcon = IconTTF.FromString(link.IconPath);

		Panel.Window.ScrollPanel.OnScroll.DoEveryTime(Panel_OnScroll);
	}

	private void Panel_OnScroll(eGUIDirection scrollDirection, float scrollValue)
	{
		TextBuffer buffer = Document.Lines;

		// If the top visible line does not map to a physical line in the current page, the virtual
		// page is resolved again so folded content still yields a real line.
		int line = Panel.Page.ToPhysicalLine(Panel.TopVisibleLine);
		if(line == -1)
			line = Folding.ResolveVirtualPage(Panel.TopVisibleLine, Panel.LinesPerPage).ToPhysicalLine(Panel.TopVisibleLine);

		int level = line + TextEditorPanel.Options.PrecedingPadLines + 1;

		affixedLines.Clear();

		if(TextEditorPanel.Options.StickyHeaderForStatements)
			for(Node paren = Folding.GetRegionAtLine(level + affixedLines.Count); paren != null; paren = paren.Parent)
			{
				if(paren.StartLine <= 0 || paren.EndLine - 1 <= level)
					continue;

				TextBufferLine headerBufferLine = Document.Lines[paren.StartLine];
				affixedLines.Add(headerBufferLine);
			}

		if(TextEditorPanel.Options.StickyHeaderForDocuments && level > 0 && level < buffer.Count && Panel.Window.IsUnifiedView)
			affixedLines.Add(headerLine);
	}

	/// <summary>
	/// Draws the header area of the gutter
	/// </summary>
	public override void RenderGutter(TimeSpan deltaTime, rect contentArea, VirtualPage page)
	{
		if(affixedLines.Count <= 0)
			return;

		float y = Panel.Window.ScrollPanel.AbsoluteContentRect.y - Panel.AbsoluteContentRect.y;
		if(y <= 0f)
			return;

		float gutterRight = contentArea.x + 7 * GUILayout.DPIPixelToScreenConversion;
		// One line height per header plus 4 scaled pixels of padding, e.g. 2 headers at 20px and
		// scale 1 give 44.
		float height = (affixedLines.Count * Panel.LineHeight) + (4 * GUILayout.DPIPixelToScreenConversion);

		// At least one whole pixel; a scale of 1.5 rounds up to 2.
		float lineThickness = Math.Max(1f, (float)Math.Ceiling(1 * GUILayout.DPIPixelToScreenConversion));

		// Stores the band height for other code to read.
		Height = height;

		// Lhs
		Scene.DrawQuad(0, y, gutterRight, height, TextEditorPanel.Theme.TmTheme.GutterBackground);

		Scene.DrawQuad(gutterRight, y, 8 * GUILayout.DPIPixelToScreenConversion, height, TextEditorPanel.Theme.TmTheme.Background);

		// "Right" divider
		Scene.DrawQuad(gutterRight, y,
			(float)Math.Ceiling(1 * GUILayout.DPIPixelToScreenConversion), height,
			TextEditorPanel.Theme.TmTheme.GutterDivider);

		if(Panel.Focused)
			Scene.DrawQuad(0, y + (2 * GUILayout.DPIPixelToScreenConversion),
				gutterRight, height - (2 * GUILayout.DPIPixelToScreenConversion),
				new Colour(255, 255, 255, 6));

		// "Top" divider
		Colour divider = new Colour(TextEditorPanel.Theme.TmTheme.GutterDivider);
		// Halves each colour channel of the gutter divider, e.g. 200 becomes 100, to draw the
		// darker bottom edge.
		divider.redf *= 0.5f;
		divider.greenf *= 0.5f;
		divider.bluef *= 0.5f;

		Scene.DrawQuad(gutterRight + (1 * GUILayout.DPIPixelToScreenConversion), y + height,
			contentArea.w, lineThickness,
			divider);

		// Shades gutter rail 10 across the band when that rail exists.
		TextEditorPanel.GutterRail rail = Panel.GetGutterRail(10);
		if(rail != null)
			Scene.DrawQuad(Panel.HorizontalScrollValue + rail.X, y, rail.Width, height, TextEditorPanel.Theme.TmTheme.GutterToggleableRail);
	}

	/// <summary>
	/// Draws a header for the content region
	/// </summary>
	public override void Render(TimeSpan deltaTime, rect contentArea, VirtualPage page)
	{
		if(affixedLines.Count <= 0)
			return;

		float x = contentArea.x + Panel.HorizontalScrollValue;
		float y = Panel.Window.ScrollPanel.AbsoluteContentRect.y - Panel.AbsoluteContentRect.y;
		if(y <= 0)
			return;

		// Clear background
		Scene.DrawQuad((int)x - 1, y,
			contentArea.w, (this.affixedLines.Count * Panel.LineHeight) + (4 * GUILayout.DPIPixelToScreenConversion),
			TextEditorPanel.Theme.TmTheme.Background);

		textBatch.Reset();

		for(int l = affixedLines.Count - 1; l >= 0; l--)
		{
			TextBufferLine line = affixedLines[l];

			// Only the last entry can take this path, and only when it has no tokens; it is drawn
			// as plain bold text in the document divider colour instead of through its visual
			// line.
			if(l == affixedLines.Count - 1 && line.FullTokens == null)
			{
				// Special case after user has just scrolled down
				int previousX = (int)x;

				SolbeTec.TextEditor2.TextMate.FontStyle fontStyle;
				TextEditorPanel.Theme.MatchRule(null, out Colour _, out Colour foreground, out HbFontFace face, out fontStyle);


				HbFontFace font = HbFontManager.GetFont(face.FaceInfo.FullName, StyleFlags.Bold) ?? HbFontManager.DefaultFace;

				int fontSize = TextEditorPanel.Theme.Font.Size;
				Colour colour = TextEditorPanel.Theme.TmTheme.GutterDocumentDivider;

				if(fontIcon != null)
				{
					HbFontFace iconFont = HbFontManager.GetFont(fontIcon.FontName, StyleFlags.None);
					// Draws the icon glyph slightly lowered, then moves the text start past the
					// glyph width plus 8 pixels.
					previousX += (int)Text.Draw(previousX, (int)(y + Panel.LineHeight / 6) + 1, ((char)fontIcon.Glyph).ToString(),
						iconFont, fontSize, colour, null, false, textBatch);

					previousX += 8;
				}

				Text.Draw(previousX, (int)y, line.Text, font, fontSize, colour, null, false, textBatch);
			}
			else
			{
				line.Visual.Render(x, y, textBatch);
			}

			y += Panel.LineHeight;
		}

		textBatch.End();
	}
}
}
