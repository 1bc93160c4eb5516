/*
 * Keeps the project's code breakpoints in a store grouped by document, copies them into open
 * code-editor documents, lists them in a dockable window and passes them to the debugger.
 * Breakpoints are loaded from a JSON file in the project's layout directory once the project has
 * loaded, and written back on shutdown with event sub-resources saved as list indices. Checkbox
 * toggles, store changes and resource deletions only record state: the changed-documents list, the
 * update flag and the deleted-resources set. The per-frame pre-process handler then prunes deleted
 * breakpoints and rebuilds the window's gadgets. While a debug session runs, store additions and
 * removals are forwarded to the debugger as script locations, and the debugger can request the
 * whole enabled set at any time. The static query methods work through the single static Instance,
 * and a second Initialise reuses that instance.
 */
namespace SolbeTec.Plugins.MiscPlugins;

using System;
using System.Collections.Generic;
using System.Xml;
using global::CorePlugins.Attributes;
using global::Core.CoreOS.Input;
using GMDebug;
using GUI;
using GUI.Gadgets;
using GUI.Styles;
using Resources;
using TextEditor;
using TextEditor.Preferences;
using global::Core.CoreOS.FileAPI;
using Core.Utils;
using Core.Utils.Preferences;
using FileAPI;
using Graphics;
using User.UserPrefs;
using Utils;
using static Utils.SearchReplace;
using Newtonsoft.Json;
using System.Linq;
using System.Text;
using FendaRen;
using TextStyle = TextEditor.Preferences.TextStyle;

//-----------------------------------------------------------------------------
// Module
//-----------------------------------------------------------------------------
[global::CorePlugins.Attributes.Module("Breakpoints Manager", "Handles all breakpoints")]
class BreakpointManager : IProvideIDE, IDisposable, KeyboardShortcuts.IShortcutContext
{
    /// <summary>
    /// Package handed in by Initialise and used for the window manager and dock state. When the
    /// module is activated again, the existing instance takes the newer package.
    /// </summary>
    private ModulePackage m_ide = null;
    private bool m_disposed = false;  // only dispose once! 

    /// <summary>
    /// Breakpoints window. It is null until ActivateWindow creates it, and null again after it is
    /// destroyed or closed, which makes UpdateGadgets return at once.
    /// </summary>
    private Window m_window = null;
    /// <summary>
    /// Scrolling content panel inside the window; its mouse events are forwarded to the breakpoint
    /// label under the pointer.
    /// </summary>
    private ScrollPanel m_panel = null;
    /// <summary>
    /// Stack holding one item gadget per breakpoint; it is destroyed and recreated on every
    /// UpdateGadgets call.
    /// </summary>
    private StackPanel m_breakpointContainer = null;
    private ContextMenu m_itemContextMenu = null;

    /// <summary>
    /// Set when a watched resource is deleted; the next pre-process pass prunes breakpoints and
    /// clears it.
    /// </summary>
    private bool m_bUpdateRequired = false;
    /// <summary>
    /// Resources reported deleted since the last prune, so several deletions in one frame are
    /// handled in a single UpdateBreakpoints pass.
    /// </summary>
    private HashSet<object> m_deletedResources = new HashSet<object>();
    /// <summary>
    /// Key prefix matched against changed preference names in OnPreferencesChanged; it is the same
    /// path as the Prefs attribute on TextSettings.
    /// </summary>
    private const string TextSettingsPref = "cloud.General Settings.Output Windows.Breakpoints";

    public ModulePackage Package { get { return m_ide; } }
    
    private GUIBase m_selectedItem = null;
    /// <summary>
    /// Moves the highlight: the previous item returns to black, the new one turns slate grey, and
    /// the selected breakpoint follows the gadget's Tag. Passing null clears both.
    /// </summary>
    private void SetSelectedItem(GUIBase _gadget)
    {
        if (m_selectedItem != null)
        {
            m_selectedItem.ContentColour = Core.Utils.Colour.NOALPHA_Black;
        }

        m_selectedItem = _gadget;
        m_selectedBreakpoint = _gadget?.Tag as BreakpointDef;
        if (m_selectedItem != null)
        {
            m_selectedItem.ContentColour = Core.Utils.Colour.SlateGrey;
        }
    }

    /// <summary>
    /// Kept apart from the gadget so the selection survives UpdateGadgets rebuilding every item;
    /// AddBreakpoint also sets it so a new breakpoint is highlighted after the rebuild.
    /// </summary>
    private BreakpointDef m_selectedBreakpoint;

    /// <summary>
    /// Set by Init and cleared by Shutdown; while it is null the static queries return null or
    /// false.
    /// </summary>
    public static BreakpointManager Instance { get; private set; }
    /// <summary>
    /// Returns the store's own list for the document, not a copy, so a caller that changes it
    /// changes the store. Returns null when there is no instance, no store or no entry for the
    /// document.
    /// </summary>
    public static List<BreakpointDef> GetBreakpointsForDocument(ResourceBase _docId)
    {
        if (Instance != null && Instance.m_breakpoints != null)
        {
            return Instance.m_breakpoints.GetBreakpointsForDocument(_docId);
        }

        return null;
    }

    /// <summary>
    /// Flattens every document's list into a new list that includes disabled breakpoints, so
    /// callers may sort it or remove from it freely.
    /// </summary>
    public static List<BreakpointDef> GetAllBreakpoints()
    {
        if (Instance != null && Instance.m_breakpoints != null)
        {
            return Instance.m_breakpoints.GetAll();
        }

        return null;
    }

    /// <summary>
    /// True only between a change being recorded and the next pre-process pass, which clears the
    /// changed-documents list.
    /// </summary>
    public static bool BreakpointsChangedForDocument(ResourceBase _docId)
    {
        return (
                Instance != null && 
                Instance.m_changedDocumentsList != null && 
                _docId != null && 
                Instance.m_changedDocumentsList.Find(x => x == _docId) != null
        );
    }
    
    public void Initialise(ModulePackage _ide)
    {
        // any restored layout?
        XmlNode xmlLayout = null;
        // When Params[0] is an XmlNode, it is a saved window layout that is restored into the
        // window.
        if (_ide.Params != null && _ide.Params.Length > 0)
        {
            xmlLayout = _ide.Params[0] as XmlNode;
        }
        // we only want one instance of this plugin
        if (Instance == null)
        {
            m_ide = _ide;
            // Init must come before ActivateWindow, because the window's first UpdateGadgets reads
            // the store through Instance.
            Init();

            if (xmlLayout != null)
            {
                ActivateWindow(xmlLayout);
            }

            // These debugger subscriptions are removed in Dispose, not in Shutdown.
            DebuggerManager.OnSessionStart.DoEveryTime(DebugSessionStarted);
            DebuggerManager.OnSessionStopped.DoEveryTime(DebugSessionEnded);
            DebuggerManager.OnRequestBreakpoints.DoEveryTime(DebuggerRequestedBreakpoints);
            // If a session is already running, its start event has already fired, so the store
            // hooks are attached here.
            if (IDE.Debugging)
            {
                DebugSessionStarted();
            }
        }
        else
        {
            // if an instance already exists, simple activate the plugin again
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            Instance.m_ide = _ide;
            Instance.ActivateWindow(xmlLayout, false);
        }
    }
    #region Debug Callback Handling
    
    /// <summary>
    /// Answers the debugger's request with every enabled breakpoint that converts to a location;
    /// disabled breakpoints and failed conversions are left out.
    /// </summary>
    private List<ScriptLocation> DebuggerRequestedBreakpoints()
    {
        var debuggerBreakpoints = new List<ScriptLocation>();
        var allBreakpoints = GetAllBreakpoints();
        foreach (var breakpoint in allBreakpoints)
        {
            if (breakpoint.Disabled)
            {
                continue;
            }
            var scriptLocation = BreakpointToScriptLocation(breakpoint);
            if (scriptLocation != null)
            {
                debuggerBreakpoints.Add(scriptLocation);
            }
        }

        return debuggerBreakpoints;
    }

    /// <summary>
    /// Builds the debugger location from the resource name, line and condition, with a type chosen
    /// from the resource's class plus event, moment or instance details. When the sub-resource does
    /// not fit the resource type, or the type is not handled, it breaks into an attached debugger,
    /// logs, and returns null.
    /// </summary>
    public static ScriptLocation BreakpointToScriptLocation(BreakpointDef _bp)
    {
        var debugBreak = new ScriptLocation(_bp.Resource.name, _bp.LineNumber);
        debugBreak.BreakCondition = _bp.Condition;
        if (_bp.Resource is GMScript)
        {
            debugBreak.Type = eScriptType.Script;
        }
        else
        if (_bp.Resource is GMTimeline)
        {
            debugBreak.Type = eScriptType.TimelineAction;
            // A moment sub-resource supplies its own moment value. An event sub-resource is looked
            // up in the timeline's moment list and its position is used instead.
            var moment = _bp.SubResource as GMMoment;
            if (moment != null)
            {
                debugBreak.MomentIndex = moment.moment;
            }
            var evnt = _bp.SubResource as GMEvent;
            if (evnt != null)
            {
                var momentList = (_bp.Resource as GMTimeline).momentList;
                if (momentList != null)
                {
                    moment = momentList.FirstOrDefault(_m => _m.evnt == evnt);
                    if (moment != null)
                    {
                        // Position in the list, not the moment value: if the event belongs to the
                        // third entry, MomentIndex becomes 2.
                        debugBreak.MomentIndex = momentList.IndexOf(moment);
                    }
                    else
                    {
                        YYDebug.BreakDebugger();
                        Log.WriteLine(eLog.Critical, "Failed to determine breakpoint type");
                        return null;
                    }
                }
                else
                {
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Critical, "Failed to determine breakpoint type");
                    return null;
                }
            }
        }
        else if (_bp.Resource is GMObject)
        {
            debugBreak.Type = eScriptType.Object;
            var evnt = _bp.SubResource as GMEvent;
            if (evnt != null)
            {
               // Event type and number identify the object event; collision events also carry the
               // other object's name.
               debugBreak.EventId = evnt.eventType;
               debugBreak.SubEventId = evnt.eventNum;
               if (evnt.collisionObjectId != null)
               {
                   debugBreak.CollisionObjName = evnt.collisionObjectId.name;
               }
            }
            else
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Failed to determine breakpoint type");
                return null;
            }
        }
        else if (_bp.Resource is GMRoom)
        {
            // With no sub-resource the breakpoint is in the room's creation code. Otherwise the
            // sub-resource must be a room instance, whose name picks its creation code.
            if (_bp.SubResource == null)
            {
                debugBreak.Type = eScriptType.RoomCreation;
            }
            else
            {
                debugBreak.Type = eScriptType.InstanceCreation;
                var instance = _bp.SubResource as GMRInstance;
                if (instance != null)
                {
                    debugBreak.InstanceName = instance.name;
                }
                else
                {
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Critical, "Failed to determine breakpoint type");
                    return null;
                }
            }
        }
        else if (_bp.Resource is GMExtension)
        {
            // Extension functions are reported as scripts named by their external name.
            var function = _bp.SubResource as GMExtensionFunction;
            debugBreak.Name = function.externalName;
            debugBreak.Type = eScriptType.Script;
        }
        else
        {
            YYDebug.BreakDebugger();
            Log.WriteLine(eLog.Critical, "Failed to determine breakpoint type");
            return null;
        }

        return debugBreak;
    }

    /// <summary>
    /// Store events reach the debugger only while a session runs; DebugSessionEnded detaches the
    /// same two handlers.
    /// </summary>
    private void DebugSessionStarted()
    {
        m_breakpoints.OnBreakpointRemoved.DoEveryTime(Debugging_BreakpointRemoved);
        m_breakpoints.OnBreakpointAdded.DoEveryTime(Debugging_BreakpointAdded);
    }

    /// <summary>
    /// Sends a newly stored breakpoint to the running debugger, whether or not it is disabled, when
    /// it converts to a location and someone listens.
    /// </summary>
    private void Debugging_BreakpointAdded(BreakpointDef _bp)
    {
        var scriptLocation = BreakpointToScriptLocation(_bp);
        if (scriptLocation != null && DebuggerManager.OnBreakpointAdded.HasListeners)
        {
            DebuggerManager.OnBreakpointAdded.Throw(scriptLocation);
        }
    }

    private void Debugging_BreakpointRemoved(BreakpointDef _bp)
    {
        // The breakpoint has already been taken out of the store; it is converted again to tell
        // the debugger which location to drop.
        var scriptLocation = BreakpointToScriptLocation(_bp);
        if (scriptLocation != null && DebuggerManager.OnBreakpointRemoved.HasListeners)
        {
            DebuggerManager.OnBreakpointRemoved.Throw(scriptLocation);
        }
    }

    private void DebugSessionEnded()
    {
        m_breakpoints.OnBreakpointRemoved.Remove(Debugging_BreakpointRemoved);
        m_breakpoints.OnBreakpointAdded.Remove(Debugging_BreakpointAdded);
    }
    #endregion

    #region Breakpoints data
    
    /// <summary>
    /// Breakpoints grouped by their DocResource, with at most one per line number in each list and
    /// weak events raised on add and remove.
    /// </summary>
    private class BreakpointStore
    {
        public delegate void BreakpointCallback(BreakpointDef _bp);
        /// <summary>
        /// SetupBreakpoints also reads this directly to push each list into its open document.
        /// </summary>
        internal Dictionary<ResourceBase, List<BreakpointDef>> m_map = new Dictionary<ResourceBase, List<BreakpointDef>>();
        public WeakEvent<BreakpointCallback> OnBreakpointAdded = new WeakEvent<BreakpointCallback>();
        public WeakEvent<BreakpointCallback> OnBreakpointRemoved = new WeakEvent<BreakpointCallback>();
        
        public bool Contains(BreakpointDef _bp)
        {
            // Searches every document's list by reference.
            return m_map.Any((_pair) => _pair.Value.Contains(_bp));
        }
        /// <summary>
        /// A breakpoint on a line that already has one is dropped without an event. A document's
        /// list is created on first use and stays in the map even when later emptied.
        /// </summary>
        public void Add(BreakpointDef _bp)
        {
            var docId = _bp.DocResource;
            if (!m_map.TryGetValue(docId, out var lineList))
            {
                lineList = new List<BreakpointDef>();
                m_map[docId] = lineList;
            }
            if (lineList.Find(x=>x.LineNumber == _bp.LineNumber) == null)
            {
                lineList.Add(_bp);
                if (OnBreakpointAdded.HasListeners)
                {
                    OnBreakpointAdded.Throw(_bp);
                }
            }
        }

        /// <summary>
        /// Includes disabled breakpoints by default; passing false keeps only the enabled ones.
        /// </summary>
        public List<BreakpointDef> GetAll(bool bIncludeDisabled = true)
        {
            var results = new List<BreakpointDef>();
            foreach (var breakpointList in m_map.Values)
            {
                foreach (var breakpoint in breakpointList)
                {
                    if (bIncludeDisabled || !breakpoint.Disabled)
                    {
                        results.Add(breakpoint);
                    }
                }
            }
           
            return results;
        }

        /// <summary>
        /// A null resource or an unknown document gives null, not an empty list.
        /// </summary>
        public List<BreakpointDef> GetBreakpointsForDocument( ResourceBase _res)
        {
            List<BreakpointDef> linesList = null;
            if (_res != null)
            {
                m_map.TryGetValue(_res, out linesList);
            }
            return linesList;
        }

        internal bool Remove(BreakpointDef _bp)
        {
            var docId = _bp.DocResource;
            // Removes by document and line number, so whatever breakpoint is stored on that line
            // is removed, and the event carries that stored one.
            return Remove(docId, _bp.LineNumber);
        }

        internal bool Remove(ResourceBase id, int _lineNumber)
        {
            // The find call with removal takes the entry out of the list before any listener hears
            // of it.
            var bp = Find(id, _lineNumber, true);
            if (bp != null)
            {
                if (OnBreakpointRemoved.HasListeners)
                {
                    OnBreakpointRemoved.Throw(bp);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans the document's list in order; with _bRemove the first match is also taken out of
        /// the list.
        /// </summary>
        public BreakpointDef Find(ResourceBase key, int _lineNumber, bool _bRemove = false)
        {
            if (m_map.TryGetValue(key, out var linesList))
            {
                for (int i = 0; i < linesList.Count; i++)
                {
                    var breakpoint = linesList[i];
                    if (breakpoint.LineNumber == _lineNumber)
                    {
                        if (_bRemove)
                        {
                            linesList.RemoveAt(i);
                        }

                        return breakpoint;
                    }
                }
            }

            return null;
        }
    }
    
    /// <summary>
    /// Documents whose breakpoints changed since the last pre-process pass; any entry here makes
    /// that pass rebuild the gadgets.
    /// </summary>
    private List<ResourceBase> m_changedDocumentsList = new List<ResourceBase>();

    private BreakpointStore m_breakpoints = null;

    private void Init()
    {
        // Instance and the store must be set before LoadBreakpoints, which ends in UpdateGadgets
        // and reads through GetAllBreakpoints.
        Instance = this;
       
        m_breakpoints = new BreakpointStore();
        if (IDE.IsProjectLoadingComplete)
        {
            LoadBreakpoints();
        }
        else
        {
            // While the project is still loading, loading waits for the project-loaded event,
            // once.
            IDE.OnProjectLoaded.DoOnce(()=> LoadBreakpoints());
        }

        WindowManager.OnPreProcess.DoEveryTime(BreakpointManager_OnPreProcess);
        TextEditorManager.TheCodeEditor.OnDocumentAdded.DoEveryTime(OnDocumentAdded);
        TextEditorManager.TheCodeEditor.OnBreakpointsUpdated.DoEveryTime(OnDocumentBreakpointsUpdated);
        Language.OnLanguageUpdated.DoEveryTime(BreakpointManager_OnLanguageUpdated);
    }

    private void OnDocumentAdded(Document _doc)
    {
        // assign any saved breakpoints to the document
        var bpList = GetBreakpointsForDocument(_doc.LookupId);
        // A document opened in the editor receives the stored breakpoints for its resource.
        SetBreakpointsForDocument(_doc, bpList);
    }

    private void SetBreakpointsForDocument(Document _doc, List<BreakpointDef> bpList)
    {
        // A null or empty list leaves the document untouched. Each line is sent with the
        // breakpoint's id so later line moves can be matched back.
        if (bpList != null && bpList.Count > 0)
        {
            var lines = new List<LineId>(bpList.Count);
            foreach (var bp in bpList)
            {
                lines.Add(new LineId(bp.LineNumber, bp.BreakpointId));
            }
            _doc.SetBreakpoints(lines);
        }
    }


    private void OnDocumentBreakpointsUpdated(Document _doc, List<LineId> _lines)
    {
        // document has been reloaded... setup breakpoints in the gadget..
        var bpList = GetBreakpointsForDocument(_doc.LookupId);
        List<BreakpointDef> toDelete = null;
        if (bpList != null)
        {
            foreach (var bp in bpList)
            {
                var line = _lines.Find(x => x.Id == bp.BreakpointId);
                if (line != null)
                {
                    bp.LineNumber = line.LineNum;
                }
                else
                {
                    if (toDelete == null)
                    {
                        toDelete = new List<BreakpointDef>(16);
                    }

                    toDelete.Add(bp);
                }
            }

            // Removal waits until after the loop, because removing from the list being enumerated
            // would throw.
            if (toDelete != null)
            {
                foreach (var bp in toDelete)
                {
                    bpList.Remove(bp);
                    bp.Resource.OnDestroyed -= OnBreakpointResourceDeleted;
                    if (bp.SubResource != null)
                    {
                        bp.SubResource.OnDestroyed -= OnBreakpointResourceDeleted;
                    }
                }
            }

            // The document is marked changed even when no line moved.
            AddToChangedDocuments(_doc.LookupId);
        }
    }

    /// <summary>
    /// Runs every frame. Pruning comes first because RemoveBreakpoint adds to the changed-documents
    /// list, so the same pass also rebuilds the gadgets for those removals.
    /// </summary>
    protected void BreakpointManager_OnPreProcess(TimeSpan _delta)
    {
        if (m_bUpdateRequired)
        {
            UpdateBreakpoints();
            m_bUpdateRequired = false;
        }

        if (m_changedDocumentsList.Count > 0)
        {
            m_changedDocumentsList.Clear();
            UpdateGadgets();
        }
    }

    private void AddToChangedDocuments(ResourceBase _id)
    {
        // Each document is kept at most once.
        if (!m_changedDocumentsList.Contains(_id))
        {
            m_changedDocumentsList.Add(_id);
        }
    }

    /// <summary>
    /// Creates the window on first use. Without a saved layout it is docked in a new tab of the
    /// bottom dock; otherwise the layout sets its placement. Focus is taken only when asked.
    /// </summary>
    private void ActivateWindow(XmlNode _layoutXml, bool _bFocus = false)
    {
        if (m_window == null)
        {
            CreateWindow();

            if (_layoutXml == null)
            {
                IDockContainer dock = m_ide.WindowManager.GetDock(eDockContainerType.eBottom);
                int tabIndex = dock.CreateTab("Breakpoints");
                dock.DockGadget(m_window, tabIndex, true);
            }
        }

        if (_layoutXml != null)
        {
            RestoreLayout(_layoutXml);
        }

        if (_bFocus)
        {
            m_ide.WindowManager.SetFocus(m_window, true);
        }
    }

    #endregion

    #region OutputWindowSettings

    public static void InitialisePreferences()
    {
        PreferencesManager.Register(typeof(OutputWindowSettings));
    }
    
    /// <summary>
    /// Replaced with the registered instance in CreateWindow and again on matching preference
    /// changes.
    /// </summary>
    static OutputWindowSettings Settings = new();
    
    class OutputWindowSettings
    {
        [Prefs("cloud.General Settings.Output Windows.Breakpoints", "Default Output Window Text Style", "BreakpointTextSettings", ePrefType.font, false)]
        public TextStyle TextSettings { get; set; }

        public OutputWindowSettings()
        {
            // Defaults to white text in the code editor's default font, and registers the style
            // with the style manager under a named key.
            TextSettings = new TextStyle(Core.Utils.Colour.White, CodeEditorColours.DefaultCodeFont, CodeEditorColours.DefaultCodeFontStyle, CodeEditorColours.DefaultCodeFontSize, CodeEditorColours.DefaultCodeFontAA);
            StyleManager.Set(TextSettings, "breakpoints_output_default");
        }
    }

    /// <summary>
    /// Applies the stored text style to a label. An aa value of 1 selects mono anti-aliasing and
    /// any other value normal; italic and bold map to the matching flag, and any other style to
    /// none.
    /// </summary>
    void UpdateLabelFont(Label _label)
    {
        var aa = Settings.TextSettings.aa == 1 ? eAntiAliasMode.Mono : eAntiAliasMode.Normal;
        var bold = eFontStyleFlags.None;

        if (Settings.TextSettings.style == FendaRen.Preferences.eFontStyle.italic)
        {
            bold = eFontStyleFlags.Italic;
        }
        else
        if (Settings.TextSettings.style == FendaRen.Preferences.eFontStyle.bold)
        {
            bold = eFontStyleFlags.Bold;
        }
        
        _label.SetFont(Settings.TextSettings.name, (float)Settings.TextSettings.size, aa, bold);
            
        _label.ContentColour = Settings.TextSettings.colour;
    }

    #endregion
        
    private void CreateWindow()
    {   
        // The settings are read, and changes are watched until Shutdown removes the handler.
        Settings = PreferencesManager.Get<OutputWindowSettings>();
        PreferencesManager.OnChange.DoEveryTime(OnPreferencesChanged);
        // create the window.
        var gadgets = m_ide.WindowManager.CreateLayout("OutputPanel");

        // The first gadget of the "OutputPanel" layout is the window.
        m_window = gadgets[0] as Window;

        m_window.LocaliseTitle = "Breakpoints";

        var contentPanel = new ScrollPanel();
        m_panel = contentPanel;

        contentPanel.ScrollPanelFlags = eScrollPanelFlags.None;

        // m_panel must already be set, because its mouse handlers are attached to it right away.
        HandlePanelMouseEvents();
        
        m_window.AddChildGadget(contentPanel);

        // make it visible..
        m_ide.WindowManager.AddWindow(m_window);

        m_window.OnDestroyed.DoEveryTime(OnWindowDestroyed);
        contentPanel.OnKeyDown.DoEveryTime(LabelKeyDownEvent);
        InitContextMenu();

        // First fill of the list; later fills come from the pre-process pass and from language
        // updates.
        UpdateGadgets();

        // register with the user prefs to save it's position when the project is closed.
        User.UserPrefs.ProjectLayout.RegisterForSave(m_window, this, SaveLayout, "open_breakpoint_mgr");
    }

    /// <summary>
    /// On the first change whose name contains the text-settings key, the settings are reloaded and
    /// every existing label is restyled. Later changes in the same batch are not looked at.
    /// </summary>
    private void OnPreferencesChanged(List<string> _changes)
    {
        // check our settings and update if necessary
        foreach (var change in _changes)
        {
            if (change.Contains(TextSettingsPref))
            {
                Settings = PreferencesManager.Get<OutputWindowSettings>();
                lock (m_breakpointContainer)
                {
                    foreach (var gadget in m_breakpointContainer.StackedGadgets)
                    {
                        var label = gadget.FindGadget<Label>("bp_label");
                        if (label != null)
                        {
                            UpdateLabelFont(label);
                        }
                    }
                }

                break;
            }
        }
    }

    /// <summary>
    /// Clearing m_window lets the next ActivateWindow create a fresh window and stops UpdateGadgets
    /// from building into a destroyed one.
    /// </summary>
    void OnWindowDestroyed( GUIBase _g )
    {
        if (m_window != null)
        {
            m_window.OnDestroyed.Remove( OnWindowDestroyed );
        }
        m_window = null;
    }

    private void InitContextMenu()
    {
        // The menu comes from its own layout and is attached to each label in UpdateGadgets.
        var gadgets = m_ide.WindowManager.CreateLayout("BreakpointItemContextMenu");

        m_itemContextMenu = gadgets[0] as ContextMenu;

        InitMenuEntry("menu_bp_delete", DeleteSelectedBreakpoint);
        InitMenuEntry("menu_bp_goto_code", GotoSelectedBreakpointCode);
    }

    /// <summary>
    /// A missing entry gets no handler, and null is returned.
    /// </summary>
    MenuEntry InitMenuEntry(string _menuEntryId, ButtonClick _callback)
    {
        MenuEntry entry = m_itemContextMenu.RetrieveEntry(_menuEntryId);
        if (entry != null)
        {
            entry.OnButtonClick.DoEveryTime(_callback);
        }
        return entry;
    }

    /// <summary>
    /// Acts on the item chosen by mouse-down; without a selection nothing happens.
    /// </summary>
    private void DeleteSelectedBreakpoint()
    {
        if (m_selectedItem != null)
        {
            var bp = m_selectedItem.Tag as BreakpointDef;
            if (bp != null)
            {
                RemoveBreakpoint(m_breakpoints, bp);
            }
        }
    }

    void GotoSelectedBreakpointCode()
    {
        if (m_selectedItem != null)
        {
            var bp = m_selectedItem.Tag as BreakpointDef;
            if (bp != null)
            {
                NavigateToBreakpoint(bp);
            }
        }
    }

    /// <summary>
    /// Only breakpoints with a resource are stored, and SetupBreakpoint first hooks their deletion
    /// and caches the name. An open document then gets the line together with the breakpoint id.
    /// </summary>
    void AddBreakpoint(BreakpointStore _store, BreakpointDef _bp)
    {
        if (SetupBreakpoint(_bp))
        {
            _store.Add(_bp);
            AddToChangedDocuments(_bp.DocResource);
            m_selectedBreakpoint = _bp;
            // tell the document editor..
            var doc = TextEditorManager.TheCodeEditor.GetDocument(_bp.DocResource);
            if (doc != null)
            {
                doc.AddBreakpoint(new LineId(_bp.LineNumber, _bp.BreakpointId));
            }
        }
    }

    /// <summary>
    /// Returns false when the store has nothing on that document line. Otherwise it marks the
    /// document changed, detaches the destroy handlers and tells the open document to drop the id.
    /// </summary>
    bool RemoveBreakpoint(BreakpointStore _store, BreakpointDef _bp)
    {
        if (_store.Remove(_bp))
        {
            AddToChangedDocuments(_bp.DocResource);
            
            _bp.Resource.OnDestroyed -= OnBreakpointResourceDeleted;
            if (_bp.SubResource != null)
            {
                _bp.SubResource.OnDestroyed -= OnBreakpointResourceDeleted;
            }

            // update breakpoint in the documentEditor...
            Document doc = TextEditorManager.TheCodeEditor.GetDocument(_bp.DocResource);
            if (doc != null)
            {
                doc.RemoveBreakpoint(_bp.BreakpointId);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Delete removes the selected item's breakpoint. The method always returns false.
    /// </summary>
    private bool LabelKeyDownEvent(Key _key, global::Core.CoreOS.Input.Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
    {
        if (_key == Key.Delete)
        {
            if (m_selectedItem != null)
            {
                var bp = m_selectedItem.Tag as BreakpointDef;
                RemoveBreakpoint(m_breakpoints, bp);
            }
        }
        return false;
    }

    [PluginFunction("showbreakpoints", "show_breakpoints_window", "open/focus the breakpoints window")]
    public void ShowBreakpointsWindow()
    {
        ActivateWindow(null, true);
    }

    [PluginFunction("toggle_a_breakpoint", "toggle_breakpoint", "toggle a breakpoint")]
    public void ToggleBreakpoint(string _document, ResourceBase _resource, ResourceBase _subresource, int _lineNum )
    {
        // Looks up the sub-resource when given, else the resource, at that line; it adds a
        // breakpoint when none is found and otherwise removes the one found.
        var resourceToUse = _subresource?? _resource;
            var breakpoint = m_breakpoints.Find(resourceToUse, _lineNum);
        if (breakpoint == null)
        {
            breakpoint = new BreakpointDef(_document, _resource, _subresource, _lineNum);
            AddBreakpoint(m_breakpoints, breakpoint);
        }
        else
        {
            RemoveBreakpoint(m_breakpoints, breakpoint);
        }
    }

    [PluginFunction("set_a_breakpoint", "set_breakpoint", "set a breakpoint")]
    public void SetBreakpoint(string _document, ResourceBase _resource, ResourceBase _subresource, int _lineNum)
    {
        // Like ToggleBreakpoint but never removes; when both resources are null it does nothing.
        var id = _subresource ?? _resource;
        if (id != null)
        {
            var breakpoint = m_breakpoints.Find(id, _lineNum);
            if (breakpoint == null)
            {
                breakpoint = new BreakpointDef(_document, _resource, _subresource, _lineNum);
                AddBreakpoint(m_breakpoints, breakpoint);
            }
        }
    }

    [PluginFunction("delete_breakpoints_for_file", "delete_breakpoints_file", "delete all breakpoints in a file")]
    public void DeleteFileBreakpoints(ResourceBase _resource, ResourceBase _subresource)
    {
        var id = _subresource ?? _resource;
        var bpList = m_breakpoints.GetBreakpointsForDocument(id);
        if (bpList != null)
        {
            // Iterates a copy, since each RemoveBreakpoint takes the entry out of this same store
            // list.
            foreach (var bp in bpList.ToList())
            {
                RemoveBreakpoint(m_breakpoints, bp);
            }
        }
    }

    /// <summary>
    /// Rebuilds the whole list: the old container is destroyed and one item per breakpoint is
    /// created from the "breakpoint_item" layout. The item's Tag and the breakpoint's Gadget link
    /// the two, which the panel's hit test relies on.
    /// </summary>
    private void UpdateGadgets()
    {
        if (m_window == null)
        {
            return;
        }

        if (m_breakpointContainer != null)
        {
            m_breakpointContainer.Destroy();
        }

        m_breakpointContainer = new StackPanel();
        m_breakpointContainer.StackOrder = eStackOrder.TopToBottom;
        m_breakpointContainer.Top = GUIMeasurement.NativePixels(0);
        m_breakpointContainer.ResizeMode = eStackPanelResizeMode.ResizeWidth;
        
        m_panel.AddChildGadget(m_breakpointContainer);
        
        var allBreakpoints = GetAllBreakpoints();
        // Sorted with BreakpointDef.CompareTo; the panel's hit test sorts the same way so
        // positions line up.
        allBreakpoints.Sort((a,b) => a.CompareTo(b));
        // create new gadgets for each resource
        foreach (var breakpoint in allBreakpoints)
        {
            breakpoint.Name = GetBreakpointName(breakpoint);
            string breakpointInfo = string.Format(Language.GetString("BreakpointManager_Info"), breakpoint.Name, breakpoint.LineNumber + 1);
            var gadgets = m_ide.WindowManager.CreateLayout("breakpoint_item");
            var breakpointItem = gadgets[0] as GUIBase;
            breakpointItem.Tag = breakpoint;
            m_breakpointContainer.AddChildGadget(breakpointItem);

            // let's configure our pretty breakpoint item gadget..
            var checkbox = breakpointItem.FindGadget<CheckBox>("bp_checkbox");
            Label label = breakpointItem.FindGadget<Label>("bp_label");
            UpdateLabelFont(label);
            breakpoint.Gadget = label;
            checkbox.Checked = !breakpoint.Disabled;
            label.Caption = breakpointInfo;
            if (m_itemContextMenu != null)
            {
                m_itemContextMenu.AttachToGadget(label, true);
            }
            // Toggling the checkbox flips Disabled and marks the document changed, so the next
            // pre-process pass rebuilds the list.
            checkbox.OnUpdated.DoEveryTime((bool _checked) =>
            {
                breakpoint.Disabled = !_checked;
                m_changedDocumentsList.Add(breakpoint.DocResource);
            });

            // double left click to navigate the resource
            label.HandleMouseEvents = true;
            label.OnMouseLeftDoubleClick.DoEveryTime((float a, float b, Core.Utils.eMouseButtons c) =>
            {
                NavigateToBreakpoint(breakpoint);
                return;
            });

            label.OnKeyDown.DoEveryTime(LabelKeyDownEvent);
                
            label.OnMouseDown.DoEveryTime((float a, float b, Core.Utils.eMouseButtons c) =>
            {
                SetSelectedItem(breakpointItem);
                return;
            });
        }

        var stkBreakpointGadgets = m_breakpointContainer.StackedGadgets;
        GUIBase selectedBreakpoint = null;
        if (m_selectedBreakpoint != null)
        {
            // The selection is restored by matching the kept breakpoint against the new items'
            // tags. No match gives null, which clears the selection.
            selectedBreakpoint = stkBreakpointGadgets.Find(_g => (_g.Tag as BreakpointDef) == m_selectedBreakpoint);
        }
        // With no breakpoints, a localised help label fills the list.
        if (allBreakpoints.Count == 0)
        {
            Label lbl = new Label("Breakpoint Help");
            lbl.MarginLeft = GUIMeasurement.NativePixels(3);
            lbl.LocalisationCaption = "Breakpoint_Help";
            UpdateLabelFont(lbl);
            m_breakpointContainer.AddChildGadget(lbl);
        }
        SetSelectedItem(selectedBreakpoint);
    }

    private void HandlePanelMouseEvents()
    {
        // Walks the breakpoints in the same sorted order as UpdateGadgets. A label owns the range
        // from its top to the next label's top, and the last label the range down to its own
        // bottom; a later match overwrites an earlier one. With tops 0, 20 and 40 and a last
        // height of 18, y 25 picks the second label, y 20 also picks the second, and y 60 picks
        // none.
        Func<float, GUIBase> getSelectedGadget = (float _y) =>
        {
            GUIBase clicked = null;
            var allBreakpoints = GetAllBreakpoints();
            allBreakpoints.Sort((a, b) => a.CompareTo(b));
            for (int i = 0; i < allBreakpoints.Count; ++i)
            {
                var breakpoint = allBreakpoints[i];
                if (_y >= breakpoint.Gadget.AbsoluteContentRect.y)
                {
                    float lowerBound;
                    if (i < allBreakpoints.Count-1)
                    {
                        lowerBound = allBreakpoints[i+1].Gadget.AbsoluteContentRect.y;
                    }
                    else
                    {
                        lowerBound = breakpoint.Gadget.AbsoluteContentRect.y + breakpoint.Gadget.AbsoluteContentRect.h;
                    }

                    if (_y <= lowerBound)
                    {
                        clicked = breakpoint.Gadget;
                    }
                }
            }

            return clicked;
        };

        m_panel.OnMouseDown.DoEveryTime((float _mx, float _my, Core.Utils.eMouseButtons _buttons) =>
        {
            // The panel-local y is made absolute for the hit test, then made relative to the
            // chosen label before forwarding.
            float realY = _my + m_panel.AbsoluteContentRect.y;
            var clickedResource = getSelectedGadget(realY);
            if (clickedResource != null)
            {
                // let the gadget handle it!
                float realMy = realY - clickedResource.AbsoluteContentRect.y;
                clickedResource.MouseDown(_mx,realMy, _buttons);
            }
        });
        m_panel.OnMouseUp.DoEveryTime((float _mx, float _my, Core.Utils.eMouseButtons _buttons) =>
        {
            float realY = _my + m_panel.AbsoluteContentRect.y;
            var clickedResource = getSelectedGadget(realY);
            if (clickedResource != null)
            {
                // let the gadget handle it!
                float realMy = realY - clickedResource.AbsoluteContentRect.y;
                clickedResource.MouseUp(_mx,realMy, _buttons);
            }
        });
    }

    /// <summary>
    /// Opens the breakpoint's code through the search-result navigator at its line and character 0.
    /// Rooms with a sub-resource open instance creation code, otherwise room creation code. For
    /// other resource types no case matches, and navigation happens only if the result's type is
    /// not NONE.
    /// </summary>
    private void NavigateToBreakpoint(BreakpointDef _bp)
    {
        Result result = new Result();

        var type = _bp.Resource;
        switch (type)
        {
            case GMScript:
                result.type = ResultType.SCRIPT;
                break;
            case GMObject:
                result.type = ResultType.OBJECT;
                break;
            case GMTimeline:
                result.type = ResultType.TIMELINE;
                break;
            case GMRoom:
                if (_bp.SubResource != null)
                {
                    result.type = ResultType.ROOM_INST;
                }
                else
                {
                    result.type = ResultType.ROOM_CODE;
                }

                break;
        }

        if (result.type != ResultType.NONE)
        {
            result.lineNum = _bp.LineNumber;
            result.charNum = 0;
            result.resource = _bp.Resource;
            result.subresource = _bp.SubResource;
            SearchReplace.Open(result);
        }
    }

    [PluginFunction("close_breakpoint_manager", "close_project_layout", "Close the breakpoint manager")]
    public void OnCloseProject()
    {
        Shutdown();
    }

    /// <summary>
    /// Saves before anything is torn down. Clearing Instance makes the static queries return null
    /// and stops a second run; the debugger subscriptions remain until Dispose.
    /// </summary>
    private void Shutdown()
    {
        if (Instance != null)
        {
            SaveBreakpoints();

            if (m_itemContextMenu != null)
            {
                m_itemContextMenu.Destroy();
            }

            if (m_window != null )
            {
                m_window.Close();
                m_window = null;
            }

            Instance = null;

            WindowManager.OnPreProcess.Remove(BreakpointManager_OnPreProcess);
            TextEditorManager.TheCodeEditor.OnDocumentAdded.Remove(OnDocumentAdded);
            TextEditorManager.TheCodeEditor.OnBreakpointsUpdated.Remove(OnDocumentBreakpointsUpdated);
            Language.OnLanguageUpdated.Remove(BreakpointManager_OnLanguageUpdated);
            PreferencesManager.OnChange.Remove(OnPreferencesChanged);
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }
    }

    /// <summary>
    /// Writes each event sub-resource as its index in the object's event list or the timeline's
    /// moment list, clearing SubResource and setting EventIndex on the live breakpoint itself. A
    /// breakpoint whose event index cannot be found is left out of the file. Write errors are
    /// logged, not thrown.
    /// </summary>
    private void SaveBreakpoints()
    {
        var filename = GetBreakpointFilename();
        var breakpointArray = m_breakpoints.GetAll();
        // convert any runtime objects to their relevant gm type:
        var newArray = new List<BreakpointDef>();
        foreach (var breakpoint in breakpointArray)
        {
            var ev = breakpoint.SubResource as GMEvent;
            if (ev != null)
            {
                var obj = breakpoint.Resource as GMObject;

                int newIndex = -1;
                if (obj != null)
                {
                    newIndex = obj.eventList.IndexOf(ev);
                }
                else
                {
                    var timeline = breakpoint.Resource as GMTimeline;
                    if (timeline != null)
                    {
                        newIndex = timeline.momentList.FindIndex(_m => _m.evnt == ev);
                    }
                }

                if (newIndex != -1)
                {
                    breakpoint.SubResource = null;
                    breakpoint.EventIndex = newIndex;
                    newArray.Add(breakpoint);
                }
            }
            else
            {
                newArray.Add(breakpoint);
            }
        }

        var breakpointList = new BreakpointList(newArray);

        try
        {
            var json = JsonConvert.SerializeObject(breakpointList, Newtonsoft.Json.Formatting.Indented);
            FileSystem.WriteText(filename, json, eFileMode.Create);
        }
        catch (Exception ex)
        {
            Log.WriteLine(eLog.Critical, "BreakpointManager:Error saving data:{0}", ex.Message);
        }
    }

    private string GetBreakpointFilename()
    {
        // The file is breakpoints.json in the per-project layout directory of the current project
        // file.
        var projectFilename = MacroExpansion.Expand("${project_full_filename}");
        var breakpointFileName = User.UserPrefs.ProjectLayout.GetLayoutDirectory(projectFilename);
        breakpointFileName = RalvoVel.Combine(breakpointFileName, "breakpoints.json");
        return breakpointFileName;
    }

    /// <summary>
    /// Reads the file synchronously; on a read error the text stays null and nothing is loaded. A
    /// null resource, or a saved event index that cannot be resolved, drops the breakpoint.
    /// </summary>
    private void LoadBreakpoints()
    {
        var filename = GetBreakpointFilename();
        string json = null;
        BreakpointList breakpointList = null;
        FileSystem.ReadText(
            filename,
            (_data, _userdata) => { json = (string)_data; },
            (_err, _msg, _userdata) => { }).wait();

        if (!string.IsNullOrEmpty(json))
        {
            try
            {
                breakpointList = JsonConvert.DeserializeObject<BreakpointList>(json);
                
                // check if any if the breakpoints were cutdown to save memory.
                var breakpoints = new List<BreakpointDef>();
                foreach (var bp in breakpointList.Breakpoints)
                {
                    var resource = bp.Resource;
                    if (resource != null)
                    {
                        if (bp.EventIndex >= 0)
                        {
                            // load the event object for this resource instance
                            ResourceBase newSubResource = null;
                            
                            var objRes = resource as GMObject;
                            if (objRes != null)
                            {
                                // An index at or past the end of the list drops the breakpoint;
                                // EventIndex 3 on an object with five events takes eventList[3].
                                if (bp.EventIndex < objRes.eventList.Count())
                                {
                                    newSubResource = objRes.eventList[bp.EventIndex];
                                }
                            }
                            else
                            {
                                var timelineRes = resource as GMTimeline;
                                if (timelineRes != null)
                                {
                                    if (bp.EventIndex < timelineRes.momentList.Count())
                                    {
                                        newSubResource = timelineRes.momentList[bp.EventIndex].evnt;
                                    }
                                }
                            }
                            if (newSubResource != null)
                            {
                                bp.SubResource = newSubResource;
                                breakpoints.Add(bp);
                            }
                        }
                        else  if (bp.SubResource == null || bp.SubResource != null)
                        {
                            breakpoints.Add(bp);
                        }
                    }
                }

                breakpointList.Breakpoints = breakpoints;
            }
            catch (Exception ex)
            {
                // Parse errors are logged and do not propagate.
                Log.WriteLine(eLog.Critical, "Failed to read breakpoints file '{0}' with error:{1}", filename, ex.Message);
            }
        }

        if (breakpointList != null)
        {
            SetupBreakpoints(breakpointList);
        }
    }

    /// <summary>
    /// AssignId gives each loaded breakpoint a fresh id so it cannot collide with ids already
    /// handed to documents. Adding goes through the store, so a second breakpoint on the same
    /// document line is dropped. Each open document then gets its list, and the window is rebuilt.
    /// </summary>
    void SetupBreakpoints(BreakpointList bplist)
    {
        var breakpointDefList = SetupBreakpoints(bplist.Breakpoints);
        // to prevent duplicates.. we'll assign new ids manually
        foreach (var bp in breakpointDefList)
        {
            bp.AssignId();
            m_breakpoints.Add(bp);
        }

        // setup breakpoints in the gadgets:
        foreach (var pair in m_breakpoints.m_map)
        {
            var key = pair.Key;
            var document = TextEditorManager.TheCodeEditor.GetDocument(key);
            if (document != null)
            {
                SetBreakpointsForDocument(document, pair.Value);
            }
        }
        
        // update the gadgets.
        UpdateGadgets();
    }

    /// <summary>
    /// Returns the breakpoints whose setup succeeded, which are the ones with a resource.
    /// </summary>
    List<BreakpointDef> SetupBreakpoints(List<BreakpointDef> _breakpoints)
    {
        var deletedBreakpointList = new List<BreakpointDef>();
        foreach (var breakpoint in _breakpoints)
        {
            if (SetupBreakpoint(breakpoint))
            {
                deletedBreakpointList.Add(breakpoint);
            }
        }
        return deletedBreakpointList;
    }

    /// <summary>
    /// Subscribes to deletion of the resource and of any sub-resource, then caches the display
    /// name; a null resource returns false.
    /// </summary>
    bool SetupBreakpoint(BreakpointDef bp)
    {
        if (bp.Resource != null)
        {
            bp.Resource.OnDeleted += OnBreakpointResourceDeleted;
            if (bp.SubResource != null)
            {
                bp.SubResource.OnDeleted += OnBreakpointResourceDeleted;
            }
            bp.Name = GetBreakpointName(bp);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Only records the deletion; pruning waits for the pre-process pass.
    /// </summary>
    void OnBreakpointResourceDeleted(object _sender)
    {
        m_deletedResources.Add(_sender);
        m_bUpdateRequired = true;
    }

    /// <summary>
    /// Removes every stored breakpoint whose resource is null or whose resource or sub-resource was
    /// reported deleted, then empties the set. GetAll returns a copy, so removing during the loop
    /// is allowed.
    /// </summary>
    private void UpdateBreakpoints()
    {
        Action<BreakpointStore, List<BreakpointDef>> removeIfDeleted = (_store, _list) =>
        {
            foreach (var bp in _list)
            {
                bool bValid = false;
                if (bp.Resource != null)
                {
                    if (bp.SubResource == null)
                    {
                        bValid = !m_deletedResources.Contains(bp.Resource);
                    }
                    else
                    {
                        bValid = !m_deletedResources.Contains(bp.Resource) && !m_deletedResources.Contains(bp.SubResource);
                    }
                }

                if (!bValid)
                {
                    RemoveBreakpoint(_store, bp);
                }
            }
        };

        removeIfDeleted(m_breakpoints, m_breakpoints.GetAll());
        m_deletedResources.Clear();
    }

    /// <summary>
    /// Uses exact type comparison, so subclasses and other resource types such as extensions get an
    /// empty name. A room with a sub-resource that is not a GMRInstance also keeps the empty name.
    /// </summary>
    private string GetBreakpointName(BreakpointDef _bp)
    {
        string bpName = string.Empty;

        if (_bp.Resource.GetType() == typeof(GMScript))
        {
            bpName = string.Format(Language.GetString("BreakpointManager_Script"), _bp.Resource.name);
        }
        else if (_bp.Resource.GetType() == typeof(GMObject))
        {
            var evnt = _bp.SubResource as GMEvent;
            var eventDesc = evnt != null ? ResourcesHelper.GetLocalisedShortName(evnt) : Language.GetString("BreakpointManager_UnknownEvent");
            bpName = string.Format(Language.GetString("BreakpointManager_Object"), _bp.Resource.name, eventDesc);
        }
        else if (_bp.Resource.GetType() == typeof(GMTimeline))
        {
            var moment = _bp.SubResource as GMEvent;
            var momentDesc = moment != null ? moment.eventNum.ToString() : Language.GetString("BreakpointManager_UnknownMoment");
            bpName = string.Format(Language.GetString("BreakpointManager_Timeline", _bp.Resource.name, momentDesc));
        }
        else if (_bp.Resource.GetType() == typeof(GMRoom))
        {
            // get the correct filename
            if (_bp.SubResource == null)
            {
                bpName = string.Format(Language.GetString("BreakpointManager_RoomCode", _bp.Resource.name));
            }
            else
            {
                var instance = _bp.SubResource as GMRInstance;
                if (instance != null)
                {
                    bpName = string.Format(Language.GetString("BreakpointManager_RoomInstance", _bp.Resource.name, instance.name));
                }
            }
        }

        return bpName;
    }

    /// <summary>
    /// Rebuilds so the localised captions pick up the new language.
    /// </summary>
    protected void BreakpointManager_OnLanguageUpdated()
    {
        UpdateGadgets();
    }

    /// <summary>
    /// Writes the window's placement into the project layout; it is called through the registration
    /// made in CreateWindow.
    /// </summary>
    protected void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
    {
        WindowInfo winInfo = new WindowInfo(m_window, "Window");
        winInfo.SaveLayout(_xmlDoc, _layoutNode);
    }

    /// <summary>
    /// Applies the saved position and size when the node loads, then restores the docking state
    /// either way.
    /// </summary>
    protected void RestoreLayout(XmlNode xmlNode)
    {
        WindowInfo winInfo = new("Window");
        if (winInfo.LoadLayout(xmlNode) != null)
        {
            m_window.Left = winInfo.left;
            m_window.Top = winInfo.top;
            m_window.Width = winInfo.width;
            m_window.Height = winInfo.height;
        }
        m_ide.RestoreDockState(m_window);
    }

    #region IDisposable interface 
    public void Dispose()
    {
        Dispose(true);
        // Use GC.SupressFinalize to prevent the object's finalize method from 
        // subsequently being called 
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The debugger subscriptions are removed only on an explicit Dispose; the finalizer path only
    /// sets the flag.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!this.m_disposed)
        {
            if (disposing)
            {
                // remove event handlers 
                DebuggerManager.OnSessionStart.Remove(DebugSessionStarted);
                DebuggerManager.OnSessionStopped.Remove(DebugSessionEnded);
                DebuggerManager.OnRequestBreakpoints.Remove(DebuggerRequestedBreakpoints);
            }
            // Indicate that the instance has been disposed. 
            m_disposed = true;
        }
    }


    ~BreakpointManager()
    {
        Dispose(false);
    }

    #endregion
}
