/*
 * Shows the contents of a debugger buffer as a dump with three parts per row: a decimal offset,
 * then columns of numbers read in the chosen width and sign format, then the same bytes as
 * characters. The constructor loads the font and subscribes to debugger break and tick events,
 * each of which re-fetches the buffer. Once the layout exists, Callback_LayoutCreated wires up the
 * child gadgets and selects buffer 0. Every change of buffer, format, column choice, size or
 * vertical scroll goes through UpdateBufferPanel. It calls Reformat to work out the column
 * geometry, sizes the inner panel so the parent can scroll, and calls BuildRenderData to build
 * strings for the visible rows only. RenderBufferPanel then draws those rows.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.TextEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace SolbeTec.Plugins.CorePlugins.Debugger.Gadgets
{
    /// <summary>
    /// Debugger gadget that renders one buffer, chosen by the id typed into textbox_id, into the
    /// client area of the data_panel scroll panel.
    /// </summary>
    internal class Debugger_BufferView : GUIBase, IGadget, IDebugView
    {
        /// <summary>
        /// Reads one value from the shared DataBuffer and returns its text, starting with one space
        /// that separates it from the previous column.
        /// </summary>
        private delegate string ReadBufferDel(SolbeTec.Core.Utils.DataBuffer _db);

        /// <summary>
        /// Width of each numeric column. The integer value of each member indexes the
        /// bytes-per-column table in Reformat: byte1 is 1, byte2 is 2, byte4 is 4, float32 is 4 and
        /// float64 is 8.
        /// </summary>
        private enum eByteFormat
        {
            byte1,
            byte2,
            byte4,
            float32,
            float64
        }

        /// <summary>
        /// Number style for the integer formats. The integer value of each member indexes the width
        /// tables in Reformat. The float formats ignore it.
        /// </summary>
        private enum eSignFormat
        {
            signed,
            unsigned,
            hex
        }

        /// <summary>
        /// Colour used for the offset column and the "none selected" message. The font properties
        /// below are read once in the constructor to build m_font.
        /// </summary>
        [CSS("column_color", "")]
        public Colour ColumnColor
        {
            get;
            set;
        }

        [CSS("text_color", "")]
        public Colour TextColor
        {
            get;
            set;
        }

        [CSS("font_name", "")]
        public string FontName
        {
            get;
            set;
        }

        [CSS("font_size", "")]
        public int FontSize
        {
            get;
            set;
        }

        [CSS("font_aa", "")]
        public bool FontAA
        {
            get;
            set;
        }

        /// <summary>
        /// True when rows show only numbers and no character column. The context menu clears
        /// m_textOnly whenever it sets this flag, so at most one of the two flags is set.
        /// </summary>
        private bool m_numbersOnly;

        /// <summary>
        /// True when rows show only characters. Reformat then gives one byte per column and no read
        /// delegate.
        /// </summary>
        private bool m_textOnly;

        private ScrollPanel m_panel;

        private NumericTextBox m_textboxId;

        private ComboBox m_columnType;

        private Label m_labelType;

        private Label m_labelSize;

        private Label m_labelTell;

        private Label m_labelAlignment;

        private Button m_burger;

        private FontTTF m_font;

        /// <summary>
        /// Count of decimal digits in the buffer size, which is the width in character slots of the
        /// zero-padded offset column. For a size of 1500 it is 4, so offsets read 0000, 0028 and so
        /// on.
        /// </summary>
        private int m_digitsOffset;

        private int m_numColumns;

        /// <summary>
        /// Height of one row in pixels. It sets the row step for rendering, for scrolling and for
        /// the panel height.
        /// </summary>
        private float m_fontHeight;

        /// <summary>
        /// Width of one character cell, taken from the widest glyph of a string of digits. Every
        /// horizontal measurement in the view is a multiple of it.
        /// </summary>
        private float m_slotWidth;

        /// <summary>
        /// Reader chosen by Reformat from the byte and sign formats. It is null in text-only mode,
        /// where BuildRenderData skips the number loop that would call it.
        /// </summary>
        private Debugger_BufferView.ReadBufferDel m_readBuffer;

        /// <summary>
        /// Characters taken by one numeric column, including its leading space. It is also the
        /// count of blanks written for a column past the end of the buffer.
        /// </summary>
        private int m_charspercolumn;

        private int m_bytesPerColumn;

        /// <summary>
        /// Bytes shown on each row, equal to m_bytesPerColumn times m_numColumns. It converts a row
        /// index to a byte offset and back.
        /// </summary>
        private int m_bytesPerLine;

        private Debugger_BufferView.eByteFormat m_byteformat = Debugger_BufferView.eByteFormat.byte4;

        private Debugger_BufferView.eSignFormat m_signformat = Debugger_BufferView.eSignFormat.hex;

        /// <summary>
        /// One reader reused for every column. It is pointed at each 1 KB block in turn and
        /// disposed in Destroy.
        /// </summary>
        private DataBuffer m_dataBuffer = new DataBuffer();

        /// <summary>
        /// True while the column combo is on its first item. Reformat then works out m_numColumns
        /// from the visible width instead of taking the chosen number.
        /// </summary>
        private bool m_autoColumns = true;

        /// <summary>
        /// False when no buffer is set, in which case RenderBufferPanel draws only the "none
        /// selected" message.
        /// </summary>
        private bool m_visible;

        private yyBuffer m_buffer;

        /// <summary>
        /// Parent size at the last reformat. LayoutUpdate compares against it, so a layout pass
        /// that does not resize the parent causes no rebuild.
        /// </summary>
        private point m_lastUpdateParentSize;

        /// <summary>
        /// Parallel lists with one entry per built row. Index 0 is the first visible row, not row 0
        /// of the buffer.
        /// </summary>
        private List<string> m_posText = new List<string>();

        private List<string> m_dataText = new List<string>();

        /// <summary>
        /// Each reader pads its value to a fixed width. Those widths, plus one for the leading
        /// space, match the tables in Reformat. For example " {0:X8}" gives 9 characters, and the
        /// byte4 hex table entry is 8, plus 1.
        /// </summary>
        private readonly Debugger_BufferView.ReadBufferDel read4Hex = delegate(DataBuffer _db)
        {
            uint num = _db.ReadU32();
            return String.Format(" {0:X8}", num);
        };

        private readonly Debugger_BufferView.ReadBufferDel read2Hex = delegate(DataBuffer _db)
        {
            ushort num = _db.ReadU16();
            return String.Format(" {0:X4}", num);
        };

        private readonly Debugger_BufferView.ReadBufferDel read1Hex = delegate(DataBuffer _db)
        {
            byte b = _db.ReadU8();
            return String.Format(" {0:X2}", b);
        };

        /// <summary>
        /// The float readers use a minimum width of 14, which matches the fixed width of 14 that
        /// Reformat uses for both float formats.
        /// </summary>
        private readonly Debugger_BufferView.ReadBufferDel read4Float = delegate(DataBuffer _db)
        {
            float num = _db.ReadSingle();
            return String.Format(" {0,14}", num);
        };

        private readonly Debugger_BufferView.ReadBufferDel read8Float = delegate(DataBuffer _db)
        {
            double num = _db.ReadDouble();
            return String.Format(" {0,14:G6}", num);
        };

        private readonly Debugger_BufferView.ReadBufferDel read4S = delegate(DataBuffer _db)
        {
            int num = _db.ReadS32();
            return String.Format(" {0,11}", num);
        };

        private readonly Debugger_BufferView.ReadBufferDel read2S = delegate(DataBuffer _db)
        {
            short num = _db.ReadS16();
            return String.Format(" {0,6}", num);
        };

        private readonly Debugger_BufferView.ReadBufferDel read1S = delegate(DataBuffer _db)
        {
            sbyte b = _db.ReadS8();
            return String.Format(" {0,4}", b);
        };

        private readonly Debugger_BufferView.ReadBufferDel read4U = delegate(DataBuffer _db)
        {
            uint num = _db.ReadU32();
            return String.Format(" {0,10}", num);
        };

        private readonly Debugger_BufferView.ReadBufferDel read2U = delegate(DataBuffer _db)
        {
            ushort num = _db.ReadU16();
            return String.Format(" {0,5}", num);
        };

        private readonly Debugger_BufferView.ReadBufferDel read1U = delegate(DataBuffer _db)
        {
            byte b = _db.ReadU8();
            return String.Format(" {0,3}", b);
        };

        /// <summary>
        /// Builds the font and the derived metrics, subscribes to the debugger events and loads the
        /// Debugger_BufferView layout. The OnLayoutCreated handler is attached before AddLayout and
        /// LayoutCreated run, so Callback_LayoutCreated is in place when the layout is set up.
        /// </summary>
        public Debugger_BufferView()
        {
            this.ColumnColor = Colour.SlateGrey;
            this.TextColor = Colour.White;
            this.FontName = "Droid Sans Mono";
            this.FontSize = 8;
            this.FontAA = true;
            this.StyleName = "debugger_buffer_view";
            // The anti-alias flag selects the render mode: Normal when it is on, Raster when it is
            // off.
            this.m_font = FontManager.GetFont(this.FontName, this.FontSize, eFontStyleFlags.None, this.FontAA ? eRenderMode.Normal : eRenderMode.Raster, null, 0u, true);
            this.m_fontHeight = (float)this.m_font.FontHeight;
            // Uses the widest digit glyph as the cell width, so that numbers of any digits line up
            // in fixed columns.
            this.m_slotWidth = (float)Enumerable.Max<FontTTF.SGlyphWidth>(this.m_font.GetGlyphWidths("012346789"), (FontTTF.SGlyphWidth _w) => _w.glyphWidth);
            // All three events re-fetch the buffer by id, so the view follows changes made while
            // the program runs or is paused. Destroy removes these handlers.
            DebuggerManager.OnBreak += new EmptyCallback(this.UpdateCurrentBuffer);
            DebuggerManager.OnRealtimeTick += new EmptyCallback(this.UpdateCurrentBuffer);
            DebuggerManager.OnTick += new EmptyCallback(this.UpdateCurrentBuffer);
            this.OnLayoutCreated += new EmptyCallback(this.Callback_LayoutCreated);
            this.AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_BufferView")), null);
            base.LayoutCreated();
        }

        /// <summary>
        /// Clears the buffer, which hides the dump and shows the "none selected" message.
        /// </summary>
        public void Reset()
        {
            this.SetBuffer((yyBuffer)null);
        }

        /// <summary>
        /// Looks up the named child gadgets and connects their events. Any gadget missing from the
        /// layout is skipped, except m_textboxId, which UpdateCurrentBuffer reads directly. It
        /// finishes by showing buffer 0.
        /// </summary>
        private void Callback_LayoutCreated()
        {
            this.m_burger = base.FindGadget<Button>("btn_burger", true);
            this.m_panel = base.FindGadget<ScrollPanel>("data_panel", true);
            this.m_labelAlignment = base.FindGadget<Label>("label_alignment", true);
            this.m_textboxId = base.FindGadget<NumericTextBox>("textbox_id", true);
            this.m_columnType = base.FindGadget<ComboBox>("combo_columns", true);
            this.m_labelType = base.FindGadget<Label>("label_type", true);
            this.m_labelSize = base.FindGadget<Label>("label_size", true);
            this.m_labelTell = base.FindGadget<Label>("label_tell", true);
            if (this.m_textboxId != null)
            {
                this.m_textboxId.OnValueChanged += delegate(string _value)
                {
                    this.SetBuffer((int)this.m_textboxId.Value);
                };
            }
            if (this.m_columnType != null)
            {
                this.m_columnType.OnSelectionChange += new ComboBoxSelectionChange(this.ComboBox_ColumnTypeChanged);
                // Selects the first item, automatic columns. m_autoColumns already starts true, so
                // ComboBox_ColumnTypeChanged finds no change and does not reformat here.
                this.m_columnType.SelectionListBox.SelectListItem(0, true);
            }
            if (this.m_burger != null)
            {
                this.m_burger.OnButtonClick += delegate
                {
                    this.AddBufferContextMenu(this.m_panel);
                };
            }
            if (this.m_panel != null)
            {
                this.m_panel.OnMouseUp += new MouseCallback(this.BufferPanelMouseUp);
                this.m_panel.OnClientRender += new RenderCallback(this.RenderBufferPanel);
                this.m_panel.OnPostLayoutUpdate += new LayoutCallback(this.LayoutUpdate);
                // Scroll events and scroll steps belong to the parent panel, because data_panel is
                // the content being scrolled inside it.
                if (this.m_panel.parent != null)
                {
                    this.m_panel.parent.OnScroll += new ScrollCallback(this.BufferParentPanelScrolled);
                    this.UpdateScrollBars();
                }
            }
            this.SetBuffer(0);
        }

        /// <summary>
        /// Opens the same format menu as the burger button when the panel's SysFlags has the bit
        /// with value 2 set.
        /// </summary>
        private void BufferPanelMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (((long)this.m_panel.SysFlags & 2L) != 0L)
            {
                this.AddBufferContextMenu(this.m_panel);
            }
        }

        /// <summary>
        /// Runs after each layout pass, but rebuilds only when the parent size has changed. This
        /// matters in automatic column mode, where the column count depends on the width.
        /// </summary>
        private void LayoutUpdate(bool _updated, rect _contentarea, rect _cliparea)
        {
            if (this.m_lastUpdateParentSize == base.ParentDimensions)
            {
                return;
            }
            this.m_lastUpdateParentSize = new point(base.ParentDimensions);
            this.UpdateBufferPanel();
        }

        /// <summary>
        /// Builds a new menu each time from the current state. The entries are the text-only and
        /// numbers-only toggles, the byte formats and the sign formats.
        /// </summary>
        private void AddBufferContextMenu(GUIBase _attach)
        {
            ContextMenu contextMenu = new ContextMenu();
            // Unchecking the current format entry is ignored. Exactly one format stays selected,
            // and only a check event changes it.
            Action<bool, Debugger_BufferView.eByteFormat> set = delegate(bool _checked, Debugger_BufferView.eByteFormat _f)
            {
                if (!_checked)
                {
                    return;
                }
                this.m_byteformat = _f;
                this.UpdateBufferPanel();
            };
            Action<bool, Debugger_BufferView.eSignFormat> sign = delegate(bool _checked, Debugger_BufferView.eSignFormat _f)
            {
                if (!_checked)
                {
                    return;
                }
                this.m_signformat = _f;
                this.UpdateBufferPanel();
            };
            // Each of the two view toggles clears the other. Unchecking either one therefore
            // returns to the mixed view of numbers plus characters.
            contextMenu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_textOnly"), this.m_textOnly, delegate(bool _checked)
            {
                this.m_textOnly = _checked;
                this.m_numbersOnly = false;
                this.UpdateBufferPanel();
            });
            contextMenu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_numbersOnly"), this.m_numbersOnly, delegate(bool _checked)
            {
                this.m_numbersOnly = _checked;
                this.m_textOnly = false;
                this.UpdateBufferPanel();
            });
            contextMenu.AddSeparator();
            contextMenu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + Debugger_BufferView.eByteFormat.byte1.ToString()), this.m_byteformat == Debugger_BufferView.eByteFormat.byte1, delegate(bool _checked)
            {
                set(_checked, Debugger_BufferView.eByteFormat.byte1);
            });
            contextMenu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + Debugger_BufferView.eByteFormat.byte2.ToString()), this.m_byteformat == Debugger_BufferView.eByteFormat.byte2, delegate(bool _checked)
            {
                set(_checked, Debugger_BufferView.eByteFormat.byte2);
            });
            contextMenu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + Debugger_BufferView.eByteFormat.byte4.ToString()), this.m_byteformat == Debugger_BufferView.eByteFormat.byte4, delegate(bool _checked)
            {
                set(_checked, Debugger_BufferView.eByteFormat.byte4);
            });
            contextMenu.AddSeparator();
            contextMenu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + Debugger_BufferView.eByteFormat.float32.ToString()), this.m_byteformat == Debugger_BufferView.eByteFormat.float32, delegate(bool _checked)
            {
                set(_checked, Debugger_BufferView.eByteFormat.float32);
            });
            contextMenu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + Debugger_BufferView.eByteFormat.float64.ToString()), this.m_byteformat == Debugger_BufferView.eByteFormat.float64, delegate(bool _checked)
            {
                set(_checked, Debugger_BufferView.eByteFormat.float64);
            });
            contextMenu.AddSeparator();
            MenuEntry menuEntry = contextMenu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + Debugger_BufferView.eSignFormat.hex.ToString()), this.m_signformat == Debugger_BufferView.eSignFormat.hex, delegate(bool _checked)
            {
                sign(_checked, Debugger_BufferView.eSignFormat.hex);
            });
            // The float readers take no sign format, so the three sign entries are disabled and
            // shown unchecked while a float format is selected.
            if (this.m_byteformat == Debugger_BufferView.eByteFormat.float32 || this.m_byteformat == Debugger_BufferView.eByteFormat.float64)
            {
                menuEntry.Active = false;
                menuEntry.Checked = false;
            }
            menuEntry = contextMenu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + Debugger_BufferView.eSignFormat.signed.ToString()), this.m_signformat == Debugger_BufferView.eSignFormat.signed, delegate(bool _checked)
            {
                sign(_checked, Debugger_BufferView.eSignFormat.signed);
            });
            if (this.m_byteformat == Debugger_BufferView.eByteFormat.float32 || this.m_byteformat == Debugger_BufferView.eByteFormat.float64)
            {
                menuEntry.Active = false;
                menuEntry.Checked = false;
            }
            menuEntry = contextMenu.AddCheckBoxEntry(Language.GetString("Debugger_Buffer_" + Debugger_BufferView.eSignFormat.unsigned.ToString()), this.m_signformat == Debugger_BufferView.eSignFormat.unsigned, delegate(bool _checked)
            {
                sign(_checked, Debugger_BufferView.eSignFormat.unsigned);
            });
            if (this.m_byteformat == Debugger_BufferView.eByteFormat.float32 || this.m_byteformat == Debugger_BufferView.eByteFormat.float64)
            {
                menuEntry.Active = false;
                menuEntry.Checked = false;
            }
            // Shows the menu at the mouse position, attached to the given gadget.
            contextMenu.ActivateMenuAtMousePos(_attach, false);
        }

        /// <summary>
        /// Called on debugger break and on each tick. It fetches the buffer again by the id in the
        /// textbox, so it requires textbox_id to exist in the layout.
        /// </summary>
        private void UpdateCurrentBuffer()
        {
            this.SetBuffer((int)this.m_textboxId.Value);
        }

        /// <summary>
        /// Looks up the buffer by id and passes it on. SetBuffer(yyBuffer) accepts null and shows
        /// the empty state for it.
        /// </summary>
        private void SetBuffer(int _buffId)
        {
            yyBuffer buffer;
            DebuggerManager.GetBuffer(_buffId, out buffer);
            this.SetBuffer(buffer);
        }

        /// <summary>
        /// Stores the buffer, rebuilds the dump and marks the layout dirty. It then fills the type,
        /// size, seek-position and alignment labels, using "-" for each when there is no buffer.
        /// </summary>
        private void SetBuffer(yyBuffer _buff)
        {
            this.m_buffer = _buff;
            this.UpdateBufferPanel();
            base.DirtyLayout();
            if (this.m_labelType != null)
            {
                this.m_labelType.LocalisationArguments = new string[]
                {
                    (_buff == null) ? "-" : _buff.GetBufferType()
                };
            }
            if (this.m_labelSize != null)
            {
                this.m_labelSize.LocalisationArguments = new string[]
                {
                    (_buff == null) ? "-" : _buff.Size.ToString()
                };
            }
            if (this.m_labelTell != null)
            {
                this.m_labelTell.LocalisationArguments = new string[]
                {
                    (_buff == null) ? "-" : _buff.SeekPos.ToString()
                };
            }
            if (this.m_labelAlignment != null)
            {
                this.m_labelAlignment.LocalisationArguments = new string[]
                {
                    (_buff == null) ? "-" : _buff.Alignment.ToString()
                };
            }
        }

        /// <summary>
        /// Sets every scroll step of the parent scroll panel to one row height, so wheel, button
        /// and drag scrolling move by whole rows and stay in line with the row grid used in
        /// rendering.
        /// </summary>
        private void UpdateScrollBars()
        {
            ScrollPanel scrollPanel = this.m_panel.parent as ScrollPanel;
            if (scrollPanel != null)
            {
                foreach (ScrollBar current in scrollPanel.ScrollBars)
                {
                    if (current != null)
                    {
                        current.WheelIncrement = this.m_fontHeight;
                        current.MouseMoveIncrement = this.m_fontHeight;
                        current.FlowIncrement = this.m_fontHeight;
                        current.ButtonIncrement = this.m_fontHeight;
                    }
                }
            }
        }

        /// <summary>
        /// Only vertical scrolling needs a rebuild, because BuildRenderData builds just the rows in
        /// view. Horizontal scrolling moves rows that are already built.
        /// </summary>
        private void BufferParentPanelScrolled(eGUIDirection _scrolldirection, float _scrollvalue)
        {
            if (_scrolldirection == eGUIDirection.Vertical)
            {
                this.UpdateBufferPanel();
            }
        }

        /// <summary>
        /// Item 0 means automatic columns. Any other item is parsed as a fixed column count, and
        /// text that does not parse leaves the settings unchanged. The panel is rebuilt only when
        /// the mode or the count actually changes.
        /// </summary>
        private void ComboBox_ColumnTypeChanged(GUIBase _selection)
        {
            int listItemIndex = this.m_columnType.SelectionListBox.GetListItemIndex(_selection);
            bool flag = false;
            if (listItemIndex == 0)
            {
                flag = !this.m_autoColumns;
                this.m_autoColumns = true;
            }
            else
            {
                int numColumns;
                if (int.TryParse(this.m_columnType.ValueToString(), out numColumns))
                {
                    flag = (this.m_numColumns != numColumns || !this.m_autoColumns);
                    this.m_numColumns = numColumns;
                    this.m_autoColumns = false;
                }
            }
            if (flag)
            {
                this.UpdateBufferPanel();
            }
        }

        /// <summary>
        /// Recomputes the geometry, sizes the inner panel and rebuilds the visible rows. With no
        /// buffer, it clears any explicit size and hides the dump.
        /// </summary>
        private void UpdateBufferPanel()
        {
            if (this.m_panel == null)
            {
                return;
            }
            if (this.m_buffer != null)
            {
                this.m_visible = true;
                if (this.Reformat(this.m_buffer) && this.m_bytesPerLine > 0)
                {
                    // Row count is ceil(Size / bytesPerLine) plus one spare row. For Size 100 and
                    // 28 bytes per line, (99 / 28) + 2 = 5 rows times the font height.
                    float num = (float)((this.m_buffer.Size - 1) / this.m_bytesPerLine + 2) * this.m_fontHeight;
                    // An explicit height is set only when the content is taller than the visible
                    // area, so the parent can scroll. Otherwise the height is cleared and the
                    // vertical offset is reset to 0, so no scroll position is left over from a
                    // larger buffer.
                    if (num > this.m_panel.parent.RelativeClipRect.h)
                    {
                        GUIAlignmentInput right = new GUIAlignmentInput(num, eGUIAlignmentMode.Relative, false);
                        if (this.m_panel.Height != right)
                        {
                            this.m_panel.Height = right;
                        }
                    }
                    else if (this.m_panel.Height != null)
                    {
                        this.m_panel.parent.Layout.ClipOffsetY = 0f;
                        this.m_panel.Height = null;
                    }
                    if (!this.m_autoColumns)
                    {
                        // Fixed-column width is each column's number cells plus one character cell
                        // per byte, plus the offset column and a gap. For 8 byte1 hex columns with
                        // 6-pixel cells and 4 digits: 8 × (3 + 1) × 6 + 5 × 6 = 222 pixels.
                        float num2 = (float)this.m_numColumns * ((float)this.m_charspercolumn + (float)this.m_bytesPerColumn) * this.m_slotWidth + (float)(this.m_digitsOffset + 1) * this.m_slotWidth;
                        if (num2 > this.m_panel.parent.RelativeClipRect.w)
                        {
                            GUIAlignmentInput right2 = new GUIAlignmentInput(num2, eGUIAlignmentMode.Relative, false);
                            if (this.m_panel.Width != right2)
                            {
                                this.m_panel.Width = right2;
                            }
                        }
                        else if (this.m_panel.Width != null)
                        {
                            this.m_panel.parent.Layout.ClipOffsetX = 0f;
                            this.m_panel.Width = null;
                        }
                    }
                    else if (this.m_panel.Width != null)
                    {
                        this.m_panel.parent.Layout.ClipOffsetX = 0f;
                        this.m_panel.Width = null;
                    }
                }
                else
                {
                    if (this.m_panel.Height != null)
                    {
                        this.m_panel.parent.Layout.ClipOffsetY = 0f;
                        this.m_panel.Height = null;
                    }
                    if (this.m_panel.Width != null)
                    {
                        this.m_panel.parent.Layout.ClipOffsetX = 0f;
                        this.m_panel.Width = null;
                    }
                }
                this.BuildRenderData();
            }
            else
            {
                this.m_visible = false;
                if (this.m_panel.Height != null)
                {
                    this.m_panel.Height = null;
                }
                if (this.m_panel.Width != null)
                {
                    this.m_panel.Width = null;
                }
            }
            // The horizontal scrollbar is shown only when an explicit width exceeds the parent.
            // The step sizes are set again when it appears.
            ScrollPanel scrollPanel = this.m_panel.parent as ScrollPanel;
            if (scrollPanel != null)
            {
                if (this.m_panel.Width == null || this.m_panel.Width.value <= this.m_panel.ParentDimensions.x)
                {
                    scrollPanel.ScrollPanelFlags &= ~eScrollPanelFlags.HorizontalScrollbar;
                }
                else
                {
                    scrollPanel.ScrollPanelFlags |= eScrollPanelFlags.HorizontalScrollbar;
                    this.UpdateScrollBars();
                }
            }
            this.m_panel.RequireRender = true;
        }

        /// <summary>
        /// Draws the visible rows of m_posText and m_dataText, or the "none selected" message.
        /// Drawing stops at whichever comes first: the end of the built rows or the bottom of the
        /// visible area.
        /// </summary>
        private void RenderBufferPanel(TimeSpan _deltatime, rect _contentarea)
        {
            float num = 0f;
            float num2 = 2f;
            if (!this.m_visible)
            {
                TextRenderer.DrawText(Language.GetString("Debugger_Buffer_NoneSelected", new object[]
                {
                    (this.m_textboxId == null) ? 0f : this.m_textboxId.Value
                }), num2, num, this.m_font, eFontAlign.Justify, eFontAlign.Left, this.ColumnColor);
                return;
            }
            float verticalScrollValue = this.m_panel.parent.VerticalScrollValue;
            float num3 = verticalScrollValue + this.m_panel.ParentDimensions.y;
            // Snaps the first row's y position down to a multiple of the row height. This matches
            // the first row index used by BuildRenderData, so entry 0 of each list is drawn at the
            // top visible row.
            num = (float)(int)(verticalScrollValue / this.m_fontHeight) * this.m_fontHeight;
            int num4 = 0;
            while (num4 < this.m_posText.Count && num <= num3)
            {
                TextRenderer.DrawText(this.m_posText[num4], num2, num, this.m_font, eFontAlign.Justify, eFontAlign.Left, this.ColumnColor);
                // The data text starts right after the offset digits. Its leading space, from the
                // reader or from the text separator, supplies the gap.
                float num5 = num2 + this.m_slotWidth * (float)this.m_digitsOffset;
                TextRenderer.DrawText(this.m_dataText[num4], num5, num, this.m_font, eFontAlign.Justify, eFontAlign.Left, this.TextColor);
                num4++;
                num += this.m_fontHeight;
            }
        }

        /// <summary>
        /// Builds strings only for the rows from the scroll position down to one row past the
        /// visible height. It stops early at the end of the buffer. The byte offset of the first
        /// row is its row index times m_bytesPerLine.
        /// </summary>
        private void BuildRenderData()
        {
            StringBuilder stringBuilder = new StringBuilder();
            this.m_dataText = new List<string>();
            this.m_posText = new List<string>();
            int num = (int)(this.m_panel.parent.VerticalScrollValue / this.m_fontHeight);
            int num2 = num + (int)(this.m_panel.ParentDimensions.y / this.m_fontHeight);
            int num3 = num * this.m_bytesPerLine;
            for (int i = num; i <= num2; i++)
            {
                if (num3 >= this.m_buffer.Size)
                {
                    break;
                }
                // Zero-pads the offset to m_digitsOffset digits. With 4 digits, offset 56 gives
                // "0056".
                string item = String.Format("{0:d" + this.m_digitsOffset.ToString() + "}", num3);
                this.m_posText.Add(item);
                int num4 = num3;
                stringBuilder.Length = 0;
                if (!this.m_textOnly)
                {
                    for (int j = 0; j < this.m_numColumns; j++)
                    {
                        // Buffer data is fetched in 1024-byte blocks. Shifting the offset right by
                        // 10 gives the block index, and subtracting the block start gives the
                        // offset within that block. For example, offset 2050 is block 2, position
                        // 2.
                        int num5 = num3 >> 10;
                        byte[] data = this.m_buffer.GetData(num5);
                        if (data != null && num3 < this.m_buffer.Size)
                        {
                            int num6 = num3 - num5 * 1024;
                            this.m_dataBuffer.Set(data, num6);
                            string value = this.m_readBuffer(this.m_dataBuffer);
                            stringBuilder.Append(value);
                        }
                        else
                        {
                            // A column past the end is filled with spaces of the same width, so
                            // the character column of the last row stays aligned with the rows
                            // above it.
                            stringBuilder.Append(' ', this.m_charspercolumn);
                        }
                        num3 += this.m_bytesPerColumn;
                    }
                }
                if (!this.m_numbersOnly)
                {
                    // Rewinds to the row's first byte, because the number loop has already
                    // advanced the position. The character part then shows the same bytes.
                    num3 = num4;
                    stringBuilder.Append(' ');
                    for (int k = 0; k < this.m_bytesPerLine; k++)
                    {
                        int num7 = num3 >> 10;
                        byte[] data2 = this.m_buffer.GetData(num7);
                        if (data2 != null && num3 < this.m_buffer.Size)
                        {
                            int num8 = num3 - num7 * 1024;
                            char value2 = (char)data2[num8];
                            // Each byte is cast directly to a char. Control characters are shown
                            // as '.' so they cannot break the line.
                            stringBuilder.Append(char.IsControl(value2) ? '.' : value2);
                        }
                        else
                        {
                            stringBuilder.Append(' ');
                        }
                        num3++;
                    }
                }
                this.m_dataText.Add(stringBuilder.ToString());
            }
        }

        /// <summary>
        /// Works out the offset width, the width of each numeric column, the reader to use, the
        /// bytes per column and, in automatic mode, the number of columns that fit.
        /// UpdateBufferPanel then uses the result to size the panel and BuildRenderData uses it to
        /// lay out rows. It always returns true.
        /// </summary>
        private bool Reformat(yyBuffer _buff)
        {
            // Gives the number of decimal digits in Size. For example, Size 1500 gives floor(3.18)
            // + 1 = 4.
            this.m_digitsOffset = (int)Math.Log10((double)_buff.Size) + 1;
            this.m_charspercolumn = 0;
            // Field widths for signed, unsigned and hex, in that order, for 1-, 2- and 4-byte
            // values. They match the padding used by the readers.
            int[] array = new int[]
            {
                4,
                3,
                2
            };
            int[] array2 = new int[]
            {
                6,
                5,
                4
            };
            int[] array3 = new int[]
            {
                11,
                10,
                8
            };
            int[] array4 = new int[]
            {
                1,
                2,
                4,
                4,
                8
            };
            if (this.m_textOnly)
            {
                this.m_charspercolumn = 0;
                this.m_readBuffer = null;
            }
            else
            {
                switch (this.m_byteformat)
                {
                    case Debugger_BufferView.eByteFormat.byte1:
                        this.m_charspercolumn = array[(int)this.m_signformat];
                        switch (this.m_signformat)
                        {
                            case Debugger_BufferView.eSignFormat.signed:
                                this.m_readBuffer = this.read1S;
                                break;
                            case Debugger_BufferView.eSignFormat.unsigned:
                                this.m_readBuffer = this.read1U;
                                break;
                            case Debugger_BufferView.eSignFormat.hex:
                                this.m_readBuffer = this.read1Hex;
                                break;
                        }
                        break;
                    case Debugger_BufferView.eByteFormat.byte2:
                        this.m_charspercolumn = array2[(int)this.m_signformat];
                        switch (this.m_signformat)
                        {
                            case Debugger_BufferView.eSignFormat.signed:
                                this.m_readBuffer = this.read2S;
                                break;
                            case Debugger_BufferView.eSignFormat.unsigned:
                                this.m_readBuffer = this.read2U;
                                break;
                            case Debugger_BufferView.eSignFormat.hex:
                                this.m_readBuffer = this.read2Hex;
                                break;
                        }
                        break;
                    case Debugger_BufferView.eByteFormat.byte4:
                        this.m_charspercolumn = array3[(int)this.m_signformat];
                        switch (this.m_signformat)
                        {
                            case Debugger_BufferView.eSignFormat.signed:
                                this.m_readBuffer = this.read4S;
                                break;
                            case Debugger_BufferView.eSignFormat.unsigned:
                                this.m_readBuffer = this.read4U;
                                break;
                            case Debugger_BufferView.eSignFormat.hex:
                                this.m_readBuffer = this.read4Hex;
                                break;
                        }
                        break;
                    case Debugger_BufferView.eByteFormat.float32:
                        this.m_charspercolumn = 14;
                        this.m_readBuffer = this.read4Float;
                        break;
                    case Debugger_BufferView.eByteFormat.float64:
                        this.m_charspercolumn = 14;
                        this.m_readBuffer = this.read8Float;
                        break;
                }
            }
            // Adds the leading space that every reader writes. Text-only mode therefore ends with
            // a column width of 1.
            this.m_charspercolumn++;
            this.m_bytesPerColumn = (this.m_textOnly ? 1 : array4[(int)this.m_byteformat]);
            if (this.m_autoColumns)
            {
                // Worked case with a 600-pixel clip, 6-pixel cells, 4 digits and byte4 hex plus
                // text. The space left is 600 - 30 = 570, minus 7 for the text separator, which
                // gives 563. Each column needs 9 × 6 + 4 × 6 = 78 pixels, so 7 columns fit and
                // each line holds 28 bytes.
                float num = this.m_panel.parent.RelativeClipRect.w - (float)((int)(this.m_slotWidth * (float)(this.m_digitsOffset + 1)));
                float num2;
                if (!this.m_textOnly)
                {
                    num2 = (float)this.m_charspercolumn * this.m_slotWidth;
                    if (!this.m_numbersOnly)
                    {
                        num -= (float)((int)this.m_slotWidth + 1);
                        num2 += (float)this.m_bytesPerColumn * this.m_slotWidth;
                    }
                }
                else
                {
                    // In text-only mode each column is a single byte shown as one character, so
                    // the column count is simply the number of character cells that fit.
                    num2 = this.m_slotWidth;
                }
                this.m_numColumns = (int)(num / num2);
            }
            this.m_bytesPerLine = this.m_bytesPerColumn * this.m_numColumns;
            return true;
        }

        /// <summary>
        /// Disposes the shared reader and removes the handlers added in the constructor. A new
        /// delegate on the same instance and method compares equal, so -= removes the original
        /// handler, and the debugger events stop reaching this destroyed gadget.
        /// </summary>
        public override void Destroy()
        {
            if (this.m_dataBuffer != null)
            {
                this.m_dataBuffer.Dispose();
                this.m_dataBuffer = null;
            }
            DebuggerManager.OnBreak -= new EmptyCallback(this.UpdateCurrentBuffer);
            DebuggerManager.OnRealtimeTick -= new EmptyCallback(this.UpdateCurrentBuffer);
            DebuggerManager.OnTick -= new EmptyCallback(this.UpdateCurrentBuffer);
            base.Destroy();
        }

        /// <summary>
        /// Layout persistence uses the generic LayoutManager helpers for loading, adding a layout
        /// and saving.
        /// </summary>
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
    }
}
