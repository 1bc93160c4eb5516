/*
 * Implements a popup tag editor for one or more selected assets. It shows the union of their tags
 * as removable chip gadgets in a stack, followed by a text box for typing new tags. Populate
 * always adds the edit box last, so stack indices 0 to Count-2 are chips and Count-1 is the box;
 * navigation, insertion and removal all rely on that layout. Keys from the box, the stack and each
 * chip are routed into KeyDownEvent, which adds, selects or removes tags, while AddTag and
 * RemoveTag maintain the added and removed lists. ApplyChanges writes those net edits to every
 * selected asset when the window begins closing, and the edit box uses this class as its code
 * completion provider.
 */
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using FendaRen;
using FendaRen.Config;


namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Gadgets
{

    /// <summary>
    /// Implements ICodeCompletionProvider so that its own edit box can ask it for tag suggestions;
    /// the window keeps a reference to the editor in its Tag.
    /// </summary>
    class TagEditor : ICodeCompletionProvider
    {

        /// <summary>
        /// Chip gadget for one tag, made of a label sized to the text, a close button that is
        /// enabled only while hovered and an optional coloured backdrop; clicks and keys are passed
        /// on to the owning editor.
        /// </summary>
        class TagGadget : GUIBase
        {
            /// <summary>
            /// RemoveTag reads this text to record which tag was removed.
            /// </summary>
            public string m_tag;
            Label m_label;
            TagEditor m_owner;
            Colour m_tagColour;
            bool m_bMouseOver;
            public CloseButton m_closeButton;

            /// <summary>
            /// A change in hover state also enables or disables the close button and requests a
            /// redraw; setting the current value again does nothing.
            /// </summary>
            bool MouseOverState
            {
                get { return m_bMouseOver; }
                set
                {
                    if (m_bMouseOver != value)
                    {
                        m_bMouseOver = value;
                        m_closeButton.RequestDisabled = !m_bMouseOver;
                        RequireRender = true;
                    }
                }
            }

            /// <summary>
            /// There is no separate selection flag: a chip counts as selected exactly when it is
            /// the focused gadget of the editor's window interface.
            /// </summary>
            public bool Selected
            {
                get { return m_owner.WindowInterface.ActiveGadget == this; }
            }

            const float kMargin = 20f;
            const float kLabelLeft = 4f;

            public TagGadget(string _tag, TagEditor _owner)
                : base()
            {
                m_tag = _tag;
                m_owner = _owner;
                StyleName = "tag_item_style";
                HandleMouseEvents = true;

                m_label = new Label();
                m_label.Caption = _tag;
                m_label.Left = new GUIAlignmentInput(kLabelLeft, eGUIAlignmentMode.Pixels, true);
                float w, h;
                m_label.Font.MeasureString(_tag, out w, out h);
                // The chip width is the measured caption width plus a 20 pixel margin scaled for
                // DPI, so a 60 pixel caption at scale 1 gives an 80 pixel chip.
                Width = new GUIAlignmentInput(w + kMargin * GUILayout.DPIPixelToScreenConversion, eGUIAlignmentMode.Pixels);
                AddChildGadget(m_label);

                m_closeButton = new CloseButton();
                m_closeButton.StyleName = "close_button_up";
                StyleManager.Set(m_closeButton, "tag_item_button");
                // The close button ignores mouse events itself, and the chip's own handlers test
                // the pointer position against the button's area instead.
                m_closeButton.HandleMouseEvents = false;
                AddChildGadget(m_closeButton);


                // The colour may be null, and in that case MyRenderContent draws no backdrop.
                m_tagColour = TagsManager.GetTagColour(m_tag);

                OnEnter += delegate(float _mx, float _my, Core.Utils.eMouseButtons _buttons)
                {
                    MouseOverState = true;
                };

                OnLeave += delegate(float _mx, float _my, Core.Utils.eMouseButtons _buttons)
                {
                    MouseOverState = false;
                };

                OnMouseMove += delegate(float _mx, float _my, Core.Utils.eMouseButtons _buttons)
                {
                    // The button highlight follows the pointer only while it is over the button's
                    // area.
                    bool kMouseOverClose = SolbeTec.GUI.WindowManager.MouseIsOverGadget(m_closeButton, SolbeTec.GUI.WindowManager.MouseX, SolbeTec.GUI.WindowManager.MouseY);
                    m_closeButton.DrawHighlighted = kMouseOverClose;
                };

                // A press on the close button removes this tag and moves focus towards the
                // following tag; a press anywhere else on the chip focuses it.
                OnMouseDown += delegate(float _mx, float _my, Core.Utils.eMouseButtons _buttons)
                {
                    if (SolbeTec.GUI.WindowManager.MouseIsOverGadget(m_closeButton, SolbeTec.GUI.WindowManager.MouseX, SolbeTec.GUI.WindowManager.MouseY))
                    {
                        m_owner.RemoveTag(this, true);
                    }
                    else
                    {
                        m_owner.SelectTagGadget(this);
                    }
                };

                // A redraw is needed on both gaining and losing focus, because the selection
                // outline depends on focus.
                OnFocus += delegate(bool _bFocus)
                {
                    RequireRender = true;
                    if (_bFocus)
                    {
                        m_owner.ScrollToActiveGadget();
                    }
                };

                OnRender += this.MyRenderContent;

                // Keys pressed while a chip has focus go to the editor's shared handler, and the
                // result is false like that handler's own.
                OnKeyDown += delegate(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
                {
                    m_owner.KeyDownEvent(_key, _scanCode, _modifiers, _repeat);
                    return false;
                };
            }

            /// <summary>
            /// Fills the whole area with the tag colour and shrinks the area by 3 pixels on each
            /// side before drawing the normal content, so the colour shows as a border; the white
            /// selection outline uses the unshrunk area.
            /// </summary>
            void MyRenderContent(System.TimeSpan _deltatime, rect _contentArea)
            {
                rect r = _contentArea;

                if (m_tagColour != null)
                {
                    SolbeTec.Graphics.Scene.DrawQuad(r.x, r.y, r.w, r.h, m_tagColour);
                    r = new rect(r.x + 3, r.y + 3, r.w - 6, r.h - 6, true);
                }

                RenderContent(_deltatime, r);

                if (this.Selected)
                {
                    SolbeTec.Graphics.Scene.DrawBox(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, Colour.White, thickness: 1f);
                }
            }
        }

        /// <summary>
        /// Except for the edit box, which Populate creates, these gadgets are looked up by name in
        /// the loaded layout.
        /// </summary>
        private SolbeTec.GUI.Gadgets.Window    m_window;
        private SolbeTec.GUI.Gadgets.StackPanel m_tagStack;
        private SolbeTec.GUI.Gadgets.ScrollPanel m_scrollPanel;
        private SolbeTec.GUI.Gadgets.Image      m_assetIcon;
        private SolbeTec.GUI.Gadgets.Label      m_assetLabel;
        private SolbeTec.GUI.Gadgets.TextBox    m_editBox;

        /// <summary>
        /// Sorted tag names that were shown when the window opened.
        /// </summary>
        private List<string> m_initialTags;

        private SolbeTec.GUI.IWindowInterface WindowInterface { get; set; }
        /// <summary>
        /// Assets whose tags ApplyChanges rewrites.
        /// </summary>
        private List<IdReference> SelectedAssets { get; set; }

        /// <summary>
        /// Null whenever focus is on the edit box or on anything other than a chip.
        /// </summary>
        private TagGadget SelectedTagGadget
        {
            get { return WindowInterface.ActiveGadget as TagGadget; }
        }

        private void SelectTagGadget(TagGadget g)
        {
            WindowInterface.SetFocus(g);
        }

        /// <summary>
        /// One stacked gadget is the edit box, so the tag count is one less than the stack count.
        /// </summary>
        private int TagGadgetCount
        {
            get { return m_tagStack.StackedGadgets.Count - 1; }     //skip the edit box
        }


        /// <summary>
        /// Window height with no tag rows, and the cap that lets the window grow to four and a half
        /// rows; both are set near the end of Populate.
        /// </summary>
        float m_baseWindowHeight;
        float m_maxWindowHeight;


        /// <summary>
        /// Creates the editor and places its window just below the given gadget, 4 scaled pixels in
        /// from its left edge, then pulls it back so its right and bottom edges stay on screen. For
        /// example, with a 1920 wide screen and a 300 wide window, a gadget at x 1800 gives left =
        /// min(1804, 1620) = 1620.
        /// </summary>
        public static Window ShowWindow(GUIBase _gadget, List<IdReference> _selectedAssets, IWindowInterface _wi)
        {
            TagEditor te = new TagEditor(_wi, _selectedAssets);
            Window w = te.m_window;
            float rightX = SolbeTec.GUI.WindowManager.Width - w.Width.value;
            float bottomY = SolbeTec.GUI.WindowManager.Height - w.Height.value;
            float left = System.Math.Min(_gadget.AbsoluteContentRect.x + 4f * SolbeTec.GUI.GUILayout.DPIPixelToScreenConversion, rightX);
            float top =  System.Math.Min(_gadget.AbsoluteContentRect.bottom + 1.0f, bottomY);
            te.m_window.Left = new GUIAlignmentInput(left, eGUIAlignmentMode.Pixels, false);
            te.m_window.Top = new GUIAlignmentInput(top, eGUIAlignmentMode.Pixels, false);

            return te.m_window;
        }

        /// <summary>
        /// Text typed beyond this many characters is cut off as it is typed.
        /// </summary>
        const int kMaxTagLength = 20;

        /// <summary>
        /// Net edits since the window opened. Each tag appears at most once in each list, and
        /// removing a tag that was added in this session cancels the addition instead of recording
        /// a removal.
        /// </summary>
        readonly List<string> m_addedTags = new List<string>();
        readonly List<string> m_removedTags = new List<string>();

        /// <summary>
        /// With an empty selection the constructor returns before Init, so the window and all
        /// gadget fields stay unset.
        /// </summary>
        public TagEditor(IWindowInterface _wi, List<IdReference> _selectedAssets)
        {
            if (!_selectedAssets.Any())
            {
                return;
            }
            SelectedAssets = _selectedAssets;

            Init(_wi);
            Populate(_selectedAssets);
        }

        /// <summary>
        /// Loads the layout, whose first gadget is expected to be the Window, adds an icon to the
        /// icon cell if present, looks up the named child gadgets and registers the window.
        /// Populate depends on the gadget fields set here.
        /// </summary>
        void Init(IWindowInterface _wi)
        {
            WindowInterface = _wi;
            List<IGadget> layout = WindowInterface.CreateLayout("TagEditorWindowEmpty");
            m_window = layout[0] as SolbeTec.GUI.Gadgets.Window;

            m_window.StyleName = "ab_drop_shadow";

            GUIBase iconCell = m_window.FindGadget("icon_cell", true);
            if (iconCell != null)
            {
                Image icon = new Image();
                icon.StyleName = "tag_editor_icon";
                iconCell.AddChildGadget(icon);   
            }

            m_scrollPanel = m_window.FindGadget<ScrollPanel>("tag_panel", true);
            m_tagStack = m_window.FindGadget<StackPanel>("tag_stack", true);
            m_assetIcon = m_window.FindGadget<Image>("asset_icon", true);
            m_assetLabel = m_window.FindGadget<Label>("asset_label", true);

            m_window.Tag = this;
            WindowInterface.AddWindow(m_window);
        }


        void Populate(List<IdReference> _resources)
        {
            IDEAssetData assetData;
            // With several assets the header icon comes from their shared type when all are the
            // same type, and from the generic object entry otherwise; the label then shows a
            // localised multiple-selection caption instead of a name.
            if (_resources.Count > 1)
            {
                List<System.Type> typeList = _resources.Select(_resId => _resId.resource.GetType()).Distinct().ToList();
                if (typeList.Count == 1)
                {
                    assetData = IDEAssetData.GetData(typeList[0].Name);
                }
                else
                {
                    assetData = IDEAssetData.GetData<GMObject>();
                }
                m_assetLabel.LocalisationCaption = "AssetBrowser_MultipleResourceSelection";
            }
            else
            {
                IdReference id = _resources[0];
                assetData = IDEAssetData.GetData(id.resource.GetType().Name);
                m_assetLabel.Caption = id.name;
            }

            // A font icon takes precedence over the image path.
            if (assetData.fontIcon != null)
            {
                m_assetIcon.FontIcon = new IconTTF(assetData.fontIcon);
            }
            else
            {
                m_assetIcon.ImagePath = assetData.iconPath;
            }

            //gather the aggregate of tags
            Dictionary<string, int> aggregateMap = new Dictionary<string, int>();

            // Counts how many selected assets carry each tag. Assets with null tags contribute
            // nothing.
            foreach (IdReference id in _resources)
            {
                List<string> tags = id.tags;
                if (tags != null)
                {
                    foreach (string t in tags)
                    {
                        int count = 0;
                        aggregateMap.TryGetValue(t, out count);
                        count++;
                        aggregateMap[t] = count;
                    }
                }
            }

            //sort, and add gadgets to the tag stack
            List<KeyValuePair<string, int>> tagList = aggregateMap.OrderBy(kvp => kvp.Key).ToList();
            m_initialTags = new List<string>();
            foreach (KeyValuePair<string, int> kvp in tagList)
            {
                string tag = kvp.Key;
                // A tag carried by fewer than all of the selected assets gets the partial style;
                // with three assets and a tag on two of them, 2 != 3 marks it partial.
                bool partial = kvp.Value != _resources.Count();

                TagGadget item = new TagGadget(tag, this);
                if (partial)
                {
                    item.StyleName = "tag_item_partial"; 
                }
                m_tagStack.AddChildGadget(item);
                m_initialTags.Add(tag);
            }

            // The edit box is added after every chip, so it stays the last stacked gadget, and
            // AddTag inserts new chips just before it.
            m_editBox = new TextBox();
            m_editBox.StyleName = "tag_edit_box";
            m_editBox.BlockEscapeCancel = true;
            m_tagStack.AddChildGadget(m_editBox);
            // Double quotes and commas are set as invalid characters for the box, and a comma key
            // press is used as the add-tag shortcut in KeyDownEvent.
            m_editBox.InvalidChars = "\",";
            m_editBox.EnableCodeCompletion(true, null, this, "tag_editor_codecomp_style");
            m_editBox.OnKeyDown += this.KeyDownEvent;

            m_editBox.OnTextChanged += (_text) =>
                {
                    // Over-long input is cut to the limit and written back with the caret moved to
                    // the end.
                    if (_text.Length > kMaxTagLength)
                    {
                        _text = _text.Substring(0, kMaxTagLength);
                        m_editBox.Text = _text;
                        m_editBox.SetTextCursorToEnd();
                    }

                    float w, h;
                    // Measuring the text plus one extra W widens the box before the next character
                    // needs the room. The box only ever grows here.
                    m_editBox.StyleConfig.Font.MeasureString(_text + "W", out w, out h);
                    if (w > m_editBox.Width.value)
                    {
                        m_editBox.Width = new GUIAlignmentInput(w, eGUIAlignmentMode.Pixels);
                        AdjustWindowSize();
                    }
                };

            // Gaining focus scrolls the tag panel so the box is visible.
            m_editBox.OnFocus += (_focus) =>
                {
                    if (_focus)
                    {
                        ScrollToActiveGadget();
                    }
                };

            // Keeps the caret inside the visible horizontal range, with a right margin of 20 and a
            // left margin of 6 scaled pixels. For a caret at offset 300 in a 200 wide panel at
            // scale 1, the scroll value is held within 120 to 294, so a value of 50 is moved to
            // 120. Nothing happens when the horizontal bar is absent or disabled.
            m_editBox.OnCursorMoved += (_doc, _args) =>
                {
                    ScrollBar hsb = m_scrollPanel.ScrollBars[(int)eGUIDirection.Horiz];
                    if (hsb == null || hsb.Disabled)
                    {
                        return;
                    }

                    float offset = _args.DisplayX + m_editBox.RelativeContentRect.x;
                    float sv = m_scrollPanel.HorizontalScrollValue;

                    float minScroll = System.Math.Max(offset - m_scrollPanel.RelativeContentRect.w + ms_scrollMarginR, 0);
                    float maxScroll = System.Math.Max(offset - ms_scrollMarginL, 0);

                    if (sv < minScroll)
                    {
                        m_scrollPanel.Scroll(eGUIDirection.Horiz, minScroll);
                    }
                    else if (sv > maxScroll)
                    {
                        m_scrollPanel.Scroll(eGUIDirection.Horiz, maxScroll);
                    }
                };

            m_tagStack.OnKeyDown += this.KeyDownEvent;

            // Clicking empty space in the panel focuses the edit box.
            m_scrollPanel.HandleMouseEvents = true;
            m_scrollPanel.OnMouseDown += delegate(float _mx, float _my, Core.Utils.eMouseButtons _buttons)
            {
                WindowInterface.SetFocus(m_editBox);
            };

            // Pending edits are written to the assets as the window begins closing, whatever the
            // close reason.
            m_window.OnCloseBegin += () =>
                {
                    ApplyChanges();
                };

            // The focus check runs after every input pass while the window exists. It is unhooked
            // when the window is destroyed, so the static event stops referring to this editor.
            WindowManager.OnPostInput += this.ProcessFocus;
            m_window.OnDestroyed += delegate(GUIBase _g)
                {
                    WindowManager.OnPostInput -= this.ProcessFocus;
                };

            //calculate sizes to see if the window can expand with the addition of more tags
            float curHeight = m_window.Height.value;

            // The layout height is taken to include one tag row, so subtracting one scaled row
            // gives the base height, and the cap is base plus 4.5 rows. A 100 pixel window at
            // scale 1 gives base 70 and cap 205.
            float kTagRowHeight = ms_tagRowHeight * SolbeTec.GUI.GUILayout.DPIPixelToScreenConversion;
            float delta = curHeight -  kTagRowHeight;

            m_maxWindowHeight = delta + kTagRowHeight * 4.5f;
            m_baseWindowHeight = delta;

            AdjustWindowSize();

            WindowInterface.SetFocus(m_editBox);
        }

        /// <summary>
        /// Closes the editor as an Escape close once no window is active, or once the active window
        /// is not this window, not a window owned by the edit box and not the edit box's context
        /// menu. Clicking elsewhere therefore dismisses the editor and commits its edits through
        /// OnCloseBegin.
        /// </summary>
        void ProcessFocus()
        {
            GUIBase activeWindow = WindowInterface.ActiveWindow;

            if (activeWindow == null || (activeWindow != m_window && activeWindow.Owner != m_editBox && activeWindow != m_editBox.ContextMenu))
            {
                m_window.Close(eWindowCloseReason.Escape);
            }
        }

        /// <summary>
        /// Defers the resize to the stack's next layout pass, when its content height is known. The
        /// handler removes itself, so each call resizes only once.
        /// </summary>
        void AdjustWindowSize()
        {
            m_tagStack.OnPostLayoutUpdate += (updated, contentArea, clipArea) =>
                {
                    m_tagStack.OnPostLayoutUpdate.RemoveThis();

                    float curHeight = m_window.AbsoluteContentRect.h;
                    // The wanted height is content plus base plus half a row, capped at the
                    // maximum; with base 70, cap 205 and content 90 it is 175. The window only
                    // grows, and if growing would push it past the screen bottom its top is moved
                    // up.
                    float tagsHeight = contentArea.h + m_baseWindowHeight + ms_tagRowHeight * 0.5f;

                    tagsHeight = System.Math.Min(tagsHeight, m_maxWindowHeight);

                    if (curHeight < tagsHeight)
                    {
                        m_window.Height = new GUIAlignmentInput(tagsHeight, eGUIAlignmentMode.Pixels);

                        //clamp the window vertically if necesasary
                        float bottomY = SolbeTec.GUI.WindowManager.Height - tagsHeight;
                        if (m_window.Top.value > bottomY)
                        {
                            m_window.Top = new GUIAlignmentInput(bottomY, eGUIAlignmentMode.Pixels);
                        }
                    }

                    // Scrolling runs after layout so that the focused gadget's position is
                    // current.
                    ScrollToActiveGadget();
                    return;
                    
                };
        }

        /// <summary>
        /// Row height in unscaled pixels. Populate scales it, while AdjustWindowSize and
        /// ScrollToActiveGadget use it unscaled for half-row padding; the horizontal caret margins
        /// are scaled once, when the class is initialised.
        /// </summary>
        static float ms_tagRowHeight = 30f;
        static float ms_scrollMarginR = 20f * SolbeTec.GUI.GUILayout.DPIPixelToScreenConversion;
        static float ms_scrollMarginL = 6f * SolbeTec.GUI.GUILayout.DPIPixelToScreenConversion;

        /// <summary>
        /// Shared key handler for the edit box, the stack and every chip, and it always returns
        /// false. In the box, Enter adds the trimmed text, or closes the window if the text is
        /// empty, but it is ignored while the completion list is active. A comma adds the trimmed
        /// text when there is any. On a chip, the arrow keys move between chips and Backspace or
        /// Delete removes it.
        /// </summary>
        bool KeyDownEvent(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
        {
            GUIBase ag = WindowInterface.ActiveGadget;
            if (ag == m_editBox)
            {
                if (_key == Key.LEFTARROW || _key == Key.BackSpace)
                {
                    // A held key does not jump, so holding Backspace to clear the text stops at
                    // the start of the box.
                    if (!_repeat && m_editBox.CaretPos.x <= 0)
                    {
                        SelectLastTag();
                    }
                }

                if (_key == Key.Enter)
                {
                    if (!m_editBox.CodeCompletionWin.Active)
                    {
                        string str = m_editBox.Text.Trim();
                        if (str.Length > 0)
                        {
                            AddTag(str);
                        }
                        else
                        {
                            m_window.Close(eWindowCloseReason.Escape);
                        }
                    }
                }

                if (_key == Key.COMMA)
                {
                    string str = m_editBox.Text.Trim();
                    if (str.Length > 0)
                    {
                        AddTag(str);
                    }
                }

                ScrollToActiveGadget();

            }
            else if (ag is TagGadget)
            {
                if (_key == Key.LEFTARROW)
                {
                    SelectNextPrevTag(false);
                }
                else if (_key == Key.RIGHTARROW)
                {
                    SelectNextPrevTag(true);
                }
                else if (_key == Key.BackSpace || _key == Key.Delete)
                {
                    // Delete moves focus towards the next tag and Backspace towards the previous
                    // one.
                    bool bSelectNext = _key == Key.Delete;
                    RemoveTag(ag as TagGadget, bSelectNext);
                }
            }

            return false;
        }

        /// <summary>
        /// Scrolls the panel vertically to bring the focused gadget into view, but only when the
        /// gadget's grandparent is the tag stack, and it uses the rectangle of the gadget's parent
        /// cell. Scrolling up aligns the cell top with the view, while scrolling down leaves half a
        /// row below the cell.
        /// </summary>
        void ScrollToActiveGadget()
        {
            GUIBase ag = WindowInterface.ActiveGadget;
            if (ag?.parent?.parent is StackPanel && ag.parent.parent == m_tagStack)
            {
                float svTop = m_scrollPanel.VerticalScrollValue;
                float svBottom = svTop + m_scrollPanel.AbsoluteClipRect.h;

                rect r = ag.parent.RelativeContentRect;

                if (r.top < svTop)
                {
                    float svNew = r.top;
                    m_scrollPanel.Scroll(eGUIDirection.Vert, svNew);
                }
                else if (r.bottom > svBottom)
                {
                    float svNew = r.bottom - m_scrollPanel.AbsoluteClipRect.h + ms_tagRowHeight * 0.5f;

                    m_scrollPanel.Scroll(eGUIDirection.Vert, svNew);
                }
            }
        }



        /// <summary>
        /// Moves focus one chip left or right. Moving right from the final chip (index last-1,
        /// because index last is the edit box) goes to the edit box, and moving left from the first
        /// chip stays there because of the clamp.
        /// </summary>
        void SelectNextPrevTag(bool _bNext)
        {
            TagGadget selTag = SelectedTagGadget;
            if (selTag == null)
            {
                return;
            }

            System.Collections.ObjectModel.ReadOnlyCollection<GUIBase> gadgets = m_tagStack.StackedGadgets;
            int currentIndex = gadgets.IndexOf(selTag);
            if (currentIndex >= 0)
            {
                int last = gadgets.Count - 1;
                if (currentIndex >= last - 1 && _bNext)
                {
                    WindowInterface.SetFocus(m_editBox);
                }
                else
                {
                    int newIndex = _bNext ? (currentIndex + 1) : (currentIndex - 1);
                    newIndex = SolbeTec.Core.Utils.MathHelper.Clamp(newIndex, 0, last - 1);
                    selTag = gadgets[newIndex] as TagGadget;
                    WindowInterface.SetFocus(selTag);
                }

                ScrollToActiveGadget();
            }
        }

        void SelectLastTag()
        {
            System.Collections.ObjectModel.ReadOnlyCollection<GUIBase> gadgets = m_tagStack.StackedGadgets;
            int last = gadgets.Count - 1;
            // last > 0 means at least one chip comes before the edit box.
            if (last > 0)
            {
                WindowInterface.SetFocus(gadgets[last - 1]);
                ScrollToActiveGadget();
            }
        }

        /// <summary>
        /// Inserts a new chip just before the edit box, clears the box and narrows it to its own
        /// height, puts focus back at the start of the box and schedules a resize. Only the
        /// added-tags list is deduplicated.
        /// </summary>
        void AddTag(string _tag)
        {
            System.Collections.ObjectModel.ReadOnlyCollection<GUIBase> gadgets = m_tagStack.StackedGadgets;

            TagGadget t = new TagGadget(_tag, this);
            m_tagStack.AddChildGadget(t, gadgets.Count - 1);
            m_editBox.Text = string.Empty;
            m_editBox.Width = new GUIAlignmentInput(m_editBox.Height.value, eGUIAlignmentMode.Pixels);
            WindowInterface.SetFocus(m_editBox);
            m_editBox.SetTextCursorToBeginning();
            AdjustWindowSize();

            if (!m_addedTags.Contains(_tag))
            {
                m_addedTags.Add(_tag);
            }
        }

        /// <summary>
        /// Removes a chip and, if it had focus, moves focus to a neighbour found from its old index
        /// in the stack after removal. The chip that followed now holds the old index, so Delete
        /// keeps that index and Backspace uses the one before. Deleting chip 0 of three with
        /// Backspace clamps -1 to 0 and focuses the former chip 1. Focus goes to the edit box when
        /// no chips remain, or when Delete removed the chip just before the box.
        /// </summary>
        void RemoveTag(TagGadget _tagGadget, bool _bSelectNext = false)
        {
            if (_tagGadget == null)
            {
                return;
            }

            System.Collections.ObjectModel.ReadOnlyCollection<GUIBase> gadgets = m_tagStack.StackedGadgets;
            // The index and focus state are read before Destroy because destroying the chip
            // changes the stack.
            int tagIndex = gadgets.IndexOf(_tagGadget);
            bool bActiveGadget = WindowInterface.ActiveGadget == _tagGadget;
            string tag = _tagGadget.m_tag;

            _tagGadget.Destroy();
            if (tagIndex >= 0 && bActiveGadget)
            {
                gadgets = m_tagStack.StackedGadgets;
                int last = gadgets.Count - 1;
                if (last <= 0 || (_bSelectNext && tagIndex >= last))
                {
                    WindowInterface.SetFocus(m_editBox);
                }
                else
                {
                    int newIndex = _bSelectNext ? tagIndex : (tagIndex - 1);
                    newIndex = SolbeTec.Core.Utils.MathHelper.Clamp(newIndex, 0, last - 1);
                    TagGadget newTag = gadgets[newIndex] as TagGadget;
                    if (newTag != null)
                    {
                        WindowInterface.SetFocus(newTag);
                    }
                }
            }

            ScrollToActiveGadget();

            // A tag added in this session is simply dropped from the added list; otherwise it is
            // recorded once as removed.
            if (!m_addedTags.Remove(tag) && !m_removedTags.Contains(tag))
            {
                m_removedTags.Add(tag);
            }
        }

        /// <summary>
        /// Does nothing when there are no edits. Otherwise each selected asset gets a copy of its
        /// tags with the removals applied and then the additions, and the copy is assigned only if
        /// something changed. Because removals run first, a tag that is in both lists ends up
        /// present.
        /// </summary>
        void ApplyChanges()
        {
            if (!m_addedTags.Any() && !m_removedTags.Any())
            {
                return;
            }

            foreach (IdReference id in SelectedAssets)
            {
                List<string> tags = id.tags != null ? new List<string>(id.tags) : new List<string>();
                bool modified = false;
                foreach (string remTag in m_removedTags)
                {
                    if (tags.Remove(remTag))
                    {
                        modified = true;
                    }
                }
                foreach (string addTag in m_addedTags)
                {
                    if (!tags.Contains(addTag))
                    {
                        tags.Add(addTag);
                        modified = true;
                    }
                }

                if (modified)
                {
                    id.resource.tags = tags;
                }
            }

            // Clearing both lists makes a second call a no-op.
            m_addedTags.Clear();
            m_removedTags.Clear();
        }


        //code completion support
        #region CodeCompletion Interface

        public int MinCandidateLength
        {
            // One typed character is enough to request suggestions.
            get
            {
                return 1;
            }
        }
        public int PresentationDelay
        {
            get
            {
                return 50;
            }
        }
        /// <summary>
        /// Always invokes the callback, with an empty list when the candidate is empty or nothing
        /// matches. Tags that start with the candidate, ignoring case, come first, and each group
        /// is then sorted alphabetically; for "ca", "cave" comes before "arcade".
        /// </summary>
        public void RequestCodeCompletion(string candidate, FendaRen.CompletionResultsCB _callback)
        {
            List<CodeCompItem> results = new List<CodeCompItem>();

            if (candidate != null && candidate.Length > 0)
            {
                List<string> suggList = GetSuggestions(candidate);
                if (suggList.Any())
                {
                    //prioritise matches from the beginning
                    List<string> bash = suggList.OrderByDescending(_str => _str.StartsWith(candidate, System.StringComparison.OrdinalIgnoreCase)).ThenBy(_str => _str).ToList();

                    foreach (string sugg in bash)
                    {
                        CodeCompItem item = new CodeCompItem(default(eSymbolType), sugg, null, null);
                        results.Add(item);
                    }
                }
            }

            _callback(results);
            return;
        }
        /// <summary>
        /// Ignores the document positions and context and uses the whole trimmed text of the edit
        /// box as the candidate.
        /// </summary>
        public string GetCandidateWord(FendaRen.DocumentView _view, ref int _startPos, ref int _endPos, ref string context)
        {
            string _strVal = m_editBox.Text.Trim();
            return _strVal;
        }

        /// <summary>
        /// Picking a suggestion adds it through the same path as Enter.
        /// </summary>
        public void InsertCodeCompletion(CodeCompItem _item)
        {
            AddTag(_item.Name);
        }

        /// <summary>
        /// Case-insensitive substring match over every known tag, keeping the order of the source
        /// list.
        /// </summary>
        List<string> GetSuggestions(string candidate)
        {
            List<string> allTags = TagsManager.AllTags;
            List<string> results = new List<string>();

            foreach (string tag in allTags)
            {
                if (tag.IndexOf(candidate, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    results.Add(tag);
                }
            }

            return results;
        }
        #endregion

    }

}
