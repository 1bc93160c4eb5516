/*
 * Runs the image editor's colour panel: left and right colour buttons, a grid of swatch cells and
 * a strip of recent colours, all kept in step with the editor's draw colours and erase mode.
 * Initialise must run first. It finds the gadgets by name, builds the cells and subscribes to the
 * buttons, the editor, the sprite's swatch list and preference changes; Destroy removes the sprite
 * and preference subscriptions. Swatch clicks go through SwatchColourSelected to SetButtonColour,
 * and button edits go through SelectedColourChanged to the editor. Swatch edits are saved to the
 * sprite's swatchColours and read back by InitSwatchColours.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Platform.Services;
using SolbeTec.Resources;

#endregion // Using Statements

namespace SolbeTec.Plugins.ImageEditor.ToolPanels
{
    public class ColourSelectToolPanel : IToolPanel, IColourSelectToolPanel, Gadgets.IContextMenuProvider
    {
        /// <summary>
        /// Per-button arrays indexed by Axis.LEFT or Axis.RIGHT. m_bEraseMode records what
        /// SetEraseModeIndicator last set, and SwapButtonColours reads it so erase mode moves along
        /// with the colours.
        /// </summary>
        private ColourSelectButton[]        m_colourSelectButtons = new ColourSelectButton[2];
        private GUI.Gadgets.Image[]         m_eraseImage = new GUI.Gadgets.Image[2];
        private bool[]                      m_bEraseMode = new bool[2];
        private GUI.Gadgets.Image[]         m_eraserIcons = new GUI.Gadgets.Image[2];
        /// <summary>
        /// Raised only while SelectedColourChanged pushes a colour into the editor, so the
        /// OnToolColourChange handler does not feed that same colour back through SetButtonColour.
        /// </summary>
        private bool                        m_ignoreColorChange;

        private IImageEditor                m_editor;
        private ModulePackage               m_ide;

        private GUI.Gadgets.Image           m_colourSwapButton;
        
        private int                         m_lastButtonIndex = 0;
        /// <summary>
        /// The single dialog this panel tracks, opened from a colour button or a swatch, and null
        /// when none is open. m_dialogPos holds the pixel position the dialog had when it last
        /// closed, and stays null until one has closed.
        /// </summary>
        private ColourDialog                m_colourDialog = null;
        private point                       m_dialogPos = null;
        private int                         m_colourHistoryCount = 12;
        /// <summary>
        /// The swatch cell whose dialog is open. It lets a second click on the same cell be told
        /// apart from a click on another cell.
        /// </summary>
        private ColourPaletteCell           m_highlightCell = null;

        /// <summary>
        /// Colour values kept position by position with the cells in m_swatchStack;
        /// InitSwatchColours rebuilds it and SetSwatchColour updates single entries.
        /// </summary>
        private List<Colour>                m_swatchColours = new List<Colour>();
        private StackPanel                  m_swatchStack = null;

        private StackPanel                  m_historyStack = null;
        private GUIStyle                    HighlightFrame;
        /// <summary>
        /// One image gadget, added to whichever cell MakeSwatchCell builds as the erase cell.
        /// </summary>
        private GUI.Gadgets.Image           m_eraseSwatchCheck = null;

        #region Settings
        /// <summary>
        /// Settings registered by SetupPreferences. NumSwatches is read back through
        /// PreferencesManager by its key string, so Initialise, UpdatePanel and InitSwatchColours
        /// must all use the same key.
        /// </summary>
        public class ColourSelectToolSettings
        {
            public WeakEventStruct<SettingsChanged> OnChange = new WeakEventStruct<SettingsChanged>();
            public delegate void SettingsChanged();

            [Prefs("cloud.Image Editor.Tools.Colour Select.numswatches", "Number of swatches", "colourselecttool_numberofswatches", ePrefType.text_int, 78, 256)]
            public int NumSwatches { get; set; }

            public ColourSelectToolSettings()
            {
                NumSwatches = 78;
            }
        }
        #endregion Settings

        /// <summary>
        /// Read through its Length and by index when swatch cells are built. It must therefore be
        /// set, from the style applied by StyleManager.Set in Initialise, before the swatch loop
        /// runs.
        /// </summary>
        [CSS("swatch_colours", "The default set of swatch colours to display using hex values")]
        public Colour[] DefaultSwatchColours { get; set; }

        /// <summary>
        /// Number of history cells created in Initialise. History keeps that count afterwards,
        /// because UpdateHistory removes a cell for every cell it adds.
        /// </summary>
        [CSS("colour_history_count", "number of colour history palette cells")]
        public int ColourHistoryCount
        {
            get { return m_colourHistoryCount; }
            set { m_colourHistoryCount = value; }
        }

        [CSS("reduced_layout_width", "width threshold for using reduced layout")]
        public int ReducedLayoutWidth { get; set; }


        /// <summary>
        /// Registers the settings class so PreferencesManager knows about its Prefs attribute.
        /// </summary>
        public static void SetupPreferences()
        {
            PreferencesManager.Register(typeof(ColourSelectToolSettings));
        }

        /// <summary>
        /// Order matters here: the layout is added before any FindGadget call, the button array is
        /// filled before the button subscriptions, and the style is applied just before the swatch
        /// loop reads DefaultSwatchColours.
        /// </summary>
        public void Initialise(IImageEditor _hostEditor, ModulePackage _package, IGadget _hostPanel)
        {
            m_editor = _hostEditor;
            m_ide = _package;

            m_ide.WindowManager.AddLayout(_hostPanel, LayoutManager.RetrieveLayoutID("ColourSelectToolPanel"));

            // Every gadget lookup below goes through the host panel cast to GUIBase.
            var ifaceOwner = _hostPanel as GUIBase;

            m_colourSelectButtons[Axis.LEFT] = ifaceOwner.FindGadget<ColourSelectButton>("left_colour_button");
            m_colourSelectButtons[Axis.RIGHT] = ifaceOwner.FindGadget<ColourSelectButton>("right_colour_button");

            m_colourSelectButtons[Axis.LEFT].DialogParentGadget = m_editor.GUIContainer;
            m_colourSelectButtons[Axis.RIGHT].DialogParentGadget = m_editor.GUIContainer;

            m_colourSelectButtons[Axis.LEFT].SelectedColour = Colour.White;
            m_colourSelectButtons[Axis.RIGHT].SelectedColour = Colour.Black;

            m_colourSelectButtons[Axis.LEFT].UseAlphaGradient = false;
            m_colourSelectButtons[Axis.RIGHT].UseAlphaGradient = false;

            // Passes _bThrowEvent false so the editor's starting colours match the buttons.
            // SelectedColourChanged, by contrast, passes true.
            m_editor.SetDrawColour(Colour.White, Axis.LEFT, _bThrowEvent:false);    // Default to left being white
            m_editor.SetDrawColour(Colour.Black, Axis.RIGHT, _bThrowEvent:false);   // Default to right being black

            // Monitor tool's setting of the colour:
            ImageEditorModule ime = _hostEditor as ImageEditorModule;
            if (ime != null)
            {
                // When the editor reports a colour change for a button, it is copied onto that
                // button. Changes that began in SelectedColourChanged are skipped.
                ime.OnToolColourChange.DoEveryTime((_colour, _button, _bRecordHistory)=>
                {
                    if (!m_ignoreColorChange) SetButtonColour(_colour, _button, _bRecordHistory);
                });
            }

            // When the user edits a button's colour, it is pushed to the editor with that button's
            // index.
            m_colourSelectButtons[Axis.LEFT].OnValueChanged.DoEveryTime((_colour)=>{ SelectedColourChanged(Axis.LEFT); });
            m_colourSelectButtons[Axis.RIGHT].OnValueChanged.DoEveryTime((_colour)=>{  SelectedColourChanged(Axis.RIGHT); });
            
            for (int _i = 0; _i < 2; ++_i)
            {
                // When a button opens its own dialog, any tracked dialog is cancelled and
                // replaced. The new dialog is placed at the remembered position and given focus.
                m_colourSelectButtons[_i].OnColourDialogOpened.DoEveryTime((ColourDialog _dialog) =>
                {
                    //Ensure any other dialog is closed
                    if (m_colourDialog != null)
                    {
                        m_colourDialog.Close(eWindowCloseReason.Cancel);
                    }

                    m_colourDialog = _dialog;
                    SetDialogPosition();

                    //Gain focus
                    m_ide.WindowManager.SetFocus(_dialog, true);

                    //Hook up close handling to remember the dialog position if the user moved it.
                    m_colourDialog.OnCloseBegin.DoEveryTime(() =>
                    {
                        // The position is read before m_colourDialog is cleared, so the next
                        // dialog reopens where this one was.
                        m_dialogPos = new point(m_colourDialog.Left.ToPixels(m_colourDialog), m_colourDialog.Top.ToPixels(m_colourDialog));
                        m_colourDialog = null;
                    });
                });
            }

            // Swap colours button
            m_colourSwapButton = ifaceOwner.FindGadget<GUI.Gadgets.Image>("swap_colours");
            m_colourSwapButton.OnMouseDown.DoEveryTime(
                (_mx, _my, _buttons) =>
                {
                    SwapButtonColours();
                });

            //Get the Widgets that will house the swatch and history cells
            m_swatchStack = ifaceOwner.FindGadget<StackPanel>("swatch_stack");
            m_historyStack = ifaceOwner.FindGadget<StackPanel>("history_stack");

            //Set the eraser icons, will be displayed when erasing is enabled
            m_eraserIcons[Axis.LEFT] = ifaceOwner.FindGadget<GUI.Gadgets.Image>("eraser_icon_left");
            m_eraserIcons[Axis.RIGHT] = ifaceOwner.FindGadget<GUI.Gadgets.Image>("eraser_icon_right");
            //...and create the special swatch used to indicate erase mode is selected
            m_eraseSwatchCheck = new GUI.Gadgets.Image { StyleName = "colourpicker_eraser_image" };
            ImageRef erasesIcon = ImageManager.Load(m_eraseSwatchCheck.ImagePath);
            erasesIcon.Load(erasesIcon.filename);

            //Initialise swatch cells
            StyleManager.Set(this, "colour_swatch_defaults");
            {
                // The swatch count preference decides how many cells exist. Cells beyond
                // DefaultSwatchColours start black, and cell 0 is built as the erase cell whatever
                // its colour.
                int numswatch = PreferencesManager.Get<int>("cloud.Image Editor.Tools.Colour Select.numswatches", false);
                for (int i = 0; i < numswatch; i++)
                {
                    var col = i < DefaultSwatchColours.Length ? DefaultSwatchColours[i] : Colour.Black;
                    var swatchCell = MakeSwatchCell(col, false, i == 0);
                    m_swatchStack.AddChildGadget(swatchCell);
                }
            }

            // Watching swatchColours keeps the cells in step with the sprite. InitSwatchColours
            // then lays the sprite's saved values over the defaults.
            GMSprite editorSprite = m_editor.SpriteResource;
            editorSprite.StartWatchingForChange(OnSpriteChangeEvent, "swatchColours");
            InitSwatchColours(editorSprite.swatchColours);

            //Initialise history cells
            for (int i = 0; i < ColourHistoryCount; ++i)
            {
                // Placeholder history cells ignore the mouse and use the empty frame style.
                // UpdateHistory pushes them out one at a time as real colours arrive.
                ColourPaletteCell cell = MakeSwatchCell(Colour.NOALPHA_Black, true);
                cell.HandleMouseEvents = false;
                cell.StyleName = "colour_palette_frame_empty";
                m_historyStack.AddChildGadget(cell);
            }

            HighlightFrame = new GUIStyle();
            HighlightFrame.StyleName = "colour_palette_highlight";

            //Setup the eraser marker/inticator gadgets, they will be enabled/disabled in to display the right mode
            for (int i = 0; i < 2; ++i)
            {
                // Each button gets an erase overlay and its eraser icon as child gadgets. Both
                // stay disabled until SetEraseModeIndicator turns them on.
                m_eraseImage[i] = new GUI.Gadgets.Image { StyleName = "colourpicker_eraser_image" };
                m_colourSelectButtons[i].AddChildGadget(m_eraseImage[i]);
                m_eraseImage[i].RequestDisabled = true;

                // eraser icon placement
                m_colourSelectButtons[i].AddChildGadget(m_eraserIcons[i]);
                m_eraserIcons[i].RequestDisabled = true;
            }

            // Set up the reduced layout for small panels...
            var mouseIcon = ifaceOwner.FindGadget<GUI.Gadgets.Image>("mouse_image");
            // The icon's full width is captured once so it can be restored when the panel widens
            // again.
            var defaultWidth = mouseIcon.Width;
            var zeroWidth = GUIMeasurement.NativePixels(0);

            ifaceOwner.OnLayoutUpdate.DoEveryTime((_updated, _contentArea, _clipArea) =>
            {
                // The threshold is scaled by DPI. For example, a ReducedLayoutWidth of 200 at a
                // conversion of 1.5 gives 300, so a content width of 280 collapses the mouse icon
                // to zero width.
                bool bReduced = _contentArea.w < ReducedLayoutWidth * mouseIcon.DPIPixelToScreenConversion;
                mouseIcon.Width = bReduced ? zeroWidth : defaultWidth;
            });
            
            // Lets preference edits rebuild the swatch grid through UpdatePanel.
            PreferencesManager.OnChange.DoEveryTime(new PreferencesManager.PreferenceChangeEvent(UpdatePanel));
        }

        /// <summary>
        /// Rebuilds the swatch cells when any changed key lies under the colour select tool. For
        /// example, raising NumSwatches from 78 to 100 yields 100 new cells, the first again being
        /// the erase cell, with the sprite's saved colours reapplied on top.
        /// </summary>
        public void UpdatePanel(List<string> _changes)
        {
            if (_changes.Any(_pref =>
            {
                return _pref.Contains("Image Editor.Tools.Colour Select");
            }))
            {
                // Skips the rebuild when this runs before Initialise has found the swatch stack.
                if (m_swatchStack != null)
                {
                    //Clears all previous swatches
                    m_swatchStack.ChildGadgets?.Clear();

                    //Add swatches based on the new value of NumSwatches
                    int newNumSwatches = PreferencesManager.Get<int>("cloud.Image Editor.Tools.Colour Select.numswatches", false);
                    for (int i = 0; i < newNumSwatches; i++)
                    {
                        var col = i < DefaultSwatchColours.Length ? DefaultSwatchColours[i] : Colour.Black;
                        var swatchCell = MakeSwatchCell(col, false, i == 0);
                        m_swatchStack.AddChildGadget(swatchCell);
                    }
                    InitSwatchColours(m_editor.SpriteResource.swatchColours);
                }
            }
        }

        /// <summary>
        /// Clamps the remembered position so the dialog's right and bottom edges stay inside the
        /// editor container. For example, a saved x of 900 in a container 800 wide with a 300 pixel
        /// dialog gives 500. On first open m_dialogPos is null and nothing moves.
        /// </summary>
        private void SetDialogPosition()
        {
            //Set the panel's position to the saved position so the editor's dialog is located in the same place as last time.
            if (m_dialogPos != null && m_colourDialog != null)
            {
                rect canvas = m_editor.GUIContainer.RelativeContentRect;
                int pX = (int)Math.Min(m_dialogPos.x, canvas.w - m_colourDialog.Width.ToPixels(m_colourDialog));
                int pY = (int)Math.Min(m_dialogPos.y, canvas.h - m_colourDialog.Height.ToPixels(m_colourDialog));
                m_colourDialog.Left = new GUIMeasurement(pX, eGUIMeasurementMode.Pixel);
                m_colourDialog.Top = new GUIMeasurement(pY, eGUIMeasurementMode.Pixel);
            }
        }

        /// <summary>
        /// Acts only on swatchColours changes from the sprite the editor currently holds; changes
        /// to other properties or other sprites are ignored.
        /// </summary>
        private void OnSpriteChangeEvent(object _sender, string _propertyName)
        {
            if (_propertyName == "swatchColours" && _sender == m_editor.SpriteResource)
            {
                InitSwatchColours(m_editor.SpriteResource.swatchColours);
            }
        }

        /// <summary>
        /// Builds a palette cell and wires its clicks. The erase cell turns on erase mode for the
        /// clicked button, and any other cell selects its colour, with a left double click passed
        /// on as Left plus DblClick. _bHistoryCell is captured so history clicks do not record
        /// history again.
        /// </summary>
        private ColourPaletteCell MakeSwatchCell(Colour _colour, bool _bHistoryCell = false, bool _bEraseCell = false)
        {
            ColourPaletteCell cell = new ColourPaletteCell(_colour, "colourPaletteCell");
            cell.StyleName = "swatch_cell";

            if (_bEraseCell)
            {
                cell.AddChildGadget(m_eraseSwatchCheck);
                cell.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
                {
                    EraseCellSelected(cell, _buttons);
                });
                cell.ToolTipLocalisationCaption = "ImageEditor_EraseColour_TT";
            }
            else
            {
                cell.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
                {
                    SwatchColourSelected(cell, _buttons, _bHistoryCell);
                });

                cell.OnMouseLeftDoubleClick.DoEveryTime((_mousex, _mousey, _buttons) =>
                {           
                    SwatchColourSelected(cell, (eMouseButtons.Left | eMouseButtons.DblClick), _bHistoryCell);
                });
            }

            return cell;
        }

        public string LocaliseTitle
        {
            get { return "ImageEditor_ColourPanelTitle"; }
        }

        public int Priority
        {
            get { return 100; }
        }

        /// <summary>
        /// Built fresh on each read, so it uses the editor's current sprite at that moment.
        /// </summary>
        public ContextMenu ContextMenu
        {
            get { return CreateContextMenu(); }
        }

        public string MenuToolTip
        {
            get { return "IE_ColourPanel_MenuToolTip"; }
        }

        /// <summary>
        /// The Import entry lists sprites and copies the chosen sprite's swatches into this one;
        /// the Copy entry copies this sprite's swatches out to the chosen one. Both lists are built
        /// from the same type and sprite, so an empty list disables both entries.
        /// </summary>
        private ContextMenu CreateContextMenu()
        {
            var menu = new ContextMenu();
            
            var sprite = m_editor.SpriteResource;
            var fromMenu = ResourceMenuHelper.BuildResourceContextMenu(typeof(GMSprite), _resId =>
            {
                CopySwatchColours(sprite, _resId as GMSprite);
            }, sprite);

            var toMenu = ResourceMenuHelper.BuildResourceContextMenu(typeof(GMSprite), _resId =>
            {
                CopySwatchColours(_resId as GMSprite, sprite);
            }, sprite);

            var from = menu.AddLocalisedSubMenuEntry("ImageEditor_SwatchMenu_Import", toMenu);
            var to = menu.AddLocalisedSubMenuEntry("ImageEditor_SwatchMenu_Copy", fromMenu);

            if (toMenu.EntryCount == 0)
            {
                // No other sprites available
                from.Active = false;
                to.Active = false;
            }

            return menu;
        }

        //-----------------------------------------------------------------------
        private void InitSwatchColours(IReadOnlyList<uint> values)
        {
            int numswatches = PreferencesManager.Get<int>("cloud.Image Editor.Tools.Colour Select.numswatches", false);
            m_swatchColours = new List<Colour>(DefaultSwatchColours);

            // Potentally exipand the palette
            if (numswatches > DefaultSwatchColours.Length)
            {
                var bulk = new List<Colour>(Enumerable.Repeat(Colour.Black, numswatches - DefaultSwatchColours.Length));
                m_swatchColours.AddRange(bulk);
            }

            if (values != null)
            {
                for (int _i = 0; _i < Math.Min(values.Count, m_swatchColours.Count); ++_i)
                {
                    m_swatchColours[_i] = new Colour(values[_i]);
                }
            }

            var cells = m_swatchStack.StackedGadgets;
            for (int _i = 0; _i < Math.Min(cells.Count, m_swatchColours.Count); ++_i)
            {
                var cell = cells[_i] as ColourPaletteCell;
                if (cell != null)
                {
                    cell.Colour = m_swatchColours[_i];
                }
            }
        }

        /// <summary>
        /// Both ends must be non-null. A menu resource that is not a GMSprite becomes null through
        /// the as cast, so nothing is copied.
        /// </summary>
        private void CopySwatchColours(GMSprite _from, GMSprite _to)
        {
            if (_from != null && _to != null)
            {
                _to.swatchColours = _from.swatchColours;
            }
        }
        //-----------------------------------------------------------------------
        public void Destroy()
        {
            m_editor?.SpriteResource?.StopWatchingForChange(OnSpriteChangeEvent, nameof(GMSprite.swatchColours));
            HighlightFrame.Destroy();
            PreferencesManager.OnChange.Remove(new PreferencesManager.PreferenceChangeEvent(UpdatePanel));
        }

        //-----------------------------------------------------------------------
        private bool IsColorDialogOpen()
        {
            if (m_colourDialog != null)
            {
                return true;
            }

            return m_colourSelectButtons.Any(_cButton=>_cButton.IsDialogOpen);
        }

        /// <summary>
        /// Main path for applying a colour to a button. A null colour leaves the button unchanged,
        /// but erase mode is still cleared for that index. Any open dialog is retargeted, and
        /// history is updated only when asked.
        /// </summary>
        private void SetButtonColour(Colour _colour, int _button, bool _bUpdateHistory)
        {
            if (_colour != null)
            {
                if (_button == Axis.LEFT || _button == Axis.RIGHT)
                {
                    m_colourSelectButtons[_button].SelectedColour = _colour;
                }
            }

            SetEraseModeIndicator(_button, false);
            m_editor.EnableEraseMode(_button, false);

            if (m_colourDialog != null)
            {
                m_colourDialog.ChangeColour(_colour);
            }

            if (_bUpdateHistory)
            {
                UpdateHistory(_colour);
            }
        }

        /// <summary>
        /// Swaps the colours and erase states of the two buttons together, so each colour keeps its
        /// erase pairing. Nothing happens while the active tool is an eraser. The erase flags are
        /// read before SetEraseModeIndicator overwrites them.
        /// </summary>
        private void SwapButtonColours()
        {
            if (m_editor.ActiveTool != null && m_editor.ActiveTool.Eraser)
            {
                return;
            }
            Colour tempLeft = m_colourSelectButtons[Axis.LEFT].SelectedColour;
            Colour tempRight = m_colourSelectButtons[Axis.RIGHT].SelectedColour;
            bool tempLeftErase = m_bEraseMode[Axis.LEFT];
            bool tempRightErase = m_bEraseMode[Axis.RIGHT];

            m_colourSelectButtons[Axis.LEFT].SelectedColour = tempRight;
            m_colourSelectButtons[Axis.RIGHT].SelectedColour = tempLeft;

            SetEraseModeIndicator(Axis.LEFT, tempRightErase);
            SetEraseModeIndicator(Axis.RIGHT, tempLeftErase);
            m_editor.EnableEraseMode(Axis.LEFT, tempRightErase);
            m_editor.EnableEraseMode(Axis.RIGHT, tempLeftErase);
        }

        /// <summary>
        /// Left wins when both mouse flags are set; with neither flag set, nothing changes.
        /// </summary>
        private void EraseCellSelected(ColourPaletteCell _cell, eMouseButtons _buttons)
        {
            int button = -1;
            if ((_buttons & eMouseButtons.Left) != 0)
            {
                button = Axis.LEFT;
            }
            else if ((_buttons & eMouseButtons.Right) != 0)
            {
                button = Axis.RIGHT;
            }
            if (button >= 0)
            {
                SetEraseModeIndicator(button, true);
                m_editor.EnableEraseMode(button, true);
            }
        }

        /// <summary>
        /// Keeps the overlay, the icon and the stored flag in step.
        /// </summary>
        public void SetEraseModeIndicator(int _index, bool _bEnable)
        {
            m_eraseImage[_index].RequestDisabled = !_bEnable;
            m_eraserIcons[_index].RequestDisabled = !_bEnable;
            m_bEraseMode[_index] = _bEnable;
        }

        /// <summary>
        /// Maps the click to a button, left first. If the "Open Colour Panel On Select" hotkey is
        /// held, the cell is edited in a dialog; otherwise its colour is applied directly, with
        /// history recorded only for non-history cells.
        /// </summary>
        private void SwatchColourSelected(ColourPaletteCell _cell, eMouseButtons _button, bool _bHistoryCell)
        {
            Colour col = _cell.Colour;

            int index = -1;
            if ((_button & eMouseButtons.Left) != 0)
            {
                index = Axis.LEFT;
            }
            else if ((_button & eMouseButtons.Right) != 0)
            {
                index = Axis.RIGHT;
            }

            if (index >= 0)
            {
                if (SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Open Colour Panel On Select"))
                {
                    //If a dialog is open, close it if it's not the same cell;
                    if (m_colourDialog != null)
                    {
                        // A click on the cell already being edited just refocuses its dialog. A
                        // click on any other cell cancels the current dialog first.
                        if (_cell != m_highlightCell)
                        {
                            m_colourDialog.Close(eWindowCloseReason.Cancel);
                        }
                        else
                        {
                            m_ide.WindowManager.SetFocus(m_colourDialog, true);
                            return; //Don't open a 2nd dialog
                        }
                    }

                    // The highlight marks the edited cell until the dialog gives its result or
                    // closes.
                    var dialog = new ColourDialog(m_editor.GUIContainer, col, _cell);
                    m_colourDialog = dialog;
                    SetDialogPosition();

                    m_highlightCell = _cell;
                    _cell.Highlight = HighlightFrame;

                    //We want real-time updates
                    dialog.OnColourChanged.DoEveryTime((Colour colour) =>
                    {
                        UpdateColour(_cell, colour, index, false);
                    });

                    //On dialog response
                    dialog.Result.DoOnce((_dialogResult, _colpick, _initialColour) =>
                    {
                        switch (_dialogResult)
                        {
                            case ColourDialog.DialogResult.OK:
                                UpdateColour(_cell, _colpick, index, true);
                                break;
                            case ColourDialog.DialogResult.Cancel:
                                UpdateColour(_cell, _initialColour, index, false);
                                break;
                        }
                        _cell.Highlight = null;
                        m_highlightCell = null;
                    });

                    // Saves the dialog's position and clears the tracking state, as the
                    // button-dialog close handler does.
                    dialog.OnCloseBegin.DoOnce(
                        () =>
                        {
                            m_dialogPos = new point(m_colourDialog.Left.ToPixels(m_colourDialog), m_colourDialog.Top.ToPixels(m_colourDialog));
                            m_colourDialog = null;
                            m_highlightCell = null;
                            _cell.Highlight = null;
                        });
                }
                else
                {
                    // Passing !_bHistoryCell keeps a click on a history cell from reordering the
                    // history.
                    SetButtonColour(col, index, !_bHistoryCell);
                    m_lastButtonIndex = index;
                }
            }
        }

        /// <summary>
        /// The fourth argument goes straight to SetButtonColour as its history flag.
        /// </summary>
        private void UpdateColour(ColourPaletteCell cell, Colour colour, int index, bool isHistoryCell)
        {
            // Always store cached results when setting the colour.
            SetButtonColour(colour, index, isHistoryCell);
            SetSwatchColour(cell, colour);
        }

        /// <summary>
        /// Recolours the cell. Only if the cell sits in the swatch stack does it store the colour
        /// at the same index and save the whole list to the sprite as packed values; for example,
        /// editing the fifth cell rewrites index 4 and saves every entry.
        /// </summary>
        private void SetSwatchColour(ColourPaletteCell _cell, Colour _newColour)
        {
            _cell.Colour = _newColour;
            int idx = m_swatchStack.StackedGadgets.IndexOf(_cell);
            if (idx >= 0 && idx < m_swatchColours.Count)
            {
                m_swatchColours[idx] = _newColour;
                
                // Update the sprite. This will also update all paired tabs...
                var sprite = m_editor.SpriteResource;
                sprite.swatchColours = new ResourceList<uint>(m_swatchColours.ConvertAll(c => c.Value));
            }
        }

        /// <summary>
        /// Runs after the user changes a button's colour. It swaps an active eraser tool for the
        /// default tool, pushes the colour to the editor with the guard flag raised, and clears
        /// erase mode for that button.
        /// </summary>
        private void SelectedColourChanged(int _buttonIndex)
        {
            //Exit Erase mode when the user clicks on a colour cell
            if(m_editor.ActiveTool != null && m_editor.ActiveTool.Eraser)
            {
                m_editor.SelectDefaultTool();
            }

                Colour col = m_colourSelectButtons[_buttonIndex].SelectedColour;

            // The flag must be cleared right after the call; if it stayed set, later tool colour
            // changes would be ignored.
            m_ignoreColorChange = true;
            m_editor.SetDrawColour(col, _buttonIndex, true);
            m_ignoreColorChange = false;

            SetEraseModeIndicator(_buttonIndex, false);
            m_editor.EnableEraseMode(_buttonIndex, false);
        }

        /// <summary>
        /// Keeps history at a fixed length with the newest colour first. A colour already present
        /// moves to the front; otherwise the last cell is dropped and a new one is inserted at the
        /// front. With 12 cells, a new colour still leaves 12, and the old twelfth is gone.
        /// </summary>
        private void UpdateHistory(Colour col)
        {
            ReadOnlyCollection<GUIBase> cells = m_historyStack.StackedGadgets;
            bool bFoundIt = false;
            foreach (ColourPaletteCell cell in cells)
            {
                if (cell.Colour == col)
                {
                    bFoundIt = true;
                    cell.RemoveFromParent();
                    m_historyStack.AddChildGadget(cell, 0);
                    break;
                }
            }

            if (!bFoundIt)
            {
                ColourPaletteCell newLast = null;
                if (cells.Count > 0) cells[cells.Count- 1].RemoveFromParent();

                newLast = MakeSwatchCell(col, true);
                m_historyStack.AddChildGadget(newLast, 0);
            }
        }

    }
}
