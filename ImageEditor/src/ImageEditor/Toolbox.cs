/*
 * Builds the image editor's tool UI and routes tool selection. On the first Initialise it scans an
 * assembly for tool and tool-panel types. Each Toolbox then creates its own instances, groups the
 * tools' buttons by category, adds the tool panels and registers hotkeys. Selection always goes
 * through ToolButton_Click, which can wait on a commit dialog before FinaliseDeactivateTool swaps
 * m_selectedTool, raises the selection events and rebuilds the settings toolbar. Process switches
 * temporary sub-tools from held hotkeys and refreshes the erase-mode indicators. The scanned type
 * lists and the erase-mode flags are static, so every Toolbox shares them.
 */
using System;
using System.Collections.Generic;


using System.Reflection;
using System.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Plugins.ImageEditor.Tools;
using SolbeTec.Plugins.ImageEditor.ToolPanels;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.Gadgets;
using static SolbeTec.Plugins.ImageEditor.Tools.ImageToolAttribute;

namespace SolbeTec.Plugins.ImageEditor
{
    /// <summary>
    /// Call the constructor first, then Initialise, before anything else; Destroy releases the
    /// shortcuts, the cursor and the listeners that Initialise and UpdateToolCursor set up.
    /// </summary>
    public class Toolbox
    {
        /// <summary>
        /// Raised with the selected or deselected tool; OnToolSelected can receive null when the
        /// selection is cleared, as SuspendActiveTool does.
        /// </summary>
        public delegate void ToolSelectedEvent(IImageEditorTool _tool);
        /// <summary>
        /// The region is null when a tool reports a change on activation rather than through an
        /// EditResult from Deactivate.
        /// </summary>
        public delegate void ToolUpdateEvent(IImageEditorTool _tool, irect _modifiedRegion);

        /// <summary>
        /// Static and filled once by RegisterTools, so every later Toolbox reuses the types found
        /// in the assembly scanned first.
        /// </summary>
        private static List<Type> m_toolTypes = null;
        private static List<Type> m_toolPanelTypes = null;

        /// <summary>
        /// Per-instance tools, sorted by ascending Priority in Initialise; that order sets button
        /// order within a category and which button is selected at start.
        /// </summary>
        private List<IImageEditorTool> m_tools = new List<IImageEditorTool>();
        private List<IToolPanel> m_toolPanels = new List<IToolPanel>();
        
        /// <summary>
        /// The first panel of each interface found by InstantiateTools; stays null when no such
        /// panel type exists, and the methods below check for that.
        /// </summary>
        private IBrushToolPanel m_brushToolPanel;
        private IColourSelectToolPanel m_colourSelectToolPanel;
        
        /// <summary>
        /// Well-known tools picked out by their Type string in InstantiateTools; the first match
        /// wins and any of them may stay null.
        /// </summary>
        private IImageEditorTool m_brushTool;
        private Button m_brushToolButton;
        private IImageEditorTool m_eraserTool;
        private Button m_eraserToolButton;
        private IImageEditorTool m_colourPickerTool;
        private IImageEditorTool m_brushScalerTool;

        /// <summary>
        /// Temporary secondary tool layered over the active tool while a hotkey is held;
        /// m_subtoolCursor keeps the cursor it reported when activated.
        /// </summary>
        private IImageEditorTool m_subTool;
        private string m_subtoolCursor;

        private const string kToolIconPath = "ToolIcons";

        
        internal const string kToolPanelGadgetName = "toolpanel_stack";
        
        private string m_currentCursor;
        /// <summary>
        /// -1 means no cursor is currently installed with the window manager.
        /// </summary>
        private int m_cursorID = -1;
        
        private static bool ms_bShortcutsRegistered = false;

        private ImageEditorModule m_editor;


        /// <summary>
        /// Only tools that got a button appear here; tools without an IconFile are reachable only
        /// through TriggerTool.
        /// </summary>
        private Dictionary<Type, Button> m_toolTypeButtonMap = new Dictionary<Type, Button>();
        private Dictionary<string, Button> m_toolTypeIdButtonMap = new Dictionary<string, Button>();
        /// <summary>
        /// Type of the tool whose settings fill the toolbar, so SetupToolbar can skip a rebuild
        /// when the same tool type is selected again.
        /// </summary>
        private Type m_toolSettingsType;
        /// <summary>
        /// Distinct categories in ascending order, one button group per entry; NONE is never added.
        /// </summary>
        private List<eCategory> m_toolCategories;
        /// <summary>
        /// Every shortcut this instance registers, kept so Destroy can unregister them.
        /// </summary>
        private List<Shortcut> m_shortcuts = new List<Shortcut>();


        private GUIBase m_brushScalePanel;
        private StackPanel m_toolBarStack;

        /// <summary>
        /// Set while the OnBrushChanged handler moves the slider, so that programmatic move is not
        /// sent back to the brush panel as a new size.
        /// </summary>
        private bool m_bIgnoreBrushSliderChangeEvent = false;
        private CheckBox m_brushSmoothCheck;
        private Slider m_brushSizeSlider;
        
        
        private ScrollPanel m_toolPanelContainer;
        private StackPanel m_toolPanelStack;
        private IImageEditorTool m_selectedTool;
        private Button m_selectedToolButton;
        /// <summary>
        /// Holds the outgoing tool while the commit dialog is open; FinaliseDeactivateTool clears
        /// it, and the button click handler checks it to avoid starting a second switch.
        /// </summary>
        private IImageEditorTool m_pendingCommitTool = null;
        /// <summary>
        /// Button to return to after ActivateEraseModeTool has swapped in the eraser;
        /// DeactivateEraseModeTool restores it.
        /// </summary>
        private Button m_leftClickTool;
        /// <summary>
        /// Button saved by SuspendActiveTool; while it is non-null, further suspends are ignored.
        /// </summary>
        private Button m_suspendedTool;
        
        internal ScrollPanel ToolPanelContainer => m_toolPanelContainer;
        internal StackPanel ToolPanelStack => m_toolPanelStack;

        public IImageEditorTool EraserTool => m_eraserTool;

        private ModulePackage IDE => m_editor.ModulePackage;

        public IImageEditorTool ActiveTool => m_selectedTool;

        /// <summary>
        /// Set from the selected tool when it activates and cleared when the previous tool is
        /// deactivated; UpdateToolCursor uses it when no sub-tool is active.
        /// </summary>
        public string ToolCursor { get; set; }
        
        internal bool UseSmoothBrush
        {
            // Reads the check box built by CreateBrushScalePanel, which the constructor always
            // creates.
            get => m_brushSmoothCheck.Checked;
            set => m_brushSmoothCheck.Checked = value;
        }

        public bool ReadOnlyToolActive
        {
            get
            {
                // A read-only sub-tool makes the whole state read-only even if the selected tool
                // is not.
                if (m_subTool != null && m_subTool.ReadOnlyTool)
                {
                    return true;
                }

                return m_selectedTool != null && m_selectedTool.ReadOnlyTool;
            }
        }
        
        public bool SecondaryToolMode => m_subTool != null;

        public IImageEditorTool CurrentSecondaryTool => m_subTool;

        /// <summary>
        /// Only builds the toolbar stack and the brush scale panel; the scale panel is placed into
        /// the toolbar later by SetupToolbar.
        /// </summary>
        internal Toolbox(ImageEditorModule _module, GUIBase _toolBarContainer)
        {
            m_editor = _module;

            m_toolBarStack = new StackPanel();
            m_toolBarStack.StyleName = "image_editor_ide_toolbar";
            // Starts at zero so the layout handler below can raise it from the first measured
            // width.
            m_toolBarStack.MinWidth = GUIMeasurement.NativePixels(0);
            m_toolBarStack.FocusParent = m_editor.EditorWindow;
            
            _toolBarContainer.AddChildGadget(m_toolBarStack);
            // The minimum width only ever grows. For example, after a 300-pixel layout, a tool
            // whose settings need 200 keeps the bar at 300, so it does not shrink when tools are
            // switched.
            m_toolBarStack.OnLayoutUpdate.DoEveryTime((_, _, _) =>
            {
                float width = m_toolBarStack.AbsoluteContentRect.w;

                if (width > m_toolBarStack.MinWidth.ToPixels(m_toolBarStack))
                {
                    m_toolBarStack.MinWidth = new GUIMeasurement(width);
                }
            });
            
            m_brushScalePanel = CreateBrushScalePanel();
        }

        /// <summary>
        /// Hotkeys are ignored while a TextBox has focus, so typing into a field does not switch
        /// tools.
        /// </summary>
        bool AcceptHotkey() => !(IDE.WindowManager.ActiveGadget is TextBox);

        public void Initialise(GUIBase _parent)
        {
            // Fresh maps let a repeated Initialise avoid duplicate-key exceptions from
            // Dictionary.Add further down.
            this.m_toolTypeButtonMap = new Dictionary<Type, Button>();
            this.m_toolTypeIdButtonMap = new Dictionary<string, Button>();

            if (m_toolTypes == null)
            {
                // GetCallingAssembly is the assembly whose code called Initialise; that is the
                // assembly scanned for tool types, and only on the first call because m_toolTypes
                // is static.
                RegisterTools(Assembly.GetCallingAssembly());
            }
            
            InstantiateTools();
            
            // Ascending Priority, so lower values come first.
            m_tools.Sort((_a, _b) => _a.Priority - _b.Priority);

            // Local helper for the hotkey paths below; a null name is logged and skipped, which
            // happens, for example, for a split tool that has no AltHotkey.
            void AddShortcut(string hotkeyName, Action? onExecute)
            {
                if (hotkeyName == null)
                {
                    Log.WriteLine(eLog.Critical, "Error registering shortcut in Toolbox - hotkeyName was null");
                    return;
                }
                
                ModuleShortcut sh = new(hotkeyName, onExecute, m_editor);
                KeyboardShortcutManager.RegisterShortcut(sh);
                m_shortcuts.Add(sh);
            }
            
            // Create the tool panels

            GUIBase panelContainer = IDE.WindowManager.CreateLayout("ToolPanelContainer")[0] as GUIBase;
            // The first root of the created layout is used as the container; the as-cast leaves
            // m_toolPanelContainer null if that root is not a ScrollPanel.
            m_toolPanelContainer = panelContainer as ScrollPanel;
            
            StackPanel toolPanelStack = panelContainer.FindGadget<StackPanel>(kToolPanelGadgetName, true);
            // The stack is given a LayoutID equal to its gadget name.
            toolPanelStack.LayoutID = new LayoutID(kToolPanelGadgetName);
            m_toolPanelStack = toolPanelStack;

            Grid grid = _parent.FindGadget<Grid>("main_grid", true);
            grid.AddChildGadget(panelContainer, 0, 1, grid.NumRows, 1);
            
            // Create the toolbox itself

            TitlePanel outerPanel = new TitlePanel(IDE.WindowManager, null, "title_panel_style");
            outerPanel.LocaliseTitle = "ImageEditor_ToolboxPanelTitle";

            StackPanel mainToolboxStack = new StackPanel("stack_panel", "toolbox_stack_container");
            outerPanel.ContentCell.AddChildGadget(mainToolboxStack);
                
            // Tool buttons
            
            
            Dictionary<eCategory, StackPanel> toolGroupStackMap = new Dictionary<eCategory, StackPanel>(m_toolCategories.Count);
            
            // stack tool buttons in groups separated by horizontal separators
            for (int iCategory = 0; iCategory < m_toolCategories.Count; iCategory++)
            {
                // Separators go only between groups, so three categories produce two separators.
                if (iCategory != 0)
                {
                    // add horizontal separator
                    HorizontalSeparator sep = new HorizontalSeparator();
                    mainToolboxStack.AddChildGadget(sep);
                }

                eCategory category = m_toolCategories[iCategory];
                
                // stack panel for buttons of each category
                StackPanel toolGroupStack = new StackPanel("stack_panel", "toolbox_stack_panel");
                mainToolboxStack.AddChildGadget(toolGroupStack);

                // Category-to-stack lookup, used below to place each tool's button into its group.
                toolGroupStackMap[category] = toolGroupStack;
            }


            // then stack each tool according to its category
            int nButton = 0;
            
            foreach (IImageEditorTool tool in m_tools)
            {
                Type toolType = tool.GetType();
                string toolId = tool.Type;
                
                // Tools with no icon get no button; at most a hotkey that runs TriggerTool, which
                // activates them without changing the selected tool.
                if (tool.IconFile == null)
                {
                    // sub tools with no implicit icon need hotkeys registered here
                    if (tool.Hotkey != null)
                    {
                        // Copied into a local so the lambda captures this tool rather than the
                        // loop variable.
                        IImageEditorTool scopedTool = tool;
                        Action clickAction = () =>
                        {
                            if (AcceptHotkey())
                            {
                                TriggerTool(scopedTool);
                            }
                        };
                        ModuleShortcut shToolPaste = new(tool.Hotkey, clickAction, m_editor);
                        KeyboardShortcutManager.RegisterShortcut(shToolPaste);
                        m_shortcuts.Add(shToolPaste);
                    }
                    
                    continue;
                }
                
                Button toolButton;
                SplitButton? splitButton = null;
                
                // A non-null SplitToolTip is what makes a tool use a two-part SplitButton instead
                // of a toggle button.
                if (tool.SplitToolTip != null)
                {
                    splitButton = new SplitButton();
                    toolButton = splitButton;
                }
                else
                {
                    toolButton = new Button(eButtonFlags.ToggleButton, "toolbutton");
                }
                
                // ToolButton_Click reads the tool back from Tag, so every button must carry its
                // tool here.
                toolButton.Tag = tool;
                
                toolButton.StyleName = "tool_button";
                string toolTip = Language.GetString(tool.LocalisedToolTip);
                if (splitButton != null)
                {
                    string splitToolTip = Language.GetString(tool.SplitToolTip);
                    splitButton.RightSplitToolTip = splitToolTip;
                }
                toolButton.ToolTipCaption = toolTip;

                // The icon path comes from RalvoVel.Combine over kToolIconPath and the tool's
                // IconFile, which is non-null on this path because of the check above.
                toolButton.Icon = RalvoVel.Combine(kToolIconPath, tool.IconFile!);
                
                // Throws if the tool's category has no group stack, which is the case for NONE
                // since InstantiateTools never lists it.
                toolGroupStackMap[tool.Category].AddChildGadget(toolButton);

                // One-shot tools do not become the selected tool; clicking runs TriggerTool and
                // briefly presses the button, as ToolButton_Click does.
                if (tool.OneShotActivate())
                {
                    // The hotkey version also moves focus to the button, which the mouse click
                    // path does not do.
                    Action buttonClickAction = () =>
                    {
                        if (AcceptHotkey())
                        {
                            ToolButton_Click(toolButton);
                            IDE.WindowManager.SetFocus(toolButton, true);
                        }
                    };
                    toolButton.OnButtonClick.DoEveryTime(() => ToolButton_Click(toolButton));
                    if (tool.Hotkey != null)
                    {
                        string hotkey = tool.Hotkey;
                        ModuleShortcut sh = new ModuleShortcut(hotkey, buttonClickAction, m_editor);
                        KeyboardShortcutManager.RegisterShortcut(sh);
                        m_shortcuts.Add(sh);
                        toolButton.HotkeyName = hotkey;
                    }
                }
                else if (splitButton != null)
                {
                    // The pressed split index is passed as the mode, which FinaliseDeactivateTool
                    // forwards to Activate and ToolSplitModeChanged uses to highlight the matching
                    // part.
                    splitButton.OnSplitPressed.DoEveryTime(_split => ToolButton_Click(toolButton, (int) _split));
                    
                    string hotkey = tool.Hotkey;
                    Action sh = () =>
                    {
                        if (AcceptHotkey())
                        {
                            ToolButton_Click(toolButton);   // if the tool was active, a new or repeated hotkey selection ought to deselect it
                            IDE.WindowManager.SetFocus(toolButton, true);
                        }
                    };
                    AddShortcut(hotkey, sh);
                    splitButton.HotkeyName = hotkey;
                    
                    string altHotkey = tool.AltHotkey;
                    // The alternative hotkey toggles the split button itself rather than selecting
                    // through ToolButton_Click.
                    Action shAlt = () =>
                    {
                        if (AcceptHotkey())
                        {
                            splitButton.ToggleButton();
                        }
                    };
                    AddShortcut(altHotkey, shAlt);
                    splitButton.AltHotkeyName = altHotkey;
                }
                else
                {
                    // Regular tools are selected on left mouse down, so the switch happens on
                    // press rather than on release.
                    toolButton.OnMouseDown.DoEveryTime((_x, _y, _buttons) =>
                    {
                        if (_buttons.HasFlag(eMouseButtons.Left))
                        {
                            ToolButton_Click(toolButton);
                        }
                    });

                    // A toggle click on the already selected tool would unpress it, so it is
                    // pressed again. Otherwise the click selects the tool, unless a commit dialog
                    // is pending (m_selectedTool equals m_pendingCommitTool) or nothing is
                    // selected.
                    toolButton.OnButtonClick.DoEveryTime(() =>
                    {
                        if (tool == m_selectedTool)
                        {
                            toolButton.Pressed = true;
                        }
                        else if (m_selectedTool != m_pendingCommitTool)
                        {
                            ToolButton_Click(toolButton);
                        }
                    });

                    string hotkey = tool.Hotkey;
                    Action clickAction = () =>
                    {
                        if (AcceptHotkey())
                        {
                            ToolButton_Click(toolButton);   // if the tool was active, a new or repeated hotkey selection ought to deselect it
                            IDE.WindowManager.SetFocus(toolButton, true);
                        }
                    };
                    AddShortcut(hotkey, clickAction);
                    toolButton.HotkeyName = hotkey;
                }

                // The first tool to get a button, i.e. the lowest-priority tool with an icon,
                // starts out selected.
                if (nButton == 0)
                {
                    toolButton.Pressed = true;
                    ToolButton_Click(toolButton);
                }

                // Kept for BrushToolButton_Click, SetCustomBrush and the erase-mode switch, which
                // select these tools directly.
                if (tool == m_brushTool)
                {
                    m_brushToolButton = toolButton;
                }
                else if (tool == m_eraserTool)
                {
                    m_eraserToolButton = toolButton;
                }
                
                // Add throws if two tools share a class, which cannot happen since each type is
                // instantiated once.
                m_toolTypeButtonMap.Add(toolType, toolButton);
                if (toolButton != null && !String.IsNullOrEmpty(toolId))
                {
                    // For a repeated Type id, the later button replaces the earlier one.
                    m_toolTypeIdButtonMap[toolId] = toolButton;
                }
                
                nButton++;
            }
            
            // Tool Panels

            foreach (IToolPanel toolPanel in m_toolPanels)
            {
                // The panel is passed as the title panel's context menu provider; the as-cast
                // gives null for panels that do not implement IContextMenuProvider.
                TitlePanel subPanel = new TitlePanel(IDE.WindowManager, toolPanel as IContextMenuProvider, "title_panel_style");
                m_toolPanelStack.AddChildGadget(subPanel);
                toolPanel.Initialise(m_editor, m_editor.ModulePackage, subPanel.ContentCell);
                subPanel.LocaliseTitle = toolPanel.LocaliseTitle;
            }

            // Added after the tool panels, so the toolbox panel sits last in the stack.
            m_toolPanelStack.AddChildGadget(outerPanel);

            // restore erase mode indicators
            if (m_colourSelectToolPanel != null)
            {
                // The flags are static, so indicators set by an earlier editor instance are shown
                // again in this one.
                m_colourSelectToolPanel.SetEraseModeIndicator(0, m_bEraseMode[0]);
                m_colourSelectToolPanel.SetEraseModeIndicator(1, m_bEraseMode[1]);
            }

        }

        /// <summary>
        /// _bLastEditorInstance decides whether the static erase-mode flags are reset; otherwise
        /// they carry over to the other instances.
        /// </summary>
        public void Destroy(bool _bLastEditorInstance)
        {
            // Released first so the window manager is not left holding a cursor added by
            // UpdateToolCursor.
            if (m_cursorID != -1)
            {
                IDE.WindowManager.RemoveCursor(m_cursorID);
                m_cursorID = -1;
            }
            
            OnToolDeselected.ClearListeners();
            OnToolSelected.ClearListeners();
            OnToolUpdated.ClearListeners();

            foreach (IImageEditorTool tool in m_tools)
            {
                tool.Destroy();
            }

            foreach (IToolPanel panel in m_toolPanels)
            {
                panel.Destroy();
            }

            if (_bLastEditorInstance)
            {
                m_bEraseMode[0] = m_bEraseMode[1] = false;
            }
            
            foreach (Shortcut shortcut in m_shortcuts)
            {
                KeyboardShortcutManager.UnregisterShortcut(shortcut);
            }
            
            // Clearing the list makes a second Destroy call unregister nothing again.
            m_shortcuts.Clear();
        }

        /// <summary>
        /// Matches Type exactly and case-sensitively, unlike the case-insensitive matching in
        /// InstantiateTools. An unknown id does nothing, and any tool, one-shot or not, is
        /// activated directly.
        /// </summary>
        internal void TriggerTool(string _type, int _mode = 0)
        {
            IImageEditorTool? tool = m_tools.Find(x => x.Type is {} t && t.Equals(_type));

            if (tool != null)
            {
                TriggerTool(tool, _mode);
            }
        }
        
        /// <summary>
        /// Only one-shot tools are triggered here; ActivateTool uses it for tool types that have no
        /// button.
        /// </summary>
        private void TriggerTool(Type _toolType, int _mode)
        {
            IImageEditorTool? tool = m_tools.Find(x => x.GetType() == _toolType);

            if (tool != null && tool.OneShotActivate())
            {
                TriggerTool(tool, _mode);
            }
        }
        
        /// <summary>
        /// Activates without touching the selection; an Activate that returns true is reported as
        /// an update with a null region.
        /// </summary>
        private void TriggerTool(IImageEditorTool _tool, int _mode = 0)
        {
            if (_tool.Activate(_mode) && OnToolUpdated.HasListeners)
            {
                OnToolUpdated.Throw(_tool, null);
            }
        }

        /// <summary>
        /// Weak event containers; Destroy clears all three.
        /// </summary>
        public WeakEventStruct<ToolSelectedEvent> OnToolDeselected = new WeakEventStruct<ToolSelectedEvent>();
        public WeakEventStruct<ToolSelectedEvent> OnToolSelected = new WeakEventStruct<ToolSelectedEvent>();
        public WeakEventStruct<ToolUpdateEvent> OnToolUpdated = new WeakEventStruct<ToolUpdateEvent>();
        
        /// <summary>
        /// Each tool's delegates are combined with these only once, during InstantiateTools, so
        /// they must be assigned before Initialise; later assignments never reach the tools.
        /// </summary>
        public IImageEditorTool.OnToolUseDelegate OnToolBeginUse;
        public IImageEditorTool.OnToolUseDelegate OnToolEndUse;

        public void AddToolPanel(GUIBase _gadget)
        {
            m_toolPanelStack.AddChildGadget(_gadget);
        }

        /// <summary>
        /// Performs the actual switch once any commit question is answered. When _tool is already
        /// selected, deactivation is skipped but the tool is still activated again with _split,
        /// which is how a split-mode change reaches an active tool.
        /// </summary>
        private void FinaliseDeactivateTool(IImageEditorTool _tool, Button _button, bool _writeChanges, int _split)
        {
            m_pendingCommitTool = null;
            
            if (_tool != m_selectedTool && m_selectedTool != null)
            {
                // _writeChanges comes from the confirm dialog: true for yes, false for no or when
                // no commit was waiting.
                EditResult result = m_selectedTool.Deactivate(_writeChanges);

                if (result != null && OnToolUpdated.HasListeners)
                {
                    OnToolUpdated.Throw(m_selectedTool, result.ModifiedRegion);
                }
                
                if (m_selectedToolButton is SplitButton pressedSplitButton)
                {
                    pressedSplitButton.ClearPressed();
                }
                else
                {   
                    m_selectedToolButton.Pressed = false;
                }
                // Cleared here and set again below only if a new tool is selected, so a null
                // selection leaves no tool cursor.
                ToolCursor = null;
            }
            
            // Set before activation so ToolSplitModeChanged, reached below, sees the new button.
            m_selectedToolButton = _button;
            
            m_selectedTool = _tool;
            if (m_selectedTool != null)
            {
                ToolCursor = m_selectedTool.ToolCursor;
                // Activate receives the split index as its mode; a true result is reported as an
                // update with a null region.
                if (m_selectedTool.Activate(_split) && OnToolUpdated.HasListeners)
                {
                    OnToolUpdated.Throw(m_selectedTool, null);
                }
            }
            
            if (OnToolSelected.HasListeners)
            {
                OnToolSelected.Throw(m_selectedTool);
            }

            // A null button, as with SuspendActiveTool, skips the press and split highlighting.
            if (_button != null)
            {
                _button.Pressed = true;
                if (_button is SplitButton)
                {
                    ToolSplitModeChanged(_split);
                }
            }
            
            // Rebuilt last, after selection listeners have run; it returns early if the tool type
            // is unchanged.
            SetupToolbar(m_selectedTool);
        }


        /// <summary>
        /// A null button means no tool, which deselects the current tool. Clicking the selected
        /// tool again goes straight to FinaliseDeactivateTool with the same tool and re-activates
        /// it.
        /// </summary>
        public void ToolButton_Click(Button _button, int _split = 0)
        {
            var ifeTool = _button?.Tag as IImageEditorTool;

            if (ifeTool != null && ifeTool.OneShotActivate())
            {
                TriggerTool(ifeTool);
                _button.Pressed = true;
                // The button is released on the next window manager pre-process pass, giving a
                // brief pressed flash for a one-shot action.
                WindowManager.OnPreProcess.DoOnce(_ =>
                {
                    _button.Pressed = false;
                });
                return;
            }
            
            if (m_selectedTool != null)
            {
                // Deselect listeners fire before the commit question, so they run even if the
                // switch then waits on the dialog.
                if (ifeTool != m_selectedTool && OnToolDeselected.HasListeners)
                {
                    OnToolDeselected.Throw(m_selectedTool);
                }

                // With uncommitted changes the switch is deferred: the dialog's yes and no actions
                // both finish it, writing or discarding, and nothing changes until one of them
                // runs.
                if (ifeTool != m_selectedTool && m_selectedTool.CommitWaiting())
                {
                    m_pendingCommitTool = m_selectedTool;
                    
                    m_editor.ShowConfirmDialog("ImageEditor_CommitToolChanges", "cloud.Image Editor.Confirm Dialogs.confirmToolChanges", () =>
                    {
                        FinaliseDeactivateTool(ifeTool, _button, true, _split);
                    }, () =>
                    {
                        FinaliseDeactivateTool(ifeTool, _button, false , _split);
                    }, "YesNoDialog");
                    return;
                }

                FinaliseDeactivateTool(ifeTool, _button, false, _split);

                return;
            }

            FinaliseDeactivateTool(ifeTool, _button, false, _split);
        }

        private void SetupToolbar(IImageEditorTool? _tool)
        {
            Type type = _tool?.GetType();
            // Same tool type, or null to null, means the toolbar already shows the right gadgets.
            if (type == m_toolSettingsType)
            {
                return;
            }

            m_toolSettingsType = type;
            
            m_toolBarStack?.RemoveStackedGadgets(false);

            if (_tool == null)
            {
                return;
            }
            
            var settingsGadget = _tool.GetSettingsGadget(IDE);
            var usesBrush = _tool.UsesBrush;
            // A tool with neither settings nor brush use leaves the toolbar empty.
            if (usesBrush || settingsGadget != null)
            {
                Image image = new Image();
                image.StyleName = "ie_toolbar_tool_icon";
                image.ImagePath = RalvoVel.Combine(kToolIconPath, _tool.IconFile);
                m_toolBarStack.AddChildGadget(image);
                
                if (settingsGadget != null)
                {
                    var sep1 = new VerticalSeparator();
                    sep1.StyleName = "ie_toolbar_separator";
                    m_toolBarStack.AddChildGadget(sep1);
                    
                    m_toolBarStack.AddChildGadget(settingsGadget);
                }
                
                if (usesBrush)
                {
                    var sep2 = new VerticalSeparator();
                    sep2.StyleName = "ie_toolbar_separator";
                    m_toolBarStack.AddChildGadget(sep2);
                    
                    // The same scale panel instance is moved between tools rather than recreated.
                    m_toolBarStack.AddChildGadget(m_brushScalePanel);
                }
            }
        }

        /// <summary>
        /// Called from the constructor, after m_editor is set, because IDE dereferences it. The
        /// returned panel keeps its handlers for the Toolbox's lifetime.
        /// </summary>
        private GUIBase CreateBrushScalePanel()
        {
            GUIBase scalePanel = IDE.WindowManager.CreateLayout("BrushSizeToolbar")[0] as GUIBase;

            Button brushButton = scalePanel.FindGadget<Button>("brush_button", true);
            
            m_brushSizeSlider = scalePanel.FindGadget<Slider>("size_slider", true);
            m_brushSmoothCheck = scalePanel.FindGadget<CheckBox>("smooth_check", true);
            
            m_brushSizeSlider.OnSliderValueChanged.DoEveryTime(_newValue =>
            {
                if (!m_bIgnoreBrushSliderChangeEvent)
                {
                    m_brushToolPanel.SetBrushSize((int)_newValue, m_brushSmoothCheck.Checked);
                }
            });

            // The check box change forwards -1 as the size together with the new smooth flag.
            m_brushSmoothCheck.OnUpdated.DoEveryTime(_bChecked => { m_brushToolPanel.SetBrushSize(-1, _bChecked); });
            
            m_editor.OnBrushChanged.DoEveryTime((_bitmapBrush, _brushImg) =>
            {
                m_bIgnoreBrushSliderChangeEvent = true;

                // The slider shows the larger brush dimension: a 12 by 20 brush sets it to 20.
                int newSize = Math.Max(_bitmapBrush.Width, _bitmapBrush.Height);
                m_brushSizeSlider.SliderValue = newSize;

                eImageFlags flags = eImageFlags.Stretch | eImageFlags.KeepAspectRatio;
                brushButton.SetIconImage(_brushImg, flags);
                // Cleared only after both updates, so the slider change above is not echoed back
                // to the brush panel.
                m_bIgnoreBrushSliderChangeEvent = false;
            });

            return scalePanel;
        }

        public void BrushToolButton_Click()
        {
            ToolButton_Click(m_brushToolButton);
        }

        /// <summary>
        /// Index 0 and 1 hold one flag per button, shared by every Toolbox, and reset only when the
        /// last editor instance is destroyed.
        /// </summary>
        private static bool[] m_bEraseMode = new bool[2];
        
        /// <summary>
        /// _buttonIndex must be 0 or 1 to fit m_bEraseMode; the flag is stored even when no colour
        /// panel exists to show it.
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
        /// Checked in order: no tool never allows erase mode and the eraser always does, while
        /// one-shot tools and tools with a pending commit refuse. Only then does the tool's own
        /// AllowEraserSwitch decide.
        /// </summary>
        private bool EraseModeAllowed(IImageEditorTool? _tool)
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
        
        public void UpdateEraseModeIndicators()
        {
            if (m_colourSelectToolPanel == null || m_selectedTool == null)
            {
                return;
            }
            
            for (int ii = 0; ii < 2; ++ii)
            {
                // The indicator is lit when the eraser was chosen directly (not swapped in, so
                // m_leftClickTool is null), or when the button's flag is set and the current tool
                // allows it. For example, an eraser swapped in for button 1 lights only indicator
                // 1.
                bool bEnable = (m_selectedTool == m_eraserTool && m_leftClickTool == null) || m_bEraseMode[ii] && EraseModeAllowed(m_selectedTool);
                m_colourSelectToolPanel.SetEraseModeIndicator(ii, bEnable);
            }
        }

        /// <summary>
        /// Finds types by interface name; BaseTool is excluded, and a type counts as a tool before
        /// it can count as a panel. The static guard makes later calls no-ops.
        /// </summary>
        private void RegisterTools(Assembly _assembly)
        {
            if (m_toolTypes != null)
            {
                return;
            }

            m_toolTypes = new List<Type>();
            m_toolPanelTypes = new List<Type>();
            
            foreach (TypeInfo type in _assembly.DefinedTypes)
            {
                if (type.GetInterface("IImageEditorTool") != null)
                {
                    if (type != typeof(BaseTool))
                    {
                        m_toolTypes.Add(type);
                    }
                }
                else if (type.GetInterface("IToolPanel") != null)
                {
                    m_toolPanelTypes.Add(type);
                }
            }
        }

        private void InstantiateTools()
        {
            m_toolCategories = new List<eCategory>();

            foreach (Type type in m_toolTypes)
            {
                // Activator.CreateInstance needs a parameterless constructor on every scanned
                // type.
                IImageEditorTool tool = (IImageEditorTool) Activator.CreateInstance(type);
                
                if (tool != null)
                {
                    tool.Initialise(m_editor);

                    // Delegate.Combine builds a new delegate, so the current OnToolBeginUse and
                    // OnToolEndUse values are captured now.
                    tool.OnBeginUse = (IImageEditorTool.OnToolUseDelegate)Delegate.Combine(tool.OnBeginUse, OnToolBeginUse);
                    tool.OnEndUse = (IImageEditorTool.OnToolUseDelegate)Delegate.Combine(tool.OnEndUse, OnToolEndUse);
                    
                    // The attribute, when present, overrides Category, Priority and Type; tools
                    // without it keep whatever their own code set.
                    ImageToolAttribute attr = type.GetCustomAttribute<ImageToolAttribute>();
                    if (attr != null)
                    {
                        tool.Category = attr.Category;
                        tool.Priority = attr.Priority;
                        tool.Type = attr.Type;
                    }

                    if (tool.Category != eCategory.NONE && !m_toolCategories.Contains(tool.Category))
                    {
                        m_toolCategories.Add(tool.Category);
                    }
                    
                    m_tools.Add(tool);

                    if (tool.Type != null)
                    {
                        // Case-insensitive, and each slot takes only the first matching tool.
                        if (m_brushTool == null && tool.Type.Equals("Brush", StringComparison.OrdinalIgnoreCase))
                        {
                            m_brushTool = tool;
                        }
                        else if (m_eraserTool == null && tool.Type.Equals("Eraser", StringComparison.OrdinalIgnoreCase))
                        {
                            m_eraserTool = tool;
                        }
                        else if (m_colourPickerTool == null && tool.Type.Equals("ColourPicker", StringComparison.OrdinalIgnoreCase))
                        {
                            m_colourPickerTool = tool;
                        }
                        else if (m_brushScalerTool == null && tool.Type.Equals("BrushScaler", StringComparison.OrdinalIgnoreCase))
                        {
                            m_brushScalerTool = tool;
                        }
                    }
                }
            }

            ms_bShortcutsRegistered = true;
            // Sorting by enum value fixes the top-to-bottom order of the button groups.
            m_toolCategories.Sort();
            
            foreach (Type toolPanelType in m_toolPanelTypes)
            {
                IToolPanel toolPanel = (IToolPanel)Activator.CreateInstance(toolPanelType);
                if (toolPanel != null)
                {
                    m_toolPanels.Add(toolPanel);

                    if (toolPanel is IBrushToolPanel && m_brushToolPanel == null)
                    {
                        m_brushToolPanel = toolPanel as IBrushToolPanel;
                    }
                    else if (toolPanel is IColourSelectToolPanel && m_colourSelectToolPanel == null)
                    {
                        m_colourSelectToolPanel = toolPanel as IColourSelectToolPanel;
                    }
                }
                
            }

            // Panels are also ordered by ascending Priority, which sets their order in the panel
            // stack.
            m_toolPanels.Sort((_a, _b) => _a.Priority - _b.Priority);
        }

        /// <summary>
        /// Prefers the tool's button so selection, the commit dialog and highlighting all apply;
        /// tools without a button fall back to TriggerTool, which only fires one-shot tools.
        /// </summary>
        internal void ActivateTool(Type _toolType, int _mode)
        {
            if (m_toolTypeButtonMap != null)
            {
                if (m_toolTypeButtonMap.TryGetValue(_toolType, out Button? toolButton))
                {
                    ToolButton_Click(toolButton, _mode);
                    return;
                }

                TriggerTool(_toolType, _mode);
            }
        }
        
        /// <summary>
        /// An id with no button does nothing.
        /// </summary>
        internal void ActivateTool(string _toolTypeId, int _mode = 0)
        {
            if (m_toolTypeIdButtonMap != null && m_toolTypeIdButtonMap.TryGetValue(_toolTypeId, out Button? toolButton))
            {
                ToolButton_Click(toolButton, _mode);
            }
        }

        /// <summary>
        /// Mode 0 presses part 0 only, 1 presses part 1 only and 2 presses both; any other value,
        /// or a non-split selected button, leaves it unchanged.
        /// </summary>
        public void ToolSplitModeChanged(int _mode)
        {
            if (m_selectedToolButton is SplitButton selectedSplitButton)
            {
                switch (_mode)
                {
                    default:
                        return;
                    case 0:
                        selectedSplitButton.SetPressed(0, true);
                        selectedSplitButton.SetPressed(1, false);
                        break;
                    case 1:
                        selectedSplitButton.SetPressed(0, false);
                        selectedSplitButton.SetPressed(1, true);
                        break;
                    case 2:
                        selectedSplitButton.SetPressed(0, true);
                        selectedSplitButton.SetPressed(1, true);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Nothing happens without a brush panel. The switch to the brush tool also depends on the
        /// editor's SwitchToPaintbrushOnBrushSelect setting.
        /// </summary>
        public void SetCustomBrush(ImageRef _img, BitmapBrush _brush)
        {
            if (m_brushToolPanel != null)
            {
                m_brushToolPanel.SetCustomBrush(_img, _brush);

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
            // False when there is no brush panel or the panel did not remove the gadget.
            return m_brushToolPanel != null && m_brushToolPanel.RemoveCustomBrush(_gadget);
        }
        
        /// <summary>
        /// No guard flag is set here, unlike the OnBrushChanged handler, so the slider's change
        /// handler is free to forward the value.
        /// </summary>
        internal void SetBrushSize(float _value)
        {
            m_brushSizeSlider.SliderValue = _value;
        }

        public void AdjustBrushSize(int _increment)
        {
            if (m_brushToolPanel != null)
            {
                BitmapBrush? brush = m_editor.GetBrush(-1);
                if (brush != null)
                {
                    int currentSize = Math.Max(brush.Width, brush.Height);
                    // Never below 1: a 12 by 20 brush with an increment of -25 gives max(1, -5) =
                    // 1.
                    int newSize = Math.Max(1, currentSize + _increment);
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
        /// Saves the current button and clears the selection through ToolButton_Click(null); a
        /// second suspend before resuming keeps the first saved button.
        /// </summary>
        internal void SuspendActiveTool()
        {
            if (m_suspendedTool == null)
            {
                m_suspendedTool = m_selectedToolButton;
                ToolButton_Click(null);
            }
        }

        internal void ResumeActiveTool()
        {
            // Restores only if nothing was selected in the meantime; the saved button is dropped
            // either way.
            if (m_suspendedTool != null && m_selectedTool == null)
            {
                ToolButton_Click(m_suspendedTool);
            }

            m_suspendedTool = null;
        }

        internal bool ActivateEraseModeTool(int _buttonIndex)
        {
            // Swaps in the eraser only when a regular, non-eraser tool that allows it is active,
            // no sub-tool is held and the given button's erase flag is on; the active button is
            // saved for DeactivateEraseModeTool.
            if (m_selectedTool != null && !SecondaryToolMode && m_bEraseMode[_buttonIndex] && m_selectedTool != m_eraserTool && EraseModeAllowed(m_selectedTool))
            {
                m_leftClickTool = m_selectedToolButton;
                ToolButton_Click(m_eraserToolButton);
                return true;
            }

            return false;
        }
        
        internal void DeactivateEraseModeTool()
        {
            if (m_leftClickTool != null)
            {
                // Goes through ToolButton_Click, so a commit dialog from the eraser can still
                // defer the return.
                ToolButton_Click(m_leftClickTool);
                m_leftClickTool = null;
            }
        }

        /// <summary>
        /// Static, and needs no Toolbox: it creates a throwaway instance of each tool type only to
        /// call SetupPreferences, without Initialise. It also sets up ColourSelectToolPanel
        /// preferences when that type is defined in the scanned assembly.
        /// </summary>
        public static void InitToolPreferencesInAssembly(Assembly assembly)
        {
            foreach(TypeInfo type in assembly.DefinedTypes)
            {
                if (type == typeof(ColourSelectToolPanel))
                {
                    ColourSelectToolPanel.SetupPreferences();
                }
            
                if (type.GetInterface("IImageEditorTool") != null)
                {
                    if (type != typeof(BaseTool))
                    {
                        IImageEditorTool tool = (IImageEditorTool) Activator.CreateInstance(type);
                    
                        if (tool != null)
                        {
                            tool.SetupPreferences();
                        }
                    }
                }
            }
        }

        private void SetSubTool(IImageEditorTool _subTool)
        {
            // Re-setting the same sub-tool is a no-op, so the active tool is not suspended twice.
            if (_subTool == m_subTool)
            {
                return;
            }

            if (m_subTool != null)
            {
                // The outgoing sub-tool is always deactivated without writing changes.
                m_subTool.Deactivate(false);
            }

            m_subTool = _subTool;
            
            if (ActiveTool != null)
            {
                // The active tool stays suspended while any sub-tool is set and resumes when it is
                // cleared.
                ActiveTool.Suspend(m_subTool != null);
            }
            
            m_subtoolCursor = null;
            if (m_subTool != null)
            {
                m_subTool.Activate();
                m_subtoolCursor = m_subTool.ToolCursor;
            }
        }

        public void UpdateSubTool()
        {
            // Both hotkeys are read by name through Hotkey.IsPressed.
            bool bColourPicking = Hotkey.IsPressed("Colour Picker Subtool");
            bool bBrushScaling = Hotkey.IsPressed("Brush Scaler Subtool");
            // Any of the lowest three MouseButtons bits counts as a button held.
            bool bMouseButtonDown = ((int)DesktopManager.MouseButtons & 7) != 0;
            bool bAllowsSubTool = ActiveTool != null && ActiveTool.AllowSecondaryTool;
            
            if (m_subTool != null)
            {
                // A sub-tool stays while its own hotkey or any mouse button is held and the active
                // tool still allows it. In any other case it is cleared, so releasing the key ends
                // it unless a stroke is in progress.
                if ((m_subTool == m_colourPickerTool ? bColourPicking : bBrushScaling) || bMouseButtonDown)
                {
                    if (bAllowsSubTool)
                    {
                        return;
                    }
                }

                SetSubTool(null);
            }
            else
            {
                // Sub-tools start only with no mouse button held; colour picking wins if both
                // hotkeys are down, and brush scaling also needs a tool that shows the brush
                // cursor.
                if (!bMouseButtonDown && bAllowsSubTool)
                {
                    if (bColourPicking)
                    {
                        SetSubTool(m_colourPickerTool);
                    }
                    else if (bBrushScaling)
                    {
                        if (ActiveTool != null && ActiveTool.ShowBrushCursor)
                        {
                            SetSubTool(m_brushScalerTool);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Removes the installed cursor when leaving the valid area, when the cursor name is empty
        /// or when it changes, then adds one if needed. For example, a switch from cursor a to b
        /// removes a and adds b in one call.
        /// </summary>
        public void UpdateToolCursor(bool _bValidArea)
        {
            string cursor = m_subTool != null ? m_subtoolCursor : ToolCursor;
            if (m_cursorID != -1)
            {
                if (!_bValidArea || String.IsNullOrEmpty(cursor) || m_currentCursor != cursor)
                {
                    IDE.WindowManager.RemoveCursor(m_cursorID);
                    m_cursorID = -1;
                    m_currentCursor = null;
                }
            }

            if (m_cursorID == -1 && _bValidArea && !String.IsNullOrEmpty(cursor))
            {
                m_cursorID = IDE.WindowManager.AddCursor(cursor);

                m_currentCursor = cursor;
            }
        }

        /// <summary>
        /// Runs UpdateSubTool and then UpdateEraseModeIndicators, so the sub-tool state is settled
        /// before the indicators are refreshed.
        /// </summary>
        internal void Process()
        {
            UpdateSubTool();
            UpdateEraseModeIndicators();
        }
    }
}
