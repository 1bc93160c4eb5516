using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;

using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.Core;
using SolbeTec.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

using SolbeTec.FileAPI;

namespace SolbeTec.GUI.Gadgets.Inspector.Font
{
	class Inspector_FontRangePanel : Grid, IInspectorRootGadget
	{
		private static int MAX_RANGE_LENGTH = 128;	// Max characters to show in a font range in main range list

		private Button m_btnEditGlyphs;

		private Window m_glyphEditorWin;

		private GMFont m_fontRes;

		private ScrollPanel m_rangePanel;
		private Grid m_rangeHeader;
		private Grid m_rangeGrid;

		private FontTTF m_fontTTF;
		private List<uint> m_charList;
		private HashSet<uint> m_charSet;

		private GMFont FontRes
		{
			get
			{
				return m_fontRes;
			}
			set
			{
				if (value != m_fontRes)
				{
					// Cached glyph data belongs to the previous font, so it is dropped before
					// switching. The editor window is also destroyed, because it shows the old
					// font's cells.
					ClearFontData();

					if (m_fontRes != null)
					{
						m_fontRes.StopWatchingForChange(OnFontChanged);
						m_glyphEditorWin?.Destroy();
						m_glyphEditorWin = null;
					}

					m_fontRes = value;

					if (m_fontRes != null)
					{
						m_fontRes.StartWatchingForChange(OnFontChanged);
						// The glyph editor needs the actual TTF face, so the button is disabled
						// when the font is not installed.
						m_btnEditGlyphs.Deactivated = !FontManager.IsFontAvailable(m_fontRes.fontName);
					}

				}
			}
		}

		private void SetFontTarget()
		{
			if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
			{
				FontRes = InspectableInvocationTargets[0] as GMFont;
			}
			else
			{
				FontRes = null;
			}

			PopulateRangeGrid();
		}

		public Inspector_FontRangePanel()
		{
			AllowInspectableBinding = true;
			OnLayoutCreated.DoOnce(ThisLayoutCreated);
		}

		public override void Destroy()
		{
			FontRes = null;

			base.Destroy();
		}


		private void OnFontChanged(object _sender, string _property)
		{
			if ((ReferenceEquals(_sender, m_fontRes)))
			{
				// rebuild
				switch (_property)
				{
				case "ranges":
					{
						// Both views are rebuilt because the change may have come from outside the
						// editor (undo, another inspector). Any unsaved drag selection in the
						// editor is replaced by the resource's ranges.
						PopulateRangeGrid();
						GlyphEditorPopulateRanges();
						break;
					}

				case "fontName":
				case "styleName":
					{
						ClearFontData();
						UpdateRangeLabelsFont();

						// Disable if new font not available
						if (!FontManager.IsFontAvailable(m_fontRes.fontName))
						{
							m_btnEditGlyphs.Deactivated = true;

							// Cannot support glyph edit if font missing
							m_glyphEditorWin?.Destroy();
							m_glyphEditorWin = null;
							break;
						}

						m_btnEditGlyphs.Deactivated = false;
						// The editor caches m_fontTTF and m_charList built for the old face. A
						// reopen rebuilds them, and ReopenGlyphEditor does nothing when no editor
						// is open.
						ReopenGlyphEditor();
						break;
					}
				}
			}
		}


		void ThisLayoutCreated()
		{
			m_btnEditGlyphs = this.FindGadget<Button>("btn_edit_glyphs", true);
			if (m_btnEditGlyphs != null)
			{
				m_btnEditGlyphs.OnButtonClick.DoEveryTime(OpenGlyphEditor);
			}

			m_rangePanel = this.FindGadget<ScrollPanel>("range_panel", true);
			m_rangeHeader = this.FindGadget<Grid>("range_header", true);
		}


		public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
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
			base.CoalesceInspectables(_objects, false);
			SetFontTarget();
		}


		void PopulateRangeGrid()
		{
			if (m_fontRes == null)
			{
				return;
			}

			m_rangeGrid?.Destroy();
			ResourceList<FontRange> ranges = m_fontRes.ranges;

			m_rangeGrid = new Grid();
			m_rangeGrid.GridResizeMode = eGridResizeMode.ResizeGridHeight;
			m_rangeGrid.Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, false);
			m_rangeGrid.Width = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage, false);
			m_rangeGrid.MinWidth = new GUIAlignmentInput(280, eGUIAlignmentMode.Pixel, false);
			m_rangeGrid.Left = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, false);
			m_rangeGrid.GridColumnLayout = new GridLayout[]
			{
				new GridLayout(94.0f, eGridLayoutMode.Pixel, true),
				new GridLayout(1.0f, eGridLayoutMode.RemainderProportion, false)
			};
			m_rangeGrid.GridRowLayout = Enumerable.Repeat(new GridLayout(1.0f, eGridLayoutMode.Auto, false), ranges.Count).ToArray();

			for (int i = 0; i < m_rangeGrid.NumRows; ++i)
			{
				FontRange range = ranges[i];

				GUIBase rangeCell = m_rangeGrid[0, i];
				GUIBase charsCell = m_rangeGrid[1, i];

				if ((i & 0x1) == 0)
				{
					rangeCell.StyleName = "ins_table_row_stripe";
					charsCell.StyleName = "ins_table_row_stripe";
				}

				Label rangeLabel = new Label();
				rangeLabel.Left = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, true);
				rangeCell.Clip = new GUIMeasurement[]
				{
					new GUIAlignmentInput(4.0f, eGUIAlignmentMode.Pixel, true),
					new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, true),
					new GUIAlignmentInput(4.0f, eGUIAlignmentMode.Pixel, true),
					new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, true)
				};
				rangeLabel.Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, true);
				rangeLabel.Height = new GUIAlignmentInput(22.0f, eGUIAlignmentMode.Pixel, true);
				rangeLabel.AutoSize = false;
				rangeLabel.HandleMouseEvents = true;
				rangeLabel.Caption = $"{range.lower} - {range.upper}";
				rangeCell.AddChildGadget(rangeLabel);

				Label charsLabel = new Label();
				charsLabel.StyleName = "ins_rangechars_label";
				var font = charsLabel.Font;

				float fontSize = font.RequestedSize;
				charsLabel.SetFont(m_fontRes.fontName, fontSize, eAntiAliasMode.Normal, eFontStyleFlags.None, m_fontRes.styleName);
				charsLabel.Caption = GetRangeCharString(range, charsLabel.Font);
				charsCell.AddChildGadget(charsLabel);
			}

			m_rangePanel.AddChildGadget(m_rangeGrid);
		}

		string GetRangeCharString(FontRange range, FontTTF _font)
		{
			bool limited = false;

			int max_upper = range.upper;
			// Only the first MAX_RANGE_LENGTH+1 code points are scanned. For example, a range of
			// 32-1000 lists 32..160 and adds "...".
			if (max_upper > (range.lower + MAX_RANGE_LENGTH))
			{
				max_upper = (range.lower + MAX_RANGE_LENGTH);
				limited = true;
			}

			// Builds the set of chars we have glyphs for
			BuildCharList(_font);

			StringBuilder builder = new StringBuilder(256);
			for (int i = range.lower; i <= max_upper; ++i)
			{
				if (m_charSet.Contains((uint)i))
				{
					// Casting to char limits correct display to the BMP. Code points above 0xFFFF
					// would be truncated.
					builder.Append((char)i);
				}
			}

			if (limited)
			{
				builder.Append("...");
			}

			return builder.ToString();
		}

		void UpdateRangeLabelsFont()
		{
			if (m_rangeGrid == null || m_fontRes == null || m_rangeGrid.NumRows == 0)
			{
				return;
			}

			for (int i = 0; i < m_rangeGrid.NumRows; ++i)
			{
				Label charsLabel = m_rangeGrid.RetrieveGridCell(i, 1)?.ChildGadgets?.FirstOrDefault() as Label;
				if (charsLabel != null)
				{
					charsLabel.Caption = string.Empty;		// Initial state before we find new chars

					// Rebuild font.
					var font = charsLabel.Font;
					float fontSize = font.RequestedSize;
					charsLabel.SetFont(m_fontRes.fontName, fontSize, eAntiAliasMode.Normal, eFontStyleFlags.None, m_fontRes.styleName);

					// Grid rows and font ranges can briefly disagree in count, so a missing range
					// leaves the caption empty.
					FontRange range = (i < m_fontRes.ranges.Count) ? m_fontRes.ranges[i] : null;
					if (range != null)
					{
						charsLabel.Caption = GetRangeCharString(range, charsLabel.Font);
					}
				}
			}
		}


		private const int kRequestBatchSize = 10;

		private class GlyphScrollPanel : ScrollPanel
		{
			public int Rows { get; private set; }
			public int Columns { get; private set; }

			public GlyphScrollPanel(int _glyphCount)
			{
				m_glyphCount = _glyphCount;

				ScrollPanelFlags = eScrollPanelFlags.VerticalScroll;
				OnLayoutUpdate.DoEveryTime(LayoutUpdated);
			}

			void LayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
			{
				float dpiscale = GUILayout.DPIPixelToScreenConversion;
				float cellWidth = s_cellSize.x * dpiscale;
				float extraWidth = 16 * dpiscale;

				// 16 px (DPI-scaled) is reserved for the vertical scrollbar. For example, clip
				// width 300 at scale 1 gives (300-16)/32 = 8 columns.
				Columns = Math.Max(1, (int)((_clipArea.w - extraWidth) / cellWidth));	
				// Columns is kept at 1 on a very narrow panel so this division stays finite.
				Rows = (int)Math.Ceiling(m_glyphCount / (float)Columns);
			}

			int m_glyphCount;
			public override rect TotalScrollAreaRect
			{
				get
				{
					// The 8 px is bottom padding below the last row of cells.
					int totalHeight = (int)((Rows * s_cellSize.y + 8) * GUILayout.DPIPixelToScreenConversion);

					return new rect(RelativeClipRect) { h = totalHeight };
				}
			}
		}


		// Glyph cell state
		bool m_bUpdateRanges = false;					// When dirty, we need to rebuild the range list from the selection

		private static float s_glyphFontSize = 16.0f;
		private static float kFocusFlashDuration = 3000;
		private static float kFocusFlashPeriod = 100;

		private static point s_cellSize = new point( 32, 36 );

		[CSS( "selection_colour", "selected cell colour for glyph editor", eCSSMode.Style )]
		public Colour CellSelectionColour { get; set; } = new Colour( 0xff414225 );

		[CSS( "edit_hi_colour", "drag-edit area highlight colour", eCSSMode.Style )]
		public Colour EditHiColour { get; set; } = new Colour( 0x18ffffff );

		[CSS( "grid_colour", "glyph editor grid line colour", eCSSMode.Style )]
		public Colour GridColour { get; set; } = new Colour( 0xff606060 );

		[CSS( "grid_bg_colour", "glyph editor grid bg colour", eCSSMode.Style )]
		public Colour GridBGColour { get; set; } = new Colour( 0xff1a1a1a );

		[CSS( "cell_focus_stroke", "glyph cell focus stroke colour", eCSSMode.Style )]
		public Colour CellFocusStroke { get; set; } = new Colour( 0xff00ffee );
		[CSS( "cell_focus_fill", "glyph cell focus fill colour", eCSSMode.Style )]
		public Colour CellFocusFill { get; set; } = new Colour( 0xff184146 );

		[CSS( "invalid_text_col", "invalid text colour", eCSSMode.Style )]
		public Colour InvalidTextColour { get; set; } = new Colour( 0xff0000ff );

		[CSS( "invalid_text_bgcol", "invalid text background colour", eCSSMode.Style )]
		public Colour InvalidTextBGColour { get; set; } = new Colour( 0xff0000ff );

		private Colour CellOutlineColour { get; set; } = new Colour( 0xffdadf52 );

		private HashSet<uint> m_selectedChars = new HashSet<uint>();

		private int m_mouseCellX = -1, m_mouseCellY = -1;
		private int m_focusCell = -1;						// Once we find an exact match from the gotoTextbox we set a focus cell which flashes
		private float m_focusFlashTimer = -1.0f;			// Timer for focus flash, -1 means not active

		private GlyphScrollPanel m_glyphPanel;

		private bool m_bDragActive;
		private int m_selectCellStart, m_selectCellEnd;
		private bool m_bAddMode;

		private Label m_overLabel;
		private Label m_rangeLabel;
		private TextBox m_gotoTextbox;

		private bool m_bfocusFlashOn = false;
		private bool FocusFlashOn
		{
			get { return m_bfocusFlashOn; }
			set
			{
				if (value != m_bfocusFlashOn)
				{
					m_bfocusFlashOn = value;
					m_glyphPanel.RequireRender = true;
				}
			}
		}

		private static rect ms_windowPos = null;

		private ToggleButton m_rangeNormal, m_range_digits, m_range_ascii, m_range_letters, m_range_all;

		void OpenGlyphEditor()
		{
			if (m_fontRes == null)
			{
				return;
			}

			if (m_glyphEditorWin != null)
			{
				// Already open, just focus it
				IDE.WindowManager.SetFocus(m_glyphEditorWin);
				return;
			}

			List<IGadget> gadgets = LayoutManager.CreateLayout("Inspector_GlyphEditor");

			Window win = gadgets[0] as Window;
			win.StyleName = "ab_drop_shadow";
			IDE.WindowManager.AddWindow(win);

			if (ms_windowPos != null)
			{
				int screenW = (int)WindowManager.Width;
				int screenH = (int)WindowManager.Height;

				// Clamping keeps the restored window on screen after a resolution change. For
				// example, left=1800 and w=400 on a 1920-wide screen gives left=1520.
				float left = (float)MathHelper.Clamp(ms_windowPos.left, 0, screenW - ms_windowPos.w);
				float top = (float)MathHelper.Clamp(ms_windowPos.top, 0, screenH - ms_windowPos.h);

				float width = Math.Min(ms_windowPos.w, screenW);
				float height = Math.Min(ms_windowPos.h, screenH);

				win.Left = new GUIAlignmentInput(left, eGUIAlignmentMode.Pixel, false);
				win.Top = new GUIAlignmentInput(top, eGUIAlignmentMode.Pixel, false);
				win.Width = new GUIAlignmentInput(width, eGUIAlignmentMode.Pixel, false);
				win.Height = new GUIAlignmentInput(height, eGUIAlignmentMode.Pixel, false);
			}
			else
			{
				// Initial placement
				InspectorHelper.PositionGadget(win, this);
			}

			m_glyphEditorWin = win;

			win.LocaliseArgs = new string[] { m_fontRes.name };

			m_overLabel = win.FindGadget<Label>("label_ucode", true);
			m_rangeLabel = win.FindGadget<Label>("label_ucode_range", true);
			m_gotoTextbox = win.FindGadget<TextBox>("goto_textbox", true);
			Colour defaultTextColour = m_gotoTextbox.TextColour;
			
			// any change, not just "enter".
			m_gotoTextbox.OnTextUpdated.DoEveryTime(GotoCharCode);
			m_gotoTextbox.OnKeyDown.DoEveryTime(
				(global::Core.CoreOS.Input.Key _key, global::Core.CoreOS.Input.Scancode _scanCode,
					global::Core.CoreOS.Input.KeyModifiers _modifiers, bool _repeat) =>
			{
				if (_key == global::Core.CoreOS.Input.Key.Enter || _key == global::Core.CoreOS.Input.Key.NumPadEnter)
				{
					GotoCharCode(m_gotoTextbox.Text);
				}
				else
				{
					// There's no way to detect a "typing" event. Inputfield catches OnTextChanged for eg. scrub control but only from an artificial gadget-side event.
					m_gotoTextbox.ContentColour = Colour.White;
					m_gotoTextbox.TextColour	= defaultTextColour;
				}
				return false;
			}
			);

			// hook import button

			Button importButton = new Button();
			importButton.StyleName = "title_button_style";
			importButton.StyleName = "ab_import_icon";
			importButton.ToolTipLocalisationCaption = "Marketplace_MyLibrary_Import";
			importButton.OnButtonClick.DoEveryTime(() =>
			{
				ContextMenu menu = new ContextMenu();
				menu.AddLocalisedEntry("fontrange_from_code", ImportFromCode);
				menu.AddLocalisedEntry("fontrange_from_file", ImportFromFile);
				menu.ActivateMenuAtMousePos(win);
			});

			StackPanel titleBtns = win.TitleButtonStack;
			if (titleBtns != null)
			{
				titleBtns.AddChildGadget(importButton);
			}

			// hook close event so we know if it's opened or closed
			m_glyphEditorWin.OnDestroyed.DoEveryTime( _g =>
			{
				// Closing the window is the only point where the selection is written back to the
				// font resource; RebuildRanges runs whether or not anything changed and compares
				// the result itself.
				RebuildRanges(); // Update ranges on close (there's no apply option)

				// The position is saved only for a floating window; docked coordinates would be
				// meaningless to restore as a free window.
				if (!m_glyphEditorWin.Docked)
				{
					// Save last pos so it can be restored on next open
					ms_windowPos = new rect(m_glyphEditorWin.Left.value, m_glyphEditorWin.Top.value, m_glyphEditorWin.Width.value, m_glyphEditorWin.Height.value);
				}
				m_glyphEditorWin = null;

				StartFlashTimer(false);
			});

			m_rangeNormal = win.FindGadget<ToggleButton>("btn_normal", true);
			m_range_digits = win.FindGadget<ToggleButton>("btn_digits", true);
			m_range_ascii = win.FindGadget<ToggleButton>("btn_ascii", true);
			m_range_letters = win.FindGadget<ToggleButton>("btn_letters", true);
			m_range_all = win.FindGadget<ToggleButton>("btn_all", true);

			GUIBase glyphPanelCell = win.FindGadget("glyph_panel_cell", true);
			// Set up the buttons now - they all need links to other parts of code

			m_rangeNormal.OnButtonStateChange.DoEveryTime(_pressed =>
			{
				SetRange(0x20, 0x7f, _pressed);			// pretty much standard (but not box draw)
				UpdateRangeButtonStates();
			});

			m_range_digits.OnButtonStateChange.DoEveryTime(_pressed =>
			{
				SetRange('0', '9', _pressed);
				UpdateRangeButtonStates();
			});

			m_range_ascii.OnButtonStateChange.DoEveryTime(_pressed =>
			{
				SetRange(0x20, 0xff, _pressed);			// basically this +some xtrachars
				UpdateRangeButtonStates();
			});

			m_range_letters.OnButtonStateChange.DoEveryTime(_pressed =>
			{
				SetRange('A', 'Z', _pressed);
				SetRange('a', 'z', _pressed);
				UpdateRangeButtonStates();
			});

			m_range_all.OnButtonStateChange.DoEveryTime(SelectAllGlyphs);

			if (m_fontTTF == null)
			{
				eFontStyleFlags styleFlags = eFontStyleFlags.None;
				if (m_fontRes.bold)
				{
					styleFlags |= eFontStyleFlags.Bold;
				}

				if (m_fontRes.italic)
				{
					styleFlags |= eFontStyleFlags.Italic;
				}

				FaceOpDescriptor pifDescriptor = new FaceOpDescriptor( );
				FontHelper.SetFaceDescriptorFromFont(pifDescriptor, m_fontRes);
				m_fontTTF = FontManager.GetFont(m_fontRes.fontName, m_fontRes.styleName, s_glyphFontSize, styleFlags, eRenderMode.Normal, pifDescriptor);

				// Character 'disallowed' char is always available. Only needed the first time to populate character cell.
				m_fontTTF.RequestCharacters(new uint[] {0x25af}, true);
				BuildCharList(m_fontTTF);
			}

			m_glyphPanel = new GlyphScrollPanel(m_charList.Count);
			m_glyphPanel.OnClientRender.DoEveryTime(GlyphPanelRender);
			m_glyphPanel.Left = new GUIAlignmentInput(6, eGUIAlignmentMode.Pixel, true);
			m_glyphPanel.Right = new GUIAlignmentInput(6, eGUIAlignmentMode.Pixel, true);
			m_glyphPanel.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, true);
			m_glyphPanel.Bottom = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel, true);
			glyphPanelCell.AddChildGadget(m_glyphPanel);

			m_glyphPanel.OnMouseMove.DoEveryTime(GlyphPanelMouse);
			m_glyphPanel.OnMouseDown.DoEveryTime(GlyphPanelMouseDown);
			m_glyphPanel.OnMouseUp.DoEveryTime(GlyphPanelMouseUp);

			GlyphEditorPopulateRanges();
		}

		void UpdateRangeButtonStates()
		{
			bool normal, digits, ascii, letters, all;

			normal = CheckRange(0x20, 0x7f);
			digits = CheckRange('0', '9');
			ascii = CheckRange(0x20, 0xff);
			letters = CheckRange('A', 'Z') && CheckRange('a', 'z');

			// Pre-computed, just compare count
			all = m_selectedChars.Count == m_charSet.Count;

			m_rangeNormal.Pressed = normal;
			m_range_digits.Pressed = digits;
			m_range_ascii.Pressed = ascii;
			m_range_letters.Pressed = letters;
			m_range_all.Pressed = all;
		}


		private void GotoCharCode(string _text)
		{
			_text = _text?.Trim();
			if (string.IsNullOrEmpty(_text))
			{
				return;
			}

			uint taskCode = 0;
			// Text longer than one character is read as hex, so "41" means U+0041, not the
			// characters '4','1'. A parse failure leaves taskCode at 0, which is ignored.
			if (_text.Length > 1)
			{
				try
				{
					taskCode = Convert.ToUInt32(_text, 16);
				}
				catch (Exception) { 	} // most likely FormatException - silent fail.
			}
			else if (_text.Length == 1 && _text.Length == 1)
			{
				// A single character is looked up by its own code, so typing "A" jumps to U+0041.
				// A single digit is therefore a literal digit, not hex.
				taskCode = _text.Last();
			}

			if (taskCode != 0)
			{
				if (m_charSet.Contains(taskCode))
				{
					ShowGlyph(taskCode);
				}
				else
				{
					m_gotoTextbox.ContentColour	= InvalidTextBGColour;
					m_gotoTextbox.TextColour	= InvalidTextColour;
				}
			}
		}

		private void ShowGlyph(uint _ccode)
		{
			int ix = m_charList.IndexOf(_ccode);
			if (ix != -1)
			{
				float cellHeight = s_cellSize.y * GUILayout.DPIPixelToScreenConversion;
				float clipHeight = m_glyphPanel.RelativeContentRect.h;

				// Find current visible cell range
				float scroll = m_glyphPanel.VerticalScrollValue;

				int row = ix / m_glyphPanel.Columns;
				// Ceil and floor count only rows that are fully visible. A row that is partly
				// clipped is scrolled into view.
				int firstVisibleRow = (int)(Math.Ceiling(scroll / cellHeight));
				int lastVisibleRow = (int)(Math.Floor((scroll + clipHeight - cellHeight) / cellHeight));

				if (row < firstVisibleRow)
				{
					// part visible at top
					float newScroll = (Math.Max(row - 1, 0) * cellHeight);
					m_glyphPanel.Scroll(eGUIDirection.Vertical, newScroll);
				}
				else if (row > lastVisibleRow)
				{
					// part visible at bottom
					float newScroll = (Math.Max((row + 2) * cellHeight - clipHeight, 0));
					m_glyphPanel.Scroll(eGUIDirection.Vertical, newScroll);
				}

				m_focusCell = ix;
				StartFlashTimer(true);
			}
		}


		void StartFlashTimer(bool _start)
		{
			if (_start)
			{
				// The handler is registered only when the timer is idle (-1), so repeated goto
				// calls do not add duplicate OnProcess handlers.
				if (m_focusFlashTimer < 0)
				{
					WindowManager.OnProcess.DoEveryTime(FocusFlashTick);
				}
				m_focusFlashTimer = 0.0f;

				FocusFlashOn = true;
			}
			else
			{
				if (m_focusFlashTimer >= 0)
				{
					WindowManager.OnProcess.Remove(FocusFlashTick);
				}
				m_focusFlashTimer = -1.0f;
				m_focusCell = -1;
			}
		}

		void FocusFlashTick(TimeSpan _delta)
		{
			m_focusFlashTimer += (float)_delta.TotalMilliseconds;
			if (m_focusFlashTimer >= kFocusFlashDuration)
			{
				// stop
				StartFlashTimer(false);
			}
			else if (m_focusFlashTimer < (kFocusFlashPeriod * 6))
			{
				int tick = (int)(m_focusFlashTimer / kFocusFlashPeriod);
				FocusFlashOn = ((tick & 1) == 0);
			}
			else
			{
				// ensure focus on
				FocusFlashOn = true;
			}
		}



		private void BuildCharList(FontTTF _font)
		{
			// The list is built only once per font. ClearFontData must null it when the font name
			// or style changes, or glyphs from the old font would still be shown.
			if (m_charList == null)
			{
				m_charList = _font.GetAvailableChars();
				// Code point 0x25af is forced in at index 0 as the placeholder cell, so every
				// index into m_charList is one ahead of the font's own list. UpdateRangeLabel
				// skips index 0 for this reason.
				m_charList.Insert(0, 0x25af);
				m_charSet = new HashSet<uint>(m_charList);
			}
		}

		private void ClearFontData()
		{
			m_fontTTF = null;
			m_charList = null;
			m_charSet = null;
		}

		private void ReopenGlyphEditor()
		{
			// Hackish reset
			if (m_glyphEditorWin != null)
			{
				// Scanned font name changed, replace
				float top = m_glyphEditorWin.Top.value;
				float left = m_glyphEditorWin.Left.value;
				m_glyphEditorWin.Destroy();

				OpenGlyphEditor();

				m_glyphEditorWin.Top = new GUIAlignmentInput(top, eGUIAlignmentMode.Pixel, false);
				m_glyphEditorWin.Left = new GUIAlignmentInput(left, eGUIAlignmentMode.Pixel, false);
			}
		}


		void GlyphEditorPopulateRanges()
		{
			if (m_glyphEditorWin == null)
			{
				return;
			}

			// The selection is reloaded from the resource, so any pending editor changes are
			// discarded.
			m_bUpdateRanges = false;

			m_selectedChars.Clear();

			// Convert ranges into set
			foreach (FontRange range in m_fontRes.ranges)
			{
				// Only code points the font actually has are selected. Range entries for missing
				// glyphs are dropped and vanish on the next RebuildRanges.
				for (int i = range.lower; i <= range.upper; ++i)
				{
					if (m_charSet.Contains((uint)i))
					{
						m_selectedChars.Add((uint)i);
					}
				}
			}

			m_glyphPanel.RequireRender = true;
			UpdateRangeButtonStates();
		}

		void RebuildRanges()
		{
			if (m_fontRes == null)
			{
				return;
			}

			// Convert set to ranges
			List<uint> sortedChars = m_selectedChars.ToList();
			sortedChars.Sort();

			// Note ushort in font resource. aka UShort.
			List<FontRange> newRanges = new List<FontRange>();

			if (sortedChars.Any())
			{
				// Worked example: selected {0x41,0x42,0x43,0x45} gives ranges 0x41-0x43 and
				// 0x45-0x45; a lone code point becomes a range whose lower equals upper.
				int rangeStart = (int)sortedChars.First();
				int rangeEnd = rangeStart;

				// Start from second and just follow
				for (int i = 1; i < sortedChars.Count; ++i)
				{
					int charCode = (int)sortedChars[i];

					// Next character?
					if (rangeEnd != (charCode - 1))
					{
						// Close off range and start new from next code point
						newRanges.Add(new FontRange(rangeStart, rangeEnd));
						rangeStart = charCode;
					}

					rangeEnd = charCode;
				}

				// Close range as our loop has exited
				newRanges.Add(new FontRange(rangeStart, rangeEnd));
			}

			// Check new vs old ranges for changes.
			bool rangesChanged = false;
			// The font resource is only reassigned when the ranges differ, so closing the editor
			// with no edits raises no "ranges" change.
			if (newRanges.Count != m_fontRes.ranges.Count)
			{
				rangesChanged = true;
			}
			else
			{
				// Enumerator should be in order - could be changes though - unordered list of old, new ranges, etc.
				for (int i = 0; i < newRanges.Count; ++i)
				{
					FontRange newRange = newRanges[i];
					FontRange oldRange = m_fontRes.ranges[i];

					if (newRange.lower != oldRange.lower ||
						newRange.upper != oldRange.upper)
					{
						rangesChanged = true;
						break;
					}
				}
			}

			if (rangesChanged)
			{
				// Assigning ranges fires OnFontChanged with "ranges", which rebuilds the range
				// grid and re-reads the selection if the editor is still open.
				m_fontRes.ranges = new ResourceList<FontRange>( newRanges );
			}
		}


		// Returns true if the mouse has changed grid cells since last time
		private bool SetHighlightedCell(int _cellx, int _celly)
		{
			// Handle highlight
			if (_cellx != m_mouseCellX || _celly != m_mouseCellY)
			{
				m_mouseCellX = _cellx;
				m_mouseCellY = _celly;
				m_glyphPanel.RequireRender = true;

				// Get cell character
				int ix = -1;
				if (m_mouseCellX >= 0 && m_mouseCellY >= 0)
				{
					// Row-major mapping from grid cell to list index. For example, with 8 columns,
					// cell (2,3) is index 26.
					ix = (m_mouseCellY * m_glyphPanel.Columns) + m_mouseCellX;
				}
				if (ix >= 0 && ix < m_charList.Count)
				{
					uint ccode = m_charList[ix];
					m_overLabel.Caption = ccode.ToString("X4");
				}
				else
				{
					m_overLabel.Caption = string.Empty;
				}

				UpdateRangeLabel(ix);

				return true;
			}

			return false;
		}


		// Update highlighted range text (ix=index in glyph list)
		private void UpdateRangeLabel(int ix)
		{
			string range = string.Empty;

			// If we are highlighting an empty glyph cell finding the range does not apply
			if (ix >= 0 && ix < m_charList.Count)
			{
				uint ccode = m_charList[ix];

				// Find surrounding range
				int startx = Math.Max(ix, 1);
				int firstix = startx, lastix = startx;

				if (m_selectedChars.Contains(ccode))
				{
					// Selected, find range
					int count = m_charList.Count;
					for (int i = startx - 1; i >= 1; --i)
					{
						if (m_selectedChars.Contains(m_charList[i]) == false)
						{
							// Invalid, range end + 1
							break;
						}

						firstix = i;
					}

					for (int i = ix + 1; i < count; ++i)
					{
						if (m_selectedChars.Contains(m_charList[i]) == false)
						{
							// Invalid, range end + 1
							break;
						}

						lastix = i;
					}
				}

				// Found range? (not anything selected)
				if (firstix != lastix)
				{
					string firstCode = m_charList[firstix].ToString("X4");
					string lastCode = m_charList[lastix].ToString("X4");
					range = $"{firstCode} - {lastCode}";
				}
			}

			m_rangeLabel.Caption = range;
		}

		
		private void GlyphPanelMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if ((_buttons & eMouseButtons.Left) != 0)
			{
				// Find cell at click
				// Could use row/col indexing in GUI grid but its quite a pain to set up and its pretty simple.
				if (m_mouseCellX >= 0 && m_mouseCellY >= 0)
				{
					int ix = (m_mouseCellY * m_glyphPanel.Columns) + m_mouseCellX;
					if (ix >= 0 && ix < m_charList.Count)
					{
						// Set drag mode - additive or subtractive
						m_bDragActive = true;
						// Dragging only records start and end indices. The selection changes on
						// mouse up, and rendering previews the span in between.
						m_selectCellStart = m_selectCellEnd = ix;

						uint ccode = m_charList[ix];
						// The first cell decides the mode for the whole drag: clicking a selected
						// cell removes, clicking an unselected one adds.
						if (m_selectedChars.Contains(ccode))
						{
							m_bAddMode = false;			// start deleting
						}
						else
						{
							m_bAddMode = true;			// start adding
						}

						m_glyphPanel.RequireRender = true;
					}
				}
			}
		}

		private void GlyphPanelMouseUp( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			if( m_bDragActive )
			{
				m_bDragActive = false;

				int start = Math.Min( m_selectCellStart, m_selectCellEnd );
				int end = Math.Max( m_selectCellStart, m_selectCellEnd );

				if( start < 0 || end >= m_charList.Count )
				{
					return;
				}

				bool bChange = false;

				// The drag span covers list indices, not code points, so it affects only glyphs
				// present in the font, including the placeholder at index 0.
				for( int i = start; i <= end; ++i )
				{
					uint ccode = m_charList[i];
					if( m_bAddMode )
					{
						bChange |= m_selectedChars.Add( ccode );
					}
					else
					{
						bChange |= m_selectedChars.Remove( ccode );
					}
				}

				m_bUpdateRanges |= bChange;

				UpdateRangeLabel( m_selectCellEnd );

				if( bChange )
				{
					UpdateRangeButtonStates();
				}

				m_glyphPanel.RequireRender = true;
			}
		}


		bool FindCellAtMousePos( float _mousex, float _mousey, out int _cellX, out int _cellY )
		{
			_cellX = _cellY = -1;

			rect contentArea = m_glyphPanel.RelativeContentRect;
			if( _mousex < contentArea.x || _mousex > contentArea.right ||
				_mousey < contentArea.top || _mousey > contentArea.bottom )
			{
				return false;
			}

			m_glyphPanel.Layout.ConvertRelativePositionToGadgetOrigin( _mousex, _mousey, out _mousex, out _mousey );

			float dpiscale = GUILayout.DPIPixelToScreenConversion;

			float cellWidth = s_cellSize.x * dpiscale;
			float cellHeight = s_cellSize.y * dpiscale;

			_cellX = (int)Math.Floor( (_mousex) / (cellWidth) );
			_cellY = (int)Math.Floor( (m_glyphPanel.VerticalScrollValue + _mousey) / (cellHeight) );

			// We can highlight mouse up because clicking doen't follow a second drag-update
			if( _cellX >= 0 && _cellX < m_glyphPanel.Columns && _cellY >= 0 && _cellY < m_glyphPanel.Rows )
			{
				return true;
			}

			_cellX = _cellY = -1;

			return false;
		}

		private void GlyphPanelMouse( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			// find cell
			int cellx, celly;
			bool bInside = FindCellAtMousePos( _mousex, _mousey, out cellx, out celly );

			bool bUpdated = SetHighlightedCell( cellx, celly );

			// Mouse drag?
			if( m_bDragActive & bInside & bUpdated )
			{
				// Drag over cell
				m_glyphPanel.RequireRender = true;

				int ix = (celly * m_glyphPanel.Columns) + cellx;
				if (ix >= 0 && ix < m_charList.Count)
				{
					// Drag edit mode - additive or subtractive
					m_selectCellEnd = ix;
				}
			}
		}


		// range ui
		void SetRange(int _from, int _to, bool _add)
		{
			if (_add)
			{
				for (int i = _from; i <= _to; ++i)
				{
					// Presets add raw code points even when the font lacks them. RebuildRanges
					// will then save ranges that cover those code points.
					m_bUpdateRanges |= m_selectedChars.Add((uint)i);
				}
			}
			else
			{
				for (int i = _from; i <= _to; ++i)
				{
					m_bUpdateRanges |= m_selectedChars.Remove((uint)i);
				}
			}
			m_glyphPanel.RequireRender = true;
		}

		// Check selections against a contiguous range. Must have at least one character in the range to return true.
		bool CheckRange(int _from, int _to)
		{
			for (int i = _from; i <= _to; ++i)
			{
				// Code points the font lacks are ignored, so a preset button shows pressed when
				// every available char in it is selected. If none are available, it returns true.
				if (!m_selectedChars.Contains((uint)i) && m_charSet.Contains((uint)i))
				{
					return false;
				}
			}
			return true;
		}

		void SelectAllGlyphs(bool _select)
		{
			if (_select)
			{
				// Replace (shallow copy)
				m_selectedChars = new HashSet<uint>(m_charSet);
			}
			else
			{
				// Just deselect
				m_selectedChars.Clear();
			}
			m_bUpdateRanges = true;
			// Setting Pressed may raise OnButtonStateChange, which runs SetRange on the preset
			// buttons with the same value.
			m_rangeNormal.Pressed = m_range_digits.Pressed = m_range_ascii.Pressed = m_range_letters.Pressed = m_range_all.Pressed = _select;
			m_glyphPanel.RequireRender = true;
		}


		// ---- glyph editor panel ----

		void GlyphPanelRender(TimeSpan _deltatime, rect _contentArea)
		{
			// Cell size in gadget's relative (aka screenspace) coords
			// Note if it's smaller than exactly the Grid we need to add them individually.
			float dpiscale = GUILayout.DPIPixelToScreenConversion;

			float cellWidth = s_cellSize.x * dpiscale;
			float cellHeight = s_cellSize.y * dpiscale;

			Colour gridColour = GridColour;

			// Scroll is integer'ish so cell coords are always at a rounded up grid location.
			// We basically support solid pixel alignment, using left+0.5 or round up to achieve this.
			float scroll = m_glyphPanel.VerticalScrollValue;

			int columns = m_glyphPanel.Columns;
			int rows = m_glyphPanel.Rows;

			float startx = columns * cellWidth;
			float starty = Math.Min(rows * cellHeight, _contentArea.h);

			// Scissor the number of clipped rows (+ 1)
			PrimitiveBuilder<VertexFormatXYCUV> tempText = null;

			TextureRef currentRef = null;

			// Only the visible rows, plus one partly clipped row, are drawn, so cost does not grow
			// with glyph count.
			int firstRow = (int)(scroll / cellHeight);
			int lastRow = Math.Min((int)Math.Ceiling((scroll + _contentArea.h) / cellHeight), m_glyphPanel.Rows);

			int firstCell = firstRow * columns;
			int lastCell = Math.Min(lastRow * columns, m_charList.Count);

			// Usually exactly clip height, not worth going small because fractional clipping row needs drawing anyway
			starty = (lastRow - firstRow) * cellHeight;

			rect grid = new rect(_contentArea.left + 1, (firstRow * cellHeight) + 1, startx, starty);

			// BG
			Scene.DrawQuad(grid.left, grid.top, startx, starty, GridBGColour);

			Scene.DrawGrid( grid, cellWidth, cellHeight, true, true, gridColour );

			// Cache drag values because they only update on mouse up
			List<uint> glyphRequests = new List<uint>();

			int dragStart = Math.Min(m_selectCellStart, m_selectCellEnd);
			int dragEnd = Math.Max(m_selectCellStart, m_selectCellEnd);

			for (int i = firstCell; i < lastCell; ++i)
			{
				uint ccode = m_charList[i];

				// Get cell
				int celly = i / columns;
				int cellx = i % columns;

				int x = (int)(cellx * cellWidth);
				int y = (int)(celly * cellHeight);

				// Compute whether cell is in drag area (for highlight) or not to allow drawing both colours
				bool dragCell = m_bDragActive && i >= dragStart && i <= dragEnd;

				// While dragging in remove mode, selected cells inside the drag lose their
				// highlight, which previews the removal.
				if ((m_selectedChars.Contains(ccode) && (!dragCell || m_bAddMode)) ||
					(dragCell && m_bAddMode))
				{
					// cell highlight - selected or drag select
					Scene.DrawQuad(x + 1, y + 1, cellWidth - 2, cellHeight - 2, CellSelectionColour);
					Scene.DrawBox(x, y, cellWidth, cellHeight, CellOutlineColour);		//! outline on top!
				}

				if (dragCell)
				{
					Scene.DrawQuad(x + 1, y + 1, cellWidth - 2, cellHeight - 2, EditHiColour);
				}

				// Mouse over effect
				if (cellx == m_mouseCellX && celly == m_mouseCellY)
				{
					Scene.DrawBox(x, y, cellWidth, cellHeight, CellOutlineColour, null, 2 * GUILayout.DPIPixelToScreenConversion);
				}

				// Goto code focus.
				if (i == m_focusCell && FocusFlashOn)
				{
					// cell highlight - selected or drag select
					Scene.DrawQuad(x + 1, y + 1, cellWidth - 2, cellHeight - 2, CellFocusFill);
					Scene.DrawBox(x - 1, y - 1, cellWidth + 2, cellHeight + 2, CellFocusStroke, null, 2);
				}

				// Generate char cache list for uncached
				if (m_fontTTF.HasCharacter(ccode) == false)
				{
					// At most kRequestBatchSize missing glyphs are requested per frame, so
					// scrolling through a large font does not stall rendering.
					if (glyphRequests.Count < kRequestBatchSize)
					{
						glyphRequests.Add(ccode);
					}
				}
				else
				{
					CachedGlyph glyph = m_fontTTF.GetGlyph(ccode, false, false);

					if (glyph == null)
					{
						// Not a fatal issue? can blank it out - might occur heavily if Scanning which might stall the UI because
						// large number of uncached glyphs.
					}
					else
					{
						// Draw cell glyph - centered
						if (tempText == null || currentRef != glyph.slot.TexturePage)
						{
							if (tempText != null)
							{
								tempText.End(true);
							}

							tempText = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 384, "fontDrawing");
							tempText.SetTexture1(glyph.slot.TexturePage);
							currentRef = glyph.slot.TexturePage;
						}


						// Centres the glyph in its cell. For example, a 14 px wide glyph in a 32
						// px cell gets 9 px added to x.
						x += ((int)(cellWidth - glyph.width)) / 2;
						y += ((int)(cellHeight - glyph.height)) / 2;

						FontTTF.DrawGlyph(tempText, glyph, (float)x, (float)y, StyleManager.DefaultFontIconColour, 1.0f, 1.0f);
					}

				}
			}


			// Finish buffer
			if (tempText != null)
			{
				tempText.End(true);
			}

			// Uncached glyphs are requested at the end to avoid tripping up the code above.
			if (glyphRequests.Any())
			{
				m_fontTTF.RequestCharacters(glyphRequests.ToArray(), false);

				// Force another render when new glyphs are completed.
				m_glyphPanel.RequireRender = true;
			}

		}

		//---- Importer ----

		private bool m_bScanInProgress;

		void ImportFromCode()
		{
			if (m_bScanInProgress)
			{
				return;
			}

			Console.WriteLine("Import from code");

			List<string> scriptFiles = ResourcesHelper.GetProjectScriptFiles();
			if (scriptFiles.Count != 0)
			{
				ScanFiles(scriptFiles);
			}
		}

		void ScanStarted(bool _started)
		{
			if (_started)
			{
				m_bScanInProgress = true;
			}
			else
			{
				m_bScanInProgress = false;

				// Scanned characters have already been added directly to m_selectedChars, so the
				// ranges are marked dirty without a per-character check.
				m_bUpdateRanges = true;

				UpdateRangeButtonStates();
			}
		}

		void AddTextSequence(string _seq)
		{
			// Add to char list, skipping control characters.

			foreach (char ac in _seq)
			{
				// Should this go by char code point, or visual glyph? (trim-end etc should weid normalisation take
				// care of that).
				if (ac >= ' ')
				{
					// Each UTF-16 unit is tested on its own, so surrogate halves of characters
					// above the BMP are never matched as whole characters.
					uint ccode = (uint)ac;
					if (m_charSet.Contains(ccode))
					{
						m_selectedChars.Add(ccode);
					}
				}
			}
		}

		void ScanFiles(List<string> _files)
		{
			float ProgDelta = 1.0f / _files.Count;
			float ProgTotal = 0.0f;

			int TotalFiles = _files.Count;

			ScanStarted(true);
			IDE.WindowManager.UpdateProgressBar("Process", 0.0f, true);

			foreach (var file in _files)
			{
				string Id = "";

				FileSystem.ReadText(RalvoVel.Combine("${project_dir}", file),
					(_result, _userData) =>
				{
					Id = _result as string;
					// Only text between pairs of double quotes is collected. Escaped quotes are
					// not recognised, so \" ends a string early.
					int index = Id.IndexOf('\"');

					while (index >= 0)
					{
						if (index > Id.Length)			// found at end, done
						{
							break;
						}

						// Find next " for string
						int next = Id.IndexOf('\"', index + 1);
						if (next < 0)					// no closing, ignore
						{
							break;
						}

						// Get actual string
						string seq = Id.Substring(index + 1, next - index - 1);
						AddTextSequence(seq);

						index = Id.IndexOf('\"', next + 1);
					}

					// Tidy up
					TotalFiles--;
					ProgTotal += ProgDelta;
					if (TotalFiles == 0)
					{
						IDE.WindowManager.CompleteProgressBar("Process");
						ScanStarted(false);
					}
					else
					{
						IDE.WindowManager.UpdateProgressBar("Process", ProgTotal, true);
					}
				},

				//error if the resource to be searched through is not there or available
				(_result, _message, _userData) =>
				{
					TotalFiles--;
					ProgTotal += ProgDelta;
					if (TotalFiles == 0)
					{
						IDE.WindowManager.CompleteProgressBar("Process");
						ScanStarted(false);
					}
					else
					{
						IDE.WindowManager.UpdateProgressBar("Process", ProgTotal, true);
					}
				});
			}
		}


		// Import from an external text file
		void ImportFromFile()
		{
			if (m_bScanInProgress)
			{
				return;
			}

			GMFontAdapter.BrowseFromFile(m_glyphEditorWin,
				_file =>
				{
					// Load & Scan

					ScanStarted(true);

					FileSystem.ReadText(_file,
					(_result, _userData) =>
					{
						string seq = _result as string;

						// The whole file is imported, not just quoted text, and only characters
						// the font has are added.
						AddTextSequence(seq);

						ScanStarted(false);
					},
					(_result, _message, _userData) =>
					{
						ScanStarted(false);
					});
				});

		}


		#region IInspectorRootGadget

		public bool IsExpanded { get; set; }

		public void SetNameAndTooltip( string _name, string _tooltip )
		{
		}

		public void SetLocalisedNameAndTooltip( string _name, string _tooltip, params string[] _args )
		{
		}

		public bool IsNameGadget( GUIBase _gadget )
		{
			return false;
		}

		#endregion
	}
}
