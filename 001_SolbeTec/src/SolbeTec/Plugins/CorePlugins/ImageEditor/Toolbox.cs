/*
 * Discovers image editor tool and tool panel types in an assembly by reflection, creates one
 * instance of each, builds category-grouped toolbox buttons and a tool-settings toolbar, and
 * tracks which tool is selected. The constructor builds the toolbar and brush-size panel, and
 * Initialise must run next to fill the tool lists and buttons the other methods depend on.
 * Selection always goes through ToolButton_Click. If the outgoing tool has uncommitted work, it
 * asks for confirmation first, then calls FinaliseDeactivateTool, which swaps tools, raises events
 * and rebuilds the toolbar through SetupToolbar. Process polls modifier keys and mouse buttons to
 * overlay a secondary tool (colour picker or brush scaler) and refresh erase-mode indicators.
 * Discovered types and erase-mode flags are static and shared by every Toolbox instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using SolbeTec.IDE;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Tools;
using SolbeTec.Plugins.CorePlugins.ImageEditor.ToolPanels;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor
{
    /// <summary>
    /// Holds one editor's tool instances, their buttons and the currently selected, suspended,
    /// erase-swapped and secondary tools.
    /// </summary>
    class Toolbox
    {
        public delegate void ToolSelectedEvent(IImageEditorTool _tool);
        /// <summary>
        /// _modifiedRegion is null when a tool reports an update from activation rather than from a
        /// finished edit.
        /// </summary>
        public delegate void ToolUpdateEvent(IImageEditorTool _tool, irect _modifiedRegion);
        /// <summary>
        /// Filled once by RegisterTools and shared by all instances, so only the assembly seen by
        /// the first Initialise call is scanned.
        /// </summary>
        private static List<Type> m_toolTypes = null;
        private static List<Type> m_toolPanelTypes = null;
        private static bool ms_bShortcutsRegistered = false;

        private List<IImageEditorTool> m_tools = new List<IImageEditorTool>();
        private List<IToolPanel> m_toolPanels = new List<IToolPanel>();

        /// <summary>
        /// Index 0 and 1 are the two mouse buttons that can be toggled into erase mode; static so
        /// the setting carries across editor instances until the last one is destroyed.
        /// </summary>
        private static bool[] m_bEraseMode = new bool[2];
        private IBrushToolPanel m_brushToolPanel = null;
        private IColourSelectToolPanel m_colourSelectToolPanel = null;
        private IImageEditorTool m_brushTool = null;
             private Button m_brushToolButton = null;
        private IImageEditorTool m_eraserTool = null;
            public IImageEditorTool EraserTool { get { return m_eraserTool; } }
                private Button m_eraserToolButton = null;
        private IImageEditorTool m_colourPickerTool = null;
        private IImageEditorTool m_brushScalerTool = null;
        /// <summary>
        /// Overlays the selected tool while modifier keys are held; the selected tool is suspended,
        /// not deactivated, while this is set.
        /// </summary>
        private IImageEditorTool m_subTool = null;
        private string m_subtoolCursor = null;
        /// <summary>
        /// -1 means no cursor is currently registered with the window manager.
        /// </summary>
        private int m_cursorID = -1;
        private string m_currentCursor = null;
        /// <summary>
        /// Set from the selected tool when it is activated and cleared when that tool is
        /// deactivated; the secondary tool's cursor is kept separately in m_subtoolCursor.
        /// </summary>
        public string ToolCursor { get; set; }
        public bool SecondaryToolMode { get { return m_subTool != null; } }
        public IImageEditorTool CurrentSecondaryTool { get { return m_subTool; } }
        private ImageEditorModule m_editor = null;
        /// <summary>
        /// Only tools with an icon get a button here; ActivateTool falls back to TriggerTool for
        /// tool types missing from this map.
        /// </summary>
        private Dictionary<Type, Button> m_toolTypeButtonMap = new Dictionary<Type, Button>();

        private ScrollPanel m_toolPanelContainer = null;
        internal ScrollPanel ToolPanelContainer { get { return m_toolPanelContainer; } }
        private StackPanel m_toolPanelStack = null;
        internal StackPanel ToolPanelStack { get { return m_toolPanelStack; } }
        internal const string kToolPanelGadgetName = "toolpanel_stack";
        private ModulePackage IDE { get { return m_editor.ModulePackage; } }
        private IImageEditorTool m_selectedTool = null;
        public IImageEditorTool ActiveTool { get { return m_selectedTool; } }
        private Button m_selectedToolButton = null;
        /// <summary>
        /// Holds the outgoing tool while the commit-confirm dialog is open, which stops the button
        /// click handler from re-running selection until the dialog resolves.
        /// </summary>
        private IImageEditorTool m_pendingCommitTool = null;
        /// <summary>
        /// Button of the tool to return to after erase mode temporarily switched to the eraser;
        /// null when no such swap is in effect.
        /// </summary>
        private Button m_leftClickTool = null;

        public WeakEvent<ToolSelectedEvent> OnToolDeselected;
        public WeakEvent<ToolSelectedEvent> OnToolSelected;
        public WeakEvent<ToolUpdateEvent> OnToolUpdated;

        private const string kToolIconPath = @"ImageEditor\ToolIcons";
        private GUIBase m_brushScalePanel = null;
        private StackPanel m_toolBarStack = null;
        private Type m_toolSettingsType = null;
        /// <summary>
        /// Distinct categories other than eCategory_None, sorted so the category stacks appear in a
        /// consistent order.
        /// </summary>
        private List<ImageToolAttribute.eCategory> m_toolCategories = null;

        public Toolbox(ImageEditorModule _module, GUIBase _toolBarContainer)
        {
            m_editor = _module;

            m_toolBarStack = new StackPanel();
            m_toolBarStack.StyleName = "image_editor_ide_toolbar";
            m_toolBarStack.MinWidth = new GUIAlignmentInput(0f, eGUIAlignmentMode.PIXELS);
            m_toolBarStack.FocusParent = m_editor.EditorWindow;
            _toolBarContainer.AddChildGadget(m_toolBarStack);
            // MinWidth only ever grows to the widest content seen, so the toolbar does not shrink
            // when a tool with fewer settings gadgets is selected. For example, 300 px content
            // followed by 200 px content keeps MinWidth at 300.
            m_toolBarStack.OnLayoutUpdate += (_updated, _contentArea, _clipArea) =>
            {
                float mtw = m_toolBarStack.AbsoluteContentRect.w;
                if (mtw > m_toolBarStack.MinWidth.value)
                {
                    m_toolBarStack.MinWidth = new GUIAlignmentInput(mtw, eGUIAlignmentMode.PIXELS);
                }
            };

            // Created once and reattached to the toolbar by SetupToolbar whenever a brush-using
            // tool is selected; its handlers read m_brushToolPanel, which is only set later in
            // Initialise.
            m_brushScalePanel = CreateBrushScalePanel();
        }

        public void Initialise(GUIBase _parent)
        {
            m_toolTypeButtonMap = new Dictionary<Type, Button>();

            // GetCallingAssembly is the assembly of the code calling Initialise; later instances
            // reuse the static type lists. The tools are then sorted by ascending Priority.
            if (m_toolTypes == null)
            {
                RegisterTools(Assembly.GetCallingAssembly());
            }
            InstantiateTools();

            // Order the tools by priority
            m_tools.Sort((_a, _b) => _a.Priority - _b.Priority);

            // The first element of the created layout is its root and is expected to be the
            // ScrollPanel that holds the stack named kToolPanelGadgetName.
            var toolPanelLayout = IDE.WindowManager.CreateLayout("ToolPanelContainer");
            GUIBase toolPanelLayoutClone = toolPanelLayout[0] as GUIBase;
            m_toolPanelContainer = toolPanelLayoutClone as ScrollPanel;
            var toolPanelContainerStack = toolPanelLayoutClone.FindGadget<StackPanel>(kToolPanelGadgetName);
            toolPanelContainerStack.LayoutID = new LayoutID(kToolPanelGadgetName);
            m_toolPanelStack = toolPanelContainerStack;
            Grid mainGrid = _parent.FindGadget<Grid>("main_grid");
            // Placed in the parent's main_grid spanning mainGrid.NumRows, so the grid must already
            // exist in _parent.
            mainGrid.AddChildGadget(toolPanelLayoutClone, 0, 1, mainGrid.NumRows, 1);
            
            // Add the toolpanel container to a title panel.
            TitlePanel toolboxPanel = new TitlePanel(IDE.WindowManager, null, "title_panel_style");
            toolboxPanel.LocaliseTitle = "ImageEditor_ToolboxPanelTitle";

            // Create just a standard stack to hold the tools
            StackPanel toolboxStack = new StackPanel("stack_panel", "toolbox_stack_container");
            toolboxPanel.ContentCell.AddChildGadget(toolboxStack);
            
            // Create some new stack panels for the various tool tabs.
            Dictionary<ImageToolAttribute.eCategory, StackPanel> categoryStacks = new Dictionary<ImageToolAttribute.eCategory, StackPanel>(m_toolCategories.Count);
            // One stack per category in m_toolCategories order, with a separator before each stack
            // except the first.
            for (int i = 0; i < m_toolCategories.Count; ++i)
            {
                if (i != 0)
                {
                    HorizontalSeparator sep = new HorizontalSeparator();
                    toolboxStack.AddChildGadget(sep);
                }

                var cat = m_toolCategories[i];
                StackPanel panel = new StackPanel("stack_panel", "toolbox_stack_panel");
                toolboxStack.AddChildGadget(panel);
                categoryStacks[cat] = panel;
            }

            // The first tool that gets a button becomes the initially selected tool.
            bool bFirstButton = true;
            foreach (var tool in m_tools)
            {
                // Icon-less tools get no button and no shortcut, but can still be run through
                // TriggerTool or ActivateTool.
                if (tool.IconFile == null)
                    continue;

                Button toolButton;
                SplitButton splitButton = null;
                // A tool with a split tooltip gets a two-half SplitButton, and the half that was
                // pressed is passed on as the tool's mode.
                if (tool.SplitToolTip != null)
                {
                    splitButton = new SplitButton();
                    toolButton = splitButton;
                }
                else
                {
                    toolButton = new Button(eButtonFlags.SHOW_PRESSED, "toolbutton");
                }
                toolButton.Tag = tool;

                toolButton.StyleName = "tool_button";
                Type toolType = tool.GetType();

                string localisedToolTip = Language.GetString(tool.LocalisedToolTip);
                var localKeyBindings = tool.DefaultKeyBindings;
                // The right-half tooltip is only set for split buttons whose tool has more than
                // one default key binding.
                if (localKeyBindings != null && localKeyBindings.Length > 0 && splitButton != null && localKeyBindings.Length > 1)
                {
                    var localSplitToolTip = Language.GetString(tool.SplitToolTip);
                    splitButton.RightSplitToolTip = localSplitToolTip;
                }
                toolButton.ToolTipCaption = localisedToolTip;

                toolButton.Icon = RalvoVel.Combine(kToolIconPath, tool.IconFile);
                categoryStacks[tool.Category].AddChildGadget(toolButton);
                // Persistent tools select on mouse-down for a quicker response; the click handler
                // below only keeps the button visually pressed.
                if (!tool.OneShotActivate())
                {
                    // bind to left mouse button pressed rather than click
                    if (splitButton != null)
                    {
                        splitButton.OnSplitPressed += (_split) => { ToolButton_Click(toolButton, (int)_split); };
                    }
                    else
                    {
                        toolButton.OnMouseDown += (_x, _y, _buttons) =>
                        {
                            if (_buttons.HasFlag(eMouseButtons.Left))
                            {
                                ToolButton_Click(toolButton);
                            }
                        };
                        // Clicking the already selected tool would otherwise toggle its button
                        // off. While a commit dialog is pending, m_selectedTool equals
                        // m_pendingCommitTool, so selection is not re-run.
                        toolButton.OnButtonClick += () =>
                        {
                            if (tool == m_selectedTool)
                            {
                                // to avoid toggling off the currently selected tool when clicking
                                // elsewhere on the tool button
                                toolButton.Pressed = true;
                            }
                            else if (m_selectedTool != m_pendingCommitTool)
                            {
                                ToolButton_Click(toolButton);
                            }
                        };
                    }
                }
                else
                {   // bind to normal button click
                    // One-shot tools act on a full click and do not change the selected tool.
                    toolButton.OnButtonClick += () => { ToolButton_Click(toolButton); };
                }

                if (bFirstButton)
                {
                    toolButton.Pressed = true;
                    ToolButton_Click(toolButton);
                    bFirstButton = false;
                }

                // The brush and eraser buttons are kept so SetCustomBrush, BrushToolButton_Click
                // and erase mode can switch tools in code.
                if (tool == m_brushTool)
                {
                    m_brushToolButton = toolButton;
                }
                else if (tool == m_eraserTool)
                {
                    m_eraserToolButton = toolButton;
                }

                m_toolTypeButtonMap.Add(toolType, toolButton);

                // Split tools register two hidden buttons as shortcut targets, "select_" and
                // "toggle_" plus the type name, which drive the split button's click and toggle.
                if (splitButton != null)
                {
                    Button selectSplitButton = new Button();
                    selectSplitButton.OnButtonClick += splitButton.ClickButton;
                    KeyboardShortcutManager.RegisterButton("Image Editor", "select_" + toolType.Name, selectSplitButton, m_editor);

                    Button toggleSplitButton = new Button();
                    toggleSplitButton.OnButtonClick += splitButton.ToggleButton;
                    KeyboardShortcutManager.RegisterButton("Image Editor", "toggle_" + toolType.Name, toggleSplitButton, m_editor);

                    splitButton.Commands = new string[] { "select_" + toolType.Name, "toggle_" + toolType.Name };
                }
                else
                {
                    // Non-split tools register the visible button itself, and any bound shortcut
                    // is shown in its tooltip.
                    KeyboardShortcutManager.RegisterButton("Image Editor", "select_" + toolType.Name, toolButton, m_editor);
                    string shortcut = KeyboardShortcutManager.GetShortcut("select_" + toolType.Name);
                    if (!string.IsNullOrEmpty(shortcut))
                    {
                        toolButton.ToolTipInfo.KeyCombo = shortcut;
                    }
                }
            }

            // Tool panels are added in ascending Priority order, each wrapped in a titled panel,
            // and the toolbox panel is appended after all of them.
            foreach (IToolPanel tp in m_toolPanels)
            {
                TitlePanel tpp = new TitlePanel(IDE.WindowManager, tp as IContextMenuProvider, "title_panel_style");
                m_toolPanelStack.AddChildGadget(tpp);
                tp.Initialise(m_editor, m_editor.ModulePackage, tpp.ContentCell);
                tpp.LocaliseTitle = tp.LocaliseTitle;
            }
            m_toolPanelStack.AddChildGadget(toolboxPanel);
            // Erase flags are static, so a new editor shows the state left by earlier instances.
            if (m_colourSelectToolPanel != null)
            {
                m_colourSelectToolPanel.SetEraseModeIndicator(0, m_bEraseMode[0]);
                m_colourSelectToolPanel.SetEraseModeIndicator(1, m_bEraseMode[1]);
            }
        }

        /// <summary>
        /// Releases the cursor, drops all event subscribers and destroys every tool and panel. The
        /// shared erase flags are reset only when _bLastEditorInstance is true.
        /// </summary>
        public void Destroy(bool _bLastEditorInstance)
        {
            if (m_cursorID != -1)
            {
                IDE.WindowManager.RemoveCursor(m_cursorID);
                m_cursorID = -1;
            }
            OnToolDeselected = null;
            OnToolSelected = null;
            OnToolUpdated = null;
            foreach (IImageEditorTool tool in m_tools)
            {
                tool.Destroy();
            }
            foreach (IToolPanel tp in m_toolPanels)
            {
                tp.Destroy();
            }
            if (_bLastEditorInstance)
            {
                m_bEraseMode[0] = m_bEraseMode[1] = false;
            }
        }

        /// <summary>
        /// Matches the tool's attribute Type string with case-sensitive Equals. Unlike the Type
        /// overload, this does not require a one-shot tool.
        /// </summary>
        internal void TriggerTool(string _type, int _mode = 0)
        {
            IImageEditorTool tool = m_tools.Find((IImageEditorTool x) => (null != x.Type) && (true == x.Type.Equals(_type)));
            if (null != tool)
            {
                TriggerTool(tool, _mode);
            }
        }

        /// <summary>
        /// Used by ActivateTool for tool types without a button, and only fires tools whose
        /// OneShotActivate is true.
        /// </summary>
        private void TriggerTool(Type _toolType, int _mode)
        {
            IImageEditorTool tool = m_tools.Find((IImageEditorTool x) => x.GetType() == _toolType);
            if (null != tool && tool.OneShotActivate())
            {
                TriggerTool(tool, _mode);
            }
        }

        /// <summary>
        /// Leaves the selection unchanged; when Activate reports true, listeners get an update with
        /// a null region.
        /// </summary>
        private void TriggerTool(IImageEditorTool _tool, int _mode = 0)
        {
            if (_tool.Activate(_mode))
            {
                if (OnToolUpdated != null)
                {
                    OnToolUpdated.Throw(new object[] { _tool, null });
                }
            }
        }

        public void AddToolPanel(GUIBase _gadget)
        {
            m_toolPanelStack.AddChildGadget(_gadget);
        }

        /// <summary>
        /// Clears the pending commit, then deactivates the old tool only if it differs from _tool,
        /// writing changes when _writeChanges is true. It then activates the new tool with the
        /// split mode, raises OnToolSelected, presses the button and rebuilds the toolbar.
        /// Reselecting the same tool skips deactivation but calls Activate again, which is how
        /// switching split halves reaches the tool. A null _tool leaves no tool selected.
        /// </summary>
        private void FinaliseDeactivateTool(IImageEditorTool _tool, Button _button, bool _writeChanges, int _split)
        {
            m_pendingCommitTool = null;

            if (_tool != m_selectedTool)
            {
                if (m_selectedTool != null)
                {
                    // Listeners hear about the old tool's modified region before the new tool is
                    // activated.
                    EditResult res = m_selectedTool.Deactivate(_writeChanges);
                    if (res != null && OnToolUpdated != null)
                    {
                        OnToolUpdated.Throw(new object[] { m_selectedTool, res.ModifiedRegion });
                    }

                    SplitButton splitButton = m_selectedToolButton as SplitButton;
                    if (splitButton != null)
                    {
                        splitButton.ClearPressed();
                    }
                    else
                    {
                        m_selectedToolButton.Pressed = false;
                    }
                    ToolCursor = null;
                }
            }

            m_selectedToolButton = _button;
            m_selectedTool = _tool;
            if (m_selectedTool != null)
            {
                ToolCursor = m_selectedTool.ToolCursor;
                if (m_selectedTool.Activate(_split))
                {
                    if (OnToolUpdated != null)
                    {
                        OnToolUpdated.Throw(new object[] { m_selectedTool, null });
                    }
                }
            }

            if (OnToolSelected != null)
            {
                OnToolSelected.Throw(new object[] { m_selectedTool });
            }

            if (_button != null)
            {
                _button.Pressed = true;

                if (_button is SplitButton)
                {
                    ToolSplitModeChanged(_split);
                }
            }

            SetupToolbar(m_selectedTool);
        }

        public void ToolButton_Click(Button _button, int _split = 0)
        {
            // A null button gives a null tool, which deselects the current tool; SuspendActiveTool
            // relies on this.
            IImageEditorTool tool = ((_button != null) ? _button.Tag as IImageEditorTool : null);
            if (tool != null && tool.OneShotActivate())
            {
                TriggerTool(tool, 0);
                _button.Pressed = true;
                // One-shot buttons show a brief press, and the handler unpresses the button on the
                // next pre-process pass and removes itself.
                WindowManager.OnPreProcess += (a) => { _button.Pressed = false; WindowManager.OnPreProcess.RemoveThis(); };
                return;
            }

            if (m_selectedTool != null)
            {
                // deactivate and submit
                if (tool != m_selectedTool && OnToolDeselected != null)
                {
                    OnToolDeselected.Throw(new object[] { m_selectedTool });
                }
                
                // Both dialog callbacks finish the switch and differ only in whether the outgoing
                // tool writes its changes.
                if (tool != m_selectedTool && m_selectedTool.CommitWaiting())
                {
                    m_pendingCommitTool = m_selectedTool;

                    m_editor.ShowConfirmDialog(
                        "ImageEditor_CommitToolChanges",
                        "cloud.Image Editor.Confirm Dialogs.confirmToolChanges",
                        () =>
                        {
                            FinaliseDeactivateTool(tool, _button, true, _split);
                        },
                        () =>
                        {
                            FinaliseDeactivateTool(tool, _button, false, _split);
                        });
                }
                else
                {
                    FinaliseDeactivateTool(tool, _button, false, _split);
                }
            }
            else
            {
                FinaliseDeactivateTool(tool, _button, false, _split);
            }
        }

        /// <summary>
        /// Rebuilding is skipped when the tool type is unchanged, so reselecting a tool or changing
        /// split mode keeps its settings gadgets. The layout is icon, then a separator and the
        /// tool's settings gadget, then a separator and the shared brush panel. The icon only
        /// appears when at least one of these follows.
        /// </summary>
        private void SetupToolbar(IImageEditorTool _tool)
        {
            Type toolType = (_tool != null) ? _tool.GetType() : null;
            if (toolType == m_toolSettingsType)
            {
                return;
            }
            m_toolSettingsType = toolType;

            m_toolBarStack?.RemoveStackedGadgets(false);
            if (_tool == null)
            {
                return;
            }

            GUIBase gadget = _tool.GetSettingsGadget(IDE);
            bool bUsesBrush = _tool.UsesBrush;

            if (bUsesBrush || gadget != null)
            {
                // add the tool image
                Image toolIcon = new Image();
                toolIcon.StyleName = "ie_toolbar_tool_icon";
                toolIcon.ImagePath = RalvoVel.Combine(kToolIconPath, _tool.IconFile);
                m_toolBarStack.AddChildGadget(toolIcon);
            }

            // add the tool specific gadget if it has one
            if (gadget != null)
            {
                var separator = new VerticalSeparator();
                separator.StyleName = "ie_toolbar_separator";
                m_toolBarStack.AddChildGadget(separator);
                m_toolBarStack.AddChildGadget(gadget);
            }

            // add the brush size / brush type gadgets if the tool involves a brush
            if (bUsesBrush)
            {
                var separator = new VerticalSeparator();
                separator.StyleName = "ie_toolbar_separator";
                m_toolBarStack.AddChildGadget(separator);
                m_toolBarStack.AddChildGadget(m_brushScalePanel);
            }
        }

        /// <summary>
        /// Suppresses the slider handler while OnBrushChanged writes the brush size back into the
        /// slider, so that write does not resize the brush again.
        /// </summary>
        private bool m_bIgnoreBrushSliderChangeEvent = false;
        private CheckBox m_brushSmoothCheck = null;
        private Slider m_brushSizeSlider = null;
        /// <summary>
        /// Button of the tool deselected by SuspendActiveTool, kept until ResumeActiveTool.
        /// </summary>
        private Button m_suspendedTool = null;

        private GUIBase CreateBrushScalePanel()
        {
            GUIBase brushScalePanel = IDE.WindowManager.CreateLayout("BrushSizeToolbar")[0] as GUIBase;
            Button brushButton = brushScalePanel.FindGadget<Button>("brush_button");
            m_brushSizeSlider = brushScalePanel.FindGadget<Slider>("size_slider");
            m_brushSmoothCheck = brushScalePanel.FindGadget<CheckBox>("smooth_check");
            // Slider values are truncated to int before being passed as the brush size along with
            // the current smoothing flag.
            m_brushSizeSlider.OnSliderValueChanged += (_newValue) =>
            {
                if (m_bIgnoreBrushSliderChangeEvent)
                {
                    return;
                }
                m_brushToolPanel.SetBrushSize((int)_newValue, m_brushSmoothCheck.Checked);
            };
            m_brushSmoothCheck.OnUpdated += (_bChecked) =>
            {
                // Only the smoothing flag changes here, and the size argument is -1 rather than
                // the slider value.
                m_brushToolPanel.SetBrushSize(-1, _bChecked);
            };
            m_editor.OnBrushChanged += (BitmapBrush _bitmapBrush, ImageRef _brushImg) =>
            {
                m_bIgnoreBrushSliderChangeEvent = true;

                // The slider shows the larger brush dimension; an 8x12 brush shows 12.
                int brushSize = Math.Max(_bitmapBrush.Width, _bitmapBrush.Height);
                m_brushSizeSlider.SliderValue = brushSize;

                eImageFlags imgFlags = eImageFlags.PRESERVE_ASPECT | eImageFlags.SHOW_BORDER | eImageFlags.PIXELATED;
                brushButton.SetIconImage(_brushImg, imgFlags);
                m_bIgnoreBrushSliderChangeEvent = false;
            };
            return brushScalePanel;
        }

        public void BrushToolButton_Click()
        {
            ToolButton_Click(m_brushToolButton);
        }

        /// <summary>
        /// _buttonIndex must be 0 or 1 to fit the two-element static array.
        /// </summary>
        public void EnableEraseMode(int _buttonIndex, bool _bEnable)
        {
            m_bEraseMode[_buttonIndex] = _bEnable;
            if (m_colourSelectToolPanel != null)
            {
                m_colourSelectToolPanel.SetEraseModeIndicator(_buttonIndex, _bEnable);
            }
        }

        /// <summary>
        /// The eraser always allows erase mode, and one-shot tools or tools with uncommitted work
        /// never do. Every other tool decides through AllowEraserSwitch.
        /// </summary>
        private bool EraseModeAllowed(IImageEditorTool _tool)
        {
            if (_tool == null)
            {
                return false;
            }
            if (_tool == m_eraserTool)
            {
                return true;
            }
            if (_tool.OneShotActivate())
            {
                return false;
            }
            if (_tool.CommitWaiting())
            {
                return false;
            }
            return _tool.AllowEraserSwitch;
        }

        /// <summary>
        /// When the eraser was chosen directly (m_leftClickTool is null), both indicators are on.
        /// When it was reached through an erase-mode swap, each indicator simply follows its flag,
        /// because EraseModeAllowed is true for the eraser.
        /// </summary>
        public void UpdateEraseModeIndicators()
        {
            if (m_colourSelectToolPanel != null && m_selectedTool != null)
            {
                for (int i = 0; i < 2; ++i)
                {
                    // indicator should be on if erasing is always active and we are using the eraser OR the mouse button is toggled on (and the current tool allows it)
                    bool bEraseMode = (m_selectedTool == m_eraserTool && m_leftClickTool == null) || (m_bEraseMode[i] && EraseModeAllowed(m_selectedTool));
                    m_colourSelectToolPanel.SetEraseModeIndicator(i, bEraseMode);
                }
            }
        }

        /// <summary>
        /// Types are matched by interface name. BaseTool is excluded, and a type implementing both
        /// interfaces is treated only as a tool.
        /// </summary>
        private void RegisterTools(Assembly _assembly)
        {
            if (m_toolTypes != null)
            {
                // Types have already been registered, don't do it again.
                return;
            }

            m_toolTypes = new List<Type>();
            m_toolPanelTypes = new List<Type>();
            // find all the types that implement IImageEditorTool.  These are the tools we will use in the image editor.
            foreach (Type t in _assembly.DefinedTypes)
            {
                if (null != t.GetInterface("IImageEditorTool"))
                {
                    if (t != typeof(BaseTool))
                    {
                        m_toolTypes.Add(t);
                    }
                }
                else if (null != t.GetInterface("IToolPanel"))
                {
                    m_toolPanelTypes.Add(t);
                }
            }
        }

        /// <summary>
        /// Each tool's Initialise runs before its attribute values are copied in, so at that point
        /// it sees default Category, Priority and Type. Tools without ImageToolAttribute keep those
        /// defaults. The first tool whose Type matches Brush, Eraser, ColourPicker or BrushScaler,
        /// ignoring case, is remembered for that role. Tool panels are sorted by ascending
        /// Priority, and the first brush panel and first colour-select panel are kept for direct
        /// calls.
        /// </summary>
        private void InstantiateTools()
        {
            m_toolCategories = new List<ImageToolAttribute.eCategory>();

            // Create instances of those classes.
            foreach (Type t in m_toolTypes)
            {
                IImageEditorTool newTool = (IImageEditorTool)(Activator.CreateInstance(t));
                if (newTool != null)
                {
                    newTool.Initialise(m_editor);

                    // Get the category from the attribute associated with the class.
                    var att = t.GetCustomAttribute<ImageToolAttribute>();
                    if (att != null)
                    {
                        newTool.Category = att.Category;
                        newTool.Priority = att.Priority;
                        newTool.Type = att.Type;
                    }

                    if (newTool.Category != ImageToolAttribute.eCategory.eCategory_None)
                    {
                        if (!m_toolCategories.Contains(newTool.Category))
                        {
                            m_toolCategories.Add(newTool.Category);
                        }
                    }
                    m_tools.Add(newTool);

                    // Store a reference to the brush tool in particular because we need to
                    // use it to de-select the current tool and then re-select the brush tool
                    // whenever a new brush is chosen.
                    if (newTool.Type != null)
                    {
                        if (m_brushTool == null && newTool.Type.Equals("Brush", StringComparison.OrdinalIgnoreCase))
                        {
                            m_brushTool = newTool;
                        }
                        else if (m_eraserTool == null && newTool.Type.Equals("Eraser", StringComparison.OrdinalIgnoreCase))
                        {
                            m_eraserTool = newTool;
                        }
                        else if (m_colourPickerTool == null && newTool.Type.Equals("ColourPicker", StringComparison.OrdinalIgnoreCase))
                        {
                            m_colourPickerTool = newTool;
                        }
                        else if (m_brushScalerTool == null && newTool.Type.Equals("BrushScaler", StringComparison.OrdinalIgnoreCase))
                        {
                            m_brushScalerTool = newTool;
                        }
                    }
                }
            }

            ms_bShortcutsRegistered = true;

            // Sort out the tool categories so as to introduce them in a consistent order.
            m_toolCategories.Sort();

            // Create tool panel instances
            foreach (Type t in m_toolPanelTypes)
            {
                var newTool = (IToolPanel)Activator.CreateInstance(t);
                if (newTool != null)
                {
                    m_toolPanels.Add(newTool);

                    // Store reference to brush panel for convenience
                    if ((newTool is IBrushToolPanel) && (m_brushToolPanel == null))
                    {
                        m_brushToolPanel = newTool as IBrushToolPanel;
                    }
                    else if ((newTool is IColourSelectToolPanel) && (m_colourSelectToolPanel == null))
                    {
                        m_colourSelectToolPanel = newTool as IColourSelectToolPanel;
                    }
                }
            }
            // Sort the tool panels by priority
            m_toolPanels.Sort((_a, _b) => _a.Priority - _b.Priority);
        }

        /// <summary>
        /// Tools with a button go through normal selection with _mode as the split index; others
        /// can only fire as one-shot tools.
        /// </summary>
        internal void ActivateTool(Type _toolType, int _mode)
        {
            if (m_toolTypeButtonMap != null)
            {
                Button button;
                if (m_toolTypeButtonMap.TryGetValue(_toolType, out button))
                {
                    ToolButton_Click(button, _mode);
                }
                else
                {
                    TriggerTool(_toolType, _mode);
                }
            }
        }

        /// <summary>
        /// Mode 0 presses the left half, 1 the right half and 2 both; any other value leaves the
        /// button unchanged.
        /// </summary>
        public void ToolSplitModeChanged(int _mode)
        {
            SplitButton splitButton = m_selectedToolButton as SplitButton;
            if (splitButton != null)
            {
                switch (_mode)
                {
                    case 0:
                        splitButton.SetPressed(0, true);
                        splitButton.SetPressed(1, false);
                        break;
                    case 1:
                        splitButton.SetPressed(0, false);
                        splitButton.SetPressed(1, true);
                        break;
                    case 2:
                        splitButton.SetPressed(0, true);
                        splitButton.SetPressed(1, true);
                        break;
                    default:
                        break;
                }
            }
        }
        
        /// <summary>
        /// When the editor setting allows, choosing a brush also selects the brush tool and forces
        /// its button to show pressed and redraw.
        /// </summary>
        public void SetCustomBrush(ImageRef _img, BitmapBrush _brush)
        {
            if (m_brushToolPanel != null)
            {
                m_brushToolPanel.SetCustomBrush(_img, _brush);
                // if we set a brush, then enable brush painting
                if (m_brushToolButton != null && m_editor.SwitchToPaintbrushOnBrushSelect)
                {
                    ToolButton_Click(m_brushToolButton);
                    m_brushToolButton.Pressed = true;
                    m_brushToolButton.RequireRender = true;
                }
            }
        }

        public bool RemoveCustomBrush(GUIBase _gadget)
        {
            if (m_brushToolPanel != null)
            {
                return m_brushToolPanel.RemoveCustomBrush(_gadget);
            }
            return false;
        }

        /// <summary>
        /// The new size is the larger brush dimension plus _increment, clamped to at least 1; a 5x3
        /// brush with -10 gives max(1, 5 - 10) = 1.
        /// </summary>
        public void AdjustBrushSize(int _increment)
        {
            if (m_brushToolPanel != null)
            {
                BitmapBrush brush = m_editor.GetBrush(-1);
                if (brush != null)
                {
                    int currSize = Math.Max(brush.Width, brush.Height);
                    int newSize = Math.Max(1, currSize + _increment);
                    m_brushToolPanel.SetBrushSize(newSize, m_brushSmoothCheck.Checked);
                }
            }
        }

        internal void SelectPixelBrush()
        {
            if (m_brushToolPanel != null)
            {
                m_brushToolPanel.SelectPixelBrush();
            }
        }

        internal void ToggleSelectionBrush()
        {
            if (m_brushToolPanel != null)
            {
                m_brushToolPanel.ToggleSelectionBrush();
            }
        }

        /// <summary>
        /// Repeated calls keep the first stored button. Deselecting goes through
        /// ToolButton_Click(null), so a tool with uncommitted work opens the confirm dialog.
        /// </summary>
        internal void SuspendActiveTool()
        {
            if (m_suspendedTool == null)
            {
                m_suspendedTool = m_selectedToolButton;
                ToolButton_Click(null);
            }
        }

        /// <summary>
        /// The stored tool is reselected only if nothing else was selected in between, and the
        /// stored button is cleared in either case.
        /// </summary>
        internal void ResumeActiveTool()
        {
            if (m_suspendedTool != null && m_selectedTool == null)
            {
                ToolButton_Click(m_suspendedTool);
            }
            m_suspendedTool = null;
        }

        internal bool UseSmoothBrush
        {
            get { return m_brushSmoothCheck.Checked; }
            set { m_brushSmoothCheck.Checked = value; }
        }

        /// <summary>
        /// Switches to the eraser only for an enabled button index when no secondary tool is active
        /// and the current tool allows it, and remembers the current tool's button for
        /// DeactivateEraseModeTool. Returns true when the switch happened.
        /// </summary>
        internal bool ActivateEraseModeTool(int _buttonIndex)
        {
            if (m_selectedTool != null && !SecondaryToolMode && m_bEraseMode[_buttonIndex] && m_selectedTool != m_eraserTool && EraseModeAllowed(m_selectedTool))
            {
                m_leftClickTool = m_selectedToolButton;
                ToolButton_Click(m_eraserToolButton);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless an erase-mode switch is in effect; otherwise it returns to the
        /// remembered tool and ends the swap.
        /// </summary>
        internal void DeactivateEraseModeTool()
        {
            if (m_leftClickTool != null)
            {
                ToolButton_Click(m_leftClickTool);
                m_leftClickTool = null;
            }
        }

        /// <summary>
        /// Creates short-lived instances of every tool type in the calling assembly only to call
        /// SetupPreferences. It does not use the static type cache and does not call Initialise on
        /// them.
        /// </summary>
        public static void InitToolPreferences()
        {
            var _assembly = Assembly.GetCallingAssembly();
            // find all the types that implement IImageEditorTool.  These are the tools we will use in the image editor.
            foreach (Type t in _assembly.DefinedTypes)
            {
                if (t.GetInterface("IImageEditorTool") != null && t != typeof(BaseTool))
                {
                    IImageEditorTool newTool = (IImageEditorTool)(Activator.CreateInstance(t));
                    if (newTool != null)
                    {
                        newTool.SetupPreferences();
                    }
                }
            }
        }

        /// <summary>
        /// True if either the secondary tool or the selected tool is read-only, and the secondary
        /// tool is checked first.
        /// </summary>
        public bool ReadOnlyToolActive
        {
            get
            {
                if ((m_subTool != null) && m_subTool.ReadOnlyTool)
                {
                    return true;
                }
                if ((m_selectedTool != null) && m_selectedTool.ReadOnlyTool)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The previous secondary tool is deactivated without writing changes. The selected tool is
        /// suspended while a secondary tool exists and resumed when it is cleared, and the
        /// secondary tool's cursor is captured on activation.
        /// </summary>
        private void SetSubTool(IImageEditorTool _subTool)
        {
            if (_subTool == m_subTool)
            {
                return;
            }

            if (m_subTool != null)
            {
                m_subTool.Deactivate(false);
            }

            m_subTool = _subTool;

            if (ActiveTool != null)
            {
                ActiveTool.Suspend(m_subTool != null);
            }

            m_subtoolCursor = null;
            if (m_subTool != null)
            {
                m_subTool.Activate(0);
                m_subtoolCursor = m_subTool.ToolCursor;
            }
        }

        /// <summary>
        /// CTRL asks for the colour picker, and SHIFT with Key.Menu asks for the brush scaler,
        /// which is only offered for tools that show a brush cursor. Secondary tools are switched
        /// on only while no mouse button is down, so a stroke in progress is not interrupted.
        /// </summary>
        public void UpdateSubTool()
        {
            bool bUseColourPicker = LaptopCompatibility.IsKeyDown(eModifierKey.CTRL);
            bool bUseBrushScaler = LaptopCompatibility.IsKeyDown(eModifierKey.SHIFT) && KeyboardManager.IsKeyDown(Key.Menu);
            bool bMouseButtonDown = (DesktopManager.MouseButtons & (eMouseButtons.Left | eMouseButtons.Right | eMouseButtons.Middle)) != 0;
            bool bSubToolAllowed = (ActiveTool != null) && ActiveTool.AllowSecondaryTool;
            
            if (m_subTool != null)
            {
                // The secondary tool stays while its own keys are held or a button is down, and is
                // dropped at once if the selected tool stops allowing secondary tools. For
                // example, releasing CTRL mid-drag keeps the picker until the button is released.
                if ((!((m_subTool == m_colourPickerTool) ? bUseColourPicker : bUseBrushScaler) && !bMouseButtonDown) || !bSubToolAllowed)
                {
                    SetSubTool(null);
                }
            }
            else
            {
                if (!bMouseButtonDown && bSubToolAllowed)
                {
                    if (bUseColourPicker)
                    {
                        SetSubTool(m_colourPickerTool);
                    }
                    else if (bUseBrushScaler && (ActiveTool != null) && ActiveTool.ShowBrushCursor)
                    {
                        SetSubTool(m_brushScalerTool);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the registered cursor when the pointer leaves the valid area, the cursor name is
        /// empty, or it differs from the shown one, then registers the new cursor if the area is
        /// valid. Moving from the brush cursor to the picker cursor therefore removes one cursor
        /// and adds the other.
        /// </summary>
        public void UpdateToolCursor(bool _bValidArea)
        {
            string cursor = (m_subTool != null) ? m_subtoolCursor : ToolCursor;

            if (m_cursorID != -1)
            {
                if (!_bValidArea || string.IsNullOrEmpty(cursor) || (m_currentCursor != cursor))
                {
                    IDE.WindowManager.RemoveCursor(m_cursorID);
                    m_cursorID = -1;
                    m_currentCursor = null;
                }
            }

            if ((m_cursorID == -1) && _bValidArea && !string.IsNullOrEmpty(cursor))
            {
                m_cursorID = IDE.WindowManager.AddCursor(cursor);
                m_currentCursor = cursor;
            }
        }

        /// <summary>
        /// Updates the secondary tool first and then the erase-mode indicators.
        /// </summary>
        internal void Process()
        {
            UpdateSubTool();
            UpdateEraseModeIndicators();
        }
    }
}
