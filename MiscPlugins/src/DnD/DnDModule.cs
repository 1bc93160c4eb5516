/*
 * Hosts a visual drag-and-drop node editor inside the IDE. Initialise reads the package parameters
 * and does one of two things: it restores a saved floating toolbox, or it builds a full editor
 * through CreateEditor. CreateEditor creates the workspace grid, records the module in the static
 * Modules list and DnDManager, loads the document, and hooks project-saving, focus and destroy
 * events. Keyboard shortcuts and context-menu entries lead to command handlers that act on the
 * Workspace's selected nodes, and most of them do nothing while IsLoading is true. A static
 * dictionary keyed by resource records which editor owns that resource's live preview, and
 * SaveModuleData and LoadModuleData keep those previews in the project layout so a reopened editor
 * reopens its preview. Settings live in one static DnDPreferences instance that PluginInitialised
 * loads, converts between stored DPI pixels and screen pixels, reloads on relevant changes and
 * announces through OnPreferencesChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Core.CoreOS.FileAPI;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.MiscPlugins.DnD.Gadgets;
using SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Toolbox;
using SolbeTec.Plugins.MiscPlugins.DnD.Utils;
using SolbeTec.Resources;
using SolbeTec.User;
using static SolbeTec.Utils.SearchReplace;
using FendaRen;
using MessageDialog=SolbeTec.GUI.Gadgets.MessageDialog;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;

namespace SolbeTec.Plugins.MiscPlugins.DnD
{
    /// <summary>
    /// The attribute gives the plugin system the module id and title. Each instance that gets past
    /// Initialise's parameter checks drives one editor tab bound to one document, and it is also
    /// the context object passed to every shortcut it registers.
    /// </summary>
    [global::CorePlugins.Attributes.Module("DnDModule", "DnD editor")]
    public class DnDModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor, IDndModule
    {
        // Preferences Changed
        public delegate void PreferencesChanged(DnDPreferences _prefs);
        /// <summary>
        /// Raised only by the preference-change listener in PluginInitialised, after the new
        /// instance has been fetched and its sizes rescaled, and only when someone is listening.
        /// Handlers receive that new instance.
        /// </summary>
        public static WeakEvent<PreferencesChanged> OnPreferencesChanged = new WeakEvent<PreferencesChanged>();
        /// <summary>
        /// The properties carrying a Prefs attribute are tied to the preference keys named in the
        /// attribute. The constructor supplies the starting values, and PluginInitialised obtains
        /// the live instance through PreferencesManager.
        /// </summary>
        public class DnDPreferences
        {
            // Pref Strings
            public const string ToolboxLocationPref = "cloud.Languages.GMLVisual.Toolbox Location";
            /// <summary>
            /// ActionSizePref is also written directly by Save. ConfirmConvertDnD is passed to
            /// ConfirmDialog.ShowDialog when converting to script, so the stored choice for that
            /// key governs the conversion dialog.
            /// </summary>
            public const string ActionSizePref = "cloud.Languages.GMLVisual.Default Thumbnail Size";
            public const string CommentStylePref = "cloud.Text Editors.Visual Editor.Comments";
            public const string DragTimePref = "cloud.Languages.GMLVisual.Drag Time";
            public const string ConfirmConvertDnD = "cloud.Languages.GMLVisual.Convert DnD Confirm";
            public const string ConfirmDeleteNode = "cloud.Languages.GMLVisual.Delete DnD Node";
            
            [Prefs(ToolboxLocationPref, 1, "What is the default toolbox location?", "GMLVisual_Pref_ToolboxLocation", ePrefType.Enum)]
            public eToolboxLocation ToolboxLocation { get; set; }
            
            // Story Mode
            [Prefs("cloud.Languages.GMLVisual.Story Mode", 2, "When does the story appear next to a node?", "GMLVisual_Pref_StoryMode", ePrefType.Enum)]
            public eStoryMode StoryMode { get; set; }
            
            // Convert DnD Choices
            [Prefs(ConfirmConvertDnD, 3, "Automatic button choice on Drag and Drop conversion to script", "Settings_GMLVisualConvert", ePrefType.Enum, false, false)]
            public ConfirmDialog.eStandardAcceptancePreference ConvertDnDChoice { get; set; }
            
            // Delete Node Choices
            [Prefs(ConfirmDeleteNode, 4, "Automatic button choice on node deletion", "Settings_GMLVisualDeleteNode", ePrefType.Enum, false, false)]
            public ConfirmDialog.eStandardAcceptancePreference DeleteNodeChoice { get; set; }
            
            /// <summary>
            /// Stored in DPI pixels, but PluginInitialised and the change listener multiply it by
            /// DPIPixelToScreenConversion, so at runtime it holds screen pixels. For example, the
            /// default 64 at a conversion of 1.5 becomes 96.
            /// </summary>
            [Prefs("cloud.Languages.GMLVisual.Maximum Thumbnail Size", 5, "The maximum size of the Toolbox action thumbnails.", "GMLVisual_Pref_MaxThumbSize", ePrefType.text_int, 16, 512)]
            public int MaxActionSize { get; set; }

            /// <summary>
            /// Converted the same way as MaxActionSize: the default 16 at a conversion of 2 becomes
            /// 32 screen pixels.
            /// </summary>
            [Prefs("cloud.Languages.GMLVisual.Minimum Thumbnail Size", 6, "The minimum size of the Toolbox action thumbnails.", "GMLVisual_Pref_MinThumbSize", ePrefType.text_int, 16, 512)]
            public int MinActionSize { get; set; }

            /// <summary>
            /// Converted to screen pixels on load, and Save converts ActualActionSize back before
            /// writing. The first load truncates the scaled value, while the change listener rounds
            /// it up with Math.Ceiling. So 33 at 1.25 (41.25) becomes 41 on first load but 42 after
            /// a preference change.
            /// </summary>
            [Prefs(ActionSizePref, 7, "The default size of the Toolbox action thumbnails.", "GMLVisual_Pref_ThumbSize", ePrefType.text_int, 16, 512)]
            public int ActionSize { get; set; }
            /// <summary>
            /// A plain field with no Prefs attribute. It is read from the workspace-wide softness
            /// key in the constructor and refreshed by the change listener when only that key
            /// changes.
            /// </summary>
            public int ChainSoftness;
            
            [Prefs("cloud.Languages.GMLVisual.Recently Used Items", 8, "The maximum amount of recently used actions to be displayed.", "GMLVisual_Pref_RecentlyUsed", ePrefType.text_int, 0, 64)]
            public int MaxRecentlyUsedItems { get; set; }
            
            /// <summary>
            /// Static, so every editor shares it. It holds the current thumbnail size in screen
            /// pixels, is set from ActionSize on load and on change, and ShouldSaveSettings
            /// compares it against ActionSize.
            /// </summary>
            public static int ActualActionSize { get; set; }
            
            [Prefs(DragTimePref, 9, "The time in milliseconds to hold the mouse down to drag nodes.", "GMLVisual_Pref_DragTime", ePrefType.text_int, 0)]
            public int DragTime { get; set; }
            
            [Prefs("cloud.Languages.GMLVisual.Chain Thickness", 10, "The thickness of the chain that connects actions", "GMLVisual_Pref_ChainThickness", ePrefType.text_int, 2, 6)]
            public int ChainThickness { get; set; }

            [Prefs("cloud.Languages.GMLVisual.Collapse New Toolbox", 11, "Should new toolboxes collapse if you have a floating toolbox?", "GMLVisual_Pref_CollapseToolbox", ePrefType.boolean)]
            public bool CollapseToolbox { get; set; }

            [Prefs("cloud.Languages.GMLVisual.Collapse Story", 12, "Should the story panel be collapsed by default?", "GMLVisual_Pref_CollapseStory", ePrefType.boolean)]
            public bool CollapseStory { get; set; }

            [Prefs("cloud.Languages.GMLVisual.ConvertCommentDisabledNode", 13, "should code for disabled nodes be commented out when converting to GML Code", "GMLVisual_Pref_ConvertCommentDisabledNodes", ePrefType.boolean)]
            public bool ConvertCommentDisabledNodeGML { get; set; }

            [Prefs("cloud.Languages.GMLVisual.PreviewCommentDisabledNode", 14, "should code for disabled nodes be commented out when previewing GML Code", "GMLVisual_Pref_PreviewCommentDisabledNodes", ePrefType.boolean)]
            public bool PreviewCommentDisabledNodeGML { get; set; }

            /// <summary>
            /// Registered without an ordering number, unlike the entries above. Its constructor
            /// default is italic and uses the editor's default font, size and anti-aliasing.
            /// </summary>
            [Prefs(CommentStylePref, "Comment text style", "GMLVisual_Pref_CommentStyle", ePrefType.font)]
            public TextEditor.Preferences.TextStyle CommentStyle { get; set; }
            
            // enum for toolbox position
            public enum eToolboxLocation
            {
                Left,
                Right
            }

            // enum for more consistent story toggle option
            public enum eStoryMode
            {
                /// <summary>
                /// Controls when the story panel shows beside a node; the constructor's default is
                /// Collapsed.
                /// </summary>
                Never,
                Collapsed,
                Always
            }
            
            /// <summary>
            /// ProjectSaving uses this to skip the preferences save when the size has not moved.
            /// For example, ActualActionSize 48 with ScreenToDPIPixelConversion 0.5 gives 24: if
            /// ActionSize is 24 nothing is saved, otherwise Save runs.
            /// </summary>
            public bool ShouldSaveSettings
            {
                // The int cast truncates, so 47 × 0.5 = 23.5 compares as 23.
                get { return (int)((ActualActionSize) * GUILayout.ScreenToDPIPixelConversion) != ActionSize; }
            }
            
            /// <summary>
            /// Both confirmation choices start at ShowDialog. The sizes 16, 32 and 64 are DPI-pixel
            /// values until PluginInitialised scales them.
            /// </summary>
            public DnDPreferences()
            {
                ConvertDnDChoice = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
                DeleteNodeChoice = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
                CollapseToolbox = true;
                ToolboxLocation = eToolboxLocation.Right;
                StoryMode = eStoryMode.Collapsed;
                MaxActionSize = 64;
                MinActionSize = 16;
                DragTime = 350;
                ActionSize = 32;
                ChainThickness = 3;
                MaxRecentlyUsedItems = 5;
                // The softness setting sits under the general workspace keys rather than the
                // GMLVisual group, which is why the change listener handles it separately.
                ChainSoftness = PreferencesManager.Get<int>("cloud.General Settings.Workspace.Chain Rendering Softness", false);
                CommentStyle = new TextEditor.Preferences.TextStyle((Colour)"#FF70E253", TextEditor.Preferences.CodeEditorColours.UseDefaultFont, FendaRen.Preferences.eFontStyle.italic, TextEditor.Preferences.CodeEditorColours.UseDefaultSize, TextEditor.Preferences.CodeEditorColours.UseDefaultAA);
                ConvertCommentDisabledNodeGML = true;
                PreviewCommentDisabledNodeGML = true;
            }
            
            // the class getting saved
            public void Save()
            {
                // Only the action size is written, inside an UpdateBegin/UpdateEnd pair, and then
                // the preferences are saved to the user directory.
                PreferencesManager.UpdateBegin();
                
                // Overwrites ActionSize with the DPI-pixel value; for example, ActualActionSize 40
                // at a factor of 0.8 stores 32. After this, ShouldSaveSettings computes the same
                // 32 and returns false, so other editors' ProjectSaving calls do not save again.
                ActionSize = (int)(ActualActionSize * GUILayout.ScreenToDPIPixelConversion);
                PreferencesManager.Set(ActionSizePref, ActionSize);
                
                PreferencesManager.UpdateEnd();
                PreferencesManager.Save("${user_directory}", true);
            }
        }
        
        /// <summary>
        /// Static and created lazily by the first CreateEditor call, using that editor and its
        /// window manager; later editors reuse the same instance.
        /// </summary>
        public static ApplyToExplorer ApplyToExplorer;

        // commands
        public const string CMD_COPY = "dnd_editor_copy";
        /// <summary>
        /// These command names match the PluginFunction names on the handlers below. Cut, copy,
        /// paste, comment, remove-comment, disable and enable are set as ClickCommand on
        /// context-menu entries, which throw them to their owner.
        /// </summary>
        public const string CMD_SELECTALL = "dnd_editor_select_all";
        public const string CMD_CUT = "dnd_editor_cut";
        public const string CMD_REMOVE_SELECTED = "dnd_editor_remove_selected";
        public const string CMD_REMOVE_SELECTED2 = "dnd_editor_remove_selected_backspace";
        public const string CMD_PASTE = "dnd_editor_paste";
        public const string CMD_PANTO = "dnd_editor_panto";
        public const string CMD_BREAKPOINT = "dnd_editor_toggle_breakpoints";
        public const string CMD_DISABLE ="dnd_editor_disable";
        public const string CMD_ENABLE = "dnd_editor_enable";
        public const string CMD_COMMENT = "dnd_editor_comment";
        public const string CMD_COMMENT_REMOVE = "dnd_editor_comment_remove";
        
		/// <summary>
		/// Backing field for IsLoading. Only the property setter writes it, so the OnLoaded
		/// notification happens exactly on a true-to-false change.
		/// </summary>
		private bool m_isLoading;
        /// <summary>
        /// Empty, because all setup depends on the package parameters that arrive in Initialise.
        /// </summary>
        public DnDModule()
        { }
      
        /// <summary>
        /// Set by GetDnDMode from the document extension in Initialise. It is not yet assigned when
        /// Initialise restores a floating toolbox, so that toolbox receives the enum's zero value.
        /// </summary>
        internal eDnDMode Mode { get; private set; }
		/// <summary>
		/// The host gadget passed as the first parameter. Focus tracking, the live preview's parent
		/// window and the context menu's window submenu all go through it.
		/// </summary>
		public GUI.GUIBase TabItem { get; private set; }

	    /// <summary>
	    /// Returns one element: the subresource when one was supplied, otherwise the resource. An
	    /// editor on a sub-item therefore reports that item.
	    /// </summary>
	    public IReadOnlyList<ResourceBase> GetResourceIds()
	    {
		    return new[] {Subresource ?? Resource};
	    }

	    public string OpenCommand { get { return String.Empty; } }
        /// <summary>
        /// Static and shared by all editors. It is null until PluginInitialised runs and is
        /// replaced by a new instance on each relevant preference change, so callers should read it
        /// fresh rather than keep a reference.
        /// </summary>
        public static DnDPreferences Preferences { get; private set; }
		/// <summary>
		/// Written only by FocusChanged.
		/// </summary>
		public bool HasFocus { get; private set; }
        public ResourceBase Resource { get; private set; }
        /// <summary>
        /// Optional fourth parameter. When set, SetResourceDirty and GetResourceIds use it instead
        /// of Resource.
        /// </summary>
        public ResourceBase Subresource { get; private set; }
        public DnDWorkspaceGrid WorkspaceArea { get; set; }
        
        // used to stop callbacks being done whilst the editor is loading & people typing/clicking in the editor when refreshing a doc.
        public bool IsLoading
        {
            get { return m_isLoading; }
            // Assigning the current value again does nothing. Switching from true to false throws
            // OnLoaded, which runs callbacks queued with DoOnce, such as a search-result highlight
            // requested during load.
            set
            {
                if (value != m_isLoading)
                {
                    m_isLoading = value;
                    if (!value)
                    {
                        OnLoaded.Throw();
                    }
                }
            }
        }
        
        /// <summary>
        /// HighlightDnDSearchResult queues work here while loading, and Dispose clears any
        /// listeners still waiting.
        /// </summary>
        private WeakEvent<Action> OnLoaded = new WeakEvent<Action>();
	    /// <summary>
	    /// Becomes true in WorkspaceBeginDestroy, and SetResourceDirty returns early whenever it is
	    /// true.
	    /// </summary>
	    public bool IsClosing { get; private set; }
	    public DnDWorkspace Workspace { get; set; } // running logic that manages the rendering and interactions with DnDWorkspaceArea
        public ModulePackage Package { get; private set; } // reference to the IDE
        public DocumentRef Document { get; private set; } // reference passed to the module to say what is part of this editor

        // Opens the module
        private static bool m_isProjectClosing;
        /// <summary>
        /// Static map from a resource to the single editor that owns its live preview. LivePreview
        /// and UpdateLivePreview add or replace entries, RemoveLivePreview deletes them, and
        /// SaveModuleData persists the whole map. The static flag above is cleared by every
        /// Initialise and set by CloseDnDEditor.
        /// </summary>
        private static readonly Dictionary<ResourceBase, DnDModule> m_previewmodules = new Dictionary<ResourceBase, DnDModule>();
        /// <summary>
        /// Every editor built by CreateEditor is appended here.
        /// </summary>
        public static readonly IList<DnDModule> Modules = new List<DnDModule>();
        /// <summary>
        /// Checks the parameters in order. An empty or missing array gives nothing to edit. An
        /// XmlNode first parameter means a saved toolbox. Otherwise there must be at least a
        /// GUIBase host, a file-name string or DocumentRef, and a ResourceBase, with an optional
        /// ResourceBase subresource fourth. Every path that does not build an editor deactivates
        /// the module and returns.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            // Reset here so that SaveModuleData writes again after an earlier CloseDnDEditor set
            // the static flag.
            m_isProjectClosing = false;
            // grab a reference to the IDE before anything else
            Package = _ide;
            
            // check whether we're being opened from windowmanager - module is set in prevmode
            if (_ide.Params == null || (!_ide.Params.Any()))
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }

            // load floating toolboxes - See if any of the params in the package are saved toolboxes
	        XmlNode xmlelement = _ide.Params[0] as XmlNode;
            // An XmlNode first parameter never builds an editor. Only an element named Toolbox is
            // restored, and any other node simply deactivates the module.
            if (xmlelement != null)
            {
                if (xmlelement.Name == "Toolbox")
                {
                    LoadFloatingToolbox(xmlelement);
                }
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }
            
            // check package is properly populated
            if (_ide.Params.Length < 3 || !(_ide.Params[0] is GUIBase && (_ide.Params[1] is string || _ide.Params[1] is DocumentRef) && _ide.Params[2] is ResourceBase)) 
            {
                // The type checks above match the casts that follow, so those casts cannot throw.
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }
            Resource = (ResourceBase)_ide.Params[2];
            // A fourth parameter that is not a ResourceBase is ignored, leaving Subresource null.
            if (_ide.Params.Length > 3)
            {
                if (_ide.Params[3] is ResourceBase)
                {
                    Subresource = (ResourceBase)_ide.Params[3];
                }
            }

            // grab our document reference. Could be a filename from IDE or a DocumentRef from a drag-drop tab
            Document = _ide.Params[1] as DocumentRef;
            // A string parameter is a file name, so it is wrapped with DocumentRef.Create together
            // with the resource and subresource.
            if (Document == null) Document = DocumentRef.Create((string)_ide.Params[1], Resource, Subresource);
            Mode = GetDnDMode(Document);
            // Syntax checking is turned off for read-only documents.
            Document.AllowSyntaxCheck = !Document.IsReadOnly;

            // Must come after Resource, Document and Mode are set, because CreateEditor loads
            // Document and creates a toolbox for Mode.
            CreateEditor((GUIBase)_ide.Params[0]);
            
            // Registered last and kept in m_shortcuts so the workspace's OnDestroyed handler can
            // unregister them.
            m_shortcuts = AddShortcuts();
            
        }

        /// <summary>
        /// Every open editor receives this command. The reload goes ahead when either the resource
        /// or the subresource matches this editor's own, and is skipped only when both differ.
        /// </summary>
        [PluginFunction("update_dnd_document", "", "reload DnD Documents for specified resource", "command")]
        public void UpdateDnDDocument(ResourceBase _resource, ResourceBase _subresource)
        {
	        if (_resource != Resource && _subresource != Subresource) return;
            Workspace.ReloadDocument();
        }
        
        [PluginFunction("highlight_dnd_node", "", "Highlight the specified DnD node.", "command")]
        public void HighlightDnDNode(ResourceBase _resource, ResourceBase _subresource, string _dndHash)
        {
            if (_resource != Resource && _subresource != Subresource) return;
            // Looks nodes up by UniqueHash; an unknown hash returns before the selection is
            // touched.
            DnDNodeWindow nodew = Workspace.AllNodes.FirstOrDefault(_node => _node.Node.UniqueHash == _dndHash);
            if (nodew == null) return;
            // Clears the old selection first so that only the matched node ends up selected.
            Workspace.DeselectAllNodes();
            Workspace.PanToNode(nodew, false);
            nodew.IsSelected = true;
        }
        
        [PluginFunction("highlight_dnd_search_result", "", "Highlight the specified DnD node search result", "command")]
        public DocumentView HighlightDnDSearchResult(Result _result)
        {
            // Uses the same either-matches filter as the other commands. During loading the
            // highlight is queued on OnLoaded and null is returned at once; the later run stores
            // the view in _result.DocView, so callers must read it from there.
            if (_result.resource != Resource && _result.subresource != Subresource) return null;
            if (IsLoading)
            {
                OnLoaded.DoOnce(() => { HighlightSearchResult(_result); });
                return null;
            }

            return HighlightSearchResult(_result);
        }

        private DocumentView HighlightSearchResult(Result _result)
        {
            // Protects a highlight that was queued during loading and fires after the workspace
            // has already been destroyed.
            if (Workspace == null || Workspace.Destroyed) return null;
            DnDNodeWindow nodew = Workspace.AllNodes.FirstOrDefault(_node => _node.Node.UniqueHash == _result.DnDHash);
            if (nodew == null) return null;
            Workspace.DeselectAllNodes();
            Workspace.PanToNode(nodew, false);
            nodew.IsSelected = true;
            // The node window supplies the document view for the match, and that view is also
            // stored on the result.
            var doc = nodew.HighlightSearchResult(_result);
            _result.DocView = doc;
            return doc;
        }

        /// <summary>
        /// Builds a new list of the DnDNode behind each window in RootChain.
        /// </summary>
        public List<DnDNode> GetDndNodes()
        {
            return Workspace.RootChain.Nodes.Select(_nodeWin => _nodeWin.Node).ToList();
        }

        // load floating toolboxes
        private void LoadFloatingToolbox(XmlNode _xml)
        {
            // A null element logs a critical message, breaks into an attached debugger and creates
            // no window.
            if (_xml == null)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "DnD Module: load floating toolbox failed, XML is NULL");
                return;
            }

            // Builds a toolbox window with the toolbox as its child, restores position and size
            // from the Window child element, and adds the window to the window manager. Dock state
            // is restored after that, and the toolbox's own layout is loaded last.
            Window w = DnDWorkspaceGrid.GetNewToolboxWindow(Package);
            
            DnDToolbox toolbox = new DnDToolbox(Mode, this, null, false, true, w);
            
            w.AddChildGadget(toolbox, true);

            User.UserPrefs.WindowInfo info = new User.UserPrefs.WindowInfo("Window");
            info.LoadLayout(_xml.SelectSingleNode("Window"));
            w.Top = info.top;
            w.Bottom = info.bottom;
            w.Left = info.left;
            w.Right = info.right;
            w.Width = info.width;
            w.Height = info.height;
            // AddWindow comes before RestoreDockState, so the window is registered before its
            // docking is restored.
            Package.WindowManager.AddWindow(w, false, false);
            
            Package.RestoreDockState(w);
            
            toolbox.LoadLayout(_xml);
        }
        
        // Initial editor creation
        private void CreateEditor(GUIBase _guibase)
        {
	        // Only the first editor creates the shared ApplyToExplorer.
	        if (ApplyToExplorer == null) ApplyToExplorer = new ApplyToExplorer(this, Package.WindowManager);
            Package.WindowManager.SetOwner(_guibase);
            // The build steps run in a fixed order. The story, workspace and toolbox are added
            // before Workspace.InitDocumentReference is called. AddNewWorkspace receives this
            // module, and Workspace is used directly afterwards, so that call is where Workspace
            // must become set.
            WorkspaceArea = new DnDWorkspaceGrid(this);
            
            // Add new story to contain the chain
            WorkspaceArea.AddNewStory();
            
            // Create a workspace for the editor
            WorkspaceArea.AddNewWorkspace(this);
            
            // Initialise the Workspace
            WorkspaceArea.AddNewToolbox(Mode);
            
            // Create a workspace reference 
            Workspace.InitDocumentReference();
            
            // Recorded in the static list and with DnDManager before the grid is attached and the
            // document is loaded.
            Modules.Add(this);
            DnDManager.RegisterModule(this);
            
            // The grid is attached to the host before Load runs. Load's callback, LoadModuleData,
            // may then queue a live preview.
            _guibase.AddChildGadget(WorkspaceArea);
            
            // Load the Workspace
            WorkspaceArea.Load(Document, false, true, LoadModuleData);
            
            // BeginDestroyed performs the final save. Destroyed unregisters shortcuts and
            // deactivates the module, unless Dispose has already run.
            Workspace.OnBeginDestroyed.DoOnce(WorkspaceBeginDestroy);
            Workspace.OnDestroyed.DoOnce(delegate
            {
                if (m_disposed) return;
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            });

            // ProjectSaving and FocusChanged fire on every occurrence until Dispose removes them;
            // CloseDnDEditor also removes ProjectSaving.
            IDE.OnProjectSaving.DoEveryTime(ProjectSaving);
            // TabItem is set before the focus subscription below, because FocusChanged reads
            // TabItem.
            TabItem = _guibase;

            WindowManager.OnFocusChange.DoEveryTime(FocusChanged);
        }

        // IDE SAVE - called BEFORE project is saved
        private void ProjectSaving()
        {
            // Preferences and the toolbox cache are static, so every open editor runs this on each
            // project save, and the guards limit the work to when something changed.
            if (Preferences.ShouldSaveSettings)
            {
                Preferences.Save();
            }

            if (DnDToolbox.CacheInvalid)
            {
                DnDToolbox.SaveCache();
            }
        }

        // On close of the editor we correct resource files and save the editor state
        private void WorkspaceBeginDestroy(GUIBase _gadget)
        {
            // Releases the preview only if this editor owns it for its resource, so closing a
            // second editor on the same resource leaves the owner's preview in place.
            if (m_previewmodules.ContainsKey(Resource) && m_previewmodules[Resource] == this)
            {
                RemoveLivePreview();
            }
            if (DnDToolbox.CacheInvalid)
            {
                DnDToolbox.SaveCache();
            }
            IsClosing = true;
            // The layout save and chain update are skipped while the project is closing, for
            // read-only documents, and when the workspace already has an update pending.
            if (!IDE.ProjectClosing && !Document.IsReadOnly && !Workspace.HasPendingUpdate)
            {
                Workspace.DoSaveLayout(); // Save the current layout before closing
                // The update commits the chain first; only in its callback is the resource marked
                // dirty and the document broadcast.
                Workspace.ChainRef.Update(Workspace, () =>
                {
                    SetResourceDirty(); // replaces script in GML File and saves
                    Workspace.BroadcastDocument(false);
                });
            }
        }

        // Used to check whether the editor is focused or not
        private void FocusChanged(GUIBase _activegadget, GUIBase _activewindow)
        {
            // bAcquireFocus means focus has just arrived. bHasFocus starts as the old state and is
            // cleared whenever the active gadget lies outside this editor. For example, if the
            // editor is already focused and the user clicks inside it, the parent walk hits the
            // tab item: bAcquireFocus becomes false and bHasFocus true, so HasFocus stays true.
            // Clicking in another tab walks past the root without a match, and HasFocus is
            // cleared.
            bool bAcquireFocus = false, bHasFocus = HasFocus;

            // A null active gadget leaves both flags at their starting values, so HasFocus is
            // unchanged.
            if (_activegadget != null)
            {
                GUIBase curr_gadget = _activegadget.parent;
                GUIBase tabitem = TabItem;

                // The parent walk happens only when this tab item has focus; otherwise the editor
                // counts as unfocused.
                if (TabItem.HasFocus)
                {
                    // traverse parent tree of the gadget trying to find us
                    bHasFocus = false;
                    while (curr_gadget != null)
                    {
                        // The walk starts at the gadget's parent. Reaching the tab item, Workspace
                        // or WorkspaceArea counts as being inside this editor.
                        if (curr_gadget == tabitem || curr_gadget == Workspace || curr_gadget == WorkspaceArea)
                        {
                            bAcquireFocus = !HasFocus;
                            bHasFocus = !bAcquireFocus;
                            break;
                        }
                        curr_gadget = curr_gadget.parent;
                    }
                }
                else
                {
                    bHasFocus = false;
                }
            }

            // update focus
            if (bAcquireFocus)
            {
                // On gaining focus, if another editor owns the preview for the same resource, this
                // editor takes it over and pushes its own nodes.
                if (!HasFocus && m_previewmodules.ContainsKey(Resource) && m_previewmodules[Resource] != this)
                {
                    UpdateLivePreview();
                }
                HasFocus = true;
            }
            else if (!bHasFocus)
            {
                HasFocus = false;
            }

            // The undo context follows the focused editor, except when the active gadget is a
            // document viewer.
            if (HasFocus && !(_activegadget is IDocumentViewer))
            {
                UndoManager.SetContext(this);
            }
        }

        // Context helpers
        public static ContextMenu CreateContextMenu(DnDModule _module)
        {
            // CreateContextMenu builds the right-click menu from the module's current state.
            // Entries that edit the document are inactive for read-only documents, and
            // selection-based entries need a non-empty selection. Each hotkey's name appears
            // beside its entry, and a hotkey that cannot be found leaves that label null.
            KeyboardShortcuts.Hotkey GetHotkey(string name)
            {
                return KeyboardShortcutManager.GetHotkeyByName(name);
            }

            ContextMenu cm = new ContextMenu();
            MenuEntry cut = cm.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_Cut", null, GetHotkey("Cut")?.Name, null);
            cut.Active = !_module.Document.IsReadOnly;
            // Entries with ThrowCommandToOwner send their ClickCommand string to the owning
            // gadget. Later entries such as Toggle Breakpoint instead take a delegate that runs
            // directly.
            cut.ThrowCommandToOwner = true;
            cut.ClickCommand = CMD_CUT;

            MenuEntry copy = cm.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_Copy", null, GetHotkey("Copy")?.Name, null);
            copy.ThrowCommandToOwner = true;
            copy.ClickCommand = CMD_COPY;

            MenuEntry paste = cm.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_Paste", null, GetHotkey("Paste")?.Name, null);
            // Paste also needs something in the workspace's copy buffer.
            paste.Active = !_module.Document.IsReadOnly && _module.Workspace.HasCopyBuffer;
            paste.ThrowCommandToOwner = true;
            paste.ClickCommand = CMD_PASTE;

            cm.AddSeparator();

            MenuEntry comment = cm.AddLocalisedEntry("GMLVisualModule_AddComment", null, GetHotkey("Add Comment")?.Name, null);
            comment.ThrowCommandToOwner = true;
            comment.Active = !_module.Document.IsReadOnly && _module.Workspace.SelectedNodes.Count != 0;
            comment.ClickCommand = CMD_COMMENT;

            // Switches to the plural label key when more than one node is selected.
            MenuEntry removeComments = cm.AddLocalisedEntry(_module.Workspace.SelectedNodes.Count > 1 ? "GMLVisualModule_RemoveComments" : "GMLVisualModule_RemoveComment", null, GetHotkey("Remove Comment")?.Name, null);
            removeComments.ThrowCommandToOwner = true;
            removeComments.Active = !_module.Document.IsReadOnly && _module.Workspace.SelectedNodes.Count != 0;
            removeComments.ClickCommand = CMD_COMMENT_REMOVE;

            cm.AddSeparator();

            MenuEntry disableEntry = cm.AddLocalisedEntry("GMLVisualModule_DisableNode", null, GetHotkey("Disable Selected Nodes")?.Name, null);
            // Disable is offered only when some selected node still produces output, and Enable
            // only when some selected node is disabled, so a mixed selection activates both.
            disableEntry.Active = !_module.Document.IsReadOnly && _module.Workspace.SelectedNodes.Any(_n => !_n.Node.DisableOutput);
            disableEntry.ThrowCommandToOwner = true;
            disableEntry.ClickCommand = CMD_DISABLE;

            MenuEntry enableEntry = cm.AddLocalisedEntry("GMLVisualModule_EnableNode", null, GetHotkey("Enable Selected Nodes")?.Name, null);
            enableEntry.Active = !_module.Document.IsReadOnly && _module.Workspace.SelectedNodes.Any(_n => _n.Node.DisableOutput);
            enableEntry.ThrowCommandToOwner = true;
            enableEntry.ClickCommand = CMD_ENABLE;

            MenuEntry breakpoint = cm.AddLocalisedEntry("GMLVisualModule_ToggleBreakpoint", "", GetHotkey("Toggle Breakpoints")?.Name, _module.ToggleBreakpoints);
            MenuEntry removebreakpoints = cm.AddLocalisedEntry("GMLVisualModule_DeleteAllBreakpoints", "", null, _module.DeleteAllBreakpoints);
            // With nothing selected these entries are forced off, overriding what was set above.
            // The Enable entry is left alone because Any over an empty selection is already false.
            if (_module.Workspace.SelectedNodes.Any() == false)
            {
                cut.Active = false;
                copy.Active = false;
                breakpoint.Active = false;
                removebreakpoints.Active = false;
                disableEntry.Active = false;
            }

            cm.AddSeparator();

            cm.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_CollapseAll", _module.CollapseAll);
            cm.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_ExpandAll", _module.ExpandAll);

            cm.AddSeparator();
            // Delete needs a writable document and a non-empty selection, and the null test comes
            // before Any.
            cm.AddLocalisedEntry("GMLVisualModule_DeleteNode", null, GetHotkey("Delete")?.Name, _module.RemoveSelected).Active = !_module.Document.IsReadOnly && _module.Workspace.SelectedNodes != null && _module.Workspace.SelectedNodes.Any();

            cm.AddSeparator();
            cm.AddLocalisedEntry("GMLVisualModule_ResetLayout", () => ResetLayout(_module)).Active = !_module.Document.IsReadOnly;

            cm.AddSeparator();

            cm.AddLocalisedEntry("GMLVisualEditor_CMenu_Preview", _module.LivePreview);

            cm.AddLocalisedEntry("GMLVisualModule_ConvertToScript", () => ConvertDnDToScript(_module)).Active = !_module.Document.IsReadOnly;

            // Only a DocumentTabItem host gets the window submenu, which it fills with its own
            // menu and context options.
            DocumentTabItem docTabItem = _module.TabItem as DocumentTabItem;
            if (docTabItem != null)
            {
                cm.AddSeparator();
                var window = cm.AddLocalisedSubMenu("GMLVisualModule_Window");
                docTabItem.AddMenuOptions(window);
                docTabItem.AddContextMenuOptions(window);
            }

            // This entry appears only for users flagged as internal developers.
            if (IDE.CurrentUser.InternalDeveloper)
            {
                cm.AddSeparator();
                cm.AddEntry("Get Manual Images (Internal Dev)", _module.GetManualImages).Active = !_module.Document.IsReadOnly;
            }
            
            return cm;
        }

        /// <summary>
        /// Renders every action of every library section for the current mode as a node window on
        /// the root chain. It then writes each window's texture as a PNG named after the
        /// lower-cased qualified name and removes the node again.
        /// </summary>
        private void GetManualImages()
        {
            IList<DnDNodeWindow> windows = new List<DnDNodeWindow>();
            ISaveFileDialog sf = FileSystem.SaveFileDialog();
            sf.Filters = new List<Tuple<string, string>>(1);
            sf.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Directory"), "*.temp"));
            sf.ShowDialog((_result, _userData) =>
            {
                string path = (string) _result;
                path = RalvoVel.Combine(RalvoVel.GetDirectoryName(path), RalvoVel.GetFileNameWithoutExtension(path));
                // The output folder comes from the chosen path through the RalvoVel calls, and it
                // is created unless DirectoryExists reports OK.
                if (FileSystem.DirectoryExists(path).wait() != FileError.OK) FileSystem.CreateDirectory(path).wait();
                foreach (DnDLibrary library in DnDManager.GetLibraries(Mode))
                {
                    foreach (DnDSection section in library.Sections)
                    {
                        foreach (DnDAction action in section.Actions)
                        {
                            DnDNode node;
                            // An action whose node cannot be created is logged and skipped, so it
                            // gets no image.
                            if (!DnDNode.CreateNew(action.QualifiedName, null, out node))
                            {
                                Log.WriteLine(eLog.Developer, "Failed to get manual image for node " + action.QualifiedName);
                                continue;
                            }

                            DnDNodeWindow window = new DnDNodeWindow(node, this);
                            // Each window re-renders through its own post-render handler on every
                            // pass.
                            window.OnPostClientRender.DoEveryTime(window.Window_OnPostRender);
                            Workspace.RootChain.AddNode(window, -1, false);
                            windows.Add(window);
                        }
                    }
                }

                // The outer DoOnce registers the inner one, so the textures are read on the second
                // post-render after the nodes are added rather than the first.
                WindowManager.OnPostRender.DoOnce((a, b) => WindowManager.OnPostRender.DoOnce((c, d) =>
                {
                    foreach (DnDNodeWindow window in windows)
                    {
                        TextureRef tr = window.GetTexture();
                        // The texture's pixels are copied into a TelvoTia image of the same width
                        // and height, whose binary form is written to the file.
                        TelvoTia img = new TelvoTia(tr.width, tr.height, tr.GetActualTexture().GetPixelsToArray());
                        FileSystem.WriteBinary(RalvoVel.Combine(path, window.Node.QualifiedName.ToLower() + ".png"), img.GetBinaryFile()).wait();
                        // Each texture reference is disposed and its node removed, so the chain
                        // returns to the nodes it had before.
                        tr.Dispose();
                        Workspace.RootChain.RemoveNode(window);
                    }
                    // The caption is set only when a dialog object comes back.
                    MessageDialog md = MessageDialog.ShowSuccess("Dialog_Success", "", null, true);
                    if (md != null)
                    {
                        md.MessageLabel.Caption = "In the beginning the Universe was created. This has made a lot of people very angry and been widely regarded as a bad move.";
                    }
                }));
            });
        }

        // Expanda and collapse all helpers
        private void CollapseAll()
        {
            // Acts only on RootChain windows; expanding works the same way.
            foreach (DnDNodeWindow window in Workspace.RootChain.Nodes)
            {
                window.TitleBar.SetCollapsed(true);
            }
        }

        private void ExpandAll()
        {
            foreach (DnDNodeWindow window in Workspace.RootChain.Nodes)
            {
                window.TitleBar.SetCollapsed(false);
            }
        }

        // reset layout helper
        public static void ResetLayout(DnDModule _module)
        {
            // Captures the selected nodes' hashes before reloading, so the selection can be
            // restored by hash in Load's callback.
            var hashes = _module.Workspace.SelectedNodes?.Select(_n => _n.Node.UniqueHash).ToArray();
            
            _module.SetResourceDirty();
            DnDManager.UpdateDocumentLayout(_module.Document, null);

            _module.WorkspaceArea.Load(_module.Document, true, false, () =>
            {
                // With a saved selection the first selected node is centred, otherwise the first
                // node in AllNodes; an empty workspace is not panned.
                if (hashes != null && hashes.Any())
                {
                    _module.Workspace.SelectNodes(hashes);
                    _module.Workspace.PanToNode(_module.Workspace.SelectedNodes[0], false);
                }
                else if (_module.Workspace.AllNodes.Any())
                {
                    _module.Workspace.PanToNode(_module.Workspace.AllNodes[0], false);
                }
            });
        }
        
        // convert DnD to GML script
        private static void ConvertDnDToScript(DnDModule _module)
        {
            // check with user that they want to convert
            ConfirmDialog.ShowDialog("OKCancelDialog", _result =>
            {
                // Runs only on OK. The dialog takes the ConfirmConvertDnD key, so the stored
                // choice for that preference decides whether the user is asked.
                if (_result == ConfirmDialog.eResult.OK)
                {
	                // A preview owned by this editor is closed first.
	                if (m_previewmodules.ContainsKey(_module.Resource) && m_previewmodules[_module.Resource] == _module)
	                {
                        Command.execute("close_dnd_preview", _module.Resource);
	                }
                    // commit any pending updates, then convert
                    _module.Workspace.ChainRef.Update(_module.Workspace, () =>
                    {
                        // Stop the source watcher from reloading this document during the script conversion
                        GMProject project = _module.Resource.project;
                        // The watcher ignores this resource from before the conversion until after
                        // the tabs are reopened, and it is restored inside the conversion
                        // callback.
                        project.Watcher.IgnoreResource(_module.Resource);

                        // Conversion starts only inside the chain update's callback, so pending
                        // edits are included in the converted document.
                        DnDManager.ConvertDocument(_module.Document.DocumentFile, eDnDConversionFlags.ToCleanScript, (_converted) =>
                        {
                            ResourcesHelper.SetDnD(_module.Resource, _module.Subresource, false); // replaces script in GML File

                            // locate the relevant document window
                            string doc = _module.Document.DocumentFile;

                            // Closes every tab for the document, then reopens the resource in the
                            // editor's former window, or in a window found or created in the
                            // current workspace.
                            DocumentTabItem.CloseTabs(doc, _any =>
                            {
                                DocumentWindow documentWindow = null;
                                if (_module.TabItem != null && _module.TabItem is GUIBase) documentWindow = _module.TabItem.GetParentWindow() as DocumentWindow;
                                if (documentWindow == null) documentWindow = DocumentWindow.FindOrCreateEditorWindow(out var alreadyexisted, _module.Package.WindowManager.CurrentWorkspace);
                                if (documentWindow != null)
                                {
                                    documentWindow.OpenDocumentTab(_module.Resource, _module.Subresource, _module.Document.DocumentFile);
                                }
                            });

                            // Restore the source watcher to monitor resource files once more
                            project.Watcher.UnignoreResource(_module.Resource);
                            // A project save is requested once the watcher is restored.
                            Resources.FileIO.RequestProjectSave(null);

                        }, true, false, false);
                    });
                }
            }, "GMLVisualConvert_Warning", "GMLVisualConvert_WarningTitle", DnDPreferences.ConfirmConvertDnD);
        }
        
        // used to make a determination on wether we're editing a GML or an HLSL file
        private static eDnDMode GetDnDMode(DocumentRef _document)
        {
            // shader documents for reference
            const string FSH = ".fsh";
            // The == comparison is ordinal and case-sensitive, so only an extension exactly equal
            // to one of these two selects Shading; anything else gets Default.
            const string VSH = ".vsh";

            // return mode, default to GML for any other file
            string extension = RalvoVel.GetExtension(_document.DocumentFile);
            if ((extension == FSH) || (extension == VSH)) return eDnDMode.Shading;
            else return eDnDMode.Default;
        }

        // Set the resource as dirty when we've edited it
        public void SetResourceDirty()
        {
            // don't fire if the editor is closing
            if (IsClosing || IsLoading) return;

            // The change is thrown on the subresource when there is one, so an edit marks that
            // sub-item rather than its parent. Nothing is reported while loading or closing.
            if (Subresource == null)
            {
                Resource.Throw_Change("dnd", null, true);
            }
            else
            {
                Subresource.Throw_Change("dnd", null, true);
            }
        }
        
        /// <summary>
        /// Claims the preview for this resource, replacing any other owner. It sends the root
        /// chain's nodes and the host's parent window, then persists the new owners.
        /// </summary>
        private void LivePreview()
        {
            m_previewmodules[Resource] = this;
            Command.execute("open_dnd_preview", new object[] { Resource, Document, Workspace.RootChain.Nodes.Select(_n => _n.Node).ToList(), TabItem.GetParentWindow() });
            SaveModuleData();
        }

        [PluginFunction("dnd_preview_closed", "", "Live D&D preview closed", "command")]
        public void LivePreviewClosed(ResourceBase _resource)
        {
            // Ignores closure notices for other resources, and those for this resource when
            // another editor owns the preview.
            if (Resource != _resource) return;
            if (!m_previewmodules.ContainsKey(Resource) || m_previewmodules[Resource] != this) return;
            RemoveLivePreview();
        }

        private void RemoveLivePreview()
        {
            // Removing the entry before saving means the persisted data no longer lists this
            // document.
            m_previewmodules.Remove(Resource);
            SaveModuleData();
        }
        
        public void UpdateLivePreview()
        {
            // Acts only when some editor already owns a preview for this resource. It then takes
            // ownership and pushes its current nodes, without the parent window that opening a
            // preview needs.
            if (!m_previewmodules.ContainsKey(Resource)) return;
            m_previewmodules[Resource] = this;
            Command.execute("update_dnd_preview", new object[] { Resource, Document, Workspace.RootChain.Nodes.Select(_n => _n.Node).ToList() });
        }
        
        private static void SaveModuleData()
        {
            // Returns early after CloseDnDEditor, so editors torn down during project close cannot
            // rewrite the data without their entries through RemoveLivePreview. Otherwise it
            // writes a LivePreviews element with one Preview child per owner, holding its document
            // file.
            if (m_isProjectClosing) return;
            var xml = new XmlDocument();
            var element = xml.CreateElement("LivePreviews");
            xml.AppendChild(element);
            foreach (KeyValuePair<ResourceBase, DnDModule> kvp in m_previewmodules)
            {
                XmlElement item = xml.CreateElement("Preview");
                item.SetAttribute("Document", kvp.Value.Document.DocumentFile);
                element.AppendChild(item);
            }
            User.UserPrefs.ProjectLayout.RegisterModuleData(typeof(DnDModule), xml);
        }

        /// <summary>
        /// Runs as the Load callback. If any saved Preview names this document, the preview is
        /// reopened, and the search stops at the first match. Children are cast to XmlElement,
        /// which is what SaveModuleData writes.
        /// </summary>
        private void LoadModuleData()
        {
            var element = User.UserPrefs.ProjectLayout.RetrieveModuleData(typeof(DnDModule));
            if (element != null)
            {
                foreach (object item in element.ChildNodes)
                {
                    var doc = ((XmlElement) item).Attributes["Document"];
                    if (doc != null)
                    {
                        string docFile = doc.Value;
                        if (Document.DocumentFile == docFile)
                        {
                            // Deferred until after the next layout, because LivePreview reads the
                            // host's parent window.
                            WindowManager.OnPostLayout.DoOnce(LivePreview);
                            return;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Snapshots the preview owners before the project layout closes, while the static closing
        /// flag is still false.
        /// </summary>
        [PluginFunction("before_close_dnd_editor", "before_close_project_layout", "Save DnD live preview state", "function")]
        public void RequestCloseLayout()
        {
            SaveModuleData();
        }

        /// <summary>
        /// Saves the toolbox cache, detaches this editor from project saving and sets the static
        /// flag that turns SaveModuleData into a no-op until the next Initialise.
        /// </summary>
        [PluginFunction("close_dnd_editor", "close_project_layout", "Close DnD editor", "function")]
        public void CloseDnDEditor()
        {
	        if (DnDToolbox.CacheInvalid)
	        {
		        DnDToolbox.SaveCache();
	        }
	        IDE.OnProjectSaving.Remove(ProjectSaving);
            m_isProjectClosing = true;
        }

// command handlers ==================================================================================
        private Shortcut[] AddShortcuts()
        {
            // Looks up each hotkey by name and pairs it with its handler. RegisterShortcut returns
            // null for a missing hotkey, and those nulls are stripped so the array holds only
            // registered shortcuts.
            List<Shortcut> shortcuts = new List<Shortcut>();
            // All user shortcuts
            // Add Comment
            KeyboardShortcuts.Hotkey hotkey1 = KeyboardShortcutManager.GetHotkeyByName("Add Comment");
            shortcuts.Add(RegisterShortcut(hotkey1, AddNewComment, "Add Comment"));
            // Remove Comment
            KeyboardShortcuts.Hotkey hotkey2 = KeyboardShortcutManager.GetHotkeyByName("Remove Comment");
            shortcuts.Add(RegisterShortcut(hotkey2, RemoveComment, "Remove Comment"));
            // Disable Selected Nodes
            KeyboardShortcuts.Hotkey hotkey3 = KeyboardShortcutManager.GetHotkeyByName("Disable Selected Nodes");
            shortcuts.Add(RegisterShortcut(hotkey3, DisableSelectedNodes, "Disable Selected Nodes"));
            // Enable Selected Nodes
            KeyboardShortcuts.Hotkey hotkey4 = KeyboardShortcutManager.GetHotkeyByName("Enable Selected Nodes");
            shortcuts.Add(RegisterShortcut(hotkey4, EnableSelectedNodes, "Enable Selected Nodes"));
            // Toggle breakpoints
            KeyboardShortcuts.Hotkey hotkey5 = KeyboardShortcutManager.GetHotkeyByName("Toggle Breakpoints");
            shortcuts.Add(RegisterShortcut(hotkey5, ToggleBreakpoints, "Toggle Breakpoints"));
            // Cancel action
            KeyboardShortcuts.Hotkey hotkey6 = KeyboardShortcutManager.GetHotkeyByName("Cancel");
            shortcuts.Add(RegisterShortcut(hotkey6, CancelCurrentAction, "Cancel"));
            // Remove selected nodes
            KeyboardShortcuts.Hotkey hotkey7 = KeyboardShortcutManager.GetHotkeyByName("Delete");
            shortcuts.Add(RegisterShortcut(hotkey7, RemoveSelected, "Delete"));
            // Remove selected nodes with backspace key
            KeyboardShortcuts.Hotkey hotkey8 = KeyboardShortcutManager.GetHotkeyByName("Backspace");
            shortcuts.Add(RegisterShortcut(hotkey8, RemoveSelected2, "Backspace"));
            // Select all nodes
            KeyboardShortcuts.Hotkey hotkey9 = KeyboardShortcutManager.GetHotkeyByName("Select All");
            shortcuts.Add(RegisterShortcut(hotkey9, SelectAll, "Select All"));
            // Copy nodes
            KeyboardShortcuts.Hotkey hotkey10 = KeyboardShortcutManager.GetHotkeyByName("Copy");
            shortcuts.Add(RegisterShortcut(hotkey10, CopySelectedNodes, "Copy"));
            KeyboardShortcuts.Hotkey hotkey11 = KeyboardShortcutManager.GetHotkeyByName("Paste");
            shortcuts.Add(RegisterShortcut(hotkey11, PasteNodes, "Paste"));
            KeyboardShortcuts.Hotkey hotkey12 = KeyboardShortcutManager.GetHotkeyByName("Cut");
            shortcuts.Add(RegisterShortcut(hotkey12, CutSelected, "Cut"));
            KeyboardShortcuts.Hotkey hotkey13 = KeyboardShortcutManager.GetHotkeyByName("Pan To");
            shortcuts.Add(RegisterShortcut(hotkey13, PanToNode, "Pan To"));
            KeyboardShortcuts.Hotkey hotkey14 = KeyboardShortcutManager.GetHotkeyByName("Open Manual");
            // OpenManualForSelectedNodes returns bool, so it is wrapped in a lambda to fit the
            // Action parameter.
            shortcuts.Add(RegisterShortcut(hotkey14, () => OpenManualForSelectedNodes(), "Open Manual"));
            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts.ToArray();
        }

        private Shortcut[] m_shortcuts;
        /// <summary>
        /// A null array is allowed. A failed unregister is logged, and the loop carries on with the
        /// rest.
        /// </summary>
        private void RemoveShortcuts(Shortcut[] _shortcuts)
        {
            if (_shortcuts == null) return;
            foreach (Shortcut shortcut in _shortcuts)
            {
                if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                {
                    Log.WriteLine(eLog.Developer, "Error removing shortcut from DnDModule");
                }
            }
        }

        internal static Hotkey FindHotkey(string name)
        {
            return KeyboardShortcutManager.GetHotkeyByName(name);
        }

        /// <summary>
        /// A missing hotkey or action is logged and produces null instead of a registration. Each
        /// shortcut is bound to this module as its context.
        /// </summary>
        Shortcut RegisterShortcut(Hotkey hotkey, Action action, String hotkeyName)
        {
            const string DND_MODULE_NAME = "DnDModule";

            if (hotkey == null)
            {
                Log.WriteLine(eLog.Developer, $"Error registering shortcut '{hotkeyName}' in {DND_MODULE_NAME} - Hotkey not found");
                return null;
            }

            if (action == null)
            {
                Log.WriteLine(eLog.Developer, $"Error registering shortcut '{hotkeyName}' in {DND_MODULE_NAME} - Action is required");
                return null;
            }

            ModuleShortcut shortcut = new ModuleShortcut(hotkey, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }

        [PluginFunction("dnd_editor_comment", "", "add a new comment", "command")]
        public void AddNewComment()
        {
            if (IsLoading) return;
            // AddComment can return null, in which case editing is skipped.
            Workspace.AddComment(null)?.EditComment();
        }

        [PluginFunction("dnd_editor_comment_remove", "", "remove a new comment", "command")]
        public void RemoveComment()
        {
            if (IsLoading) return;
            Workspace.RemoveSelectedComments();
        }

        [PluginFunction("pan_area_zoomin", "", "zoom in pan area", "command")]
        public void PanAreaZoomIn()
        {
            if (IsLoading) return;
            // The zoom commands also allow a null Workspace, which most other handlers do not
            // check.
            Workspace?.ZoomIn();
        }

        [PluginFunction("pan_area_zoomout", "", "zoom out pan area", "command")]
        public void PanAreaZoomOut()
        {
            if (IsLoading) return;
            Workspace?.ZoomOut();
        }

        [PluginFunction("pan_area_reset", "", "zoom reset pan area", "command")]
        public void PanAreaZoomReset()
        {
            if (IsLoading) return;
            Workspace?.ZoomReset();
        }

        /// <summary>
        /// With no node selected, the general help opens instead; otherwise each selected node
        /// opens its own manual page. Returns false only while loading.
        /// </summary>
        private bool OpenManualForSelectedNodes()
        {
            if (IsLoading) return false;
            List<DnDNodeWindow> selectedNodes = Workspace.AllNodes.Where(node => node.IsSelected).ToList();
            if (!selectedNodes.Any())
            {
                Command.execute("show_ide_help", string.Empty);
            }
            else
            {
                selectedNodes.ForEach(node => node.OpenManualPage());
            }
            return true;
        }

        [PluginFunction("dnd_editor_disable", "", "Set disabled state on selected nodes", "command")]
        public void DisableSelectedNodes()
        {
            if (IsLoading) return;
            // Applies to every selected node in AllNodes and skips those already disabled.
            foreach (DnDNodeWindow nodew in Workspace.AllNodes) {
                if (nodew.IsSelected && !nodew.Node.DisableOutput)
                {
                    nodew.Node.DisableOutput = true;
                }
            }
        }

        [PluginFunction("dnd_editor_enable", "", "Clear disabled state on selected nodes", "command")]
        public void EnableSelectedNodes()
        {
            if (IsLoading) return;
            foreach (DnDNodeWindow nodew in Workspace.AllNodes)
            {
                if (nodew.IsSelected && nodew.Node.DisableOutput)
                {
                    nodew.Node.DisableOutput = false;
                }
            }
        }

        [PluginFunction("dnd_editor_toggle_breakpoints", "", "Toggle breakpoints on last selected node", "command")]
        public void ToggleBreakpoints()
        {
            if (IsLoading) return;
            // Each selected node flips independently, so a mixed selection swaps its states rather
            // than making them match. For example, of two selected nodes where only one has a
            // breakpoint, afterwards only the other one has it.
            foreach (DnDNodeWindow nodew in Workspace.AllNodes)
            {
                if (nodew.IsSelected)
                {
                    nodew.Node.HasBreakpoint = !nodew.Node.HasBreakpoint;
                }
            }
        }

        public void DeleteAllBreakpoints()
        {
            // Clears every node regardless of selection, and does not check IsLoading.
            foreach (DnDNodeWindow nodew in Workspace.AllNodes)
            {
                nodew.Node.HasBreakpoint = false;
            }
        }
        
        [PluginFunction("cancel_node_action", "", "Cancel the current action", "command")]
        public void CancelCurrentAction()
        {
            // Onel search bar captures the escape
            if (WorkspaceArea.m_toolbox.SearchBar.HasFocus)
            {
                // While the toolbox search bar has focus, this clears the search text instead of
                // cancelling a node reorder.
                WorkspaceArea.m_toolbox.Search("");
            }
            else
            {
                Workspace.CancelNodeReorder();
            }
        }

        [PluginFunction("dnd_editor_remove_selected", "", "Remove all selected nodes", "command")]
        public void RemoveSelected()
        {
            // Requires a finished load, a writable document and a non-empty selection.
            if (IsLoading || Document.IsReadOnly || Workspace.SelectedNodes == null || !Workspace.SelectedNodes.Any()) return;
            Workspace.RemoveSelected();
        }

        [PluginFunction("dnd_editor_remove_selected_backspace", "", "Remove all selected nodes", "command")]
        public void RemoveSelected2()
        {
            // The backspace hotkey goes through the same checks as Delete.
            RemoveSelected();
        }
        
        [PluginFunction("dnd_editor_select_all", "", "Select all nodes", "command")]
        public void SelectAll()
        {
            if (IsLoading) return;
            Workspace.SelectAllNodes();
        }

        [PluginFunction("dnd_editor_cut", "", "Cut all selected nodes", "command")]
        public void CutSelected()
        {
            if (IsLoading || Document.IsReadOnly) return;
            Workspace.CutSelectedNodes();
        }

        [PluginFunction("dnd_editor_copy", "", "Copy all selected nodes", "command")]
        public void CopySelectedNodes()
        {
            if (IsLoading) return;
            Workspace.CopySelectedNodes();
        }
        
        [PluginFunction("dnd_editor_paste", "", "Paste all nodes", "command")]
        public void PasteNodes()
        {
            if (IsLoading || Document.IsReadOnly) return;
            Workspace.PasteNodes(this);
        }

        [PluginFunction("dnd_editor_panto", "", "Pan to the specified node", "command")]
        public void PanToNode()
        {
            if (IsLoading) return;
            // Pans to the first selected node, and does nothing when there is no selection.
            if (Workspace.SelectedNodes == null || Workspace.SelectedNodes.Count == 0) return;
            Workspace.PanToNode(Workspace.SelectedNodes[0], false);
        }

        // clean up our pointers to the IDE and the GM project
        private bool m_disposed;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool _alsoManaged)
        {
            // A second call returns at once.
            if (m_disposed) return;
            // Set before WorkspaceArea is destroyed, so the workspace's Destroyed handler sees it
            // and skips shortcut removal and deactivation.
            m_disposed = true;
            if (_alsoManaged)
            {
                IDE.OnProjectSaving.Remove(ProjectSaving);
                WindowManager.OnFocusChange.Remove(FocusChanged);
                if (WorkspaceArea != null && (WorkspaceArea.Destroyed == false)) WorkspaceArea.Destroy();
                OnLoaded.ClearListeners();
            }
        }

        // Called when the editor is first started
        public static void PluginInitialised()
        {
            // Registers the preferences type, loads the shared instance and converts the three
            // sizes from DPI to screen pixels. For example, at a conversion of 2 the defaults 64,
            // 16 and 32 become 128, 32 and 64, and ActualActionSize starts at 64.
            PreferencesManager.Register(typeof (DnDPreferences));
            Preferences = PreferencesManager.Get<DnDPreferences>();
            Preferences.MaxActionSize = (int) (Preferences.MaxActionSize * GUILayout.DPIPixelToScreenConversion);
            Preferences.MinActionSize = (int) (Preferences.MinActionSize * GUILayout.DPIPixelToScreenConversion);
            Preferences.ActionSize = (int) (Preferences.ActionSize * GUILayout.DPIPixelToScreenConversion);
            DnDPreferences.ActualActionSize = Preferences.ActionSize;

            // Listen for preference changes
            PreferencesManager.OnChange.DoEveryTime(delegate (List<string> _settings)
            {
                    // Changes outside the GMLVisual and comment-style keys do not reload the
                    // preferences. For the softness key, only the value on the current instance is
                    // updated, and OnPreferencesChanged is not raised.
                    if (!_settings.Any(_s => _s.StartsWith("cloud.Languages.GMLVisual") || _s.StartsWith("cloud.Text Editors.Visual Editor.Comments")))
                    {
                        if (_settings.Any(_s => _s == "cloud.General Settings.Workspace.Chain Rendering Softness"))
                        {
                            Preferences.ChainSoftness = PreferencesManager.Get<int>("cloud.General Settings.Workspace.Chain Rendering Softness", false);
                        }
                        return;
                    }
                    // A relevant change fetches a fresh instance, replacing the static reference,
                    // and repeats the DPI-to-screen scaling before notifying listeners.
                    Preferences = PreferencesManager.Get<DnDPreferences>();
                    Preferences.MaxActionSize = (int) (Preferences.MaxActionSize * GUILayout.DPIPixelToScreenConversion);
                    Preferences.MinActionSize = (int) (Preferences.MinActionSize * GUILayout.DPIPixelToScreenConversion);
                    Preferences.ActionSize = (int) Math.Ceiling(Preferences.ActionSize * GUILayout.DPIPixelToScreenConversion);
                    DnDPreferences.ActualActionSize = Preferences.ActionSize;
                    if (OnPreferencesChanged.HasListeners) OnPreferencesChanged.Throw(Preferences);
            });
        }
    }
}
