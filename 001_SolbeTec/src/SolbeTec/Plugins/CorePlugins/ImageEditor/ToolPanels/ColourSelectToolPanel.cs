/*
 * Runs the image editor's colour panel, which has two colour buttons (index 0 for the left mouse
 * button and 1 for the right), a row of swatch cells and a colour history row. Initialise finds
 * the gadgets, wires their events and must run before any other member is used. Choosing a colour
 * from a button, swatch, history cell or colour dialog goes through SetButtonColour, while changes
 * made on a button are pushed to the editor by SelectedColourChanged. Edited swatch colours are
 * written back to the sprite resource and reloaded when the sprite reports a swatch change. Only
 * one colour dialog is tracked at a time, and its last position is kept for the next one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.ToolPanels
{
    /// <summary>
    /// The tool panel that allows editing and selecting the current draw and fill colors
    /// </summary>
    internal class ColourSelectToolPanel : IToolPanel, IColourSelectToolPanel, IContextMenuProvider
    {       
        /// <summary>
        /// Default List of colours to initialise the swatch colours to, if not already set
        /// </summary>
        [CSS("swatch_colours", "The default set of swatch colours to display using hex values", eCSSMode.Default)]
        public Colour[] DefaultSwatchColours { get; set; }

        /// <summary>
        /// Maximum number of colour to keep in the colour history section
        /// </summary>
        [CSS("colour_history_count", "number of colour history palette cells", eCSSMode.Default)]
        public int ColourHistoryCount
        {
            // Backed by a field that starts at 12, so the history row has 12 cells unless the
            // style sets another count before Initialise builds it.
            get { return m_colourHistoryCount; }
            set { m_colourHistoryCount = value; }
        }

        /// <summary>
        /// Width threshold for using reduced layout (in GUI pixels)
        /// </summary>
        [CSS("reduced_layout_width", "width threshold for using reduced layout", eCSSMode.Default)]
        public int ReducedLayoutWidth { get; set; }

        /// <summary>
        /// Initialises the widgets and callbacks for the toolpanel
        /// </summary>
        /// <param name="_hostEditor">The image editor hosting the toolpanel</param>
        /// <param name="_package">The module package of the IDE</param>
        /// <param name="_hostPanel">The Gadget contianing the toolpanel</param>
        public void Initialise(IImageEditor _hostEditor, ModulePackage _package, IGadget _hostPanel)
        {
            // The editor and module package are stored first because the rest of Initialise and
            // every later event handler depend on them.
            m_editor = _hostEditor;
            m_ide = _package;
            m_ide.WindowManager.AddLayout(_hostPanel, LayoutManager.RetrieveLayoutID("ColourSelectToolPanel"));

            GUIBase hostPanel = _hostPanel as GUIBase;
            // The second argument of each FindGadget call is passed as true, and the returned
            // gadgets are used without a null check, so the layout must contain every named
            // gadget.
            m_colourSelectButtons[0] = hostPanel.FindGadget<ColourSelectButton>("left_colour_button", true);
            m_colourSelectButtons[1] = hostPanel.FindGadget<ColourSelectButton>("right_colour_button", true);
            m_colourSelectButtons[0].DialogParentGadget = m_editor.GUIContainer;
            m_colourSelectButtons[1].DialogParentGadget = m_editor.GUIContainer;
            m_colourSelectButtons[0].SelectedColour = Colour.White;
            m_colourSelectButtons[1].SelectedColour = Colour.Black;
            m_colourSelectButtons[0].UseAlphaGradient = false;
            m_colourSelectButtons[1].UseAlphaGradient = false;

            // Starts the editor with the same colours as the two buttons, white on the left and
            // black on the right.
            m_editor.SetDrawColour(Colour.White, 0, false, true);
            m_editor.SetDrawColour(Colour.Black, 1, false, true);

            ImageEditorModule ieModule = _hostEditor as ImageEditorModule;
            if (ieModule != null)
                ieModule.OnToolColourChange += (Colour _colour, int _button, bool _bRecordHistory) => { if (m_ignoreColorChange) return; SetButtonColour(_colour, _button, _bRecordHistory); };

            // Editing a button's colour directly sends that colour to the editor through
            // SelectedColourChanged.
            m_colourSelectButtons[0].OnValueChanged += (_colour) => SelectedColourChanged(0);
            m_colourSelectButtons[1].OnValueChanged += (_colour) => SelectedColourChanged(1);

            for (int i=0; i < 2; ++i)
            {
                m_colourSelectButtons[i].OnColourDialogOpened += (ColourDialog _dialog) =>
                {
                    // Only one dialog is tracked, so any dialog that is already open is closed
                    // before the new one takes its place.
                    if (m_colourDialog != null)
                        m_colourDialog.Close(eWindowCloseReason.System);

                    m_colourDialog = _dialog;
                    SetDialogPosition();
                    m_ide.WindowManager.SetFocus(_dialog);
                    m_colourDialog.OnCloseBegin += () => 
                    {
                        // Saves where the dialog was when it closed, so SetDialogPosition can open
                        // the next dialog in the same spot.
                        m_dialogPos = new point(m_colourDialog.Left.value, m_colourDialog.Top.value);
                        m_colourDialog = null;
                    };
                };
            }        

            m_colourSwapButton = hostPanel.FindGadget<SolbeTec.GUI.Gadgets.Image>("swap_colours", true);
            // The swap runs on mouse down on the swap image, whichever mouse button is pressed.
            m_colourSwapButton.OnMouseDown += (_mx, _my, _buttons) => { SwapButtonColours(); };

            m_swatchStack = hostPanel.FindGadget<StackPanel>("swatch_stack", true);
            m_historyStack = hostPanel.FindGadget<StackPanel>("history_stack", true);

            m_eraserIcons[0] = hostPanel.FindGadget<SolbeTec.GUI.Gadgets.Image>("eraser_icon_left", true);
            m_eraserIcons[1] = hostPanel.FindGadget<SolbeTec.GUI.Gadgets.Image>("eraser_icon_right", true);

            // A single eraser image object is created here and later added to the erase swatch
            // cell that MakeSwatchCell builds.
            m_eraseSwatchCheck = new SolbeTec.GUI.Gadgets.Image();
            m_eraseSwatchCheck.StyleName = "colourpicker_eraser_image";

            var eraseSwatchSrc = ImageManager.Load(m_eraseSwatchCheck.ImagePath);
            eraseSwatchSrc.Load(eraseSwatchSrc.filename);

            // Apply CSS to initialise stuff
            StyleManager.Set(this, "colour_swatch_defaults");
            
            for(int i = 0; i < DefaultSwatchColours.Length; ++i)
            {
                Colour col = DefaultSwatchColours[i];
                // The first default swatch, at index 0, becomes the erase cell, so its default
                // colour is never offered as a draw colour.
                ColourPaletteCell cell = MakeSwatchCell(col, false, i == 0);
                m_swatchStack.AddChildGadget(cell);                
            }

            GMSprite sprite = m_editor.SpriteResource;
            // The watcher calls OnSpriteChangeEvent, which reloads the swatches whenever the
            // sprite's swatchColours property changes.
            sprite.StartWatchingForChange(OnSpriteChangeEvent);

            // This runs after the cells exist, because InitSwatchColours only recolours cells that
            // are already in the swatch stack.
            InitSwatchColours(sprite.swatchColours);

            for (int i = 0; i < ColourHistoryCount; ++i)
            {
                // History starts as placeholder cells that ignore the mouse. UpdateHistory removes
                // them from the end as real colours are added at the front.
                ColourPaletteCell cell = MakeSwatchCell(Colour.NOALPHA_Black, true);
                cell.HandleMouseEvents = false;
                cell.StyleName = "colour_palette_frame_empty";

                m_historyStack.AddChildGadget(cell);
            }

            HighlightFrame = new GUIStyle();
            HighlightFrame.StyleName = "colour_palette_highlight";

            // erase icons for colour select buttons
            for (int i = 0; i < 2; ++i)
            {
                // Each colour button gets two eraser images that start disabled.
                // SetEraseModeIndicator enables them while that button is in erase mode.
                m_eraseImage[i] = new SolbeTec.GUI.Gadgets.Image();
                m_eraseImage[i].StyleName = "colourpicker_eraser_image";
                m_colourSelectButtons[i].AddChildGadget(m_eraseImage[i]);
                m_eraseImage[i].RequestDisabled = true;

                m_colourSelectButtons[i].AddChildGadget(m_eraserIcons[i]);
                m_eraserIcons[i].RequestDisabled = true;
            }
            
            SolbeTec.GUI.Gadgets.Image mouseIcon = hostPanel.FindGadget<SolbeTec.GUI.Gadgets.Image>("mouse_image", true);
            GUIAlignmentInput defaultWidth = mouseIcon.Width;
            GUIAlignmentInput zeroWidth = new GUIAlignmentInput(0, eGUIAlignmentMode.FixedPixel);
            hostPanel.OnLayoutUpdate += delegate(bool _updated, rect _contentArea, rect _clipArea)
            {
                // The threshold is given in GUI pixels and is scaled to screen pixels before the
                // comparison. For example, 200 × 1.5 gives 300, so a content width of 280 hides
                // the mouse icon by giving it zero width, and a wider panel restores the width
                // saved at startup.
                bool reducedLayout = _contentArea.w < ReducedLayoutWidth * GUILayout.DPIPixelToScreenConversion;
                mouseIcon.Width = reducedLayout ? zeroWidth : defaultWidth;
            };
        }

        /// <summary>
        /// Does nothing until a dialog has closed at least once and a position was saved. After
        /// that, the saved position is capped so the dialog fits inside the editor. For example,
        /// with an editor 800 wide, a dialog 300 wide and a saved x of 650, left becomes 500. Only
        /// the right and bottom edges are checked.
        /// </summary>
        void SetDialogPosition()
        {
            if (m_dialogPos != null && m_colourDialog != null)
            {
                rect editorRect = m_editor.GUIContainer.RelativeContentRect;
                float left = Math.Min(m_dialogPos.x, editorRect.w - m_colourDialog.Width.value);
                float top = Math.Min(m_dialogPos.y, editorRect.h - m_colourDialog.Height.value);
                m_colourDialog.Left = new GUIAlignmentInput(left, eGUIAlignmentMode.FixedPixel );
                m_colourDialog.Top = new GUIAlignmentInput(top, eGUIAlignmentMode.FixedPixel);
            }
        }

        void OnSpriteChangeEvent(object _sender, string _propertyName)
        {
            // Reloads only for swatch changes on the sprite this editor is showing, and ignores
            // other properties and other senders.
            if (_propertyName == "swatchColours" && _sender == m_editor.SpriteResource)
            {
                InitSwatchColours(m_editor.SpriteResource.swatchColours);
            }
        }

        /// <summary>
        /// Erase cells get the shared eraser image and switch a button into erase mode. All other
        /// cells choose a colour on a click and open the colour dialog on a left double-click, by
        /// adding the Control flag.
        /// </summary>
        ColourPaletteCell MakeSwatchCell(Colour _colour, bool _bHistoryCell = false, bool _bEraseCell = false)
        {
            ColourPaletteCell cell = new ColourPaletteCell(_colour, "colourPaletteCell");
            cell.StyleName = "swatch_cell";
            if (_bEraseCell)
            {
                cell.AddChildGadget(m_eraseSwatchCheck);
                cell.OnMouseDown += (_mousex, _mousey, _buttons) => { EraseCellSelected(cell, _buttons); };
                cell.ToolTipLocalisationCaption = "ImageEditor_EraseColour_TT";
            }
            else
            {
                cell.OnMouseDown += (_mousex, _mousey, _buttons) => { SwatchColourSelected(cell, _buttons, _bHistoryCell); };
                cell.OnMouseLeftDoubleClick += (_mousex, _mousey, _buttons) => { SwatchColourSelected(cell, (eMouseButtons.Left | eMouseButtons.ControlMod), _bHistoryCell); };
            }
            return cell;
        }

        /// <summary>
        /// Title of the toolpanel in the ImageEditor module
        /// </summary>
        public string LocaliseTitle
        {
            get { return "ImageEditor_ColourPanelTitle"; }
        }

        /// <summary>
        /// Ordering priority of the panel
        /// </summary>
        public int Priority
        {
            get { return 100; }
        }

        /// <summary>
        /// Get the context menu for the colour panel 
        /// </summary>
        public ContextMenu ContextMenu
        {
            get { return CreateContextMenu(); }
        }

        #region IContextMenuProvider Members

        public string MenuToolTip
        {
            get { return "IE_ColourPanel_MenuToolTip"; }
        }

        #endregion
        /// <summary>
        /// Builds two submenus of sprite resources. Copy writes this sprite's swatches onto the
        /// sprite picked, and Import reads the picked sprite's swatches into this one.
        /// </summary>
        private ContextMenu CreateContextMenu()
        {
            ContextMenu cm = new ContextMenu();

            GMSprite sprite = m_editor.SpriteResource;
            var copyMenu = ResourceMenuHelper.BuildResourceContextMenu(
                typeof(GMSprite), 
                (IdReference _resId) => 
                { 
                    CopySwatchColours(sprite, _resId.resource as GMSprite); 
                }, 
                sprite.id);

            var importMenu = ResourceMenuHelper.BuildResourceContextMenu(
                typeof(GMSprite),
                (IdReference _resId) =>
                {
                    CopySwatchColours(_resId.resource as GMSprite, sprite);
                },
            sprite.id);

            var importEntry = cm.AddLocalisedSubMenuEntry("ImageEditor_SwatchMenu_Import", importMenu);
            var copyEntry = cm.AddLocalisedSubMenuEntry("ImageEditor_SwatchMenu_Copy", copyMenu);

            // Both submenus are built from the same type and id, so the entry count of the import
            // menu is used to disable both entries.
            if (importMenu.EntryCount == 0)
            {
                importEntry.Active = false;
                copyEntry.Active = false;
            }

            return cm;
        }

        /// <summary>
        /// Starts from the defaults and replaces them in order with the sprite's stored values, up
        /// to the shorter of the two lists. For example, with 16 defaults and 10 stored values,
        /// cells 0 to 9 take the sprite's colours and cells 10 to 15 keep their defaults. With a
        /// null list, all cells use the defaults.
        /// </summary>
        void InitSwatchColours(IReadOnlyList<uint> values)
        {
            m_swatchColours = new List<Colour>(DefaultSwatchColours);
            if (values != null)
            {
                for (int i = 0; i < Math.Min(values.Count, m_swatchColours.Count); ++i)
                {
                    m_swatchColours[i] = new Colour(values[i]);
                }
            }

            ReadOnlyCollection<GUIBase> stackedGadgets = m_swatchStack.StackedGadgets;
            // Cells that are not palette cells are skipped, and extra cells or extra colours
            // beyond the shorter count are left as they are.
            for (int i = 0; i < Math.Min(stackedGadgets.Count, m_swatchColours.Count); ++i)
            {
                ColourPaletteCell idColCell = stackedGadgets[i] as ColourPaletteCell;
                if (idColCell != null)
                    idColCell.Colour = m_swatchColours[i];
            }
        }
        
        void CopySwatchColours(GMSprite _from, GMSprite _to)
        {
            // A null source or target does nothing, which includes a picked resource that is not a
            // GMSprite.
            if (_from != null && _to != null)
            {
                _to.swatchColours = _from.swatchColours;
            }
        }

        /// <summary>
        /// Perform cleanup when the toolpanel is destroyed
        /// </summary>
        public void Destroy()
        {
            // Only the highlight style is destroyed here. The gadgets stay with the host panel.
            HighlightFrame.Destroy();
        }
        
        private bool IsColorDialogOpen()
        {
            if (m_colourDialog != null)
            {
                return true;
            }

            // Counts as open if this panel is tracking a dialog, or if either button reports that
            // its own dialog is open.
            return m_colourSelectButtons.Any((ColourSelectButton _cButton) => { return _cButton.IsDialogOpen; });
        }

        /// <summary>
        /// Changes the colour of a button
        /// </summary>
        private void SetButtonColour(Colour _colour, int _button, bool _bUpdateHistory)
        {
            // A null colour or an index other than 0 or 1 leaves the button colour unchanged, but
            // erase mode is still turned off for that index and the open dialog is still updated.
            if (null != _colour)
            {
                if (_button == 0 || 1 == _button)
                {
                    m_colourSelectButtons[_button].SelectedColour = _colour;
                }
            }
            // Picking any colour for a button turns that button's erase mode off, both on the
            // indicator and in the editor.
            SetEraseModeIndicator(_button, false);
            m_editor.EnableEraseMode(_button, false);
            if (m_colourDialog != null)
            {
                m_colourDialog.ChangeColour(_colour);
            }

            if(_bUpdateHistory)
            {
                UpdateHistory(_colour);
            }
        }

        /// <summary>
        /// Swaps the two colour buttons, setting the second button to the value of the first and vice versa
        /// </summary>
        private void SwapButtonColours()
        {
            // Swapping is ignored while the active tool is an eraser.
            if (m_editor.ActiveTool != null && m_editor.ActiveTool.Eraser) return;

            Colour x, y;
            bool eraseModeX;
            bool eraseModeY;

            x = m_colourSelectButtons[0].SelectedColour;
            y = m_colourSelectButtons[1].SelectedColour;
            // The erase flags are read before the colours are set and applied again afterwards, so
            // each button's erase mode moves with its colour whatever happens when the colour is
            // set.
            eraseModeX = m_bEraseMode[0];
            eraseModeY = m_bEraseMode[1];

            m_colourSelectButtons[0].SelectedColour = y;
            m_colourSelectButtons[1].SelectedColour = x;

            SetEraseModeIndicator(0, eraseModeY);
            SetEraseModeIndicator(1, eraseModeX);
            m_editor.EnableEraseMode(0, eraseModeY);
            m_editor.EnableEraseMode(1, eraseModeX);            
        }

        private void EraseCellSelected(ColourPaletteCell _cell, eMouseButtons _buttons)
        {
            int index = -1;
            // The left button is checked first, so it wins when both flags are set. Clicks with
            // neither button do nothing.
            if ((eMouseButtons.Left & _buttons) != 0)
            {
                index = 0;
            }
            else if ((eMouseButtons.Right & _buttons) != 0)
            {
                index = 1;
            }
            if (index >= 0)
            {
                SetEraseModeIndicator(index, true);
                m_editor.EnableEraseMode(index, true);
            }
        }

        /// <summary>
        /// Keeps the two eraser images and the stored flag for one button in step. The caller must
        /// also call EnableEraseMode on the editor, because this method only changes the panel.
        /// </summary>
        public void SetEraseModeIndicator(int _index, bool _bEnable)
        {
            m_eraseImage[_index].RequestDisabled = !_bEnable;
            m_eraserIcons[_index].RequestDisabled = !_bEnable;
            m_bEraseMode[_index] = _bEnable;
        }

        private void SwatchColourSelected(ColourPaletteCell _cell, eMouseButtons _button, bool _bHistoryCell)
        {
            Colour colSelected = _cell.Colour;
            int index = -1;
            // Gets the button index the same way as EraseCellSelected: 0 for left, 1 for right,
            // and nothing for other buttons.
            if ((eMouseButtons.Left & _button) != 0)
            {
                index = 0;
            }
            else if ((eMouseButtons.Right & _button) != 0)
            {
                index = 1;
            }
            if (index < 0)
                return;

            // The Control flag comes from a Control-click or from the double-click handler in
            // MakeSwatchCell, and opens a dialog for this cell instead of choosing its colour.
            if ((_button & eMouseButtons.ControlMod) != 0)//open colour picker 
            {
                if (null != m_colourDialog)
                {
                    // if different colour cell then close the current colour dialog
                    // otherwise just do nothing and bring the current window to the
                    // focus because it's responding to the same widget
                    if (_cell != m_highlightCell)
                    {
                        m_colourDialog.Close(eWindowCloseReason.System); 
                    }
                    else 
                    {
                        m_ide.WindowManager.SetFocus(m_colourDialog);
                        return; // bring current window to focus because it's the same request
                    }
                }

                ColourDialog colpicker;
                m_colourDialog = colpicker = new ColourDialog(m_editor.GUIContainer, colSelected, _cell);
                SetDialogPosition();

                // set this cell to highlighted so you know what you're editing
                m_highlightCell = _cell;
                _cell.Highlight = HighlightFrame;

                colpicker.OnColourChanged += (Colour colour) => 
                { 
                    // Live changes update the button and the cell but skip the history, so only
                    // the colour that is finally confirmed is recorded.
                    UpdateColour(_cell, colour, index, false); 
                };

                colpicker.Result += (ColourDialog.DialogResult _dialogResult, Colour _colpick, Colour _initialColour) =>
                {
                    switch (_dialogResult)
                    {
                        case ColourDialog.DialogResult.Okay:
                            UpdateColour(_cell, _colpick, index, true);
                            break;

                        case ColourDialog.DialogResult.Cancel:
                            // Cancel puts back the colour the dialog opened with, on both the
                            // button and the cell.
                            UpdateColour(_cell, _initialColour, index, false);
                            break;
                    }
                                   
                    _cell.Highlight = null;
                    m_highlightCell = null;

                    // The Result handler removes itself after it runs once. The close handler
                    // below does the same.
                    colpicker.Result.RemoveThis();
                };
                
                colpicker.OnCloseBegin += () => 
                {
                    // Saves the position for the next dialog and clears the tracked dialog and
                    // highlight, so the next Control-click always opens a new dialog.
                    m_dialogPos = new point(m_colourDialog.Left.value, m_colourDialog.Top.value);
                    m_colourDialog = null;
                    m_highlightCell = null;
                    _cell.Highlight = null;

                    ((Window)colpicker).OnCloseBegin.RemoveThis();
                };
            }

            else //select as button colour
            {
                // History cells pass false so that picking from history does not reorder it.
                // Swatch cells add their colour to the front of the history.
                SetButtonColour(colSelected, index, !_bHistoryCell);
                m_lastButtonIndex = index;
            }
        }

        private void UpdateColour(ColourPaletteCell cell, Colour colour, int index, bool isHistoryCell)
        {
            // The last argument is passed on as the update-history flag of SetButtonColour.
            SetButtonColour(colour, index, isHistoryCell);
            SetSwatchColour(cell, colour);
        }

        private void SetSwatchColour(ColourPaletteCell _cell, Colour _newColour)
        {
            _cell.Colour = _newColour;
            // History cells are not in the swatch stack, so IndexOf returns -1 for them. They only
            // change their own colour and are never saved to the sprite.
            int cellIdx = m_swatchStack.StackedGadgets.IndexOf(_cell);
            if (cellIdx >= 0 && cellIdx < m_swatchColours.Count)
            {
                m_swatchColours[cellIdx] = _newColour;

                GMSprite sprite = m_editor.SpriteResource;
                // The whole swatch list is written back as packed uint values, in the same order
                // as the cells, which is the order InitSwatchColours reads it in.
                sprite.swatchColours = new ResourceList<uint>(m_swatchColours.ConvertAll((Colour c) => c.Value));
            }
        }

        private void SelectedColourChanged(int _buttonIndex)
        {
            // Changing a button colour while the eraser tool is active switches to the default
            // tool.
            if (m_editor.ActiveTool != null && m_editor.ActiveTool.Eraser)
            {
                m_editor.SelectDefaultTool();
            }

            Colour newColour = m_colourSelectButtons[_buttonIndex].SelectedColour;

            // The flag is set only around SetDrawColour, so if the editor raises
            // OnToolColourChange during that call, the handler in Initialise ignores it and the
            // button and history are not updated twice.
            m_ignoreColorChange = true;
            m_editor.SetDrawColour(newColour, _buttonIndex, true);
            m_ignoreColorChange = false;

            SetEraseModeIndicator(_buttonIndex, false);
            m_editor.EnableEraseMode(_buttonIndex, false);
        }

        /// <summary>
        /// Keeps the number of history cells fixed. A colour already present is moved to the front,
        /// and a new colour drops the last cell and adds a cell at the front. For example, with 12
        /// cells, adding a new colour still leaves 12.
        /// </summary>
        private void UpdateHistory(Colour col)
        {
            ReadOnlyCollection<GUIBase> stackedGadgets = m_historyStack.StackedGadgets;
            bool foundColour = false;
            // The loop breaks as soon as the stack is changed, so it never keeps going over a
            // collection it has modified.
            foreach (ColourPaletteCell historyCell in stackedGadgets)
            {
                if(historyCell.Colour == col)
                {
                    foundColour = true;
                    // Move this cell to the front
                    historyCell.RemoveFromParent();
                    m_historyStack.AddChildGadget(historyCell,0);
                    break;
                }
            }

            if (!foundColour)
            {
                //Add Colour to history
                if (stackedGadgets.Count > 0)
                {
                    //Remove last item
                    GUIBase lastItem = stackedGadgets[stackedGadgets.Count - 1];
                    lastItem.RemoveFromParent();
                }

                //Add new item at the front
                ColourPaletteCell newCell = MakeSwatchCell(col,true);
                m_historyStack.AddChildGadget(newCell,0);
            }
        }

        /// <summary>
        /// Index 0 is the left-button colour and index 1 the right one. The other two-element
        /// arrays follow the same indexing.
        /// </summary>
        ColourSelectButton[] m_colourSelectButtons = new ColourSelectButton[2];        
        SolbeTec.GUI.Gadgets.Image[] m_eraseImage = new SolbeTec.GUI.Gadgets.Image[2];
        /// <summary>
        /// The erase state of each button, which SetEraseModeIndicator keeps in step with the
        /// eraser images.
        /// </summary>
        bool[] m_bEraseMode = new bool[2];
        SolbeTec.GUI.Gadgets.Image[] m_eraserIcons = new SolbeTec.GUI.Gadgets.Image[2];

        int m_colourHistoryCount = 12;

        bool m_ignoreColorChange;

        IImageEditor m_editor;
        ModulePackage m_ide;
        SolbeTec.GUI.Gadgets.Image m_colourSwapButton;
        int m_lastButtonIndex;

        /// <summary>
        /// The one dialog this panel is tracking, set to null when that dialog begins to close.
        /// </summary>
        ColourDialog m_colourDialog;
        point m_dialogPos;
        ColourPaletteCell m_highlightCell;

        /// <summary>
        /// The swatch colours in the same order as the cells in the swatch stack, rebuilt by
        /// InitSwatchColours and edited by SetSwatchColour.
        /// </summary>
        List<Colour> m_swatchColours = new List<Colour>();
        StackPanel m_swatchStack;
        StackPanel m_historyStack;

        GUIStyle HighlightFrame;

        SolbeTec.GUI.Gadgets.Image m_eraseSwatchCheck;
    }
}
