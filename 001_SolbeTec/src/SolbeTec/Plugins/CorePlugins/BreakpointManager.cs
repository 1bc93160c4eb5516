/*
 * Keeps the IDE's breakpoints in step across the code editor, a dockable list window, a
 * per-project JSON file and the debugger. New breakpoints come from ToggleBreakpoint or
 * SetBreakpoint, or are loaded from disk once the project has loaded. Each one passes through
 * SetupBreakpoint, which names it and hooks resource deletion, into a BreakpointStore keyed by
 * document resource, and is then pushed to open documents as LineId pairs. Edits are queued in a
 * changed-document list and a deleted-resource set, and the window manager's pre-process tick
 * applies them and rebuilds the list gadgets. During a debug session, store add and remove events
 * are turned into ScriptLocation values for DebuggerManager, and Shutdown writes the list back to
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User.UserPrefs;
using static SolbeTec.Utils.SearchReplace;
using FendaRen;
using Colour = SolbeTec.Core.Utils.Colour;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Input;
using Newtonsoft.Json;
using SolbeTec.TextEditor;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;

//----------------------------------------------------------------
// Breakpoint manager, which shows all the breakpoints in a list.
//----------------------------------------------------------------
namespace SolbeTec.Plugins.CorePlugins
{	
	/// <summary>
	/// Single-instance module: the first instance to initialise becomes the static Instance, and
	/// the static accessors below read its store.
	/// </summary>
	[ModuleName( "Breakpoints Manager", "Handles all breakpoints" )]
	internal class BreakpointManager : IModule, IDisposable
	{
		/// <summary>
		/// Preference-backed text style for the list labels; the static Settings field starts from
		/// this default and is replaced with the registered preference value when the window is
		/// created.
		/// </summary>
		private class OutputWindowSettings
		{
            [Prefs("cloud.General Settings.Output Windows.Breakpoints", "Default Output Window Text Style", "BreakpointTextSettings", ePrefType.font, false)]
            public TextStyle TextSettings { get; set; }

            public OutputWindowSettings()
            {
                // The default is a white style built from the code editor's default font, style,
                // size and anti-aliasing, registered with StyleManager under a fixed key.
                TextSettings = new TextStyle(Colour.White, CodeEditorColours.DefaultCodeFont, CodeEditorColours.DefaultCodeFontStyle, CodeEditorColours.DefaultCodeFontSize, CodeEditorColours.DefaultCodeFontAA);
                StyleManager.Set(TextSettings, "breakpoints_output_default");
            }
        }

        /// <summary>
        /// Holds breakpoints grouped per document resource, with at most one breakpoint per line in
        /// each list when added through Add; add and remove raise weak events that the debugger
        /// bridge subscribes to.
        /// </summary>
        private class BreakpointStore
        {
            /// <summary>
            /// Internal so SetupBreakpoints can walk every document's list when it pushes
            /// breakpoints to open editors.
            /// </summary>
            internal Dictionary<ResourceBase, List<BreakpointDef>> m_map = new Dictionary<ResourceBase, List<BreakpointDef>>();

            public delegate void BreakpointCallback(BreakpointDef _bp);
            public WeakEvent<BreakpointCallback> OnBreakpointAdded;
            public WeakEvent<BreakpointCallback> OnBreakpointRemoved;

            /// <summary>
            /// Scans every document list, so the cost grows with the total number of breakpoints.
            /// </summary>
            public bool Contains(BreakpointDef _bp)
            {
                return m_map.Any(_pair => _pair.Value.Contains(_bp));
            }

            /// <summary>
            /// Creates the document's list on first use; the list stays in the map even after it
            /// later becomes empty.
            /// </summary>
            public void Add( BreakpointDef _bp )
            {
                ResourceBase docResource = _bp.DocResource;

                if ( !m_map.TryGetValue( docResource, out List<BreakpointDef> breakpoints ) )
                {
                    breakpoints = new List<BreakpointDef>();
                    m_map[ docResource ] = breakpoints;
                }

                if ( breakpoints.Find( x => x.LineNumber == _bp.LineNumber ) == null )
                {
                    breakpoints.Add( _bp );

                    OnBreakpointAdded?.Throw( _bp );
                }
            }

            /// <summary>
            /// Returns a new list, so callers may remove breakpoints from the store while iterating
            /// the result, as UpdateBreakpoints does.
            /// </summary>
            public List<BreakpointDef> GetAll(bool bIncludeDisabled=true)
            {
                List<BreakpointDef> _list = new List<BreakpointDef>();

                foreach ( List<BreakpointDef> _val in m_map.Values )
                {
                    foreach(BreakpointDef bp in _val)
                    {
                        if(bIncludeDisabled || !bp.Disabled)
                        {
                            _list.Add(bp);
                        }
                    }
                }

                return _list;
            }

            /// <summary>
            /// Returns the store's own list, not a copy, or null for a null or unknown resource;
            /// callers that remove entries must copy it first.
            /// </summary>
            public List<BreakpointDef> GetBreakpointsForDocument(ResourceBase _res)
            {
                List<BreakpointDef> _list = null;

                if ( _res != null )
                    m_map.TryGetValue( _res, out _list );

                return _list;
            }

            internal bool Remove( BreakpointDef _bp )
            {
                ResourceBase id = _bp.DocResource;
                return Remove( id, _bp.LineNumber );
            }

            /// <summary>
            /// Delegates to Find with the remove flag, so the breakpoint is already out of its list
            /// when OnBreakpointRemoved fires; the return value is false when no breakpoint exists
            /// on that line.
            /// </summary>
            internal bool Remove( ResourceBase id, int _lineNumber )
            {
                BreakpointDef _found = Find( id, _lineNumber, true );

                if ( _found != null )
                {
                    OnBreakpointRemoved?.Throw( _found );

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Linear search that returns the first breakpoint on the line, optionally removing it
            /// in place; key must not be null because Dictionary lookup throws on a null key.
            /// </summary>
            public BreakpointDef Find( ResourceBase key, int _lineNumber, bool _bRemove = false )
            {
                if ( m_map.TryGetValue( key, out List<BreakpointDef> breakpoints ) )
                {
                    for ( int i = 0; i < breakpoints.Count; i++ )
                    {
                        BreakpointDef bp = breakpoints[ i ];

                        if ( bp.LineNumber == _lineNumber )
                        {
                            if ( _bRemove )
                                breakpoints.RemoveAt( i );

                            return bp;
                        }
                    }

                }

                return null;
            }
        }


        private ModulePackage m_ide = null;

		private bool m_disposed = false;
		/// <summary>
		/// Documents whose breakpoints changed since the last pre-process tick; any entry triggers
		/// a full list rebuild on that tick, and the list is then cleared.
		/// </summary>
		private List<ResourceBase> m_changedDocumentsList = new List<ResourceBase>();
		private Window m_window = null;
		private ScrollPanel m_panel = null;
		private StackPanel m_breakpointContainer = null;
		private ContextMenu m_itemContextMenu = null;
		/// <summary>
		/// The highlighted row gadget; the breakpoint is tracked separately so the selection can be
		/// found again after UpdateGadgets destroys and recreates every row.
		/// </summary>
		private GUIBase m_selectedItem = null;
		private BreakpointDef m_selectedBreakpoint = null;

		private BreakpointStore m_breakpoints = null;
		/// <summary>
		/// Set by the resource-deletion callback together with m_deletedResources; both are
		/// consumed and reset on the next pre-process tick.
		/// </summary>
		private bool m_bUpdateRequired=false;
		private HashSet<object> m_deletedResources = new HashSet<object>();

		private static OutputWindowSettings Settings = new OutputWindowSettings();

		private const string TextSettingsPref = "cloud.General Settings.Output Windows.Breakpoints";

		public ModulePackage Package { get { return m_ide; } }

        /// <summary>
        /// Restores the previous row to black and highlights the new one in slate grey; passing
        /// null just clears the selection and the selected breakpoint.
        /// </summary>
        private void SetSelectedItem(GUIBase _gadget)
        {
            if (m_selectedItem != null)
            {
                m_selectedItem.ContentColour = Colour.NOALPHA_Black;
            }

            m_selectedItem = _gadget;
            m_selectedBreakpoint = _gadget?.Tag as BreakpointDef;

            if (m_selectedItem != null)
            {
                m_selectedItem.ContentColour = Colour.SlateGrey;
            }
        }

        public static BreakpointManager Instance { get; private set; }

        /// <summary>
        /// Returns null when no module instance is active; otherwise returns the store's live list
        /// for that document.
        /// </summary>
        public static List<BreakpointDef> GetBreakpointsForDocument(ResourceBase _docId)
        {
            if (Instance != null &&
                Instance.m_breakpoints != null)
            {
                return Instance.m_breakpoints.GetBreakpointsForDocument(_docId);
            }

            return null;
        }

        public static List<BreakpointDef> GetAllBreakpoints()
        {
            if (Instance != null &&
                Instance.m_breakpoints != null)
            {
                return Instance.m_breakpoints.GetAll();
            }

            return null;
        }

        /// <summary>
        /// True only between a change to that document's breakpoints and the next pre-process tick,
        /// which clears the list.
        /// </summary>
        public static bool BreakpointsChangedForDocument(ResourceBase _docId)
        {
            return Instance != null &&
                Instance.m_changedDocumentsList != null && _docId != null &&
                Instance.m_changedDocumentsList.Find(x => x == _docId) != null;
        }

        /// <summary>
        /// The first parameter of the package, when present, may carry a saved window layout as an
        /// XmlNode.
        /// </summary>
        public void Initialise( ModulePackage _ide )
        {
            XmlNode _layoutXml = null;
            if ( _ide.Params != null && _ide.Params.Length > 0 )
            {
                _layoutXml = _ide.Params[ 0 ] as XmlNode;
            }

            // The first activation becomes Instance, creates its store, opens the window only when
            // a layout was supplied, and subscribes to the debugger session and breakpoint-request
            // events.
            if ( Instance == null )
            {
                m_ide = _ide;
                Init();

                if ( _layoutXml != null )
                {
                    ActivateWindow( _layoutXml, false );
                }

                DebuggerManager.OnSessionStart += DebugSessionStarted;
                DebuggerManager.OnSessionStopped += DebugSessionEnded;
                DebuggerManager.OnRequestBreakpoints += DebuggerRequestedBreakpoints;

                //If already in a debugging session then the breakpoints check now
                if ( IDE.Debugging )
                {
                    this.DebugSessionStarted();
                }
            }
            else
            {
                // A later activation removes this new module and passes the package and layout to
                // the existing instance, which keeps its store and subscriptions.
                PluginManager.DeactivateModule( GetType(), (IModule)this );
                Instance.m_ide = _ide;
                Instance.ActivateWindow(_layoutXml, false );
            }
        }

        /// <summary>
        /// Answers the debugger's request for the breakpoint list: disabled breakpoints are
        /// skipped, and so is any whose conversion returns null.
        /// </summary>
        private List<ScriptLocation> DebuggerRequestedBreakpoints()
        {
            List<ScriptLocation> _breaks = new List<ScriptLocation>();

            foreach ( BreakpointDef bp in BreakpointManager.GetAllBreakpoints() )
            {
                if(!bp.Disabled)
                {
                    ScriptLocation scriptBreak = BreakpointManager.BreakpointToScriptLocation(bp);
                    if (scriptBreak != null)
                    {
                        _breaks.Add(scriptBreak);
                    }
                }
               
            }

            return _breaks;
        }

        /// <summary>
        /// Builds a debugger location from the resource name, line and condition, then adds fields
        /// that depend on the resource type; it returns null for unknown types or for sub-resources
        /// that do not fit the type, after logging a critical message.
        /// </summary>
        public static ScriptLocation BreakpointToScriptLocation(BreakpointDef _bp)
        {
            ScriptLocation scriptBreak = new ScriptLocation(_bp.Resource.name, _bp.LineNumber);

            scriptBreak.BreakCondition = _bp.Condition;

            switch ( _bp.Resource )
            {
                case GMScript _:
                    scriptBreak.Type = eScriptType.GMScript;
                    break;
                case GMTimeline _:
                {
                    scriptBreak.Type = eScriptType.GMTimeline;

                    // A moment sub-resource supplies its own moment value directly.
                    GMMoment _momentResource = _bp.SubResource as GMMoment;
                    if ( _momentResource != null )
                        scriptBreak.MomentIndex = _momentResource.moment;

                    GMEvent _eventResource = _bp.SubResource as GMEvent;
                    if ( _eventResource != null )
                    {
                        // For an event sub-resource the index is that of the first moment using
                        // the event; with moments [evA, evB, evB] and event evB, MomentIndex
                        // becomes 1.
                        ResourceList<GMMoment> _momentList = ( _bp.Resource as GMTimeline ).momentList;
                        if ( _momentList != null )
                        {
                            //Since all of the moments in the timeline to this object or event will have the same script location, a break here must point to the first one
                            _momentResource = _momentList.FirstOrDefault( _m => _m.evnt == _eventResource );
                            if ( _momentResource != null )
                                scriptBreak.MomentIndex = _momentList.IndexOf( _momentResource );
                            else
                            {
                                YYDebug.BreakDebugger();
                                Log.WriteLine(eLog.Critical, "Failed to determine breakpoint type" );
                                return null;
                            }
                        }
                        else
                        {
                            YYDebug.BreakDebugger();
                            Log.WriteLine(eLog.Critical, "Failed to determine breakpoint type" );
                            return null;
                        }
                    }

                    break;
                }
                case GMObject _:
                {
                    scriptBreak.Type = eScriptType.GMObject;
                    GMEvent _eventResource = _bp.SubResource as GMEvent;
                    if ( _eventResource != null )
                    {
                        // Object breakpoints are addressed by event type and number, plus the
                        // collision object's name when the event has one.
                        scriptBreak.EventId = _eventResource.eventType;
                        scriptBreak.SubEventId = _eventResource.eventNum;

                        if ( _eventResource.collisionObjectId != null )
                            scriptBreak.CollisionObjName = _eventResource.collisionObjectId.name;
                    }
                    else
                    {
                        YYDebug.BreakDebugger();
                        Log.WriteLine(eLog.Critical, "Failed to determine breakpoint type" );
                        return null;
                    }

                    break;
                }
                case GMRoom _:
                    // Room code without a sub-resource is typed as room code; with one, it must be
                    // a GMRInstance whose name identifies the instance.
                    if ( _bp.SubResource == null )
                        scriptBreak.Type = eScriptType.GMRoom;
                    else
                    {
                        scriptBreak.Type = eScriptType.GMRInstance;

                        if ( _bp.SubResource is GMRInstance _instResource )
                            scriptBreak.InstanceName = _instResource.name;
                        else
                        {
                            YYDebug.BreakDebugger();
                            Log.WriteLine(eLog.Critical, "Failed to determine breakpoint type");
                            return null;
                        }
                    }
                    break;
                case GMExtension extResource:
                    // The sub-resource must be a GMExtensionFunction; its external name replaces
                    // the resource name, and the location is typed as a script.
                    GMExtensionFunction _extFunc = _bp.SubResource as GMExtensionFunction;
                    scriptBreak.Name = _extFunc.externalName;
                    scriptBreak.Type = eScriptType.GMScript;
                    break;

                default:
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Critical, "Failed to determine breakpoint type");
                    return null;
            }

            return scriptBreak;
        }

        /// <summary>
        /// Forwards store changes to the running debugger only while a session is active;
        /// DebugSessionEnded detaches the same handlers.
        /// </summary>
        private void DebugSessionStarted()
        {
            m_breakpoints.OnBreakpointRemoved += Debugging_BreakpointRemoved;
            m_breakpoints.OnBreakpointAdded += Debugging_BreakpointAdded;
        }

        /// <summary>
        /// Store additions are sent to the debugger only when they convert to a location;
        /// Debugging_BreakpointRemoved below does the same for removals.
        /// </summary>
        private void Debugging_BreakpointAdded(BreakpointDef _bp)
        {
            ScriptLocation location = BreakpointToScriptLocation(_bp);
            if (location != null)
            {
                DebuggerManager.OnBreakpointAdded?.Throw(location);
            }
        }

        private void Debugging_BreakpointRemoved(BreakpointDef _bp)
        {
            ScriptLocation location = BreakpointToScriptLocation(_bp);
            if (location != null)
            {
                DebuggerManager.OnBreakpointRemoved?.Throw(location);
            }
        }

        

        private void DebugSessionEnded()
        {
            m_breakpoints.OnBreakpointRemoved -= Debugging_BreakpointRemoved;
            m_breakpoints.OnBreakpointAdded -= Debugging_BreakpointAdded;
        }

        /// <summary>
        /// Instance is set and the store created before loading, because LoadBreakpoints and the
        /// handlers it triggers go through both.
        /// </summary>
        private void Init()
        {
			Instance = this;

			m_breakpoints = new BreakpointStore();

            //The project may have been loaded before this module got activated so test for that, since the OnProjectLoaded event won't get called
            if ( IDE.IsProjectLoadingComplete )
            {
                LoadBreakpoints();
            }
            else
            {
                // One-shot handler: it unsubscribes itself before loading, so a later project load
                // does not load breakpoints a second time.
                IDE.OnProjectLoaded += () =>
                {
                    SolbeTec.IDE.OnProjectLoaded.RemoveThis();
                    LoadBreakpoints();
                };
            }

			WindowManager.OnPreProcess += BreakpointManager_OnPreProcess;
			TextEditorManager.TheCodeEditor.OnDocumentAdded += OnDocumentAdded;
			TextEditorManager.TheCodeEditor.OnBreakpointsUpdated += OnDocumentBreakpointsUpdated;

			Language.OnChange += BreakpointManager_OnLanguageChanged;
		}

		/// <summary>
		/// When the editor opens a document, any stored breakpoints for it are pushed in as line
		/// and id pairs.
		/// </summary>
		private void OnDocumentAdded( Document _doc )
		{
			List<BreakpointDef> breakpoints = GetBreakpointsForDocument( _doc.LookupId );
			SetBreakpointsForDocument( _doc, breakpoints );
        }

		private void SetBreakpointsForDocument( Document _doc, List<BreakpointDef> bpList )
		{
			// A null or empty list leaves the document's breakpoint markers untouched.
			if ( bpList != null && bpList.Count > 0 )
			{
				List<LineId> lines = new List<LineId>( bpList.Count );

				foreach ( BreakpointDef bp in bpList )
				{
					lines.Add( new LineId( bp.LineNumber, bp.BreakpointId ) );
				}

				_doc.SetBreakpoints( lines );
			}
		}

		private void OnDocumentBreakpointsUpdated( Document _doc, List<LineId> _lines )
		{
			List<BreakpointDef> breakpoints = GetBreakpointsForDocument( _doc.LookupId );
			if ( breakpoints != null )
			{
				List<BreakpointDef> removeList = null;
				foreach ( BreakpointDef bp in breakpoints )
				{
					LineId line = _lines.Find( x => x.Id == bp.BreakpointId );
					if ( line != null )
						bp.LineNumber = line.LineNum;
					else
					{
						// Removals are collected first because the list cannot be modified while
						// it is being enumerated.
						if ( removeList == null )
							removeList = new List<BreakpointDef>( 16 );
						removeList.Add( bp );
					}
				}

				if ( removeList != null )
				{
					foreach ( BreakpointDef bp in removeList )
					{
						// Removal goes straight to the store's list, not through RemoveBreakpoint,
						// so OnBreakpointRemoved does not fire here.
						breakpoints.Remove( bp );
						bp.Resource.OnDestroyed -= OnBreakpointResourceDeleted;
						if ( bp.SubResource != null )
                            bp.SubResource.OnDestroyed -= OnBreakpointResourceDeleted;
					}
				}

				AddToChangedDocuments( _doc.LookupId );
			}
		}

		/// <summary>
		/// Deletions are processed first because RemoveBreakpoint adds to the changed list, so the
		/// rebuild in the same tick already reflects them.
		/// </summary>
		protected void BreakpointManager_OnPreProcess( TimeSpan _delta )
		{
			if ( m_bUpdateRequired )
			{
				UpdateBreakpoints();
				m_bUpdateRequired = false;
			}

			if ( m_changedDocumentsList.Count > 0 )
			{
				// The list is cleared before the rebuild, so only one rebuild runs however many
				// documents changed.
				m_changedDocumentsList.Clear();
				UpdateGadgets();
			}
		}

        //Keep track of the resources which have changed so that we don't need to update the whole file (which can be slow on large projects)
		private void AddToChangedDocuments( ResourceBase _id )
		{
			if ( !m_changedDocumentsList.Contains( _id ) )
			{
				m_changedDocumentsList.Add( _id );
			}
		}

		/// <summary>
		/// Creates the window once. With no layout it is docked in a new Breakpoints tab of an
		/// output dock. A supplied layout is applied even when the window already exists, and focus
		/// is given only on request.
		/// </summary>
		private void ActivateWindow( XmlNode _layoutXml, bool _bFocus = false )
		{
			if ( m_window == null )
			{
				CreateWindow();

				if ( _layoutXml == null )
				{
                    //Add to a window somewhere
				    IDockContainer _dock = m_ide.WindowManager.GetDock( eDockContainerType.Output, -1 );
				    int tabIndex = _dock.CreateTab( "Breakpoints" );
				    _dock.DockGadget( m_window, tabIndex );
                }
			}
            
            if(_layoutXml != null)
            { 
			    RestoreLayout(_layoutXml);
            }

            if( _bFocus )
            {
                m_ide.WindowManager.SetFocus(m_window);
            }
        }

		/// <summary>
		/// Registers the settings type so the text-style preference appears and can be read through
		/// PreferencesManager.
		/// </summary>
		public static void InitialisePreferences()
		{
			PreferencesManager.Register( typeof( OutputWindowSettings ) );
		}

        /// <summary>
        /// Only italic and bold are mapped to font flags; every other style falls back to None, and
        /// anti-aliasing is on only for the On setting.
        /// </summary>
        private void UpdateLabelFont(Label _label)
        {
            eAntiAliasMode aa = Settings.TextSettings.aa == eCodeFontAA.On ? eAntiAliasMode.ANTIALIAS : eAntiAliasMode.CRISP;

            SolbeTec.Graphics.eFontStyleFlags style = SolbeTec.Graphics.eFontStyleFlags.None;
            if (Settings.TextSettings.style == eFontStyle.italic)
            {
                style = SolbeTec.Graphics.eFontStyleFlags.Italic;
            }
            else if (Settings.TextSettings.style == eFontStyle.bold)
            {
                style = SolbeTec.Graphics.eFontStyleFlags.Bold;
            }

            _label.SetFont(Settings.TextSettings.name, Settings.TextSettings.size, aa, style, null);

            //Set font colour
            _label.ContentColour = Settings.TextSettings.colour;
        }

        /// <summary>
        /// Build order matters: the context menu must exist before UpdateGadgets so each row label
        /// can have it attached, and the layout registration lets the window be reopened from the
        /// saved project layout.
        /// </summary>
        private void CreateWindow()
		{
			Settings = PreferencesManager.Get<OutputWindowSettings>();
			PreferencesManager.OnChange += OnPreferencesChanged;

            List<IGadget> _layout = m_ide.WindowManager.CreateLayout( "OutputPanel" );
            m_window = _layout[0] as Window;
            m_window.LocaliseTitle = "Breakpoints";
			
            m_panel = new ScrollPanel();
			// Only horizontal dragging is enabled on the scroll panel.
			m_panel.ScrollPanelFlags = eScrollPanelFlags.DRAG_DIRECTION_X;
			HandlePanelMouseEvents();

			m_window.AddChildGadget( m_panel );
			m_ide.WindowManager.AddWindow( m_window );

			m_window.OnDestroyed += OnWindowDestroyed;
            m_panel.OnKeyDown += LabelKeyDownEvent;

			InitContextMenu();

            UpdateGadgets();

            UserPrefs.ProjectLayout.RegisterForSave( m_window, this, SaveLayout, "open_breakpoint_mgr" );
        }

        /// <summary>
        /// Reacts only to changes whose key contains the breakpoints text preference; existing
        /// labels are restyled in place without a rebuild, and the loop stops after the first
        /// match.
        /// </summary>
        private void OnPreferencesChanged(List<string> _changes)
        {
            foreach (string changeText in _changes)
            {
                if (changeText.Contains(TextSettingsPref))
                {
                    Settings = PreferencesManager.Get<OutputWindowSettings>();

                    lock (m_breakpointContainer)
                    {
                        foreach (GUIBase _gadget in m_breakpointContainer.StackedGadgets)
                        {
                            Label _label = _gadget.FindGadget<Label>("bp_label", true);
                            if (_label != null)
                            {
                                this.UpdateLabelFont(_label);
                            }
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Clearing m_window makes UpdateGadgets a no-op and lets the next ActivateWindow create a
        /// fresh window.
        /// </summary>
        private void OnWindowDestroyed(GUIBase _g)
        {
            if ( m_window != null )
			    m_window.OnDestroyed -= OnWindowDestroyed;
	
            m_window = null;
		}

		/// <summary>
		/// Builds the row context menu from a named layout and wires delete and go-to-code to the
		/// selected row.
		/// </summary>
		private void InitContextMenu()
		{
            List<IGadget> _layout = m_ide.WindowManager.CreateLayout( "BreakpointItemContextMenu" );
            m_itemContextMenu = _layout[0] as ContextMenu;

			InitMenuEntry( "menu_bp_delete", DeleteSelectedBreakpoint );
   			InitMenuEntry( "menu_bp_goto_code", GotoSelectedBreakpointCode );
		}

		/// <summary>
		/// An entry id not found in the menu is skipped without wiring and returned as null.
		/// </summary>
		private MenuEntry InitMenuEntry( string _menuEntryId, ButtonClick _callback )
		{
			MenuEntry _menuEntry = m_itemContextMenu.RetrieveEntry( _menuEntryId );
			if ( _menuEntry != null )
			{
				_menuEntry.OnButtonClick += _callback;
			}

			return _menuEntry;
		}

		/// <summary>
		/// Acts on the row the user selected; a row whose tag is not a breakpoint is ignored.
		/// </summary>
		private void DeleteSelectedBreakpoint()
		{
            if ( m_selectedItem != null )
            {
			    BreakpointDef bp = m_selectedItem.Tag as BreakpointDef;
			    if ( bp != null)
				    RemoveBreakpoint( m_breakpoints, bp );
            }
		}

		private void GotoSelectedBreakpointCode()
		{
            if ( m_selectedItem != null )
            {
    			BreakpointDef bp = m_selectedItem.Tag as BreakpointDef;
	    		if ( bp != null )
		    		NavigateToBreakpoint( bp );
            }
		}

		/// <summary>
		/// Only breakpoints that pass SetupBreakpoint, meaning they have a Resource, are stored.
		/// The document is marked changed and the breakpoint selected, so the next rebuild
		/// highlights it. An open editor gets the marker at once.
		/// </summary>
		private void AddBreakpoint( BreakpointStore _store, BreakpointDef _bp )
		{
			if ( SetupBreakpoint( _bp ) )
			{
				_store.Add( _bp );
				AddToChangedDocuments( _bp.DocResource );

				m_selectedBreakpoint = _bp;
				Document _doc = TextEditorManager.TheCodeEditor.GetDocument( _bp.DocResource );
				if ( _doc != null )
					_doc.AddBreakpoint( new LineId( _bp.LineNumber, _bp.BreakpointId ) );
			}

            
		}

		/// <summary>
		/// Cleanup runs only if the store actually held the breakpoint: deletion handlers are
		/// detached, the document is marked changed, and an open editor drops the marker by id.
		/// </summary>
		private bool RemoveBreakpoint( BreakpointStore _store, BreakpointDef _bp )
		{
            if ( _store.Remove( _bp ))
			{
				AddToChangedDocuments( _bp.DocResource );

                if (_bp.Resource != null)
                {
                    _bp.Resource.OnDestroyed -= OnBreakpointResourceDeleted;
                }

                if ( _bp.SubResource != null )
                {
                    _bp.SubResource.OnDestroyed -= OnBreakpointResourceDeleted;
                }
				
                Document _doc = TextEditorManager.TheCodeEditor.GetDocument( _bp.DocResource );
				if ( _doc != null )
					_doc.RemoveBreakpoint( _bp.BreakpointId );

                return true;
            }

            return false;
		}

		/// <summary>
		/// Delete removes the selected row's breakpoint; false is returned for every key.
		/// </summary>
		private bool LabelKeyDownEvent( Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat )
		{
			if ( _key == Key.Delete && m_selectedItem != null )
			{
                BreakpointDef bp = m_selectedItem.Tag as BreakpointDef;

                RemoveBreakpoint( m_breakpoints, bp );
			}

			return false;
		}

		/// <summary>
		/// Passing no layout means a missing window is created and docked, and focus is then
		/// requested.
		/// </summary>
		[Function( "showbreakpoints", "show_breakpoints_window", "open/focus the breakpoints window" )]
		public void ShowBreakpointsWindow()
        {
			ActivateWindow( null, true );
        }

		[Function( "toggle_a_breakpoint", "toggle_breakpoint", "toggle a breakpoint" )]
		public void ToggleBreakpoint(string _document, ResourceBase _resource, ResourceBase _subresource, int _lineNum )
        {
			// The lookup key is the sub-resource when one is given, else the resource; an existing
			// breakpoint on that line is removed, otherwise a new one is added.
			ResourceBase resource = _subresource != null ? _subresource : _resource;

            BreakpointDef bp = m_breakpoints.Find( resource, _lineNum );
			if ( bp == null )
			{
                bp = new BreakpointDef( _document, _resource, _subresource, _lineNum );

                AddBreakpoint( m_breakpoints, bp );
			}
			else
			{
				RemoveBreakpoint( m_breakpoints, bp );
			}
		}

		/// <summary>
		/// Unlike toggling, this never removes: it adds only when the line has no breakpoint, and
		/// does nothing when both resource and sub-resource are null.
		/// </summary>
		[Function( "set_a_breakpoint", "set_breakpoint", "set a breakpoint" )]
		public void SetBreakpoint( string _document, ResourceBase _resource, ResourceBase _subresource, int _lineNum )
		{
            ResourceBase _id = _subresource != null ? _subresource : _resource;

            if (_id != null)
			{
				BreakpointDef bp = m_breakpoints.Find( _id, _lineNum );
                if( bp == null )
                {
                    bp = new BreakpointDef( _document, _resource, _subresource, _lineNum );
					
                    AddBreakpoint(m_breakpoints, bp);
                }
			}
        }

		[Function( "delete_breakpoints_for_file", "delete_breakpoints_file", "delete all breakpoints in a file" )]
		public void DeleteFileBreakpoints(ResourceBase _resource, ResourceBase _subresource)
		{
			// The copy is needed because RemoveBreakpoint deletes from the same live list that
			// GetBreakpointsForDocument returns.
			ResourceBase _id = _subresource != null ? _subresource : _resource;
			List<BreakpointDef> bps = m_breakpoints.GetBreakpointsForDocument(_id);
            if ( bps != null )
            {
                foreach(BreakpointDef bp in bps.ToList())
                    RemoveBreakpoint(m_breakpoints, bp);
            }
		}

		/// <summary>
		/// Rebuilds the whole list: the old container is destroyed and one row per breakpoint is
		/// created in CompareTo order, then the previous selection is restored by matching row
		/// tags.
		/// </summary>
		private void UpdateGadgets()
		{
			if ( m_window == null )
				return;

			if ( m_breakpointContainer != null )
				m_breakpointContainer.Destroy();

			m_breakpointContainer = new StackPanel();
			m_breakpointContainer.StackOrder = eStackOrder.Vertical;
			m_breakpointContainer.Top = new GUIAlignmentInput( 0, eGUIAlignmentMode.Pixels );
			m_breakpointContainer.ResizeMode = eStackPanelResizeMode.MatchHorizontalFill;
			m_panel.AddChildGadget( m_breakpointContainer );

			List<BreakpointDef> breakpoints = GetAllBreakpoints();
			breakpoints.Sort((a, b) => a.CompareTo(b));

			foreach (var bp in breakpoints)
			{
                { 
					bp.Name = GetBreakpointName(bp);
					string _infoText = string.Format(Language.GetString("BreakpointManager_Info"), bp.Name, bp.LineNumber + 1);

					List<IGadget> _layout = m_ide.WindowManager.CreateLayout("breakpoint_item");

					GUIBase _item = _layout[0] as GUIBase;
					_item.Tag = bp;

					m_breakpointContainer.AddChildGadget(_item);

					CheckBox _itemCheckBox = _item.FindGadget<CheckBox>("bp_checkbox", true);
					Label _itemLabel = _item.FindGadget<Label>("bp_label", true);
                    UpdateLabelFont(_itemLabel);
					// The label is kept on the breakpoint so panel-level mouse handling can
					// hit-test rows by position.
					bp.Gadget = _itemLabel;

                    _itemCheckBox.Checked = !bp.Disabled;
					_itemLabel.Caption = _infoText;

					if ( m_itemContextMenu != null )
						m_itemContextMenu.AttachToGadget( _itemLabel );

					// Unticking disables the breakpoint and marks its document changed, which
					// queues a rebuild on the next tick and is reported by
					// BreakpointsChangedForDocument.
					_itemCheckBox.OnUpdated += (bool _checked) =>
					{
						bp.Disabled = !_checked;
						m_changedDocumentsList.Add( bp.DocResource );
					};

					_itemLabel.HandleMouseEvents = true;
					_itemLabel.OnMouseLeftDoubleClick += (float a, float b, eMouseButtons c) =>
					{
						NavigateToBreakpoint( bp );
					};

					_itemLabel.OnKeyDown += LabelKeyDownEvent;

					_itemLabel.OnMouseDown += (float _mx, float _my, eMouseButtons _button) =>
					{
						SetSelectedItem(_item);
					};
				}
            }

			ReadOnlyCollection<GUIBase> _gadgets = m_breakpointContainer.StackedGadgets;
			GUIBase _itemToSelect = null;
			if ( m_selectedBreakpoint != null )
			{
                _itemToSelect = _gadgets.Find( _g => _g.Tag as BreakpointDef == m_selectedBreakpoint );
            }

            // With no breakpoints a localised help label is shown instead, and the selection is
            // cleared because no row matches.
            if ( breakpoints.Count == 0 )
			{
				Label _label = new Label( "Breakpoint Help" );
				_label.MarginLeft = new GUIAlignmentInput( 3, eGUIAlignmentMode.Pixels, true );
				_label.LocalisationCaption = "Breakpoint_Help";
				UpdateLabelFont(_label);

                m_breakpointContainer.AddChildGadget(_label);
				
            }

            SetSelectedItem(_itemToSelect);
		}

		/// <summary>
		/// Routes panel clicks to the row whose vertical band contains the pointer. Each band runs
		/// from a label's top to the next label's top, and the last runs to its own bottom. With
		/// labels at y 100 and 120 and height 18, y 119 hits the first and y 130 the second.
		/// </summary>
		private void HandlePanelMouseEvents()
		{
			Func<float, GUIBase> getSelectedGadget = ( _y ) =>
			{
				GUIBase _selectedGadget = null;

				List<BreakpointDef> breakpoints = GetAllBreakpoints();
				// The same sort as UpdateGadgets keeps the band order in step with the stacked
				// rows; every breakpoint must already have its label assigned.
				breakpoints.Sort((a, b) => a.CompareTo(b));

				for ( int i = 0; i < breakpoints.Count; i++ )
				{
					var bp = breakpoints[i];
					if ( _y >= bp.Gadget.AbsoluteContentRect.y )
					{
						float next = i < breakpoints.Count - 1 ? breakpoints[i+1].Gadget.AbsoluteContentRect.y : bp.Gadget.AbsoluteContentRect.y + bp.Gadget.AbsoluteContentRect.h;
						if ( _y <= next)
						{
							// The loop does not stop at a match, so on a shared boundary, for
							// example y 120 above, the later row wins.
							_selectedGadget = bp.Gadget;
						}
					}
				}

				return _selectedGadget;
			};

			m_panel.OnMouseDown += ( _mx, _my, _buttons ) =>
			{
				// Panel-relative y is made absolute by adding the panel's content top, then made
				// relative to the chosen gadget before the event is forwarded.
				float y = _my + m_panel.AbsoluteContentRect.y;
				GUIBase _selectedGadget = getSelectedGadget( y );

				if ( _selectedGadget != null )
				{
					float gy = y - _selectedGadget.AbsoluteContentRect.y;
					_selectedGadget.MouseDown( _mx, gy, _buttons );
				}
			};

			m_panel.OnMouseUp += ( _mx, _my, _buttons ) =>
			{
				float y = _my + m_panel.AbsoluteContentRect.y;
				GUIBase _selectedGadget = getSelectedGadget( y );

				if ( _selectedGadget != null )
				{
					float gy = y - _selectedGadget.AbsoluteContentRect.y;
					_selectedGadget.MouseUp( _mx, gy, _buttons );
				}
			};
		}

		/// <summary>
		/// Converts the breakpoint into a search result and opens it at the start of its line;
		/// resource types not listed keep the type the Result was constructed with, and nothing
		/// opens when that is ResourceNone.
		/// </summary>
		private void NavigateToBreakpoint( BreakpointDef _bp )
		{
			Result result = new Result();
			switch ( _bp.Resource )
			{
				case GMScript _: result.type = ResultType.ResourceScript; break;
				case GMObject _: result.type = ResultType.ResourceObject; break;
				case GMTimeline _: result.type = ResultType.ResourceTimeline; break;
				case GMRoom _:
					if ( _bp.SubResource != null )
						result.type = ResultType.ResourceInstance;
					else
						result.type = ResultType.ResourceRoom;
					break;
			}

			if ( result.type != ResultType.ResourceNone )
			{
				result.lineNum = _bp.LineNumber;
				result.charNum = 0;

				result.resource = _bp.Resource;
				result.subresource = _bp.SubResource;

				Open( result );
			}
		}

		/// <summary>
		/// Closing the project shuts the module down through Shutdown.
		/// </summary>
		[Function( "close_breakpoint_manager", "close_project_layout", "Close the breakpoint manager" )]
		public void OnCloseProject()
		{
			Shutdown();
		}

		/// <summary>
		/// Breakpoints are saved before anything is torn down. Clearing Instance lets a later
		/// Initialise start a fresh module, and the handlers Init added are detached. The debugger
		/// event subscriptions are removed only in Dispose.
		/// </summary>
		private void Shutdown()
		{
			if ( Instance != null )
			{
				SaveBreakpoints();
				if ( m_itemContextMenu != null )
					m_itemContextMenu.Destroy();

				if ( m_window != null )
				{
					m_window.Close();
					m_window = null;
                }

				Instance = null;

				WindowManager.OnPreProcess -= BreakpointManager_OnPreProcess;
				TextEditorManager.TheCodeEditor.OnDocumentAdded -= OnDocumentAdded;
				TextEditorManager.TheCodeEditor.OnBreakpointsUpdated -= OnDocumentBreakpointsUpdated;

				Language.OnChange -= BreakpointManager_OnLanguageChanged;
				PreferencesManager.OnChange -= OnPreferencesChanged;

				PluginManager.DeactivateModule( GetType(), this );
			}
		}

		/// <summary>
		/// Event sub-resources are written as indexes rather than references: the object's
		/// event-list index, or for timelines the index of the first moment using the event. A
		/// breakpoint whose event is found in neither list is left out of the file.
		/// </summary>
		private void SaveBreakpoints()
		{
			string filename = GetBreakpointFilename();

			List<BreakpointDef> bps = m_breakpoints.GetAll(true);
			List<BreakpointDef> savebps = new List<BreakpointDef>();

			foreach ( BreakpointDef bp in bps )
			{
				if ( bp.SubResource is GMEvent _evnt )
				{
					int _eventIndex = -1;
					if ( bp.Resource is GMObject _object )
					{
						_eventIndex = _object.eventList.IndexOf( _evnt );
					}
					else if ( bp.Resource is GMTimeline _timeline )
					{
						// search moments for event
						_eventIndex = _timeline.momentList.FindIndex( _m => _m.evnt == _evnt );
					}

					if ( _eventIndex != -1 )
					{
						// This clears SubResource on the live breakpoint itself; it is called only
						// from Shutdown.
						bp.SubResource = null;
						bp.EventIndex = _eventIndex;
						savebps.Add( bp );
					}
				}
				else
				{
					savebps.Add( bp );
				}
			}

			BreakpointList _breakpointList = new BreakpointList( savebps );
			try
			{
				string _jsondata = JsonConvert.SerializeObject( _breakpointList, Newtonsoft.Json.Formatting.Indented );
				FileSystem.WriteText( filename, _jsondata );
			}
			catch ( Exception e )
			{
				// Serialisation and write failures are logged, not thrown, so shutdown carries on.
				Log.WriteLine( eLog.Default, "BreakpointManager:Error saving data:{0}", e.Message );
			}
		}

		private string GetBreakpointFilename()
		{
			// The file is breakpoints.json inside the layout directory derived from the expanded
			// full project filename.
			return RalvoVel.Combine( UserPrefs.ProjectLayout.GetLayoutDirectory( MacroExpansion.Expand( "${project_full_filename}" ) ), "breakpoints.json" );
		}

		private void LoadBreakpoints()
		{
			string filename = GetBreakpointFilename();

			string _jsondata = null;

			// The read is made synchronous with wait(); a read error leaves the text null, and
			// nothing is loaded.
			FileSystem.ReadText( filename, ( object _text, object _param ) =>
				{
					_jsondata = (string) _text;
				}, ( FileError _err, string _description, object _param ) =>
				{ } ).wait();

			BreakpointList _breaklist = null;
			if ( String.IsNullOrEmpty( _jsondata ) == false )
			{
				try
				{
					_breaklist = JsonConvert.DeserializeObject<BreakpointList>( _jsondata );

					List<BreakpointDef> validlist = new List<BreakpointDef>();
					foreach ( BreakpointDef bp in _breaklist.Breakpoints )
					{
						ResourceBase _resource = bp.Resource;
						if ( _resource != null )
						{
							// A stored event index is turned back into an event resource from the
							// object's event list or the timeline moment at that index; an index
							// past the end, for example 2 when only two events exist, drops the
							// breakpoint.
							if ( bp.EventIndex >= 0 )
							{
								ResourceBase _eventResource = null;
								GMObject _object = _resource as GMObject;
								GMTimeline _timeline = _resource as GMTimeline;
								if ( _object != null && bp.EventIndex < _object.eventList.Count() )
								{
									_eventResource = _object.eventList[ bp.EventIndex ];
								}
								else if ( _timeline != null && bp.EventIndex < _timeline.momentList.Count() )
								{
									_eventResource = _timeline.momentList[ bp.EventIndex ].evnt;
								}

								if ( _eventResource != null )
								{
									bp.SubResource = _eventResource;
									validlist.Add( bp );
								}
							}
							else
							{
								if ( bp.SubResource == null || bp.SubResource != null ) { validlist.Add( bp ); }
							}
						}
					}

					_breaklist.Breakpoints = validlist;
				}
				catch ( Exception e )
				{
					// A parse failure is logged; the breakpoints file is not changed.
					Log.WriteLine( eLog.Default, "Failed to read breakpoints file '{0}' with error:{1}", filename, e.Message );
				}
			}

			if(_breaklist != null)
            { 
				SetupBreakpoints( _breaklist );
			}
		}

		/// <summary>
		/// Valid breakpoints get fresh ids before entering the store, so the ids pushed to open
		/// editors match the ones OnDocumentBreakpointsUpdated will report back.
		/// </summary>
		private void SetupBreakpoints( BreakpointList bplist )
		{
			List<BreakpointDef> validList = SetupBreakpoints( bplist.Breakpoints );

            //Assign the new ids
			foreach ( BreakpointDef _bp in validList )
			{
				_bp.AssignId();
				m_breakpoints.Add( _bp );
			}

			//Tell the open documents about the new ids
			foreach (KeyValuePair<ResourceBase, List< BreakpointDef > > pair in m_breakpoints.m_map)
			{
                ResourceBase _resource = pair.Key;

                Document _doc = TextEditorManager.TheCodeEditor.GetDocument(_resource);

				if (_doc != null)
				{
					SetBreakpointsForDocument(_doc, pair.Value);
                }
			}

            UpdateGadgets();
		}

		/// <summary>
		/// Keeps only breakpoints that SetupBreakpoint accepts, in their original order.
		/// </summary>
		private List<BreakpointDef> SetupBreakpoints( List<BreakpointDef> _breakpoints )
		{
			List<BreakpointDef> validList = new List<BreakpointDef>();

			foreach ( BreakpointDef _bp in _breakpoints )
			{
				if ( SetupBreakpoint( _bp ) )
				{
					validList.Add( _bp );
				}
			}

			return validList;
		}

		private bool SetupBreakpoint( BreakpointDef bp )
		{
			//Add resource deletion callbacks so that we can update the breakpoints list
			if ( bp.Resource != null )
			{
				// Deletion of either the resource or the sub-resource is reported to
				// OnBreakpointResourceDeleted; a breakpoint with no Resource is rejected.
				bp.Resource.OnDeleted += OnBreakpointResourceDeleted;

				if (bp.SubResource != null)
				{
					bp.SubResource.OnDeleted += OnBreakpointResourceDeleted;
                }

                //Get the break point name
                bp.Name = GetBreakpointName( bp);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Deletion handling is deferred: the sender is recorded and the next pre-process tick
		/// removes the affected breakpoints.
		/// </summary>
		private void OnBreakpointResourceDeleted( object _sender )
		{
			m_deletedResources.Add( _sender );
			m_bUpdateRequired = true;
        }

		private void UpdateBreakpoints()
		{
			// A breakpoint is removed when its Resource is in the deleted set, or, if it has a
			// sub-resource, when either one is in the set. One with a null Resource is also
			// removed. The flag is false for breakpoints to drop.
			Action<BreakpointStore, List<BreakpointDef>> removeNullDocuments = ( _store, _list ) =>
			{
				foreach ( BreakpointDef bp in _list )
				{
					bool remove = false;
					if ( bp.Resource != null)
					{
						if ( bp.SubResource == null)
						{
							remove = !m_deletedResources.Contains( bp.Resource );
						}
						else
						{
							remove = !m_deletedResources.Contains( bp.Resource ) && !m_deletedResources.Contains( bp.SubResource );
						}
					}

					if ( remove == false )
						RemoveBreakpoint( _store, bp );
				}
			};

			removeNullDocuments( m_breakpoints, m_breakpoints.GetAll( true ) );
			// Cleared after the pass so the same deletions are not applied on the next tick.
			m_deletedResources.Clear();
        }

		/// <summary>
		/// Matches on the exact runtime type, so derived types and any other resource type get an
		/// empty name; an object or timeline without an event sub-resource uses the localised
		/// unknown text.
		/// </summary>
		private string GetBreakpointName( BreakpointDef _bp )
		{
			string breakpointName = string.Empty;

			if (_bp.Resource.GetType() == typeof(GMScript))
			{
				breakpointName = string.Format(Language.GetString("BreakpointManager_Script"), _bp.Resource.name);
			}
			else if (_bp.Resource.GetType() == typeof(GMObject))
			{
				GMEvent _subResourceEvent = _bp.SubResource as GMEvent;
				string eventName = _subResourceEvent != null ? _subResourceEvent.GetLocalisedShortName() : Language.GetString("BreakpointManager_UnknownEvent");
				breakpointName = string.Format(Language.GetString("BreakpointManager_Object"), _bp.Resource.name, eventName);
			}
			else if (_bp.Resource.GetType() == typeof(GMTimeline))
			{
                GMEvent _subResourceEvent = _bp.SubResource as GMEvent;
				// For timelines the event's eventNum is shown as the moment name.
				string momentName = _subResourceEvent != null ? _subResourceEvent.eventNum.ToString() : Language.GetString("BreakpointManager_UnknownMoment");
				breakpointName = string.Format(Language.GetString("BreakpointManager_Timeline", _bp.Resource.name, momentName));
			}
			else if (_bp.Resource.GetType() == typeof(GMRoom))
			{
				if (_bp.SubResource == null)
				{
					breakpointName = string.Format(Language.GetString("BreakpointManager_RoomCode", _bp.Resource.name));
				}
				else
				{
					GMRInstance _subResourceInstance = _bp.SubResource as GMRInstance;
					if (_subResourceInstance != null)
					{
						breakpointName = string.Format(Language.GetString("BreakpointManager_RoomInstance", _bp.Resource.name, _subResourceInstance.name));
					}
				}
			}

			return breakpointName;
		}


		/// <summary>
		/// Rebuilding the rows on a language change refreshes their localised captions.
		/// </summary>
		protected void BreakpointManager_OnLanguageChanged( string _language )
        {
			UpdateGadgets();
        }

        /// <summary>
        /// Saves the window's geometry into the project layout when the layout is written.
        /// </summary>
        protected void SaveLayout( XmlDocument _xmlDoc, XmlElement _layoutNode )
        {
            WindowInfo _windowInfo = new WindowInfo( m_window );
            _windowInfo.SaveLayout( _xmlDoc, _layoutNode );
        }
        
        /// <summary>
        /// Saved geometry is applied only when the layout node parses; the dock state is restored
        /// either way.
        /// </summary>
        protected void RestoreLayout( XmlNode xmlNode )
        {
            WindowInfo _windowInfo = new WindowInfo( "Window" );

            if ( _windowInfo.LoadLayout( xmlNode ) != null )
            {
                m_window.Left = _windowInfo.left;
                m_window.Top = _windowInfo.top;
                m_window.Width = _windowInfo.width;
                m_window.Height = _windowInfo.height;
            }

            m_ide.RestoreDockState( m_window );
        }

        #region | IDisposable Implemenation |

        public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Only the explicit Dispose path detaches the DebuggerManager handlers; the finalizer path
		/// skips them, and the disposed flag is set in both cases.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if ( m_disposed == false )
			{
				if ( disposing == true )
				{
					DebuggerManager.OnSessionStart -= DebugSessionStarted;
					DebuggerManager.OnSessionStopped -= DebugSessionEnded;
					DebuggerManager.OnRequestBreakpoints -= DebuggerRequestedBreakpoints;
				}
			}

			m_disposed = true;
		}

		~BreakpointManager()
		{
			Dispose( false );
		}

		#endregion
	}
}
