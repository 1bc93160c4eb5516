/*
 * Draws faint whitespace markers over the visible text: a small square dot for each space and a
 * horizontal bar for each tab. It also draws vertical indent guides at every full tab stop of a
 * line's leading whitespace. Both passes walk the same virtual page regions and add quads to one
 * triangle-list primitive, which is ended once at the end. Nothing is drawn when both options are
 * off or the gutter divider colour value is zero.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;
using static SolbeTec.TextEditor2.Folding;
using SolbeTec.TextEditor2.Text;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
public sealed class WhitespaceRendererComponent : TextEditorComponent
{
	public override int Priority => -100;

	public WhitespaceRendererComponent(TextEditorPanel panel)
		: base(panel)
	{
	}

	public override void Render(TimeSpan deltaTime, rect contentArea, VirtualPage page)
	{
		TextEditorTheme theme = TextEditorPanel.Theme;
		CodeEditorSettings options = TextEditorPanel.Options;

		// None enabled? Skip.
		Colour colour = theme.TmTheme.GutterDivider;

		bool indentGuideEnabled = options.ShowIndentGuide && colour.Value != 0x00;
		bool whitespaceEnabled = options.ShowWhitespace && colour.Value != 0x00;

		if(!indentGuideEnabled && !whitespaceEnabled)
			return;

		float x = contentArea.x;
		float y = contentArea.y;

		int topLine = Panel.TopVisibleLine;
		PrimitiveBuilder<VertexFormatXYC> tabsPrim = new PrimitiveBuilder<VertexFormatXYC>(
			ePrimType.TriList, 6, "WhitespaceRendererComponent::Tabs");

		// Copies the divider colour and scales its channels to 42%, e.g. 200 becomes 84.
		colour = new Colour(colour);
		colour.redf *= 0.42f;
		colour.greenf *= 0.42f;
		colour.bluef *= 0.42f;

		int spaceWidth = theme.SpaceWidth;
		int tabSize = options.TabSize;
		int tabPixelWidth = spaceWidth * tabSize;

		TextBuffer buffer = Document.Lines;

		// Iterate for regular whitespace (mostly indents & prefixes) then iterate all characters for the "actual whitespace" tab
		if(whitespaceEnabled)
		{
			for(int j = 0; j < page.Count; j++)
			{
				VirtualRegion region = page[j];

				float rregionLineY = y + (region.StartVirtLine * Panel.LineHeight);
				// Physical lines of a region are placed on consecutive rows starting at the
				// region's first virtual row, stopping at the buffer end.
				for(int r = region.StartPhysLine; r < region.EndPhysLine && r < buffer.Count; r++)
				{
					TextBufferLine line = buffer[r];

					int visualColumn = 0;
					for(int c = 0; c < line.Length; c++)
					{
						char ch = line.Text[c];
						if(ch == ' ')
						{
							// With spaceWidth 8 the dot is ceil(2) = 2px and is centred in the
							// space cell, offset 4 - 1 = 3px.
							float dotPixelWidth = (float)Math.Ceiling(spaceWidth * 0.25F);

							float xOffsetHalfSpace = spaceWidth / 2.0f;
							float xOffsetHalfDot = dotPixelWidth / 2.0f;

							float xOffsetDot = xOffsetHalfSpace - xOffsetHalfDot;
							float yOffsetDot = Panel.LineHeight / 2.0f - xOffsetHalfDot;

							Scene.DrawQuad(x + line.Visual.GetXOffsetFromColumn(c) + xOffsetDot,
							               rregionLineY + yOffsetDot,
							               dotPixelWidth, dotPixelWidth, colour, tabsPrim);

							visualColumn++;
						}
						else if(ch == '\t')
						{
							float tabPixelWidthModulo = (float)Math.Ceiling(spaceWidth * 0.25F);

							float xOffset = spaceWidth / 1.5f - tabPixelWidthModulo;

							float yOffset = Panel.LineHeight / 2.0f - tabPixelWidthModulo / 2.0f;

							// Tab width reaches to the next tab stop: tabSize 4, spaceWidth 8 and
							// visualColumn 1 give (4 - 1) / 4 * 32 = 24px.
							float pixelWidth = (float)((double)(tabSize - visualColumn % tabSize) / tabSize * tabPixelWidth);
							if(pixelWidth == 0)
								pixelWidth = tabPixelWidth;

							Scene.DrawQuad(x + line.Visual.GetXOffsetFromColumn(c) + xOffset,
							               rregionLineY + yOffset,
							               pixelWidth - xOffset * 2.0f, tabPixelWidthModulo, colour, tabsPrim);

							// Advances to the next tab stop, e.g. column 1 becomes 4.
							visualColumn += tabSize - visualColumn % tabSize;
						}
						else
						{
							visualColumn++;
						}
					}

					rregionLineY += Panel.LineHeight;
				}
			}
		}

		// Render regular indent guides (NOTE: on-top of whitespace out of obligation, nothing more)
		if(indentGuideEnabled)
		{
			for(int i = 0; i < page.Count; i++)
			{
				VirtualRegion region = page[i];

				float rowVirtY = y + (region.StartVirtLine * Panel.LineHeight);

				for(int ir = region.StartPhysLine; ir < region.EndPhysLine && ir < buffer.Count; ir++)
				{
					TextBufferLine line = buffer[ir];

					int visualIndent = 0;
					for(int ic = 0; ic < line.Length; ic++)
					{
						char ch = line.Text[ic];
						if(!Char.IsWhiteSpace(ch))
							break;

						// Counts columns of leading whitespace only; a tab counts as a full
						// tabSize.
						visualIndent += ch == '\t' ? tabSize : 1;

						// Draws one guide at the start of each completed indent level: 8 leading
						// spaces with tab size 4 give guides at x and x + 32.
						if(visualIndent % options.TabSize == 0)
							Scene.DrawQuad(x + ((visualIndent - 1) / options.TabSize) * tabPixelWidth, rowVirtY, 1, Panel.LineHeight,
							               colour, tabsPrim);
					}

					rowVirtY += Panel.LineHeight;
				}
			}
		}

		tabsPrim.End(true);
	}
}
}
