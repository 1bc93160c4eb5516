/*
 * Edits one object resource through a main editor window plus optional linked windows for events,
 * parent and children, physics, the collision shape, instance variables and event scripts.
 * Initialise looks at the type of its first parameter and then restores a saved layout, replays a
 * bookmark, opens an object, or handles a list of resources. Static dictionaries map each object,
 * or each hosting workspace chain, to its open editor, so a second request focuses that editor
 * instead of building another. Every sub-window field is null while its window is closed: an open
 * routine builds the window once, chains it to its button, and its close callback resets the
 * field. SaveLayout writes the window state as XML attributes, and RestoreLayout reads them back;
 * a copy is also cached per object when the editor closes.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using CorePlugins.Attributes;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.GUI.Gadgets.TextEditor;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.User.UserPrefs;
using SolbeTec.Plugins.ObjectEditor;
using SolbeTec.Plugins.ObjectEditor.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Utils;
using Boolean = System.Boolean;
using Byte = System.Byte;
using Guid = System.Guid;
using String = System.String;
using TScript = SolbeTec.Resources.GMEvent;
using TObject = SolbeTec.Resources.GMObject;
using Type = System.Type;
using Math = System.Math;

namespace SolbeTec.Plugins.ObjectEditor
{
    /// <summary>
    /// One instance serves one object. An instance that finds an editor already open for its target
    /// passes the request to that editor and deactivates itself, so duplicates do not stay alive.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Object Editor", "Handle editing of objects and their events")]
    public class ObjectEditorModule : IProvideIDE, IDisposable, IResourceEditor, ISaveLayout, IShortcutContext
    {
        /// <summary>
        /// Command name that routes a search result to one particular editor instance through
        /// Command.execute_object. It matches the PluginFunction name on HighlightSearchTerm.
        /// </summary>
        public const String HighlightEventSearchResult = "highlight_event_search_result";
        /// <summary>
        /// Editors that are roots of a workspace, keyed by object. CreateEditorWindow uses
        /// Dictionary.Add, which throws on a duplicate key, so callers look up this map before they
        /// create a window. ClearObjectResource removes the entry.
        /// </summary>
        private static Dictionary<TObject, ObjectEditorModule> OpenObjectEditors = new Dictionary<TObject, ObjectEditorModule>();
        /// <summary>
        /// Editors hosted inside another workspace chain, keyed by that chain rather than by the
        /// object. The same object can therefore be open once per hosting chain as well as once as
        /// a root.
        /// </summary>
        private static Dictionary<WorkspaceChain, ObjectEditorModule> OpenInstanceObjectEditors = new Dictionary<WorkspaceChain,ObjectEditorModule>();
        /// <summary>
        /// Per-object layout XML captured when an editor window starts closing. Initialise and
        /// GetBookmark replay it on the next open when no search result or specific sub-window is
        /// requested. Each close overwrites the previous entry.
        /// </summary>
        private static Dictionary<TObject, XmlNode> ObjectEditorLayouts = new Dictionary<TObject, XmlNode>();
        public ModulePackage ModulePackage = null;
        /// <summary>
        /// Root window of this editor. It is null before CreateEditorWindow and again after
        /// DeactivateObjectEditor.
        /// </summary>
        private Window m_editorWindow = null;
        /// <summary>
        /// Non-null when the editor is embedded in another chain. This decides which dictionary
        /// holds the editor and whether sub-windows link through this chain or through the window
        /// manager.
        /// </summary>
        private WorkspaceChain m_editorWorkspace = null;
        /// <summary>
        /// Compared against a bookmark's m_chainParentId in UpdateBookmark, so bookmarks from
        /// different hosting parents are told apart.
        /// </summary>
        private ResourceBase m_chainParent = null;
        private TextBox m_nameTextBox = null;
        private Button m_editMaskButton = null;
        private ObjectSpriteMaskButton m_collisionMaskButton = null;
        private ResourceButton m_parentResourceButton = null;
        /// <summary>
        /// Read through IDE on each use. UpdateBookmark uses a null-conditional call, so no
        /// bookmark work happens while the manager is absent.
        /// </summary>
        private IBookmarkManager BookmarkManager => IDE.BookmarkManager;
        /// <summary>
        /// Script document windows that belong to this editor, kept so SaveLayout can write them.
        /// MakeScriptWindow and RestoreLayout add to it; each window's close and destroy handlers
        /// remove it again.
        /// </summary>
        private List<DocumentWindow> m_openScriptWindows = new List<DocumentWindow>();

        /// <summary>
        /// Identifies an object, which of its editor windows was active and, for scripts, the event
        /// and a document bookmark that carries the cursor position or chained scripts.
        /// </summary>
        public class ObjectBookmark : Bookmark, IEquatable<ObjectBookmark>
        {
            /// <summary>
            /// One value per editor sub-window. SetBookmark chooses the value from the active
            /// window, and GetBookmark switches on it to reopen the same window.
            /// </summary>
            public enum ActiveWindow
            {
                EDITOR,
                EVENTS,
                PARENT,
                PHYSICS,
                COLLISION_SHAPE,
                SCRIPT,
                PROPERTIES
            }

            /// <summary>
            /// m_objId and m_eventId are set only through the properties below, so every stored
            /// value has passed through Preprocess.
            /// </summary>
            private TObject m_objId = null;
            private TScript m_eventId = null;

            public TObject _objId
            {
                get => m_objId;
                // Runs the value through the base class Preprocess and casts it. A result that is
                // not an object becomes null through the as-cast.
                set => m_objId = Preprocess(value) as TObject;
            }

            public TScript _eventId
            {
                get => m_eventId;
                // Same pattern as _objId: a Preprocess result that is not an event is stored as
                // null.
                set => m_eventId = Preprocess(value) as TScript;
            }

            /// <summary>
            /// _window defaults to the main editor. _event is filled only for SCRIPT bookmarks.
            /// </summary>
            public ActiveWindow _window = ActiveWindow.EDITOR;
            public DocumentBookmark _event = null;

            public override DocumentBookmark GetDocumentBookmark()
            {
                return _event;
            }

            /// <summary>
            /// Inspecting this bookmark shows the object itself, even when the bookmark points at
            /// one of its events.
            /// </summary>
            public override ResourceBase InspectableResource => m_objId;

            /// <summary>
            /// Adds the object name only for the sub-windows, not for the main editor or a script.
            /// For example, a PARENT bookmark with title "Parent" and object name obj_a yields
            /// "Parent: obj_a". Otherwise it returns null, including when the name is unknown.
            /// </summary>
            public override string GetDisplayTitle(string _title)
            {
                if (_window != ActiveWindow.EDITOR && _window != ActiveWindow.SCRIPT)
                {
                    var name = m_objId?.name;
                    if (name != null)
                        return _title + ": " + name;
                }

                return null;
            }

            public override bool Equals(object obj)
            {
                // Any non-ObjectBookmark, including null, compares unequal before the typed
                // overload runs.
                ObjectBookmark objectBookmark = obj as ObjectBookmark;
                if (objectBookmark == null)
                    return false;
                return Equals(objectBookmark);
            }

            public override int GetHashCode()
            {
                // XORs the hash codes of the four compared fields, with 0 for each null.
                return (_objId?.GetHashCode() ?? 0) ^ (_eventId?.GetHashCode() ?? 0) ^ _window.GetHashCode() ^ (_event?.GetHashCode() ?? 0);
            }

            /// <summary>
            /// Two bookmarks are equal when they are the same instance. Otherwise the object, event
            /// and window must match, and the document bookmarks must be both null or refer to the
            /// same window by isSameWindow.
            /// </summary>
            public bool Equals(ObjectBookmark _rhs)
            {
                if (_rhs == null)
                    return false;
                if (this == _rhs)
                    return true;

                return (_objId == _rhs._objId &&
                        _eventId == _rhs._eventId &&
                        _window == _rhs._window &&
                        (((_event == null) && (_rhs._event == null)) ||
                            ((_event != null) && _event.isSameWindow(_rhs._event))));
            }
        }

        /// <summary>
        /// Set in PluginInitialised and replaced in OnPrefsChange, so readers always see the latest
        /// loaded settings.
        /// </summary>
        public static ObjectEditorSettings PrefSettings { get; private set; }

        /// <summary>
        /// This editor owns exactly one resource: the object it edits.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new[] { ObjectResource };
        }
        
        /// <summary>
        /// Command string that opens this editor. The same text is registered for project-layout
        /// saving and bookmark types, and it is used to open the extra objects from a multi-object
        /// request.
        /// </summary>
        public String OpenCommand
        {
            get
            {
                return "open_object_editor";
            }
        }

        public ModulePackage Package
        {
            get { return ModulePackage; }
        }

        /// <summary>
        /// Null before CreateEditorWindow and after ClearObjectResource, which is why many handlers
        /// return early when it is null.
        /// </summary>
        public GMObject ObjectResource { get; private set; }
        /// <summary>
        /// Exists only while the events window is open. The events window's close callback resets
        /// it to null.
        /// </summary>
        private ObjectEventList m_eventsListGadget = null;

        /// <summary>
        /// Only Dispose releases this menu; nothing in this class assigns it.
        /// </summary>
        private ContextMenu m_childItemMenu;

        private Button m_eventsButton = null;
        private Button m_parentButton = null;
        private Button m_physicsButton = null;
        private Button m_propertiesButton = null;
        private Window m_eventsWindow = null;
        private Window m_parentWindow = null;
        private Window m_physicsWindow = null;
        private ObjectVariablesWindow m_variablesWindow = null;
        /// <summary>
        /// Gadget-scoped shortcuts registered each time the parent window opens.
        /// RemoveParentShortcuts unregisters them when that window closes.
        /// </summary>
        private List<Shortcut> m_parentShortcuts = new List<Shortcut>();
        private PhysicsShapeEditor m_physicsShapeEditor = null;

        private Button m_physicsShapeButton = null;
        private ObjectChildrenTreeView m_childrenTree = null;
        private ResourceDropPanel m_parentDropPanel = null;
        private ResourceDropPanel m_childDropPanel = null;
        private GUIBase m_dragParentLabel = null;
        private GUIBase m_dragChildLabel = null;
        private Button m_editparent = null;
        private TScript m_selectedEvent = null;
        /// <summary>
        /// Set by ObjectChangedCallback and consumed by Tick. The children tree is therefore
        /// rebuilt on the next IDE tick rather than inside the change notification.
        /// </summary>
        private bool m_bRefreshChildList = false;

        /// <summary>
        /// Finds only root editors (keyed by object). Returns null when none is open; editors
        /// embedded in a chain are not found here.
        /// </summary>
        internal static ObjectEditorModule FindOpenObjectEditor(TObject _object)
        {
            ObjectEditorModule module;
            OpenObjectEditors.TryGetValue(_object, out module);
            return module;
        }

        // Called after the module has been created.. basically a startup point
        public void Initialise(ModulePackage _ide)
        {
            // When the newer text editor is enabled, the work is handed to ObjectEditorModule2 and
            // this instance returns at once, without storing the package or creating any window.
            if (SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel.IsEnabled)
            {
                var m = new ObjectEditorModule2();
                m.Initialise(_ide);
                return;
            }

            // Stored first because every window operation below goes through
            // ModulePackage.WindowManager.
            ModulePackage = _ide;

            // Stays false on paths that create nothing, so the module is deactivated at the end.
            // The bookmark and object branches return early because GetBookmark handles its own
            // deactivation.
            Boolean bCreatedOK = false;
            if (_ide.Params != null)
            {
                // Dispatch on Params[0]: an XmlNode means the older layout format, an
                // ObjectBookmark means a bookmark jump, an object means a plain open, and anything
                // else is treated as a list of resources. The meaning of the later Params slots
                // differs per branch.
                if (_ide.Params[0] is XmlNode)
                {
                    // old layout restoring
                    WorkspaceChain _workspace = _ide.Params.Length> 1 ? _ide.Params[1] as WorkspaceChain : null;
                    GUIBase _link = _ide.Params.Length > 2 ? _ide.Params[2] as GUIBase : null;
                    ResourceBase _parent = _ide.Params.Length > 3 ? _ide.Params[3] as ResourceBase : null;

                    // RestoreFromLayout may postpone the actual window creation until the IDE
                    // finishes restoring its layout, yet the instance counts as created so it is
                    // not deactivated meanwhile.
                    RestoreFromLayout(_ide.Params[0] as XmlNode, _workspace, _link, _parent);
                    bCreatedOK = true;
                }
                else if (_ide.Params[0] is ObjectBookmark)
                {
                    WorkspaceChain _workspace = _ide.Params.Length > 1 ? _ide.Params[1] as WorkspaceChain : null;
                    GUIBase _link = _ide.Params.Length > 2 ? _ide.Params[2] as GUIBase : null;
                    ResourceBase _parent = _ide.Params.Length > 3 ? _ide.Params[3] as ResourceBase : null;

                    // GetBookmark either focuses an existing editor for the object and deactivates
                    // this one, or creates the window here and applies the bookmark.
                    GetBookmark(_ide.Params[0] as ObjectBookmark, _workspace, _link, _parent);
                    return;
                }
                else if (_ide.Params[0] is TObject)
                {
                    // Builds a bookmark on the fly. Its window is SCRIPT when Params[1] is an
                    // event and EVENTS otherwise, so a plain open always shows at least the events
                    // window.
                    ObjectBookmark _bookmark = new ObjectBookmark();
                    _bookmark._id = -1;
                    _bookmark._objId = (TObject)_ide.Params[0];

                    if (_ide.Params.Length > 1 && _ide.Params[1] is TScript)
                    {
                        _bookmark._window = ObjectBookmark.ActiveWindow.SCRIPT;
                        _bookmark._eventId = (TScript)_ide.Params[1];
                    }
                    else
                        _bookmark._window = ObjectBookmark.ActiveWindow.EVENTS;

                    GetBookmark(_bookmark);
                    return;
                }
                else
                {
                    // new layout restoring
                    var _objectFocusList = (IReadOnlyList<ResourceBase>)_ide.Params[0];
                    // Collects the requested objects that have no open editor yet; those already
                    // open are only focused.
                    var _objectsOK = new List<TObject>();
                    SearchReplace.Result _searchResult = null;
                    if (_ide.Params.Length > 1)
                    {
                        _searchResult = _ide.Params[1] as SearchReplace.Result;
                    }

                    // Params here: [1] an optional search result, [2] a workspace tab or a chain,
                    // [3] a chain link, [4] a chain parent. Params[2] is read as a chain only when
                    // [3] is a GUIBase. For example, {list, null, tab} gives a null chain and a
                    // set tab.
                    GUIBase _chainLink = _ide.Params.Length > 3 ? _ide.Params[3] as GUIBase : null;
                    WorkspaceChain _workspaceChain = _chainLink != null ? _ide.Params[2] as WorkspaceChain : null;
                    TabItem _workspaceTab = _ide.Params.Length > 2 ? _ide.Params[2] as TabItem : null;
                    ResourceBase _chainParent = _ide.Params.Length > 4 ? _ide.Params[4] as ResourceBase : null;
                    foreach (var _res in _objectFocusList)
                    {
                        // ObjectResource is overwritten on every pass, so after the loop it holds
                        // the last listed resource. CreateEditorWindow or RestoreLayout then sets
                        // it to the first queued object.
                        ObjectResource = _res as GMObject;
                        ObjectEditorModule objectEditor = null;
                        if (_workspaceChain != null)
                            OpenInstanceObjectEditors.TryGetValue(_workspaceChain, out objectEditor);
                        else
                            OpenObjectEditors.TryGetValue(_res as GMObject, out objectEditor);
                        if (objectEditor != null)
                        {
                            // An existing editor is focused, but it is panned to only when it is a
                            // workspace root. An embedded editor stays where its chain puts it.
                            _ide.WindowManager.SetFocus(objectEditor.m_editorWindow, true, false, false);
                            if (_workspaceChain == null)
                                _ide.WindowManager.PanToGadget(objectEditor.m_editorWindow);
                            if (_searchResult != null)
                            {
                                Command.execute_object(HighlightEventSearchResult, objectEditor, new Object[] { _searchResult });
                            }
                        }
                        else
                        {
                            _objectsOK.Add(_res as TObject);
                        }
                    }

                    // This instance opens only _objectsOK[0]. Each remaining object goes through
                    // the open command and gets its own module instance.
                    if (_objectsOK.Count > 0)
                    {
                        XmlNode _xmlNode = null;
                        // The cached layout is reused only when there is no search result, so a
                        // highlight always starts from a freshly built editor.
                        if (_searchResult == null && ObjectEditorLayouts.TryGetValue(_objectsOK[0] as TObject, out _xmlNode))
                        {
                            RestoreLayout(_xmlNode, _objectsOK[0] as TObject, _workspaceTab, _workspaceChain, _chainLink, _chainParent);
                        }
                        else
                        {
                            CreateEditorWindow(_objectsOK[0] as TObject, _workspaceTab, _workspaceChain, _chainLink, _chainParent);
                        }

                        // automatically open the events window
                        Events_ButtonClick();

                        // The parent window opens automatically only when the object has a parent
                        // or at least one child; otherwise it would show nothing.
                        if (ObjectResource.parentObjectId != null || 0 < ObjectResource.adapter<GMObjectAdapter>().RetrieveChildren().Count())
                        {
                            Parent_ButtonClick();
                        }

                        if (_searchResult != null)
                        {
                            Command.execute_object(HighlightEventSearchResult, this, new Object[] { _searchResult });
                        }

                        bCreatedOK = true;

                        // Starts at 1 because index 0 was opened above. Each call passes a
                        // one-item list, no search result and the same workspace tab.
                        for (int i = 1; i < _objectsOK.Count; ++i)
                        {
                            Command.execute("open_object_editor", new Object[] { new List<TObject> { _objectsOK[i] }, null, _workspaceTab });
                        }

                        // Hosted chains recompute their layout once all the windows above have
                        // been added.
                        if (_workspaceChain != null)
                            _workspaceChain.UpdateLayout(false, false);
                    }
                }
            }
            if (bCreatedOK == false)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(ObjectEditorModule), this);
            }
        }

        /// <summary>
        /// Registers the settings type, caches the current values and subscribes to preference
        /// changes. Unload undoes all three.
        /// </summary>
        public static void PluginInitialised()
        {
            PreferencesManager.Register(typeof(ObjectEditorSettings));
            PrefSettings = PreferencesManager.Get<ObjectEditorSettings>();
            PreferencesManager.OnChange.DoEveryTime(OnPrefsChange);
        }

        public static void Unload()
        {
            PreferencesManager.Unregister(typeof(ObjectEditorSettings));
            PreferencesManager.OnChange.Remove(OnPrefsChange);
        }

        private static void OnPrefsChange(List<string> _changes)
        {
            // Reloads only when a changed key mentions "Object Editor". For example, ["Object
            // Editor.ShowX"] triggers a reload, while ["Text Editors.FocusPan"] does not.
            if (_changes.Where(_pref => _pref.Contains("Object Editor")).ToList().Count > 0)
            {
                PrefSettings = PreferencesManager.Get<ObjectEditorSettings>();
            }
        }
        
        /// <summary>
        /// Builds the main window for an object, wires its buttons and its change and delete
        /// callbacks, and registers the editor in the matching static dictionary. Every other
        /// window of this editor chains from what is set up here.
        /// </summary>
        private void CreateEditorWindow(TObject _sourceObject, TabItem _workspaceTab, WorkspaceChain _workspaceChain, GUIBase _chainLink, ResourceBase _chainParent = null)
        {
            // Ghost objects and objects from a prefab project get no window. ObjectResource and
            // m_editorWindow are left as they were.
            if (_sourceObject.IsGhost() || _sourceObject.IsInPrefabProject()) return;
            this.ObjectResource = _sourceObject;

            // The first gadget of the "ObjectEditor" layout is taken as the main window.
            List<IGadget> _windows = ModulePackage.WindowManager.CreateLayout("ObjectEditor");
            m_editorWindow = _windows[0] as Window;
            m_editorWorkspace = _workspaceChain;

            // Caches this editor's layout when the window starts closing. The null check skips the
            // cache when the object was already cleared, as happens in ObjectDeletedCallback
            // before it closes the window.
            m_editorWindow.OnCloseBegin.DoOnce(() =>
            {
                if (ObjectResource == null) return;
                // SaveLayout appends its ObjectEditor element under a throwaway Dummy root. The
                // first child of that root is the saved element, and it is written without the
                // workspace position (false).
                var dummyDocument = new XmlDocument();
                var dummyNode = dummyDocument.CreateElement("Dummy");
                dummyDocument.AppendChild(dummyNode);

                SaveLayout(dummyDocument, dummyNode, false);
                var dummyList = dummyDocument.SelectNodes("Dummy");
                var xmlNode = dummyList.Item(0).ChildNodes[0];
                ObjectEditorLayouts[ObjectResource] = xmlNode;
            });

            // Root editors are keyed by object and embedded ones by their chain, matching the
            // choice ClearObjectResource makes when it removes the entry.
            if (_workspaceChain == null)
                OpenObjectEditors.Add(ObjectResource, this);
            else
                OpenInstanceObjectEditors.Add(_workspaceChain, this);

			// Binds the window's gadgets to the object so that field edits write to it directly.
			this.m_editorWindow.BindModelObject(ObjectResource);

            this.m_nameTextBox = this.m_editorWindow.FindGadget<TextBox>("name_textbox");

            this.m_collisionMaskButton = this.m_editorWindow.FindGadget<ObjectSpriteMaskButton>("mask_button");
            if (this.m_collisionMaskButton != null)
            {
                // Clicking the mask button opens a sprite picker. Dropping a sprite on it sets the
                // mask through an undoable action, provided the editor still has an object.
                this.m_collisionMaskButton.OnButtonClick.DoEveryTime(() => this.MaskButtonClick(this.m_collisionMaskButton));
                this.m_collisionMaskButton.OnSpriteResourceDropped.DoEveryTime(_sprite =>
                {
                    if (ObjectResource == null) return;
                    SetMaskSpriteView(ObjectResource, _sprite);
                });
            }

            m_editMaskButton = this.m_editorWindow.FindGadget<Button>("edit_mask_button");
            if (m_editMaskButton != null)
            {
                m_editMaskButton.OnButtonClick.DoEveryTime(EditMask_ButtonClick);
            }
            // Runs after m_editMaskButton is found, because the state it sets lives on that
            // button.
            SetCollisionMaskButtonState();

            this.m_eventsButton = this.m_editorWindow.FindGadget<Button>("events_button");
            if (this.m_eventsButton != null)
            {
                this.m_eventsButton.OnButtonClick.DoEveryTime(Events_ButtonClick);
            }

            this.m_parentButton = this.m_editorWindow.FindGadget<Button>("parent_button");
            if (this.m_parentButton != null)
            {
                this.m_parentButton.OnButtonClick.DoEveryTime(Parent_ButtonClick);
            }

            this.m_physicsButton = this.m_editorWindow.FindGadget<Button>("physics_button");
            if (this.m_physicsButton != null)
            {
                this.m_physicsButton.OnButtonClick.DoEveryTime(Physics_ButtonClick);
            }

            this.m_propertiesButton = this.m_editorWindow.FindGadget<Button>("properties_button");
            if (this.m_propertiesButton != null)
            {
                this.m_propertiesButton.OnButtonClick.DoEveryTime(Properties_ButtonClick);
            }

			// On mouse up, an unticked box closes the physics window, and a ticked box gives an
			// empty shape a default shape. The test false == points?.Any() holds only for an
			// existing, empty list: a null list yields null, which is not equal to false, so no
			// default shape is added.
			var usePhysicsCheck = this.m_editorWindow.FindGadget<CheckBox>("use_physics_checkbox");
			if (usePhysicsCheck != null)
			{
				usePhysicsCheck.OnMouseUp.DoEveryTime((mousex, mousey, buttons) =>
				{
					if (!usePhysicsCheck.Checked && this.m_physicsWindow != null)
					{
						this.m_physicsWindow.Close(eWindowCloseReason.Cancel);
					}
					else if (usePhysicsCheck.Checked && ObjectResource != null)
					{
						if (false == (ObjectResource.physicsShapePoints?.Any()))
						{
							ObjectResource.adapter<GMObjectAdapter>().SetDefaultPhysicsShape();
						}
					}
				});
			}

            // Both destroy and close-begin lead to DeactivateObjectEditor. ClearObjectResource
            // ignores a second call because ObjectResource is already null by then.
            m_editorWindow.OnDestroyed.DoEveryTime(OnDestroyed);
            m_editorWindow.OnCloseBegin.DoEveryTime(DeactivateObjectEditor);

            // Change and delete subscriptions that ClearObjectResource removes again; every later
            // refresh of this editor's UI comes through them.
            ObjectResource.StartWatchingForChange(ObjectChangedCallback);
            ObjectResource.OnDeleted += ObjectDeletedCallback;

            // The title's localisation arguments hold the object name. ObjectChangedCallback
            // refreshes them on a "name" change.
            m_editorWindow.WindowTitleBar.LocalisationArguments = new string[] { ObjectResource.name };

            ModulePackage.WindowManager.SetFocus(m_editorWindow, true, false, false);

            // A root editor becomes a chain root in the given tab and is registered for
            // project-layout saving and as a bookmark type. An embedded editor is only linked into
            // its host chain.
            if (_workspaceChain == null)
            {
                ModulePackage.WindowManager.AddChainRoot(m_editorWindow, _workspaceTab);
                ModulePackage.WindowManager.SetFocus(m_editorWindow);
                ProjectLayout.RegisterForSave(m_editorWindow, this, SaveLayout, "open_object_editor");
                Command.execute("register_bookmark_type", this, "open_object_editor");
                ModulePackage.WindowManager.PanToGadget(m_editorWindow);
            }
            else
                _workspaceChain.AddChainLink(_chainLink, m_editorWindow);

            m_chainParent = _chainParent;

            // Applies any active bookmarks for this object's main window now that m_chainParent is
            // set, because the match in UpdateBookmark uses it.
            UpdateBookmark(m_editorWindow, null, ObjectBookmark.ActiveWindow.EDITOR);

            // Registers the keyboard shortcuts only after the window exists, since AddShortcuts
            // looks up the sprite selector inside it.
            m_shortcuts = this.AddShortcuts();
        }

        /// <summary>
        /// Opens the same mask picker as clicking the mask button, for the "Select Mask" shortcut.
        /// </summary>
        private void SelectMask()
        {
            ObjectSpriteMaskButton maskbutton = this.m_editorWindow.FindGadget<ObjectSpriteMaskButton>("mask_button");
            if (maskbutton != null)
            {
                MaskButtonClick(maskbutton);
            }
        }

        /// <summary>
        /// The sprite checked is the mask, falling back to the object's sprite. Without either, the
        /// edit button is deactivated. A sprite from another project switches both gadgets to the
        /// prefab styles. For example, a null mask with a sprite from the current project gives
        /// "edit_mask_button".
        /// </summary>
        private void SetCollisionMaskButtonState()
        {
            if (ObjectResource == null) return;
            var sprite = ObjectResource.spriteMaskId ?? ObjectResource.spriteId;
            var maskSame = sprite != null && sprite.project != ProjectInfo.Current;
            if (m_editMaskButton != null)
            {
                m_editMaskButton.Deactivated = sprite == null;
                m_editMaskButton.StyleName = maskSame ? "open_prefab_button" : "edit_mask_button";
            }

            if (m_collisionMaskButton?.LabelGadget != null)
            {
                m_collisionMaskButton.LabelGadget.StyleName = maskSame ? "prefab_label_colour" : "label_default_colour";
            }
        }

        /// <summary>
        /// Applies active bookmarks to the window when they match this object, the event, the
        /// window type and the chain parent. A mismatch on any one of these skips the bookmark.
        /// </summary>
        private void UpdateBookmark(Window _window, TScript _eventId, ObjectBookmark.ActiveWindow _windowType)
        {
            BookmarkManager?.ApplyActiveBookmarks<ObjectBookmark>(_window, bm =>
            {
                var objBm = bm as ObjectBookmark;
                if (objBm._objId == ObjectResource && objBm._eventId == _eventId && objBm._window == _windowType && objBm.m_chainParentId == m_chainParent)
                    return true;
                return false;
            });
        }

        /// <summary>
        /// Wrapped in an undo action so that a mask change can be reverted.
        /// </summary>
        private void SetMaskSpriteView(GMObject _object, GMSprite _maskSpriteView)
        {
            UndoManager.DoUndoableAction("Set Mask Sprite", _object, () =>
            {
                _object.spriteMaskId = _maskSpriteView;
            }, this);
        }

        [PluginFunction("object_editor_tick", "ide_tick", "object editor physics window frame tick", "command")]
        public void Tick()
        {
            if (m_bRefreshChildList)
            {
                m_childrenTree?.Populate(ObjectResource);
                m_bRefreshChildList = false;
            }
        }

        [PluginFunction("highlight_event_search_result", "", "Highlight event code search result", "function")]
        public void HighlightSearchTerm(SearchReplace.Result _result)
        {
            if (_result != null)
            {
                if (m_editorWindow.Minimized || m_editorWindow.Minimizing)
                    m_editorWindow.Minimize(false);

                if (!String.IsNullOrWhiteSpace(_result.ObjectVariableName))
                {
                    HighlightObjectProperty(_result.ObjectVariableName);
                    return;
                }

                // automatically open the events window
                Events_ButtonClick();

                if (ObjectResource.parentObjectId != null || 0 < ObjectResource.adapter<GMObjectAdapter>().RetrieveChildren().Count())
                {
                    Parent_ButtonClick();
                }

                for (int i = 0; i < ObjectResource.eventList.Count; ++i)
                {
                    if (ObjectResource.eventList[i] == _result.subresource)
                    {
                        string eventName = ResourcesHelper.GetLocalisedShortName(ObjectResource.eventList[i]);
                        // Event i is assumed to be list node i. The loop stops when the list
                        // gadget has fewer nodes than that index needs.
                        if (i < 0 || i >= m_eventsListGadget.Nodes.Count)
                            break;

                        TreeViewNode _node = m_eventsListGadget.Nodes[i];
                        if (m_eventsWindow.Minimized || m_eventsWindow.Minimizing)
                            m_eventsWindow.Minimize(false);

                        OpenSearchedWindow(_node, _result, ObjectResource.eventList[i], eventName);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the matched event's script and moves to the match. Drag-and-drop results are
        /// highlighted after the next layout pass, or after the window restores; text results jump
        /// to the line and column now or once the window is restored.
        /// </summary>
        private void OpenSearchedWindow(TreeViewNode _node, SearchReplace.Result _result, TScript _event, String _title)
        {
            GUIBase _workspaceParent;
            WorkspaceChain _chain;
            // CheckForNewWindow with false only looks up a window; it creates none. bMakeNew is
            // therefore true when a document window is already chained from this node.
            bool bMakeNew = CheckForNewWindow(_node, false, out _workspaceParent, out _chain) != null;
            DocumentWindow window = OnEventClicked(_node, _event) as DocumentWindow;
            if (window != null)
            {
                if (!String.IsNullOrEmpty(_result.DnDHash))
                {
                    if (bMakeNew || window.IsFullscreen())
                        WindowManager.OnPostLayout.DoOnce(() =>
                        {
                            Command.execute("highlight_dnd_search_result", _result);
                        });
                    else
                        window.OnRestoreWindow.DoOnce(() =>
                        {
                            Command.execute("highlight_dnd_search_result", _result);
                        });
                    return;
                }

                var _tabItem = window.FindDocumentTab(_event, eDocumentType.Event, -1) as
                    TextDocumentTabItem;
                if (_tabItem != null)
                {
                    var _doc = _tabItem.GetDocument();

                    if (!window.IsFullscreen())
                    {
                        // A window that is minimising or has no parent yet cannot scroll its
                        // editor, so the jump waits for its restore event.
                        if (window.Minimizing || window.parent == null)
                            window.OnRestoreWindow.DoOnce(() =>
                            {
                                _doc?.GotoPositionInEditor(_result.matched, _result.lineNum, _result.charNum);
                            });
                        else
                            _doc?.GotoPositionInEditor(_result.matched, _result.lineNum, _result.charNum);
                    }
                    else
                        _doc?.GotoPositionInEditor(_result.matched, _result.lineNum, _result.charNum);
                    var panel = _tabItem.TabPanel as TextEditorPanel;
                    ModulePackage.WindowManager.SetFocus(panel);
                }
            }
        }

        /// <summary>
        /// Destroy handler; it takes the same path as closing.
        /// </summary>
        private void OnDestroyed(GUIBase _sender)
        {
            DeactivateObjectEditor();
        }

        /// <summary>
        /// Unregisters the shortcuts and detaches the destroy handler while the window is still
        /// known. It then drops the object, forgets the window and asks the resource editor manager
        /// to deactivate this module.
        /// </summary>
        private void DeactivateObjectEditor()
        {
            if (m_editorWindow != null)
            {
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                m_editorWindow.OnDestroyed.Remove(OnDestroyed);
            }
            ClearObjectResource();
            m_editorWindow = null;
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(ObjectEditorModule), this);
        }

        /// <summary>
        /// Stops watching the object and removes this editor from the dictionary chosen by
        /// m_editorWorkspace. The null guard makes repeated calls do nothing.
        /// </summary>
        private void ClearObjectResource()
        {
            if (ObjectResource != null)
            {
                ObjectResource.StopWatchingForChange(ObjectChangedCallback);
                ObjectResource.OnDeleted -= ObjectDeletedCallback;

                if (m_editorWorkspace == null)
                    OpenObjectEditors.Remove(ObjectResource);
                else
                    OpenInstanceObjectEditors.Remove(m_editorWorkspace);

                ObjectResource = null;
            }
        }

        /// <summary>
        /// Each CreateShortcut call registers its shortcut at once. Entries that failed come back
        /// as null and are removed before the list is stored for later unregistering.
        /// </summary>
        private IReadOnlyList<Shortcut> AddShortcuts()
        {
            var list = new List<Shortcut>
            {
                CreateShortcut("Delete", DeletePressed),
                CreateShortcut("Backspace", DeletePressed),
                CreateShortcut("ObjectEditor.Duplicate", EventListMenu_DuplicateEvent),
                CreateShortcut("Copy", EventListMenu_CopyEvent),
                CreateShortcut("Paste", EventListMenu_PasteEvent),
                CreateShortcut("Cut", EventListMenu_CutEvent),
                CreateShortcut("Rename", Rename),
                CreateShortcut("Edit Mask", EditMask_ButtonClick),
                CreateShortcut("Open Events Window", Events_ButtonClick),
                CreateShortcut("Open Parent Window", Parent_ButtonClick),
                CreateShortcut("Open Physics Window", Physics_ButtonClick),
                CreateShortcut("Open Variable Definitions", Properties_ButtonClick),
                CreateShortcut("Add Event", () => m_eventsListGadget?.EventListMenu_AddEvent()),
                CreateShortcut("Modify Collision Shape", ModifyCollisionShape_ButtonClick),
                CreateShortcut("Select Mask", SelectMask),
            };
            var spriteSelector = m_editorWindow?.FindGadget<SpriteSelector>("sprite_selector");
            if (spriteSelector != null)
            {
                // The sprite selector registers its own shortcuts against this module as the
                // shortcut context. When it is missing, this is logged and the remaining shortcuts
                // still work.
                spriteSelector.RegisterShortcuts(this);
            }
            else
            {
                Log.WriteLine(eLog.Critical,
                    "Error registering spriteSelector shortcuts - spriteSelector gadget could not be found");
            }
            list.RemoveAll(shortcut => shortcut == null);
            return list;
        }

        /// <summary>
        /// Unregisters each shortcut and logs any that the manager did not know. A null list is
        /// ignored, so calls after a reset are harmless.
        /// </summary>
        private void RemoveShortcuts(IReadOnlyList<Shortcut> shortcuts)
        {
            if (shortcuts == null) return;
            foreach (var shortcut in shortcuts)
            {
                if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                {
                    Log.WriteLine(eLog.Critical, $"Error removing shortcut from ObjectEditorModule");
                }
            }
        }

        [PluginFunction("delete_object_editor", "", "trigger delete on the object editor focus", "command")]
        public void DeletePressed()
        {
            // Delete acts only when the events window is active; in the other windows the key is
            // left alone.
            if (ModulePackage.WindowManager.ActiveWindow == m_eventsWindow)
            {
                m_eventsListGadget.EventListMenu_DeleteEvent();   
                return;
            }
        }

        [PluginFunction("object_editor_duplicate_event", "", "Duplicate the selected event.", "command")]
        public void EventListMenu_DuplicateEvent()
        {
            // The copy, paste, cut and duplicate commands each return when no events list exists
            // and act only while the events window is active.
            if (m_eventsListGadget == null)
                return;

            if (ModulePackage.WindowManager.ActiveWindow == m_eventsWindow)
            {
                m_eventsListGadget.EventListMenu_DuplicateEvent();
            }
        }

        [PluginFunction("object_editor_paste_event", "", "Paste the copied event.", "command")]
        public void EventListMenu_PasteEvent()
        {
            if (m_eventsListGadget == null)
                return;

            if (ModulePackage.WindowManager.ActiveWindow == m_eventsWindow)
            {
                m_eventsListGadget.EventListMenu_PasteEvent();
            }
        }

        [PluginFunction("object_editor_copy_event", "", "Copy the selected event.", "command")]
        public void EventListMenu_CopyEvent()
        {
            if (m_eventsListGadget == null)
                return;

            if (ModulePackage.WindowManager.ActiveWindow == m_eventsWindow)
            {
                m_eventsListGadget.EventListMenu_CopyEvent();
            }
        }

        [PluginFunction("object_editor_cut_event", "", "Cut the selected event.", "command")]
        public void EventListMenu_CutEvent()
        {
            if (m_eventsListGadget == null)
                return;

            if (ModulePackage.WindowManager.ActiveWindow == m_eventsWindow)
            {
                m_eventsListGadget.EventListMenu_CutEvent();
            }
        }

        [PluginFunction("object_editor_rename", "", "Rename the object.", "command")]
        public void Rename()
        {
            // Focuses the name box and selects its text, so typing replaces the current name.
            if (m_nameTextBox != null)
            {
                ModulePackage.WindowManager.SetFocus(m_nameTextBox);
                m_nameTextBox.SelectAll();
            }
        }

        /// <summary>
        /// A null argument clears the parent. A non-object resource is rejected with a log line,
        /// and a candidate that would create a parent loop is rejected. Any other value is set
        /// through an undoable action.
        /// </summary>
        private void SetObjectParent(ResourceBase _newParentId)
        {
            var _newParent = _newParentId as GMObject;
            if (_newParent == null && _newParentId != null)
            {
                Log.WriteLine(eLog.Default,
                    "Trying to set non-object resource as parent.");
                return;
            }

            if (_newParent != null && ObjectResource.adapter<GMObjectAdapter>().CyclicParentCheck(_newParent))
            {
                Console.WriteLine("This will create a loop in parents");
                return;
            }

            UndoManager.DoUndoableAction("Set Parent Object", ObjectResource, () => ObjectResource.parentObjectId = _newParent);
        }
        
        private void MaskButtonClick(GUIBase _gadget)
        {
            // Picking an item sets the mask to the item's Tag as a sprite; a tag that is not a
            // sprite sets the mask to null.
            AssetExplorer _explorer = new AssetExplorer(this, "ObjectEditor_SelectMask");
            _explorer.FocusParent = _gadget;
            _explorer.OnItemSelected.DoEveryTime((_item) =>
            {
                GMSprite _sprite = _item.Tag as GMSprite;
                SetMaskSpriteView(ObjectResource, _sprite);
            });

            // Add sprite no mask option
            var item = new ListViewItem(ObjectResource.spriteId, "ObjectEditor_MaskSameAsSprite");
            _explorer.AddChildGadget(item);

            IList<ListViewItem> _resourceItemList =
                ResourcesHelper.BuildResourceListView(new ResourceListViewParams(this, new[] {typeof(GMSprite)}), null);
            foreach (ListViewItem _resourceItem in _resourceItemList)
            {
                _explorer.AddChildGadget(_resourceItem);
            }
            _explorer.ActivateAtMouse(null);
        }

        /// <summary>
        /// Focuses the collision shape editor when it is open. Otherwise it builds the window,
        /// links it from the physics window after the next layout pass, and creates the
        /// PhysicsShapeEditor. The close callback resets the field.
        /// </summary>
        private void ModifyCollisionShape_ButtonClick()
        {
            if (m_physicsShapeEditor != null)
            {
                ModulePackage.WindowManager.SetFocus(m_physicsShapeEditor.Window);
                ModulePackage.WindowManager.PanToGadget(m_physicsShapeEditor.Window);
            }
            else
            {
                List<IGadget> _layout = ModulePackage.WindowManager.CreateLayout("ObjectEditor_PhysicsShapeWindow");

                if (_layout == null || _layout.Count == 0)
                    return;

                var _window = _layout[0] as Window;
                if (_window == null)
                    return;

                UpdateBookmark(_window, null, ObjectBookmark.ActiveWindow.COLLISION_SHAPE);

                // The chain link is added after the layout pass, through the host chain when
                // embedded or through the window manager when a root.
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    if (m_editorWorkspace == null)
                    {
                        ModulePackage.WindowManager.AddChainLink(
                            m_physicsWindow,
                            _window,
                            null);
                    }
                    else
                    {
                        m_editorWorkspace.AddChainLink(
                            m_physicsWindow,
                            _window);
                    }
                });

                ModulePackage.WindowManager.SetFocus(_window);
                ModulePackage.WindowManager.PanToGadget(_window);

                // register close callback so we know when this window is gone
                _window.OnCloseBegin.DoOnce(() =>
                {
                    _window = null;
                    m_physicsShapeEditor = null;
                });

                m_physicsShapeEditor = new PhysicsShapeEditor(ObjectResource, this, _window);
            }
        }

        /// <summary>
        /// Does nothing while the button is deactivated. A sprite from another project opens the
        /// prefab library with that project's package id; otherwise the sprite's own editor opens.
        /// </summary>
        private void EditMask_ButtonClick()
        {
            if (m_editMaskButton.Deactivated)
                return;

            // Same lookup as SetCollisionMaskButtonState: the mask, or else the object's sprite.
            var sprite = ObjectResource.spriteMaskId ?? ObjectResource.spriteId;
            if (sprite != null)
            {
                if (sprite.project != ProjectInfo.Current)
                {
                    var metadata = sprite.project?.mPrefabMetadata;
                    Command.execute("open_prefab_library", metadata?.PackageId, sprite);
                    return;
                }
                ResourcesHelper.OpenResourceEditor(sprite, null, null);
            }
        }

        /// <summary>
        /// Builds the events window once, hosts an ObjectEventList for this object in it, and
        /// chains it from the events button. The closing focus and pan also run when the window was
        /// already open.
        /// </summary>
        private void Events_ButtonClick()
        {
            if (m_eventsWindow == null)
            {
                List<IGadget> _layout = ModulePackage.WindowManager.CreateLayout("ObjectEditorEvents");

                if (_layout != null && _layout.Count > 0)
                {
                    m_eventsWindow = _layout[0] as Window;
                    if (m_eventsWindow != null)
                    {
                        UpdateBookmark(m_eventsWindow, null, ObjectBookmark.ActiveWindow.EVENTS);

                        GUIBase _cell = m_eventsWindow.FindGadget("eventlist_cell");

                        m_eventsListGadget = new ObjectEventList(ObjectResource, this, m_eventsWindow);
                        // Selecting an event in the list, including an event inherited from a
                        // parent, opens its script through OnEventClicked.
                        m_eventsListGadget.OnEventSelected.DoEveryTime((_listItem, _event, _parentObj) =>
                        {
                            OnEventClicked(_listItem, _event, _parentObj);
                        });
                        // Key presses on both the title bar and the window body reach the list, so
                        // its keys work wherever the window has focus.
                        m_eventsWindow.WindowTitleBar.OnKeyDown.DoEveryTime(m_eventsListGadget.OnEventsWindowKeyDown);
                        m_eventsWindow.OnKeyDown.DoEveryTime(m_eventsListGadget.OnEventsWindowKeyDown);

                        // The layout is expected to contain "eventlist_cell"; the list gadget is
                        // placed inside it.
                        _cell.AddChildGadget(m_eventsListGadget);

                        var addEventButton = m_eventsWindow.FindGadget<Button>("add_event_button");
                        if (addEventButton != null)
                        {
                            addEventButton.OnButtonClick.DoEveryTime(() =>
                            {
                                m_eventsListGadget.EventListMenu_AddEvent();
                            });
                        }

                        if (m_editorWorkspace == null)
                        {
                            ModulePackage.WindowManager.AddChainLink(m_eventsButton, m_eventsWindow, null);
                        }
                        else
                        {
                            m_editorWorkspace.AddChainLink(m_eventsButton, m_eventsWindow);
                        }
                        ModulePackage.WindowManager.SetFocus(m_eventsWindow);

                        ModulePackage.WindowManager.PanToGadget(m_eventsWindow);

                        // Closing resets both fields, which is what lets the next call build a
                        // fresh window and list.
                        m_eventsWindow.OnCloseBegin.DoOnce(() =>
                        {
                            m_eventsWindow = null;
                            m_eventsListGadget = null;
                        });
                    }
                }
            }
            ModulePackage.WindowManager.SetFocus(m_eventsWindow);
            ModulePackage.WindowManager.PanToGadget(m_eventsWindow);
        }

        /// <summary>
        /// Builds the parent and children window once: the edit-parent button, the parent picker,
        /// the parent and child drop panels, the add-child button and the children tree, each wired
        /// when found. It then chains the window from the parent button.
        /// </summary>
        private void Parent_ButtonClick()
        {
            if (m_parentWindow == null)
            {
                List<IGadget> _layout = ModulePackage.WindowManager.CreateLayout("ObjectEditor_ParentSettings");

                if (_layout != null && _layout.Count > 0)
                {
                    m_parentWindow = _layout[0] as Window;
                    if (m_parentWindow != null)
                    {
                        UpdateBookmark(m_parentWindow, null, ObjectBookmark.ActiveWindow.PARENT);

                        this.m_parentWindow.BindModelObject(ObjectResource);

                        m_editparent = m_parentWindow.FindGadget<Button>("edit_parent_button");
                        if (m_editparent != null)
                        {
                            m_editparent.OnButtonClick.DoEveryTime(EditParent_ButtonClick);
                            SetEditParentButtonState();
                        }

                        // Window-scoped shortcuts registered after m_parentWindow is set, since
                        // AddParentShortcut binds them to that window.
                        AddParentShortcut("Edit Parent", EditParent_ButtonClick);

                        m_parentResourceButton = m_parentWindow.FindGadget<ResourceButton>("parent_button");
                        if (m_parentResourceButton != null)
                        {
                            // The ignore list hides the object and all its descendants from the
                            // picker, and the chosen resource goes through SetObjectParent's
                            // checks.
                            m_parentResourceButton.ProvideIgnoreList = GetParentIgnoreList;
                            m_parentResourceButton.SelectResourceDelegate = SetObjectParent;
                        }

                        AddParentShortcut("Select Parent", () => m_parentResourceButton.ClickButton(false));

                        m_parentDropPanel = m_parentWindow.FindGadget<ResourceDropPanel>("parent_drop_panel");
                        if (m_parentDropPanel != null)
                        {
                            m_parentDropPanel.ResourceFilter = new[] { typeof(GMObject) };
                            m_parentDropPanel.OnActivatedChange.DoEveryTime(DropPanel_ActivatedChange);
                            m_parentDropPanel.ProvideIgnoreList = GetParentIgnoreList;
                            m_dragParentLabel = m_parentDropPanel.FindGadget("drag_message");
                            // The drag hint stays disabled until a drag makes the panel active.
                            m_dragParentLabel.RequestDisabled = true;
                        }

                        m_childDropPanel = m_parentWindow.FindGadget<ResourceDropPanel>("child_drop_panel");
                        if (m_childDropPanel != null)
                        {
                            m_childDropPanel.ResourceFilter = new[] { typeof(GMObject) };
                            m_childDropPanel.OnActivatedChange.DoEveryTime(DropPanel_ActivatedChange_Child);
                            m_childDropPanel.ProvideIgnoreList = GetChildIgnoreList;
                            // Dropped children are limited to objects from the same project, minus
                            // the object itself and its parent. Each one is added through
                            // AddChildObject.
                            m_childDropPanel.FilterFunction = ChildFilterFunc;
                            m_childDropPanel.OnSetResource.DoEveryTime(AddChildObjects);
                            m_dragChildLabel = m_childDropPanel.FindGadget("child_drag_message");
                            m_dragChildLabel.RequestDisabled = true;
                        }

                        var btnAddChild = m_parentWindow.FindGadget<Button>("btn_add_child");
                        if (btnAddChild != null)
                        {
                            btnAddChild.OnButtonClick.DoEveryTime(ShowChildAssetExplorer);
                        }

                        AddParentShortcut("Add Child", ShowChildAssetExplorer);

                        m_childrenTree = m_parentWindow.FindGadget<ObjectChildrenTreeView>("children_listbox");

                        if (m_childrenTree != null)
                        {
                            m_childrenTree.Populate(ObjectResource);
                            // Clearing the field when the tree is destroyed makes both Tick and
                            // the change callback stop using it.
                            m_childrenTree.OnDestroyed.DoEveryTime(_sender =>
                            {
                                if (_sender == m_childrenTree)
                                {
                                    m_childrenTree = null;
                                }
                            });
                        }

                        if (m_editorWorkspace == null)
                        {
                            ModulePackage.WindowManager.AddChainLink(m_parentButton, m_parentWindow, null);
                        }
                        else
                        {
                            m_editorWorkspace.AddChainLink(m_parentButton, m_parentWindow);
                        }
                        ModulePackage.WindowManager.SetFocus(m_parentWindow);

                        ModulePackage.WindowManager.PanToGadget(m_parentWindow);

                        // Closing unregisters the window's shortcuts and resets the parent-side
                        // fields, so the next call builds the window again.
                        m_parentWindow.OnCloseBegin.DoOnce(() =>
                        {
                            RemoveParentShortcuts();
                            m_parentDropPanel = null;
                            m_parentResourceButton = null;
                            m_parentWindow = null;
                        });
                    }
                }
            }
            ModulePackage.WindowManager.SetFocus(m_parentWindow);
            ModulePackage.WindowManager.PanToGadget(m_parentWindow);
        }

        /// <summary>
        /// The button is deactivated while there is no parent and takes the prefab style when the
        /// parent comes from another project.
        /// </summary>
        private void SetEditParentButtonState()
        {
            if (m_editparent == null || ObjectResource == null)
                return;

            m_editparent.Deactivated = ObjectResource.parentObjectId == null;
            var parentSame = ObjectResource.parentObjectId != null &&
                             ObjectResource.parentObjectId.project != ProjectInfo.Current;
            m_editparent.StyleName = parentSame ? "open_prefab_button" : "edit_parent_button";
        }

        /// <summary>
        /// Same routing as EditMask_ButtonClick, applied to the parent object.
        /// </summary>
        private void EditParent_ButtonClick()
        {
            if (m_editparent.Deactivated)
                return;

            TObject _selParent = ObjectResource.parentObjectId;
            if (_selParent != null)
            {
                if (_selParent.project != ProjectInfo.Current)
                {
                    var metadata = _selParent.project?.mPrefabMetadata;
                    Command.execute("open_prefab_library", metadata?.PackageId, _selParent);
                    return;
                }

                ResourcesHelper.OpenResourceEditor(_selParent, null, null);
            }
        }

        private void ShowChildAssetExplorer()
        {
            // The picker offers only same-project objects, has no "none" entry and hides the
            // object and its parent.
            var _data = new ResourceListViewParams(this, new[] { typeof(GMObject) })
            {
                FocusParent = m_parentWindow,
                AddNone = false,
                IgnoreList = GetChildIgnoreList().ToArray(),
                FilterFunction = ChildFilterFunc,
            };

            var _info = IDEAssetData.GetData<GMObject>();
            // The caption is localised with the asset type's singular name only when one is
            // defined.
            if (_info?.singularName != null)
            {
                _data.LocalisationCaption = "AssetExplorer_SelectResourceType";
                _data.LocalisationArgs = new[] { Language.GetString(_info.singularName) };
            }

            ResourcesHelper.ShowResourceAssetExplorer(_data, AddChildObject);
        }

        /// <summary>
        /// Each dropped resource is added on its own, so one rejected entry does not stop the rest.
        /// </summary>
        private void AddChildObjects(List<ResourceBase> _resources)
        {
            foreach (ResourceBase _resource in _resources)
            {
                AddChildObject(_resource);
            }
        }

        private void AddChildObject(ResourceBase _resource)
        {
            if (!(_resource is TObject) || ObjectResource == null)
                return;

            // the parent object being set back on itself, and the parent object resource being its own child is an error!
            // we need to stop that from happening here.
            var obj = (TObject) _resource;
            // otherwise, create the undo buffer and set properties 

            if (!ObjectResource.adapter<GMObjectAdapter>().CyclicParentCheck(obj, ObjectResource))
                UndoManager.DoUndoableAction("add child object", obj, () => obj.parentObjectId = ObjectResource);
        }

        /// <summary>
        /// While a drag is active, the panel content turns white, the drag hint is enabled and the
        /// panel's other children are disabled; when the drag ends, all three revert. It returns
        /// when the panel is gone.
        /// </summary>
        private void DropPanel_ActivatedChange(bool _active)
        {
            if (m_parentDropPanel == null || m_parentDropPanel.Destroyed)
                return;

            m_parentDropPanel.ContentColour = _active ? Colour.White : Colour.NOALPHA_Black;

            m_dragParentLabel.RequestDisabled = !_active;
            foreach (var _gadget in m_parentDropPanel.ChildGadgets)
            {
                _gadget.RequestDisabled = _active;
            }
        }

        // same as the Parent panel, but controls the "Child" panel, so it can be the opposite in behaviour
        private void DropPanel_ActivatedChange_Child(bool _active)
        {
            if (m_childDropPanel == null || m_childDropPanel.Destroyed)
                return;

            m_childDropPanel.ContentColour = _active ? Colour.White : Colour.NOALPHA_Black;

            m_dragChildLabel.RequestDisabled = !_active;
            foreach (var _gadget in m_childDropPanel.ChildGadgets)
            {
                _gadget.RequestDisabled = _active;
            }
        }

        /// <summary>
        /// Accepts only objects from the same project as the edited object; anything else is
        /// filtered out.
        /// </summary>
        private Boolean ChildFilterFunc(ResourceBase _in)
        {
            var obj = _in as GMObject;
            if (obj == null) return false;
            return obj.project == ObjectResource.project;
        }

        /// <summary>
        /// With no object, the list is empty; otherwise it holds the object and its direct parent.
        /// </summary>
        private List<ResourceBase> GetChildIgnoreList()
        {
            if (ObjectResource == null)
                return new List<ResourceBase>();

            // Do not want to add itself, or its parent as a child..
            var _ignores = new List<ResourceBase> { ObjectResource };
            if (ObjectResource.parentObjectId != null)
            {
                _ignores.Add(ObjectResource.parentObjectId);
            }
            return _ignores;
        }

        /// <summary>
        /// Holds the object and every object returned by RetrieveChildren(true). A null child is
        /// logged and skipped.
        /// </summary>
        private List<ResourceBase> GetParentIgnoreList()
        {
            if (ObjectResource == null)
                return new List<ResourceBase>();

            // We do not want to be able to set itself's parent, as that would be a circular parenting!
            // also, we don't want to send any of the children to list either?  That allows that ALSO, which would also be circular...
            var _ignores = new List<ResourceBase> { ObjectResource };
            foreach (var child in ObjectResource.adapter<GMObjectAdapter>().RetrieveChildren(true))
            {
                if (child == null)
                {
                    Log.WriteLine(eLog.Critical, "GetParentIgnoreList returns null child");
                    YYDebug.BreakDebugger();
                    continue;
                }

                _ignores.Add(child);
            }

            return _ignores;
        }

        /// <summary>
        /// Builds the variables window once, sets it up for this object and chains it from the
        /// properties button. When the layout yields no ObjectVariablesWindow, the failure is
        /// logged and nothing is focused.
        /// </summary>
        private void Properties_ButtonClick()
        {
            if (m_variablesWindow == null)
            {
                List<IGadget> _layout = ModulePackage.WindowManager.CreateLayout("ObjectEditor_InstancePropertiesWindow");

                if (_layout != null && _layout.Count > 0)
                {
                    m_variablesWindow = _layout[0] as ObjectVariablesWindow;
                    if (m_variablesWindow != null)
                    {
                        m_variablesWindow.SetupObjectEditor(ModulePackage.WindowManager, ObjectResource);

                        UpdateBookmark(m_variablesWindow, null, ObjectBookmark.ActiveWindow.PROPERTIES);

                        if (m_editorWorkspace == null)
                        {
                            ModulePackage.WindowManager.AddChainLink(m_propertiesButton, m_variablesWindow, null);
                        }
                        else
                        {
                            m_editorWorkspace.AddChainLink(m_propertiesButton, m_variablesWindow);
                        }

                        ModulePackage.WindowManager.SetFocus(m_variablesWindow);
                        ModulePackage.WindowManager.PanToGadget(m_variablesWindow);

                        // Once the window is destroyed, a project save is requested when the
                        // object has unsaved changes.
                        m_variablesWindow.OnDestroyed.DoOnce(_ =>
                        {
                            if (m_variablesWindow != null)
                            {
                                m_variablesWindow = null;
                                if (ObjectResource?.isDirty ?? false)
                                    FileIO.RequestProjectSave();
                            }
                        });
                    }
                    else
                    {
                        YYDebug.BreakDebugger();
                        Log.WriteLine(eLog.Critical,
                            "No ObjectVariablesWindow in layout ObjectEditor_InstancePropertiesWindow");
                        return;
                    }
                }
            }
            ModulePackage.WindowManager.SetFocus(m_variablesWindow);
            ModulePackage.WindowManager.PanToGadget(m_variablesWindow);
        }

        /// <summary>
        /// Searches the object's own variables first, then its overridden ones, which are focused
        /// by their propertyId. When no name matches, no window is opened.
        /// </summary>
        private void HighlightObjectProperty(string _variableName)
        {
            var objProperties = ObjectResource.properties;
            if (objProperties != null)
            {
                foreach (var _prop in objProperties)
                {
                    if (_prop.varName == _variableName)
                    {
                        Properties_ButtonClick();
                        m_variablesWindow.FocusVariableEntry(_prop);
                        return;
                    }
                }
            }

            var objOverrides = ObjectResource.overriddenProperties;
            if (objOverrides != null)
            {
                foreach (var _prop in objOverrides)
                {
                    if (_prop.varName == _variableName)
                    {
                        Properties_ButtonClick();
                        m_variablesWindow.FocusVariableEntry(_prop.propertyId);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the physics window once, binds it to the object, wires the collision shape button
        /// and chains the window from the physics button.
        /// </summary>
        private void Physics_ButtonClick()
        {
            if (m_physicsWindow == null)
            {
                var _layout = ModulePackage.WindowManager.CreateLayout("ObjectEditor_PhysicsSettings");

                if (_layout != null && _layout.Count > 0)
                {
                    m_physicsWindow = _layout[0] as Window;
                    if (m_physicsWindow != null)
                    {
                        UpdateBookmark(m_physicsWindow, null, ObjectBookmark.ActiveWindow.PHYSICS);

                        this.m_physicsWindow.BindModelObject(ObjectResource);

                        m_physicsShapeButton = m_physicsWindow.FindGadget<Button>("modify_collision_shape_button");
                        if (m_physicsShapeButton != null)
                        {
                            m_physicsShapeButton.OnButtonClick.DoEveryTime(ModifyCollisionShape_ButtonClick);
                        }

                        if (m_editorWorkspace == null)
                        {
                            ModulePackage.WindowManager.AddChainLink(m_physicsButton, m_physicsWindow, null);
                        }
                        else
                        {
                            m_editorWorkspace.AddChainLink(m_physicsButton, m_physicsWindow);
                        }
                        ModulePackage.WindowManager.SetFocus(m_physicsWindow);

                        ModulePackage.WindowManager.PanToGadget(m_physicsWindow);

                        m_physicsWindow.OnCloseBegin.DoOnce(() =>
                        {
                            if (m_physicsWindow != null)
                            {
                                m_physicsWindow = null;
                            }
                        });
                    }
                }
            }
            ModulePackage.WindowManager.SetFocus(m_physicsWindow);
            ModulePackage.WindowManager.PanToGadget(m_physicsWindow);
        }

        // callback when the object changes 
        private void ObjectChangedCallback(Object _sender, String _propertyName)
        {
            // "references" only sets the flag that Tick acts on, and only when the children tree
            // is shown and the change came from this object. A name change refreshes the title, a
            // parent change refreshes the edit-parent button, and a sprite or mask change
            // refreshes the mask buttons.
            switch (_propertyName)
            {
                case "references":
                    if ((m_childrenTree != null) && (_sender == ObjectResource))
                    {
                        m_bRefreshChildList = true;
                    }
                    break;
                case "name":
                    if (m_editorWindow != null)
                    {
                        if (ObjectResource != null)
                        {
                            m_editorWindow.WindowTitleBar.LocalisationArguments = new string[] { ObjectResource.name };
                        }
                    }
                    break;

                case "parentObjectId":
                    SetEditParentButtonState();
                    break;
                case "spriteMaskId":
                case "spriteId":
                    SetCollisionMaskButtonState();
                    break;
            }
        }

        /// <summary>
        /// The object is dropped before the window closes, so the close-time layout cache skips
        /// this object.
        /// </summary>
        private void ObjectDeletedCallback(object _sender)
        {
            ClearObjectResource();
            m_editorWindow?.Close(eWindowCloseReason.Cancel);
        }

        /// <summary>
        /// Keeps the events list in step with the active script tab. It skips tabs selected by a
        /// click in the list, clears the selection when no tab is active, and records the event
        /// only when the tab shows one of this object's events.
        /// </summary>
        private void DocumentTabSelected(TabControl _tab, DocumentTabItem _docTab)
        {
            if (m_eventsListGadget != null && m_eventsListGadget.UserClickedEvent)
                return;

            m_selectedEvent = null;

            if (_docTab == null)
            {
                m_eventsListGadget?.ClearSelectedNodes();
                return;
            }

            if (ObjectResource != null)
            {
                ResourceList<TScript> _objEventList = ObjectResource.eventList;
                // Non-event tabs leave m_selectedEvent null, because Find returns null for them.
                if (_objEventList != null && _docTab != null)
                {
                    TScript _foundEvent = _objEventList.Find(x => x == _docTab.LookupResource);
                    if (_foundEvent != null && m_eventsListGadget != null)
                    {
                        ResourceBase _resEvent = _docTab.LookupResource;
                        TreeViewNode _foundNode = m_eventsListGadget.Nodes.Find(x =>
                        {
                            TScript _node = x.Tag as TScript;
                            return _node != null && _node == _resEvent;
                        });
                        if (_foundNode != null)
                            m_eventsListGadget.SelectNode(_foundNode);
                    }
                    m_selectedEvent = _foundEvent;
                }
            }
        }
        
        /// <summary>
        /// Builds a floating script window, tracks it for SaveLayout until it closes or is
        /// destroyed, and reports its tab changes to DocumentTabSelected.
        /// </summary>
        private DocumentWindow MakeScriptWindow(rect _parentArea)
        {
            var win = new DocumentWindow(eWindowFlags.CantTile | eWindowFlags.HideOnClose |
                                         eWindowFlags.HideOnInactive | eWindowFlags.StayOnTop | eWindowFlags.CloseButton | 
                                         eWindowFlags.None, _parentArea, false);
            m_openScriptWindows.Add(win);
            win.OnCloseBegin.DoEveryTime(() => { m_openScriptWindows.Remove(win); });
            win.OnDestroyed.DoEveryTime((_g) => { m_openScriptWindows.Remove(win); });
            win.LocaliseTitle = "ObjectEditor_CodeWindow";
            win.OnTabSelected.DoEveryTime(DocumentTabSelected);
            return win;
        }

        /// <summary>
        /// Returns the document window chained from the link: the events window when the
        /// "TabEventScripts" preference makes all events share one window, otherwise the list item.
        /// It falls back to the events window. With _makeNew, a missing or destroyed window is
        /// replaced by a new one sized to the chain's area.
        /// </summary>
        private DocumentWindow CheckForNewWindow(GUIBase _parent, bool _makeNew, out GUIBase _chainLink, out WorkspaceChain _chain) 
        {
            DocumentWindow win = null;
            bool bMakeSingleWindow = PreferencesManager.Get("cloud.Text Editors.TabEventScripts", false);
            _chainLink = bMakeSingleWindow ? m_eventsWindow : _parent;
            if (_chainLink == null)
                _chainLink = m_eventsWindow;

            // The editor's host chain is used when embedded; otherwise the chain holding the
            // events window.
            _chain = m_editorWorkspace ?? ModulePackage.WindowManager.FindParentChain(m_eventsWindow);
            var _links = _chain?.GetChainLinksFrom(_chainLink);
            if (_links != null && _links.Count > 0)
            {
                win = _links[0] as DocumentWindow;
            }

            if (_makeNew)
            {
                if (win == null || win.Destroyed)
                {
                    // A rect is taken only from a workspace area or from a floating area's common
                    // parent; in any other case it stays null.
                    rect _parentArea = null;
                    if (_chain != null)
                    {
                        if (_chain.parent is WorkspaceArea)
                        {
                            _parentArea = _chain.parent.AbsoluteContentRect;
                        }
                        else if (_chain.parent is FloatingWorkspaceArea)
                        {
                            FloatingWorkspaceArea float_area = (FloatingWorkspaceArea) _chain.parent;
                            if (float_area.WorkspaceAreaCommonParent != null)
                            {
                                _parentArea = float_area.WorkspaceAreaCommonParent.AbsoluteContentRect;
                            }
                        }
                    }

                    win = MakeScriptWindow(_parentArea);
                }
            }

            return win;
        }

        /// <summary>
        /// Selects the node for the event and asks the list to show the parent's version of it.
        /// Nothing happens when no node matches.
        /// </summary>
        internal void ShowParentEvent(TScript nodeEvent)
        {
            TreeViewNode _foundNode = m_eventsListGadget.Nodes.Find(_x => _x.Tag == nodeEvent);
            if (_foundNode != null)
            {
                m_eventsListGadget.SelectNode(_foundNode);
                m_eventsListGadget.EventListMenu_ViewParentEvent();
            }
        }

        /// <summary>
        /// Reuses a tab already open for the event, looking first in windows chained from the
        /// events window or the item, then anywhere. Otherwise it opens the event in the
        /// full-screen editor or in a chained script window. Returns the window, or null when
        /// nothing could be opened.
        /// </summary>
        private GUIBase OnEventClicked(GUIBase _listItem, TScript _event, GMObject _parentObj = null)
        {
            bool bFocusPan = PreferencesManager.Get("cloud.Text Editors.FocusPan", false);
            bool bFullScreen = PreferencesManager.Get("cloud.Text Editors.OpenObjectEventsFullScreen", false);
            GMObject _srcParentObj = _parentObj != null ? _parentObj : ObjectResource;
            string _pathToEvent = _event.GetFullCodePath();
            DocumentTabItem _tabItem = null;

            if (m_eventsWindow != null && _listItem != null)
            {
                List <GUIBase> _targetLinks = ModulePackage.WindowManager.GetChainLinksFrom(m_eventsWindow);
                _targetLinks.AddRange(ModulePackage.WindowManager.GetChainLinksFrom(_listItem));
                foreach (GUIBase link in _targetLinks)
                {
                    DocumentWindow docLink = link as DocumentWindow;
                    if (docLink != null)
                    {
                        _tabItem = docLink.FindDocumentTab(_event, eDocumentType.Event);
                        if (_tabItem != null) break;
                    }
                }
            }

            if (_tabItem == null)
            {
                // Pinning follows the preferences. For example, FocusPan off gives true; FocusPan
                // on with full screen off gives false.
                bool bPin = !bFocusPan || bFullScreen;
                TabItem _workspaceTab = ModulePackage.WindowManager.CurrentWorkspace;
                _tabItem = DocumentTabItem.FindDocumentTab(_event, eDocumentType.Event, bPin, _workspaceTab);
            }

            // For this object's own events, a read-only tab found elsewhere is discarded, so an
            // editable tab is opened instead.
            if (_parentObj == null)
            {
                var _textTab = _tabItem as TextDocumentTabItem;
                if (_textTab != null)
                {
                    var _docView = _textTab.GetDocument();
                    if (_docView != null && _docView.ReadOnly)
                        _tabItem = null;
                }
            }

            if (_tabItem != null)
            {
                Window _window = _tabItem.GetParentWindow();
                ModulePackage.WindowManager.SetFocus(_window);
                if (bFocusPan)
                    ModulePackage.WindowManager.PanToGadget(_window);
                _tabItem.TabControlGadget.ActivateTab(_tabItem);
                var panel = _tabItem.TabPanel as TextEditorPanel;
                if (panel != null)
                    ModulePackage.WindowManager.SetFocus(panel);
                return _window;
            }
            else
            {
                DocumentWindow _docWin = null;
                GUIBase _workspaceParent = null;
                WorkspaceChain _chain = null;
                if (bFullScreen)
                {
                    bool bCreatedNew = false;
                    _docWin = DocumentWindow.FindOrCreateFullScreenEditor(
                        out bCreatedNew,
                        ModulePackage.WindowManager.FindContainingDesktop(ModulePackage.WindowManager.CurrentWorkspace));
                }
                else
                    _docWin = CheckForNewWindow(_listItem, true, out _workspaceParent, out _chain); 

                if (_pathToEvent != null && _docWin != null)
                {
                    // Inherited events open with the parent object as their source, so the code
                    // shown is the parent's.
                    var _newTabItem = _docWin.OpenDocumentTab(_srcParentObj, _event, _pathToEvent, -1);
                    if (!bFullScreen)
                        ModulePackage.WindowManager.AddChainLink(_workspaceParent, _docWin, m_editorWorkspace ?? _chain);

                    ModulePackage.WindowManager.SetFocus(_docWin);
                    if (bFocusPan)
                        ModulePackage.WindowManager.PanToGadget(_docWin);

                    UpdateBookmark(_docWin, _event, ObjectBookmark.ActiveWindow.SCRIPT);

                    if (_newTabItem != null)
                    {
                        var panel = _newTabItem.TabPanel as TextEditorPanel;
                        if (panel != null)
                            ModulePackage.WindowManager.SetFocus(panel);
                    }

                    return _docWin;
                }
            }

            return null;
        }

        /// <summary>
        /// Recreates the editor from a saved ObjectEditor element: the main window and root chain
        /// transform first, then every sub-window flagged as open, then the script windows and
        /// their links, and finally focus on the saved active window.
        /// </summary>
        public void RestoreLayout(XmlNode _xmlNode, TObject _sourceObject, TabItem _workspaceTab,
            WorkspaceChain _workspace = null, GUIBase _chainLink = null, ResourceBase _chainParent = null)
        {
            // Read before any window is built, so for a fresh instance it is false and script
            // windows link after the events window restores.
            bool bEventsOpen = m_eventsWindow != null;
            XmlNode _layoutNode = _xmlNode;

            if (_sourceObject != null)
            {
                CreateEditorWindow(_sourceObject, _workspaceTab, _workspace, _chainLink, _chainParent);
                if (m_editorWindow != null && m_editorWorkspace == null)
                {
                    // Only root editors saved a WorkspaceChain element. It restores the chain's
                    // transform.
                    XmlNode _wcXmlNode = _layoutNode.SelectSingleNode("WorkspaceChain");
                    if (_wcXmlNode != null)
                    {
                        var _parentChain = ModulePackage.WindowManager.FindParentChain(m_editorWindow);
                        var _chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                        _chainInfo.LoadLayout(_wcXmlNode);
                        _parentChain.RestoreWorkspaceChainInfo(_chainInfo);
                    }
                }
            }

            if (_layoutNode.Attributes["eventsOpen"] != null && "true" == _layoutNode.Attributes["eventsOpen"].Value)
            {
                Events_ButtonClick();
            }

            if (_layoutNode.Attributes["parentOpen"] != null && "true" == _layoutNode.Attributes["parentOpen"].Value)
            {
                Parent_ButtonClick();
            }

            if (_layoutNode.Attributes["physicsOpen"] != null && "true" == _layoutNode.Attributes["physicsOpen"].Value)
            {
                Physics_ButtonClick();
            }

            if (_layoutNode.Attributes["physicsEditorOpen"] != null && "true" == _layoutNode.Attributes["physicsEditorOpen"].Value)
            {
                // open up the physics shape editor
                ModifyCollisionShape_ButtonClick();
            }

            if (_layoutNode.Attributes["propertiesOpen"] != null && _layoutNode.Attributes["propertiesOpen"].Value == "true")
            {
                Properties_ButtonClick();
                // The variables window reloads its own state from the same element.
                m_variablesWindow?.RestoreLayout(_layoutNode);
            }

            XmlNodeList _documentWindowNodeList = _layoutNode.SelectNodes("DocumentWindow");
            // Script windows need the events list to anchor to, so it is opened, along with the
            // parent window when there is a hierarchy.
            if (_documentWindowNodeList.Count > 0)
            {
                Events_ButtonClick();

                if (ObjectResource.parentObjectId != null || 0 < ObjectResource.adapter<GMObjectAdapter>().RetrieveChildren().Count())
                {
                    Parent_ButtonClick();
                }
            }

            foreach (XmlNode _xmlDocWinNode in _documentWindowNodeList)
            {
                // linkIndex -1 means the window is chained from the events window itself. A saved
                // index whose node already has a linked window is skipped, so the same script is
                // not restored twice.
                int _iLinkIndex = -1;
                XmlAttribute _XmlAttrLinkIndex = _xmlDocWinNode.Attributes["linkIndex"];
                if (_XmlAttrLinkIndex != null)
                {
                    Int32.TryParse(_XmlAttrLinkIndex.Value, out _iLinkIndex);
                }

                if (bEventsOpen && (-1 != _iLinkIndex))
                {
                    GUIBase _parent = m_eventsListGadget.Nodes[_iLinkIndex];
                    List<GUIBase> _linkedWins = ModulePackage.WindowManager.GetChainLinksFrom(_parent);
                    if (0 < _linkedWins.Count)
                        continue;
                }
                
                DocumentWindow docWin = DocumentWindow.RestoreFromLayoutXml(_xmlDocWinNode);
                if (docWin != null)
                {
                    docWin.OnCloseBegin.DoEveryTime(() => { m_openScriptWindows.Remove(docWin); });
                    docWin.OnDestroyed.DoEveryTime((_g) => { m_openScriptWindows.Remove(docWin); });
                    docWin.OnTabSelected.DoEveryTime(DocumentTabSelected);

                    var tabControl = docWin.GetTabControl(0);
                    if (tabControl != null)
                    {
                        var docTab = tabControl.ActiveTab as DocumentTabItem;
                        DocumentTabSelected(tabControl, docTab);
                    }

                    m_openScriptWindows.Add(docWin);

                    // When the events window was opened by this restore, linking waits for its
                    // restore event; otherwise it links now. An out-of-range index falls back to
                    // the events window.
                    if (!bEventsOpen)
                    {
                        m_eventsWindow.OnRestoreWindow.DoOnce(() =>
                        {
                            GUIBase _parent = m_eventsWindow;
                            if (_iLinkIndex >= 0 && _iLinkIndex < m_eventsListGadget.Nodes.Count)
                            {
                                _parent = m_eventsListGadget.Nodes[_iLinkIndex];
                            }

                            ModulePackage.WindowManager.AddChainLink(_parent, docWin, null);
                        });
                    }
                    else
                    {
                        GUIBase _parent = m_eventsWindow;
                        if (_iLinkIndex >= 0 && _iLinkIndex < m_eventsListGadget.Nodes.Count)
                        {
                            _parent = m_eventsListGadget.Nodes[_iLinkIndex];
                        }

                        ModulePackage.WindowManager.AddChainLink(_parent, docWin, null);
                    }
                }
            }

            // "code" leaves focus with the restored scripts. Any other value picks its window, and
            // a null pick falls back to the main editor.
            String _toFront = _layoutNode.Attributes["activeWindow"].Value;
            Window _activeWin = m_editorWindow;
            if ("code" == _toFront)
            {
                return;
            }
            else if ("parent" == _toFront)
            {
                _activeWin = m_parentWindow;
            }
            else if ("events" == _toFront)
            {
                _activeWin = m_eventsWindow;
            }
            else if ("physics" == _toFront)
            {
                _activeWin = m_physicsWindow;
            }
            else if ("physicsEditor" == _toFront)
            {
                _activeWin = m_physicsShapeEditor.Window;
            }
            else if ("properties" == _toFront)
            {
                _activeWin = m_variablesWindow;
            }

            // this is to get it focussed - if not done this way, the next time an object editor is opened, the prior editor doesn't scrollback
            if (_activeWin == null)
                _activeWin = m_editorWindow;
            ModulePackage.WindowManager.SetFocus(_activeWin);
            ModulePackage.WindowManager.PanToGadget(_activeWin);
        }

        /// <summary>
        /// The ISaveLayout entry point always includes the root chain's position.
        /// </summary>
        public void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            SaveLayout(_xmlDoc, _layoutNode, true);
        }
        
        /// <summary>
        /// Writes one ObjectEditor element with an open flag per sub-window, the active window
        /// name, the variables window state, the root chain transform when asked, and each script
        /// window. Nothing is written without an object.
        /// </summary>
        public void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode, bool _withWorkspacePosition)
        {
            if (ObjectResource == null) return;

            XmlElement _myElement = _xmlDoc.CreateElement("ObjectEditor");
            _layoutNode.AppendChild(_myElement);

            _myElement.SetAttribute("objectName", ObjectResource.name);
            _myElement.SetAttribute("eventsOpen", m_eventsWindow == null ? "false" : "true");
            _myElement.SetAttribute("parentOpen", m_parentWindow == null ? "false" : "true");
            _myElement.SetAttribute("physicsOpen", m_physicsWindow == null ? "false" : "true");
            _myElement.SetAttribute("physicsEditorOpen", m_physicsShapeEditor == null ? "false" : "true");
            _myElement.SetAttribute("propertiesOpen", m_variablesWindow == null ? "false" : "true");
            
            String _openWindowName = "editor";
            // The checks run in order, so any active document window is saved as "code".
            if (ModulePackage.WindowManager.ActiveWindow as DocumentWindow is DocumentWindow)
            {
                _openWindowName = "code";
            }
            else if (ModulePackage.WindowManager.ActiveWindow == m_eventsWindow)
            {
                _openWindowName = "events";
            }
            else if (ModulePackage.WindowManager.ActiveWindow == m_parentWindow)
            {
                _openWindowName = "parent";
            }
            else if (ModulePackage.WindowManager.ActiveWindow == m_physicsWindow)
            {
                _openWindowName = "physics";
            }
            else if (ModulePackage.WindowManager.ActiveWindow == m_variablesWindow)
            {
                _openWindowName = "properties";
            }
            else if ((m_physicsShapeEditor != null) && (ModulePackage.WindowManager.ActiveWindow == m_physicsShapeEditor.Window))
            {
                _openWindowName = "physicsEditor";
            }
            _myElement.SetAttribute("activeWindow", _openWindowName);

            if (m_variablesWindow != null)
            {
                m_variablesWindow.SaveLayout(_myElement, _xmlDoc);
            }

            if (m_editorWorkspace == null)
            {
                // The close-time cache passes false, so only project saves store the workspace
                // transform.
                if (_withWorkspacePosition)
                {
                    // check if the root window has a workspace area to save the transform for
                    WorkspaceChain _theChain = ModulePackage.WindowManager.FindParentChain(m_editorWindow);
                    if (_theChain != null)
                    {
                        WorkspaceChainInfo _wcInfo = new WorkspaceChainInfo(_theChain, "WorkspaceChain");
                        _wcInfo.SaveLayout(_xmlDoc, _myElement);
                    }
                }
            }

            // Each script window records which event node it hangs from. For example, a window
            // chained from the third node stores linkIndex 2; one chained from the events window
            // or from a non-node stores -1.
            foreach (DocumentWindow _docWin in m_openScriptWindows)
            {
                XmlElement _windowEl = _docWin.CreateLayoutXml(_xmlDoc);
                _myElement.AppendChild(_windowEl);

                GUIBase _parent = ModulePackage.WindowManager.GetChainLinkParent(_docWin);
                int _linkIndex = -1;
                if (_parent != m_eventsWindow)
                {
                    TreeViewNode _node = _parent as TreeViewNode;
                    if (_node != null)
                    {
                        _linkIndex = m_eventsListGadget.Nodes.IndexOf(_node);
                    }
                }

                _windowEl.SetAttribute("linkIndex", _linkIndex.ToString());

                DocumentWindow.WriteChainLayout(_docWin, _xmlDoc, _windowEl);
            }
        }

        /// <summary>
        /// Reads the object name now and looks the object up later. Embedded editors restore at
        /// once; root editors wait for the IDE's layout restore to finish, and the wait is dropped
        /// if the project closes first.
        /// </summary>
        public void RestoreFromLayout(XmlNode _xmlNode, WorkspaceChain _workspaceChain = null, GUIBase _chainLink = null, ResourceBase _chainParent = null)
        {
            XmlNode _layoutNode = _xmlNode;

            string objectName = _layoutNode.Attributes["objectName"]?.Value;

            TabItem workspace = ModulePackage.WindowManager.CurrentWorkspace;  // we are probably going to lose the active tab...
            bool onCompleteRestoreDone = false;

            if (_workspaceChain != null)
            {
                RestoreObject();
            }
            else
            {
                // Subscribed with DoEveryTime, but RestoreObject unsubscribes itself as its first
                // step, so it runs at most once.
                IDE.OnCompleteLayoutRestore.DoEveryTime(RestoreObject);
                IDE.OnProjectClosed.DoOnce(ProjectClosed);
            }

            void ProjectClosed()
            {
                // The flag stops the unsubscribe from happening a second time after RestoreObject
                // has run.
                if (!onCompleteRestoreDone)
                {
                    IDE.OnCompleteLayoutRestore.Remove(RestoreObject);
                    onCompleteRestoreDone = true;
                }
            }

            void RestoreObject()
            {
                IDE.OnCompleteLayoutRestore.Remove(RestoreObject);

                // When no object with the saved name exists, nothing is created.
                var _sourceObject = ResourcesHelper.RetrieveResourceByName(objectName) as TObject;
                if (_sourceObject != null)
                {
                    this.RestoreLayout(_layoutNode, _sourceObject, workspace, _workspaceChain, _chainLink, _chainParent);
                }
                onCompleteRestoreDone = true;
            }
        }
        #region Bookmark
        [PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
        public SolbeTec.Utils.Bookmark SetBookmark()
        {
            ObjectBookmark _bookmark = new ObjectBookmark();

            _bookmark._gadget = ModulePackage.WindowManager.ActiveGadget ?? ModulePackage.WindowManager.ActiveWindow;
            _bookmark._owner = this;
            _bookmark._objId = ObjectResource;

            GUIBase _activeWin = ModulePackage.WindowManager.ActiveWindow;
            if (_activeWin == m_editorWindow)
            {
                _bookmark._window = ObjectBookmark.ActiveWindow.EDITOR;
            }
            else if (_activeWin == m_eventsWindow)
            {
                _bookmark._window = ObjectBookmark.ActiveWindow.EVENTS;
            }
            else if (_activeWin == m_parentWindow)
            {
                _bookmark._window = ObjectBookmark.ActiveWindow.PARENT;
            }
            else if (_activeWin == m_physicsWindow)
            {
                _bookmark._window = ObjectBookmark.ActiveWindow.PHYSICS;
            }
            else if (_activeWin == m_variablesWindow)
            {
                _bookmark._window = ObjectBookmark.ActiveWindow.PROPERTIES;
            }
            else if (m_physicsShapeEditor != null && (_activeWin == m_physicsShapeEditor.Window))
            {
                _bookmark._window = ObjectBookmark.ActiveWindow.COLLISION_SHAPE;
            }
            else if (_activeWin as DocumentWindow is DocumentWindow)
            {
                _bookmark._window = ObjectBookmark.ActiveWindow.SCRIPT;
                _bookmark._event = new DocumentBookmark(ModulePackage, _activeWin as DocumentWindow);
                if (0 < _bookmark._event._chainedScripts.Count)
                {
                    _bookmark._eventId = _bookmark._event._chainedScripts.Last()._docId as GMEvent;
                }
                else
                {
                    _bookmark._eventId = _bookmark._event._docId as GMEvent;
                }

                TScript _evntTag = _bookmark._eventId;
                if (_evntTag != null)
                {
                    for (int i = 0; i < m_eventsListGadget.Nodes.Count; ++i)
                    {
                        if (_evntTag == m_eventsListGadget.Nodes[i].Tag as GMEvent)
                        {
                            return _bookmark;
                        }
                    }
                }
                return _bookmark._event;
            }
            return _bookmark;
        }

        /// <summary>
        /// Opens the node's event through OnEventClicked, then restores the bookmark in that tab:
        /// the cursor when no chained scripts were saved, otherwise the chain of scripts.
        /// </summary>
        private void OpenBookmarkedScriptWindows(TreeViewNode _node, String _title, ObjectBookmark _bookmark)
        {
            TScript _event = _node.Tag as TScript;

            DocumentWindow docWin = OnEventClicked(_node, _event) as DocumentWindow;
            if (docWin != null)
            {
                var _tabItem = docWin.FindDocumentTab(_bookmark._eventId, eDocumentType.Event, -1) as TextDocumentTabItem;
                if (_tabItem != null)
                {
                    var _doc = _tabItem.GetDocument();

                    if (_bookmark._event != null)
                    {
                        if (0 == _bookmark._event._chainedScripts.Count)
                        {
                            if (_bookmark._event.HasCursorPos)
                            {
                                _doc.SetCursorToPosition(_bookmark._event._column, _bookmark._event._line);
                            }
                            ModulePackage.WindowManager.SetFocus(_tabItem.TabPanel);
                        }
                        else
                        {
                            _bookmark._event.RechainScripts(docWin, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For this editor's own object, it opens the bookmarked window. For another object, it
        /// hands off to that object's open editor and deactivates this one, or builds the editor
        /// here and calls itself again.
        /// </summary>
        public void GetBookmark(SolbeTec.Utils.Bookmark _bookmark, WorkspaceChain _workspace = null, GUIBase _chainLink = null,
            ResourceBase _chainParent = null)
        {
            ObjectBookmark _customBM = _bookmark as ObjectBookmark;
            if (_customBM == null)
            {
                return;
            }
            if ((ObjectResource != null) && (ObjectResource == (_customBM as ObjectBookmark)._objId))
            {
                switch ((_customBM as ObjectBookmark)._window)
                {
                    case ObjectBookmark.ActiveWindow.EDITOR:
                        ModulePackage.WindowManager.SetFocus(m_editorWindow);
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
                    // The shape editor chains from the physics window, so the physics window is
                    // opened first.
                    case ObjectBookmark.ActiveWindow.COLLISION_SHAPE:
                        this.Physics_ButtonClick();
                        this.ModifyCollisionShape_ButtonClick();
                        return;
                    case ObjectBookmark.ActiveWindow.SCRIPT:
                        // The events window must exist before the event can be found among its
                        // nodes.
                        Events_ButtonClick();

                        GMEvent _evntTag = _customBM._eventId;
                        if (_evntTag != null)
                        {
                            for (int i = 0; i < m_eventsListGadget.Nodes.Count; ++i)
                            {
                                if (_evntTag == m_eventsListGadget.Nodes[i].Tag as GMEvent)
                                {
                                    string eventName = ResourcesHelper.GetLocalisedShortName(_evntTag);
                                    OpenBookmarkedScriptWindows(m_eventsListGadget.Nodes[i], eventName, _customBM);
                                    return;
                                }
                            }
                        }
                        return;
                }
            }
            else
            {
                ObjectEditorModule _openEditorModule = null;
                // A root request looks up editors by object; an embedded one looks up by the host
                // chain.
                if (_workspace == null && _customBM._objId != null)
                    OpenObjectEditors.TryGetValue(_customBM._objId, out _openEditorModule);
                else if (_workspace != null)
                    OpenInstanceObjectEditors.TryGetValue(_workspace, out _openEditorModule);
                if (_openEditorModule != null)
                {
                    ModulePackage.WindowManager.SetFocus(_openEditorModule.m_editorWindow);
                    ModulePackage.WindowManager.PanToGadget(_openEditorModule.m_editorWindow);
                    _openEditorModule.GetBookmark(_customBM);
                    RemoveShortcuts(m_shortcuts);
                    m_shortcuts = null;
                    RemoveShortcuts(m_shortcuts);
                    m_shortcuts = null;
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }
                else
                {
                    TabItem workspace = ModulePackage.WindowManager.CurrentWorkspace; // we are probably going to lose the active tab...
                    TObject _newObj = (_customBM as ObjectBookmark)._objId;
                    if (_newObj != null && !_newObj.IsGhost() && !_newObj.IsInPrefabProject())
                    {
                        XmlNode _xmlNode;
                        // The cached layout is replayed only for EDITOR bookmarks; other targets
                        // start from a fresh window.
                        if ((_customBM._window == ObjectBookmark.ActiveWindow.EDITOR) &&
                            ObjectEditorLayouts.TryGetValue(_newObj, out _xmlNode))
                        {
                            RestoreLayout(_xmlNode, _newObj, workspace, _workspace, _chainLink, _chainParent);
                        }
                        else
                        {
                            CreateEditorWindow(_newObj, workspace, _workspace, _chainLink, _chainParent);
                        }

                        _customBM._owner = this;
                        // The recursive call now finds ObjectResource equal to the bookmark's
                        // object and takes the switch branch.
                        GetBookmark(_customBM);
                    }
                    else
                    {
                        RemoveShortcuts(m_shortcuts);
                        m_shortcuts = null;
                        RemoveShortcuts(m_shortcuts);
                        m_shortcuts = null;
                        PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                        return;
                    }
                }
            }

            // Reached only after the editor was built by the branch above, since every other path
            // returns first.
            Command.execute("update_bookmark", _customBM);
        }

        #endregion

        // allows being closed by bookmark manager...
        [PluginFunction("close_object_editor", "close_project_layout", "Close object editor", "function")]
        public void CloseRoomEditor()
        {
            // Closes the window unless it is already gone; the close handlers then deactivate the
            // module.
            if ((m_editorWindow != null) && !m_editorWindow.Destroyed)
            {
                m_editorWindow.Close(eWindowCloseReason.Cancel);
            }
        }

        #region IDisposable Support
        private bool disposed = false;
        
        private IReadOnlyList<Shortcut> m_shortcuts;

        /// <summary>
        /// The managed cleanup only destroys the child-item menu. The disposed flag makes later
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_childItemMenu != null)
                    {
                        m_childItemMenu.Destroy();
                        m_childItemMenu = null;
                    }
                }

                disposed = true;
            }
        }

		/// <summary>
		/// Passes false so the finalizer leaves the menu alone.
		/// </summary>
		~ObjectEditorModule()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(false);
		}

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // With cleanup done, finalisation is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Registers a module-wide shortcut. A null action is logged and returns null, which
        /// AddShortcuts then drops.
        /// </summary>
        private Shortcut CreateShortcut(string hotkeyName, Action action)
        {
            if (action == null)
            {
                Log.WriteLine(eLog.Critical,
                    $"Error registering shortcut '{hotkeyName}' in {nameof(ObjectEditorModule)} - Action is required");
                return null;
            }

            var shortcut = new ModuleShortcut(hotkeyName, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }

        private void AddParentShortcut(string hotkeyName, Action action)
        {
            // The shortcut is scoped to the parent window, so m_parentWindow must already be set
            // when this runs.
            var shortcut = new GadgetShortcut(hotkeyName, action, this.m_parentWindow, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            this.m_parentShortcuts.Add(shortcut);
        }

        private void RemoveParentShortcuts()
        {
            // Unregisters the parent window's shortcuts and empties the list, so reopening that
            // window starts from none.
            m_parentShortcuts.ForEach(shortcut => KeyboardShortcutManager.UnregisterShortcut(shortcut));
            m_parentShortcuts.Clear();
        }
    }
}
