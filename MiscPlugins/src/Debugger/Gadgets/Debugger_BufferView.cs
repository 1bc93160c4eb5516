/*
 * Shows a debugger buffer as rows of an address, formatted value columns and a column of printable
 * characters, drawn on a scroll panel. Debugger break and tick events fetch the buffer again by
 * the id in the textbox and pass it to SetBuffer, which stores it, fills the info labels and calls
 * UpdateBufferPanel. UpdateBufferPanel calls Reformat to derive column widths, the reader delegate
 * and bytes per line from the format flags. It then sizes the panel and calls BuildRenderData,
 * which builds strings for the visible rows only. RenderBufferPanel draws only those cached
 * strings, so scrolling, resizing and each menu or combo change go back through UpdateBufferPanel
 * to rebuild them.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Utils;
using SolbeTec.Graphics;
using System.Xml;
using System.Linq;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Resources;
using SolbeTec.TextEditor;
using System.Text;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
	class Debugger_BufferView : GUIBase, IGadget, IDebugView
	{
		[CSS("column_color")]
		public Colour ColumnColor { get; set; }

		[CSS("text_color")]
		public Colour TextColor { get; set; }

		[CSS("font_name")]
		public string FontName { get; set; }

		[CSS("font_size")]
		public int FontSize { get; set; }

		[CSS("font_aa")]
		public bool FontAA { get; set; }

		/// <summary>
		/// Set from the context menu, where changing either one also clears the other. Text-only
		/// drops the value columns and numbers-only drops the character column.
		/// </summary>
		private bool m_numbersOnly;
		private bool m_textOnly;

		private ScrollPanel								m_panel;
		private NumericTextBox			 				m_textboxId;
		private ComboBox								m_columnType;
		private Label									m_labelType;
		private Label									m_labelSize;
		private Label									m_labelTell;
		private Label									m_labelAlignment;
		private Button									m_burger;
		private FontTTF									m_font;
		/// <summary>
		/// Number of decimal digits in the address column, set by Reformat. In slot widths, it is
		/// also the x offset at which the data text is drawn.
		/// </summary>
		private int										m_digitsOffset			= 0;
		/// <summary>
		/// Value columns per row: computed by Reformat while m_autoColumns is true, otherwise taken
		/// from the column combo.
		/// </summary>
		private int										m_numColumns			= 0;
		private float 									m_fontHeight			= 0;
		/// <summary>
		/// Width of one character cell; all layout math treats the monospaced font as a grid of
		/// cells this wide.
		/// </summary>
		private float 									m_slotWidth				= 0;
		/// <summary>
		/// Reader chosen by Reformat for the current byte and sign format. It is null in text-only
		/// mode, where BuildRenderData skips the value loop that calls it.
		/// </summary>
		private  ReadBufferDel 							m_readBuffer			= null;
		/// <summary>
		/// Characters one value column takes in a data string, including the leading space every
		/// reader writes; e.g. 4-byte hex is 8 digits plus 1, giving 9.
		/// </summary>
		private int										m_charspercolumn		= 0;
		/// <summary>
		/// Bytes consumed by one value column (1, 2, 4 or 8), or 1 in text-only mode; multiplied by
		/// m_numColumns it gives m_bytesPerLine.
		/// </summary>
		private int										m_bytesPerColumn		= 0;
		private int										m_bytesPerLine			= 0;
		/// <summary>
		/// False when no buffer is set; RenderBufferPanel then draws only the none-selected
		/// message.
		/// </summary>
		private bool 									m_visible				= false;
		private eByteFormat 							m_byteformat			= eByteFormat.byte4;
		private eSignFormat 							m_signformat			= eSignFormat.hex;
		private yyBuffer 								m_buffer				= null;
		/// <summary>
		/// One reader reused for every value: BuildRenderData points it at a block and offset
		/// before each read, and Destroy disposes it.
		/// </summary>
		private DataBuffer 								m_dataBuffer			= new DataBuffer();
		private bool 									m_autoColumns			= true;
		/// <summary>
		/// Parent size seen at the last LayoutUpdate, so layout passes that leave the size
		/// unchanged do not rebuild the strings.
		/// </summary>
		private point									m_lastUpdateParentSize	= null;

		//strings
		private List<string>							m_posText				= new List<string>();
		/// <summary>
		/// Rows built by BuildRenderData for the visible range: m_posText holds the addresses and
		/// m_dataText the values and characters, matched by index.
		/// </summary>
		private List<string>							m_dataText				= new List<string>();

		/// <summary>
		/// Reads one value at the reader's current position and returns it as text with a leading
		/// space.
		/// </summary>
		private delegate string ReadBufferDel(DataBuffer _db);

		public Debugger_BufferView()
		{
			this.ColumnColor					= Colour.SlateGrey;
			this.TextColor						= Colour.White;
			this.FontName						= "Droid Sans Mono";
			this.FontSize						= 8;
			this.FontAA							= true;
			
			this.StyleName						= "debugger_buffer_view";
			// The font is fetched from the default name, size and anti-alias flag assigned just
			// above.
			this.m_font							= FontManager.GetFont(this.FontName, this.FontSize, eFontStyleFlags.None, (this.FontAA == true ? eRenderMode.Normal : eRenderMode.Mono), null, 0, true);
			this.m_fontHeight					= this.m_font.FontHeight;			
			//work out the width of the widest digit glyph
			this.m_slotWidth					= this.m_font.GetGlyphWidths("012346789").Max(_w => { return _w.glyphWidth; });
			//when to update
			SolbeTec.GMDebug.DebuggerManager.OnBreak.DoEveryTime(UpdateCurrentBuffer);
			// Each handler fetches the buffer again by the id in the textbox, so the shown data
			// follows the debugger's state; Destroy removes all three.
			SolbeTec.GMDebug.DebuggerManager.OnRealtimeTick.DoEveryTime(UpdateCurrentBuffer);
			SolbeTec.GMDebug.DebuggerManager.OnTick.DoEveryTime(UpdateCurrentBuffer);
			//layout callback
			this.OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

			//layout
			this.AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID(nameof(Debugger_BufferView))), null);
			LayoutCreated();
		}

		/// <summary>
		/// Clearing the buffer hides the data and leaves the none-selected message.
		/// </summary>
		public void Reset()
		{
			SetBuffer((yyBuffer)null);
		}

		/// <summary>
		/// Looks up the layout's child gadgets by name and wires their events; any lookup may
		/// return null, and each use here is guarded. It ends by showing buffer 0.
		/// </summary>
		void Callback_LayoutCreated()
		{
			this.m_burger				= this.FindGadget<Button>("btn_burger");
			this.m_panel				= this.FindGadget<ScrollPanel>("data_panel");
			this.m_labelAlignment		= this.FindGadget<Label>("label_alignment");
			this.m_textboxId			= this.FindGadget<NumericTextBox>("textbox_id");
            this.m_columnType			= this.FindGadget<ComboBox>("combo_columns");
            this.m_labelType			= this.FindGadget<Label>("label_type");
            this.m_labelSize			= this.FindGadget<Label>("label_size");
            this.m_labelTell			= this.FindGadget<Label>("label_tell");

			if (this.m_textboxId != null)
			{
				this.m_textboxId.OnValueChanged.DoEveryTime(
					_value =>
					{
						SetBuffer((int)this.m_textboxId.Value);
					}
				);
			}
			
			if (this.m_columnType != null)
			{
				this.m_columnType.OnSelectionChange.DoEveryTime(ComboBox_ColumnTypeChanged);
				// Item 0 is the automatic column count (see ComboBox_ColumnTypeChanged).
				this.m_columnType.SelectionListBox.SelectListItem(0);
			}
			if (this.m_burger != null)
				this.m_burger.OnButtonClick.DoEveryTime(() => { AddBufferContextMenu(this.m_panel); });

			if (this.m_panel != null)
			{
				this.m_panel.OnMouseUp.DoEveryTime(BufferPanelMouseUp);
				this.m_panel.OnClientRender.DoEveryTime(RenderBufferPanel);
				this.m_panel.OnPostLayoutUpdate.DoEveryTime(LayoutUpdate);

				if (this.m_panel.parent != null)
				{
					this.m_panel.parent.OnScroll.DoEveryTime(BufferParentPanelScrolled);
					// Scroll steps are set to one text row, so each step moves by whole lines.
					UpdateScrollBars();
				}
			}

			// Loads buffer id 0 so that once the layout exists the panel shows data or the
			// none-selected message.
			SetBuffer(0);
		}

		/// <summary>
		/// Opens the format menu on mouse release, but only when the pointer is over the data panel
		/// itself.
		/// </summary>
		void BufferPanelMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (WindowManager.GetMouseOverGadget() == this.m_panel)
			{
				AddBufferContextMenu(this.m_panel);
			}
		}

		void LayoutUpdate(bool _updated, rect _contentarea, rect _cliparea)
		{
			if (this.m_lastUpdateParentSize == this.ParentDimensions)
				return;

			//recalc last parent size
			this.m_lastUpdateParentSize = new point(this.ParentDimensions);

			//update buffer panel
			UpdateBufferPanel();
		}

		/// <summary>
		/// Builds the menu fresh each time and takes each entry's check mark from the current
		/// fields, so the menu matches the present settings.
		/// </summary>
		void AddBufferContextMenu(GUIBase _attach)
		{
			ContextMenu menu = new ContextMenu();

			// Both handlers ignore uncheck events, so clicking the format already selected keeps
			// it instead of leaving none.
			Action<bool, eByteFormat> set = (_checked, _f) =>
			{
				if (_checked == false)
					return;

				this.m_byteformat = _f;
				UpdateBufferPanel();
			};

			Action<bool, eSignFormat> sign = (_checked, _f) =>
			{
				if (_checked == false)
					return;

				this.m_signformat = _f;
				UpdateBufferPanel();
			};

			//only or not
			menu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_textOnly"), this.m_textOnly, _checked =>
				{
					// Turning text-only on or off clears numbers-only, and the next entry does the
					// reverse, keeping the two modes exclusive.
					this.m_textOnly = _checked;
					this.m_numbersOnly = false;
					UpdateBufferPanel();
				}
			);

			menu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_numbersOnly"), this.m_numbersOnly, _checked =>
				{
					this.m_numbersOnly = _checked;
					this.m_textOnly = false;
					UpdateBufferPanel();
				}
			);

			menu.AddSeparator();

			menu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + eByteFormat.byte1.ToString()), this.m_byteformat == eByteFormat.byte1, _checked => { set(_checked, eByteFormat.byte1); });
			menu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + eByteFormat.byte2.ToString()), this.m_byteformat == eByteFormat.byte2, _checked => { set(_checked, eByteFormat.byte2); });
			menu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + eByteFormat.byte4.ToString()), this.m_byteformat == eByteFormat.byte4, _checked => { set(_checked, eByteFormat.byte4); });

			menu.AddSeparator();

			menu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + eByteFormat.float32.ToString()), this.m_byteformat == eByteFormat.float32, _checked => { set(_checked, eByteFormat.float32); });
			menu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + eByteFormat.float64.ToString()), this.m_byteformat == eByteFormat.float64, _checked => { set(_checked,eByteFormat.float64); });

			menu.AddSeparator();

			MenuEntry issign = menu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + eSignFormat.hex.ToString()), this.m_signformat == eSignFormat.hex, _checked => { sign(_checked, eSignFormat.hex); });

			// Reformat ignores the sign setting for float formats, so the sign entries are greyed
			// and unchecked while one is active; m_signformat itself is kept.
			if (this.m_byteformat == eByteFormat.float32 || this.m_byteformat == eByteFormat.float64)
			{
				issign.Active = false;
				issign.Checked = false;
			}

			issign = menu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + eSignFormat.signed.ToString()), this.m_signformat == eSignFormat.signed, _checked => { sign(_checked, eSignFormat.signed); });
			if (this.m_byteformat == eByteFormat.float32 || this.m_byteformat == eByteFormat.float64)
			{
				issign.Active = false;
				issign.Checked = false;
			}

			issign = menu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + eSignFormat.unsigned.ToString()), this.m_signformat == eSignFormat.unsigned, _checked => { sign(_checked, eSignFormat.unsigned); });
			if (this.m_byteformat == eByteFormat.float32 || this.m_byteformat == eByteFormat.float64)
			{
				issign.Active = false;
				issign.Checked = false;
			}

			menu.ActivateMenuAtMousePos(_attach, false);
		}

		/// <summary>
		/// Handler for debugger break and tick events; it fetches the buffer again by the textbox
		/// id so the view reflects its current contents.
		/// </summary>
		void UpdateCurrentBuffer()
		{
			SetBuffer((int)this.m_textboxId.Value);
		}

		void SetBuffer(int _buffId)
		{
			// buff is null when the id yields no buffer; SetBuffer then hides the data and the
			// labels show "-".
			DebuggerManager.GetBuffer(_buffId, out yyBuffer buff);
			SetBuffer(buff);
		}

		void SetBuffer(yyBuffer _buff)
		{
			this.m_buffer = _buff;
			UpdateBufferPanel();

			DirtyLayout();

			//update labels
			if (this.m_labelType != null)
				this.m_labelType.LocalisationArguments			= new string[]{ (_buff == null) ? "-" : _buff.GetBufferType().ToString() };
			if (this.m_labelSize != null)
				this.m_labelSize.LocalisationArguments			= new string[]{ (_buff == null) ? "-" : _buff.Size.ToString() };
			if (this.m_labelTell != null)
				this.m_labelTell.LocalisationArguments			= new string[]{ (_buff == null) ? "-" : _buff.SeekPos.ToString() };
			if (this.m_labelAlignment != null)
				this.m_labelAlignment.LocalisationArguments		= new string[]{ (_buff == null) ? "-" : _buff.Alignment.ToString() };
		}

		void UpdateScrollBars()
		{
            // The scroll bars belong to the parent scroll panel; the data panel is its scrolled
            // content.
            ScrollPanel scroll = this.m_panel.parent as ScrollPanel;
			if (scroll != null)
			{
				//update scroll bar increments
				foreach (ScrollBar bar in scroll.ScrollBars)
				{
					if (bar == null)
						continue;

					bar.WheelIncrement = this.m_fontHeight;
					bar.MouseMoveIncrement = this.m_fontHeight;
					bar.FlowIncrement = this.m_fontHeight;
					bar.ButtonIncrement = this.m_fontHeight;
				}
			}
		}

		/// <summary>
		/// Only vertical scrolling rebuilds, because BuildRenderData builds rows for the visible
		/// vertical range, while each row always spans its full width.
		/// </summary>
		void BufferParentPanelScrolled(eGUIDirection _scrolldirection, float _scrollvalue)
		{
			if (_scrolldirection == eGUIDirection.Vertical)
				UpdateBufferPanel();
		}

		/// <summary>
		/// Disposes the shared reader and removes the three debugger handlers the constructor
		/// added, then runs the base teardown.
		/// </summary>
		public override void Destroy()
		{
			if (this.m_dataBuffer != null)
			{
				this.m_dataBuffer.Dispose();
				this.m_dataBuffer = null;
			}
			SolbeTec.GMDebug.DebuggerManager.OnBreak.Remove(UpdateCurrentBuffer);
			SolbeTec.GMDebug.DebuggerManager.OnRealtimeTick.Remove(UpdateCurrentBuffer);
			SolbeTec.GMDebug.DebuggerManager.OnTick.Remove(UpdateCurrentBuffer);
			base.Destroy();
		}

		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad<Debugger_BufferView>(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout<Debugger_BufferView>(this, _node, _instance, true);
		}

		public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
		}

		/// <summary>
		/// Order matters: Reformat indexes its bytes-per-value table with these values, giving 1,
		/// 2, 4, 4 and 8 bytes.
		/// </summary>
		enum eByteFormat
		{
			byte1,
			byte2,
			byte4,
			float32,
			float64
		}

		/// <summary>
		/// Order matters: Reformat indexes its character-width tables with these values, so signed,
		/// unsigned and hex map to entries 0, 1 and 2.
		/// </summary>
		enum eSignFormat
		{
			signed,
			unsigned,
			hex
		}

		/// <summary>
		/// Index 0 selects automatic columns. For any other item, its text is parsed as a fixed
		/// column count, and text that doesn't parse leaves the settings unchanged.
		/// </summary>
		private void ComboBox_ColumnTypeChanged(GUIBase _selection)
		{
			int index = this.m_columnType.SelectionListBox.GetListItemIndex(_selection);

			bool valuechange = false;

			if (index == 0)
			{
				valuechange = this.m_autoColumns == false;
				this.m_autoColumns = true;
			}
			else
			{
				int value;
				if (Int32.TryParse(this.m_columnType.ValueToString(), out value) == true)
				{
					// A rebuild is needed if the count differs, or when leaving auto mode even
					// with the same count.
					valuechange = (this.m_numColumns != value) || (this.m_autoColumns == true);
					this.m_numColumns = value;
					this.m_autoColumns = false;
				}
			}

			if (valuechange == true)
				UpdateBufferPanel();
		}

		/// <summary>
		/// Each reader consumes its value's size and pads the number to the width Reformat assigns
		/// to that format. This one gives a space plus 8 hex digits, 9 characters, matching 8 + 1.
		/// </summary>
		readonly ReadBufferDel				read4Hex		= _db =>
		{
			uint data = _db.ReadU32();
			return " " + String.Format("{0:X8}", data);
		};

		readonly ReadBufferDel				read2Hex		= _db =>
		{
			ushort data = _db.ReadU16();
			return " " + String.Format("{0:X4}", data);
		};

		readonly ReadBufferDel				read1Hex		= _db =>
		{
			byte data = _db.ReadU8();
			return " " + String.Format("{0:X2}", data);
		};

		readonly ReadBufferDel				read4Float		= _db =>
		{
			float data = _db.ReadSingle();
			return " " + String.Format("{0,14}", data);
		};

		readonly ReadBufferDel				read8Float		= _db =>
		{
			double data = _db.ReadDouble();
			return " " + String.Format("{0,14:G6}", data);
		};

		/// <summary>
		/// Width 11 fits the longest 32-bit signed value, -2147483648.
		/// </summary>
		readonly ReadBufferDel				read4S			= _db =>
		{
			int data = _db.ReadS32();
			return " " + String.Format("{0,11}", data);
		};

		/// <summary>
		/// Width 6 fits -32768.
		/// </summary>
		readonly ReadBufferDel				read2S			= _db =>
		{
			short data = _db.ReadS16();
			return " " + String.Format("{0,6}", data);
		};

		/// <summary>
		/// Width 4 fits -128.
		/// </summary>
		readonly ReadBufferDel				read1S			= _db =>
		{
			sbyte data = _db.ReadS8();
			return " " + String.Format("{0,4}", data);
		};

		/// <summary>
		/// Width 10 fits 4294967295.
		/// </summary>
		readonly ReadBufferDel				read4U			= _db =>
		{
			uint data = _db.ReadU32();
			return " " + String.Format("{0,10}", data);
		};

		readonly ReadBufferDel				read2U			= _db =>
		{
			ushort data = _db.ReadU16();
			return " " + String.Format("{0,5}", data);
		};

		readonly ReadBufferDel				read1U			= _db =>
		{
			byte data = _db.ReadU8();
			return " " + String.Format("{0,3}", data);
		};

		/// <summary>
		/// Recomputes the layout through Reformat, sizes the panel, rebuilds the visible rows and
		/// flags a redraw. It returns at once when the layout has no data panel.
		/// </summary>
		void UpdateBufferPanel()
		{
			//exit if the panel is null
			if (this.m_panel == null)
				return;

			if (this.m_buffer != null)
			{
				this.m_visible = true;
				//update render data
				if (Reformat(this.m_buffer) == true)
				{
					if (this.m_bytesPerLine > 0)
					{
						//change panel height to match data
						float newHeight = ((this.m_buffer.Size - 1) / this.m_bytesPerLine + 2) * this.m_fontHeight;
						// The panel gets an explicit pixel height only when its content is taller
						// than the parent's visible area. Otherwise the height is cleared and the
						// vertical clip offset is reset to the top.
						if (newHeight > this.m_panel.parent.RelativeClipRect.h)
						{
							GUIAlignmentInput newHeightInput = new GUIAlignmentInput(newHeight, eGUIAlignmentMode.Pixel, false);
							if (this.m_panel.Height != (GUIMeasurement)newHeightInput)
								this.m_panel.Height = newHeightInput;
						}
						else if (this.m_panel.Height != null)
						{
							this.m_panel.parent.Layout.ClipOffsetY = 0;
							this.m_panel.Height = null;
						}


						//update panel width if we aren't using auto columns
						if (this.m_autoColumns == false)
						{
							// Each column takes its value characters plus one cell per byte in the
							// character column; the address part takes its digits plus one cell.
							// E.g. 7 columns of 4-byte hex with 6-pixel cells: 7 * (9 + 4) * 6 =
							// 546, plus (4 + 1) * 6 = 30.
							float data = this.m_numColumns * (this.m_charspercolumn + this.m_bytesPerColumn) * this.m_slotWidth;
							float text = (this.m_digitsOffset + 1) * this.m_slotWidth;
							float newWidth = data + text;
							if (newWidth > this.m_panel.parent.RelativeClipRect.w)
							{
								GUIAlignmentInput newWidthtInput = new GUIAlignmentInput(newWidth, eGUIAlignmentMode.Pixel, false);
								if (this.m_panel.Width != (GUIMeasurement)newWidthtInput)
									this.m_panel.Width = newWidthtInput;
							}
							else if (this.m_panel.Width != null)
							{
								this.m_panel.parent.Layout.ClipOffsetX = 0;
								this.m_panel.Width = null;
							}
						}
						else if (this.m_panel.Width != null)
						{
							// In auto mode the column count is chosen to fit the parent width, so
							// no explicit width is kept.
							this.m_panel.parent.Layout.ClipOffsetX = 0;
							this.m_panel.Width = null;
						}
					}
					else
					{
						// When no bytes fit on a line, any explicit size is cleared.
						if (this.m_panel.Height != null)
						{
							this.m_panel.parent.Layout.ClipOffsetY = 0;
							this.m_panel.Height = null;
						}
						if (this.m_panel.Width != null)
						{
							this.m_panel.parent.Layout.ClipOffsetX = 0;
							this.m_panel.Width = null;
						}
					}

					//update data/pos strings
					BuildRenderData();
				}
				else
				{
					if (this.m_panel.Height != null)
					{
						this.m_panel.parent.Layout.ClipOffsetY = 0;
						this.m_panel.Height = null;
					}
					if (this.m_panel.Width != null)
					{
						this.m_panel.parent.Layout.ClipOffsetX = 0;
						this.m_panel.Width = null;
					}
				}
			}
			else
			{
				// With no buffer the explicit size is cleared, but the clip offsets are left as
				// they are.
				this.m_visible = false;

				if (this.m_panel.Height != null)
					this.m_panel.Height = null;
				if (this.m_panel.Width != null)
					this.m_panel.Width = null;
			}

			//update scroll bar visiblity
			{
                ScrollPanel scroll = this.m_panel.parent as ScrollPanel;
				if (scroll != null)
				{
					// The horizontal scroll bar is shown only while the panel has an explicit
					// width larger than the parent's width.
					if (this.m_panel.Width == null || this.m_panel.Width.value <= this.m_panel.ParentDimensions.x)
					{
						scroll.ScrollPanelFlags &= ~eScrollPanelFlags.HorizontalScroll;
					}
					else
					{
						scroll.ScrollPanelFlags |= eScrollPanelFlags.HorizontalScroll;
						UpdateScrollBars();
					}
				}
			}

			//dirty render
			this.m_panel.RequireRender = true;
		}

		/// <summary>
		/// Draws only the cached rows and reads no buffer data, so it shows whatever the last
		/// BuildRenderData produced.
		/// </summary>
		void RenderBufferPanel(TimeSpan _deltatime, rect _contentarea)
		{
			float y		= 0;
			float x		= 2;

			//info display instead
			if (this.m_visible == false)
			{
				TextRenderer.DrawText(
					Language.GetString("Debugger_Buffer_NoneSelected", (this.m_textboxId == null) ? 0 : this.m_textboxId.Value),
					x,
					y,
					this.m_font,
					eFontAlign.Left,
					eFontAlign.Left,
					this.ColumnColor
				);
				return;
			}

			//get the panel scroll height, calc first and last row
			float scroll	= this.m_panel.parent.VerticalScrollValue;
			float last		= scroll + this.m_panel.ParentDimensions.y;

			y				= (scroll / this.m_fontHeight) * this.m_fontHeight;

			//draw rows from scroll
			int strindx = 0;
			while (strindx < this.m_posText.Count && y <= last)
			{
				TextRenderer.DrawText(
					this.m_posText[strindx],
					x,
					y,
					this.m_font,
					eFontAlign.Left,
					eFontAlign.Left,
					this.ColumnColor
				);

				// The data text starts after the address digits, and its leading space forms the
				// gap between the two.
				float x1 = x + (this.m_slotWidth * this.m_digitsOffset);
				TextRenderer.DrawText(
					this.m_dataText[strindx],
					x1,
					y,
					this.m_font,
					eFontAlign.Left,
					eFontAlign.Left,
					this.TextColor
				);

				strindx += 1;
				y += this.m_fontHeight;
			}
		}

		/// <summary>
		/// Builds address and data strings for the rows from the first partly visible one through
		/// one row past the visible height, stopping at the end of the buffer.
		/// </summary>
		void BuildRenderData()
		{
			// Example: scroll 130 with font height 12 gives row 10; a parent height of 200 adds
			// 16, so rows 10 to 26 inclusive are built, starting at address 10 * m_bytesPerLine.
			int start		= (int)(this.m_panel.parent.VerticalScrollValue / this.m_fontHeight);
			int end			= start + (int)(this.m_panel.ParentDimensions.y / this.m_fontHeight);
			int addr		= start * this.m_bytesPerLine;
			this.m_dataText	= new List<string>();
			this.m_posText	= new List<string>();

			StringBuilder sb = new StringBuilder();
			for (int rowindx = start; rowindx <= end; rowindx += 1)
			{
				//exit out if we are past the last byte on the last line
				if (addr >= this.m_buffer.Size)
					break;

				//write the current addr to the pos panel data
				string pos = String.Format("{0:d" + this.m_digitsOffset.ToString() + "}", addr);
				// The address is zero-padded to m_digitsOffset digits; e.g. 28 with 4 digits reads
				// 0028.
				this.m_posText.Add(pos);
				int colBegin = addr;
				sb.Length = 0;

				if (this.m_textOnly == false)
				{
					//now write d columns
					for (int col = 0; col < this.m_numColumns; col += 1)
					{
						// Buffer data is held in 1024-byte blocks: the block index is the address
						// shifted right by 10 and the offset is the remainder; e.g. address 2050
						// is block 2, offset 2.
						int block	= addr >> 10;
						byte[] data = this.m_buffer.GetData(block);

						// Addresses past the end, or in a block with no data, are padded with
						// m_charspercolumn spaces so later columns and the character column stay
						// aligned.
						if (data != null && addr < this.m_buffer.Size)
						{
							int offset = addr - (block * 1024);
							this.m_dataBuffer.Set(data, offset);
							
							string datastr = this.m_readBuffer(this.m_dataBuffer);
							sb.Append(datastr);
						}
						else
						{
							//invalid addr, fill with spacing
							sb.Append(' ', this.m_charspercolumn);
						}
						addr += this.m_bytesPerColumn;
					}
				}

				if (this.m_numbersOnly == false)
				{
					// Goes back to the row's first address so the character column shows the same
					// bytes as the value columns; after this loop addr has again advanced by
					// m_bytesPerLine.
					addr = colBegin;
					sb.Append(' ');

					//finally write any character info
					for (int i = 0; i < this.m_bytesPerLine; i += 1)
					{
						int block		= addr >> 10;
						byte[] data 	= this.m_buffer.GetData(block);

						if (data != null && addr < this.m_buffer.Size)
						{
							int offset = addr - (block * 1024);

							// Each byte is shown as the char with that code, and control
							// characters become '.'.
							char c = (char)data[offset];
							sb.Append(char.IsControl(c) ? '.' : c);
						}
						else
						{
							//invalid addr, fill with spacing
							sb.Append(' ');
						}
						addr += 1;
					}
				}

				//append string 
				this.m_dataText.Add(sb.ToString());
			}
		}

		/// <summary>
		/// Derives all layout values from the buffer size and the format flags; the result is
		/// always true.
		/// </summary>
		bool Reformat(yyBuffer _buff)
		{
			//get max address length
			int opslength = (int)Math.Log10(_buff.Size) + 1;
			// Digit count of the buffer size: e.g. 4096 gives floor(3.61) + 1 = 4.
			this.m_digitsOffset = opslength;

			//build data string
			int[] hexlengths =		new int[] { 4, 3, 2 };
			int[] ulengths =		new int[] { 6, 5, 4 };
			int[] slengths =		new int[] { 11, 10, 8 };
			int[] byteread =		new int[] { 1, 2, 4, 4, 8 };
			
			this.m_charspercolumn = 0;

			// Text-only shows no values, so the column width becomes just the separator and no
			// reader is set.
			if (this.m_textOnly == true)
			{
				this.m_charspercolumn = 0;
				this.m_readBuffer = null;
			}
			else
			{
				switch(this.m_byteformat)
				{
					case eByteFormat.byte1:
					{
						this.m_charspercolumn	= hexlengths[(int)this.m_signformat];

						switch(this.m_signformat)
						{
							case eSignFormat.hex:		this.m_readBuffer = this.read1Hex;				break;
							case eSignFormat.signed:	this.m_readBuffer = this.read1S;				break;
							case eSignFormat.unsigned:	this.m_readBuffer = this.read1U;				break;
						}

						break;
					}

					case eByteFormat.byte2:
					{
						this.m_charspercolumn	= ulengths[(int)this.m_signformat];

						switch(this.m_signformat)
						{
							case eSignFormat.hex:		this.m_readBuffer = this.read2Hex;				break;
							case eSignFormat.signed:	this.m_readBuffer = this.read2S;				break;
							case eSignFormat.unsigned:	this.m_readBuffer = this.read2U;				break;
						}
					
						break;
					}
	
					case eByteFormat.byte4:
					{
						this.m_charspercolumn	= slengths[(int)this.m_signformat];

						switch(this.m_signformat)
						{
							case eSignFormat.hex:		this.m_readBuffer = this.read4Hex;				break;
							case eSignFormat.signed:	this.m_readBuffer = this.read4S;				break;
							case eSignFormat.unsigned:	this.m_readBuffer = this.read4U;				break;
						}

						break;
					}

					case eByteFormat.float32:
					{
						this.m_charspercolumn			= 14;
						this.m_readBuffer				= this.read4Float;

						break;
					}

					case eByteFormat.float64:
					{
						this.m_charspercolumn			= 14;
						this.m_readBuffer				= this.read8Float;
						break;
					}
				}
			}

			//plus a seperator
			this.m_charspercolumn += 1;

			// In text-only mode each column stands for one character, so the automatic count below
			// becomes the number of characters per row.
			this.m_bytesPerColumn	= this.m_textOnly == true ? 1 : byteread[(int)this.m_byteformat];

			if (this.m_autoColumns == true)
			{
				//work how out many we can fit on the screen
				float remainingScreen				= this.m_panel.parent.RelativeClipRect.w - ((int)(this.m_slotWidth * (this.m_digitsOffset + 1)));
				// Example: clip width 600, cell 6, 4 digits leaves 600 - 30 = 570. For 4-byte hex
				// with characters, 7 more goes to the separator and each column takes 9 * 6 + 4 *
				// 6 = 78, so 563 / 78 truncates to 7 columns and 28 bytes per line.
				float columnWidth;

				if (this.m_textOnly == false)
				{
					columnWidth						= this.m_charspercolumn * this.m_slotWidth;
					if (this.m_numbersOnly == false)
					{
						remainingScreen				-= ((int)this.m_slotWidth + 1);
						columnWidth					+= this.m_bytesPerColumn  * this.m_slotWidth;
					}
				}
				else
				{
					columnWidth						= this.m_slotWidth * 1;
				}

				// The count truncates, and it is 0 or below when the parent is narrower than the
				// address column; UpdateBufferPanel then clears any explicit size.
				this.m_numColumns					= (int)(remainingScreen / columnWidth);
			}

			this.m_bytesPerLine = this.m_bytesPerColumn * this.m_numColumns;

			return true;
		}
	}
}
