/*
 * Supplies the containers that markdown code blocks are placed into, plus a text label gadget.
 * DefaultCodeBox wraps a styled inner stack panel and asks for wrapped lines. HScrollCodeBox puts
 * its content in a horizontally scrolling panel without wrapping, and grows its own height when
 * the horizontal bar first becomes needed. Label2 resolves a font face from a name and a
 * comma-separated style list, and measures its caption line by line. It sizes its layout area to
 * that measurement unless an explicit Width or Height overrides it. It then draws the text and any
 * underline or strikethrough, optionally through a static batch state shared by every label.
 */
using System;
using System.Linq;

using Markdig.Extensions.Tables;
using Markdig.Helpers;
using Markdig.Parsers;
using Markdig.Renderers.Normalize;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

using SharpFont;

using Graphics;
using Graphics.Text;

using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets
{
	public sealed class DefaultCodeBox : StackPanel, IMarkdownCodeBox
	{
		public GUIBase ContentPanel { get; }
		public bool WrapLines => true;

		public DefaultCodeBox()
		{
			StyleName = "markdown_code_bg";

			StackPanel container = new StackPanel()
			{
				StyleName = "markdown_code_container"
			};
			// The outer panel carries the background style and the inner container carries the
			// content style, so content goes into the container rather than into this panel.
			AddChildGadget(container);

			ContentPanel = container;
		}
	}

	public sealed class HScrollCodeBox : ScrollPanel, IMarkdownCodeBox
	{
		private ScrollBar hscrollBar;
		public GUIBase ContentPanel { get; }
		public bool WrapLines => false;

		public HScrollCodeBox()
		{
			StyleName = "markdown_code_bg";
			LayoutID = new LayoutID("hscroll_scrollpanel");

			// Height starts at zero and ResizeHeight lets the panel grow to fit its content.
			ScrollPanelFlags = eScrollPanelFlags.HorizontalScroll | eScrollPanelFlags.AdjustToScrollBars | eScrollPanelFlags.ResizeHeight;
			Height = GUIMeasurement.NativePixels(0);
			Left = GUIMeasurement.NativePixels(0);
			Width = new GUIMeasurement(100, eGUIMeasurementMode.Percentage);
			// Index 1 of ScrollBars is the bar used as the horizontal bar here.
			hscrollBar = ScrollBars[1];
			hscrollBar.Slider.Thumb.Left = new GUIMeasurement(0, eGUIMeasurementMode.Pixel);

			// After each layout pass, the bar's range is refreshed. If that turns the bar from
			// disabled to enabled, the panel's height grows by the bar's height so the bar sits
			// below the content instead of covering it. For example, content 100 high with a
			// 14-high bar gives a height of 114.
			OnPostLayoutUpdate.DoEveryTime((_updated, _contentArea, _clipArea) =>
			{
				bool wasHscrollDisabled = hscrollBar.RequestDisabled;

				hscrollBar.EarlyUpdateRange();

				if (!hscrollBar.RequestDisabled)
				{
					if (wasHscrollDisabled)
					{
						rect r = RelativeContentRect;
						float h = GUILayout.CalculateValue(DPIPixelToScreenConversion, hscrollBar.Height, 0, 0, 1);

						Height = GUIMeasurement.NativePixels(r.h + h);
						Layout.AdjustAreaDimensions(DPIPixelToScreenConversion, 0, h, true);
						return;
					}
				}
			});

			// The outer stack sits at 0,0 and resizes with its content, which gives the scroll
			// panel a content width wider than the view when lines are long.
			StackPanel stackPanel = new StackPanel()
			{
				ResizeMode = eStackPanelResizeMode.ResizeAll,
				Top = GUIMeasurement.NativePixels(0),
				Left = GUIMeasurement.NativePixels(0),
				LayoutID = new LayoutID("hscroll_panel_stack")
			};

			// Inner margins are 12 DPI pixels top and bottom and 8 left and right, so the code
			// does not touch the box edges.
			StackPanel container = new StackPanel()
			{
				ResizeMode = eStackPanelResizeMode.ResizeAll,
				StackOrder = eStackOrder.TopToBottom,
				MarginTop = GUIMeasurement.DpiPixels(12),
				MarginBottom = GUIMeasurement.DpiPixels(12),
				MarginLeft = GUIMeasurement.DpiPixels(8),
				MarginRight = GUIMeasurement.DpiPixels(8),
				Top = GUIMeasurement.NativePixels(0),
				LayoutID = new LayoutID("hscroll_content_stack")
			};

			AddChildGadget(stackPanel);
			stackPanel.AddChildGadget(container);

			ContentPanel = container;
		}
	}

	public class Label2 : GUIBase
	{
		[CSS("font_name", "font family name")]
		public string FontName
		{
			get
			{
				return fontName;
			}
			set
			{
				if (fontName == value)
					return;

				// A null name falls back to IDE.DefaultFont. Marking the label dirty makes the
				// next UpdateFontIfDirty reload the face.
				fontName = value ?? IDE.DefaultFont;
				isDirty = true;
				DirtyLayout();
			}
		}

		[CSS("font_stylename", "font family name")]
		public string FontStyleName
		{
			get
			{
				return fontStyle;
			}
			set
			{
				if (fontStyle == value)
					return;
				// The setter appends rather than replaces: setting "bold" and then "italic" gives
				// "bold,italic". Null clears the list. The equality check compares against the
				// accumulated string.
				if (value != null)
				{
					if (!String.IsNullOrEmpty(fontStyle))
						fontStyle += ("," + value);
					else
						fontStyle = value;
				}
				else
					fontStyle = "";

				isDirty = true;
				DirtyLayout();
			}
		}

		[CSS("font_size", "font size")]
		public float FontSize
		{
			get
			{
				return fontSize;
			}
			set
			{
				if (Math.Abs(fontSize - value) < float.Epsilon)
					return;

				// Size does not mark the font dirty, because the face depends only on name and
				// style flags. The size is passed separately at measure and draw time.
				fontSize = value;
				DirtyLayout();
			}
		}

		[CSS("caption", "label caption")]
		public string Caption
		{
			get
			{
				return caption;
			}
			set
			{
				if (caption == value)
					return;

				caption = value;
				DirtyLayout();
			}
		}

		[CSS("bg_colour", "background colour")]
		public Colour BgColour
		{
			get
			{
				return bgColour;
			}
			set
			{
				if (bgColour == value)
					return;

				bgColour = value;
				DirtyLayout();
			}
		}

		public GUIMeasurement DrawOffsetY
		{
			get;
			set;
		}

		/// <summary>
		/// These statics are shared by all Label2 instances. While RenderBatchState is set, every
		/// label draws relative to the given origin instead of its local content area.
		/// </summary>
		public static global::Graphics.Text.Text.BatchState RenderBatchState { get; set; }
		public static int RenderBatchState_OriginX { get; set; }
		public static int RenderBatchState_OriginY { get; set; }

		private string fontName = IDE.DefaultFont;
		private string fontStyle = "";
		private float fontSize = 9;

		private string caption = "";

		private Colour bgColour;
		private bool isDirty = true;
		private bool isUnderlineStyle;
		private bool isStrikethroughStyle;
		private bool isSubscriptStyle;
		private bool isSuperscriptStyle;
		private bool isDashedUnderlineStyle;

		private HbFontFace hbFontFace;

		public Label2(string caption, string styleName) : base("label")
		{
			StyleName = styleName;
			Caption = caption ?? "";

			// Labels never take mouse events, so clicks reach whatever is beneath them.
			GUIFlags &= ~eGUIFlags.HandleMouseEvents;

			OnRender.DoEveryTime(Label_OnRender);
			OnLayoutUpdate.DoEveryTime(Label_OnLayoutUpdate);

			// Resolving the face here lets the first layout pass measure real text.
			UpdateFontIfDirty();
		}

		private void Label_OnLayoutUpdate(bool updated, rect contentArea, rect clipArea)
		{
			if (!updated)
				return;

			UpdateFontIfDirty();
			// The label is measured only on passes where the layout changed, and the area is then
			// resized to fit.
			MeasureString(Caption, out float measuredWidth, out float measuredHeight);
			SetContentDimensions(contentArea, measuredWidth, measuredHeight);
		}

		private void SetContentDimensions(rect contentArea, float w, float h)
		{
			if (Width != null)
			{
				// Support for cases where we set the content area to be bigger than what we want.
				// IE: ScrollPanel sets the backing stackpanel to 100% height/width so the scrollbar won't move
				// into the content area. We override that here because it would muck up the scrollbars.
				float pixW = Width.ToPixels(contentArea.w, this);
				// A 100 percent measurement is ignored so the label keeps its measured size. The
				// pixel test compares the converted value with the full container size.
				if (!(Width.mode == eGUIMeasurementMode.Percentage && Math.Abs(pixW - contentArea.w) < float.Epsilon))
					w = pixW;
			}

			if (Height != null)
			{
				float pixH = Height.ToPixels(contentArea.h, this);
				if (!(Height.mode == eGUIMeasurementMode.Percentage && Math.Abs(pixH - contentArea.h) < float.Epsilon))
					h = pixH;
			}

			// The area is adjusted by the difference, so a label measured at 80 in a 100-wide area
			// shrinks by 20.
			Layout.AdjustAreaDimensions(DPIPixelToScreenConversion, w - contentArea.w, h - contentArea.h, true);
		}

		private void Label_OnRender(TimeSpan deltaTime, rect contentArea)
		{
			UpdateFontIfDirty();
			if (hbFontFace == null)
				return;

			if (contentArea.w == 0 || contentArea.h == 0)
				return;

			float drawX, drawY;
			if (RenderBatchState == null)
			{
				drawX = contentArea.x;
				drawY = contentArea.y;
			}
			else
			{
				// Use the absolute position when we're using BatchState as the
				// GUI local position was designed without taking the scroll area into consideration.
				rect absoluteContentArea = AbsoluteContentRect;
				drawX = absoluteContentArea.x - RenderBatchState_OriginX;
				drawY = absoluteContentArea.y - RenderBatchState_OriginY;
			}

			if (DrawOffsetY != null)
				drawY += DrawOffsetY.ToPixels(this);

			float drawFontSize = fontSize;
			float lineContentX = contentArea.x;
			float lineContentY = contentArea.y;
			float lineContentW = contentArea.w;
			float lineContentH = contentArea.h;

			// Subscript uses the lower half of the line and superscript the upper half. Both
			// divide the font size by 1.33, so 9 becomes about 6.77, which draws at 6 after the
			// int cast.
			if (isSubscriptStyle)
			{
				lineContentH *= 0.5f;
				lineContentY += lineContentH;
				drawY += lineContentH;
				drawFontSize /= 1.33f;
			}
			else if (isSuperscriptStyle)
			{
				lineContentH *= 0.5f;
				drawFontSize /= 1.33f;
			}

			Dpi d = DesktopDPI;
			global::Graphics.Text.Text.Draw((int)drawX, (int)drawY, Caption, hbFontFace, (int)drawFontSize, d, ContentColour, BgColour, false, RenderBatchState);

			if (isUnderlineStyle)
			{
				// The underline is drawn one pixel above the bottom of the line area, always in
				// white.
				Scene.DrawLine(lineContentX, lineContentY + lineContentH - 1, lineContentX + lineContentW, lineContentY + lineContentH - 1, DPIPixelToScreenConversion, Colour.White);
			}
			else if (isDashedUnderlineStyle)
			{
				const float offsetStep = 5;
				// Each dash is 2 units long and repeats every 5, starting at 2, so the dashes run
				// from 2 to 4, then 7 to 9, and so on.
				for (float x = 2; x < lineContentW; x += offsetStep)
				{
					Scene.DrawLine(lineContentX + x, lineContentY + lineContentH - 1, lineContentX + x + offsetStep - 3, lineContentY + lineContentH - 1, DPIPixelToScreenConversion, Colour.White);
				}
			}

			if (isStrikethroughStyle)
			{
				// The strikethrough sits one unit below the vertical middle and uses the content
				// colour.
				Scene.DrawLine(lineContentX, lineContentY + (lineContentH / 2) + 1, lineContentX + lineContentW, lineContentY + (lineContentH / 2) + 1, DPIPixelToScreenConversion, ContentColour);
			}
		}

		public Label2(string caption) : this(caption, "label")
		{
		}

		public Label2() : this("")
		{
		}

		private void UpdateFontIfDirty()
		{
			if (!isDirty)
				return;

			StyleFlags flags = StyleFlags.None;
			if (!String.IsNullOrEmpty(fontStyle))
			{
				isUnderlineStyle = false;
				isDashedUnderlineStyle = false;
				isStrikethroughStyle = false;
				isSuperscriptStyle = false;
				isSubscriptStyle = false;

				// Matching is case-insensitive on trimmed, exact entries. "underline" wins over
				// "dashed-underline" and "superscript" wins over "subscript".
				string[] styles = fontStyle.ToLowerInvariant().Split(',', StringSplitOptions.TrimEntries);

				if (styles.Contains("bold"))
					flags |= StyleFlags.Bold;
				if (styles.Contains("italic"))
					flags |= StyleFlags.Italic;
				if (styles.Contains("underline"))
					isUnderlineStyle = true;
				else if (styles.Contains("dashed-underline"))
					isDashedUnderlineStyle = true;
				if (styles.Contains("strikethrough"))
					isStrikethroughStyle = true;
				if (styles.Contains("superscript"))
					isSuperscriptStyle = true;
				else if (styles.Contains("subscript"))
					isSubscriptStyle = true;
			}

			// Only bold and italic affect the face itself. The other styles are drawn as extra
			// lines or offsets in Label_OnRender.
			hbFontFace = HbFontManager.GetFont(fontName, flags);
			isDirty = false;
		}

		/// <summary>
		/// Lines are split on newline characters. The width is the widest line and the height is
		/// the sum of the line heights, so "ab\ncdef" with widths 10 and 20 and height 12 each
		/// gives 20 by 24.
		/// </summary>
		private void MeasureString(string _text, out float _w, out float _h)
		{
			_w = 0;
			_h = 0;

			if (hbFontFace == null)
				return;
			if (String.IsNullOrEmpty(_text))
				return;

			Dpi d = DesktopDPI;
			string[] Lines = _text.Split("\n");
			foreach (string S in Lines)
			{
				hbFontFace.MeasureString(S, (int)fontSize, d, out float _lw, out float _lh);

				_w = Math.Max(_w, _lw);
				_h += _lh;
			}
		}
	}
}
