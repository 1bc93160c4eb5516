/*
 * Runs an IDE editor for one object resource and hangs several windows off its main window:
 * events, parent/children, physics, collision shape, variables and event script documents. Two
 * static dictionaries record each live editor. One is keyed by object id for editors that own
 * their workspace chain. The other is keyed by chain for editors attached to an existing chain. A
 * repeat open therefore focuses the existing editor instead of creating another. When an editor
 * closes, its layout is cached as XML so the next open of that object can restore it. Changes to
 * the object reach ObjectChangedCallback, which marks the events list dirty and rebuilds it after
 * input handling through PopulateEventsList. Closing or deleting the object unhooks the watchers,
 * drops the dictionary entry and deactivates the plugin instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using FendaRen;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor
{
	/// <summary>
	/// Each instance edits at most one object. Initialise opens the first new object itself and
	/// re-issues open_object_editor for each further one. GetBookmark hands the request to an
	/// instance already editing the bookmarked object and then deactivates itself.
	/// </summary>
	[SolbeTec.Plugins.Attributes.ModuleName(  "Object Editor", "Handle editing of objects and their events" )]
	public class ObjectEditorModule : IModule, IDisposable, IResourceEditor
	{
		/// <summary>
		/// Holds the same text as the command name in HighlightSearchTerm's Function attribute.
		/// Initialise passes the literal string directly, so all three must stay in step.
		/// </summary>
		public const string HighlightEventSearchResult = "highlight_event_search_result";

		/// <summary>
		/// Loaded in PluginInitialised and reloaded whenever a changed preference key contains
		/// "Object Editor". Event node mouse handlers read EventOpenInput from it to choose between
		/// single-click and double-click opening.
		/// </summary>
		public static ObjectEditorSettings PrefSettings { get; private set; }

		// Hold a list of all the editors
		private static Dictionary<IdReference, ObjectEditorModule> OpenObjectEditors = new Dictionary<IdReference, ObjectEditorModule>();

		// Hold a list of the editors that are attached to an existing workspace chain
		private static Dictionary<WorkspaceChain, ObjectEditorModule> OpenInstanceObjectEditors = new Dictionary<WorkspaceChain, ObjectEditorModule>();

		// Hold a list of layouts that are removed. Will be used from the project layout manager
		private static Dictionary<IdReference, XmlNode> ObjectEditorLayouts = new Dictionary<IdReference, XmlNode>();

		/// <summary>
		/// Events just added or pasted whose script should open once their node exists.
		/// PopulateEventsList opens each one it finds a node for, then replaces the list with an
		/// empty one.
		/// </summary>
		private IList<GMEvent> m_pendingEditEvents = new List<GMEvent>();

		// Project settings
		private static string m_eventLabelPref;

		// Window we're in
		private Window m_editorWindow;
		/// <summary>
		/// Null when this editor is the root of its own chain; it is then registered in
		/// OpenObjectEditors and links child windows through the WindowManager. Otherwise it is the
		/// chain the editor was attached to: the editor is registered under it, and child windows
		/// link through it.
		/// </summary>
		private WorkspaceChain m_editorWorkspace;
		private Window m_editorParent;

		// Root gadgets
		private TextBox m_nameTextBox;
		/// <summary>
		/// Deactivated when the object has neither a mask sprite nor a sprite. It is set at
		/// creation and again on spriteId or spriteMaskId changes.
		/// </summary>
		private Button m_editMaskButton;
		private ResourceButton m_parentResourceButton;
		private Button m_eventsButton;
		private Button m_parentButton;
		private Button m_physicsButton;
		private Button m_propertiesButton;
		/// <summary>
		/// Null while the events window is closed. Cut, copy, paste, duplicate and delete act only
		/// when this window is the active one.
		/// </summary>
		private Window m_eventsWindow;
		private Window m_parentWindow;
		private Window m_physicsWindow;
		private ObjectVariablesWindow m_variablesWindow;
		private PhysicsShapeEditor m_physicsShapeEditor;
		private Button m_physicsShapeButton;
		/// <summary>
		/// Each node's Tag is the GMEvent it shows. Node order is rebuilt by PopulateEventsList to
		/// match the sorted list of own and inherited events.
		/// </summary>
		private TreeView m_eventsListGadget;
		/// <summary>
		/// Set to null by its own OnDestroyed handler, so Tick and ObjectChangedCallback skip
		/// repopulating once it is gone.
		/// </summary>
		private ObjectChildrenTreeView m_childrenTree;
		/// <summary>
		/// Set by DisplayEventSelectionMenu. When it is non-null, the event chosen from the menu
		/// replaces this event instead of adding a new one.
		/// </summary>
		private GMEvent m_changeEvent;
		/// <summary>
		/// Objects named by this object's collision events, watched so their renames and deletions
		/// refresh the events list. The list is cleared and rebuilt on every PopulateEventsList and
		/// cleared when the events window closes.
		/// </summary>
		private List<GMObject> m_collisionObjWatchList = new List<GMObject>();
		private MenuEntry m_eventMenuDeleteEntry;
		private MenuEntry m_eventMenuDuplicateEntry;
		private MenuEntry m_eventMenuPasteEntry;
		private MenuEntry m_eventMenuCutEntry;
		private MenuEntry m_eventMenuCopyEntry;
		private MenuEntry m_eventMenuChangeEntry;
		private MenuEntry m_eventMenuConvertEventType;
		private MenuEntry m_eventMenuViewParentEvent;
		private MenuEntry m_eventMenuOpenParentObject;
		private ResourceDropPanel m_parentDropPanel;
		private ResourceDropPanel m_childDropPanel;
		private GUIBase m_dragParentLabel;
		private GUIBase m_dragChildLabel;
		private Button m_editparent;
		/// <summary>
		/// Script windows opened for this object. SaveLayout writes each one, and entries are
		/// removed when a window begins closing or is destroyed.
		/// </summary>
		private List<DocumentWindow> m_openScriptWindows = new List<DocumentWindow>();
		private ContextMenu m_collisionObjectMenu;
		private ContextMenu m_eventListMenu;
		private ContextMenu m_childItemMenu;
		private ContextMenu m_parentEventMenu;
		/// <summary>
		/// Set when a deferred rebuild is queued and reset by PopulateEventsList, so a burst of
		/// changes queues only one rebuild.
		/// </summary>
		bool m_bEventListDirty = false;
		/// <summary>
		/// The own event whose document tab was last selected. PopulateEventsList selects its node
		/// again after rebuilding.
		/// </summary>
		GMEvent m_selectedEvent = null;
		/// <summary>
		/// True only while a list click is opening an event. It lets DocumentTabSelected ignore the
		/// tab activation that the open causes.
		/// </summary>
		bool m_bUserClickedEvent = false;
		/// <summary>
		/// Set when the object's references change. Tick consumes it, so the children tree is
		/// repopulated at most once per tick.
		/// </summary>
		private bool m_bRefreshChildList = false;

		/// <summary>
		/// Implementation of the IModule needed so we can close this plugin down
		/// </summary>
		public ModulePackage ModulePackage;

		/// <summary>
		/// The same command re-opens further objects in Initialise and identifies this editor for
		/// layout saving and bookmark registration.
		/// </summary>
		public string OpenCommand { get { return "open_object_editor"; } }
		public ModulePackage Package { get { return ModulePackage; } }

		public GMObject ObjectResource { get; private set; }
		/// <summary>
		/// Always returns a one-element array; the element is null once ObjectResource has been
		/// cleared.
		/// </summary>
		public IReadOnlyList<IdReference> GetResourceIds() => new []{ ObjectResource?.id };

		/// <summary>
		/// Registers the editor's preference class, caches the label format string and subscribes
		/// to preference changes. It is static, so the single handler serves every open editor.
		/// </summary>
		public static void PluginInitialised()
		{
			PreferencesManager.Register( typeof( ObjectEditorSettings ) );
			PrefSettings = PreferencesManager.Get<ObjectEditorSettings>();

			m_eventLabelPref = PreferencesManager.GetSetting<string>( "cloud.Object Editor.eventlabelformat" );

			// Keys are matched by substring, so any changed key containing "Object Editor" reloads
			// PrefSettings.
			PreferencesManager.OnChange += changes =>
			{
				var relevant = changes.Where( _pref => _pref.Contains( "Object Editor" ) ).ToList();

				if( relevant.Count > 0 )
				{
					PrefSettings = PreferencesManager.Get<ObjectEditorSettings>();

					// awful but sufficient
					bool eventFormatChanged = ( relevant.Find( _x => _x.Contains( "cloud.Object Editor.ghosteventalpha" ) || _x.Contains( "cloud.Object Editor.eventlabelformat" ) ) != null );
					// Only the ghost alpha and the label format change how rows look. Only those
					// keys trigger a rebuild of every open editor, both standalone and
					// chain-attached.
					if( eventFormatChanged )
					{
						m_eventLabelPref = PreferencesManager.GetSetting<string>("cloud.Object Editor.eventlabelformat");

						// Refresh all our objects with the new labels and alpha
						foreach( ObjectEditorModule oem in OpenInstanceObjectEditors.Values.Concat( OpenObjectEditors.Values ) )
						{
							// UpdateEventsList only queues a rebuild, so this costs one deferred
							// PopulateEventsList per editor.
							oem.UpdateEventsList();
						}
					}
				}
			};
		}

		#region Module and Window management

		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Once the plugin has been loaded into the IDE, we'll call Initialise. This is
		/// where you should do anything you need to in order to create the base windows.
		/// You could use ide.WindowManager.CreateLayout, for example, to setup any windows
		/// from particular layouts, or you could just create windows or dialog boxes yourself here.
		/// </summary>
		/// <param name="_ide">The ModulePackage is our interface to the IDE.</param>
		/// ------------------------------------------------------------------------------------------------
		public void Initialise( ModulePackage _ide )
		{
			// Params[0] selects the mode: an XmlNode restores a saved layout, an ObjectBookmark
			// jumps to a bookmark, a GMObject opens that object (optionally with a GMEvent in
			// Params[1]), and anything else is treated as a list of object ids. bDone stays false
			// when Params is null or nothing new was opened, and the instance then deactivates
			// itself at the end.
			ModulePackage = _ide;
			bool bDone = false;
			if( _ide.Params != null )
			{
				///////////////////////// RESTORE TO LAYOUT /////////////////////////////
				if( _ide.Params[ 0 ] is XmlNode )
				{
					// We're restoring from a layout so let's do that
					RestoreFromLayout( _ide.Params[ 0 ] as XmlNode );
					// RestoreFromLayout only schedules the restore, but the instance must stay
					// active for that deferred work.
					bDone = true;
				}
				///////////////////////// Passed in bookmark /////////////////////////////
				else if( _ide.Params[ 0 ] is ObjectBookmark )
				{
					// We're being passed a bookmark for what window to open
					GetBookmark( _ide.Params[ 0 ] as ObjectBookmark );
					// Returns before the bDone check; GetBookmark deactivates this instance itself
					// when another editor takes the bookmark or the object is missing.
					return;
				}
				///////////////////////// OPEN SOURCED OBJECT /////////////////////////////
				else 
				{
					ObjectBookmark eventBookmark;
					// A single object is turned into a bookmark so that GetBookmark does the
					// creation and window opening.
					GMObject gmobj = _ide.Params[ 0 ] as GMObject;
					if( gmobj != null )
					{
						eventBookmark = new ObjectBookmark();
						eventBookmark._id = -1;
						eventBookmark._objId = gmobj.id;
						// With an event in Params[1], the bookmark targets the SCRIPT window for
						// that event, so its code opens; otherwise only the events window is
						// shown.
						if( _ide.Params.Length > 1 && _ide.Params[ 1 ] is GMEvent )
						{
							eventBookmark._window = ObjectBookmark.ActiveWindow.SCRIPT;
							eventBookmark._eventId = ((GMEvent)_ide.Params[ 1 ]).id;
						}
						else 
						{
							eventBookmark._window = ObjectBookmark.ActiveWindow.EVENTS;
						}

						GetBookmark( eventBookmark );
						return;
					}
					
					// The explicit cast throws if Params[0] is neither a layout, a bookmark, an
					// object nor a list of ids.
					IReadOnlyList<IdReference> objects = (IReadOnlyList<IdReference>)_ide.Params[ 0 ];
					List<IdReference> newObjects = new List<IdReference >();
					SolbeTec.Utils.SearchReplace.Result searchResult = null;
					if( _ide.Params.Length > 1 )
					{
						searchResult = _ide.Params[ 1 ] as SolbeTec.Utils.SearchReplace.Result;
					}
					// Params[2] is read either as a WorkspaceChain, only when Params[3] is a
					// GUIBase chain link, or as a TabItem; whichever cast does not fit yields
					// null.
					GUIBase chainLink = _ide.Params.Length > 3 ? _ide.Params[ 3 ] as GUIBase : null;
					WorkspaceChain chain = chainLink != null ? _ide.Params[ 2 ] as WorkspaceChain : null;
					TabItem workspaceTab = _ide.Params.Length > 2 ? _ide.Params[ 2 ] as TabItem : null;

					// ObjectResource is overwritten on each pass; CreateEditorWindow below sets it
					// again for the object actually opened.
					foreach( IdReference obj in objects )
					{
						ObjectResource = obj.resource as GMObject;
						ObjectEditorModule openEditor = null;
						if( chain == null )
						{
							// Standalone editors are found by object id and chain-attached editors
							// by chain, matching the two dictionaries CreateEditorWindow fills.
							OpenObjectEditors.TryGetValue( obj, out openEditor );
						}
						else
						{
							OpenInstanceObjectEditors.TryGetValue( chain, out openEditor );
						}
						if( openEditor != null )
						{
							_ide.WindowManager.SetFocus( openEditor.m_editorWindow );
							if( chain == null )
							{
								// Panning applies only to standalone editors; an attached editor
								// stays where its chain places it.
								_ide.WindowManager.PanToGadget( openEditor.m_editorWindow );
							}
							if( searchResult != null )
							{
								// A search hit is forwarded to the editor already open so it
								// highlights the match itself.
								Command.execute_object( "highlight_event_search_result", openEditor, (object)searchResult );
							}
						}
						else
						{
							newObjects.Add( obj );
						}
					}

					// Only the first new object is opened by this instance. Each remaining one
					// goes back through open_object_editor at the loop below and gets its own
					// module instance.
					if( newObjects.Count > 0 )
					{ 
						XmlNode layout = null;
						// A cached layout is reused only for a plain open; a search open always
						// builds a fresh window so the highlight logic controls what is shown.
						if( searchResult == null && ObjectEditorLayouts.TryGetValue( newObjects[ 0 ], out layout ) )
						{
							RestoreLayout( layout, newObjects[ 0 ], workspaceTab, chain, chainLink );
						}
						else 
						{
							CreateEditorWindow( newObjects[ 0 ], workspaceTab, chain, chainLink );
						}
						// The events window always opens. The parent window also opens when the
						// object has a parent or at least one child.
						Events_ButtonClick();
						if( null != ObjectResource.parentObjectId || 0 < ObjectResource.adapter<GMObjectAdapter>().RetrieveChildren().Count() )
						{
							Parent_ButtonClick();
						}
						if( searchResult != null )
						{
							Command.execute_object( "highlight_event_search_result", this, searchResult );
						}

						bDone = true;

						for( int i = 1; i < newObjects.Count; i++ )
						{
							// Further objects receive only the workspace tab, not the chain or
							// chain link, so they open as standalone editors.
							Command.execute( "open_object_editor", new List<IdReference>(){ newObjects[ i ] }, null, workspaceTab );
						}
						if( chain != null )
						{
							// Re-lays out the chain once after the new window has been linked into
							// it.
							chain.UpdateLayout( false, false, null, null, null, 1.0f, 0.0f, 0.0f );
						}
					}
				}
			}
			
			// Reached with bDone false when Params was null or every requested object already had
			// an editor.
			if( !bDone )
			{
				PluginManager.DeactivatePlugin( typeof( ObjectEditorModule ), this );
			}
		}

		/// <summary>
		/// Create window
		/// </summary>
		private void CreateEditorWindow( IdReference _sourceObject, TabItem _workspaceTab, WorkspaceChain _workspaceChain, GUIBase _chainLink )
		{
			// Builds the main window from the "ObjectEditor" layout and expects its first gadget
			// to be a Window. Dictionary.Add throws on a duplicate key, so callers look the key up
			// before calling this.
			ObjectResource = _sourceObject.resource as GMObject;

			List<IGadget> layoutResults = ModulePackage.WindowManager.CreateLayout( "ObjectEditor" );
			m_editorWindow = layoutResults[ 0 ] as Window;
			m_editorWorkspace = _workspaceChain;
			m_editorParent = _chainLink != null ? _chainLink.GetParentWindow() : null;
			// On close, caches a position-free layout in ObjectEditorLayouts under the object id
			// for the next open. This handler is attached before DeactivateObjectEditor, which
			// clears ObjectResource. After a deletion ObjectResource is already null, so nothing
			// is cached.
			m_editorWindow.OnCloseBegin += () =>
			{
				// Make sure we unhook ourselves
				m_editorWindow.OnCloseBegin.RemoveThis();
				
				// Save off our XML configuration so we can restore to it later
				if( ObjectResource != null )
				{
					XmlDocument doc = new XmlDocument();
					XmlElement root = doc.CreateElement( "Dummy" );
					doc.AppendChild( root );
					// SaveLayout needs an element to append to; the Dummy root provides one, and
					// false leaves out chain positions.
					SaveLayout( doc, root, false );

					XmlNodeList dummyList = doc.SelectNodes( "Dummy" );
					XmlNode dummyNode = dummyList.Item( 0 );

					// The first child of Dummy is the ObjectEditor element SaveLayout appended, so
					// only that element is stored.
					ObjectEditorLayouts[ ObjectResource.id ] = dummyNode.ChildNodes[ 0 ];
				}
			};

			// Add ourselves into a list so we can find this window the next time they want to open
			if( _workspaceChain == null )
			{
				// Registered under the key that ClearObjectResource later removes: the object id
				// here, or the chain below.
				OpenObjectEditors.Add( ObjectResource.id, this );
			}
			else
			{
				OpenInstanceObjectEditors.Add( _workspaceChain, this );
			}

			// When the model changes we'll get a call back (called ObjectChangedCallback)
			m_editorWindow.BindModelObject( ObjectResource );

			///////////////////////////////// NAME ///////////////////////////////////////
			m_nameTextBox = m_editorWindow.FindGadget<TextBox>( "name_textbox" );

			///////////////////////////////// SpriteMask ///////////////////////////////////////
			var maskBut = m_editorWindow.FindGadget<ObjectSpriteMaskButton>( "mask_button" );
			// Clicking opens the mask picker. Dropping a sprite onto the button sets the mask
			// through the same undoable action.
			if( maskBut != null )
			{
				maskBut.OnButtonClick += () => { MaskButtonClick( maskBut ); };
				maskBut.OnSpriteResourceDropped += ( res ) =>
				                                   {
					                                   if( ObjectResource != null )
					                                   {
						                                   SetMaskSpriteView( ObjectResource, res );
					                                   }
				                                   };
			}

			// Also used to set the edit button's initial Deactivated state from the current sprite
			// and mask.
			HookEditMaskButton();
			if( m_editMaskButton != null )
			{
				m_editMaskButton.OnButtonClick += EditMask_ButtonClick;
			}

			// Buttons are registered with this module as owner; Dispose unregisters all of them
			// through UnregisterModuleButtons.
			KeyboardShortcutManager.RegisterButton( "Object Editor", "select_mask", maskBut, this );
			KeyboardShortcutManager.RegisterButton( "Object Editor", "edit_mask", m_editMaskButton, this );

			///////////////////////////////// EVENTS /////////////////////////////////////////
			m_eventsButton = m_editorWindow.FindGadget<Button>( "events_button" );
			if( m_eventsButton != null )
			{
				m_eventsButton.OnButtonClick += Events_ButtonClick;
			}

			///////////////////////////////// PARENT /////////////////////////////////////////
			m_parentButton = m_editorWindow.FindGadget<Button>( "parent_button" );
			if( m_parentButton != null )
			{
				m_parentButton.OnButtonClick += Parent_ButtonClick;
			}

			///////////////////////////////// PHYSICS ////////////////////////////////////////
			m_physicsButton = m_editorWindow.FindGadget<Button>( "physics_button" );
			if( m_physicsButton != null )
			{
				m_physicsButton.OnButtonClick += Physics_ButtonClick;
			}

			///////////////////////////////// PROPERTIES /////////////////////////////////////
			m_propertiesButton = m_editorWindow.FindGadget<Button>( "properties_button" );
			if( m_propertiesButton != null )
			{
				m_propertiesButton.OnButtonClick += Properties_ButtonClick;
			}

			KeyboardShortcutManager.RegisterButton( "Object Editor", "open_events_window", m_eventsButton, this );
			KeyboardShortcutManager.RegisterButton( "Object Editor", "open_parent_window", m_parentButton, this );
			KeyboardShortcutManager.RegisterButton( "Object Editor", "open_physics_window", m_physicsButton, this );
			KeyboardShortcutManager.RegisterButton( "Object Editor", "open_variable_definitions", m_propertiesButton, this );

			///////////////////////////////// USE PHYSICS ////////////////////////////////////
			var usePhysicsCheck = m_editorWindow.FindGadget<CheckBox>( "use_physics_checkbox" );
			if( usePhysicsCheck != null )
			{
				// Unchecking physics closes an open physics window. Checking it gives the object a
				// default shape when the shape point list exists but is empty; a null list is left
				// alone, because ?.Any() then yields null.
				usePhysicsCheck.OnMouseUp += ( _mousex, _mousey, _buttons ) =>
				{
					if( !usePhysicsCheck.Checked && m_physicsWindow != null )
					{
						// Close the collision box editor if the user disables physics
						m_physicsWindow.Close( eWindowCloseReason.Programmatic );
						return;
					}
					if( usePhysicsCheck.Checked && ObjectResource != null )
					{
						// A Physics Shape must be filled in order for Physics to be used. Generate a default one.
						if( ObjectResource.physicsShapePoints?.Any() == false )
						{
							ObjectResource.adapter<GMObjectAdapter>().SetDefaultPhysicsShape();
						}
					}
				};
			}

			// If we're closed we are destroyed
			m_editorWindow.OnDestroyed += OnDestroyed;

			// Covers normal closing; OnDestroyed covers destruction without a close.
			// DeactivateObjectEditor unhooks OnDestroyed so the teardown does not run twice that
			// way.
			m_editorWindow.OnCloseBegin += DeactivateObjectEditor;

			// The event list menu is built once per editor. Its entries are enabled or disabled
			// each time it opens, in EventListMenu_ActiveStateChange.
			m_eventListMenu = new ContextMenu();
			m_eventListMenu.AddLocalisedEntry( "ObjectEditor_AddEvent", EventListMenu_AddEvent );
			m_eventListMenu.AddSeparator();
			m_eventMenuCutEntry = m_eventListMenu.AddLocalisedEntry( "ObjectEditor_CutEvent", EventListMenu_CutEvent );
			m_eventMenuCopyEntry = m_eventListMenu.AddLocalisedEntry( "ObjectEditor_CopyEvent", EventListMenu_CopyEvent );
			m_eventMenuPasteEntry = m_eventListMenu.AddLocalisedEntry( "ObjectEditor_PasteEvent", EventListMenu_PasteEvent );
			m_eventMenuDuplicateEntry = m_eventListMenu.AddLocalisedEntry( "ObjectEditor_DuplicateEvent", EventListMenu_DuplicateEvent );
			m_eventListMenu.AddSeparator();
			m_eventMenuChangeEntry = m_eventListMenu.AddLocalisedEntry( "ObjectEditor_ChangeEvent", EventListMenu_ChangeEvent );

			// The convert entry exists only for non-Ecma projects. Its argument names the type the
			// event would become: Script in a DnD project, otherwise DnD. It is updated per
			// selected event when the menu opens.
			GMProject project = ObjectResource.project.resource as GMProject;
			if( null != project && !project.isEcma )
			{
				m_eventMenuConvertEventType = m_eventListMenu.AddLocalisedEntry( "ObjectEditor_ConvertEventType", EventListMenu_ConvertTypeToOpposite );

				// handle replacing the 'ToX' with the localised type string
				m_eventMenuConvertEventType.LocalisationArguments = new[] { project.isDnDProject ? Language.GetString( "ObjectEditor_EventTypeScript" ) : Language.GetString( "ObjectEditor_EventTypeDnD" ) };
			}
			m_eventListMenu.AddSeparator();
			m_eventMenuDeleteEntry = m_eventListMenu.AddLocalisedEntry( "ObjectEditor_DeleteEvent", EventListMenu_DeleteEvent );
			// The two parent-related entries are inserted at positions 2 and 3, after Add Event
			// and its separator.
			m_eventMenuViewParentEvent = m_eventListMenu.InsertLocalisedEntry( 2, "ObjectEditor_ViewParentEvent", null, null, EventListMenu_ViewParentEvent );
			m_eventMenuOpenParentObject = m_eventListMenu.InsertLocalisedEntry( 3, "ObjectEditor_OpenParentObject", null, null, EventListMenu_OpenParentObject );
			// Fires when the menu opens, so entries reflect the selection at that moment.
			m_eventListMenu.OnActiveStateChange += EventListMenu_ActiveStateChange;

			// Attached only to rows of inherited events. It offers opening the owner and adding an
			// inheriting or overriding copy.
			m_parentEventMenu = new ContextMenu();
			m_parentEventMenu.AddLocalisedEntry( "ObjectEditor_OpenParentObject", EventListMenu_OpenParentObject );
			m_parentEventMenu.AddLocalisedEntry( "ObjectEditor_InheritParentEvent", EventListMenu_InheritParentEvent );
			m_parentEventMenu.AddLocalisedEntry( "ObjectEditor_OverrideParentEvent", EventListMenu_OverrideParentEvent );

			///////////////////////////////// TITLE //////////////////////////////////////////

			ObjectResource.StartWatchingForChange( ObjectChangedCallback );
			// We need to know if the resource is being deleted
			ObjectResource.OnDeleted += ObjectDeletedCallback;

			// The title's localisation argument is the object name; ObjectChangedCallback
			// refreshes it on "name".
			m_editorWindow.WindowTitleBar.LocalisationArguments = new[] { ObjectResource.name };

			// Bring it to the Foreground
			ModulePackage.WindowManager.SetFocus( m_editorWindow, true, false );

			// If we don't have a _workspaceChain then we need to create a whole new chain for this window and all its child windows (ie. events)
			if( _workspaceChain == null )
			{
				// Add the window to the currently active tab
				ModulePackage.WindowManager.AddChainRoot( m_editorWindow, _workspaceTab );
				// Bring it to the Foreground
				ModulePackage.WindowManager.SetFocus( m_editorWindow, true, false );

				// Register for saving project layouts
				UserPrefs.ProjectLayout.RegisterForSave( m_editorWindow, this, SaveLayout,
				                                        OpenCommand );

				// Register to save bookmarks
				Command.execute( "register_bookmark_type", this, OpenCommand );

				// Registering for layout save and bookmarks happens only for standalone editors;
				// attached editors are part of their owner's chain.
				ModulePackage.WindowManager.PanToGadget( m_editorWindow );
			}
			else
			{
				// Attach this window to an existing chain
				_workspaceChain.AddChainLink( _chainLink, m_editorWindow );
			}

			// Applies any stored bookmark for this object's editor window to the new window.
			UpdateBookmark( m_editorWindow, null, ObjectBookmark.ActiveWindow.EDITOR );
		}

		/// <summary>
		/// The edit button is deactivated when neither spriteMaskId nor spriteId is set; ?? prefers
		/// the mask. For example, with a sprite but no mask the button stays active and edits the
		/// sprite.
		/// </summary>
		private void HookEditMaskButton()
		{
			m_editMaskButton       = m_editorWindow.FindGadget<Button>( "edit_mask_button" );
			m_editMaskButton.Deactivated = ( ObjectResource.spriteMaskId ?? ObjectResource.spriteId ) == null;
		}

		/// <summary>
		/// Set the bookmark to this or a sibling window
		/// </summary>
		private void UpdateBookmark( Window _window, IdReference _eventId, ObjectBookmark.ActiveWindow _windowType )
		{
			// Apply bookmark to the containing window and any chain links
			BookmarkManager.ApplyActiveBookmarks<ObjectBookmark>( _window, bm =>
			                              {
				                              // Matches an object bookmark on object id, event id
				                              // and window kind, so one window receives only its
				                              // own bookmarks.
				                              ObjectBookmark ob = bm as ObjectBookmark;
				                              if( ob._objId == ObjectResource.id && ob._eventId == _eventId && ob._window == _windowType )
				                              {
					                              return true;
				                              }
				                              return false;
			                              }
			                            );
		    
			// Room editor instances have each distinct object window attached
			BookmarkManager.ApplyActiveBookmarks<RoomEditor_Room.RoomBookmark>( _window, bm =>
		                                                                {
		                                                                    // Room editor bookmarks for instance object windows
		                                                                    // carry an inner ObjectBookmark, which is matched on
		                                                                    // the same three fields.
		                                                                    RoomEditor_Room.RoomBookmark _bm = bm as RoomEditor_Room.RoomBookmark;
		                                                                    
		                                                                    if( _bm._activeWindow == RoomEditor_Room.RoomBookmark.ActiveWindow.INSTANCE_EDIT_OBJECT &&
		                                                                        _bm._instance is RoomEditor_Room.RoomBookmark.ObjectInstancePropertiesGadget )
		                                                                    {
		                                                                        ObjectBookmark ob = ((RoomEditor_Room.RoomBookmark.ObjectInstancePropertiesGadget)_bm._instance)._objectBookmark;
		                                                                        
		                                                                        if( ob != null && ob._objId == ObjectResource.id && ob._eventId == _eventId && ob._window == _windowType )
		                                                                        {
		                                                                            return true;
		                                                                        }
		                                                                    }
		                                                                    return false;
		                                                                }
		                                                              );
		}

		private void EventListMenu_ConvertTypeToOpposite()
		{
			// Only the first selected event is converted; the menu entry is active only when
			// exactly one is selected.
			List<GMEvent> selectedEvents = GetSelectedEvents();

			if( ObjectResource == null || selectedEvents.Count < 1 )
			{
				// shouldn't be possible to get here anyway
				return;
			}
				
			var ev = selectedEvents[ 0 ];
			// When conversion closed open tabs, the event's node is clicked again so its code
			// reopens in the converted form.
			ObjectResource.adapter<GMObjectAdapter>().ConvertEventDndType( ev, _closedAnyTabs =>
			                                                       {
				                                                       if( _closedAnyTabs )
				                                                       {
					                                                       var node = m_eventsListGadget.Nodes.Find( _x => _x.Tag == ev );

					                                                       if( node == null )
					                                                       {
						                                                       return;
					                                                       }

					                                                       OnEventClicked( node, ev );
				                                                       }
			                                                       } );
		}

		/// <summary>
		/// Set the sprite used as collision mask for the object (undoable)
		/// </summary>
		private void SetMaskSpriteView( GMObject _object, IdReference _maskSpriteView )
		{
			// Goes through UndoManager so the mask change can be undone; all three mask entry
			// points use this method.
			UndoManager.DoUndoableAction( "Set Mask Sprite", _object, () => _object.spriteMaskId = _maskSpriteView, this );
		}

		/// <summary>
		/// Tells the open shape editor that a save is running; the matching command below clears
		/// the flag when the save ends.
		/// </summary>
		[Function( "save_project_begin", "", "on save project starting", "command" )]
		public void OnSaveProjectBegin()
		{
			if( m_physicsShapeEditor != null )
			{
				m_physicsShapeEditor.ProjectSaving = true;
			}
		}

		[Function( "save_project_end", "", "on save project ending", "command" )]
		public void OnSaveProjectEnd()
		{
			if( m_physicsShapeEditor != null )
			{
				m_physicsShapeEditor.ProjectSaving = false;
			}
		}

		/// <summary>
		/// Runs on every IDE tick but only does work when a "references" change has set the refresh
		/// flag.
		/// </summary>
		[Function( "object_editor_tick", "ide_tick", "object editor physics window frame tick", "command" )]
		public void Tick()
		{
			if( m_bRefreshChildList )
			{
				m_childrenTree?.Populate( ObjectResource );
				m_bRefreshChildList = false;
			}
		}

		/// <summary>
		/// Open and highlight the event (or object variable) matching a code search result
		/// </summary>
		[Function( "highlight_event_search_result", "", "Highlight event code search result", "function" )]
		public void HighlightSearchTerm( SolbeTec.Utils.SearchReplace.Result _result )
		{
			// Restores a minimized editor first. A result naming an object variable goes to the
			// properties window; any other result opens the events list and then the script of the
			// event whose id equals subId.
			if( _result != null )
			{
				if( m_editorWindow.Minimized || m_editorWindow.Minimizing )
				{
					m_editorWindow.Minimize( false );
				}

				// Variable results return early, so the events window is not opened for them.
				if( !string.IsNullOrWhiteSpace( _result.ObjectVariableName ) )
				{
					HighlightObjectProperty( _result.ObjectVariableName );
					return;
				}

				// The parent window opens alongside, as in Initialise, when the object has a
				// parent or children.
				Events_ButtonClick();
				if( null != ObjectResource.parentObjectId || 0 < ObjectResource.adapter<GMObjectAdapter>().RetrieveChildren().Count() )
				{
					Parent_ButtonClick();
				}

				// The event is looked up by its index in eventList, and the tree node at that same
				// index is used.
				for( int i = 0; i < ObjectResource.eventList.Count; i++ )
				{
					if( ObjectResource.eventList[ i ].id == _result.subId )
					{
						string title = ResourcesHelper.GetLocalisedShortName( ObjectResource.eventList[ i ] );
						TreeViewNode node = m_eventsListGadget.Nodes[ i ];
						if( m_eventsWindow.Minimized || m_eventsWindow.Minimizing )
						{
							m_eventsWindow.Minimize( false );
						}
						OpenSearchedWindow( node, _result, ObjectResource.eventList[ i ], title );
						return;
					}
				}
			}
		}

		private void OpenSearchedWindow( TreeViewNode _node, SolbeTec.Utils.SearchReplace.Result _result, GMEvent _event, string _title )
		{
			GUIBase chainLink;
			WorkspaceChain chain;
			// Probes for an existing document window before OnEventClicked creates one; the answer
			// decides when the DnD highlight may run.
			bool windowExisted = CheckForNewWindow( _node, false, out chainLink, out chain ) != null;
			DocumentWindow docWin = OnEventClicked( _node, _event ) as DocumentWindow;
			if( docWin != null )
			{
				// A non-empty DnDHash marks a DnD result. It is highlighted by command instead of
				// by moving a text cursor.
				if( !string.IsNullOrEmpty( _result.DnDHash ) )
				{
					// An existing or fullscreen window is highlighted after the next layout pass.
					// A new window waits for OnRestoreWindow below. Each handler removes itself
					// after one use.
					if( windowExisted || docWin.IsFullscreen() )
					{
						WindowManager.OnPostLayout += () =>
						                              {
							                              Command.execute( "highlight_dnd_node", _result.id, _result.subId, _result.DnDHash );
							                              WindowManager.OnPostLayout.RemoveThis();
						                              };
						return;
					}

					// Wait until the window has been restored before highlighting
					docWin.OnRestoreWindow += () =>
					                          {
						                          Command.execute( "highlight_dnd_node", _result.id, _result.subId, _result.DnDHash );
						                          docWin.OnRestoreWindow.RemoveThis();
					                          };
					return;
				}

				// Text results move the editor to the matched text, line and column and give the
				// panel focus.
				TextDocumentTabItem textTab = docWin.FindDocumentTab( _event.id, eDocumentType.DOCUMENT_TYPE_EVENT ) as TextDocumentTabItem;
				if( textTab != null )
				{
					textTab.GetDocument().GotoPositionInEditor( _result.matched, _result.lineNum, _result.charNum );
					TextEditorPanel panel = textTab.TabPanel as TextEditorPanel;
					ModulePackage.WindowManager.SetFocus( panel );
				}
			}
		}

		/// <summary>
		/// Callback when the close button on the dialog is pressed
		/// </summary>
		private void OnDestroyed( GUIBase _sender )
		{
			// Destruction without a close still tears the editor down.
			DeactivateObjectEditor();
		}
		
		/// <summary>
		/// Close down the object editor
		/// </summary>
		private void DeactivateObjectEditor()
		{
			// Order matters: the OnDestroyed hook is removed first, then the resource is released
			// and the window dropped, and only then is the plugin instance deactivated.
			if( m_editorWindow != null )
			{
				m_editorWindow.OnDestroyed -= OnDestroyed;
			}
			ClearObjectResource();
			m_editorWindow = null;
			PluginManager.DeactivatePlugin( typeof( ObjectEditorModule ), this );
		}

		private void ClearObjectResource()
		{
			// ObjectResource is nulled last, because the dictionary key is read from it. Later
			// calls find it null and do nothing.
			if( ObjectResource != null )
			{
				ObjectResource.StopWatchingForChange( ObjectChangedCallback );

				// We need to know if the resource is being deleted
				ObjectResource.OnDeleted -= ObjectDeletedCallback;

				// m_editorWorkspace selects the dictionary, mirroring the registration in
				// CreateEditorWindow.
				if( m_editorWorkspace == null )
				{
					OpenObjectEditors.Remove( ObjectResource.id );
				}
				else
				{
					OpenInstanceObjectEditors.Remove( m_editorWorkspace );
				}
				ObjectResource = null;
			}
		}

		#endregion

		#region Events Menu Callbacks

		private List<GMEvent> GetSelectedEvents()
		{
			// Never returns null; with no events list or no selection the list is empty.
			if( m_eventsListGadget == null )
			{
				return new List<GMEvent>();
			}

			List<GMEvent> selection = new List<GMEvent>();
			IList<TreeViewNode> nodes = m_eventsListGadget.SelectedNodes;
			if( null != nodes )
			{
				foreach( TreeViewNode node in nodes )
				{
					GMEvent selectedEvent = node.Tag as GMEvent;
					if( null != selectedEvent )
					{
						selection.Add( selectedEvent );
					}
				}
			}
			// Nodes whose Tag is not a GMEvent are skipped.
			return selection;
		}

		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Context menu command
		/// </summary>
		private void EventListMenu_AddEvent()
		{
			// Opens the event picker on the gadget the menu was opened from, with no event to
			// change, so the choice adds a new event.
			DisplayEventSelectionMenu(m_eventListMenu.FocusParent);
		}

		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Context menu command
		/// </summary>
		private void EventListMenu_DeleteEvent()
		{
			// Does nothing once ObjectResource is cleared. After deletion, focus returns to the
			// events window.
			var adapter = ObjectResource?.adapter<GMObjectAdapter>();
			
			if( adapter == null )
			{
				return;
			}

			adapter.DeleteEvents( GetSelectedEvents(), 
			                      this,
			                      () => { ModulePackage.WindowManager.SetFocus( m_eventsWindow ); } );
		}

		private static bool EventsEqual( GMEvent _eventA, GMEvent _eventB )
		{
			// Two events are the same kind when their types match. For type 4, the collision
			// object must also match; for other types, eventNum must match. For example, two
			// type-4 events against the same object are equal whatever their eventNum.
			if( _eventA.eventType == _eventB.eventType )
			{
				if( _eventA.eventType == 4 )
				{
					if( _eventA.collisionObjectId == _eventB.collisionObjectId )
					{
						return true;
					}
				}
				else if( _eventA.eventNum == _eventB.eventNum )
				{
					return true;
				}
			}
			return false;
		}

		private void EventListMenu_ViewParentEvent()
		{
			// Opens the ancestor's implementation of the selected event, with that ancestor as
			// owner so the code is shown as the parent's.
			GMEvent ev = m_eventsListGadget.SelectedNode != null ? m_eventsListGadget.SelectedNode.Tag as GMEvent : null;
			if( ev != null )
			{
				GMObject impObj;
				GMEvent inheritedEvent = ObjectResource.adapter<GMObjectAdapter>().FindInheritedEvent( ev, out impObj );
				if( inheritedEvent != null )
				{
					OnEventClicked( m_eventsListGadget.SelectedNode, inheritedEvent, impObj );
				}
			}
		}

		private void EventListMenu_OpenParentObject()
		{
			GMEvent ev = m_eventsListGadget.SelectedNode != null ? m_eventsListGadget.SelectedNode.Tag as GMEvent : null;
			if( ev != null )
			{
				GMObject impObj;
				GMEvent inheritedEvent = ObjectResource.adapter<GMObjectAdapter>().FindInheritedEvent( ev, out impObj );
				if( inheritedEvent != null )
				{
					// With fullscreen event editing only the ancestor object opens. Otherwise its
					// editor opens straight to the inherited event's script through Initialise's
					// object-plus-event path.
					if( PreferencesManager.Get<bool>( "cloud.Text Editors.OpenObjectEventsFullScreen" ) )
					{
						Command.execute( "open_object_editor", impObj );
					}
					else
					{
						Command.execute( "open_object_editor", impObj, inheritedEvent );
					}
				}
			}
		}

		private void EventListMenu_OverrideParentEvent()
		{
			if( m_eventsListGadget.SelectedNode != null )
			{
				GMEvent ev = m_eventsListGadget.SelectedNode.Tag as GMEvent;
				if( null != ev )
				{
					// Adds this object's own copy of the same event kind, including its collision
					// object, with default content that does not inherit.
					AddNewEvent( ev.eventType, ev.eventNum, true, ev.collisionObjectId?.resource as GMObject );
				}
			}
		}

		private void EventListMenu_InheritParentEvent()
		{
			if( m_eventsListGadget.SelectedNode != null )
			{
				GMEvent ev = m_eventsListGadget.SelectedNode.Tag as GMEvent;
				if( null != ev )
				{
					// Same as overriding, but the default content is created with the inherit flag
					// set.
					AddNewEvent( ev.eventType, ev.eventNum, true, ev.collisionObjectId?.resource as GMObject, true );
				}
			}
		}

		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Context menu command
		/// </summary>
		private void EventListMenu_ChangeEvent()
		{
			List<GMEvent> selectedEvents = GetSelectedEvents();
			// Changing needs exactly one selected event; other selections do nothing.
			if( selectedEvents.Count == 1 )
			{
				DisplayEventSelectionMenu(m_eventListMenu.FocusParent, selectedEvents[ 0 ]);
			}
		}

		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Enable or disable items in the context menu
		/// Only show / enable options that are appropriate to the selected event
		/// </summary>
		private void EventListMenu_ActiveStateChange( bool _active )
		{
			// Entries are set only when the menu becomes active; deactivation changes nothing.
			if( _active )
			{
				List<GMEvent> selectedEvents = GetSelectedEvents();
				
				bool isEventSelected = ( selectedEvents.Count > 0 );

				bool wantsSingleEvent = ( selectedEvents.Count == 1 );
				// Change, cut, copy and duplicate each act on a single event, so they need exactly
				// one selected.
				m_eventMenuChangeEntry.Active = wantsSingleEvent;
				m_eventMenuCutEntry.Active = wantsSingleEvent;
				m_eventMenuCopyEntry.Active = wantsSingleEvent;
				m_eventMenuDuplicateEntry.Active = wantsSingleEvent;
				// Paste depends only on the shared event clipboard, not on the selection.
				m_eventMenuPasteEntry.Active = ObjectEventClipboard.CanPaste;
				
				m_eventMenuDeleteEntry.Active = isEventSelected;

				// The delete label switches to the plural key when more than one event is
				// selected.
				m_eventMenuDeleteEntry.LocalisedLabel = ( selectedEvents.Count > 1 ? "ObjectEditor_DeleteEvents" : "ObjectEditor_DeleteEvent" );
				if( null != m_eventMenuConvertEventType )
				{
					// The convert label names the opposite of the selected event's current type.
					m_eventMenuConvertEventType.Active = wantsSingleEvent;
					if( wantsSingleEvent )
					{
						GMEvent selectedEvent = selectedEvents[ 0 ];

						m_eventMenuConvertEventType.LocalisationArguments = new[] { selectedEvent.isDnD ? Language.GetString( "ObjectEditor_EventTypeScript" ) : Language.GetString( "ObjectEditor_EventTypeDnD" ) };
					}
				}

				// Both parent entries start off. They are enabled only for a single selection on
				// an object with a parent when an inherited implementation is found.
				m_eventMenuOpenParentObject.Active = false;
				m_eventMenuViewParentEvent.Active = false;
				if( wantsSingleEvent && ObjectResource.parentObjectId != null )
				{
					GMEvent ev = selectedEvents[ 0 ];
					GMObject impObj = null;
					if( ( ObjectResource.adapter<GMObjectAdapter>().FindInheritedEvent(ev, out impObj ) != null) )
					{
						m_eventMenuOpenParentObject.Active = true;
						m_eventMenuViewParentEvent.Active = true;
					}
				}
			}
		}

		[Function("delete_object_editor", "", "trigger delete on the object editor focus", @group: "command")]
		[InputDefault("Delete", eInputLevel.Resource, "", "Delete")]
		public void DeletePressed()
		{
			// The Delete shortcut acts only while the events window is active, so it does not
			// delete events while another window has focus.
			if( ModulePackage.WindowManager.ActiveWindow == m_eventsWindow )
			{
				EventListMenu_DeleteEvent( );
			}
		}

		[Function("object_editor_duplicate_event", "", "Duplicate the selected event.", @group: "command")]
		[InputDefault("CTRL+D", eInputLevel.Resource, "", "Duplicate")]
		public void EventListMenu_DuplicateEvent()
		{
			if( m_eventsListGadget == null )
			{
				return;
			}

			// Duplicate copies the first selected event to the shared clipboard and pastes it
			// straight back, replacing whatever was copied before.
			if( ModulePackage.WindowManager.ActiveWindow == m_eventsWindow )
			{
				IList<GMEvent> events = GetSelectedEvents();
				if( events == null || !events.Any() )
				{
					return;
				}

				ObjectEventClipboard.CopyEvent( events[ 0 ] );		
				ObjectEventClipboard.PasteEvent( ObjectResource, this, m_eventsWindow );
			}
		}

		[Function( "object_editor_paste_event_win", "", "Paste the copied event.", @group: "command" )]
		[InputDefault( "SHIFT+Insert", eInputLevel.Resource )]
		public void EventListMenu_PasteEvent_Win()
		{
			// The Insert-based shortcuts are skipped on Mac and run the normal handler elsewhere.
			if( Platform.OSType != eOSType.eOSTYPE_MAC )
			{
				EventListMenu_PasteEvent();
			}
		}

		[Function("object_editor_paste_event", "", "Paste the copied event.", @group: "command")]
		[InputDefault("CTRL+V", eInputLevel.Resource, "", "Paste")]
		public void EventListMenu_PasteEvent()
		{
			if( m_eventsListGadget == null )
			{
				return;
			}
			if( ModulePackage.WindowManager.ActiveWindow == m_eventsWindow )
			{
				// A pasted event is queued in the pending list so its script opens once the
				// rebuilt list contains its node.
				ObjectEventClipboard.PasteEvent( ObjectResource, this, m_eventsWindow, _newEvent =>
				                                                                       {
					                                                                       if( _newEvent != null )
					                                                                       {
						                                                                       m_pendingEditEvents.Add( _newEvent );
					                                                                       }
				                                                                       });
			}
		}
		
		[Function("object_editor_copy_event", "", "Copy the selected event.", @group:"command")]
		[InputDefault("CTRL+C", eInputLevel.Resource, "", "Copy")]
		public void EventListMenu_CopyEvent()
		{
			if( m_eventsListGadget == null )
			{
				return;
			}
			if( ModulePackage.WindowManager.ActiveWindow == m_eventsWindow )
			{
				IList<GMEvent> events = GetSelectedEvents();
				if( events == null || !events.Any() )
				{
					return;
				}
				ObjectEventClipboard.CopyEvent( events[ 0 ] );
			}
		}

		[Function("object_editor_copy_event_win", "", "Copy the selected event.", @group:"command")]
		[InputDefault("CTRL+Insert", eInputLevel.Resource)]
		public void EventListMenu_CopyEvent_Win()
		{
			if( Platform.OSType != eOSType.eOSTYPE_MAC )
			{
				EventListMenu_CopyEvent();
			}
		}

		[Function("object_editor_cut_event", "", "Cut the selected event.", @group: "command")]
		[InputDefault("CTRL+X", eInputLevel.Resource, "", "Cut")]
		public void EventListMenu_CutEvent()
		{
			if( m_eventsListGadget == null )
			{
				return;
			}
			if( ModulePackage.WindowManager.ActiveWindow == m_eventsWindow )
			{
				List<GMEvent> events = GetSelectedEvents();
				if( events == null || !events.Any() )
				{
					return;
				}
				// Only the first selected event is cut.
				ObjectEventClipboard.CutEvent( events[ 0 ], ObjectResource, this );
			}
		}
		
		[Function("object_editor_cut_event_win", "", "Cut the selected event.", @group:"command")]
		[InputDefault("SHIFT+Delete", eInputLevel.Resource)]
		public void EventListMenu_CutEvent_Win()
		{
			if( Platform.OSType != eOSType.eOSTYPE_MAC )
			{
				EventListMenu_CutEvent();
			}
		}

		[Function("object_editor_rename", "", "Rename the object.", @group:"command")]
		[InputDefault("F2", eInputLevel.Resource, "", "Rename")]
		public void Rename()
		{
			// Focuses the name box and selects its text so typing replaces the name.
			if( m_nameTextBox != null )
			{
				ModulePackage.WindowManager.SetFocus( m_nameTextBox );
				m_nameTextBox.SelectAll();
			}
		}

		#endregion
		
		#region Object-Frame Callbacks (Parent/Child)
		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Parent (from Assets list) dropped into the gadget - store the value in the resource
		/// </summary>
		/// <param name="_newParentId">The new parent resList object</param>
		private void SetObjectParent( IdReference _newParentId )
		{
			// Non-object ids are logged and ignored.
			GMObject parentObj = _newParentId.resource as GMObject;
			if( null == parentObj )
			{
				Log.WriteLine( eLog.Critical, "Trying to set non-object resource as parent." );
				return;
			}

			// Refuses a parent that would make the chain loop back to this object.
			if( parentObj != null && ObjectResource.adapter<GMObjectAdapter>().CyclicParentCheck( parentObj ) )
			{
				System.Console.WriteLine( "This will create a loop in parents" );
				return;
			}
			
			GMObject parentObjectView = parentObj;
			// The parent is set through UndoManager, so it can be undone.
			UndoManager.DoUndoableAction( "Set Parent Object", ObjectResource, () => ObjectResource.parentObjectId = parentObjectView.id );
		}

		private void ParentsButtonClick( GUIBase _gadget )
		{
			// The object itself is excluded from the choices, so it cannot become its own parent.
			var od = new ResourceListViewParams(this, new[ ] { typeof( GMObject ) }, new[ ] { ObjectResource.id } )
			{
				FocusParent = _gadget,
				AddNone = true
			};

			od.LocalisationCaption = "ObjectEditor_SelectParent";

			ResourcesHelper.ShowResourceAssetExplorer( od, SetObjectParent );
		}
		
		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Spawn a menu to pick a Sprite Mask
		/// </summary>
		/// <param name="_gadget">Button that was pressed</param>
		private void MaskButtonClick( GUIBase _gadget )
		{
			// The mask picker lists an entry that reuses the object's sprite first, then every
			// sprite. Any choice goes through the undoable SetMaskSpriteView.
			AssetExplorer ae = new AssetExplorer(this, "ObjectEditor_SelectMask", null);
			ae.FocusParent = _gadget;

			ae.OnItemSelected += ( ListViewItem _item ) =>
			                     {
				                     IdReference id = _item.Tag as IdReference;
				                     SetMaskSpriteView(ObjectResource, id);
			                     };

			ListViewItem spriteView = new ListViewItem(ObjectResource.spriteId, "ObjectEditor_MaskSameAsSprite");
			ae.AddChildGadget(spriteView);
			
			// The empty ignore list means no sprite is excluded.
			List<ListViewItem> lst = ResourcesHelper.BuildResourceListView( new ResourceListViewParams( this, new [] { typeof( GMSprite ) }, new IdReference[] {} ) );

			foreach( ListViewItem lvi in lst )
			{
				ae.AddChildGadget( lvi );
			}
			
			// Position and show our context menu
			ae.ActivateAtMouse();
		}
		
		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Player clicked on button to open/bring to front the collision shape editor
		///
		/// Opens the mini physics shape editor window so the user can create a master collision for the object.
		/// </summary>
		private void ModifyCollisionShape_ButtonClick()
		{
			// Only one shape editor exists per object editor; a second request focuses and pans to
			// it.
			if( m_physicsShapeEditor != null )
			{
				ModulePackage.WindowManager.SetFocus( m_physicsShapeEditor.Window );
				ModulePackage.WindowManager.PanToGadget( m_physicsShapeEditor.Window );
				return;
			}

			// Make the window
			List<IGadget> createdLayout = ModulePackage.WindowManager.CreateLayout( "ObjectEditor_PhysicsShapeWindow" );
			// Returns quietly when the layout does not produce a Window.
			if( createdLayout == null || createdLayout.Count == 0 )
			{
				return;
			}

			var window = createdLayout[ 0 ] as Window;
			if( window == null )
			{
				return;
			}
			
			// Applies any stored collision-shape bookmark to the new window.
			UpdateBookmark( window, null, ObjectBookmark.ActiveWindow.COLLISION_SHAPE );
			
			// Chaining waits for the next layout pass and links from m_physicsWindow. GetBookmark
			// and RestoreLayout open the physics window first for this reason.
			WindowManager.OnPostLayout += () =>
			                              {
				                              WindowManager.OnPostLayout.RemoveThis();
				                              if( m_editorWorkspace == null )
				                              {
					                              ModulePackage.WindowManager.AddChainLink( m_physicsWindow, window, null );
				                              }
				                              else
				                              {
					                              m_editorWorkspace.AddChainLink( m_physicsWindow, window );
				                              }
			                              };
			ModulePackage.WindowManager.SetFocus( window );
			ModulePackage.WindowManager.PanToGadget( window );

			// Clearing m_physicsShapeEditor lets the next click create a fresh editor, and removes
			// the window from saved layouts and bookmarks.
			window.OnCloseBegin += () =>
			                       {
				                       window.OnCloseBegin.RemoveThis();
				                       window                 = null;
				                       m_physicsShapeEditor   = null;
			                       };
			// Created after the close hook is attached. The save commands toggle ProjectSaving on
			// this instance.
			m_physicsShapeEditor = new PhysicsShapeEditor(ObjectResource, this, window);
		}
		
		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Player pressed the edit sprite mask button - open the resource editor for the sprite
		/// </summary>
		private void EditMask_ButtonClick()
		{
			// Opens the mask sprite if set, otherwise the object's sprite; with neither, nothing
			// opens.
			IdReference id = ObjectResource.spriteMaskId ?? ObjectResource.spriteId;
			if( id != null )
			{
				ResourcesHelper.OpenResourceEditor( id );
			}
		}

		private bool OnEventsWindowKeyDown( Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat )
		{
			TreeViewNode selectNode = null;
			// Only Down and Up are handled, and only when the list has nodes. Other keys return
			// false so they reach other handlers.
			if( m_eventsListGadget != null && m_eventsListGadget.Nodes != null && m_eventsListGadget.Nodes.Count > 0 )
			{
				if( _key == Key.Down )
				{
					selectNode = m_eventsListGadget.Nodes.First();
				}
				else if( _key == Key.Up )
				{
					selectNode = m_eventsListGadget.Nodes.Last();
				}
				// With no selection, Down selects the first node and Up the last. With a
				// selection, focus moves to the selected node instead.
				if( selectNode != null )
				{
					if( m_eventsListGadget.SelectedNode != null )
					{
						selectNode = m_eventsListGadget.SelectedNode;
					}
					else
					{
						m_eventsListGadget.SelectNode(selectNode, false, true);
					}
					ModulePackage.WindowManager.SetFocus(selectNode);
					// Returning true consumes the key.
					return true;
				}
			}
			
			return false;
		}

		private void EventNodeFlowSelect( TreeViewNode _gadgetSelected )
		{
			// An event missing from the object's own list must be inherited, so it opens with the
			// ancestor that implements it as owner.
			GMEvent gmEvent = _gadgetSelected.Tag as GMEvent;
			if( gmEvent != null )
			{
				// If it's not in my object, it must be my parents
				if( ObjectResource.eventList.Find( _ev => _ev.id == gmEvent.id ) == null )
				{
					GMObject impObj = null;
					if( ObjectResource.adapter<GMObjectAdapter>().FindInheritedEvent( gmEvent, out impObj ) != null )
					{
						OnEventClicked( _gadgetSelected, gmEvent, impObj );
					}
				}
				else
				{
					OnEventClicked( _gadgetSelected, gmEvent );
				}
			}
		}
		
		private void Events_ButtonClick()
		{
			// The window is built only once; later calls just focus and pan to it.
			if( m_eventsWindow == null )
			{
				List<IGadget> layoutResults = ModulePackage.WindowManager.CreateLayout( "ObjectEditorEvents" );
				if( layoutResults != null && layoutResults.Count > 0 )
				{
					m_eventsWindow = layoutResults[ 0 ] as Window;
					if( m_eventsWindow != null )
					{
						// Applies any stored events-window bookmark to the new window.
						UpdateBookmark( m_eventsWindow, null, ObjectBookmark.ActiveWindow.EVENTS );
						
						// No need to bind - all the data is source from ObjectResource
						// Find the children of the event window
						TreeView eventsList = m_eventsWindow.FindGadget<TreeView>( "events_list" );
						m_eventsListGadget = eventsList;
						if( eventsList != null )
						{
							// Lets objects be dropped on the list to add collision events.
							SetupEventListDnd( eventsList );

							// Fills the list right away instead of waiting for a deferred rebuild.
							PopulateEventsList( eventsList, ObjectResource );

							// Must do this here since PopulateEventsList will strip away the clicked nodes
							eventsList.OnMouseDown += ( _mousex, _mousey, _buttons ) => eventsList.ClearSelectedNodes();
							if( null != m_eventListMenu )
							{
								m_eventListMenu.AttachToGadget( eventsList );
							}

							// Hooked on the list, the title bar and the window, so Up and Down
							// reach the list wherever focus is within it.
							eventsList.OnKeyDown += OnEventsWindowKeyDown;
							m_eventsWindow.WindowTitleBar.OnKeyDown += OnEventsWindowKeyDown;
							m_eventsWindow.OnKeyDown += OnEventsWindowKeyDown;

							// Keyboard acceptance of a node opens it the same way a click does.
							eventsList.OnNodeSelectedFlowAccept += EventNodeFlowSelect;
						}
						
						Button but = m_eventsWindow.FindGadget<Button>( "add_event_button" );
						if( but != null )
						{
							but.OnButtonClick += () => DisplayEventSelectionMenu( but );
						}
						// The shortcut is registered even when the add button is missing; a null
						// button is passed through.
						KeyboardShortcutManager.RegisterButton( "Object Editor", "add_event", but, this );
						
						// Add this window into our chain
						if( m_editorWorkspace == null )
						{
							// The events window hangs off the events button, in the WindowManager
							// or in the attached chain.
							ModulePackage.WindowManager.AddChainLink( m_eventsButton, m_eventsWindow, null );
						}
						else
						{
							m_editorWorkspace.AddChainLink( m_eventsButton, m_eventsWindow );
						}
						
						ModulePackage.WindowManager.SetFocus( m_eventsWindow );
						ModulePackage.WindowManager.PanToGadget( m_eventsWindow );
						// We need to know when events window is closed
						m_eventsWindow.OnCloseBegin += () =>
						                               {
							                               // Stops watching collision objects and nulls both
							                               // fields; other methods test these fields to see
							                               // whether the events window is open.
							                               m_eventsWindow.OnCloseBegin.RemoveThis();
							                               ClearWatchedCollisionObjects();
							                               m_eventsWindow = null;
							                               m_eventsListGadget = null;
						                               };
					}
				}
			}

			// Runs whether the window was just built or already open, so a repeat click only
			// brings it to the front.
			ModulePackage.WindowManager.SetFocus( m_eventsWindow );
			ModulePackage.WindowManager.PanToGadget( m_eventsWindow );
		}
		
		private void Parent_ButtonClick()
		{
			// Built once per open. It is bound to ObjectResource so its gadgets show the object's
			// parent data.
			if( m_parentWindow == null )
			{
				List<IGadget> layoutResults = ModulePackage.WindowManager.CreateLayout( "ObjectEditor_ParentSettings" );
				if( layoutResults != null && layoutResults.Count > 0 )
				{
					m_parentWindow = layoutResults[ 0 ] as Window;
					if( m_parentWindow != null )
					{
						UpdateBookmark( m_parentWindow, null, ObjectBookmark.ActiveWindow.PARENT );

						m_parentWindow.BindModelObject( ObjectResource );
						
						m_editparent = m_parentWindow.FindGadget<Button>( "edit_parent_button" );
						if( m_editparent != null )
						{
							m_editparent.OnButtonClick += EditParent_ButtonClick;
							// The edit-parent button is deactivated while there is no parent;
							// ObjectChangedCallback updates it on parentObjectId.
							m_editparent.Deactivated = ObjectResource.parentObjectId == null;
							KeyboardShortcutManager.RegisterButton( "Object Editor", "edit_parent", m_editparent, this );
						}
						
						m_parentResourceButton = m_parentWindow.FindGadget<ResourceButton>( "parent_button" );
						if (m_parentResourceButton != null)
						{
							// The parent picker and the parent drop panel both exclude the object
							// and its direct children.
							m_parentResourceButton.ProvideIgnoreList =
								() => GetParentIgnoreList();
                            
							KeyboardShortcutManager.RegisterButton( "Object Editor", "select_parent", m_parentResourceButton, this );
						}
						
						// Find the drop panel
						m_parentDropPanel = m_parentWindow.FindGadget<ResourceDropPanel>( "parent_drop_panel" );
						if( m_parentDropPanel != null )
						{
							// Both drop panels accept only objects.
							m_parentDropPanel.ResourceFilter = new []{ typeof( GMObject ) };
							m_parentDropPanel.OnActivatedChange += DropPanel_ActivatedChange;
							m_parentDropPanel.ProvideIgnoreList = ( ) => GetParentIgnoreList();
							
							// Find drag message
							m_dragParentLabel = m_parentDropPanel.FindGadget( "drag_message" );
							// The drag message stays hidden until a drag hovers over the panel.
							m_dragParentLabel.RequestDisabled = true;
						}
						
						// Find the drop panel
						m_childDropPanel = m_parentWindow.FindGadget<ResourceDropPanel>( "child_drop_panel" );
						if( m_childDropPanel != null )
						{
							m_childDropPanel.ResourceFilter = new []{ typeof( GMObject ) };
							m_childDropPanel.OnActivatedChange += DropPanel_ActivatedChange_Child;
							m_childDropPanel.ProvideIgnoreList = ( ) => GetChildIgnoreList();
							// Dropping objects on the child panel makes each one a child of this
							// object.
							m_childDropPanel.OnSetResource += AddChildObjects;
							
							// Find drag message
							m_dragChildLabel = m_childDropPanel.FindGadget( "child_drag_message" );
							m_dragChildLabel.RequestDisabled = true;
						}

						var addChildButton = m_parentWindow.FindGadget<Button>( "btn_add_child" );
						if( addChildButton != null )
						{
							addChildButton.OnButtonClick += ShowChildAssetExplorer;
							KeyboardShortcutManager.RegisterButton( "Object Editor", "add_child", addChildButton, this );
						}

						m_childrenTree = m_parentWindow.FindGadget<ObjectChildrenTreeView>( "children_listbox" );
						if( m_childrenTree != null )
						{
							// Filled from the object now; later updates come through Tick after
							// reference changes.
							m_childrenTree.Populate( ObjectResource );
							m_childrenTree.OnDestroyed += ( _sender ) =>
							                              {
								                              if( _sender == m_childrenTree )
								                              {
									                              m_childrenTree = null;
								                              }
							                              };
						}
						// Add this window into our chain
						if( m_editorWorkspace == null )
						{
							// Chained from the parent button, like the other child windows.
							ModulePackage.WindowManager.AddChainLink( m_parentButton, m_parentWindow, null );
						}
						else
						{
							m_editorWorkspace.AddChainLink( m_parentButton, m_parentWindow );
						}
						
						ModulePackage.WindowManager.SetFocus( m_parentWindow );
						ModulePackage.WindowManager.PanToGadget( m_parentWindow );
						// We need to know when parent window is closed
						m_parentWindow.OnCloseBegin += () =>
						                               {
							                               // Nulling these fields makes
							                               // DropPanel_ActivatedChange return early after
							                               // close.
							                               m_parentDropPanel = null;
							                               m_parentResourceButton = null;
							                               m_parentWindow.OnCloseBegin.RemoveThis();
							                               m_parentWindow = null;
						                               };
					}
				}
			}

			ModulePackage.WindowManager.SetFocus( m_parentWindow );
			ModulePackage.WindowManager.PanToGadget( m_parentWindow );
		}
		
		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Edit button (for parent) was pressed
		/// </summary>
		private void EditParent_ButtonClick()
		{
			// Reached only while the button is active, which requires a parent id.
			GMObject parentObject = ObjectResource.parentObjectId.resource as GMObject;
			if( parentObject != null )
			{
				ResourcesHelper.OpenResourceEditor( parentObject.id );
			}
		}

		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Present the asset explorer - limited to object resources - to enable the user to create a new child
		/// object for the current object.
		/// </summary>
		private void ShowChildAssetExplorer()
		{
			// The child picker excludes the object and its direct parent.
			var od = new ResourceListViewParams( this, new[] { typeof(GMObject) }, new IdReference[ 0 ] )
			{
				FocusParent = m_parentWindow,
				AddNone = false,
				IgnoreList = GetChildIgnoreList().ToArray()
			};

			// When the asset data provides a singular name, the caption names the resource type
			// through the generic caption.
			var data = IDEAssetData.GetData<GMObject>();
			if( data?.singularName != null )
			{
				od.LocalisationCaption = "AssetExplorer_SelectResourceType";
				od.LocalisationArgs = new[] { Language.GetString( data.singularName ) };
			}

			ResourcesHelper.ShowResourceAssetExplorer( od, AddChildObject );
		}

		private void AddChildObjects( List<IdReference> _resources )
		{
			foreach (var res in _resources)
			{
				AddChildObject( res );
			}
		}

		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// New child object dropped into the gadget - set the corresponding object the selected parent
		/// </summary>
		/// <param name="_resource">The ID of the new object to be the child of ObjectResource</param>
		private void AddChildObject( IdReference _resource )
		{
			// Ignores non-objects and a cleared editor. The child's parent is assigned directly
			// rather than through UndoManager, and only when the cyclic check passes.
			GMObject newChildObj = _resource.resource as GMObject;
			if( newChildObj == null || ObjectResource == null )
			{
				return;
			}

			// Make sure it's not a parent of mine first
			if( !ObjectResource.adapter<GMObjectAdapter>().CyclicParentCheck( newChildObj, ObjectResource ) )
			{
                // Set the parent of the 'new child'
                newChildObj.parentObjectId = ObjectResource.id;
			}
		}

		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Update the drop panel's look when a drag starts or ends over it
		/// </summary>
		private void DropPanel_ActivatedChange( bool _active )
		{
			// Returns once the panel is closed or destroyed. While a drag hovers, the panel
			// content turns white, the drag message shows and the other children hide; leaving
			// reverses this.
			if (m_parentDropPanel == null || m_parentDropPanel.Destroyed)
			{
				return;
			}
			
			// Update font colours
			m_parentDropPanel.ContentColour = _active ? Colour.White : Colour.NOALPHA_Black ;
			
			// Update label states
			m_dragParentLabel.RequestDisabled = !_active;

			// Each direct child is hidden while a drag hovers.
			foreach( var child in m_parentDropPanel.ChildGadgets)
			{
				child.RequestDisabled = _active;
			}
		}

		private void DropPanel_ActivatedChange_Child( bool _active )
		{
			if (m_childDropPanel == null || m_childDropPanel.Destroyed)
			{
				return;
			}

			// Update font colours
			m_childDropPanel.ContentColour = _active ? Colour.White : Colour.NOALPHA_Black ;
			
			// Update label states
			m_dragChildLabel.RequestDisabled = !_active;

			foreach( var child in m_childDropPanel.ChildGadgets)
			{
				child.RequestDisabled = _active;
			}
		}

		private List<IdReference> GetChildIgnoreList()
		{
			// A cleared editor yields an empty list rather than null.
			if( ObjectResource == null)
			{
				return new List<IdReference>();
			}
			
			// Only the object and its direct parent are excluded. For example, with parent P, the
			// list holds this object and P.
			List<IdReference> ignoreList = new List<IdReference>();
			ignoreList.Add( ObjectResource.id );

			if( ObjectResource.parentObjectId != null )
			{
				ignoreList.Add( ObjectResource.parentObjectId );
			}
			
			return ignoreList;
		}

		/// <summary>
		/// Only direct children are excluded; returns an empty list once ObjectResource is cleared.
		/// </summary>
		private List<IdReference> GetParentIgnoreList()
		{
			if( ObjectResource == null)
			{
				return new List<IdReference>();
			}
			
			List<IdReference> ignoreList = new List<IdReference>();

			ignoreList.Add( ObjectResource.id );
			IList<GMObject> ar = ObjectResource.adapter<GMObjectAdapter>().RetrieveChildren();
			foreach ( GMObject go in ar )
			{
				// A null child is logged and breaks into the debugger, then skipped.
				if( go == null )
				{
					Log.WriteLine( eLog.Critical, "GetParentIgnoreList returns null child" );
					NorraVio.BreakDebugger();
				}
				else
				{
					ignoreList.Add( go.id );
				}
			}
			return ignoreList;
		}

		#endregion

		#region Object-Frame Callbacks (Properties)
		/// ------------------------------------------------------------------------------------------------
		private void Properties_ButtonClick()
		{
			// The layout's first gadget must be an ObjectVariablesWindow. Anything else logs,
			// breaks and returns before focusing.
			if( m_variablesWindow == null )
			{
				List<IGadget> layoutResults = ModulePackage.WindowManager.CreateLayout( "ObjectEditor_InstancePropertiesWindow" );
				if( layoutResults != null && layoutResults.Count > 0 )
				{
					m_variablesWindow = layoutResults[ 0 ] as ObjectVariablesWindow;
					if( m_variablesWindow != null )
					{
						m_variablesWindow.SetupObjectEditor(ModulePackage.WindowManager, ObjectResource);
						
						UpdateBookmark( m_variablesWindow, null, ObjectBookmark.ActiveWindow.PROPERTIES );
						// Add this window into our chain
						if( m_editorWorkspace == null )
						{
							ModulePackage.WindowManager.AddChainLink( m_propertiesButton, m_variablesWindow, null );
						}
						else
						{
							m_editorWorkspace.AddChainLink( m_propertiesButton, m_variablesWindow );
						}

						ModulePackage.WindowManager.SetFocus( m_variablesWindow );
						ModulePackage.WindowManager.PanToGadget( m_variablesWindow );
						// We need to know when variables window is closed
						m_variablesWindow.OnDestroyed += _sender =>
						                                 {
							                                 if( m_variablesWindow != null )
							                                 {
								                                 m_variablesWindow.OnDestroyed.RemoveThis();
								                                 m_variablesWindow = null;
							                                 
								                                 // On destroy, a project save is requested if editing
								                                 // variables left the object dirty.
								                                 if( ObjectResource?.isDirty == true )
								                                 {
									                                 FileIO.RequestProjectSave();
								                                 }
							                                 }
						                                 };
					}
					else
					{
						NorraVio.BreakDebugger();
						Log.WriteLine( eLog.Critical, "No ObjectVariablesWindow in layout ObjectEditor_InstancePropertiesWindow" );
						return;
					}
				}
			}

			ModulePackage.WindowManager.SetFocus( m_variablesWindow );
			ModulePackage.WindowManager.PanToGadget( m_variablesWindow );
		}

		private void HighlightObjectProperty(string _variableName)
		{
			// The object's own properties are searched first, by variable name. Overridden
			// properties are searched next and focused by their propertyId. With no match nothing
			// opens.
			var properties = ObjectResource.properties;
			if (properties != null)
			{
				foreach( var prop in properties)
				{
					if( prop.varName == _variableName )
					{
						Properties_ButtonClick();
						m_variablesWindow.FocusVariableEntry(prop.id, true);
						return;
					}
				}
			}

			var overriddenProperties = ObjectResource.overriddenProperties;
			if (overriddenProperties != null)
			{
				foreach( var overriddenProp in overriddenProperties)
				{
					if( overriddenProp.varName == _variableName )
					{
						Properties_ButtonClick();
						m_variablesWindow.FocusVariableEntry(overriddenProp.propertyId, true);
						return;
					}
				}
			}
        }
		#endregion
		
		#region Object-Frame Callbacks (Physics)
		/// ------------------------------------------------------------------------------------------------
		private void Physics_ButtonClick()
		{
			// Built once and bound to ObjectResource so its gadgets edit the physics fields.
			if( m_physicsWindow == null )
			{
				List<IGadget> layoutResults = ModulePackage.WindowManager.CreateLayout( "ObjectEditor_PhysicsSettings" );
				if( layoutResults != null && layoutResults.Count > 0 )
				{
					m_physicsWindow = layoutResults[ 0 ] as Window;
					if( m_physicsWindow != null )
					{
						UpdateBookmark( m_physicsWindow, null, ObjectBookmark.ActiveWindow.PHYSICS );
						
						m_physicsWindow.BindModelObject( ObjectResource );
						
						m_physicsShapeButton = m_physicsWindow.FindGadget<Button>( "modify_collision_shape_button" );
						if( m_physicsShapeButton != null )
						{
							m_physicsShapeButton.OnButtonClick += ModifyCollisionShape_ButtonClick;
						}
						// Add this window into our chain
						if( m_editorWorkspace == null )
						{
							ModulePackage.WindowManager.AddChainLink( m_physicsButton, m_physicsWindow, null );
						}
						else
						{
							m_editorWorkspace.AddChainLink( m_physicsButton, m_physicsWindow );
						}

						ModulePackage.WindowManager.SetFocus( m_physicsWindow );
						ModulePackage.WindowManager.PanToGadget( m_physicsWindow );
						// The shortcut is registered after the button lookup, so a missing button
						// registers null.
						KeyboardShortcutManager.RegisterButton( "Object Editor", "modify_collision_shape", m_physicsShapeButton, this );
						// We need to know when physics window is closed
						m_physicsWindow.OnCloseBegin += () =>
						                                {
							                                // The null test keeps a second close notification
							                                // from running RemoveThis again.
							                                if( m_physicsWindow != null )
							                                {
								                                m_physicsWindow.OnCloseBegin.RemoveThis();
								                                m_physicsWindow = null;
							                                }
						                                };
					}
				}
			}

			ModulePackage.WindowManager.SetFocus( m_physicsWindow );
			ModulePackage.WindowManager.PanToGadget( m_physicsWindow );
		}
		#endregion
		#region Eventlist Management
		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Show a menu that will let the user pick events from a list of currently available ones.
		/// </summary>
		/// <param name="_gadget">The gadget on which to hook the context menu</param>
		/// <param name="_changeEvent">The event to change</param>
		private void DisplayEventSelectionMenu( GUIBase _gadget, GMEvent _changeEvent = null )
		{
			// Stores the event to change, or null to add, for EventMenuEntrySelected, then shows
			// the event menu at the mouse.
			m_changeEvent = _changeEvent;
			ResourceMenuHelper.BuildObjectEventsContextMenu( _gadget, EventMenuEntrySelected ).ActivateMenuAtMousePos(_gadget);
		}

		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// An event has been selected, so let's update our listview.
		/// </summary>
		/// <param name="nEventNum">The event number selected by the user</param>
		/// <param name="nSubEvent">Subevent</param>
		/// <param name="_collisionObjId">Collision object</param>
		private void EventMenuEntrySelected( int nEventNum, int nSubEvent, IdReference _collisionObjId )
		{
			// A negative event number is ignored.
			if( nEventNum >= 0 )
			{
				// Resolves the optional collision object id to an object; a missing id gives null.
				GMObject object2 = _collisionObjId?.resource as GMObject;
				
				// Changing goes through the adapter and stops if ObjectResource has been cleared.
				if( m_changeEvent != null )
				{
					var adapter = ObjectResource?.adapter<GMObjectAdapter>();

					if( adapter == null )
					{
						return;
					}
					
					adapter.ChangeEvent( m_changeEvent, nEventNum, nSubEvent, object2, this );
				}
				else
				{
					// When adding and no collision object is given, the object itself is passed.
					AddNewEvent( nEventNum, nSubEvent, true, object2 ?? ObjectResource );
				}
			}
		}
		#endregion

		#region Object Callbacks

		private void ObjectChangedCallback( object _sender, string _propertyName )
		{
			// Property names come from StartWatchingForChange. Names beginning "parentObjectId."
			// report changes further up the parent chain.
			switch( _propertyName )
			{
				case "eventList":
					UpdateEventsList();
					break;
				case "references":
					// Only sets the flag; Tick repopulates the children tree.
					if( m_childrenTree != null && ObjectResource == _sender )
					{
						m_bRefreshChildList = true;
					}
					break;
				case "name":
					if( m_editorWindow != null && ObjectResource != null )
					{
						m_editorWindow.WindowTitleBar.LocalisationArguments = new[] { ObjectResource.name };
					}
					break;
				// A new parent changes the inherited rows, so the list is rebuilt, and the
				// edit-parent button follows the new value.
				case "parentObjectId":
					if( m_editparent != null )
					{
						m_editparent.Deactivated = ObjectResource.parentObjectId == null;
					}                    
					UpdateEventsList();
					break;
				case "spriteMaskId":
				case "spriteId":
					// Same rule as HookEditMaskButton: active when either the mask or the sprite
					// is set.
					if( m_editMaskButton != null && ObjectResource != null )
					{
						m_editMaskButton.Deactivated = (ObjectResource.spriteMaskId == null && ObjectResource.spriteId == null);
					}
					break;
				default:
					// A nested change to an ancestor's events, parent or name alters inherited
					// rows or the parent names shown on them, so the list is rebuilt.
					if( _propertyName.StartsWith( "parentObjectId" ) )
					{
						if( _propertyName.EndsWith( ".eventList" ) ||
						    _propertyName.EndsWith( ".parentObjectId" ) ||
						    _propertyName.EndsWith( ".name" ) )
						{
							UpdateEventsList();
						}
					}
					break;
			}
		}

		private void ObjectDeletedCallback( object _sender )
		{
			// Clearing first leaves ObjectResource null, so the close handler skips caching a
			// layout for the deleted object.
			ClearObjectResource();
			m_editorWindow.Close( eWindowCloseReason.Programmatic );
		}
		#endregion

		#region Watching Collision Objects

		private void ClearWatchedCollisionObjects()
		{
			// Undoes each hook SetWatchedCollisionObjects added, then empties the list.
			foreach( GMObject obj in m_collisionObjWatchList )
			{
				obj.StopWatchingForChange( CollisionObjectChanged );
				obj.OnDeleted -= CollisionObjectDeleted;
			}
			m_collisionObjWatchList.Clear();
		}

		private void SetWatchedCollisionObjects()
		{
			// Only type-4 events whose collision id resolves to an object are watched; unresolved
			// ids are skipped.
			foreach (var gmEvent in ObjectResource.eventList)
			{
				if( gmEvent.eventType == 4 && gmEvent.collisionObjectId != null )
				{
					var gmObject = gmEvent.collisionObjectId.resource as GMObject;
					if( gmObject == null )
					{
						continue;
					}
					gmObject.StartWatchingForChange( CollisionObjectChanged );
					gmObject.OnDeleted += CollisionObjectDeleted;
					m_collisionObjWatchList.Add( gmObject );
				}
			}
		}

		/// <summary>
		/// Any property change on a collision object queues a rebuild, since its name appears in
		/// the row.
		/// </summary>
		private void CollisionObjectChanged( object _sender, string _propertyName )
		{
			UpdateEventsList();
		}

		private void CollisionObjectDeleted( object _sender )
		{
			UpdateEventsList();
		}
		#endregion

		#region Events List UI Management
		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// This method is called when anything in the ObjectResources object (like an event is changed)
		/// </summary>
		private void UpdateEventsList()
		{
			// Queues one rebuild on the next post-input pass; the handler removes itself after
			// running. The rebuild is skipped if the events window has closed by then.
			if( !m_bEventListDirty )
			{
				m_bEventListDirty = true;
				WindowManager.OnPostInput += () =>
				                             {
					                             if( m_eventsWindow != null && m_eventsListGadget != null )
					                             {
						                             PopulateEventsList( m_eventsListGadget, ObjectResource );
					                             }
					                             WindowManager.OnPostInput.RemoveThis();
				                             };
			}
		}

		/// <summary>
		/// One ancestor event in the list: the event, the ancestor object that owns it, and this
		/// object's own event of the same kind if there is one.
		/// </summary>
		class ParentEventRef
		{
			public ParentEventRef( GMEvent _event, GMObject _object )
			{
				m_event = _event;
				m_object = _object;
			}
			public GMEvent m_event;
			public GMObject m_object;
			public GMEvent m_overridingEvent;
		}

		private List<ParentEventRef> CollectParentEvents( GMObject _currentObj )
		{
			// Walks from the direct parent upward. An event kind already taken from a nearer
			// ancestor is skipped, so the nearest implementation wins. For example, if the parent
			// has Create and the grandparent has Create and Step, the list holds the parent's
			// Create and the grandparent's Step.
			List<ParentEventRef> parentEvents = new List<ParentEventRef>();

			GMObject parentObject = _currentObj.parentObjectId?.resource as GMObject;
			while( parentObject != null )
			{
				GMObject levelObject = parentObject;
				foreach( GMEvent pev in levelObject.eventList )
				{
					ParentEventRef pref = new ParentEventRef( pev, levelObject );

					if( parentEvents.Find( _pev => EventsEqual( _pev.m_event, pref.m_event ) ) == null )
					{
						// Records this object's own event of the same type, number and collision
						// object, if any; a match means the ancestor event is overridden.
						pref.m_overridingEvent = _currentObj.adapter<GMObjectAdapter>().FindEvent( pev.eventType, pev.eventNum, pev.collisionObjectId?.resource as GMObject );
						parentEvents.Add( pref );
					}
					
				}
				parentObject = levelObject.parentObjectId?.resource as GMObject;
			}
			return parentEvents;
		}
		
		private void PopulateEventsList( TreeView _treeViewGadget, GMObject _obj )
		{
			// Reset first so that changes made during the rebuild can queue another one.
			m_bEventListDirty = false;

			// Watchers are dropped here and set up again after the loop from the current events.
			ClearWatchedCollisionObjects();

			if( _obj == null )
			{
				return;
			}

			// Rebuilds the tree in place. Nodes are reused when their Tag is the same event, new
			// events get new nodes, and leftover nodes are removed and their document tabs closed.
			// Then pending events are opened and the last selection is restored.
			List<GMEvent> events = _obj.eventList.ToList();
			// Every node starts as a removal candidate; each one reused is taken out of this list
			// below.
			List<TreeViewNode> oldNodes = new List<TreeViewNode>( _treeViewGadget.Nodes );
			
			Dictionary<GMEvent, GUIBase> addedNodes = new Dictionary<GMEvent, GUIBase>(events.Count);

			// The alpha applied to inherited rows comes from the preferences.
			float ghostAlpha = PreferencesManager.Get<float>( "cloud.Object Editor.ghosteventalpha" );
			
			// Collect the parent's events too
			List<ParentEventRef> parentEvents = CollectParentEvents( _obj );

			// Only ancestor events this object does not override are shown. An overridden kind
			// appears once, as this object's own event.
			List<GMEvent> parentEventList = new List<GMEvent>();
			foreach ( ParentEventRef parentEventRef in parentEvents )
			{
				if ( parentEventRef.m_overridingEvent == null )
				{
					parentEventList.Add( parentEventRef.m_event );
				}
			}

			events = events.Concat( parentEventList ).ToList();
			// Own and inherited events are merged and sorted together, so node index follows this
			// combined order.
			EventNames.SortEventList( events );

			// The label format is a comma-separated list. The positions of "description" and
			// "parent" decide whether each part shows and which comes first. For example,
			// "description,parent" gives codeDescIndex 0 and parentIndex 1.
			List<string> labelPreferences = m_eventLabelPref.Split( ',').ToList();
			int codeDescIndex = labelPreferences.IndexOf( "description" );
			int parentIndex =  labelPreferences.IndexOf( "parent" );

			for( int i = 0; i < events.Count; ++i )
			{
				GMEvent gmEvent = events[ i ];
				// eventNum here holds the event's eventType and eventType holds its eventNum. The
				// icon lookup and the type-4 test below use them in that order.
				int eventNum = gmEvent.eventType;
				int eventType = gmEvent.eventNum;

				TreeViewNode node = null;

				// Nodes are matched by reference to the event object, so a replaced event instance
				// gets a new node.
				foreach( TreeViewNode _node in oldNodes )
				{
					// Match!
					if( _node.Tag == gmEvent )
					{
						node = _node;
						_treeViewGadget.MoveNode( node, _treeViewGadget.RootNode, i );
						break;
					}
				}

				string collisionObjName;
				string collisionObjShortName;
				string shortName = EventNames.GetShortName( gmEvent, out collisionObjName, out collisionObjShortName );
				// A non-null pev marks an inherited row; it carries the owning ancestor.
				ParentEventRef pev = parentEvents.Find( _pev => _pev.m_event.id == gmEvent.id );
				// Nothing there - insert
				Label codeDesc = null;
				// New nodes come from the EventListItem2Icon layout, are not draggable, are tagged
				// with their event and are placed at index i.
				if( node == null )
				{
					var nodeGadget = ModulePackage.WindowManager.CreateLayout( "EventListItem2Icon" )[0] as GUIBase;
					node = _treeViewGadget.AddNode( nodeGadget );
					node.AllowDrag = false;
					node.Tag = gmEvent;
					_treeViewGadget.MoveNode( node, _treeViewGadget.RootNode, i );
                                
					// The closure captures pev and gmEvent as they are when the node is made. The
					// flag around OnEventClicked stops DocumentTabSelected from treating the
					// resulting tab activation as a user tab switch.
					Action<GUIBase> openEvent = ( _node ) =>
					                            {
						                            m_bUserClickedEvent = true;
						                            GMObject eventParentObj = pev?.m_object;
						                            OnEventClicked( _node, gmEvent, eventParentObj );
						                            m_bUserClickedEvent = false;
					                            };

					// Opens on a left mouse-down only when the preference is a normal click.
					node.OnMouseDown +=
						( _mousex, _mousey, _buttons ) =>
						{
							if( PrefSettings.EventOpenInput == eEventClickType.Normal
							    && ( _buttons & eMouseButtons.Left ) == eMouseButtons.Left )
							{
								openEvent( node );
							}
						};
					// Opens on double-click only when the preference is double-click.
					node.OnMouseLeftDoubleClick += ( _mousex, _mousey, _buttons ) =>
					                               {
						                               if( PrefSettings.EventOpenInput == eEventClickType.DoubleClick )
						                               {
							                               openEvent( node );
						                               }
						                               
					                               };

					// Store the event list description menu
					codeDesc = node.FindGadget<Label>( "event_name_desc" );
					// Inherited rows get the parent menu and describe the ancestor's code; own
					// rows get the event menu and describe their own code.
					if( pev != null )
					{
						m_parentEventMenu.AttachToGadget( node );
						HookCodeDescription( codeDesc, pev.m_object, pev.m_event, node, pev.m_object.name );
					}
					else
					{
						m_eventListMenu.AttachToGadget( node );
						HookCodeDescription( codeDesc, _obj, gmEvent, node, null );
					}
				}
				else
				{
					// A reused node is taken off the removal list.
					oldNodes.Remove( node );
				}
				// Records the node per event so pending events can be opened after the loop.
				addedNodes[ gmEvent ] = node;

				Label eventName = node.FindGadget<Label>( "event_name" );
				Label eventName2 = node.FindGadget<Label>( "event_name2" );
				if( codeDesc == null )
				{
					codeDesc = node.FindGadget<Label>( "event_name_desc" );
				}
				Label parentObjName = node.FindGadget<Label>( "event_parent_object" );
				Image eventImage = node.FindGadget<Image>( "event_image" );
				Image eventImage2 = node.FindGadget<Image>( "event_image2" );
				Image overrideIcon = node.FindGadget<Image>( "override_icon" );
				StackPanel listItem = node.FindGadget<StackPanel>( "event_list_item" );

				string parentName = string.Empty;

				// The override icon is hidden by default. It shows as an inherited marker at ghost
				// alpha for ancestor rows, and as an override marker at full alpha for own events
				// that replace an ancestor's.
				if( overrideIcon != null )
				{
					overrideIcon.RequestDisabled = true;
					
					if( pev != null )
					{
						// Update main row
						foreach( var item in node.FindGadget<StackPanel>( "event_list_item" ).StackedGadgets )
						{
							// Each stacked gadget in the row gets a new colour built from its
							// current one, then the ghost alpha is set on it.
							var gadgetStyle = (GUIStyle)item;
							gadgetStyle.ContentColour = new Colour( gadgetStyle.ContentColour );
							gadgetStyle.ContentColour.alphaf = ghostAlpha;
						}

						parentName = pev.m_object.name;
						
						overrideIcon.StyleName = "event_inherited_icon";
						overrideIcon.ContentColour.alphaf = ghostAlpha;
						overrideIcon.RequestDisabled = false;
					}
					else if (parentEvents.Find( _pev => _pev.m_overridingEvent != null && _pev.m_overridingEvent.id == gmEvent.id) != null )
					{
						overrideIcon.StyleName = "event_override_icon";
						overrideIcon.ContentColour.alphaf = 1.0f;
						overrideIcon.RequestDisabled = false;
					}
				}

				// The description goes just before the last two row gadgets when it is in the
				// format and comes before "parent" or "parent" is absent; otherwise -1 is passed
				// as the position.
				int codeDescPos = codeDescIndex >= 0 && (codeDescIndex < parentIndex || parentIndex < 0)
					? listItem.StackedGadgets.Count - 2
					: -1;

				listItem.AddChildGadget( codeDesc, codeDescPos );
				
				// The description is hidden when the format omits it or the caption is empty.
				codeDesc.RequestDisabled = ( codeDescIndex < 0 || string.IsNullOrEmpty( codeDesc.Caption ) );
				// The parent name shows as " [name]" and only for inherited rows; it is hidden
				// when the format omits "parent".
				parentObjName.Caption = !string.IsNullOrEmpty( parentName ) ? $" [{parentName}]" : string.Empty;
				parentObjName.RequestDisabled = (parentIndex < 0);

				string tooltip = string.Empty;
				// Whatever the label leaves out goes to the tooltip. The code description is used
				// when "description" is missing, and "[name]" is appended on a new line when
				// "parent" is missing. For example, format "name" on a row inherited from Base
				// with description "moves" gives "moves\n[Base]".
				if (codeDescIndex < 0)
				{
					var idRef = pev != null 
						? pev.m_event.adapter<GMEventAdapter>().GetCodePath( null ) 
						: gmEvent.adapter<GMEventAdapter>().GetCodePath( null );
					
					tooltip = TextEditorManager.CodeDef.GetCodeDescription (idRef);
				}
				if( parentIndex < 0 && !string.IsNullOrEmpty( parentName ) )
				{
					if (!string.IsNullOrEmpty( tooltip ))
					{
						tooltip += "\n";
					}
					tooltip += $"[{parentName}]";
				}
				// A blank tooltip is stored as null.
				node.ToolTipCaption =  !string.IsNullOrWhiteSpace( tooltip ) ? tooltip : null;

				// The second name label shows the collision object's name when there is one;
				// otherwise it is hidden and emptied.
				if( eventName2 != null )
				{
					if( collisionObjName != null )
					{
						eventName2.LocalisationCaption = collisionObjName;
						eventName2.RequestDisabled = false;
					}
					else
					{
						eventName2.RequestDisabled = true;
						eventName2.Caption = string.Empty;
					}
				}

				eventName.LocalisationCaption = shortName;
				eventName.LocalisationArguments = new[] { collisionObjShortName };
				// The event icon is looked up from the type and number pair.
				eventImage.FontImagePath = EventNames.GetEventIconPath( eventNum, eventType );

				// The second icon is used only for type 4, the collision events. Elsewhere it is
				// hidden with zero width so the row reserves no space.
				if( eventNum != 4 )
				{
					eventImage2.RequestDisabled = true;
					eventImage2.ImagePath = null;
					eventImage2.Width = new GUIAlignmentInput( 0, eGUIAlignmentMode.Fixed, false );
				}
				else
				{
					string imagePath = null;
					eventImage2.RequestDisabled = false;
					eventImage2.Width = new GUIAlignmentInput( eventImage.Width.value, eGUIAlignmentMode.Fixed, false );
					
					// For collision rows, the icon is the collision object's own icon, or the
					// generic object icon when the id does not resolve.
					GMObject obj2 = gmEvent.collisionObjectId?.resource as GMObject;
					if( obj2 != null )
					{
						imagePath = obj2.adapter<IDEResourceAdapter>().iconPath;
					}
					else
					{
						imagePath = IDEAssetData.GetData<GMObject>().iconPath;
					}

					eventImage2.FontImagePath = imagePath;
				}
			}
			// Collision objects are watched again for the events now listed.
			SetWatchedCollisionObjects();

			// Remove unused nodes
			foreach( TreeViewNode toCut in oldNodes )
			{
				// Each node left over belongs to an event no longer shown.
				_treeViewGadget.RemoveNode( toCut );

				DocumentTabItem existDocTab = null;
				if( m_eventsWindow != null && toCut != null )
				{
					// Document tabs for a removed event are searched in windows chained from the
					// events window or from the node, and the first match is closed.
					List<GUIBase> chainedWindows = ModulePackage.WindowManager.GetChainLinksFrom(m_eventsWindow);
					chainedWindows.AddRange( ModulePackage.WindowManager.GetChainLinksFrom( toCut ) );
					foreach( DocumentWindow doc in chainedWindows.OfType<DocumentWindow>() )
					{
						existDocTab = doc.FindDocumentTab(((GMEvent)toCut.Tag).id, eDocumentType.DOCUMENT_TYPE_EVENT);
						if( existDocTab != null )
						{
							break;
						}
					}
					if( existDocTab != null )
					{
						existDocTab.TabControlGadget.CloseTab( existDocTab );		
					}
				}
			}

			// Events added or pasted before this rebuild open now that their node exists.
			foreach( GMEvent pending in m_pendingEditEvents )
			{
				GUIBase node;
				if( addedNodes.TryGetValue( pending, out node ) )
				{
					OnEventClicked( node, pending );
				}
			}

			// Pending events whose nodes did not appear are dropped, so each one gets a single
			// chance.
			m_pendingEditEvents = new List<GMEvent>();

			// Reselects the event whose tab was last active, without firing a click.
			if( m_selectedEvent != null )
			{
				TreeViewNode selectNode = _treeViewGadget.Nodes.Find( _node => _node.Tag == m_selectedEvent );
				if( selectNode != null )
				{
					_treeViewGadget.SelectNode( selectNode, false, false );
				}
			}
		}

		/// <summary>
		/// Builds the same tooltip as PopulateEventsList, but from an already-resolved description.
		/// HookCodeDescription uses it after a document reparse.
		/// </summary>
		private void SetEventTooltip(String _codeDesc, String _parentName, GUIBase _gadget)
		{
			List<string> labelPreferences = m_eventLabelPref.Split( ',').ToList();
			int codeDescIndex = labelPreferences.IndexOf( "description" );
			int parentIndex =  labelPreferences.IndexOf( "parent" );
						
			String tooltip = String.Empty;
			// The description goes to the tooltip only when the format lacks "description".
			if (codeDescIndex < 0)
			{
				tooltip = _codeDesc;
			}

			if( parentIndex < 0 && !string.IsNullOrEmpty( _parentName ) )
			{
				string parentText = $"[{_parentName}]";
				if (!string.IsNullOrEmpty( tooltip ))
				{
					tooltip += "\n";
				}
				tooltip += parentText;
			}
			
			_gadget.ToolTipCaption =  !string.IsNullOrWhiteSpace( tooltip ) ? tooltip : null;
		}

		private void HookCodeDescription(Label _labelDesc, GMObject _obj, GMEvent _ev, GUIBase _gadget, string _parentObjectName )
		{
			// Fills the description label from the parsed code. The label is refreshed whenever
			// its code document is reparsed, and the subscription is dropped when the label is
			// destroyed.
			if( _labelDesc != null )
			{
				// The caption is " - " plus the description, or empty. The label is hidden when
				// the description is blank or the format does not mention "description", tested
				// here by substring.
				Action<bool> refreshLabelDesc = _updateTooltip =>
				                   {
					                   var idRef = _ev.adapter<GMEventAdapter>().GetCodePath( null );
					                   
					                   String codeDesc = TextEditorManager.CodeDef.GetCodeDescription( idRef );
					                   bool showCodeDesc = m_eventLabelPref.Contains( "description" );

					                   _labelDesc.RequestDisabled = string.IsNullOrWhiteSpace( codeDesc ) || !showCodeDesc;
					                   _labelDesc.Caption = !string.IsNullOrWhiteSpace( codeDesc ) ? " - " + codeDesc : string.Empty;
					                   
					                   // No point in doing this if it will be shown
					                   if( _updateTooltip && !showCodeDesc )
					                   {
						                   // The tooltip is rewritten only on a reparse and only
						                   // when the description is not shown in the label.
						                   SetEventTooltip(codeDesc, _parentObjectName, _gadget);
					                   }
				                   };

				// The first fill leaves the tooltip to PopulateEventsList.
				refreshLabelDesc( false );

				// Reacts only when the parsed file is this event's code path.
				Action<string> documentParsed = _codeFile =>
				                   {
					                   var idRef = _ev.adapter<GMEventAdapter>().GetCodePath( null );

					                   if( idRef != null && idRef == _codeFile )
					                   {
						                   refreshLabelDesc( true );
					                   }
				                   };

				TextEditorManager.CodeDef.OnDocumentParsed += documentParsed;

				// Unsubscribing with the label keeps the parser from updating labels of removed
				// rows.
				_labelDesc.OnDestroyed += _g =>
				                          {
					                          _g.OnDestroyed.RemoveThis();
					                          TextEditorManager.CodeDef.OnDocumentParsed -= documentParsed;
				                          };
			}
		}
		#endregion

		#region Script Management
		void DocumentTabSelected( TabControl _tab, DocumentTabItem _docTab )
		{
			// User clicked on an event in the list. Don't update in this case
			if( m_bUserClickedEvent )
			{
				// A tab opened by a list click is already shown, so nothing is synced.
				return;
			}

			// Cleared first, so a tab that is not one of this object's own events leaves nothing
			// to reselect.
			m_selectedEvent = null;

			// No active tab clears the list selection.
			if( _docTab == null )
			{
				if( m_eventsListGadget != null )
				{
					m_eventsListGadget.ClearSelectedNodes();
				}
				return;
			}
			if( ObjectResource != null )
			{
				var events = ObjectResource.eventList;

				if( events != null && _docTab != null )
				{
					// Only events in the object's own list are matched; tabs for inherited events
					// select nothing.
					GMEvent one = events.Find( x => x.id == _docTab.LookupId );
					if( one != null )
					{
						// find them and select them here - party pooper, selecting in the tree doesn't pass
						// a mousedown back to the tree that will doubleclick or click on the event opening the window
						if( m_eventsListGadget != null )
						{
							IdReference eventId = _docTab.LookupId;
							TreeViewNode selectNode = m_eventsListGadget.Nodes.Find( x =>
							                                                         {
								                                                         GMEvent gmEvent = x.Tag as GMEvent;
								                                                         return gmEvent != null && gmEvent.id == eventId;
							                                                         });
							if( selectNode != null )
							{
								m_eventsListGadget.SelectNode( selectNode, false, false );
							}
						}
						// Remembered so PopulateEventsList can reselect the node after a rebuild.
						m_selectedEvent = one;
					}
				}
			}
		}

		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Allocates a new script window to display scripts.
		/// </summary>
		/// <param name="_parentArea">The layout area to inherit our own relative layout calculation</param>
		/// <returns></returns>
		DocumentWindow MakeScriptWindow( rect _parentArea )
		{
			// The new document window fits the given parent area and is tracked for layout saving
			// until it closes or is destroyed.
			DocumentWindow win = new DocumentWindow( eWindowFlags.VISIBLE | eWindowFlags.MOVEABLE | eWindowFlags.RESIZEABLE | eWindowFlags.TITLEBAR, _parentArea );
			
			m_openScriptWindows.Add( win );

			win.OnCloseBegin += () =>
			                    {
				                    m_openScriptWindows.Remove( win );
			                    };

			win.OnDestroyed += _g =>
			                   {
				                   m_openScriptWindows.Remove( win );
			                   };
			
			// The title is localised from the code window key.
			win.LocaliseTitle = "ObjectEditor_CodeWindow";

			// Remember the last document opened so the events list can be updated
			win.OnTabSelected += DocumentTabSelected;
            
			return win;
		}
		DocumentWindow CheckForNewWindow( GUIBase _parent, bool _makeNew, out GUIBase _chainLink, out WorkspaceChain _chain )
		{
			// Finds the script window linked from the chain link. When asked to, it creates one if
			// none is found or the one found is destroyed. With makeNew false it only reports an
			// existing window, which is how OpenSearchedWindow probes.
			DocumentWindow win = null;

			// With tabbed event scripts every event shares the window linked from the events
			// window; otherwise each clicked node gets its own.
			_chainLink = PreferencesManager.Get<bool>( "cloud.Text Editors.TabEventScripts" )
				? m_eventsWindow
				: _parent;
			// A null parent falls back to the events window, so the document window is always
			// chained to something.
			if( _chainLink == null )
			{
				// always put into something, so there's no risk of double-parenting
				_chainLink = m_eventsWindow;
			}
				
			// An attached editor uses its own chain; a standalone one uses the chain containing
			// the events window.
			_chain = m_editorWorkspace ?? ModulePackage.WindowManager.FindParentChain( m_eventsWindow );

			// Only the first window linked from the chain link is considered.
			List<GUIBase> grandKids = _chain?.GetChainLinksFrom( _chainLink );

			if( grandKids != null && grandKids.Count > 0 )
			{
				win = grandKids[ 0 ] as DocumentWindow;
			}

			if( _makeNew)
			{
				if( win == null || win.Destroyed )
				{
					// Hook it into a layout chain, so it can open in the 'right place' next time you want to open it
					rect parentRect = null;
					// The new window is sized from the chain's workspace area, or from the common
					// parent of a floating area; otherwise the parent rect stays null.
					if( _chain != null )
					{
						if( _chain.parent is WorkspaceArea )
						{
							parentRect = _chain.parent.AbsoluteContentRect;
						}
						else if( _chain.parent is FloatingWorkspaceArea )
						{
							FloatingWorkspaceArea parent = (FloatingWorkspaceArea)_chain.parent;
							if( parent.WorkspaceAreaCommonParent != null )
							{
								parentRect = parent.WorkspaceAreaCommonParent.AbsoluteContentRect;
							}
						}
					}
					win = MakeScriptWindow( parentRect );
				}
			}
			return win;
		}
		private GUIBase OnEventClicked( GUIBase _listItem, GMEvent _event, GMObject _parentObj = null )
		{
			// Finds or opens this event's code. It searches tabs in chain-linked windows, then the
			// whole current workspace, then opens a new tab in a fullscreen or chained window. It
			// returns the window used, or null when there is no code path or no window.
			bool focusPan = PreferencesManager.Get<bool>( "cloud.Text Editors.FocusPan" );
			bool fullScreenEdit = PreferencesManager.Get<bool>( "cloud.Text Editors.OpenObjectEventsFullScreen" );
			// Inherited events open with the ancestor as owner.
			GMObject actualOwner = _parentObj ?? ObjectResource;
            string codePath = _event.adapter<GMEventAdapter>().GetCodePath( null );
            DocumentTabItem editTab = null;
			
			// First check to see if this event is already opened in any of its layout-linked windows
			if( m_eventsWindow != null && _listItem != null )
			{
				// Windows linked from the events window and from the clicked row are searched
				// first.
				List<GUIBase> chainedWindows = ModulePackage.WindowManager.GetChainLinksFrom(m_eventsWindow);
				chainedWindows.AddRange( ModulePackage.WindowManager.GetChainLinksFrom( _listItem ) );
				foreach( DocumentWindow doc in chainedWindows.OfType<DocumentWindow>() )
				{
					editTab = doc.FindDocumentTab(_event.id, eDocumentType.DOCUMENT_TYPE_EVENT);
					if( editTab != null )
					{
						break;
					}
				}
			}
			
			// If we didn't find it, make sure we're looking at ourself in all the open workspaces. Note - FindDocumentTab won't
			// find a readonly tab since source and sourceIndex are 0
			if( editTab == null )
			{
				// Falls back to a search of the current workspace. The third argument is true when
				// panning on focus is off or fullscreen editing is on.
				DocumentTabItem existingTab = DocumentTabItem.FindDocumentTab(
					_event.id, 
					eDocumentType.DOCUMENT_TYPE_EVENT,
					!focusPan || fullScreenEdit,
					ModulePackage.WindowManager.CurrentWorkspace );
				
				editTab = existingTab; 
			}

			// A read-only tab found for an own event is ignored, so a new editable tab opens
			// instead.
			if( _parentObj == null && editTab is TextDocumentTabItem textTab && textTab.GetDocument()?.ReadOnly == true )
			{
				editTab = null;
			}

			// An existing tab is focused and activated, the window is panned to when FocusPan is
			// on, and a text editor panel receives focus.
			if( editTab != null )
			{
				Window editTabWindow = editTab.GetParentWindow();

				ModulePackage.WindowManager.SetFocus( editTabWindow );
				if( focusPan )
				{
					ModulePackage.WindowManager.PanToGadget( editTabWindow );
				}
				editTab.TabControlGadget.ActivateTab( editTab );
				
				// also need to focus the text editor ifit's inside the tabitem
				if( editTab.TabPanel is TextEditorPanel )
				{
					ModulePackage.WindowManager.SetFocus( (TextEditorPanel)editTab.TabPanel );
				}
				return editTabWindow;
			}

			// Put the text edit panel into the document window
			DocumentWindow docWin = null;
			GUIBase chainLink = null;
			WorkspaceChain chain = null;
			// Fullscreen editing reuses or creates the fullscreen editor for the desktop
			// containing the current workspace; otherwise a chained window is used.
			if( fullScreenEdit )
			{
				int area = ModulePackage.WindowManager.FindContainingDesktop( ModulePackage.WindowManager.CurrentWorkspace );
				bool dockCreated;
				docWin = DocumentWindow.FindOrCreateFullScreenEditor( out dockCreated, area);
			}
			else
			{
				docWin = CheckForNewWindow( _listItem, true, out chainLink, out chain );
			}
				
			// Without a code path or a window nothing opens and null is returned.
			if( codePath != null && docWin != null )
			{
				// The parent object is marked on the tab only for inherited events outside
				// fullscreen mode.
				bool showParentObj = _parentObj != null && !fullScreenEdit ? true : false;
				DocumentTabItem docTab = docWin.OpenDocumentTab(actualOwner.id, _event.id, codePath, -1, false, showParentObj);
                
				if( !fullScreenEdit )
				{
					// Only non-fullscreen windows are chained, from the chain link into the
					// editor's own chain or the one found.
					ModulePackage.WindowManager.AddChainLink( chainLink, docWin, m_editorWorkspace ?? chain );
				}

				ModulePackage.WindowManager.SetFocus( docWin );
				if( focusPan )
				{
					ModulePackage.WindowManager.PanToGadget( docWin );
				}

				// Update the bookmark to include this document
				UpdateBookmark( docWin, _event.id, ObjectBookmark.ActiveWindow.SCRIPT );

				if( docTab != null && docTab.TabPanel is TextEditorPanel )
				{
					ModulePackage.WindowManager.SetFocus( (TextEditorPanel)docTab.TabPanel );
				}
				return docWin;
			}
			return null;
		}
		#endregion
		
		#region Events editing
		
		/// ------------------------------------------------------------------------------------------------
		/// <summary>
		/// Add the event to the front of the event list, regardless of whether or not the user has
		/// further edited it - this maybe allows the user to choose the event then edit the source
		/// without any issues. And since it might be renamed later it's placed at the front of the list
		/// for visibility purposes.
		/// </summary>
		/// <param name="nEventNum">The index of the event to add.</param>
		/// <param name="nSubEvent">The sub-event to add.</param>
		/// <param name="_createFile">Whether or not to create a default implementation file in the compose tool.</param>
		private GMEvent AddNewEvent( int nEventNum, int nSubEvent, bool _createFile, GMObject _object, bool _inheritEvent = false )
		{
			// Logs the request to the console.
			Console.WriteLine( "AddNewEvent- EventNum:{0} SubType:{1}", nEventNum, nSubEvent );

			GMObjectAdapter adapter = ObjectResource.adapter<GMObjectAdapter>();

			// If this object already has the event, its node is selected and null is returned
			// without adding anything.
			GMEvent currEvent = adapter.FindEvent( nEventNum, nSubEvent, _object );

			// if this event already exists, select it in the tree
			if( null != currEvent )
			{
				TreeViewNode find = m_eventsListGadget?.Nodes.Find( _x => _x.Tag == currEvent );
				if( find != null)
				{
					m_eventsListGadget.SelectNode( find, false, false );
				}
				return null;
			}

			string code = null;
			// With _createFile set, default content is generated, using the inherit form when
			// requested.
			if( _createFile )
			{
				code = adapter.GetDefaultEventContent( _inheritEvent );
			}

			GMEvent newEvent = ObjectResource.adapter<GMObjectAdapter>().AddNewEvent( nEventNum, nSubEvent, _object, this, code );
			// The new event is queued so its script opens after the list rebuild triggered by the
			// change.
			m_pendingEditEvents.Add( newEvent );
			return newEvent;
		}

		/// <summary>
		/// Colour given to the events list while an accepted drag hovers over it.
		/// </summary>
		private static Colour kDragHilightColour = new Colour( (uint)0xFFFFD0C0 );
		/// <summary>
		/// Colour saved by SetupEventListDnd and put back when the drag leaves or drops.
		/// </summary>
		private Colour m_eventListOriginalColour;

		private bool CanAcceptEventListDropGadget( GUIBase _dragGadget )
		{
			// Accepts a dragged gadget only when its Tag is an id that resolves to an object.
			GMObject ob = ( _dragGadget?.Tag as IdReference )?.resource as GMObject;

			return null != ob;
		}

		private void SetupEventListDnd( GUIBase _g )
		{
			// The list's colour is saved before any drag changes it.
			m_eventListOriginalColour = _g.ContentColour;
			_g.OnDragOver += ( _dragGadgets, _mousex, _mousey ) =>
			                 {
				                 _g.ContentColour = kDragHilightColour;
			                 };

			_g.OnDragLeave += ( _dragGadgets, _mousex, _mousey ) =>
			                  {
				                  _g.ContentColour = m_eventListOriginalColour;
			                  };

			// Only the first dragged gadget is checked, both for the drop-target preview and for
			// acceptance.
			_g.OnPreviewDropTarget += ( _dragGadgets, _mousex, _mousey ) =>
			                          {
				                          if( CanAcceptEventListDropGadget( _dragGadgets[ 0 ]) )
				                          {
					                          return _g;
				                          }
				                          else
				                          {
					                          return null;
				                          }
			                          };

			_g.OnWillAcceptDragGadget += ( _dragGadgets, _mousex, _mousey ) =>
			                             {
				                             if( CanAcceptEventListDropGadget( _dragGadgets[ 0 ] ) )
				                             {
					                             return true;
				                             }
				                             else
				                             {
					                             return false;
				                             }
			                             };

			_g.OnGadgetDropped += ( _dragGadgets, _mousex, _mousey ) =>
			                      {
				                      // On drop, the colour is restored. A dropped object adds a
				                      // type-4 event with subtype 0 against it, with default code,
				                      // and focus moves to the events window.
				                      _g.ContentColour = m_eventListOriginalColour;

				                      GMObject obj = (_dragGadgets[0].Tag as IdReference)?.resource as GMObject;
				                      if (obj != null)
				                      {
					                      ModulePackage.WindowManager.SetFocus( m_eventsWindow );

					                      // Dropping an object adds a collision event with it
					                      AddNewEvent( 4, 0, true, obj );
				                      }
			                      };
		}
		#endregion
		#region Project Layout

		/// <summary>
		/// We can be asked to restore ourselves to a UI layout
		/// </summary>
		public void RestoreLayout( XmlNode _xmlNode, IdReference _sourceObject, TabItem _workspaceTab, WorkspaceChain _workspace = null, GUIBase _chainLink = null )
		{
			// restored records whether this instance already had its events window open before the
			// call. It decides whether document windows are chained now or after the events window
			// is restored.
			bool restored = m_eventsWindow != null;
			XmlNode layoutNode = _xmlNode;
			
			// Restore to the values
			if( _sourceObject != null )
			{
				// CreateEditorWindow runs only when a source object is given, and registers the
				// editor as usual.
				CreateEditorWindow( _sourceObject, _workspaceTab, _workspace, _chainLink );
				// If we don't have an editor workspace, then we must have made a new one when we created the window. In this case we need to reintroduce our workspace chain

				if( m_editorWindow != null && m_editorWorkspace == null )
				{
					// A standalone editor gets back the chain geometry saved with it. Layouts
					// cached on close have none, so nothing is restored for them.
					XmlNode chainNode = layoutNode.SelectSingleNode( "WorkspaceChain" );
					if( chainNode != null )
					{
						WorkspaceChain editorWorkspace = ModulePackage.WindowManager.FindParentChain( m_editorWindow );
						WorkspaceChainInfo wsci = new WorkspaceChainInfo( "WorkspaceChain" );
						wsci.LoadLayout( chainNode );
						editorWorkspace.RestoreWorkspaceChainInfo( wsci );
					}
				}
			}
			// Were the events open?
			if( layoutNode.Attributes[ "eventsOpen" ] != null && "true" == layoutNode.Attributes[ "eventsOpen" ].Value )
			{
				// Each flag is compared with the exact string "true", as SaveLayout writes it.
				Events_ButtonClick();
			}
			// Was the parent window open?
			if( layoutNode.Attributes[ "parentOpen" ] != null && "true" == layoutNode.Attributes[ "parentOpen" ].Value )
			{
				Parent_ButtonClick();
			}
			// Was the Physics window open?
			if( layoutNode.Attributes[ "physicsOpen" ] != null && "true" == layoutNode.Attributes[ "physicsOpen" ].Value )
			{
				Physics_ButtonClick();
			}
			// Was the mini physics editor open?
			if( layoutNode.Attributes[ "physicsEditorOpen" ] != null && "true" == layoutNode.Attributes[ "physicsEditorOpen" ].Value )
			{
				// The shape editor is reopened after the physics window so it has a window to
				// chain from.
				ModifyCollisionShape_ButtonClick();
			}
			// Was the Properties window open?
			if( layoutNode.Attributes[ "propertiesOpen" ] != null && layoutNode.Attributes[ "propertiesOpen" ].Value == "true" )
			{
				Properties_ButtonClick();
				if( m_variablesWindow != null )
				{
					// The variables window restores its own state from the same node.
					m_variablesWindow.RestoreLayout( layoutNode );
				}
			}
			// Open document windows
			XmlNodeList docs = layoutNode.SelectNodes( "DocumentWindow" );
			// Document windows chain from the events list, so it is opened first, and the parent
			// window too when the object has a parent or children.
			if( docs.Count > 0 )
			{
				// Docs need the list view for chaining so open it if we need to
				Events_ButtonClick();

				// ensure object's list of events is authoritative, and the window management has everything in the right places
				if( null != ObjectResource.parentObjectId || 0 < ObjectResource.adapter<GMObjectAdapter>().RetrieveChildren().Count() )
				{
					Parent_ButtonClick();
				}
			}
			foreach( XmlNode docNode in docs )
			{
				// linkIndex stays -1 when the attribute is missing or unparsable. -1 means the
				// window hangs off the events window itself.
				int linkIndex = -1;
				XmlAttribute linkIndexAttrib = docNode.Attributes[ "linkIndex" ];
				if( linkIndexAttrib != null )
				{
					int.TryParse( linkIndexAttrib.Value, out linkIndex );
				}
				// In an editor that was already open, a row that already has a linked window is
				// skipped so no duplicate is created.
				if( restored && -1 != linkIndex )
				{
					GUIBase linkItem = m_eventsListGadget.Nodes[ linkIndex ];
					List<GUIBase> chainedWindows = ModulePackage.WindowManager.GetChainLinksFrom(linkItem);
					if( 0 < chainedWindows.Count )
					{
						continue;
					}
				}

				// Each restored window is tracked, reports tab selection, and syncs the list
				// selection from its active tab.
				DocumentWindow docWin = DocumentWindow.RestoreFromLayoutXml( docNode );
				if( docWin != null )
				{
					// Remember that we are using it
					docWin.OnCloseBegin += () =>
						                      {
                                                  m_openScriptWindows.Remove( docWin );
						                      };

					docWin.OnDestroyed += ( _g ) =>
					{
						m_openScriptWindows.Remove( docWin );
					};

					// Remember the last document opened so the events list can be updated
					docWin.OnTabSelected += DocumentTabSelected;

					TabControl tab = docWin.GetTabControl( 0 );
					if( tab != null )
					{
						DocumentTabItem doc = tab.ActiveTab as DocumentTabItem;
						DocumentTabSelected( tab, doc );
					}

					m_openScriptWindows.Add( docWin );

					// For a newly built events window, chaining waits until it is restored.
					// Otherwise it happens at once. An out-of-range linkIndex falls back to the
					// events window.
					if( !restored )
					{
						// Catch when the viewport is restored before hooking up the child layouts
						m_eventsWindow.OnRestoreWindow += () =>
						{
							m_eventsWindow.OnRestoreWindow.RemoveThis();
							GUIBase linkItem = m_eventsWindow;
							if( linkIndex >= 0 && linkIndex < m_eventsListGadget.Nodes.Count )
							{
								linkItem = m_eventsListGadget.Nodes[ linkIndex ];
							}
							ModulePackage.WindowManager.AddChainLink( linkItem, docWin, null );
						};
					}
					else
					{
						GUIBase linkItem = m_eventsWindow;
						if( linkIndex >= 0 && linkIndex < m_eventsListGadget.Nodes.Count )
						{
							linkItem = m_eventsListGadget.Nodes[ linkIndex ];
						}
						ModulePackage.WindowManager.AddChainLink( linkItem, docWin, null );
					}
				}
			}

			// Set focus and pan to full window
			string active = layoutNode.Attributes[ "activeWindow" ].Value;

			// SaveLayout always writes activeWindow. "code" returns without changing focus so the
			// script window keeps it; an unknown value or a missing window falls back to the main
			// editor window.
			Window window = m_editorWindow;
			if( "code" == active )
			{
				return;
			}
			else if( "parent" == active )
			{
				window = m_parentWindow;
			}
			else if( "events" == active )
			{
				window = m_eventsWindow;
			}
			else if( "physics" == active )
			{
				window = m_physicsWindow;
			}
			else if( "physicsEditor" == active )
			{
				window = m_physicsShapeEditor.Window;
			}
			else if( "properties" == active )
			{
				window = m_variablesWindow;
			}

			// Covers windows that failed to open, such as a missing properties window.
			if( window == null )
			{
				window = m_editorWindow;
			}

			// Now focus and pan
			ModulePackage.WindowManager.SetFocus( window );
			ModulePackage.WindowManager.PanToGadget( window );
		}
		
		/// <summary>
		/// This module may be asked to save is UI layout, and that's what happens here.
		/// </summary>
		/// <param name="_xmlDoc">The XmlDocument control we'll save our layout to.</param>
		/// <param name="_layoutNode">The layout belonging to our plugin that we should add our XML to.</param>
		public void SaveLayout( XmlDocument _xmlDoc, XmlElement _layoutNode )
		{
			// The layout-manager entry point always includes chain positions.
			SaveLayout( _xmlDoc, _layoutNode, true );
		}
		/// <summary>
		/// This module may be asked to save is UI layout, and that's what happens here.
		/// </summary>
		/// <param name="_xmlDoc">The XmlDocument control we'll save our layout to.</param>
		/// <param name="_layoutNode">The layout belonging to our plugin that we should add our XML to.</param>
		/// <param name="_withWorkspacePosition">True if we want to save the positional information of our windows as well.</param>
		public void SaveLayout( XmlDocument _xmlDoc, XmlElement _layoutNode, bool _withWorkspacePosition )
		{
			// A cleared editor writes nothing.
			if( ObjectResource == null )
			{
				return;
			}

			// One ObjectEditor element records the object name, which child windows are open and
			// which one is active. RestoreFromLayout finds the object again by that name.
			XmlElement oel = _xmlDoc.CreateElement( "ObjectEditor" );
			_layoutNode.AppendChild( oel );
			oel.SetAttribute( "objectName", ObjectResource.name );
			oel.SetAttribute( "eventsOpen", m_eventsWindow == null ? "false" : "true" );
			oel.SetAttribute( "parentOpen", m_parentWindow == null ? "false" : "true" );
			oel.SetAttribute( "physicsOpen", m_physicsWindow == null ? "false" : "true" );
			oel.SetAttribute( "physicsEditorOpen", m_physicsShapeEditor == null ? "false" : "true" );
			oel.SetAttribute( "propertiesOpen", m_variablesWindow == null ? "false" : "true" );
			string active = "editor";
			// Any active document window counts as "code"; the tests run in this order and the
			// first match wins.
			if( ModulePackage.WindowManager.ActiveWindow is DocumentWindow )
			{
				active = "code";
			}
			else if( ModulePackage.WindowManager.ActiveWindow == m_eventsWindow )
			{
				active = "events";
			}
			else if( ModulePackage.WindowManager.ActiveWindow == m_parentWindow )
			{
				active = "parent";
			}
			else if( ModulePackage.WindowManager.ActiveWindow == m_physicsWindow )
			{
				active = "physics";
			}
			else if( ModulePackage.WindowManager.ActiveWindow == m_variablesWindow )
			{
				active = "properties";
			}
			else if( m_physicsShapeEditor != null && ModulePackage.WindowManager.ActiveWindow == m_physicsShapeEditor.Window )
			{
				active = "physicsEditor";
			}
			oel.SetAttribute( "activeWindow", active );
			
			if( m_variablesWindow != null )
			{
				m_variablesWindow.SaveLayout( oel, _xmlDoc );
			}

			// Save off our positional information if we have any
			if( null == m_editorWorkspace && _withWorkspacePosition)
			{
				// Chain geometry is written only for standalone editors and only when positions
				// are requested.
				WorkspaceChain wc = ModulePackage.WindowManager.FindParentChain( m_editorWindow );
				if( wc != null )
				{
					WorkspaceChainInfo wsci = new WorkspaceChainInfo( wc, "WorkspaceChain" );
					wsci.SaveLayout( _xmlDoc, oel );
				}
			}

			// Save off the open scripts
			foreach( DocumentWindow dw in m_openScriptWindows )
			{
				// Each script window writes its own layout plus a linkIndex.
				XmlElement dwXml = dw.CreateLayoutXml( _xmlDoc );
				oel.AppendChild( dwXml );

				// Child item may have been disconnected, so we need to save attachment description
				GUIBase linked = ModulePackage.WindowManager.GetChainLinkParent( dw );
				// linkIndex is the row index when the window hangs off a list row, and -1 when it
				// hangs off the events window or nothing. For example, a window linked from the
				// third row stores 2.
				int index = -1;
				// don't do anything if it's my events window - it's already expecting to be connected
				if( linked != m_eventsWindow )
				{
					TreeViewNode lastItemOpened = linked as TreeViewNode;
					if( null != lastItemOpened )
					{
						index = m_eventsListGadget.Nodes.IndexOf( lastItemOpened );
					}
				}
				dwXml.SetAttribute( "linkIndex", index.ToString() );

				// The document window's own chain is written under its element.
				DocumentWindow.WriteChainLayout( dw, _xmlDoc, dwXml );
			}
		}

		/// <summary>
		/// Called from the project layout creator when it reads our node from the XML - this is when the object is opened before
		/// the IDE has finished opening - this method will hook up to IDE.OnCompleteLayoutRestore to make sure we don't try to
		/// do anything until the IDE is ready.
		/// </summary>
		/// <param name="_xmlNode">The node we saved off in the SaveLayout method.</param>
		public void RestoreFromLayout( XmlNode _xmlNode )
		{
			// Restoring is deferred until the IDE finishes restoring layouts. The workspace tab is
			// captured now, because it may differ by then.
			XmlNode layoutNode = _xmlNode;

			// The object is found by name when the restore runs, so a renamed or missing object is
			// simply not restored.
			String objectName = layoutNode.Attributes[ "objectName" ]?.Value;

			// We'll need the workspace later when we create windows - at the moment we might not yet have gotten
			// to all the windows being created for the editor
			TabItem workspaceTab = ModulePackage.WindowManager.CurrentWorkspace;

			// Layout operation completed callback
			Action onCompleteRestore = null;
			// Runs once: it removes itself and nulls its reference, which tells the close handler
			// there is nothing to cancel.
			onCompleteRestore = () =>
			{
				IDE.OnCompleteLayoutRestore.RemoveThis();
				GMObject sourceObject = ResourcesHelper.RetrieveResourceByName( objectName ) as GMObject;
				if (sourceObject != null)
				{
					RestoreLayout( _xmlNode, sourceObject.id, workspaceTab );
				}

				onCompleteRestore = null;
			};
			// If the project closes before layouts finish restoring, the pending restore is
			// unsubscribed.
			IDE.OnCompleteLayoutRestore += onCompleteRestore;
			// Hook into the IDE so that it tells us when it's restored all its saved layouts (and we're able to open full windows)
			// But if there's never a restore and it closes, drop it before anything serious happens
			IDE.OnProjectClosed += () =>
			                        {
				                        IDE.OnProjectClosed.RemoveThis();

				                        if (onCompleteRestore != null)
				                        {
					                        IDE.OnCompleteLayoutRestore -= onCompleteRestore;
					                        onCompleteRestore = null;
				                        }
			                        };
		}

		/// <summary>
		/// Return a bookmark that is to be stored in any list to support the window manager HUD
		/// </summary>
		[Function("set_bookmark", "", "Set a bookmark", "function" )]
		public Bookmark SetBookmark()
		{
			// Describes the active window. For script windows the result depends on whether the
			// document is one of this object's listed events: if so the object bookmark is
			// returned, otherwise the document bookmark itself.
			ObjectBookmark bm = new ObjectBookmark();
			// The gadget is the active one, or the active window when no gadget is active.
			bm._gadget = ModulePackage.WindowManager.ActiveGadget ?? ModulePackage.WindowManager.ActiveWindow;
			bm._owner = this;
			bm._objId = ObjectResource.id;
			GUIBase activeWindow = ModulePackage.WindowManager.ActiveWindow;
			if( activeWindow == m_editorWindow )
			{
				bm._window = ObjectBookmark.ActiveWindow.EDITOR;
			}
			else if( activeWindow == m_eventsWindow )
			{
				bm._window = ObjectBookmark.ActiveWindow.EVENTS;
			}
			else if( activeWindow == m_parentWindow )
			{
				bm._window = ObjectBookmark.ActiveWindow.PARENT;
			}
			else if( activeWindow == m_physicsWindow )
			{
				bm._window = ObjectBookmark.ActiveWindow.PHYSICS;
			}
			else if( activeWindow == m_variablesWindow )
			{
				bm._window = ObjectBookmark.ActiveWindow.PROPERTIES;
			}
			else if( m_physicsShapeEditor != null && activeWindow == m_physicsShapeEditor.Window )
			{
				bm._window = ObjectBookmark.ActiveWindow.COLLISION_SHAPE;
			}
			else if( activeWindow is DocumentWindow )
			{
				bm._window = ObjectBookmark.ActiveWindow.SCRIPT;
				bm._event = new DocumentBookmark( ModulePackage, activeWindow as DocumentWindow, false );
				// When scripts are chained, the last chained script's document id is used as the
				// event id.
				if( bm._event._chainedScripts.Count > 0 )
				{
					bm._eventId = bm._event._chainedScripts.Last()._docId;		// if it's a chained script or one of the browser list the last part of the bookmark
				}
				else
				{
					bm._eventId = bm._event._docId;
				}
				// Only events that have a row in the list keep the object bookmark.
				GMEvent gmEvent = bm._eventId?.resource as GMEvent;
				if( gmEvent != null )
				{
					// Not a chained script document
					for( int i = 0; i < m_eventsListGadget.Nodes.Count; ++i )
					{
						if(gmEvent == m_eventsListGadget.Nodes[i].Tag as GMEvent)
						{
							return bm;
						}
					}
				}
				// Documents outside the list, such as chained or browsed scripts, are bookmarked
				// as plain documents.
				return bm._event;
			}
			return bm;
		}

		private void OpenBookmarkedScriptWindows( TreeViewNode _node, string _title, ObjectBookmark _bookmark )
		{
			// Opens the row's own event, then finds the tab for the bookmarked event id in the
			// returned window.
			GMEvent parentEvent = _node.Tag as GMEvent;
			DocumentWindow documentWindow = OnEventClicked( _node, parentEvent, null ) as DocumentWindow;
			if( documentWindow != null )
			{
				TextDocumentTabItem documentTab = documentWindow.FindDocumentTab(_bookmark._eventId, eDocumentType.DOCUMENT_TYPE_EVENT) as TextDocumentTabItem;
				if( documentTab != null )
				{
					DocumentView view = documentTab.GetDocument();
					if( _bookmark._event != null )
					{
						// Without chained scripts the cursor is restored and the tab focused; with
						// them, the chain is rebuilt in the window.
						if( _bookmark._event._chainedScripts.Count == 0 )
						{
							// There is no chained scripts so set the position here.
							if( _bookmark._event.HasCursorPos )
							{
								view.SetCursorToPosition( _bookmark._event._column, _bookmark._event._line );
							}
							ModulePackage.WindowManager.SetFocus( documentTab.TabPanel );
						}
						else
						{
							_bookmark._event.RechainScripts( documentWindow );
						}
					}
				}
			}
		}

		/// <summary>
		/// Get a bookmark and set up the code editor
		/// </summary>
		public void GetBookmark( Bookmark _bookmark )
		{
			// A bookmark for this object opens the matching window. One for another open object is
			// handed to that editor and this instance deactivates. Otherwise the editor is created
			// here and the call repeats, now matching, or this instance deactivates when the
			// object is gone.
			ObjectBookmark bm = _bookmark as ObjectBookmark;
			if( bm == null )
			{
				return;
			}
			// Every ActiveWindow value has a case that returns, so this branch never reaches the
			// update_bookmark command.
			if( ObjectResource != null && ObjectResource.id == bm._objId )
			{
				switch( bm._window )
				{
					case ObjectBookmark.ActiveWindow.EDITOR:
						ModulePackage.WindowManager.SetFocus( m_editorWindow );
						return;
					case ObjectBookmark.ActiveWindow.EVENTS:
						Events_ButtonClick();
						return;
					case ObjectBookmark.ActiveWindow.PARENT:
						Parent_ButtonClick();
						return;
					case ObjectBookmark.ActiveWindow.PHYSICS:
						Physics_ButtonClick();
						return;
					case ObjectBookmark.ActiveWindow.PROPERTIES:
					    Properties_ButtonClick();
						return;
					case ObjectBookmark.ActiveWindow.COLLISION_SHAPE:
						// The physics window opens first because the shape editor chains from it.
						Physics_ButtonClick();
						ModifyCollisionShape_ButtonClick();
						return;
					case ObjectBookmark.ActiveWindow.SCRIPT:
						Events_ButtonClick();
						// The bookmarked event must have a row in the list; an inherited or
						// missing event opens only the events window.
						GMEvent evnt = bm._eventId?.resource as GMEvent;
						if( evnt!= null)
						{
							TreeViewNode node = m_eventsListGadget.Nodes.Find( _x => _x.Tag == evnt );
							if( node != null )
							{
								string title = ResourcesHelper.GetLocalisedShortName( evnt );
								OpenBookmarkedScriptWindows( node, title, bm );
							}
						}
						return;
				}
			}
			else 
			{
				// Is there another window?
				ObjectEditorModule editor;
				// Only standalone editors are looked up; the id dictionary does not cover
				// chain-attached ones.
				if( OpenObjectEditors.TryGetValue( bm._objId, out editor ) )
				{
					ModulePackage.WindowManager.SetFocus( editor.m_editorWindow );
					ModulePackage.WindowManager.PanToGadget( editor.m_editorWindow );
					editor.GetBookmark( bm );
					// This instance opened nothing, so it removes itself after the other editor
					// takes the bookmark.
					PluginManager.DeactivatePlugin( GetType(), this );
				}
				else 
				{
					TabItem workspaceTab = ModulePackage.WindowManager.CurrentWorkspace;
					GMObject resource = bm._objId?.resource as GMObject;
					if( resource != null )
					{
						// After creation ObjectResource is the bookmarked object, so the repeated
						// call takes the matching branch.
						CreateEditorWindow( resource.id, workspaceTab, null, null );	
						bm._owner = this;
						GetBookmark( bm );
					}
					else 
					{
						PluginManager.DeactivatePlugin( GetType(), this );
						return;
					}
				}
			}
			// Go ahead and tell the HUD it's not going to need to include itself much anymore
			Command.execute( "update_bookmark", bm );
		}

		[Function( "close_object_editor", "close_project_layout", "Close object editor", "function" )]
		public void CloseRoomEditor()
		{
			// Closes the editor window unless it is already destroyed; the close handlers then
			// cache the layout and deactivate the module.
			if( m_editorWindow != null && !m_editorWindow.Destroyed )
			{
				m_editorWindow.Close( eWindowCloseReason.Programmatic );
			}
		}

		/// <summary>
		/// Identifies one editor window: object, optional event, window kind and, for scripts, a
		/// document bookmark.
		/// </summary>
		public class ObjectBookmark : Bookmark, IEquatable<ObjectBookmark>
		{
			public IdReference _objId;
			public IdReference _eventId;
			/// <summary>
			/// SCRIPT bookmarks carry an event id and, when made from SetBookmark, a document
			/// bookmark.
			/// </summary>
			public enum ActiveWindow { EDITOR, EVENTS, PARENT, PHYSICS, COLLISION_SHAPE, SCRIPT, PROPERTIES };
			public ActiveWindow _window;
			public DocumentBookmark _event;

			public override DocumentBookmark GetDocumentBookmark()
			{
				return _event;
			}

			public override bool Equals( object obj )
			{
				ObjectBookmark objectObj = obj as ObjectBookmark;
				if( objectObj == null )
				{
					return false;
				}
				return Equals( objectObj );
			}
			public override int GetHashCode()
			{
				// XORs the hashes of the four fields, using 0 for null fields.
				return ( _objId?.GetHashCode() ?? 0 ) ^ ( _eventId?.GetHashCode() ?? 0 ) ^ _window.GetHashCode() ^ ( _event?.GetHashCode() ?? 0 );
			}
			public bool Equals( ObjectBookmark _rhs )
			{
				if(_rhs == null)
				{
					return false;
				}
				if( this == _rhs )
				{
					return true;
				}
				// Equal when object, event and window match and the document bookmarks are both
				// null, or when this one's isSameWindow says so for the other's.
				if( _objId == _rhs._objId && _eventId == _rhs._eventId && _window == _rhs._window )
				{
					// Open scripts are also dictated by the event. Use that as our test window position
					if( _event == null && _rhs._event == null || ( _event != null && _event.isSameWindow( _rhs._event ) ) )
					{
						return true;
					}
				}
				return false;
			}
		}

		#endregion

		#region Dispose

		/// <summary>
		/// Guards Dispose so cleanup runs once.
		/// </summary>
		private bool disposed = false;

		/// <summary>
		/// Must adhere to IDisposable
		/// </summary>
		public void Dispose()
		{
			// Suppressing finalization after the explicit cleanup stops the finaliser from running
			// Dispose again.
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Unmanaged item cleanup
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose( bool disposing )
		{
			if( !disposed )
			{
				if( disposing )
				{
					// Menus are destroyed and shortcuts unregistered only on an explicit Dispose;
					// the finaliser path only sets the flag.
					if( m_eventListMenu != null  )
					{
						m_eventListMenu.Destroy();
						m_eventListMenu = null;
					}
					if( m_collisionObjectMenu != null )
					{
						m_collisionObjectMenu.Destroy();
						m_collisionObjectMenu = null;
					}
					if( m_childItemMenu != null )
					{
						m_childItemMenu.Destroy();
						m_childItemMenu = null;
					}
					
					// Removes every shortcut this module registered under "Object Editor".
					KeyboardShortcutManager.UnregisterModuleButtons( "Object Editor", this );
				}

				disposed = true;
			}
		}

		/// <summary>
		/// Runs Dispose with false, which only marks the instance as disposed.
		/// </summary>
		~ObjectEditorModule()
		{
			Dispose( false );
		}

		#endregion
	}
}
