/*
 * Builds the font inspector's range panel and the separate glyph editor window used to choose
 * which characters a font resource covers. The panel lists each of the resource's ranges with a
 * preview drawn in the resource's own font, and rebuilds that list when the resource reports a
 * change to its ranges or font. The editor shows every character the font reports in a scrolling
 * grid; clicks, drags, preset buttons and imports edit the set m_selectedChars. When the editor
 * window is destroyed, that set is sorted into contiguous ranges and written back to the resource.
 * m_charList and m_charSet are built lazily from whichever font first needs them and are shared by
 * the previews and the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.FileAPI;
using SolbeTec.IDE;
using SolbeTec.GUI;

namespace SolbeTec.GUI.Gadgets.Inspector.Font
{
	//
	// inspector panel layout for font range editing
	// 
	internal class Inspector_FontRangePanel : Grid, IInspectorRootGadget
	{
		// btn_edit_glyphs
		private Button m_btnEditGlyphs = null;
		/// <summary>
		/// Null while no editor is open; OpenGlyphEditor focuses an existing window instead of
		/// building a second one, and the window's OnDestroyed handler sets this back to null.
		/// </summary>
		private Window m_glyphEditorWin = null;

		private GMFont m_fontRes = null;
		// ranges panel object
		private ScrollPanel m_rangePanel = null;
		// column headers
		private Grid m_rangeHeader = null;

		// grid of ranges and labels with examples
		private Grid m_rangeGrid = null;
		// FontTTF for glyph panel and char set
		private FontTTF m_fontTTF = null;
		/// <summary>
		/// Character codes in the order the font reports them, with 0x25af inserted at index 0; a
		/// glyph grid cell's index (row * Columns + column) indexes directly into this list. Null
		/// until BuildCharList runs and reset by ClearFontData.
		/// </summary>
		private List<UInt32> m_charList = null;
		/// <summary>
		/// The same codes as m_charList, kept as a set so membership checks in previews, imports
		/// and range checks take constant time.
		/// </summary>
		private HashSet<UInt32> m_charSet = null;

		// glyph selection panel
		private GlyphScrollPanel m_glyphPanel = null;

		/// <summary>
		/// Assigning a different resource clears the cached character data, stops watching the old
		/// resource and closes its editor before subscribing to the new one. The edit button is
		/// then deactivated when FontManager cannot find the new font name. Assigning the current
		/// value does nothing.
		/// </summary>
		private GMFont FontRes {
			get { return m_fontRes; }
			set {
				if(value != m_fontRes) {
					ClearFontData();
					if(m_fontRes != null) {
						m_fontRes.StopWatchingForChange(OnFontChanged);
						m_glyphEditorWin?.Destroy();
						m_glyphEditorWin = null;
					}
					m_fontRes = value;
					if(m_fontRes != null) {
						m_fontRes.StartWatchingForChange(OnFontChanged);
						m_btnEditGlyphs.Deactivated = !FontManager.IsFontAvailable(m_fontRes.fontName);
					}
				}
			}
		}

		private void SetFontTarget()
		{
			// Only a single target is edited. With no targets or several, FontRes becomes null and
			// PopulateRangeGrid returns at once, so the grid built for the previous target stays
			// on screen.
			if(InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1) {
				FontRes = InspectableInvocationTargets[0] as GMFont;
			} else {
				FontRes = null;
			}

			PopulateRangeGrid();
		}

		//
		// GUI colours
		// 
		[CSS("selection_colour", "selected cell colour for glyph editor")]
		public Colour CellSelectionColour { get; set; } = new Colour(0xff414225);

		[CSS("edit_hi_colour", "drag-edit area highlight colour")]
		public Colour EditHiColour { get; set; } = new Colour(0x18ffffff);

		[CSS("grid_colour", "glyph editor grid line colour")]
		public Colour GridColour { get; set; } = new Colour(0xff606060);

		[CSS("grid_bg_colour", "glyph editor grid bg colour")]
		public Colour GridBGColour { get; set; } = new Colour(0xff1a1a1a);

		[CSS("cell_focus_stroke", "glyph cell focus stroke colour")]
		public Colour CellFocusStroke { get; set; } = new Colour(0xff00ffee);

		[CSS("cell_focus_fill", "glyph cell focus fill colour")]
		public Colour CellFocusFill { get; set; } = new Colour(0xff184146);

		[CSS("invalid_text_col", "invalid text colour")]
		public Colour InvalidTextColour { get; set; } = new Colour(0xff0000ff);

		[CSS("invalid_text_bgcol", "invalid text background colour")]
		public Colour InvalidTextBGColour { get; set; } = new Colour(0xff0000ff);

		/// <summary>
		/// Unlike the colours above, this outline colour has no CSS attribute and keeps its initial
		/// value.
		/// </summary>
		private Colour CellOutlineColour { get; set; } = new Colour(0xffdadf52);

		/// <summary>
		/// The editor's working selection: GlyphEditorPopulateRanges fills it from the resource's
		/// ranges, the mouse, preset buttons and imports edit it, and RebuildRanges turns it back
		/// into ranges.
		/// </summary>
		private HashSet<UInt32> m_selectedChars = new HashSet<uint>();

		/// <summary>
		/// Caps the preview for long ranges. For a range 32 - 500, upper is cut to 32 + 128 = 160,
		/// so codes 32..160 are tested and "..." is appended.
		/// </summary>
		private static int MAX_RANGE_LENGTH = 128;
		private static float s_glyphFontSize = 16.0f;

		/// <summary>
		/// Column and row of the hovered glyph cell, or -1 when the mouse is outside the grid.
		/// </summary>
		private int m_mouseCellX = -1;
		private int m_mouseCellY = -1;
		/// <summary>
		/// m_focusCell is an index into m_charList set by the goto box, or -1. A negative
		/// m_focusFlashTimer means no flash is running and no tick handler is registered;
		/// StartFlashTimer relies on this to avoid registering twice.
		/// </summary>
		private int m_focusCell = -1;
		private float m_focusFlashTimer = -1.0f;
		/// <summary>
		/// Both values are milliseconds: the focus cell blinks for six periods (600 ms) and then
		/// stays lit until 3000 ms, when the highlight is removed.
		/// </summary>
		private static float kFocusFlashDuration = 3000.0f;
		private static float kFocusFlashPeriod = 100.0f;
		private SystemWeakEventRegistration<ProcessEvent> m_registration_FocusFlashTick = null;

		private bool m_bUpdateRanges = false;
		/// <summary>
		/// Index of the cell where a drag began and of the cell it has reached; they may be in
		/// either order, so every reader takes the min and max.
		/// </summary>
		private int m_selectCellStart = 0;
		private int m_selectCellEnd = 0;
		private bool m_bDragActive = false;
		/// <summary>
		/// Chosen on mouse down: starting a drag on an unselected cell adds the dragged span,
		/// starting on a selected one removes it.
		/// </summary>
		private bool m_bAddMode = false;

		/// <summary>
		/// Cell size in DPI pixels; every use multiplies it by DPIPixelToScreenConversion so hit
		/// testing, scrolling and drawing agree.
		/// </summary>
		private static point s_cellSize = new point(32.0f, 36.0f);

		private Label m_overLabel = null;
		private Label m_rangeLabel = null;
		private TextBox m_gotoTextbox = null;

		// Construction :::::::::::::::::::::

		public Inspector_FontRangePanel()
		{
			this.AllowInspectableBinding = true;

			// The edit button and range panel are looked up only once the layout exists, so they
			// stay null until then.
			OnLayoutCreated.DoOnce(ThisLayoutCreated);
		}

		public override void Destroy()
		{
			// Clearing FontRes first unsubscribes from the resource and closes the editor while
			// this gadget is still intact.
			FontRes = null;
			base.Destroy();
		}

		//
		// Deactivation
		// 
		public override bool Deactivated {
			get { return base.Deactivated; }
			set {
				// Deactivating the panel also deactivates the edit button, and reactivating it
				// reactivates the button.
				base.Deactivated = value;
				if(m_btnEditGlyphs != null) {
					m_btnEditGlyphs.Deactivated = value;
				}
			}
		}

		private void OnFontChanged(object _sender, string _property)
		{
			// Events from any other sender are ignored. A "ranges" change rebuilds the preview
			// grid and reloads the editor selection, a font or style change rebuilds character
			// data, and every other property is ignored.
			if(_sender == FontRes) {
				bool bbreak = false;
				switch(_property) {
					case "ranges": {
						PopulateRangeGrid();
						GlyphEditorPopulateRanges();
						bbreak = true;
						break;
					}
					case "fontName":
					case "styleName": {
						// Clearing the cached list must come before the labels are refreshed:
						// BuildCharList only rebuilds when m_charList is null, so otherwise the
						// previews would still filter by the old font's characters.
						ClearFontData();
						UpdateRangeLabelsFont();
						// if no font is available deactivate glyph editing
						if(!FontManager.IsFontAvailable(m_fontRes.fontName)) {
							m_btnEditGlyphs.Deactivated = true;
							m_glyphEditorWin?.Destroy();
							m_glyphEditorWin = null;
						} else {
							m_btnEditGlyphs.Deactivated = false;
							// m_fontTTF is null after ClearFontData, so reopening makes
							// OpenGlyphEditor load the new font and size the grid for its
							// character count.
							ReopenGlyphEditor();
						}
						break;
					}
					default: {
						bbreak = true;
						break;
					}
				}

				if(bbreak) {
					return;
				}
			}

		}
		private void ThisLayoutCreated()
		{
			m_btnEditGlyphs = FindGadget<Button>("btn_edit_glyphs");
			if(m_btnEditGlyphs != null) {
				// The handler is registered only when the layout contains the button;
				// OnFontChanged and the FontRes setter still use m_btnEditGlyphs directly.
				m_btnEditGlyphs.OnButtonClick.DoEveryTime(OpenGlyphEditor);
			}
			m_rangePanel = FindGadget<ScrollPanel>("range_panel");
			m_rangeHeader = FindGadget<Grid>("range_header");
		}

		//
		// resource inspector
		//
		public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
			// Each of the three binding entry points lets the base class update
			// InspectableInvocationTargets first and then picks the font from the new targets.
			base.BindInspectable(_inspectable, _recurse);
			SetFontTarget();
		}

		public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
		{
			base.SetInspectableTargets(_objects, _recurse);
			SetFontTarget();
		}

		public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
		{
			// The base call always receives false for recursion, whatever _recurse holds.
			base.CoalesceInspectables(_objects, false);
			SetFontTarget();
		}

		//
		// build the grid of font ranges in the font inspector panel
		// 
		private void PopulateRangeGrid()
		{
			// Called on every target change and every "ranges" change; the old grid is destroyed
			// and a new one is built from scratch.
			if(FontRes == null) {
				return;
			}

			m_rangeGrid?.Destroy();

			var ranges = FontRes.ranges;

			// One content-sized row per range. Column 0 is a fixed 94 pixels for the numeric
			// bounds and column 1 stretches for the preview characters.
			m_rangeGrid = new Grid {
				GridResizeMode = eGridResizeMode.AUTO_ROW,
				Top = GUIMeasurement.NativePixels(0.0f),
				Width = GUIMeasurement.Percentage(100.0f),
				MinWidth = new GUIMeasurement(280.0f, eGUIMeasurementMode.DPI_PIXEL),
				Left = GUIMeasurement.NativePixels(0.0f),
				GridColumnLayout = new[] {
					new GridLayout(94.0f, eGridLayoutMode.Pixel),
					new GridLayout(1.0f, eGridLayoutMode.STRETCH)
				},
				GridRowLayout = Enumerable.Repeat(new GridLayout(1.0f, eGridLayoutMode.CONTENT), ranges.Count).ToArray()
			};

			// add rows for preview text
			for(int ir = 0; ir < m_rangeGrid.NumRows; ++ir) {
				// Rows map one-to-one onto FontRes.ranges because NumRows comes from ranges.Count;
				// even rows get the stripe style.
				FontRange range = ranges[ir];
				GUIBase rangecell = m_rangeGrid[0, ir];
				GUIBase rangecharscell = m_rangeGrid[1, ir];
				if((ir & 1) == 0) //stripe
				{
					rangecell.StyleName = "ins_table_row_stripe";
					rangecharscell.StyleName = "ins_table_row_stripe";
				}
				var label = new Label {
					Left = GUIMeasurement.DpiPixels(0.0f),
					Top = GUIMeasurement.DpiPixels(0.0f),
					Height = GUIMeasurement.DpiPixels(22.0f),
					AutoSize = false,
					HandleMouseEvents = true
				};
				rangecell.Clip = new[] { GUIMeasurement.DpiPixels(4.0f), GUIMeasurement.DpiPixels(0.0f), GUIMeasurement.DpiPixels(4.0f), GUIMeasurement.DpiPixels(0.0f) };

				// The bounds are shown in decimal, for example "32 - 127".
				label.Caption = string.Format("{0} - {1}", range.lower, range.upper);

				rangecell.AddChildGadget(label);

				// characters example grid
				label = new Label { StyleName = "ins_rangechars_label" };

				// The size comes from the label's style and only the family and style are swapped
				// for the resource's, so the preview renders in the target font.
				float fontSize = label.Font.RequestedSize;
				label.SetFont(FontRes.fontName, fontSize, eAntiAliasMode.STRONG, eFontStyleFlags.None, FontRes.styleName);
				// If no character list exists yet, this label's font becomes the source for
				// m_charList and m_charSet, which the glyph editor then reuses.
				label.Caption = GetRangeCharString(range, label.Font);

				rangecharscell.AddChildGadget(label);
			}

			m_rangePanel.AddChildGadget(m_rangeGrid);
		}

		//
		// Build range string for Final Character Grid labels
		// 
		private string GetRangeCharString(FontRange range, FontTTF _font)
		{
			// Only codes the cached character set contains are appended, so gaps in the font
			// simply shorten the preview instead of showing empty glyphs.
			bool bTruncated = false;

			// set actual size of range to cap at a maximum length
			int upper = range.upper;
			if(upper > range.lower + MAX_RANGE_LENGTH) {
				upper =  range.lower + MAX_RANGE_LENGTH;
				bTruncated = true;
			}

			BuildCharList(_font);

			StringBuilder sb = new StringBuilder(256);

			for(Int32 ic = range.lower; ic <= upper; ++ic) {
				if(m_charSet.Contains((UInt32)ic)) { 
					sb.Append((char)ic);
				}
			}			

			if(bTruncated) {
				sb.Append("...");
			}

			return sb.ToString();
		}

		private void UpdateRangeLabelsFont()
		{
			// only update if we have the panel already and a font
			if(m_rangeGrid == null || FontRes == null || m_rangeGrid.NumRows == 0) {
				return;
			}

			for(int ir = 0; ir < m_rangeGrid.NumRows; ++ir) {
				Label label = m_rangeGrid.RetrieveGridCell(ir, 1)?.ChildGadgets?.FirstOrDefault() as Label;
				if(label != null) {
					label.Caption = string.Empty;

					float fontSize = label.Font.RequestedSize;
					label.SetFont(FontRes.fontName, fontSize, eAntiAliasMode.STRONG, eFontStyleFlags.None, FontRes.styleName);
					FontRange range = (ir < FontRes.ranges.Count) ? FontRes.ranges[ir] : null;
					if(range != null) {
						label.Caption = GetRangeCharString(range, label.Font);
					}
				}
			}
		}

		private Boolean m_bfocusFlashOn = false;
		/// <summary>
		/// A render is requested only when the state actually flips, so FocusFlashTick can assign
		/// it on every frame cheaply.
		/// </summary>
		private Boolean FocusFlashOn {
			get { return m_bfocusFlashOn; }
			set {
				if(value != m_bfocusFlashOn) {
					m_bfocusFlashOn = value;
					m_glyphPanel.RequireRender = true;
				}
			}
		}

		/// <summary>
		/// Static, so the last undocked editor bounds are shared by every panel instance. They are
		/// restored clamped to the current screen; for a 1920-wide screen and a saved left of 1800
		/// with width 400, left becomes 1920 - 400 = 1520.
		/// </summary>
		private static rect ms_windowPos = null;

		private ToggleButton m_rangeNormal, m_range_digits, m_range_ascii, m_range_letters, m_range_all;

		private void OpenGlyphEditor()
		{
			if(FontRes == null) {
				return;
			}

			// A second open request only brings the existing window to the front.
			if(m_glyphEditorWin != null) {
				SolbeTec.IDE.WindowManager.SetFocus(m_glyphEditorWin, true);
				return;
			}

			// build glyph editor window
			var layout = LayoutManager.CreateLayout("Inspector_GlyphEditor");
			var win = layout[0] as Window;
			win.StyleName = "ab_drop_shadow";
			SolbeTec.IDE.WindowManager.AddWindow(win);

			if(ms_windowPos != null) {
				var screenw = GUI.WindowManager.Width;
				var screenh = GUI.WindowManager.Height;
				var winMinPosX = MathHelper.Clamp(ms_windowPos.left, 0.0f, screenw - ms_windowPos.w);
				var winMinPosY = MathHelper.Clamp(ms_windowPos.top, 0.0f, screenh - ms_windowPos.h);
				var sizew = Math.Min(ms_windowPos.w, screenw);
				var sizeh = Math.Min(ms_windowPos.h, screenh);
				win.Left = GUIMeasurement.NativePixels(winMinPosX);
				win.Top = GUIMeasurement.NativePixels(winMinPosY);
				win.Width = GUIMeasurement.NativePixels(sizew);
				win.Height = GUIMeasurement.NativePixels(sizeh);
			} else {
				InspectorHelper.PositionGadget(win, this);
			}
			m_glyphEditorWin = win;
			win.LocaliseArgs = new[] { FontRes.name };
			m_overLabel = win.FindGadget<Label>("label_ucode");
			m_rangeLabel = win.FindGadget<Label>("label_ucode_range");
			m_gotoTextbox = win.FindGadget<TextBox>("goto_textbox");
			// Captured once so the key handler can restore the normal text colour after
			// GotoCharCode has marked an entry as invalid.
			Colour defaultTextColour = m_gotoTextbox.TextColour;
			m_gotoTextbox.OnTextUpdated.DoEveryTime(GotoCharCode);
			// Enter on either keyboard jumps to the typed code; any other key resets the invalid
			// colours. Every key returns false.
			m_gotoTextbox.OnKeyDown.DoEveryTime((Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat) => { if((_key == Key.Enter) || (_key == Key.NP_ENTER)) { GotoCharCode(m_gotoTextbox.Text); } else { m_gotoTextbox.ContentColour = Colour.White; m_gotoTextbox.TextColour = defaultTextColour; } return false; });

			// import button
			var btn = new Button();
			btn.StyleName = "title_button_style";
			btn.StyleName = "ab_import_icon";
			btn.ToolTipLocalisationCaption = "Marketplace_MyLibrary_Import";
			btn.OnButtonClick.DoEveryTime(() =>
			{
				var menu = new ContextMenu();
				menu.AddLocalisedEntry("fontrange_from_code", ImportFromCode);
				menu.AddLocalisedEntry("fontrange_from_file", ImportFromFile);
				menu.ActivateMenuAtMousePos(win, true);
			});

			var buttonStack = win.TitleButtonStack;
			if(buttonStack != null) {
				buttonStack.AddChildGadget(btn);
			}

			// On close the selection is written back to the resource first, then an undocked
			// window's bounds are remembered for the next open, the reference is cleared so
			// OpenGlyphEditor builds a fresh window, and any focus flash is stopped.
			m_glyphEditorWin.OnDestroyed.DoEveryTime((GUI.GUIBase _g) => { RebuildRanges(); if(!m_glyphEditorWin.Docked) { ms_windowPos = new SolbeTec.Core.Utils.rect(m_glyphEditorWin.Left.ToPixels(this), m_glyphEditorWin.Top.ToPixels(this), m_glyphEditorWin.Width.ToPixels(this), m_glyphEditorWin.Height.ToPixels(this), true); } m_glyphEditorWin = null; StartFlashTimer(false); });

			m_rangeNormal = win.FindGadget<ToggleButton>("btn_normal");
			m_range_digits = win.FindGadget<ToggleButton>("btn_digits");
			m_range_ascii = win.FindGadget<ToggleButton>("btn_ascii");
			m_range_letters = win.FindGadget<ToggleButton>("btn_letters");
			m_range_all = win.FindGadget<ToggleButton>("btn_all");

			var glyphPanelCell = win.FindGadget("glyph_panel_cell");

			// hook up buttons
			m_rangeNormal.OnButtonStateChange.DoEveryTime((bool _pressed) => { SetRange(32,127,_pressed); UpdateRangeButtonStates(); });
			// The preset spans overlap (digits and letters lie inside 32-127, which lies inside
			// 32-255), so after each toggle all button states are recomputed from the selection.
			m_range_digits.OnButtonStateChange.DoEveryTime((bool _pressed) => { SetRange(48,57,_pressed); UpdateRangeButtonStates(); });
			m_range_ascii.OnButtonStateChange.DoEveryTime((bool _pressed) => { SetRange(32,255,_pressed); UpdateRangeButtonStates();});
			m_range_letters.OnButtonStateChange.DoEveryTime((bool _pressed) => { SetRange(65,90,_pressed); SetRange(97,122,_pressed); UpdateRangeButtonStates(); });
			m_range_all.OnButtonStateChange.DoEveryTime(SelectAllGlyphs);

			// build interactive gadget for glyph selection
			if(m_fontTTF == null) {
				// The font is loaded once per resource and kept until ClearFontData; the
				// resource's bold and italic flags become style flags for the load.
				var style = eFontStyleFlags.None;
				if(FontRes.bold) style |= eFontStyleFlags.Bold;
				if(FontRes.italic) style |= eFontStyleFlags.Italic;

				FaceOpDescriptor faceDescriptor = new FaceOpDescriptor();
				FontHelper.SetFaceDescriptorFromFont(faceDescriptor, FontRes);

				m_fontTTF = FontManager.GetFont(FontRes.fontName, FontRes.styleName, s_glyphFontSize, style, eRenderMode.Outline, faceDescriptor);

				// preload this for fall-back grid
				m_fontTTF.RequestCharacters(new UInt32[] { 0x25af }, true);

				// If the preview labels already built the list, this call keeps it; otherwise the
				// list comes from this font, with 0x25af at index 0.
				BuildCharList(m_fontTTF);
			}

			// The grid's glyph count is fixed when the panel is created, so a new character list
			// needs a rebuilt editor, which ReopenGlyphEditor provides.
			m_glyphPanel = new GlyphScrollPanel(m_charList.Count);
			m_glyphPanel.OnClientRender.DoEveryTime(GlyphPanelRender);
			m_glyphPanel.Left = GUIMeasurement.DpiPixels(6.0f);
			m_glyphPanel.Right = GUIMeasurement.DpiPixels(6.0f);
			m_glyphPanel.Top = GUIMeasurement.DpiPixels(0.0f);
			m_glyphPanel.Bottom = GUIMeasurement.DpiPixels(4.0f);
			glyphPanelCell.AddChildGadget(m_glyphPanel);
			m_glyphPanel.OnMouseMove.DoEveryTime(GlyphPanelMouse);
			m_glyphPanel.OnMouseDown.DoEveryTime(GlyphPanelMouseDown);
			m_glyphPanel.OnMouseUp.DoEveryTime(GlyphPanelMouseUp);

			// now make sure checkboxes and everything else is up to date
			GlyphEditorPopulateRanges();
		}

		//
		// update range select buttons with current range selection status
		// 
		private void UpdateRangeButtonStates()
		{
			bool bIsNormal = CheckRange(32, 127);
			bool bIsDigits = CheckRange(48, 57);
			bool bIsAscii = CheckRange(32, 255);
			bool bIsLetters = CheckRange(65, 90) && CheckRange(97, 122);
			// CheckRange ignores codes the font lacks, so a preset counts as pressed when every
			// code it covers that the font has is selected. "All" compares the selection count
			// with the character set's count.
			bool bIsAll = m_selectedChars.Count == m_charSet.Count;
			m_rangeNormal.Pressed = bIsNormal;
			m_range_digits.Pressed = bIsDigits;
			m_range_ascii.Pressed = bIsAscii;
			m_range_letters.Pressed = bIsLetters;
			m_range_all.Pressed = bIsAll;
		}

		//
		// interpret entry to textbox to find char code or character and scroll panel to display that cell
		// 
		private void GotoCharCode(string _text)
		{
			// A single character is taken as itself and anything longer is parsed as hexadecimal,
			// so both "A" and "41" reach code 0x41. Text that fails to parse leaves the code at 0
			// and nothing happens; a code the font lacks turns the box to the invalid colours.
			_text = _text?.Trim();
			if(string.IsNullOrEmpty(_text)) {
				return;
			}

			// convert string to value
			UInt32 ccode = 0;

			if(_text.Length > 1) {
				try {
					ccode = Convert.ToUInt32(_text, 16);
				} catch(Exception) {
				}
			} else if(_text.Length == 1) {
				if(_text.Length == 1) {
					ccode = _text.Last();
				}
			}

			// try and scroll to, normalise the sizings
			if(ccode != 0) {
				if(m_charSet.Contains(ccode)) {
					ShowGlyph(ccode);
				} else {
					m_gotoTextbox.ContentColour = InvalidTextBGColour;
					m_gotoTextbox.TextColour = InvalidTextColour;
				}
			}
		}

		//
		// if index of ccode is already on screen do nothing
		// otherwise make sure it scrolls to either the top or bottom of the content area
		// and apply the focus cell and highlight
		// 
		private void ShowGlyph(UInt32 _ccode)
		{
			// With a cell height of 36, a client height of 360 and scroll 0, rows 0..9 are fully
			// visible. Index 500 in 10 columns is row 50, so scroll becomes 52 * 36 - 360 = 1512,
			// showing rows 42..51 with row 50 above the bottom row. A row above the view scrolls
			// to (row - 1) * 36 instead.
			int charIndex = m_charList.IndexOf(_ccode);

			if(charIndex != -1) {
				float cellHeight = s_cellSize.y * DPIPixelToScreenConversion;
				float clientAreaHeight = m_glyphPanel.RelativeContentRect.h;
				float currentScrollPos = m_glyphPanel.VerticalScrollValue;

				int cellRow = charIndex / m_glyphPanel.Columns;

				int topCell = (int)Math.Ceiling(currentScrollPos / cellHeight);
				int bottomCell = (int)Math.Floor((currentScrollPos + clientAreaHeight - cellHeight) / cellHeight);

				// if we're not on screen, scroll
				if(cellRow < topCell) {
					// extra 1 to get top of container to be an empty row above as well (allows for margins etc, and getting 'set row' into view)
					float newScrollPos = Math.Max(cellRow - 1, 0) * cellHeight;
					m_glyphPanel.Scroll(eGUIDirection.Vertical, newScrollPos);
				} else if(cellRow > bottomCell) {
					// this places the cell *on top* of the next row so it is not 'bound' against the clip region and will scroll into view
					// we start off adding 1 so it's padded by cellheight above (2 rows) and and the end the remainder pads it so it's 1 cell height
					// at the bottom
					float newScrollPos = Math.Max((cellRow + 2) * cellHeight - clientAreaHeight, 0);
					m_glyphPanel.Scroll(eGUIDirection.Vertical, newScrollPos);
				}

				m_focusCell = charIndex;

				StartFlashTimer(true);
			}
		}

		private void StartFlashTimer(bool _start)
		{
			// Restarting while a flash runs only resets the timer, because the tick is registered
			// once. Stopping also clears m_focusCell, so the highlight disappears with the timer.
			if(_start) {
				if(m_focusFlashTimer < 0.0f) {
					m_registration_FocusFlashTick = WindowManager.OnProcess.DoEveryTime(FocusFlashTick);
				}
				m_focusFlashTimer = 0.0f;
				FocusFlashOn = true;
			} else {
				if(m_focusFlashTimer >= 0.0f) {
					m_registration_FocusFlashTick?.Remove();
				}
				m_focusFlashTimer = -1.0f;
				m_focusCell = -1;
			}
		}

		//
		// flash the cell on and off, then leave it on
		// 
		private void FocusFlashTick(TimeSpan _delta)
		{
			// With a 100 ms period the cell is lit during 0-99, dark during 100-199, and so on
			// until dark at 500-599; from 600 ms it stays lit until 3000 ms.
			m_focusFlashTimer += (float)_delta.TotalMilliseconds;

			if(m_focusFlashTimer >= kFocusFlashDuration) {
				StartFlashTimer(false);
			} else if(m_focusFlashTimer < kFocusFlashPeriod * 6.0f) {
				int period = (int)(m_focusFlashTimer / kFocusFlashPeriod);
				FocusFlashOn = ((period & 1) == 0);
			} else {
				FocusFlashOn = true;
			}
		}

		//
		// build char list from font
		// 
		private void BuildCharList(FontTTF _font)
		{
			// Lazy: the first font passed after ClearFontData defines the list, and later calls
			// with another font return without change.
			if(m_charList == null) {
				m_charList = _font.FontForCurrentDPI().GetAvailableChars();
				// make sure to add the x25af cell to the beginning of it
				m_charList.Insert(0, 0x25af);
				m_charSet = new HashSet<uint>(m_charList);
			}
		}

		//
		// clear char list and char set
		// 
		private void ClearFontData()
		{
			// m_selectedChars is left untouched, so selected codes survive a font change and are
			// filtered again on the next repopulate.
			m_fontTTF = null;
			m_charList = null;
			m_charSet = null;
		}

		//
		// completely rebuild so it sets up the new font
		// 
		private void ReopenGlyphEditor()
		{
			// The window's top-left is read before Destroy, whose OnDestroyed handler writes the
			// selection back and clears m_glyphEditorWin so OpenGlyphEditor builds a new window.
			// The saved position then overrides wherever that new window was placed.
			if(m_glyphEditorWin != null) {
				float top = m_glyphEditorWin.Top.ToPixels(this);
				float left = m_glyphEditorWin.Left.ToPixels(this);

				m_glyphEditorWin.Destroy();
				OpenGlyphEditor();

				m_glyphEditorWin.Top = new GUIMeasurement(top, eGUIMeasurementMode.DPI_PIXEL);
				m_glyphEditorWin.Left = new GUIMeasurement(left, eGUIMeasurementMode.DPI_PIXEL);
			}
		}

		private void GlyphEditorPopulateRanges()
		{
			// Does nothing while no editor is open, since the selection and glyph panel exist only
			// for the editor.
			if(m_glyphEditorWin ==  null) {
				return;
			}

			m_bUpdateRanges = false;

			// The selection is replaced by every code in the resource's ranges that the current
			// font has, discarding unsaved edits.
			m_selectedChars.Clear();
			foreach(var range in FontRes.ranges) {
				for(UInt32 ic = (UInt32)range.lower; ic <= range.upper; ++ic) {
					if(m_charSet.Contains(ic)) {
						if(!m_selectedChars.Contains(ic)) {
							m_selectedChars.Add(ic);
						}
					}
				}
			}

			m_glyphPanel.RequireRender = true;
			UpdateRangeButtonStates();
		}

		//
		// update the font ranges from the selection
		// 
		private void RebuildRanges()
		{
			// The selection is sorted and split wherever consecutive codes differ by more than
			// one. For {65, 66, 67, 70, 71} this gives 65 - 67 and 70 - 71; an empty selection
			// gives an empty list.
			if(FontRes == null) {
				return;
			}

			List<uint> sortedList = m_selectedChars.ToList(); 
			sortedList.Sort();

			// build range list
			List<FontRange> newList = new List<FontRange>();
			if(sortedList.Any()) {
				int start = (int)sortedList.First();
				int last = start;

				for(int ic = 1; ic < sortedList.Count; ++ic) {
					int curChar = (int)sortedList[ic];
					if(last != curChar - 1) {
						newList.Add(new FontRange(start, last));
						start = curChar;
					}
					last = curChar;
				}
				newList.Add(new FontRange(start, last));
			}

			// compare the new ranges against the current ones
			var bSame = false;
			// The resource's range list is replaced only when the count or any bound differs from
			// the current ranges.
			if(newList.Count != FontRes.ranges.Count) {
			} else {
				bSame = true;
				for(int ir = 0; ir < newList.Count; ++ir) {
					FontRange rangea = newList[ir];
					FontRange rangeb = FontRes.ranges[ir];
					if((rangea.lower != rangeb.lower) || (rangea.upper != rangeb.upper)) {
						bSame = false;
						break;
					}
				}
			}


			if(bSame == false) {
				FontRes.ranges = new ResourceList<FontRange>(newList);
			}
		}

		private bool SetHighlightedCell(int _cellx, int _celly)
		{
			// Returns true only when the hovered cell changes, which GlyphPanelMouse uses to avoid
			// redundant drag updates. The caption shows the code as four or more hex digits, so
			// code 65 appears as "0041".
			if((_cellx != m_mouseCellX) || (_celly != m_mouseCellY)) {
				m_mouseCellX = _cellx;
				m_mouseCellY = _celly;
				m_glyphPanel.RequireRender = true;

				// get cell's character code
				int charIndex = -1;
				if(m_mouseCellX >= 0 && m_mouseCellY >= 0) {
					charIndex = (m_mouseCellY * m_glyphPanel.Columns) + m_mouseCellX;
				}

				if(charIndex >= 0 && charIndex < m_charList.Count) {
					uint ccode = m_charList[charIndex];
					m_overLabel.Caption = ccode.ToString("X4");
				} else {
					m_overLabel.Caption = string.Empty;
				}

				UpdateRangeLabel(charIndex);
				return true;
			}
			return false;
		}

		//
		// look for the block of range the cell is in
		// if start != end show that range
		// 
		private void UpdateRangeLabel(int ix)
		{
			// Scans neighbouring cells in character-list order, not code order, so a run can join
			// codes the font has with gaps between them. The scans never reach index 0, the
			// inserted 0x25af cell, and a label is shown only for a run of at least two cells.
			string rangeStr = string.Empty;

			// check if cell is within a range
			if(ix >= 0 && ix < m_charList.Count) {
				uint ccode = m_charList[ix];

				// sanity
				int curChar = Math.Max(ix, 1);
				int startRange = curChar, lastRange = curChar;

				if(m_selectedChars.Contains(ccode)) {
					// just scan in either direction, wouldn't be hard to implement binary searching for a range
					// but it doesn't need to be fast
					for(int ic = curChar - 1; ic >= 1 && m_selectedChars.Contains(m_charList[ic]); --ic) {
						startRange = ic;
					}
					for(int ic = ix + 1; ic < m_charList.Count && m_selectedChars.Contains(m_charList[ic]); ++ic) {
						lastRange = ic;
					}
				}

				// if anything turn it on
				if(startRange != lastRange) {
					string from = m_charList[startRange].ToString("X4");
					string to = m_charList[lastRange].ToString("X4");
					rangeStr = string.Format("{0} - {1}", from, to);
				}
			}

			m_rangeLabel.Caption = rangeStr;
		}

		private void GlyphPanelMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// The cell comes from the last mouse move's hover position rather than from these
			// click coordinates.
			if((_buttons & eMouseButtons.Left) != 0) {
				// get cell's character code
				int charIndex = -1;
				if(m_mouseCellX >= 0 && m_mouseCellY >= 0) {
					charIndex = (m_mouseCellY * m_glyphPanel.Columns) + m_mouseCellX;
				}

				if(charIndex >= 0 && charIndex < m_charList.Count) {
					m_bDragActive = true;
					m_selectCellStart = m_selectCellEnd = charIndex;

					uint ccode = m_charList[charIndex];
					// determine whether we're adding or subtracting from the current range
					// store the character code
					if(m_selectedChars.Contains(ccode)) {
						m_bAddMode = false;
					} else {
						m_bAddMode = true;
					}

					m_glyphPanel.RequireRender = true;
				}
			}
		}

		private void GlyphPanelMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if(m_bDragActive) {
				m_bDragActive = false;

				// apply action to glyphs, then check cell if unset
				int startCell = Math.Min(m_selectCellStart, m_selectCellEnd);
				int endCell = Math.Max(m_selectCellStart, m_selectCellEnd);
				if((startCell < 0) || (endCell >= m_charList.Count)) {
					return;
				}
				bool bChanged = false;
				for(int ic = startCell; ic <= endCell; ++ic) {
					// get
					uint ccode = m_charList[ic];
					// action
					if(m_bAddMode) {
						bChanged |= m_selectedChars.Add(ccode);
					} else {
						bChanged |= m_selectedChars.Remove(ccode);
					}
				}

				// update
				m_bUpdateRanges |= bChanged;
				// always update, so we set up a range label, even if nothing changed
				UpdateRangeLabel(m_selectCellEnd);
				// Preset buttons are refreshed only when the selection changed, but the range
				// label is refreshed after every drag.
				if(bChanged) UpdateRangeButtonStates();

				m_glyphPanel.RequireRender = true;
			}
		}

		//
		// work out row/col index of mousepos in scroll panel, return true if we're within bounds
		//
		private bool FindCellAtMousePos(float _mousex, float _mousey, out int _cellX, out int _cellY)
		{
			// Mouse coordinates are converted to the panel's client space and the scroll offset is
			// added, so rows count from the top of the content. With a cell height of 36, scroll
			// 72 and mouse y 10, the row is floor(82 / 36) = 2.
			_cellX = _cellY = -1;

			// first check if mouse is inside the content area
			rect contentArea = m_glyphPanel.RelativeContentRect;
			if(_mousex < contentArea.x || _mousex > contentArea.right) {
				return false;
			} else if(_mousey < contentArea.top || _mousey > contentArea.bottom) {
				return false;
			}

			// ensure cells are the same size as they are drawn
			// convert _mousex/y to client widget space
			m_glyphPanel.Layout.ConvertRelativePositionToGadgetOrigin(_mousex, _mousey, out _mousex, out _mousey);

			float dpiRatio = DPIPixelToScreenConversion;
			float cellWidth = s_cellSize.x * dpiRatio;
			float cellHeight = s_cellSize.y * dpiRatio;
			_cellX = (int)Math.Floor(_mousex / cellWidth);
			_cellY = (int)Math.Floor((m_glyphPanel.VerticalScrollValue + _mousey) / cellHeight);
			if((_cellX >= 0) && (_cellX < m_glyphPanel.Columns) && (_cellY >= 0) && (_cellY < m_glyphPanel.Rows)) {
				return true;
			} else {
				_cellX = _cellY = -1;
				return false;
			}
		}

		private void GlyphPanelMouse(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			int cellx, celly;
			bool bCellFound = FindCellAtMousePos(_mousex, _mousey, out cellx, out celly);
			// Hover tracking runs even without a drag so the code and range labels follow the
			// mouse.
			bool bDirtyEvent = SetHighlightedCell(cellx, celly);

			// A drag is extended only onto a cell that exists and differs from the last hovered
			// one; cells past the end of the list keep the previous end.
			if(m_bDragActive && bCellFound && bDirtyEvent) {
				m_glyphPanel.RequireRender = true;

				// update
				var charIndex = (celly * m_glyphPanel.Columns) + cellx;
				if(charIndex >= 0 && charIndex < m_charList.Count) {
					m_selectCellEnd = charIndex;
				}
			}
		}

		//
		// set range from first to last to all true or all false
		// 
		private void SetRange(int _from, int _to, bool _add)
		{
			// Works on code values, not grid indices. The return values of Add and Remove record
			// whether the selection really changed.
			if(_add) {
				for(int ic = _from; ic <= _to; ++ic) {
					// set 'update' if the characters changed (added was true)
					m_bUpdateRanges |= m_selectedChars.Add((uint)ic);
				}
			} else {
				for(int ic = _from; ic <= _to; ++ic) {
					// set 'update' if the characters changed (removed was true)
					m_bUpdateRanges |= m_selectedChars.Remove((uint)ic);
				}
			}

			m_glyphPanel.RequireRender = true;
		}

		//
		// return false if any character in range is false
		// if none are set return true
		// 
		private bool CheckRange(int _from, int _to)
		{
			// A code the font lacks never makes the check fail, so a span containing none of the
			// font's characters returns true.
			for(int ic = _from; ic <= _to; ++ic) {
				if(!m_selectedChars.Contains((uint)ic)) {
					if(m_charSet.Contains((UInt32)ic)) {
						return false;
					}
				}
			}
			return true;
		}

		private void SelectAllGlyphs(bool _select)
		{
			// Selecting copies the entire character set, including 0x25af; every preset button is
			// then forced to the same pressed state.
			if(_select == false) {
				m_selectedChars.Clear();
			} else {
				m_selectedChars = new HashSet<uint>(m_charSet);
			}
			m_bUpdateRanges = true;
			m_rangeNormal.Pressed = m_range_digits.Pressed = m_range_ascii.Pressed = m_range_letters.Pressed = m_range_all.Pressed = _select;
			m_glyphPanel.RequireRender = true;
		}

		//
		// font selection panel render method
		//
		private void GlyphPanelRender(TimeSpan _deltatime, rect _contentArea)
		{
			// Only rows within the visible window are drawn. With a cell height of 36, scroll 100
			// and a 360-high view, rows 2 to ceil(460 / 36) = 13 are covered, capped at the
			// panel's row count.
			float dpiRatio = DPIPixelToScreenConversion;
			float cellWidth = s_cellSize.x * dpiRatio;
			float cellHeight = s_cellSize.y * dpiRatio;
			Colour gridColour = GridColour;
			float scrollPosY = m_glyphPanel.VerticalScrollValue;
			int cols = m_glyphPanel.Columns;
			int allRows = m_glyphPanel.Rows;
			float totalWidth = cols * cellWidth;
			float totalHeight = Math.Min(allRows * cellHeight, _contentArea.h);

			// build glyph list
			PrimitiveBuilder<VertexFormatXYCUV> plotter = null;
			TextureRef prevTexture = null;

			// Cells past the end of m_charList in the last row get grid lines but no glyph, since
			// drawing stops at lastVisibleCell.
			int firstVisibleRow = (int)(scrollPosY / cellHeight);
			int lastVisibleRow = Math.Min((int)Math.Ceiling((scrollPosY + _contentArea.h) / cellHeight), m_glyphPanel.Rows);

			int firstVisibleCell = firstVisibleRow * cols;
			int lastVisibleCell = Math.Min(lastVisibleRow * cols, m_charList.Count);

			// only do full rows
			totalHeight = (lastVisibleRow - firstVisibleRow) * cellHeight;

			// build grid geometry for scroll area
			rect gridRect = new rect(_contentArea.left + 1.0f, firstVisibleRow * cellHeight + 1.0f, totalWidth, totalHeight);
			// render grid
			Scene.DrawQuad(gridRect.left, gridRect.top, totalWidth, totalHeight, GridBGColour);
			Scene.DrawGrid(gridRect, cellWidth, cellHeight, true, true, gridColour);

			// cells that are dirty :)
			List<UInt32> dirtyList = new List<UInt32>();

			// edit cell ranges
			int dragCellMin = Math.Min(m_selectCellStart, m_selectCellEnd);
			int dragCellMax = Math.Max(m_selectCellStart, m_selectCellEnd);

			var ftf = m_fontTTF.FontForCurrentDPI();

			for(int ichar = firstVisibleCell; ichar < lastVisibleCell; ++ichar) {
				UInt32 ccode = m_charList[ichar];
				int cellRow = ichar / cols;
				int cellCol = ichar % cols;
				// build cell position
				int cellx = (int)(cellCol * cellWidth);
				int celly = (int)(cellRow * cellHeight);

				// include if currently being dragged
				bool inDragArea = (m_bDragActive && (ichar >= dragCellMin) && (ichar <= dragCellMax));

				// selected cell rendering
				if(((m_selectedChars.Contains(ccode)) && (!inDragArea || m_bAddMode)) ||
					(inDragArea && m_bAddMode)) {
					// Selected cells are filled unless a remove-mode drag covers them, and an
					// add-mode drag fills its whole span, so the grid previews the drag result
					// before mouse up.
					Scene.DrawQuad(cellx + 1, celly + 1, cellWidth - 2.0f, cellHeight - 2.0f, CellSelectionColour);
					Scene.DrawBox(cellx, celly, cellWidth, cellHeight, CellOutlineColour, 1.0f);
				}
				// temporary overlay for drag mode
				if(inDragArea) {
					Scene.DrawQuad(cellx + 1, celly + 1, cellWidth - 2.0f, cellHeight - 2.0f, EditHiColour);
				}
				// mouse over cell
				if((cellCol == m_mouseCellX) && (cellRow == m_mouseCellY)) {
					Scene.DrawBox(cellx, celly, cellWidth, cellHeight, CellOutlineColour, 2.0f * DPIPixelToScreenConversion);
				}

				// cell highlight from menu select
				if((ichar == m_focusCell) && (FocusFlashOn)) {
					Scene.DrawQuad(cellx + 1, celly + 1, cellWidth - 2.0f, cellHeight - 2.0f, CellFocusFill);
					Scene.DrawBox(cellx - 1, celly - 1, cellWidth + 2, cellHeight + 2, CellFocusStroke, 2.0f);
				}

				// Glyphs missing from the DPI cache are skipped and requested after the loop, at
				// most kRequestBatchSize per frame, with another render requested so they appear
				// on later frames.
				if(!ftf.HasCharacter(ccode)) {
					if(dirtyList.Count < kRequestBatchSize) {
						dirtyList.Add(ccode);
					}
					continue;
				}

				// draw glyph
				CachedGlyph cglyph = ftf.GetGlyph(ccode, false, false);
				if(cglyph != null) {
					// A builder binds one texture, so a new batch is started whenever a glyph
					// lives on a different texture page than the previous one.
					if(plotter == null || prevTexture != cglyph.slot.TexturePage) {
						if(plotter != null) {
							plotter.End();
						}
						plotter = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 384, "fontDrawing").SetTexture1(cglyph.slot.TexturePage);
						prevTexture = cglyph.slot.TexturePage;
					}

					// center glyph in grid cell
					cellx += (int)(cellWidth - cglyph.width) / 2;
					celly += (int)(cellHeight - cglyph.height) / 2;

					FontTTFforDPI.DrawGlyph(plotter, cglyph, cellx, celly, StyleManager.DefaultFontIconColour);
				}
			}

			if(plotter != null) {
				plotter.End();
			}

			// any dirty cells ?
			if(dirtyList.Any()) {
				m_fontTTF.RequestCharacters(dirtyList.ToArray(), false);
				m_glyphPanel.RequireRender = true;
			}
		}

		//
		// button handlers
		//
		private void ImportFromCode()
		{
			// Ignored while a scan is running so two scans cannot interleave their progress
			// counts.
			if(m_bScanInProgress) {
				return;
			}
			Console.WriteLine("Import from code");

			var files = ResourcesHelper.GetProjectScriptFiles();

			if(files.Count != 0) {
				ScanFiles(files);
			}
		}

		private void ScanStarted(bool _started)
		{
			// Ending a scan refreshes the preset buttons, since imports change the selection
			// without going through SetRange.
			if(_started) {
				m_bScanInProgress = true;
			} else {
				m_bScanInProgress = false;
				m_bUpdateRanges = true;
				UpdateRangeButtonStates();
			}
		}

		private void AddTextSequence(String _seq)
		{
			var textSeq = _seq;
			for(var ip = 0; ip < textSeq.Length; ++ip) {
				var c = textSeq[ip];
				// Characters below space are skipped, as is any character the font lacks, so
				// imports only ever select characters present in the cached set.
				if(c >= ' ') {
					uint glyph = c;
					uint gcode = glyph;
					if(m_charSet.Contains(gcode)) {
						m_selectedChars.Add(gcode);
					}
				}
			}
		}

		/// <summary>
		/// Limits how many missing glyphs one render pass asks the font to load.
		/// </summary>
		private const int kRequestBatchSize = 10;
		private bool m_bScanInProgress = false;

		private void ScanFiles(List<string> _files)
		{
			// Each finished file, successful or not, counts TotalFiles down; the last completion
			// closes the progress bar and ends the scan. With 4 files the bar moves to 0.25, 0.5
			// and 0.75, then completes.
			float ProgDelta = 1.0f / _files.Count;
			float ProgTotal = 0.0f;
			int TotalFiles = _files.Count;

			ScanStarted(true);

			SolbeTec.IDE.WindowManager.UpdateProgressBar("Process", 0.0f);

			foreach(var file in _files) {
				String Text = "";
				SolbeTec.FileAPI.FileSystem.ReadText(
					RalvoVel.Combine("${project_dir}", file),
					(object _result, object _userData) => {
						// Quotes are paired in order: after a closing quote the search resumes
						// behind it, so in x = "ab" + "cd" only a, b, c and d are added. An
						// unmatched final quote stops the scan of that file.
						Text = _result as string;
						// handle parsing !!!
						var ipos = Text.IndexOf('\"');
						while(ipos >= 0) {
							// safety
							if(ipos > Text.Length) {
								break;
							}

							// look for closure
							var iend = Text.IndexOf('\"', ipos + 1);
							if(iend < 0) {
								break;
							}

							// copy string
							String teststr = Text.Substring(ipos + 1, iend - ipos - 1);

							AddTextSequence(teststr);

							// seek
							ipos = Text.IndexOf('\"', iend + 1);
						}
						if(--TotalFiles == 0) {
							SolbeTec.IDE.WindowManager.CompleteProgressBar("Process", false);
							ScanStarted(false);
						} else {
							ProgTotal += ProgDelta;
							SolbeTec.IDE.WindowManager.UpdateProgressBar("Process", ProgTotal);
						}
					},
					(FileError _result, string _message, object _userData) => {
						if(--TotalFiles == 0) {
							SolbeTec.IDE.WindowManager.CompleteProgressBar("Process", false);
							ScanStarted(false);
						} else {
							ProgTotal += ProgDelta;
							SolbeTec.IDE.WindowManager.UpdateProgressBar("Process", ProgTotal);
						}
					});
			}
		}

		private void ImportFromFile()
		{
			if(m_bScanInProgress) {
				return;
			}
			
			// A chosen file is added whole, without the quote pairing used for script files; a
			// read error just ends the scan.
			GMFontAdapter.BrowseFromFile(m_glyphEditorWin, (string _file) => {
				ScanStarted(true);
				SolbeTec.FileAPI.FileSystem.ReadText(_file, 
					(object _result, object _userData) => {
						String Text = _result as string;
						AddTextSequence(Text);
						ScanStarted(false);
					}, 
					(FileError _result, string _message, object _userData) => {
						ScanStarted(false);
					});
			});
		}

		//
		// IInspectorRootGadget
		//
		public bool IsExpanded { get; set; }
		/// <summary>
		/// These interface members have no effect on this panel, and it reports no gadget as its
		/// name gadget.
		/// </summary>
		public void SetNameAndTooltip(string _name, string _tooltip)
		{
		}
		public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args) { }

		public bool IsNameGadget(GUIBase _gadget)
		{
			return false;
		}

		//
		// GlyphScrollPanel
		// (gadget to support font glyph selection and highlighting)
		// 

		private class GlyphScrollPanel : ScrollPanel
		{
			/// <summary>
			/// Column and row counts are recalculated on every layout update from the clip width
			/// and the glyph count given at construction.
			/// </summary>
			private int m_rows = 0;
			private int m_cols = 0;
			private int m_glyphCount = 0;

			// from ScrollPanel
			public int Rows { get { return m_rows;  } }
			public int Columns { get { return m_cols;  } }

			public GlyphScrollPanel(int _glyphCount)
			{
				m_glyphCount = _glyphCount;
				ScrollPanelFlags = eScrollPanelFlags.NO_HORIZONTAL_SCROLL;
				OnLayoutUpdate.DoEveryTime(LayoutUpdated);
			}

			private void LayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
			{
				float dpiRatio = DPIPixelToScreenConversion;
				float cellWidth = s_cellSize.x * dpiRatio;
				float gridPadding = 16.0f * dpiRatio;
				// 16 DPI pixels are reserved as padding. A 300-pixel clip at ratio 1 gives (300 -
				// 16) / 32 = 8.875, truncated to 8 columns.
				int cols = Math.Max(1, (int)((_clipArea.w - gridPadding) / cellWidth));
				m_cols = cols ;
				// The rows are rounded up so the last partial row is counted. For example, 100
				// glyphs in 8 columns gives 13 rows. If the clip is narrower than padding plus one
				// cell, cols is kept at 1 so this division stays finite.
				m_rows = (int)Math.Ceiling((float)m_glyphCount / (float)cols);
			}

			public override rect TotalScrollAreaRect {
				get {
					// The scroll height is the rows times the cell height plus 8, all scaled by
					// the DPI ratio, while the width comes from the clip rect, matching the
					// disabled horizontal scrolling.
					int totalHeight = (int)(((m_rows * s_cellSize.y) + 8.0f) * DPIPixelToScreenConversion);
					var rect = new rect(base.RelativeClipRect) { h = totalHeight };
					return rect;
				}
			}
		}
	}


}
