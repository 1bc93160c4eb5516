using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.User;
using CoreColour = SolbeTec.Core.Utils.Colour;
using Graphics = SolbeTec.Graphics;

namespace SolbeTec.Plugins.CorePlugins.Inspector
{
    [ModuleName("Inspector", "The inspector")]
    class InspectorModule : IInspectorModule, IDisposable
    {
        WeakEvent<EmptyCallback> OnCompleteLayoutGeneration;
        /// <summary>
        /// Returns the ModulePackage stored by Initialise; it stays null if Initialise deactivates
        /// the module before storing it.
        /// </summary>
        public ModulePackage Package
        {
            get { return Ide; }
        }
        /// <summary>
        /// Holds the inspected objects through weak references so the inspector does not keep them
        /// alive. Readers resolve each entry with TryGetTarget and skip collected ones.
        /// WeakReference compares by instance, so every Add creates a separate entry even for the
        /// same target.
        /// </summary>
        private readonly HashSet<WeakReference<object>> m_currentSelection = new HashSet<WeakReference<object>>();
        
        /// <summary>
        /// Maps a type to the layout gadget that AddElementLayout made for it; the entry is removed
        /// when that gadget is destroyed.
        /// </summary>
        private readonly IDictionary<Type, GUIBase> m_typeToInspectable = new Dictionary<Type, GUIBase>(4);
        /// <summary>
        /// Elements waiting for a layout of their type; AddElementLayout coalesces them into that
        /// layout once it arrives and then drops the list.
        /// </summary>
        private readonly IDictionary<Type, IList<object>> m_scheduledForFusing = new Dictionary<Type, IList<object>>(4);
        /// <summary>
        /// This is a dictionary between inspectable items and UI gadgets
        /// </summary>        
        private readonly IDictionary<WeakReference<object>, GUIBase> m_inspectableToUI = new Dictionary<WeakReference<object>, GUIBase>(4);
        
        /// <summary>
        /// Set in Initialise; CreateWindow reads its WindowManager, so a window can only be created
        /// after this is stored.
        /// </summary>
        private ModulePackage Ide;
        Window m_window;
        private Window m_testWindow;
        private ToggleButton m_lockButton;
        internal StackPanel m_inspectorPanel;
        /// <summary>
        /// Open warning dialogs keyed by their localised error text, created on the first error so
        /// each distinct message has at most one dialog.
        /// </summary>
        private IDictionary<string, MessageDialog> m_errorWindows;
        /// <summary>
        /// Seconds gathered toward kUpdateInterval; setting it to kUpdateInterval makes the next
        /// Tick run the update at once.
        /// </summary>
        double m_counter = 0.0;
        /// <summary>
        /// Seconds gathered toward the 0.25 second check for destroyed selection entries.
        /// </summary>
        double m_refreshCounter = 0.0;
        const double kUpdateInterval = 1.0;
        int m_generatedLayouts;
        
        private bool m_locked;
        /// <summary>
        /// True only while Tick re-selects the surviving objects, so a locked inspector still drops
        /// destroyed entries.
        /// </summary>
        private bool m_bForceUpdate;
        
        public GUIBase Window
        {
            get { return m_window; }
        }
        
        const float kDefaultSplitValue = 100;
        InspectorScrollPanel m_inspectorScrollPanel;
        TextBox m_searchBox;
        CheckBox m_lockCheck;
        Button m_menuButton;
        StackPanel m_stickyPanel;
        Grid m_gridPanel; // used for panel when fill is on
        internal GUIBase m_contentPanel; // The current content panel containing data from inspected items
        /// <summary>
        /// Shown in the sticky panel when more than one element is inspected; in a non-default
        /// selection mode its SelectedItem can narrow the inspection to one of them.
        /// </summary>
        MultiSelectListBox m_multiSelListBox;
        InspectorMultiInfoPanel m_multiInfoPanel;
        InspectorPreviewPanel m_previewPanel;
        
        /// <summary>
        /// Common type of the last inspection; InspectSelection compares it with the new one to
        /// decide whether the layout must be regenerated.
        /// </summary>
        Type m_currentType;
        eMultiSortMode m_multiSortMode = eMultiSortMode.Count;
        /// <summary>
        /// Extension found for m_currentType, or null; it feeds data to the gadgets and decides
        /// whether a preview panel is shown.
        /// </summary>
        IInspectorAssetExt m_typeExt;
        /// <summary>
        /// Selection mode of the last inspection, compared together with m_currentType when
        /// deciding to rebuild.
        /// </summary>
        eInspectorSelectionType m_selectionType;
        
        /// <summary>
        /// Category caption mapped to its expanded flag, stored before a same-type rebuild and put
        /// back afterwards.
        /// </summary>
        Dictionary<string, bool> m_categoryExpansion = new Dictionary<string, bool>();
        /// <summary>
        /// Category and property gadget maps from the last generated layout; null until the first
        /// layout is generated and replaced on every regeneration.
        /// </summary>
        InspectorLayoutInfo m_layoutInfo;
        ContextMenu m_menu;
        /// <summary>
        /// One menu entry per eMultiSortMode value, with the list index equal to the enum value;
        /// the MultiSortMode setter relies on that match.
        /// </summary>
        List<MenuEntry> m_sortModeEntries;

        /// <summary>
        /// The setter writes only when the value changes and copies it to the lock checkbox when
        /// one exists; the checkbox handler in CreateWindow writes m_locked back directly.
        /// </summary>
        public bool Locked
        {
            get { return m_locked; }
            set
            {
                if (value != m_locked)
                {
                    m_locked = value;

                    if (m_lockCheck != null)
                    {
                        m_lockCheck.Checked = value;
                    }
                }
            }
        }

        /// <summary>
        /// The setter checks the menu entry whose index equals the new mode, unchecks every other
        /// entry and passes the mode to the multi-select list box. It relies on the entries built
        /// by InitMenu.
        /// </summary>
        public eMultiSortMode MultiSortMode
        {
            get { return m_multiSortMode; }
            private set
            {
                m_multiSortMode = value;
                for (int i = 0; i < m_sortModeEntries.Count; i++)
                {
                    m_sortModeEntries[i].CheckBox.SetChecked(i == (int)value);
                }
                if (m_multiSelListBox != null)
                {
                    m_multiSelListBox.SortMode = m_multiSortMode;
                }
            }
        }

        /// <summary>
        /// Moves the change watch from the old resource to the new one, so only the current target
        /// calls TargetResourceChanged; assigning the same resource does nothing.
        /// </summary>
        public Resources.ResourceBase TargetResId
        {
            get { return m_targetResId; }
            private set
            {
                if (value == m_targetResId)
                    return;
                
                ResourceBase h = m_targetResId;
                if (h != null)
                    h.StopWatchingForChange(TargetResourceChanged);
                
                m_targetResId = value;
                
                h = m_targetResId;
                h?.StartWatchingForChange(TargetResourceChanged);
            }
        }

        Resources.ResourceBase m_targetResId;
        bool m_bDeactivated;
        string m_selectPropName;

        /// <summary>
        /// Map shared by every inspector, from the inspector to the resource it shows; a null value
        /// marks an inspector with no resource target yet.
        /// </summary>
        Dictionary<IInspectorModule, Resources.ResourceBase> OpenEditors => InspectorManager.OpenInspectors;

        /// <summary>
        /// Does not refresh right away. It fills the update counter so the next Tick runs the
        /// update, which merges many change notifications into one update.
        /// </summary>
        private void TargetResourceChanged(object _sender, string _prop)
        {
            m_counter = kUpdateInterval;
        }

        bool m_disposed;

        /// <summary>
        /// Params decide the start: an XmlNode restores from a saved layout, a resource list
        /// focuses existing inspectors or opens new ones, and anything else opens a window showing
        /// the last inspection. Any route that leaves m_window null deactivates the module.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            // With no project open, only a start from a layout node is allowed; anything else
            // deactivates the module before Ide is stored.
            if (ProjectManager.Current == null)
            {
                // The null-conditional compare is false when Params is null, so paramNode becomes
                // null and the module is deactivated.
                var paramNode = (_ide.Params?.Length > 0) ? _ide.Params[0] as XmlNode : null;
                if (paramNode == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    return;
                }
            }
            
            this.Ide = _ide;

            // Open with a specific resource selected?
            if (_ide.Params != null && _ide.Params.Length > 0)
            {
                // Start from layout node?
                var paramNode = (_ide.Params[0] as XmlNode);
                // Layout start: the window is created without docking because LoadProjectLayout
                // restores its geometry and dock state from the node.
                if (paramNode != null)
                {
                    CreateWindow(true);
                    
                    // Read up to save selection
                    LoadProjectLayout(paramNode);
                    return;
                }
            }

            // Resource-list start: Params[0] holds the resources, and Params[1] to Params[4]
            // optionally give a new-window flag, dock container, tab and dock index.
            var controllers = _ide.Params?.FirstOrDefault() as IReadOnlyList<ResourceBase>;
            if (controllers != null)
            {
                bool openNewWindow = false;
                eDockContainerType containerType = eDockContainerType.Invalid;
                int targetTab = -1;
                int dockIndex = -1;
                
                // Each optional parameter is used only if it has the expected type; otherwise the
                // defaults stay (no new window, Invalid dock, tab -1, dock index -1).
                if (_ide.Params.Length > 1 && _ide.Params[1] is bool)
                    openNewWindow = (bool) _ide.Params[1];

                if (_ide.Params.Length > 2 && _ide.Params[2] is eDockContainerType)
                    containerType = (eDockContainerType)_ide.Params[2];

                if (_ide.Params.Length > 3 && _ide.Params[3] is int)
                    targetTab = (int)_ide.Params[3];

                if (_ide.Params.Length > 4 && _ide.Params[4] is int)
                    dockIndex = (int)_ide.Params[4];
                
                var newControllers = new List<ResourceBase>();
                foreach (var controller in controllers)
                {
                    Resources.ResourceBase resId = controller;
                    
                    IInspectorModule editor = null;
                    GUIBase ed = null;

                    // Looks for an inspector already showing this resource or showing nothing.
                    // FirstOrDefault on a dictionary returns a default pair whose Key is null when
                    // nothing matches.
                    var openEditor = OpenEditors.FirstOrDefault(_kvp => _kvp.Value == null || _kvp.Value == resId);
                    editor = openEditor.Key;
                    
                    // When openNewWindow is set and no matching inspector exists, any inspector
                    // that is not locked is reused instead.
                    if (editor != null)
                        ed = editor.Window;
                    else if (openNewWindow)
                    {
                        // Get a layout we can share
                        openEditor = OpenEditors.FirstOrDefault(
                            _kvp => !_kvp.Key.Locked);
                        if (openEditor.Key != null)
                        {
                            ed = openEditor.Key.Window;
                        }
                    }

                    // A found window is focused and panned into view rather than duplicated; only
                    // resources without a window are queued for new ones.
                    if (ed != null)
                    {
                        _ide.WindowManager.SetFocus(ed, true, false, false);
                        _ide.WindowManager.PanToGadget(ed);
                    }
                    else
                    {
                        newControllers.Add(resId);
                    }
                }

                // The first queued resource uses this instance's window; each further one is
                // passed to the open_inspector command as a single-resource list.
                for (int i = 0; i < newControllers.Count; i++)
                {
                    var newControllerId = newControllers[i];
                    if (i == 0)
                    {
                        CreateWindow(false, containerType, targetTab, dockIndex);
                        string selectionTitle;
                        // The new window shows InspectorManager's last inspection and its title,
                        // not newControllerId directly.
                        var lastSelection = InspectorManager.GetLastInspection(out selectionTitle);
                        if (lastSelection.Any())
                            InspectorSelected(lastSelection, selectionTitle);
                    }
                    else
                    {
                        Command.execute("open_inspector",
                        new List<ResourceBase> {newControllerId});
                    }
                }
            }
            else
            {
                // Plain start: create a docked window and show the last inspection, if there is
                // one.
                CreateWindow();
                string selTitle;
                var lastSel = InspectorManager.GetLastInspection(out selTitle);
                if (lastSel.Any())
                    InspectorSelected(lastSel, selTitle);
            }
            
            // Initialisation has failed. Deactivate the module.
            if (m_window == null)
                PluginManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Loads the "InspectorWindow" layout, which must give exactly one Window; otherwise it
        /// logs the missing layout and returns with m_window still null, which Initialise treats as
        /// failure.
        /// </summary>
        void CreateWindow(bool _fromLayout = false, eDockContainerType _targetDock = eDockContainerType.Invalid, int _targetTab = -1, int _dockIndex = -1)
        {
            // Set up window 
            var gadgets = Ide.WindowManager.CreateLayout("InspectorWindow");
            if (gadgets == null || gadgets.Count != 1 || !(gadgets[0] is Window))
            {
                YYDebug.MissingLayout("InspectorWindow");
                return;
            }
            
            StyleManager.Set(this, "inspector_module_style");
            
            m_window = (Window) gadgets[0];
            // When the window is destroyed, this module deactivates itself.
            m_window.OnDestroyed += _g => PluginManager.DeactivateModule(typeof(InspectorModule), this);

            m_inspectorPanel = m_window.FindGadget<StackPanel>("inspector_panel", true);
            m_inspectorScrollPanel = m_window.FindGadget<InspectorScrollPanel>("inspector_scroll_panel", true);
            // Keeps the scroll panel at least 40 units wide.
            m_inspectorScrollPanel.MinWidth = new GUIAlignmentInput((40), eGUIAlignmentMode.Relative, true);
            // Gives the scroll panel a reference back to this module.
            m_inspectorScrollPanel.m_module = this;
            m_stickyPanel = m_window.FindGadget<StackPanel>("inspector_sticky_panel", true);
            m_gridPanel = m_window.FindGadget<Grid>("inspector_grid_panel", true);
            
            m_searchBox = m_window.FindGadget<TextBox>("search_box", true);
            m_menuButton = m_window.FindGadget<Button>("menu_button", true);
            m_lockCheck = m_window.FindGadget<CheckBox>("lock_check", true);

            // Content starts in the stack panel; InspectSelection switches it to the grid for fill
            // layouts.
            m_contentPanel = m_inspectorPanel;
            // ClientRender draws the current search match background behind its row.
            m_inspectorPanel.OnClientRender += ClientRender;
            
            InitMenu();

            InitSearchBar();
            
            // Set up lock check
            if (m_lockCheck != null)
            {
                // Writes the field directly and bypasses the Locked setter, so the checkbox is not
                // set again.
                m_lockCheck.OnUpdated += (bool _checked) =>
                {
                    m_locked = _checked;
                };
            }
            
            // Vertical scrolling moves the sticky panel's Top to the scroll value, so it stays
            // pinned at the top of the visible area.
            m_inspectorScrollPanel.OnScroll += (eGUIDirection _scrollDirection, float _scrollValue) =>
            {
                if (_scrollDirection == eGUIDirection.Vertical)
                {
                    m_stickyPanel.Top = new GUIAlignmentInput(_scrollValue, eGUIAlignmentMode.Relative, false);
                    m_stickyPanel.EarlyUpdateGadget(m_stickyPanel);
                    
                }
            };

            // Whenever the sticky panel's layout changes, the content panel is moved down by the
            // sticky height so content starts below it. Example: sticky content 80 high with
            // content Top 0 sets Top to 80. Equal values skip the re-layout.
            m_stickyPanel.OnLayoutUpdate += (_updated, _contentArea, _clipArea) =>
            {
                if (m_contentPanel != null)
                {
                    float prevTop = m_contentPanel.Top.value;
                    float curTop = _contentArea.h;
                    if (prevTop != curTop)
                    {
                        m_contentPanel.Top = new GUIAlignmentInput(curTop, eGUIAlignmentMode.Relative, false);
                        m_contentPanel.parent?.EarlyUpdateGadget(m_contentPanel, true, true);
                    }
                }
            };

            // Show Gadgets
            Ide.WindowManager.AddWindow(m_window);
            Ide.WindowManager.SetFocus(m_window);

            // Register for save project layout
            UserPrefs.ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, "open_inspector");

            // Register for inspection events
            InspectorManager.OnInspectorSelected += InspectorSelected;
            // The error, show-gadget, undo/redo and font handlers, like the selection handler, are
            // removed again in Dispose.
            InspectorManager.OnInspectorError += InspectorError;
            InspectorManager.OnInspectorShowGadget += InspectorShowGadget;
            UndoManager.OnUndoRedo += OnUndoRedo;
		    IDE.OnSystemFontsUpdated += SystemFontsUpdated;
		    
            // The helper panels are created once per window and reused across inspections;
            // InspectSelection only attaches and detaches them. The preview panel can be destroyed
            // there and created again later.
            m_multiInfoPanel = new InspectorMultiInfoPanel();
            m_previewPanel = new InspectorPreviewPanel(this);
            m_multiSelListBox = new MultiSelectListBox();
            m_multiSelListBox.OnItemRemoved += MultiSelectItemRemoved;
            m_multiSelListBox.OnSelectionChanged += MultiSelectionChanged;
            
            // A layout start skips docking because LoadProjectLayout calls RestoreDockState.
            // Otherwise a given dock takes the window at the requested tab; without one the left
            // dock is used, then the right dock only if maximized, and else the window stays
            // floating.
            if (!_fromLayout)
            {
                int targetTab = _targetTab;
                if (_targetDock != eDockContainerType.Invalid)
                {
                    Ide.WindowManager.GetDock(_targetDock)
                        .DockGadget(m_window, targetTab, true, -1, true);
                }
                else
                {
                    var leftDock = Ide.WindowManager.GetDock(eDockContainerType.Left);
                    var rightDock = Ide.WindowManager.GetDock(eDockContainerType.Right);

                    if (leftDock != null)
                    {
                        leftDock.DockGadget(m_window, -1, true, _dockIndex, true);
                    }
                    else if (rightDock != null && rightDock.DockState == eDockState.Maximized)
                    {
                        rightDock.DockGadget(m_window, -1, true, _dockIndex, true);
                    }
                }
            }

            // Registers this inspector as open with no resource; InspectSelection records the
            // target once a resource is inspected.
            OpenEditors[this] = null;
        }

        /// <summary>
        /// Undo and redo use the same deferred update as resource changes.
        /// </summary>
        private void OnUndoRedo(bool _isUndo)
        {
            m_counter = kUpdateInterval;
        }

        /// <summary>
        /// Collects the live targets first, since collected references cannot be inspected again.
        /// </summary>
        private void SystemFontsUpdated()
        {
            // if the inspected item is a font, refresh the view if there are system fonts being added or removed...
            var targets = new List<object>(m_currentSelection.Count);
            foreach (var targetRef in m_currentSelection)
            {
                if (targetRef.TryGetTarget(out var target))
                    targets.Add(target);
            }

            // Inspecting an empty list sets the type to null and tears the layout down; inspecting
            // the targets again then differs in type and forces a full regeneration, so the font
            // gadgets are rebuilt.
            bool hasFont = targets.Any(_el => _el is GMFont);
            if (hasFont)
            {
                // Easy way to refresh all the extra fonts gadget...
                InspectSelection(new List<object>());
                InspectSelection(targets);
            }
        }

        /// <summary>
        /// The event is sent to every inspector; only the one named as owner scrolls.
        /// </summary>
        private void InspectorShowGadget(GUIBase _gadget, IModule _owner)
        {
            if (_owner != this)
                return;
            
            ScrollGadgetInView(_gadget);
        }

        /// <summary>
        /// Builds a sort submenu with one checkbox entry for each eMultiSortMode value below NUM,
        /// captioned from the enum name. The mode variable is declared inside the loop, so each
        /// callback captures its own value.
        /// </summary>
        private void InitMenu()
        {
            if (m_menuButton == null)
                return;
            
            // build context menu
            m_menu = new ContextMenu();
            
            ContextMenu sortMenu = new ContextMenu();
            m_menu.AddLocalisedSubMenuEntry("Inspector_MultiSortMode", sortMenu);
            
            m_sortModeEntries = new List<MenuEntry>();
            
            for (int i = 0; i < (int)eMultiSortMode.NUM; i++)
            {
                var mode = (eMultiSortMode)i;

                string localCaption = "ListBoxEnum_eMultiSortMode_" +
                                      Enum.GetName(typeof(eMultiSortMode), mode);
                bool bIsDefault = (MultiSortMode == mode);
                var newEntry = sortMenu.AddLocalisedCheckBoxEntry(localCaption, bIsDefault, (_checked) =>
                {
                    // This uses the ListBox localisation 
                    MultiSortMode = mode;
                });
                
                m_sortModeEntries.Add(newEntry);
            }
            
            // Any mouse button pressed on the menu button opens the menu at the mouse position.
            m_menuButton.OnMouseDown += (float _mx, float _my, eMouseButtons _buttons) =>
            {
                m_menu.ActivateMenuAtMousePos(m_window);
            };
        }

        /// <summary>
        /// One dialog per distinct message: a repeat focuses the open dialog, and closing a dialog
        /// removes its key so the next occurrence opens a new one. The first call creates the
        /// dictionary and goes straight to showing.
        /// </summary>
        private void InspectorError(string _localisederror, Exception _exception)
        {
            if (m_errorWindows == null)
                m_errorWindows = new Dictionary<string, MessageDialog>(2);
            else if (m_errorWindows.ContainsKey(_localisederror))
            {
                var wnd = m_errorWindows[_localisederror];
                Ide.WindowManager.SetFocus(wnd, true);
                return;
            }

            var newErrorWnd = MessageDialog.ShowWarning("Inspector_ErrorTitle", _localisederror, null, true);
            m_errorWindows.Add(_localisederror, newErrorWnd);
            newErrorWnd.OnDestroyed += _ => m_errorWindows.Remove(_localisederror);
        }
        
        /// <summary>
        /// Two independent timers: a 0.25 second pass that drops invalid selection entries, then a
        /// kUpdateInterval pass that updates the inspector and its extension.
        /// </summary>
        [Function("inspector_tick", "ide_tick", "Tick the inspector window", "command")]
        public void Tick()
        {
            // Don't poll when saving
            if (ProjectManager.Current?.isSaving == true)
            {
                // While a save is running, neither counter advances, so polling resumes where it
                // stopped.
                return;
            }
            
            m_refreshCounter += IDE.DeltaTime.TotalSeconds;

            // Uses a strict greater-than. Example: deltas of 0.1 seconds run the pass on the third
            // tick (0.3 > 0.25), and the counter then restarts at zero.
            if (m_refreshCounter > 0.25)
            {
                m_refreshCounter = 0.0;
                                
                // Check for destroyed elements, and re-select everything otherwise
                var newSelection = new List<object>(m_currentSelection.Count);
                bool refreshSelection = false;

                // Create a local copy of m_currentSelection as it might change when calling InspectorSelected (within the foreach loop)
                var currentSelection = m_currentSelection.ToList();
                
                foreach (WeakReference<object> weakObj in currentSelection)
                {
                    object target = null;
                    // An entry counts as gone if it was collected, if it is an IInspectable that
                    // is no longer valid, or if it is a resource whose state is not Available.
                    if (weakObj.TryGetTarget(out target))
                    {
                        if (target is IInspectable inspectable)
                        {
                            if (!inspectable.IsValid)
                                target = null;
                        }
                        else if (target is Resources.ResourceBase resource)
                        {
                            if (resource.State != Resources.ResourceState.Available)
                                target = null;
                        }
                    }

                    if (target != null)
                    {
                        newSelection.Add(target);
                    }
                    else
                    {
                        // Something destroyed
                        refreshSelection = true;
                    }
                }
                
                // The force flag lets a locked inspector accept the trimmed selection. When
                // nothing survives, the inspector is also unlocked so later selections are not
                // ignored, and the flag is cleared after the call.
                if (refreshSelection)
                {
                    m_bForceUpdate = true;
                    if (!newSelection.Any())
                        UnlockInspector();
                    
                    InspectorSelected(newSelection, null);
                    m_bForceUpdate = false;
                }
            }

            // Runs once the counter reaches kUpdateInterval (1 second). Handlers that set the
            // counter to exactly kUpdateInterval pass this check on the next tick, after which it
            // restarts at zero.
            m_counter += IDE.DeltaTime.TotalSeconds;
            if (m_counter < kUpdateInterval)
                return;

            m_counter = 0.0;

            // Update asset
            InspectorManager.UpdateInspector();

            // Ext
            if (m_typeExt != null)
            {
                // Only live targets reach the extension, and it is not called when all of them are
                // collected.
                var targets = new List<object>(m_currentSelection.Count);
                foreach (var targetRef in m_currentSelection)
                {
                    if (targetRef.TryGetTarget(out var target))
                        targets.Add(target);
                }
                
                if (targets.Any())
                    m_typeExt.Update(this, targets);
            }
        }
        
        /// <summary>
        /// Changes only m_locked and the lock button style; the lock checkbox, which the Locked
        /// setter updates, is left unchanged.
        /// </summary>
        private void LockInspector()
        {
            m_locked = true;
            if (m_lockButton != null)
                m_lockButton.StyleName = "inspector_lock_button_locked";
        }

        private void UnlockInspector()
        {
            m_locked = false;
            if (m_lockButton != null)
                m_lockButton.StyleName = "inspector_lock_button_unlocked";
        }

        /// <summary>
        /// Opens at most one test window. Every type in this assembly with an interface named
        /// IInspectorTest, other than the interface itself, is created with its parameterless
        /// constructor, and its gadget is stacked in a scroll panel.
        /// </summary>
        private void ShowTestLayouts()
        {
            if (m_testWindow != null)
                return;

            // Create test window
            m_testWindow = new Window(eWindowFlags.Toolbox | eWindowFlags.Sizeable | eWindowFlags.Moveable | eWindowFlags.HasCloseButton);
            // Sits 290 units in from the right edge of the window manager width and 300 down,
            // sized 278 by 151.
            m_testWindow.Left = new GUIAlignmentInput(WindowManager.Width - 290, eGUIAlignmentMode.Relative, false);
            m_testWindow.Top = new GUIAlignmentInput(300, eGUIAlignmentMode.Relative, false);
            m_testWindow.Width = new GUIAlignmentInput(278, eGUIAlignmentMode.Relative, true);
            m_testWindow.Height = new GUIAlignmentInput(151, eGUIAlignmentMode.Relative, true);
            var scrollPanel = new ScrollPanel();
            scrollPanel.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Relative, false);
            scrollPanel.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Relative, false);
            var stackPanel = new StackPanel();
            stackPanel.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Relative, false);
            stackPanel.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Relative, false);
            stackPanel.StackOrder = eStackOrder.TopToBottom;
            scrollPanel.AddChildGadget(stackPanel);
            m_testWindow.AddChildGadget(scrollPanel, true);

            var tests = Assembly.GetExecutingAssembly().DefinedTypes
                .Where(
                    t => t != typeof(Tests.IInspectorTest) && 
                        t.GetInterface("IInspectorTest") != null)
                .ToArray();

            foreach (var t in tests)
            {
                var tst = (Tests.IInspectorTest)Activator.CreateInstance(t);
                stackPanel.AddChildGadget(tst.CreateGadget());
            }

            Ide.WindowManager.AddWindow(m_testWindow);
            Ide.WindowManager.SetFocus(m_testWindow);
            // Clearing the reference on destroy allows the test window to be opened again.
            m_testWindow.OnDestroyed += (_thiss) => m_testWindow = null;
        }
        
        /// <summary>
        /// Removing an item re-inspects the list box's remaining source list.
        /// </summary>
        private void MultiSelectItemRemoved()
        {
            // Simplest solution: Just refresh the selection
            InspectSelection(m_multiSelListBox.SourceList);
        }

        /// <summary>
        /// Ignores the passed selection; InspectSelection reads the list box's SelectedItem to find
        /// the narrowed target.
        /// </summary>
        private void MultiSelectionChanged(List<object> _selection)
        {
            InspectSelection(m_multiSelListBox.SourceList);
        }

        /// <summary>
        /// A locked inspector ignores selection events unless Tick forces an update.
        /// </summary>
        void InspectorSelected(IList<object> _elements, string _caption)
        {
            if (m_locked && !m_bForceUpdate)
                return;

            InspectSelection(_elements);
        }
        
        /// <summary>
        /// Clear the inspector window and inspect the selected objects, 
        /// those are virtual elements, like a structure that defines a Sound or similar
        /// </summary>
        /// <param name="elements">List of virtual objects that define the selected Resource</param>
        public void InspectSelection(IList<object> elements)
        {
            // targetType starts as the first element's runtime type, and targetTypeList groups the
            // elements by exact runtime type, keeping their order.
            Type targetType = null;
            var targetTypeList = new Dictionary<Type, List<object>>();
            object singleTarget = null;

            if (elements.Any())
            {
                targetType = elements[0].GetType();

                // Collect target info
                foreach (var item in elements)
                {
                    var type = item.GetType();
                    List<object> list = null;
                    if (!targetTypeList.TryGetValue(type, out list))
                    {
                        list = new List<object>();
                        targetTypeList[type] = list;
                    }
                    list.Add(item);
                }
                
                // See if a specific item is being examined (means user has expanded file, etc.)
                if (elements.Count > 1 && m_selectionType != eInspectorSelectionType.Default)
                {
                    // With several elements in a non-default mode, the list box selection narrows
                    // the inspection to that item if it is in the list, and its type becomes the
                    // target type.
                    var item = m_multiSelListBox.SelectedItem;
                    if (item != null && elements.Contains(item))
                    {
                        singleTarget = item;
                        targetType = singleTarget.GetType();
                    }
                }
                // Otherwise see if the items have a common type
                if (targetTypeList.Count > 1 && singleTarget == null)
                {
                    // Finds a shared base class: for each distinct type, its base chain from the
                    // direct base up to, but not including, object. Intersect keeps the first
                    // list's order, so the first survivor is the most derived shared base.
                    // Example: A:Base:Root and B:Base:Root give Base. The types themselves are
                    // left out, so Derived:Base and Base give Root, and types sharing only object
                    // give null.
                    List<Type> typeList = null;
                    foreach (var kvp in targetTypeList)
                    {
                        // Look for common types - order in array is mro order
                        // Note, this ignores interface types, since they're more for grouping.
                        var curList = new List<Type>();
                        for (var t = kvp.Key.BaseType; t != typeof(object) && t != null; t = t.BaseType)
                        {
                            curList.Add(t);
                        }

                        if (typeList == null)
                        {
                            typeList = curList;
                        }
                        else
                        {
                            // The order doesn't really matter, I think, so long as it stays consistent.
                            // That's because each type could be completely unrelated, or coalesced along different branches
                            typeList = typeList.Intersect(curList).ToList();
                        }
                    }
                    
                    targetType = typeList.Any() ? typeList[0] : null;
                    Console.WriteLine("Target Type: {0}", targetType?.Name);
                }
                
            }
            
            // See if we have a matching inspector and need to refresh
            bool needsRefresh = false;
            // Read before elements may be replaced by the narrowed single target, so a narrowed
            // selection still counts as multiple for the preview decision.
            bool isMultiSelection = elements.Count > 1;
            bool doCrossFade = false;
            
            // See if there's a new editor, and a copy of the values needs to be generated
            var eiSelectType = eInspectorSelectionType.Default;
            // Zero or one element means Default, several mean Multi, and a narrowed selection
            // means ResourceSelect.
            if (elements.Count > 1)
            {
                eiSelectType = (singleTarget == null)
                    ? eInspectorSelectionType.Multi
                    : eInspectorSelectionType.ResourceSelect;
            }
            // The layout is torn down only when the type or the mode changes; an unchanged pair
            // keeps the gadgets and only binds new targets further down.
            if ((targetType != m_currentType) || (eiSelectType != m_selectionType))
            {
                needsRefresh = true;
                
                // turn on cross-fade if the target type hasn't changed
                // This is fairly rare, for example selecting between two objects of the same type.
                // Many use the extension to refresh. It's slightly more efficient, but may cause artifacts if
                // keeping state info in gadgets isn't setup correctly.
                if (targetType == m_currentType)
                {
                    // Same type with a different mode: the current expansion state is saved here
                    // and restored at the end of this method; a new type discards saved states.
                    doCrossFade = true;
                    StoreCategoryExpansionState();
                }
                else
                {
                    m_categoryExpansion.Clear();
                }

                // Detaches the reusable panels before the sticky children are destroyed, so the
                // destroy loop does not take them.
                m_multiInfoPanel?.RemoveFromParent();
                m_multiSelListBox?.RemoveFromParent();
                m_previewPanel?.RemoveFromParent();
                
                // NOTE: Has to be one at a time prior to the inspectors being generated
                while (m_stickyPanel.ChildGadgets.Count > 0)
                    m_stickyPanel.ChildGadgets.Last().Destroy();
                
                // Destroys the last child each time until the panel is empty.
                while (m_inspectorPanel.ChildGadgets.Count > 0)
                    m_inspectorPanel.ChildGadgets.Last().Destroy();
                
                // Grid rows from a previous fill layout are removed from the front until none
                // remain.
                while (m_gridPanel.NumRows > 0)
                    m_gridPanel.RemoveRow(0);
            }
            
            // Setup multi-target gadgets
            if (elements.Count > 1)
            {
                // The multi-selection info and list box take sticky positions 0 and 1, ahead of
                // anything the layout adds.
                m_multiInfoPanel.SetTargets(targetTypeList);
                m_multiInfoPanel.SetSingleTarget(singleTarget);
                m_multiSelListBox.SourceList = elements;
                m_stickyPanel.AddChildGadget(m_multiInfoPanel, 0);
                m_stickyPanel.AddChildGadget(m_multiSelListBox, 1);
            }
            else
            {
                // For zero or one element the list box is detached and its source cleared.
                m_multiSelListBox.RemoveFromParent();
                m_multiSelListBox.SourceList = null;
                m_multiInfoPanel?.SetTargets(null);
            }
            
            // Remove elements that no longer exist
            m_currentSelection.Clear();
            // A narrowed target replaces the list, so only it is tracked, bound and passed to the
            // extension.
            if (singleTarget != null)
            {
                elements = new List<object>() {singleTarget};
            }
            
            // The resource target comes from a ResourceBase or from an IInspectable's Resource.
            // Other element kinds and an empty list leave the previous TargetResId, and
            // OpenEditors is updated only when a target exists.
            var firstSel = elements.Any() ? elements[0] : null;
            if (firstSel is ResourceBase)
                TargetResId = (ResourceBase) firstSel;
            else if (firstSel is IInspectable)
                TargetResId = ((IInspectable)firstSel).Resource;

            if (TargetResId != null)
            {
                OpenEditors[this] = TargetResId;
            }

            // Decide which layout root to use
            bool fillLayout = false;
            // An InspectableLayout attribute with FillLayout set on the common type selects the
            // grid as the content root.
            var inspAttr = targetType != null ? targetType.GetCustomAttributes<InspectableLayoutAttribute>(false).FirstOrDefault() : null;
            if (inspAttr != null && inspAttr.FillLayout)
            {
                fillLayout = true;
            }
            m_contentPanel = fillLayout ? (GUIBase) m_gridPanel : m_inspectorPanel;
            // Content is about to change, so the next search flattens the gadget tree again.
            m_bRebuildSearch = true;
            
            // Add new elements
            if (elements.Any())
            {
                // Store elements as virtual objects and create a layout for them
                foreach (var el in elements)
                {
                    // Each element gets a new weak reference; the set was cleared above, so only
                    // this selection is tracked.
                    m_currentSelection.Add(new WeakReference<object>(el));
                }

                if (needsRefresh)
                {
                    // Re-create layout
                    var first = elements.First();
                    // A fresh layout info replaces the old maps, so category and property lookups
                    // point at the new gadgets. The layout is always generated into the stack
                    // panel and the sticky panel, even for fill layouts.
                    m_layoutInfo = new InspectorLayoutInfo();
                    InspectorLayout.GenerateLayoutFromStructure(m_inspectorPanel, m_stickyPanel, first, targetType, eiSelectType, this, m_layoutInfo);
                    needsRefresh = false;
                    m_bDeactivated = false;
                    
                    // mark stuff
                    if (fillLayout)
                    {
                        // Copy over inspector gadget content
                        var subPanels = m_inspectorPanel.StackedGadgets;
                        // Fill layout: each stacked panel moves into grid row i, and collapsible
                        // panels are given the grid and their row index.
                        for (int i = 0; i < subPanels.Count; i++)
                        {
                            var cpanel = subPanels[i];
                            m_gridPanel.InsertRow(i, new GridLayout(1.0f, eGridLayoutMode.AbsoluteSize, false));
                            m_gridPanel.AddChildGadget(cpanel, i, 0, 1, 1);

                            if (cpanel is CollapsibleInspectorPanel collapsibleInspectorPanel)
                            {
                                collapsibleInspectorPanel.SetParentGrid(m_gridPanel, i);
                            }
                        }
                        // The emptied stack panel is detached and the grid takes its place inside
                        // the scroll panel.
                        m_inspectorPanel.RemoveFromParent();
                        
                        // Layout inside grid
                        m_inspectorScrollPanel.AddChildGadget(m_gridPanel);
                    }
                    else
                    {
                        m_gridPanel.RemoveFromParent();
                        m_inspectorScrollPanel.AddChildGadget(m_inspectorPanel);
                    }
                    
                    // The sticky panel is added to the scroll panel after the content root on
                    // every rebuild.
                    m_inspectorScrollPanel.AddChildGadget(m_stickyPanel);
                    
                    // mark bindings
                    if (elements.Count > 1)
                    {
                        // After regeneration only several elements are bound here; a single
                        // element is the one passed to GenerateLayoutFromStructure.
                        var targets = elements.ToArray();
                        m_contentPanel.SetInspectableTargets(targets, true);
                        m_stickyPanel.SetInspectableTargets(targets, true);
                    }
                }
                else
                {
                    // Mark bindings
                    var targets = elements.ToArray();
                    // Same type and mode: no regeneration, the existing content and sticky gadgets
                    // are bound to the new targets.
                    m_contentPanel.SetInspectableTargets(targets, true);
                    m_stickyPanel.SetInspectableTargets(targets, true);
                }
            }

            // Saved for the next comparison; the extension is looked up even when the type is
            // null.
            m_currentType = targetType;
            m_typeExt = InspectorAssetExtManager.GetExtension(targetType);
            m_selectionType = eiSelectType;

            // Reset any preview gadgets
            bool previewGadget = false;
            // A preview is shown only for a non-multiple selection whose extension reports a
            // preview gadget; it takes sticky position 1 for elements[0].
            if (!isMultiSelection)
                previewGadget = m_typeExt != null && m_typeExt.HasPreviewGadget;

            if (previewGadget)
            {
                if (m_previewPanel == null)
                {
                    m_previewPanel = new InspectorPreviewPanel(this);
                }
                
                m_previewPanel.SetTarget(elements[0]);
                m_previewPanel.RemoveFromParent();
                m_stickyPanel.AddChildGadget(m_previewPanel, 1);
            }
            else
            {
                // Without a preview the panel is destroyed and released; it is created again the
                // next time it is needed.
                m_previewPanel?.Destroy();
                m_previewPanel = null;
            }
            
            // Setup sticky panel separators margins
            var stickies = m_stickyPanel.StackedGadgets;
            // Sticky gadgets from index 2 onward get a 12-unit top margin, and the last one also a
            // bottom margin. Example: four stickies give indices 2 and 3 top margins and index 3 a
            // bottom margin.
            for (int i = 2; i < stickies.Count; i++)
            {
                var spacer = stickies[i];
                float spacerDist = 12.0f;
                spacer.MarginTop = new GUIAlignmentInput(spacerDist, eGUIAlignmentMode.Relative, true);
                spacer.MarginBottom = null;
                if (i == (stickies.Count - 1))
                    spacer.MarginBottom = new GUIAlignmentInput(spacerDist, eGUIAlignmentMode.Relative, true);
            }

            if (doCrossFade)
            {
                RestoreCategoryExpansionState();
            }
            
            // Populate elements with data (if we have extensions)
            if (m_typeExt != null)
            {
                // The extension fills the gadgets with data for the final element list.
                m_typeExt.Update(this, elements);
            }
            
            // check for search refresh
            if (!string.IsNullOrWhiteSpace(m_searchTerm))
            {
                // A search term that is still set is applied again to the new gadgets.
                UpdateSearch(m_searchTerm);
            }

            // select starting property
            if (!string.IsNullOrEmpty(m_selectPropName))
            {
                // A property requested through SelectProperty is tried once after the rebuild and
                // then cleared, whether or not it was found.
                SelectPropertyGadget(m_selectPropName);
                m_selectPropName = null;
            }
        }

        /// <summary>
        /// Walks the content tree and records each collapsible category's expanded flag under its
        /// header localisation caption; categories with no caption are skipped.
        /// </summary>
        private void StoreCategoryExpansionState()
        {
            if (m_contentPanel == null)
                return;

            m_contentPanel.TraverseGadgets((_g) =>
            {
                if (_g is CollapsibleInspectorPanel cip)
                {
                    var catName = cip.HeaderLabel?.LocalisationCaption;
                    if (!string.IsNullOrEmpty(catName))
                    {
                        m_categoryExpansion[catName] = cip.IsExpanded;
                    }
                }
                return true;
            }, true);
        }

        /// <summary>
        /// Reapplies a saved flag only to categories whose caption was recorded; other categories
        /// keep their generated state.
        /// </summary>
        private void RestoreCategoryExpansionState()
        {
            if (m_contentPanel == null)
                return;
            
            m_contentPanel.TraverseGadgets((_g) =>
            {
                if (_g is CollapsibleInspectorPanel cip)
                {
                    var catName = cip.HeaderLabel?.LocalisationCaption;
                    if (!string.IsNullOrEmpty(catName) && m_categoryExpansion.TryGetValue(catName, out var catState) )
                    {
                        cip.IsExpanded = catState;
                    }
                }
                return true;
            }, true);
        }

        /// <summary>
        /// Returns access to a specific category gadget.
        /// </summary>
        /// <param name="catName">The category label</param>
        /// <returns>null or the panel if found</returns>
        public ICollapsiblePanel FindCategory(string catName)
        {
            // Returns null when there is no layout yet or the name is unknown.
            CollapsibleInspectorPanel ret = null;
            m_layoutInfo?.categoryMap.TryGetValue(catName, out ret);
            return ret;
        }

        /// <summary>
        /// Disables the complete category of editable properties. Can be used to turn off interactions with a whole section
        /// of an inspector.
        /// </summary>
        /// <param name="catName">The category being disabled.</param>
        /// <param name="_disable">True if the category is to be disabled</param>
        public void DisableCategory(string catName, bool _disable)
        {
            // BuildSearchList leaves out a searchable panel whose PanelDeactivated is set.
            if (m_layoutInfo != null && m_layoutInfo.categoryMap.TryGetValue(catName, out var catPanel))
            {
                catPanel.PanelDeactivated = _disable;
            }
        }
        
        /// <summary>
        /// Does nothing when the state is unchanged. Otherwise every property gadget is switched,
        /// with labelled panels going through SetDeactivated so their extra gadgets grey out too.
        /// It reads m_layoutInfo directly, so it expects a generated layout; a regeneration resets
        /// the flag to false.
        /// </summary>
        public void Deactivate(bool _deactivate)
        {
            if (_deactivate == m_bDeactivated)
                return;

            m_bDeactivated = _deactivate;
            
            foreach (var kvp in m_layoutInfo.propertyMap)
            {
                var panel = kvp.Value;
                if (panel is LabeledInspectorPanel lip)
                {
                    // turn off any extended gadgets for a proper greying out
                    lip.SetDeactivated(_deactivate);
                }
                else
                {
                    panel.Deactivated = _deactivate;
                }
            }
        }
        
        /// <summary>
        /// Ignored while the whole inspector is deactivated, so Deactivate decides the state in
        /// that case.
        /// </summary>
        public void DisableProperty(string propName, bool _disable)
        {
            if (m_bDeactivated)
                return;
            
            if (m_layoutInfo != null && m_layoutInfo.propertyMap.TryGetValue(propName, out var gadget))
            {
                if (gadget is LabeledInspectorPanel lip)
                {
                    // turn off any extended gadgets for a proper greying out
                    lip.SetDeactivated(_disable);
                }
                else
                {
                    gadget.Deactivated = _disable;
                }
            }
        }

        /// <summary>
        /// Tries to select at once unless deferred; when deferred or not found, the name is stored
        /// and tried at the end of the next InspectSelection.
        /// </summary>
        public void SelectProperty(string _propName, bool _defer = false)
        {
            if (_defer || !SelectPropertyGadget(_propName))
            {
                m_selectPropName = _propName;
            }
        }

        /// <summary>
        /// Only gadgets implementing IInspectorSelectable can be selected; they are then scrolled
        /// into view.
        /// </summary>
        private bool SelectPropertyGadget(string _propName)
        {
            var gadget = FindPropertyGadget(_propName);
            if (gadget is IInspectorSelectable selectable)
            {
                selectable.Select();
                ScrollGadgetInView(gadget);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A gadget that has been destroyed but is still in the map is treated as missing.
        /// </summary>
        private GUIBase FindPropertyGadget(string propName)
        {
            GUIBase ret = null;
            if (m_layoutInfo != null)
                m_layoutInfo.propertyMap.TryGetValue(propName, out ret);

            return (ret?.Destroyed == true) ? null : ret;
        }

        /// <summary>
        /// Update the name of the window
        /// </summary>
        /// <param name="_caption">New title</param>
        void UpdateTitleCaption(int elementCount, string _caption)
        {
            // More than one element gives the multi title whatever the caption; exactly one
            // element with a caption gives the title with that caption as argument; otherwise the
            // plain title is used.
            TitleBar windowTitle = m_window.WindowTitleBar;
            if (elementCount > 1)
                windowTitle.LocaliseTitle = "Inspector_WindowTitleMulti";
            else if (elementCount == 1 && !string.IsNullOrEmpty(_caption))
            {
                windowTitle.LocaliseTitle = "Inspector_WindowTitleArg";
                windowTitle.LocalisationArguments = new[] {_caption};
            }
            else
                windowTitle.LocaliseTitle = "Inspector_WindowTitle";
        }

        /// <summary>
        /// Removes a specified inspectable it's UI
        /// </summary>
        /// <param name="_element">Element being inspected</param>
        void RemoveInspectable(WeakReference<object> _element)
        {
            // Destroying the gadget runs the OnDestroyed handler set in AddElementLayout, which
            // removes the map entries.
            if (m_inspectableToUI.TryGetValue(_element, out var uiElement))
            {
                uiElement.Destroy();
            }
        }

        /// <summary>
        /// Clear all Inspectables being inspected
        /// </summary>
        void ClearInspector(bool _clearSelection)
        {
            // Clearing the selection also resets the generated layout count; undo context and
            // per-element gadgets are cleared in either case.
            if (_clearSelection)
            {
                m_currentSelection.Clear();
                m_generatedLayouts = 0;
            }
            UndoManager.ClearContext(this);
            
            // remove any single object inspectors
            foreach (var kvp in m_inspectableToUI.ToList())
            {
                // Runs on a copy, because each destroy handler removes entries from
                // m_inspectableToUI.
                RemoveInspectable(kvp.Key);
            }
        }

        /// <summary>
        /// Scheduled elements of the same type are coalesced into this layout. Every weak reference
        /// created here goes into the removal list, so destroying the layout removes the type entry
        /// and all its element entries. The new WeakReference keys never collide with existing
        /// ones.
        /// </summary>
        void AddElementLayout(GUIBase _layout, Type _type, object _element)
        {
            IList<WeakReference<object>> removal = new List<WeakReference<object>>(1);
            
            // Fuse any waiting elements
            var fuseElements = GetScheduledElementsForLayout(_type);
            if (fuseElements != null)
            {
                // Have to clear this ahead of this next call in case it generates another AddElementLayout (i.e. triggers OnRestore).
                ClearScheduledElementsForLayout(_type);

                try
                {
                    // A coalesce failure is logged and not rethrown; the elements are still
                    // recorded against the layout.
                    InspectorLayout.Coalesce(_layout, fuseElements.ToArray());
                }
                catch (Exception e)
                {
                    YYDebug.PrintException("Error while adding inspectable element", e);
                }
                
                // Keep a note of them in the dictionaries for removal
                foreach (var item in fuseElements)
                {
                    var newRef = new WeakReference<object>(item);
                    m_inspectableToUI.Add(newRef, _layout);
                    removal.Add(newRef);
                }
            }
            
            // Add new gadget
            m_inspectorPanel.AddChildGadget(_layout);

            // Lookup
            m_typeToInspectable[_type] = _layout;

            // Keep a note of it in the dictionaries for removal
            var weakRef = new WeakReference<object>(_element);
            m_inspectableToUI.Add(weakRef, _layout);
            removal.Add(weakRef);

            _layout.OnDestroyed += (thiss) =>
            {
                m_typeToInspectable.Remove(_type);
                foreach (var ele in removal)
                {
                    m_inspectableToUI.Remove(ele);
                }
            };
        }

        /// <summary>
        /// Creates the list for a type on first use and adds the element to it.
        /// </summary>
        void ScheduleElementForLayoutCompletion(Type _type, object _element)
        {
            IList<object> list;
            if (!m_scheduledForFusing.TryGetValue(_type, out list))
            {
                list = new List<object>(1);
                m_scheduledForFusing[_type] = list;
            }
            list.Add(_element);
        }
        void ClearScheduledElementsForLayout(Type _type)
        {
            m_scheduledForFusing.Remove(_type);
        }
        /// <summary>
        /// Returns null when nothing is waiting for that type.
        /// </summary>
        IList<object> GetScheduledElementsForLayout(Type _type)
        {
            IList<object> list;
            m_scheduledForFusing.TryGetValue(_type, out list);
            return list;
        }
        
        /// <summary>
        /// Writes an Inspector element with the window layout under "Window". resName is saved only
        /// when the first entry the set yields is a live ResourceBase whose name must be unique, so
        /// it can be found by name when loading.
        /// </summary>
        void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            var mainElem = _xmlDoc.CreateElement("Inspector");
            
            // save out selection?
            var selFirst = m_currentSelection.FirstOrDefault();
            ResourceBase resource = null;
            if (selFirst != null)
            {
                if(selFirst.TryGetTarget(out var targetResource))
                    resource = targetResource as ResourceBase;
            }
            
            if (resource != null && resource.NameMustBeUnique())
                mainElem.SetAttribute("resName", resource.name);

            var winInfo = new UserPrefs.WindowInfo(m_window, "Window", false, -1);
            winInfo.SaveLayout(_xmlDoc, mainElem);
            
            _layoutNode.AppendChild(mainElem);
        }

        /// <summary>
        /// Accepts only an element named "Inspector"; any other node is ignored, the window keeps
        /// its default geometry and nothing is selected.
        /// </summary>
        void LoadProjectLayout(XmlNode _xmlNode)
        {
            // Standard window layout
            if (_xmlNode is XmlElement == false || _xmlNode.LocalName != "Inspector")
                return;
            
            var mainElem = (XmlElement) _xmlNode;
            var resName = mainElem.GetAttribute("resName");
            
            var winInfo = new UserPrefs.WindowInfo("Window");
            // Geometry is applied only when the saved Window node loads.
            if (winInfo.LoadLayout(_xmlNode.SelectSingleNode("Window")) != null)
            {
                m_window.Left = winInfo.left;
                m_window.Top = winInfo.top;
                m_window.Width = winInfo.width;
                m_window.Height = winInfo.height;
            }
            
            Ide.RestoreDockState(m_window);
            
            // Show previous inspection - this has to be deferred until the resource list is complete...
            Action setInspection = () =>
            {
                // Looked up by name at call time, so a resource that no longer exists is not
                // selected.
                var selResource = ProjectManager.Current?.FindResourceByName(resName, null);
                if (selResource != null)
                {
                    InspectSelection(new List<object> {selResource});
                }
            };
                
            // defer call compared until after  resources have loaded.
            if (!string.IsNullOrEmpty(resName))
            {
                // With a project open the selection is restored at once; otherwise a one-time
                // handler removes itself and restores it after the project loads.
                if (ProjectManager.Current != null)
                {
                    setInspection();
                }
                else
                {
                    IDE.OnProjectLoaded += () =>
                    {
                        IDE.OnProjectLoaded.RemoveThis();
                        setInspection();
                    };
                }
            }
        }

        #region Commands
        
        [Function("close_inspector", "close_project_layout", "Close inspector", "function")]
        public void CloseInspector()
        {
            // Closes the window; when that destroys it, the OnDestroyed handler from CreateWindow
            // deactivates the module.
            if (m_window != null)
                m_window.Close();
        }

        #endregion Commands

        /// <summary>
        /// Finalizer runs skip the managed cleanup, and m_disposed makes repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~InspectorModule()
        {
            this.Dispose(false);
        }
        
        private void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
                return;

            m_disposed = true;

            if (_alsoManaged)
            {
                // Removes the same handlers CreateWindow added to the static events.
                InspectorManager.OnInspectorSelected -= InspectorSelected;
                InspectorManager.OnInspectorError -= InspectorError;
                InspectorManager.OnInspectorShowGadget -= InspectorShowGadget;
                UndoManager.OnUndoRedo -= OnUndoRedo;
                IDE.OnSystemFontsUpdated -= SystemFontsUpdated;

                if (m_errorWindows != null)
                {
                    // Runs on a copy because each destroyed dialog removes its own key.
                    foreach (var wnd in m_errorWindows.ToList())
                        wnd.Value.Destroy();

                    m_errorWindows = null;
                }

                m_multiInfoPanel?.Destroy();
                m_multiSelListBox?.Destroy();
                m_previewPanel?.Destroy();

                // Leaves the shared map of open inspectors; clearing TargetResId also stops
                // watching the resource.
                OpenEditors.Remove(this);
                TargetResId = null;
            }
        }

        /// <summary>
        /// Always returns a one-element array, which holds null when no resource is targeted.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new[] {TargetResId};
        }

        public string OpenCommand => "open_inspector";

        #region Search
        
        /// <summary>
        /// Fill colour for the band ClientRender draws behind the current match row.
        /// </summary>
        [CSS("search_bg_colour", "colour of search match background")] public CoreColour SearchBGColour
        { get; set; } = new CoreColour(0xFF393F20);

        /// <summary>
        /// Fill colour HighlightRender draws over the matched element gadget.
        /// </summary>
        [CSS("search_hi_colour", "colour of search match highlight")]
        public CoreColour SearchLabelColour
        { get; set; } = new CoreColour(0x4078FF00);
        
        /// <summary>
        /// Flattened searchable gadgets from the content tree, rebuilt by BuildSearchList.
        /// </summary>
        private List<IInspectorSearchable> m_searchElements= new List<IInspectorSearchable>();
        /// <summary>
        /// Last search term; InspectSelection runs it again after rebuilding the gadgets.
        /// </summary>
        private string m_searchTerm = string.Empty;
        
        
        /// <summary>
        /// One searchable gadget and its hits. Hits share a global numbering: element matches come
        /// first, then extras, starting at StartIndex. Example: StartIndex 5 with 2 elements and 3
        /// extras covers 5 and 6 for elements and 7 to 9 for extras.
        /// </summary>
        class SearchMatch
        {
            public IInspectorSearchable Item;
            public List<InspectorSearchElement> Elements;
            public List<object> ExtraMatches;
            public int StartIndex;
            public ICollapsiblePanel ParentCategory;

            public GUIBase RowGadget => Item as GUIBase;

            /// <summary>
            /// Returns the element's own row gadget for an in-range element index when it has one;
            /// extras and other indices fall back to the item itself.
            /// </summary>
            public GUIBase GetRowGadget(int _matchIndex)
            {
                if (Elements != null && _matchIndex >= 0 && _matchIndex < Elements.Count)
                {
                    var el = Elements[_matchIndex].RowGadget;
                    if (el != null)
                        return el;
                }

                return RowGadget;
            }

            public SearchMatch(IInspectorSearchable _item, List<InspectorSearchElement> _elements, List<object> _extras)
            {
                Item = _item;
                Elements = _elements;
                ExtraMatches = _extras;
            }

            public int MatchCount
            {
                get
                {
                    int ret = 0;
                    if (Elements != null)
                        ret += Elements.Count;
                    if (ExtraMatches != null)
                        ret += ExtraMatches.Count;
                    return ret;
                }
            }
            
            /// <summary>
            /// For a valid index exactly one output is set. Example: 2 elements and index 3 give no
            /// element and extra index 1; an index out of range gives null for both.
            /// </summary>
            public void GetSubMatch(int _matchIndex, out InspectorSearchElement _el, out object _occurrence)
            {
                // Occurrence is messy enough that there's not much point in returning a gadget.
                // you need the actual in order to identify how to change the ShowSearchMatch function, which will
                // do all the work.

                int elCount = Elements != null ? Elements.Count : 0;
                _el = ((_matchIndex) >= 0 && _matchIndex < elCount)
                    ? Elements[_matchIndex]
                    : null;

                int extraIndex = _matchIndex - elCount;
                _occurrence = null;
                if (ExtraMatches != null && extraIndex >= 0 && extraIndex < ExtraMatches.Count)
                {
                    _occurrence = ExtraMatches[extraIndex];
                }
            }
        }
        
        // Some values to indicate the state of the search
        private int m_searchIndex = -1;
        /// <summary>
        /// Set when content changes or the search box gains focus, telling BuildSearchList to walk
        /// the tree.
        /// </summary>
        private bool m_bRebuildSearch;
        
        TextBox m_searchbox;
        Label m_searchCountLabel;
        GUIBase m_highlightRenderGadget;
        /// <summary>
        /// Matches in tree order, each with its StartIndex; m_matchCount is the sum of their
        /// MatchCount.
        /// </summary>
        List<SearchMatch> m_searchMatches = new List<SearchMatch>();
        int m_matchCount;
        /// <summary>
        /// Derived from m_searchIndex by UpdateSearchMatch: the match holding that index and the
        /// index within it.
        /// </summary>
        SearchMatch m_currMatch;
        int m_matchIndex;
        
        /// <summary>
        /// Looks up the named search gadgets in the window layout and wires their events.
        /// </summary>
        private void InitSearchBar()
        {
            m_searchbox = m_window.FindGadget<TextBox>("search_box", true);
            var searchCancel = m_searchbox.FindGadget<Button>("search_cancel", true);
            var searchIcon = m_searchbox.FindGadget<Image>("search_icon", true);
            m_searchCountLabel = m_window.FindGadget<Label>("search_count_label", true);
            var searchPrev = m_window.FindGadget<Button>("search_prev", true);
            var searchNext = m_window.FindGadget<Button>("search_next", true);
            
            // Saves the starting text offset so it can be restored when the box is emptied; while
            // text is present the offset is 0, the icon is disabled and the cancel button enabled.
            var searchOffset = new GUIAlignmentInput(m_searchbox.TextHorizontalOffset);

            m_searchbox.OnTextChanged += (_value) =>
            {
                if (!string.IsNullOrEmpty(_value ))
                {
                    searchIcon.RequestDisabled = true;
                    searchCancel.RequestDisabled = false;
                    m_searchbox.TextHorizontalOffset = new GUIAlignmentInput(0, eGUIAlignmentMode.Relative, false);
                }
                else
                {
                    searchIcon.RequestDisabled = false;
                    searchCancel.RequestDisabled = true;
                    m_searchbox.TextHorizontalOffset = searchOffset;
                }
            };
            
            // Gaining focus marks the list for rebuilding, so gadgets that changed since the last
            // search are picked up.
            m_searchbox.OnFocus += (_focus) =>
            {
                if (_focus)
                    m_bRebuildSearch = true;
            };
                
            searchCancel.RequestDisabled = true;
            searchCancel.OnButtonClick += () => {
                m_searchbox.Text = string.Empty;
                UpdateSearch(m_searchbox.Text);
            };
            
            // Only the delayed text event runs the search; the immediate text event just switches
            // the icon, cancel button and offset.
            m_searchbox.OnDelayedTextChanged += (_value) =>
            {
                UpdateSearch(_value);
            };
            searchPrev.OnButtonClick += () =>
            {
                SearchNextPrev(false);
            };
            searchNext.OnButtonClick += () =>
            {
                SearchNextPrev(true);
            };
            
            // Keyboard shortcuts for search
            m_searchbox.OnKeyDown += (_key, _scanCode, _modifiers, _repeat) =>
            {
                // Up steps to the previous match and Down to the next.
                if(_key == global::Core.CoreOS.Input.Key.Up)
                    SearchNextPrev(false);
                else if(_key == global::Core.CoreOS.Input.Key.Down)
                    SearchNextPrev(true);

                return false;
            };
        }

        /// <summary>
        /// Runs once after the next layout pass, through a handler that removes itself. The gadget
        /// position is turned into coordinates relative to the first child layout of the inspector
        /// panel. The visible height is the clip height minus the content offset below the sticky
        /// panel.
        /// </summary>
        private void ScrollGadgetInView(GUIBase _gadget)
        {
            if (_gadget == null)
                return;
            
            // Defer until next frame, since a lot has to settle down first
            WindowManager.OnPostLayout += () =>
            {
                WindowManager.OnPostLayout.RemoveThis();
                
                // Scroll value is actually the layout since the panel only has one gadget, and panel sizes
                var layout = m_inspectorPanel?.ChildGadgets?.FirstOrDefault()?.Layout;
                if (layout != null && m_inspectorScrollPanel != null)
                {
                    var gadgetRect = _gadget.AbsoluteContentRect;
                    layout.ConvertScreenPositionToRelative(gadgetRect.x, gadgetRect.y, out var left, out var top);

                    // modify vertical first
                    float scroll = m_inspectorScrollPanel.VerticalScrollValue;
                    float vertSize = m_inspectorScrollPanel.RelativeClipRect.h - m_inspectorPanel.RelativeContentRect.y;
                    float bottom = scroll + vertSize;
                    // Example: scroll 100 and visible height 300 give bottom 400. A gadget at top
                    // 50 scrolls up to 50; a gadget at top 450 with height 40 ends at 490 > 400,
                    // so the target becomes 490 - 300 = 190.
                    if (top < scroll)
                    {
                        // Set and move upwards
                        m_inspectorScrollPanel.Scroll(eGUIDirection.Vertical, top);
                    }
                    else if ((top + gadgetRect.h) > bottom)
                    {
                        // Keep scrolling down as far as possible
                        float newScroll = top + gadgetRect.h - vertSize;
                        // constrain changes to maximum scroll level
                        newScroll = Math.Min(newScroll, m_inspectorScrollPanel.TotalScrollAreaRect.h - vertSize);
                        // Clamped to the largest valid scroll and then to the gadget's top, so a
                        // gadget taller than the view keeps its top edge visible. Example: top
                        // 450, height 500 and view 300 give 650, clamped to 450.
                        newScroll = Math.Min(newScroll, top);
                        newScroll = Math.Max(newScroll, 0);
                        m_inspectorScrollPanel.Scroll(eGUIDirection.Vertical, newScroll);

                        // Should adjust for overall size of panels, but edges should hopefully be visible
                    }
                }
            };
        }
        
        /// <summary>
        /// Fills the matched gadget's whole content area; it is attached to only one gadget at a
        /// time, by SetSearchHighlight.
        /// </summary>
        private void HighlightRender(TimeSpan _deltatime, rect _contentArea)
        {
            // render a box AROUND mathcing gadget
            Graphics.Scene.DrawQuad(
                _contentArea.x, _contentArea.y,
                _contentArea.w, _contentArea.h,
                SearchLabelColour);
        }

        /// <summary>
        /// Runs only when content or focus changes have marked the list, and only when the content
        /// root is attached to a parent.
        /// </summary>
        private void BuildSearchList()
        {
            // Build a flattened list of all the elements in a hierarchy
            if (!m_bRebuildSearch)
                return;
            
            var rootPanel = m_contentPanel;
            m_searchElements.Clear();
            if (rootPanel != null && rootPanel.parent != null)
            {
                rootPanel.TraverseGadgets(_g =>
                {
                    if (_g is IInspectorSearchable item && item is GUIBase)
                    {
                        // ignore any items with their parent categories closed
                        if (_g is ICollapsiblePanel cp && cp.PanelDeactivated)
                            return false;
                            
                        m_searchElements.Add(item);
                    }

                    return true;
                }, true);
            }
        }
        
        /// <summary>
        /// Resets the state and records the previous hit so the same position can be picked again.
        /// It then scans each searchable gadget for matches, giving each match a contiguous block
        /// of global indices.
        /// </summary>
        private void UpdateSearch(string _searchTerm)
        {
            // Search through the current inspector list to update results
            m_searchTerm = _searchTerm;
            
            // remove current target
            SetSearchHighlight(false);
            m_searchMatches.Clear();
            m_matchCount = 0;
            m_searchIndex = -1;

            // start over with new search box (match match to start)
            if (!string.IsNullOrWhiteSpace(_searchTerm))
            {
                // Capture the last search focus so it can be restored exactly...
                InspectorSearchElement currEl = null;
                object currOccurrence = null;
                if (m_currMatch != null)
                {
                    m_currMatch.GetSubMatch(m_matchIndex, out currEl, out currOccurrence);
                }
                
                BuildSearchList();

                foreach (var item in m_searchElements)
                {
                    List<InspectorSearchElement> elements = null;
                    List<object> extras = null;
                    
                    // Add basic match(s) to results
                    var curTerms = item.SearchElements;
                    if (curTerms != null)
                    {
                        elements = new List<InspectorSearchElement>();
                        foreach (var el in curTerms)
                        {
                            // Annoying hack: If there's a nested inspector, it assumes the term is this element
                            if (!(el.Gadget is IInspectorSearchable) || el.Gadget == item)
                            {
                                // Case-insensitive substring test. Terms belonging to a nested
                                // searchable gadget are skipped unless that gadget is the item
                                // itself, so a nested gadget's terms are counted only under its
                                // own entry.
                                if (el.Name.IndexOf(_searchTerm, StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    elements.Add(el);
                                }
                            }
                        }
                    }
                    
                    // See if we have any complex gadget matches
                    if (item is IInspectorSearchableEx itemEx)
                    {
                        // Extra matches from complex gadgets are added only when FindMatches
                        // returns a non-empty sequence.
                        var matches = itemEx.FindMatches(_searchTerm);
                        if (matches != null && matches.Any())
                        {
                            extras = matches.ToList();
                        }
                    }
                    
                    // Add if there's any match at all
                    if ((elements != null && elements.Any()) || extras != null)
                    {
                        // it's a match
                        var match = new SearchMatch(item, elements, extras);
                        // StartIndex is the running total, so blocks follow each other. Example:
                        // matches with 2 and 3 hits start at 0 and 2, giving a total of 5.
                        match.StartIndex = m_matchCount;
                        m_searchMatches.Add(match);
                        m_matchCount += match.MatchCount;

                        // Break out a lookup for the parent category
                        GUIBase end = ((item as GUIBase)?.parent);
                        ICollapsiblePanel parentCat = null;
                        // Walks up the parents toward the content root to find the nearest
                        // collapsible category; it stays null if there is none.
                        while (end != m_contentPanel && end != null)
                        {
                            parentCat = end as ICollapsiblePanel;
                            if (parentCat != null)
                                break;
                            
                            end = end.parent;
                        }
                        
                        match.ParentCategory = parentCat;

                        // select first match (or last match before change)
                        if (m_searchIndex == -1)
                        {
                            if (currEl != null && elements?.Any() == true)
                            {
                                // Restores the previous position by element name. When the name is
                                // not in this item's elements, continue skips the occurrence
                                // check, so m_searchIndex stays -1 and a later item can still
                                // match.
                                int recoIndex = elements.FindIndex((_el) =>
                                {
                                    return _el.Name == currEl.Name;
                                });
                                if (recoIndex == -1)
                                    continue;

                                m_searchIndex = match.StartIndex + recoIndex;
                            }
                            else if (currOccurrence != null && extras?.Any() == true)
                            {
                                // Text occurrences are matched by buffer position, and their
                                // global index comes after this item's element matches.
                                if (currOccurrence is Utils.SearchReplace.Occurrence textOcc)
                                {
                                    int recoIndex = extras.FindIndex((_m) =>
                                    {
                                        return _m is Utils.SearchReplace.Occurrence occ && occ.bufferPos == textOcc.bufferPos;
                                    });
                                    if (recoIndex != -1)
                                    {
                                        int offset = elements?.Count ?? 0;
                                        m_searchIndex = match.StartIndex + offset + recoIndex;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Show number of matches
            if (m_matchCount > 0)
            {
                // Without a restored position, the first match is selected.
                if (m_searchIndex < 0)
                    m_searchIndex = 0;
            }
            else
            {
                m_searchIndex = -1;
            }
            UpdateSearchMatch();
        }
        
        private void UpdateSearchMatch()
        {
            // Shows a one-based position over the total, such as "1/7" for index 0 of 7; no
            // matches shows "0/0" at half opacity.
            m_searchCountLabel.Caption = string.Format("{0}/{1}", m_searchIndex + 1, m_matchCount);
            m_searchCountLabel.ContentColour.alphaf = (m_matchCount == 0) ? 0.5f : 1.0f;
            
            // Scroll an item into view working backwards from match
            m_currMatch = null;
            if (m_searchIndex < 0)
                return;
            
            // Scans backwards for the last match whose StartIndex is at most the index. Example:
            // starts 0, 2 and 5 with index 4 select the second match, sub-index 2.
            for (int i = m_searchMatches.Count - 1; i >= 0; i--)
            {
                if (m_searchIndex >= m_searchMatches[i].StartIndex)
                {
                    m_currMatch = m_searchMatches[i];
                    m_matchIndex = m_searchIndex - m_currMatch.StartIndex;
                    break;
                }
            }

            if (m_currMatch != null)
            {
                SetSearchHighlight(true);
                
                // auto-expand category
                var cat = m_currMatch.ParentCategory;
                // Expands the category holding the match so the hit can be seen and scrolled to.
                if (cat != null)
                    cat.IsExpanded = true;

                ScrollGadgetInView(m_currMatch.GetRowGadget(m_matchIndex));
            }
        }

        /// <summary>
        /// Moves the current match ahead or behind by a limited amount
        /// </summary>
        /// <param name="_bNext">If true, advance the current selection; otherwise move it back.</param>
        private void SearchNextPrev(bool _bNext)
        {
            // Steps with wrap-around. Adding the count first keeps the dividend non-negative,
            // because C# % keeps the sign. Example: count 5, Prev from 0 gives (-1 + 5) % 5 = 4,
            // and Next from 4 gives 10 % 5 = 0.
            if (m_matchCount <= 0)
                return;
            
            SetSearchHighlight(false);

            // update with wrapping
            m_searchIndex += (_bNext ? 1 : -1);
            m_searchIndex = (m_searchIndex + m_matchCount) % m_matchCount;
            
            UpdateSearchMatch();
        }

        /// <summary>
        /// Always removes the old highlight hook and asks a complex item to hide its occurrence. It
        /// acts on the current m_currMatch, so callers turn the highlight off before that match
        /// changes. When asked to set, an element hit gets the render hook and an extra hit is
        /// shown by its item.
        /// </summary>
        private void SetSearchHighlight(bool _set)
        {
            if (m_highlightRenderGadget != null)
            {
                m_highlightRenderGadget.OnClientRender -= HighlightRender;
                m_highlightRenderGadget = null;
            }

            // revert previous special match
            var matchEx = m_currMatch?.Item as IInspectorSearchableEx;
            matchEx?.ShowSearchMatch(null);

            if (m_currMatch != null)
            {
                if (_set)
                {
                    m_currMatch.GetSubMatch(m_matchIndex, out var el, out var occurrence);
                    
                    // Highlight?
                    if (el != null)
                    {
                        m_highlightRenderGadget = el.Gadget;
                        if (m_highlightRenderGadget != null)
                        {
                            m_highlightRenderGadget.OnClientRender += HighlightRender;
                        }
                    }
                    // Special?
                    else if (occurrence != null && matchEx != null)
                    {
                        matchEx.ShowSearchMatch(occurrence);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a band across the full inspector panel width at the matched row's vertical
        /// position. Nothing is drawn when the row's category is collapsed, when there is no row
        /// gadget, or when the row is itself a category panel.
        /// </summary>
        private void ClientRender(TimeSpan _deltatime, rect _contentArea)
        {
            // show search match (background behind gadget's parent)
            var match = m_currMatch;
            if (match != null)
            {
                // make sure the category isn't closed!
                if (match.ParentCategory == null || match.ParentCategory.IsExpanded)
                {
                    var gadget = match.GetRowGadget(m_matchIndex);
                    if (gadget == null || gadget is ICollapsiblePanel)
                        return;
                    
                    var absRect = gadget.AbsoluteContentRect;

                    var layout = m_inspectorPanel?.ChildGadgets?.FirstOrDefault()?.Layout;
                    if (layout != null)
                    {
                        layout.ConvertScreenPositionToRelative(absRect.x, absRect.y, out var relX, out var relY);
                        var height = absRect.h;
                        
                        // span the render rect over the row
                        Graphics.Scene.DrawQuad(
                            _contentArea.x, relY,
                            _contentArea.w, height,
                            SearchBGColour);
                    }
                }
            }
        }
        
        #endregion Search
    }
}
