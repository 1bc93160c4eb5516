/*
 * Runs one editor tab for a bitmap sprite. InitImageEditor binds a GMSprite, builds the window
 * from the ImageEditorWindow layout and wires up the gallery, toolbox, viewport, layers panel,
 * selection, status bar, effect manager and importer, which reach each other through this class's
 * public fields. A static dictionary maps each open sprite id to its editor, so a second open
 * request focuses the existing tab. Frame work runs from WindowManager.OnProcess, and command
 * methods route shortcuts by the tracked focus region. Bitmap edits are snapshotted, committed as
 * undo operations on local stacks and mirrored into the global UndoManager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.ImageEditor;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Tools;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Utilities;
using SolbeTec.Plugins.CorePlugins.SpriteEditor.Resize;
using SolbeTec.Plugins.CorePlugins.SpriteUtils;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.Utils;
using FileSystem = SolbeTec.FileAPI.FileSystem;
using ImageRef = SolbeTec.Core.Utils.ImageRef;

using SolbeTec.Plugins;


using Core.CoreOS.System;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets;

namespace SolbeTec.Plugins.CorePlugins
{
    /// <summary>
    /// Plugin module behind the open_image_editor command. One instance exists per open sprite tab,
    /// and instances that find nothing to open deactivate themselves through PluginManager.
    /// </summary>
    [ModuleName("Image Editor", "Allows you to edit a sprite")]
    internal class ImageEditorModule : IModule, IDisposable, ImageEditor.IImageEditor, IResourceEditor
    {
        /// <summary>
        /// Bookmark payload that records which sprite was bookmarked and which frame was selected.
        /// Initialise receives it back through the module parameters, and GetBookmark reopens or
        /// refocuses the matching editor from it.
        /// </summary>
        public class ImageEditorBookmark : Bookmark, IEquatable<ImageEditorBookmark>
        {
            public IdReference _resId;
            public int _frameId;

            /// <summary>
            /// Anything that is not an ImageEditorBookmark, including null, compares unequal;
            /// otherwise the typed Equals below decides.
            /// </summary>
            public override bool Equals(object obj) { ImageEditorBookmark other = obj as ImageEditorBookmark; return (other != null) ? Equals(other) : false; }
            /// <summary>
            /// Combines the resource id hash and the frame index hash with XOR.
            /// </summary>
            public override int GetHashCode() { return _resId.GetHashCode() ^ _frameId.GetHashCode(); }
            /// <summary>
            /// Two bookmarks are equal when they are the same object or their resource ids compare
            /// equal with ==; the frame index takes no part in this comparison.
            /// </summary>
            public bool Equals(ImageEditorBookmark _rhs)
            {
                if (_rhs == null) return false;
                if (ReferenceEquals(this, _rhs)) return true;
                if (_resId == _rhs._resId) return true;
                return false;
            }
        }

        /// <summary>
        /// Process-wide settings snapshot. PluginInitialised loads it, and it is reloaded whenever
        /// a changed preference name contains "Image Editor", so instances read it instead of
        /// keeping their own copies.
        /// </summary>
        public static ImageEditorSettings PrefSettings { get; private set; }

        #region Private static data
        /// <summary>
        /// Registry of live editors keyed by sprite id. InitImageEditor adds to it,
        /// ClearResourceCallbacks removes from it, and Initialise and GetBookmark look here first
        /// so a sprite never gets a second tab. Dictionary.Add throws on a duplicate key, so
        /// callers check with TryGetValue before opening a new editor.
        /// </summary>
        private static Dictionary<IdReference, ImageEditorModule> OpenImageEditors = new Dictionary<IdReference, ImageEditorModule>();
        #endregion

        //toolbox can control this member to suggest switching to the paintbrush tool when a brush is selected
        //(seems backwards but makes more sense that way)
        public bool SwitchToPaintbrushOnBrushSelect = true;

        #region Instance data
        private ModulePackage m_ide;
        private TabItem m_editorTab;
        private GUIBase m_editorWindow;
        /// <summary>
        /// Shared counter; each Initialise call takes the current value as m_instanceId and then
        /// increments it, so instances get 0, 1, 2, ... in creation order.
        /// </summary>
        private static int ms_nextId = 0;
        private int m_instanceId;

        private MenuBar m_menuBar;

        private SpriteResizeDialog m_spriteResizeDialog;

        /// <summary>
        /// Set only at the end of InitImageEditor; Tick returns early until it is true, because the
        /// gallery, viewport and effect manager do not exist before that point.
        /// </summary>
        private bool m_bInitialised = false;
        private bool m_bDestroyed = false;
        /// <summary>
        /// Set at the start of EditorTabCloseCallback so DoCommitBitmapEdit ignores commits raised
        /// while the tab is being torn down.
        /// </summary>
        private bool m_bClosing = false;

        /// <summary>
        /// Last active gadget seen by UpdateFocusGadget; the parent walk only runs when the window
        /// manager reports a different gadget.
        /// </summary>
        private GUIBase m_activeGadget = null;

        /// <summary>
        /// Enabled state of the tab panel on the previous process tick, used to detect the frames
        /// where the tab becomes enabled or disabled.
        /// </summary>
        private bool m_bTabEnabled = true;

        public ModulePackage Package => m_ide;

        //Gadget Footprint
        private const string kTimelineGadgetName = "timeline_cell";
        /// <summary>
        /// Layout names of grid cells. UpdateFocusGadget matches them to decide the focus region,
        /// and InitImageEditor uses them to find the drop targets for OS drag-and-drop.
        /// </summary>
        private const string kImageAreaGadgetName = "image_cell";
        private const string kLayersPanelGadgetName = "layers_panel";

        #endregion

        #region Shared Gadgets

        /// <summary>
        /// Helper objects created in InitImageEditor and set to null in EditorTabCloseCallback. Any
        /// access between those two points is only valid while the tab is open.
        /// </summary>
        public ImageEditorImageGallery Gallery;
        public ImageDataManager ImageManager;
        public ImageView ImageViewport;
        public ImageSelection Selection;
        public Toolbox ToolBox;
        public InfoBar StatusBar;
        public LayersPanel LayerView;
        public EffectManager EffectMan;

        public ImageFileImport ImageImporter;
        #endregion

        #region Public Event Delegates
        /// <summary>
        /// Raised with the new colour, the colour slot index (0 or 1) and whether the change should
        /// enter history; SetDrawColour throws it in that argument order.
        /// </summary>
        public delegate void ToolColourChange(Colour _colour, int _buttons, bool _bRecordHistory);
        public delegate void BrushChangedEvent(BitmapBrush _bitmap, ImageRef _brushImg);
        public delegate void UndoRedoEvent(bool _Undo);
        public delegate void SettingsChanged();
        public delegate void GridDisplayPrefChanged(bool _bDisplayGrid);

        /// <summary>
        /// Per-instance events. EditorTabCloseCallback sets them to null, which is why every throw
        /// site checks for null first.
        /// </summary>
        public WeakEvent<ToolColourChange> OnToolColourChange = new WeakEvent<ToolColourChange>();
        public WeakEvent<BrushChangedEvent> OnBrushChanged = new WeakEvent<BrushChangedEvent>();
        public WeakEvent<UndoRedoEvent> OnUndoRedoEvent = new WeakEvent<UndoRedoEvent>();
        /// <summary>
        /// Static event with no initial value in this class, so the preference handler checks it
        /// for null before throwing.
        /// </summary>
        public static WeakEvent<SettingsChanged> OnSettingsChanged { get; set; }

        #endregion

        #region Resource Saving Notify
        /// <summary>
        /// Ids of resources whose save is in progress. When InitImageEditor finds the sprite in
        /// this list, it defers loading image data until OnResourceSaveComplete fires for that id.
        /// </summary>
        private static List<IdReference> m_savingResources = new List<IdReference>();
        internal delegate void ResourceSaveComplete(IdReference _resId);
        internal static WeakEvent<ResourceSaveComplete> OnResourceSaveComplete = new WeakEvent<ResourceSaveComplete>();
        private bool m_bDeferredImageLoad = false; // is image load pending on save completion of managed resource

        /// <summary>
        /// Reports whether the resource's id is in the in-progress save list; it reads _res.id
        /// directly.
        /// </summary>
        private static bool IsResourceSaving(ResourceBase _res)
        {
            return m_savingResources.Contains(_res.id);
        }
        #endregion

        /// <summary>
        /// Changing the tab moves the rename handler: the old tab's label gadget is unsubscribed
        /// before the new one is subscribed, so only the current tab's edits rename the sprite.
        /// Assigning the same tab again does nothing.
        /// </summary>
        private TabItem EditorTab
        {
            get { return m_editorTab; }
            set
            {
                if (m_editorTab != value)
                {
                    if (m_editorTab != null && m_editorTab.LabelGadget != null)
                        m_editorTab.LabelGadget.OnEditComplete -= ImageEditor_TabRenamed;

                    m_editorTab = value;

                    if (m_editorTab != null && m_editorTab.LabelGadget != null)
                        m_editorTab.LabelGadget.OnEditComplete += ImageEditor_TabRenamed;
                }
            }
        }

        /// <summary>
        /// The sprite being edited. It is null before InitImageEditor succeeds and again after
        /// close or a configuration reload.
        /// </summary>
        public GMSprite SpriteResource { get; private set; }

        /// <summary>
        /// Returns the id of the selected frame as a single-element list. It returns an empty array
        /// when there is no sprite, no gallery or no selection.
        /// </summary>
        public IReadOnlyList<IdReference> GetResourceIds()
        {
            if (SpriteResource == null)
                return new IdReference[0];

            if (Gallery == null || Gallery.SelectedFrame < 0)
                return new IdReference[0];

            // Clamps a stale selection: if frames were removed and SelectedFrame is 5 while only 3
            // frames remain, frame 2 is selected without notification before indexing, so the
            // lookup below stays in range.
            if (Gallery.SelectedFrame >= SpriteResource.frames.Count)
                Gallery.SelectFrame(SpriteResource.frames.Count - 1, false);

            return new IdReference[] { SpriteResource.frames[Gallery.SelectedFrame].id };
        }

        public string OpenCommand => "open_image_editor";

        /// <summary>
        /// Forwards to the gallery; this throws if called before InitImageEditor has created
        /// Gallery.
        /// </summary>
        public bool IsAnimating => Gallery.IsAnimPlaying();

        internal ModulePackage ModulePackage => m_ide;

        internal GUIBase EditorWindow => m_editorWindow;

        public IWindowInterface EditorWindowManager => m_ide.WindowManager;

        /// <summary>
        /// Colour of the slot that was most recently set or queried through SetDrawColour, GetBrush
        /// or SetBrushDisplayColourIndex.
        /// </summary>
        public Colour BrushDisplayColour => GetDrawColour(m_currentColourIndex);

        /// <summary>
        /// Dispatches on the first module parameter. An XmlNode restores a saved layout, a bookmark
        /// is handed to GetBookmark, and otherwise the parameter is treated as a sprite or frame
        /// id, optionally followed by an int frame index. Any path that leaves bSuccess false
        /// deactivates this instance at the end.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            // Takes the next instance id and advances the shared counter.
            m_instanceId = ms_nextId++;

            bool bSuccess = false;

            // With no parameters, bSuccess stays false and the module deactivates immediately.
            if (_ide.Params != null && _ide.Params.Length > 0)
            {
                if (_ide.Params[0] is XmlNode)
                {
                    bSuccess = LoadProjectLayout(_ide.Params[0] as XmlNode);
                }
                else if (_ide.Params[0] is ImageEditorBookmark)
                {
                    // The bookmark path returns before the bSuccess check, because GetBookmark
                    // deactivates this instance itself when it does not take over a tab.
                    GetBookmark(_ide.Params[0] as ImageEditorBookmark);
                    return;
                }
                else
                {
                    // Accepts either a list of ids, whose first entry is used, or a single
                    // IdReference; any other type leaves idParam null and the module deactivates.
                    IReadOnlyList<IdReference> idlist = _ide.Params[0] is IReadOnlyList<IdReference> ? (IReadOnlyList<IdReference>)_ide.Params[0] : null;
                    IdReference idParam = _ide.Params[0] is IdReference ? (IdReference)_ide.Params[0] : null;
                    if (idlist != null)
                        idParam = idlist[0];

                    // a frame resource may be passed, which is relevant for editing in the timeline
                    int frameIdx = -1;
                    // The optional second parameter selects a frame; -1 means no frame was
                    // requested, and it is later clamped to 0 with Math.Max when a new editor
                    // opens.
                    if (_ide.Params.Length > 1 && _ide.Params[1] is int)
                        frameIdx = (int)_ide.Params[1];

                    if (idParam != null)
                    {
                        if (idParam.type == typeof(GMSpriteFrame))
                            idParam = idParam.parent;  // we have been passed a frame - open for editing in timeline (open parent sprite editor if not present)
                    }

                    if (idParam != null)
                    {
                        ImageEditorModule inst;
                        // If this sprite is already open, that editor is focused and given the
                        // frame request. bSuccess stays false, so this new, unused instance
                        // deactivates.
                        if (OpenImageEditors.TryGetValue(idParam, out inst))
                        {
                            inst.m_editorTab.ActivateTab(); // focus on the already open editor for this resource
                            // Only an explicit frame index moves the existing editor's selection;
                            // without one, its current frame is kept.
                            if (frameIdx > -1)
                            {
                                inst.Gallery.SetSelectedFrame(frameIdx);
                            }
                        }
                        else
                        {
                            GMSprite sprite = idParam.resource as GMSprite;
                            // A null sprite cast still proceeds, so InitImageEditor can resolve a
                            // frame-like id itself. Sprites of any type other than Bitmap leave
                            // bSuccess false and are not opened here.
                            if (sprite == null || sprite.type == eGMSpriteType.Bitmap)
                            {
                                bSuccess = true;
                                string name = idParam.name;
                                TabItem workspaceTab = m_ide.WindowManager.OpenDesktopTab(name, true);
                                // The tab is opened before InitImageEditor because InitImageEditor
                                // attaches the editor layout as a child of that tab.
                                InitImageEditor(workspaceTab, idParam, Math.Max(0, frameIdx));

                                // analytics to confirm that the image editor is being activated
                                IDE.SendOpenEditorAnalytic("open_image_editor");
                            }
                        }
                    }
                }
            }

            // Reached on every failure path, including the case where the sprite was already open
            // in another editor.
            if (!bSuccess)
                PluginManager.DeactivatePlugin(typeof(ImageEditorModule), this);
        }

        #region Command Interface

        [SolbeTec.Plugins.Attributes.Function("is_open_in_image_editor", "", "is the given sprite open in this image editor?", "command")]
        public bool IsOpenInThisEditor(IdReference _id)
        {
            return SpriteResource.id == _id;
        }

        /// <summary>
        /// Command entry point: acts only when this editor owns the given sprite, brings its tab
        /// forward and then opens the resize dialog with the given flags.
        /// </summary>
        [SolbeTec.Plugins.Attributes.Function("open_image_editor_resize", "", "open the resize dialog for this sprite in the image editor", "command")]
        public void OpenImageEditorResize(IdReference _id, bool _allowCancel, bool allowChangeSize)
        {
            if (IsOpenInThisEditor(_id))
            {
                EditorTab.ActivateTab();
                OpenResizeDialog(_allowCancel, allowChangeSize);
            }
        }

        #endregion

        /// <summary>
        /// Runs once for the plugin type, not per editor. It registers the settings class, loads
        /// the current values into PrefSettings, builds the shared gallery background texture and
        /// installs the preference-change handler.
        /// </summary>
        public static void PluginInitialised()
        {
            PreferencesManager.Register(typeof(ImageEditorSettings));
            PrefSettings = PreferencesManager.Get<ImageEditorSettings>();
            GalleryFrame.InitBGTexture(ImageUtils.ColourToInt(PrefSettings.ImageBGColour1), ImageUtils.ColourToInt(PrefSettings.ImageBGColour2), PrefSettings.ImageBGBlockSize, PrefSettings.ImageBGStyle == ImageEditorSettings.eImageBGStyle.SingleColour);

            // This handler is installed once per PluginInitialised call and is never removed here.
            // It refreshes the static settings and the background texture for every editor at
            // once.
            PreferencesManager.OnChange += (List<string> _settings) =>
            {
                // Only reacts when at least one changed setting name contains "Image Editor", so
                // unrelated preference edits cost nothing.
                if (_settings.Any(_s => _s.Contains("Image Editor")))
                {
                    PrefSettings = PreferencesManager.Get<ImageEditorSettings>();
                    GalleryFrame.InitBGTexture(ImageUtils.ColourToInt(PrefSettings.ImageBGColour1), ImageUtils.ColourToInt(PrefSettings.ImageBGColour2), PrefSettings.ImageBGBlockSize, PrefSettings.ImageBGStyle == ImageEditorSettings.eImageBGStyle.SingleColour);

                    if (OnSettingsChanged != null)
                        OnSettingsChanged.Throw(new object[0]);
                }
            };

            // Tool preferences are initialised last, after the editor settings class has been
            // registered.
            Toolbox.InitToolPreferences();
        }

        /// <summary>
        /// Builds a complete editor on the given tab. The order matters: the sprite is resolved and
        /// watched, the tab is registered in OpenImageEditors, the layout is created, the helpers
        /// are built and initialised, image data is loaded (or deferred), and only then are layers
        /// and gallery pointed at the resource.
        /// </summary>
        private void InitImageEditor(TabItem _tab, IdReference _id, int _frameIndex )
        {
            EditorTab = _tab;
            SpriteResource = _id.resource as GMSprite;

            // if _id is a frame, _id.resource is null (but resource will happen to be set on the frame's iref!) so
            // handle lookup manually. if we can find the resource, update the Iref changing it from frame to sprite.
            if (SpriteResource == null)
            {
                SpriteResource = _id.resource?.parent.resource as GMSprite;

                if (SpriteResource != null)
                    _id = SpriteResource.id;
            }

            // If neither the id nor its parent resolves to a GMSprite, nothing is registered or
            // created, and the tab stays empty.
            if (SpriteResource == null)
                return;

            // Gives a sprite with a null or empty frame list one frame, so the gallery and image
            // data always have a frame 0 to select.
            if ( SpriteResource.frames == null || !SpriteResource.frames.Any())
                SpriteResource.adapter<GMSpriteAdapter>().AddFrame();

            // Watching property changes keeps the tab label, status bar and resize dialog in sync
            // with edits made elsewhere; deletion closes the editor. ClearResourceCallbacks undoes
            // both subscriptions.
            SpriteResource.StartWatchingForChange(ResourceChangedCallback);
            SpriteResource.OnDeleted += ResourceDeletedCallback;

            // One resize dialog per editor, bound to this sprite and reused by the canvas resize
            // menu, the import flow and the resize command.
            m_spriteResizeDialog = new SpriteResizeDialog( m_ide.WindowManager, SpriteResource );

            // pause the sprite bbox manually - behaviour is only intended for project-resources managed bitmap editing
            SpriteResource.adapter<GMSpriteAdapter>().PauseAutomaticMask();

            // The tab's destroy event is the single shutdown path; registering under _id (already
            // corrected from frame to sprite above) keys the registry by the sprite's own id.
            _tab.OnDestroyed += EditorTabCloseCallback;
            OpenImageEditors.Add(_id, this);

            // create the GUI from XML
            GUIBase tab = (GUIBase)m_ide.WindowManager.CreateLayout("ImageEditorWindow")[0];
            m_editorWindow = tab.FindGadget("client_panel");

            _tab.AddChildGadget(tab);

            // setup project layout registration for saving/restore
            SolbeTec.User.UserPrefs.ProjectLayout.RegisterForSave(m_editorWindow, this, SaveProjectLayout, "open_image_editor");

            // setup bookmarks registration
            Command.execute("register_bookmark_type", this, "open_image_editor");

            // image editor tools toolbar
            StackPanel ipanel = new StackPanel();
            // The toolbar panel is passed to the Toolbox constructor, so it must exist and be
            // registered before the Toolbox is created.
            ipanel.StyleName = "image_editor_ide_toolbar";
            m_ide.WindowManager.RegisterToolbar(ipanel);

            // create the modular GUI gadgets

            Gallery = new ImageEditorImageGallery(this);
            // Constructed before any Initialise call because each helper's initialisation may
            // reach its siblings through this module's fields.
            ToolBox = new Toolbox(this, ipanel);
            ImageViewport = new ImageView(this);
            LayerView = new LayersPanel(this);

            ImageManager = new ImageDataManager(this, SpriteResource);

            // configure the GUI

            Gallery.Initialise(m_editorWindow.FindGadget(kTimelineGadgetName), "ImageEditorTimeline");
            // The gallery is initialised with the timeline cell before the viewport, and the
            // selection is created only after both, as the comment below requires.
            ImageViewport.Initialise(m_editorWindow);

            GUIBase statusbar = tab.FindGadget("editor_status_bar");
            StatusBar = new InfoBar(this);
            // The status bar lives in the outer layout root, not in client_panel, so it is looked
            // up on tab.
            StatusBar.Initialise(statusbar, SpriteResource.id);

            ToolBox.Initialise(m_editorWindow);
            // The layers panel receives the toolbox so it can query tool state; the toolbox must
            // therefore be initialised first.
            LayerView.Initialise(m_editorWindow, ToolBox);

            // selection must come after gallery and viewport!
            Selection = new ImageSelection(this, ImageViewport);

            // Static window-manager event; EditorTabCloseCallback unsubscribes it, otherwise a
            // closed editor would keep processing.
            WindowManager.OnProcess += EditorWindow_Process;

            // menubar

            SetupMenuEntries();

            // data init

            m_bDeferredImageLoad = false;
            // If the sprite is mid-save, image data is loaded in deferred mode and
            // DeferredLoadImageData finishes the load when the save-complete event names this
            // sprite.
            if (IsResourceSaving(SpriteResource))
            {
                m_bDeferredImageLoad = true;
                OnResourceSaveComplete += DeferredLoadImageData;
            }

            // Runs in both cases; the flag tells the data manager whether the real load must wait
            // for DoDeferredLoad.
            ImageManager.LoadImageData(m_bDeferredImageLoad);

            LayerView.SetResource(_id);   // must come before gallery's setresource, since gallery will set selected layer on the the layer view
            Gallery.SetResource(_id, _frameIndex);

            EffectMan = new EffectManager(this);
            // The effect manager fills the Effects menu entry, so SetupMenuEntries must already
            // have stored m_MenuBar_effects.
            EffectMan.Initialise(m_MenuBar_effects);

            // The importer is created after image data and gallery so drops and file imports act
            // on a fully loaded editor.
            ImageImporter = new ImageFileImport(this, SpriteResource);

            //---

            m_bInitialised = true;
            // From here Tick is allowed to run, and keyboard focus moves into the editor window.
            m_ide.WindowManager.SetFocus(m_editorWindow, true, false, true);

            // event delegates

            OnToolColourChange += ((colour, index, bRecordHistory) => { if (ToolBox.ActiveTool != null) ToolBox.ActiveTool.OnColourUpdated(colour, index); });

            // If main_grid is absent from the layout, drag-and-drop simply stays unwired; when it
            // exists, both the timeline and image cells must be present, since neither lookup is
            // null-checked.
            Grid mainGrid = m_editorWindow.FindGadget<Grid>("main_grid");
            if ( mainGrid != null )
            {
                GUIBase timeline = mainGrid.FindGadget(kTimelineGadgetName);
                GUIBase imageArea = mainGrid.FindGadget(kImageAreaGadgetName);
                timeline.OnOSDnd += OnOsDndEvent;
                imageArea.OnOSDnd += OnOsDndEvent;
            }
        }

        /// <summary>
        /// Only completed file drops import; other drag phases and the drop coordinates are
        /// ignored, and the file list goes straight to the importer.
        /// </summary>
        private void OnOsDndEvent(eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
        {
            if (_type == eOSDndEventType.DroppedFile)
            {
                ImageImporter.ImportImageFiles(_filenames);
            }
        }

        /// <summary>
        /// Tries the resize-dialog flow first (treated as an import when the sprite has no frames).
        /// Only when that helper returns false are the files added directly, followed by a forced
        /// gallery refresh and a save of the sprite.
        /// </summary>
        public void AddImageFiles(IReadOnlyList<string> _filenames)
        {
            if ( _filenames.Any() )
                if ( !AddImagesWithResizeDialog( _filenames, SpriteResource.frames.Count == 0 ) )
                {
                    // do not record undo operation since it is already captured in xml (since no "premod" is recorded, restoring xml doesn't work)
                    SpriteResource.adapter<GMSpriteAdapter>().AddImages( _filenames );

                    // when adding images, we don't process external file image data so gallery is not updated. force it
                    Gallery.RefreshFrames();
                    IDE.SaveSelectedResources(new List<ResourceBase> { SpriteResource } );
                }
        }

        // opens import/resize dialog
        private bool AddImagesWithResizeDialog(IReadOnlyList<string> _filenames, bool _import )
        {
            // The first callback closes any open resize dialog, reopens it in import or add mode
            // and reports whether it really opened. The second callback saves the sprite once the
            // helper is done, unless the editor was disposed or closed in the meantime.
            return SpriteResizeHelper.AddImagesWithResizeDialog( SpriteResource, m_spriteResizeDialog, _filenames, _import, () =>
                                                            {
                                                                if (m_spriteResizeDialog.IsOpen)
                                                                    m_spriteResizeDialog.Close();
                                                                OpenResizeDialog(!_import, _import);
                                                                return m_spriteResizeDialog.IsOpen;
                                                            }, () =>
                                                            {
                                                                // The save callback can run after the dialog
                                                                // outlives the editor, so it checks disposal, window
                                                                // destruction and a cleared sprite before touching
                                                                // anything.
                                                                if ( disposed || m_editorWindow == null || m_editorWindow.Destroyed || SpriteResource == null)
                                                                    return;
                                                                IDE.SaveSelectedResources( new List<ResourceBase> {SpriteResource} );
                                                            } );
        }

        // load generally occurs when resource is first open, unless a save operation was in progress, in which case
        // we need to wait for the resource to be saved before loading the image data
        private void DeferredLoadImageData( IdReference _savedResId )
        {
            // Every open editor receives every save-complete event, so each one checks its own
            // pending flag and sprite id before acting.
            if ( m_bDeferredImageLoad && SpriteResource != null && SpriteResource.id == _savedResId )
            {
                // Unsubscribes from inside the handler so the deferred load runs at most once.
                OnResourceSaveComplete.RemoveThis();
                m_bDeferredImageLoad = false;
                ImageData data = ImageManager.GetImageData();
                if (data != null)
                    data.DoDeferredLoad();
            }
        }

        //

        private void EditorWindow_Process(TimeSpan _deltatime)
        {
            // Normal per-frame work happens only while the tab panel is enabled; a disabled tab
            // runs just the image manager.
            if (!m_editorTab.TabPanel.Disabled)
            {
                // Transition from disabled to enabled: the focus region resets to the paint panel,
                // the active paint view gets keyboard focus again and automatic mask updates are
                // paused once more.
                if (!m_bTabEnabled)
                {
                    // tab has just become enabled again
                    m_focusRegion = eFocusRegion.PaintPanel;
                    PaintPanel view = ImageViewport.ActiveView;
                    if (view != null)
                        m_ide.WindowManager.SetFocus(view, true, false, true);

                    SpriteResource?.adapter<GMSpriteAdapter>()?.PauseAutomaticMask();
                }

                // Order per enabled frame: data processing first, then effects, gallery, status
                // bar, focus tracking, tools and layers, so later helpers see data updated in this
                // same frame.
                ImageManager.Process((float)_deltatime.TotalSeconds);
                EffectMan.Process(_deltatime);
                Gallery.ProcessEvent(_deltatime);
                StatusBar.Process((float)_deltatime.TotalSeconds);
                UpdateFocusGadget();
                ToolBox.Process();
                LayerView.Process();

                // The repeater is dropped as soon as its key is no longer held, which ends the
                // brush-size auto-repeat.
                if (m_keyRepeater != null && !m_keyRepeater.Update(_deltatime))
                    m_keyRepeater = null;
            }
            else if (m_bTabEnabled)
            {
                // Runs once, on the frame the tab becomes disabled. It processes the image data
                // one last time, drops any key hold and hands mask updates back to the sprite
                // adapter.
                ImageManager.Process((float)_deltatime.TotalSeconds);
                m_keyRepeater = null;
                SpriteResource?.adapter<GMSpriteAdapter>()?.ResumeAutomaticMask();
            }

            // Recorded after both branches, so the transitions above fire only on the frame where
            // the disabled state actually changes.
            m_bTabEnabled = !m_editorTab.TabPanel.Disabled;
        }

        /// <summary>
        /// Part of the editor that last held keyboard focus. Cut, copy, paste, delete, rename and
        /// the edit menu labels all branch on it.
        /// </summary>
        private enum eFocusRegion
        {
            None,
            TimelinePanel,
            ToolPanel,
            PaintPanel,
            LayersPanel,
        }

        /// <summary>
        /// Starts on the paint panel, so before any focus change, editing commands act on the
        /// image.
        /// </summary>
        private eFocusRegion m_focusRegion = eFocusRegion.PaintPanel;

        /// <summary>
        /// When the active gadget changes, walks up its parent chain and takes the region of the
        /// first ancestor it recognises. If no ancestor matches, the previous region stays.
        /// </summary>
        private void UpdateFocusGadget()
        {
            var focus = m_ide.WindowManager.ActiveGadget;

            if (focus != m_activeGadget)
            {
                m_activeGadget = focus;

                if (m_activeGadget != null)
                {
                    // Example: focus on a button inside the timeline cell. The walk reaches the
                    // child of main_grid whose LayoutID is timeline_cell, so the region becomes
                    // TimelinePanel and the walk stops.
                    for (GUIBase gadget = m_activeGadget; gadget != null; gadget = gadget.parent)
                    {
                        GUIBase parent = gadget.parent;

                        // we're relying on specific layouts here - clearly something more generic is required
                        if (parent != null)
                        {
                            eFocusRegion focusRegion = eFocusRegion.None;

                            // A direct Grid child named as the timeline or image cell is checked
                            // first; the layers panel is matched by the Grid itself, and the tool
                            // panel by its StackPanel.
                            if (parent is Grid && gadget.LayoutID != null)
                            {
                                string gadgetName = gadget.LayoutID.Name;
                                if (gadgetName == kTimelineGadgetName) focusRegion = eFocusRegion.TimelinePanel;
                                else if (gadgetName == kImageAreaGadgetName) focusRegion = eFocusRegion.PaintPanel;
                            }
                            else if (parent is Grid && parent.LayoutID != null)
                            {
                                if (parent.LayoutID.Name == kLayersPanelGadgetName)
                                    focusRegion = eFocusRegion.LayersPanel;
                            }
                            else if (parent is StackPanel && parent.LayoutID != null)
                            {
                                if (parent.LayoutID.Name == "toolpanel_stack")
                                    focusRegion = eFocusRegion.ToolPanel;
                            }

                            if (focusRegion != eFocusRegion.None)
                            {
                                m_focusRegion = focusRegion;
                                return;
                            }
                        }
                    }
                }
            }
        }

#region Edit Callbacks
        /// <summary>
        /// Reacts to sprite property changes: a rename updates the tab label and status bar, a type
        /// change away from Bitmap closes the editor, and size or frame changes refresh the resize
        /// dialog.
        /// </summary>
        private void ResourceChangedCallback( object _sender, string _property )
        {
            if (_property == "name")
            {
                if (m_editorTab != null)
                    m_editorTab.Label = SpriteResource.name;

                StatusBar.UpdateFromResource(SpriteResource.id);
                return;
            }
            else if (_property == "type")
            {
                // Any type other than Bitmap closes this editor through the close_image_editor
                // command.
                if ( SpriteResource.type != eGMSpriteType.Bitmap) // if we've matched the resource based on name, type may have changed from sprite
                {
                    Command.execute_object( "close_image_editor", this );
                    return;
                }
            }
            else if (_property == "width" || _property == "height" || _property == "frames")
                m_spriteResizeDialog.UpdateResizeDialogSprite();
        }

        /// <summary>
        /// Closes the editor only when the deleted object is the sprite it is editing.
        /// </summary>
        private void ResourceDeletedCallback( object _sender )
        {
            if (_sender == SpriteResource)
                Command.execute_object( "close_image_editor", this );
        }

        private void ConfigChangingCallback( string _newcfg, string _oldcfg )
        {
        }

        /// <summary>
        /// Unhooks from the sprite and clears it before closing the tab, so the close callback
        /// skips the save and recomposite steps that need SpriteResource.
        /// </summary>
        private void ConfigChangedClearResource()
        {
            ClearResourceCallbacks();
            SpriteResource = null;
            m_editorTab.TabControlGadget.CloseTab(m_editorTab);
        }

        // _changedResourceConfigHeirarchy - set containing only resources whose configuration heirarchy has changed
        private void ProjectReloaded( HashSet<ResourceBase> _changedResources, HashSet<ResourceBase> _changedResourceConfigHeirarchy )
        {
            // Only sprites whose configuration hierarchy changed trigger a reopen. The id is
            // captured first because ConfigChangedClearResource nulls SpriteResource, and a fresh
            // editor is then opened with that id.
            if (SpriteResource != null && _changedResourceConfigHeirarchy.Contains(SpriteResource))
            {
                IdReference resourceId = SpriteResource.id;
                ConfigChangedClearResource();
                Command.execute("open_image_editor", resourceId);
            }
        }
#endregion

        /// <summary>
        /// Removes the registry entry and both sprite subscriptions. It dereferences
        /// SpriteResource, so callers must run it while the sprite is still set.
        /// </summary>
        private void ClearResourceCallbacks()
        {
            OpenImageEditors.Remove(SpriteResource.id);

            SpriteResource.StopWatchingForChange(ResourceChangedCallback);
            SpriteResource.OnDeleted -= ResourceDeletedCallback;
        }

#region Shutdown
        /// <summary>
        /// Shutdown sequence for this editor. It ignores destroy events from other tabs, finishes
        /// pending tool and preview work, saves a dirty sprite unless the project is closing,
        /// cancels this editor's global undo entries, destroys the helpers and deactivates the
        /// plugin instance.
        /// </summary>
        private void EditorTabCloseCallback(GUIBase _item)
        {
            var tab = _item as TabItem;
            if (tab != m_editorTab)
                return;

            // Set before committing tool changes so a commit fired during teardown does not open a
            // new bitmap undo operation.
            m_bClosing = true;

            // commit any changes made in-tool immeditately so they can be undone
            IImageEditorTool tool = ToolBox.ActiveTool;
            // A tool with uncommitted changes is committed and the image manager is processed once
            // with zero elapsed time, so the change reaches the image data before it is destroyed.
            if ( tool != null && tool.CommitWaiting() )
            {
                tool.CommitChanges();
                ImageManager.Process(0);
            }

            // if preview is active, calling PreviewEnd(false) prevents subsequently-aborted edit operations
            // from dirtying the preview update (preview is applied before the edit action is committed hence
            // becomes dirty...)
            ImageViewport.PreviewEnd(false);

            if (SpriteResource != null)
            {
                // Unregistering here also matters for ToolBox.Destroy below: once this editor is
                // out of OpenImageEditors, a count of zero means it was the last open editor.
                ClearResourceCallbacks();

                if (!IDE.ProjectClosing )
                {
                    // if anyting has been modified after the last preview end, commit it!
                    // (e.g. triggered while in-tool)
                    if (SpriteResource.isDirty)
                    {
                        // Frames are recomposited before automatic mask updates resume and before
                        // saving, so the saved composites include the final edits.
                        if (SpriteResource.type == eGMSpriteType.Bitmap || SpriteResource.type == eGMSpriteType.Skeleton )
                        {
                            SpriteResource.adapter<GMSpriteAdapter>().RecompositeFrames(false);
                        }
                    }

                    SpriteResource.adapter<GMSpriteAdapter>().ResumeAutomaticMask();

                    // Dirtiness is checked again because recompositing may itself mark the sprite
                    // dirty; only Bitmap and Skeleton sprites are saved here.
                    if (SpriteResource.isDirty)
                    {
                        if (SpriteResource.type == eGMSpriteType.Bitmap || SpriteResource.type == eGMSpriteType.Skeleton )
                        {
                            IDE.SaveSelectedResources(new List<ResourceBase> { SpriteResource });
                        }
                    }
                }
            }

            WindowManager.OnProcess -= EditorWindow_Process;

            // release any undo actions in the global undo/redo stack
            UndoManager.SetContext(this);
            foreach (var op in m_undoStack)
            {
                if (Guid.Empty != op.UndoGuid)
                    UndoManager.CancelUndoableAction(op.UndoGuid);
            }

            ImageManager.Destroy();
            ImageViewport.Destroy();
            Selection.Destroy();

            // Passes true only when no other image editor remains registered.
            ToolBox.Destroy(OpenImageEditors.Count == 0);

            if (m_spriteResizeDialog != null)
                m_spriteResizeDialog.Close();

            Gallery = null;
            ImageManager = null;
            ImageViewport = null;
            Selection = null;
            ToolBox = null;
            StatusBar = null;
            LayerView = null;
            EffectMan = null;
            m_keyRepeater = null;   // clear any keyboard holds

            SpriteResource = null;

            // reset static events - the layers view generally hooks these
            // events to reset its state, so must be gone before destroying
            m_bDeferredImageLoad = false;
            // Removes the deferred-load handler in case the awaited save never completed while the
            // tab was open.
            OnResourceSaveComplete -= DeferredLoadImageData;
            OnToolColourChange = null;
            OnBrushChanged = null;
            OnUndoRedoEvent = null;

            m_ide.WindowManager.RemoveToolbar();
            // Deactivation happens after every helper is released; m_bDestroyed is set last.
            PluginManager.DeactivatePlugin(GetType(), this);

            m_bDestroyed = true;
        }
#endregion

        // this will set the image name - a few paths lead to here
        private void ImageEditor_TabRenamed( string _newCaption, string _oldCaption )
        {
            // Writes the tab caption as the sprite name. If the sprite does not keep that value
            // (the name reads back differently), the tab label reverts to the old caption.
            if (SpriteResource != null)
            {
                SpriteResource.name = _newCaption;
                if (SpriteResource.name != _newCaption)
                    EditorTab.Label = _oldCaption;
            }
        }

        [Function("close_image_editor", "close_project_layout", "Close image editor", "function")]
        public void CloseImageEditor()
        {
            // Closing the tab raises its destroy event, which runs EditorTabCloseCallback; this
            // method does no cleanup itself.
            if (m_editorTab != null)
                m_editorTab.TabControlGadget.CloseTab(m_editorTab);
        }

#region Project Layout Save/Restore
        /// <summary>
        /// Saves the sprite by name, not by id, together with the selected frame index.
        /// LoadProjectLayout later finds the sprite by matching this name.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (SpriteResource != null)
            {
                XmlElement node = _xmlDoc.CreateElement("ImageEditor");
                node.SetAttribute("id", SpriteResource.name);
                node.SetAttribute("frame", Gallery.SelectedFrame.ToString());

                _layoutNode.AppendChild(node);
            }
        }

        /// <summary>
        /// Reselects the saved frame without notification. int.Parse throws if the frame attribute
        /// is missing or not numeric, unlike the TryParse used when loading.
        /// </summary>
        public void RestoreLayout(XmlNode _layoutNode)
        {
            if (_layoutNode is XmlElement la && la.LocalName == "ImageEditor")
            {
                int frameId = int.Parse(la.GetAttribute("frame"));
                Gallery.SelectFrame(frameId, false);
            }
        }
        
        /// <summary>
        /// Accepts only an ImageEditor element. The sprite cannot be resolved until the whole
        /// project layout is restored, so the tab is captured now and initialisation is deferred to
        /// the layout-complete event; if no sprite with that name exists then, the tab closes and
        /// the module deactivates.
        /// </summary>
        private bool LoadProjectLayout(XmlNode _layoutNode)
        {
            if (_layoutNode is XmlElement el && el.LocalName == "ImageEditor")
            {
                string resourceName = el.GetAttribute("id");
                int frameIndex = 0;
                // A missing or unparsable frame attribute leaves frameIndex at 0.
                int.TryParse(el.GetAttribute("frame"), out frameIndex);

                if (resourceName != string.Empty)
                {
                    TabItem workspaceTab = m_ide.WindowManager.CurrentWorkspace;
                    Action onCompleteRestore = null;

                    // The handler removes itself first, so it runs once even if layout restore
                    // completes again.
                    onCompleteRestore = delegate
                    {
                        IDE.OnCompleteLayoutRestore.RemoveThis();

                        // the sprite can only be looked up once the project layout has been restored
                        IdReference spriteId = ProjectInfo.Current?.GetResourcesByType<GMSprite>()?.Find(x => x.name == resourceName)?.id;
                        if (null != spriteId)
                        {
                            InitImageEditor(workspaceTab, spriteId, frameIndex);

                            RestoreLayout(_layoutNode);
                        }
                        else
                        {
                            workspaceTab.TabControlGadget.CloseTab(workspaceTab);
                            PluginManager.DeactivatePlugin(GetType(), this);
                        }

                        // Cleared so the project-closed handler knows the restore already ran and
                        // has nothing to unsubscribe.
                        onCompleteRestore = null;
                    };

                    IDE.OnCompleteLayoutRestore += onCompleteRestore;

                    // If the project closes before layout restore finishes, the pending restore
                    // handler is unsubscribed so it cannot initialise an editor against a closed
                    // project.
                    IDE.OnProjectClosed += delegate
                    {
                        IDE.OnProjectClosed.RemoveThis();

                        // always remove workspace completion just in case it hasn't fired
                        if (onCompleteRestore != null)
                        {
                            IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                            onCompleteRestore = null;
                        }
                    };
                }
            }
            else
            {
                // Any node other than an ImageEditor element deactivates the module here, and the
                // false result makes Initialise deactivate it as well.
                PluginManager.DeactivatePlugin(GetType(), this);
                return false;
            }

            // Also reached when the element has an empty id: no restore is scheduled, yet true is
            // returned.
            return true;
        }
#endregion

#region IDisposable
        /// <summary>
        /// Guards Dispose so shortcut buttons are unregistered at most once.
        /// </summary>
        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup (unregistering the module's shortcut buttons) runs only from Dispose,
        /// not from the finalizer; either path marks the instance disposed, which also stops the
        /// import save callback.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    KeyboardShortcutManager.UnregisterModuleButtons("Image Editor", this);
                }
                disposed = true;
            }
        }

        ~ImageEditorModule()
        {
            Dispose(false);
        }
#endregion

#region Shortcut Commands

        [Function("image_editor_tick", "ide_tick", "image editor frame tick", "command")]
        public void Tick()
        {
            // The IDE tick can arrive before InitImageEditor has finished, or when it never ran,
            // so ticking waits for the initialised flag.
            if (!m_bInitialised) return;
            Gallery.Tick(IDE.DeltaTime);
            ImageViewport.Tick(IDE.DeltaTime);
            EffectMan.Tick();
        }

        [Function("toggle_vsplit", "", "toggle image view vertical split", "command")]
        [InputDefault("ALT+V", eInputLevel.Minimum)]
        public void ToggleVSplit()
        {
            ImageViewport.ToggleSplitView(ImageView.eSplitType.Vertical);
        }

        [Function("toggle_hsplit", "", "toggle image view horizontal split", "command")]
        [InputDefault("ALT+H", eInputLevel.Minimum)]
        public void ToggleHSplit()
        {
            ImageViewport.ToggleSplitView(ImageView.eSplitType.Horizontal);
        }

        [Function("remove_splitmagnify", "", "remove horizontal and vertical split", "command")]
        public void RemoveSplit()
        {
            ImageViewport.ToggleSplitView(ImageView.eSplitType.None);
        }

        [Function("centre_unit", "", "centre the image in its view, with unit scale", "command")]
        [InputDefault("ALT+C", eInputLevel.Minimum)]
        public void ImageCentreUnitScale()
        {
            ImageViewport.CentreUnit();
        }
        
        [Function("centre_fit", "", "centre the image in its view, and scale to fit view", "command")]
        [InputDefault("ALT+F", eInputLevel.Minimum)]
        public void ImageCentreZoom()
        {
            ImageViewport.CentreFit();
        }

        [Function("next_frame", "", "next frame", "command")]
        [InputDefault("Number2", eInputLevel.Minimum)]
        public void GalleryNextFrame()
        {
            Gallery.NextFrame();
        }

        [Function("previous_frame", "", "previous frame", "command")]
        [InputDefault("Number1", eInputLevel.Minimum)]
        public void GalleryPreviousFrame()
        {
            Gallery.PreviousFrame();
        }

        [Function("edit_cut", "", "cut", "command")]
        [InputDefault("CTRL+X", eInputLevel.Minimum, "", "Cut")]
        public void Edit_Cut()
        {
            // In the timeline, cut works on whole frames. Elsewhere it cuts the pixel selection;
            // the true argument keeps the cut pixels for pasting, and a successful cut resets
            // colour slot 0 to white.
            if (m_focusRegion == eFocusRegion.TimelinePanel)
            {
                Gallery.CutSelectedFrames();
            }
            else
            // cut selection but don't dispose of the paste data
            if (Selection.CutSelection(true))
            {
                // set tool colour to white, for outline effect... this might be a bit too
                // opinionated...
                SetDrawColour(new Colour(Colour.White), 0, true);
            }
        }

        [Function("edit_cut_win", "", "cut", "command")]
        [InputDefault("SHIFT+Delete", eInputLevel.Minimum)]
        public void Edit_Cut_Win()
        {
            // Runs the cut only when Platform.OSType is not 1; otherwise this alternative shortcut
            // does nothing.
            if (global::Core.CoreOS.System.Platform.OSType != 1)
                Edit_Cut();
        }

        [Function("edit_copy", "", "copy", "command")]
        [InputDefault("CTRL+C", eInputLevel.Minimum, "", "Copy")]
        public void Edit_Copy()
        {
            // In the timeline, copy duplicates selected frames. Elsewhere it copies only when a
            // selection exists, sets slot 0 to white, cancels the selection and puts the copied
            // pixels on the system clipboard.
            if (m_focusRegion == eFocusRegion.TimelinePanel)
            {
                Gallery.CopySelectedFrames();
            }
            else
            // copy selection and cancel slection (don't leave the previous copy selection
            // data dangling)
            if (Selection.IsSelectionActive())
            {
                // set tool colour to white, for outline effect... this might be a bit too
                // opinionated...
                SetDrawColour(new Colour(Colour.White), 0, true);

                // The selection is copied before it is cancelled; the copy is then sent to the
                // system clipboard as BGRA data with its width and height.
                Bitmap32 gfx = Selection.CopySelection();
                Selection.CancelSelection(true);

                if (gfx != null)
                {
                    SolbeTec.Utils.SystemClipboard.SetImage(new SystemClipboardBitmapInfo
                    {
                        BgraData = gfx.Data,
                        Width = gfx.Width,
                        Height = gfx.Height
                    });
                }
            }
        }

        [Function("edit_copy_win", "", "copy", "command")]
        [InputDefault("CTRL+Insert", eInputLevel.Minimum)]
        public void Edit_Copy_Win()
        {
            if (global::Core.CoreOS.System.Platform.OSType != 1)
                Edit_Copy();
        }

        [Function("edit_paste", "", "paste", "command")]
        [InputDefault("CTRL+V", eInputLevel.Minimum, "", "Paste")]
        public void Edit_Paste()
        {
            // In the timeline, paste inserts copied frames and stops. Otherwise the clipboard
            // image becomes the current brush and a custom brush, and a canvas-size dialog appears
            // if the image is larger than the sprite.
            if (m_focusRegion == eFocusRegion.TimelinePanel)
            {
                Gallery.PasteFrames();
                return;
            }

            BitmapBrush imgBrush = TryGetImageFromClipboard();

            if (imgBrush == null)
                return;

            // Slot 0 is set to white before the pasted brush is installed, so the tinted brush
            // built from it is not recoloured by the previous draw colour.
            SetDrawColour(new Colour(Colour.White), 0, true);
            ImageRef iref = SetBrush(imgBrush);

            ToolBox.SetCustomBrush(iref, imgBrush);

            // check for bounds mismatch and resize canvas if necessary

            if (imgBrush.Width > SpriteResource.width || m_brush.Height > SpriteResource.height)
            {
                int origWidth = imgBrush.Width;
                int origHeight = imgBrush.Height;
                ipoint imgSize = new ipoint(imgBrush.Width, imgBrush.Height);
                ImportImageDialog dialog = new ImportImageDialog(m_ide.WindowManager, imgSize, true);

                ShowDialog(dialog, null);
                // On confirm, the sprite canvas is either scaled or resized to the pasted image's
                // size; the crop position is cast to an anchor for the resize case.
                dialog.OnDialogConfirm += (_resizeType, _bScale, _interp, _cropPos) =>
                  {
                      if (_bScale)
                          SpriteResizeHelper.ScaleCanvas(origWidth, origHeight, _interp, SpriteResource);
                      else
                          SpriteResizeHelper.ResizeCanvas(origWidth, origHeight, (eAnchor)_cropPos, SpriteResource);
                  };
            }
        }

        [Function("edit_paste_win", "", "paste", "command")]
        [InputDefault("SHIFT+Insert", eInputLevel.Minimum)]
        public void Edit_Paste_Win()
        {
            if (global::Core.CoreOS.System.Platform.OSType != 1)
                Edit_Paste();
        }

        //

        private BitmapBrush TryGetImageFromClipboard()
        {
            // Returns null when the clipboard has no image, either dimension is zero or the pixel
            // data is empty; the edit menu uses the same check to enable Paste.
            SystemClipboardBitmapInfo clipRef = SolbeTec.Utils.SystemClipboard.GetImage();
            if (clipRef == null || clipRef.Width == 0 || clipRef.Height == 0 || clipRef.BgraData == null || clipRef.BgraData.Length == 0)
                return null;

            return new BitmapBrush(new Bitmap32(clipRef.Width, clipRef.Height, clipRef.BgraData));
        }

        #region Key Repeater

        /// <summary>
        /// Repeats an action while one key stays held. Each Update call advances the AutoRepeater
        /// (constructed with 350 and 75) and invokes the action whenever it reports a positive
        /// count.
        /// </summary>
        private class KeyRepeater
        {
            private global::Core.CoreOS.Input.Key m_key;
            private AutoRepeater m_autoRepeater;
            private Action m_action;
            public KeyRepeater(global::Core.CoreOS.Input.Key _key, Action _action)
            {
                m_key = _key;
                m_action = _action;
                m_autoRepeater = new AutoRepeater(350, 75);
            }
            public bool Update(System.TimeSpan _delta)
            {
                // Returning false once the key is up tells EditorWindow_Process to drop the
                // repeater.
                if (KeyboardManager.IsKeyDown(m_key))
                {
                    if (m_autoRepeater.Update(_delta) > 0)
                        m_action.Invoke();

                    return true;
                }

                return false;
            }
        }

        #endregion

        private KeyRepeater m_keyRepeater = null;
        /// <summary>
        /// Runs the action once immediately and then hands it to a repeater that
        /// EditorWindow_Process updates every frame. Starting a new repeat replaces any previous
        /// one.
        /// </summary>
        private void AutoRepeat(global::Core.CoreOS.Input.Key _key, Action _action)
        {
            _action.Invoke();
            m_keyRepeater = new KeyRepeater(_key, _action);
        }

        [Function("cancel_pressed", "", "cancel pressed", "command")]
        [InputDefault("Escape", eInputLevel.Minimum, "", "Cancel")]
        public void CancelPressed()
        {
            // An active effect has priority: Escape cancels the effect, and only otherwise the
            // pixel selection.
            if ( EffectMan.EffectActive )
                EffectMan.CancelEffect();
            else
                Selection.CancelSelection(true);
        }

        [Function("invert_selection", "", "invert selection", "command")]
        [InputDefault("CTRL+SHIFT+I", eInputLevel.Minimum)]
        public void InvertSelection()
        {
            Selection.InvertSelection();
        }

        [Function("add_frame", "", "add empty frame", "command")]
        [InputDefault("SHIFT+A", eInputLevel.Minimum, "", "Add Frame")]
        public void AddFrame()
        {
            Gallery.AddFrame();
        }

        [Function("insert_frame", "", "insert empty frame", "command")]
        [InputDefault("Insert", eInputLevel.Minimum)]
        public void InsertFrame()
        {
            Gallery.InsertFrame();
        }

        [Function("rename_layer", "", "rename selected layer", "command")]
        [InputDefault("F2", eInputLevel.Minimum, "", "Rename")]
        public void RenameLayer()
        {
            // F2 renames a layer when the layers panel has focus; anywhere else it starts editing
            // the tab title, which renames the sprite through ImageEditor_TabRenamed.
            if (m_focusRegion == eFocusRegion.LayersPanel)
            {
                LayerView.RenameSelectedLayer();
            }
            else if (EditorTab != null)
            {
                EditorTab.EditTabTitle();
            }
        }

        [Function("backspace_delete", "", "delete selected frame/custom brush/layer/selection", "command")]
        [InputDefault("BackSpace", eInputLevel.Minimum)]
        public void OnBackSpacePressed()
        {
            OnDeletePressed();
        }

        [Function("delete_frames", "", "delete selected frame/custom brush/layer/selection", "command")]
        [InputDefault("Delete", eInputLevel.Minimum, "", "Delete")]
        public void OnDeletePressed()
        {
            // Chooses the delete target from the active gadget. A gallery frame deletes selected
            // frames after confirmation; a custom brush gadget removes that brush; otherwise
            // either the selected layer or the pixel selection is deleted, depending on the focus
            // region. Nothing happens without an active gadget.
            GUIBase active = m_ide.WindowManager.ActiveGadget;
            if (active != null)
            {
                if (active is GalleryFrame)
                {
                    DeleteSelectedFrames();
                }
                else if (!ToolBox.RemoveCustomBrush(active))
                {
                    if (m_focusRegion == eFocusRegion.LayersPanel)
                        LayerView.DeleteLayerClick();
                    else
                    // only delete selection if there currently is one
                    // (otherwise it deletes the layer!)
                    if (Selection.GetSelectionMask() != null)
                        Selection.CutSelection(false); // don't record undo state (already in stack)
                }
            }
        }

        private void DeleteSelectedFrames()
        {
            // The frame deletion runs only when the user confirms the dialog, whose preference key
            // is passed as the second argument.
            ShowConfirmDialog("Dialog_DeleteFrame_Query", "cloud.Image Editor.Confirm Dialogs.frameDeleteConfirm",
                () => { Gallery.DeleteFrames(); });
        }

        [Function("select_all", "", "select the entire frame", "command")]
        [InputDefault("CTRL+A", eInputLevel.Minimum, "", "Select All")]
        public void SelectAll()
        {
            // After selecting the whole frame, focus moves to the active paint view so following
            // keys act on the image.
            Selection.SelectAll();
            m_ide.WindowManager.SetFocus(ImageViewport.ActiveView, true, false, true);
        }

        [Function("import_files", "", "add frame from file", "command")]
        [InputDefault("CTRL+SHIFT+A", eInputLevel.Minimum)]
        public void ImportFromFile()
        {
            ShowImportFileDialog();
        }

        public void ReplaceFrames(IReadOnlyList<string> _filenames)
        {
            // A single unsupported file rejects the whole batch; the message key differs for one
            // file versus several.
            if ( _filenames.Any(f => !TelvoTia.HasSupportedExtension(f)) )
            {
                string msg = _filenames.Count > 1 ? "ImageEditor_InvalidFileGroup" : "ImageEditor_InvalidFileSingle";
                ConfirmDialog.ShowDialog("MessageDialog", null, msg, "SpriteEditor_InvalidFileFormat_Title", null, true);
                return;
            }

            // display dialog so user knows they are potentially creating a mess
            ConfirmDialog.ShowDialog("YesNoDialog", _result =>
            {
                if (_result == ConfirmDialog.eResult.Yes) // ok
                {
                    if (!AddImagesWithResizeDialog(_filenames, true))
                        SpriteResource.adapter<GMSpriteAdapter>().ImportImageFiles(_filenames);
                }
            }, "OverwriteFramesMessage", "OverwriteFramesTitle", null, true );
        }

        /// <summary>
        /// Arrow keys move the selection one pixel only while a selection is active; otherwise they
        /// are ignored.
        /// </summary>
        private void ShiftSelection(int _px, int _py)
        {
            if (Selection.IsActive)
                Selection.ShiftSelection(_px, _py);
        }

        [Function("move_selection_up", "", "move selection up one pixel", "command")]
        [InputDefault("Up", eInputLevel.Minimum)]
        public void ShiftSelectionUp()
        {
            ShiftSelection(0, -1);
        }

        [Function("move_selection_down", "", "move selection down one pixel", "command")]
        [InputDefault("Down", eInputLevel.Minimum)]
        public void ShiftSelectionDown()
        {
            ShiftSelection(0, 1);
        }

        [Function("move_selection_left", "", "move selection left one pixel", "command")]
        [InputDefault("Left", eInputLevel.Minimum)]
        public void ShiftSelectionLeft()
        {
            ShiftSelection(-1, 0);
        }

        [Function("move_selection_right", "", "move selection right one pixel", "command")]
        [InputDefault("Right", eInputLevel.Minimum)]
        public void ShiftSelectionRight()
        {
            ShiftSelection(1, 0);
        }

        /// <summary>
        /// Builds a strip-import dialog from the selected frame's composite image. Once the user
        /// confirms, the strip replaces the frames as a single undoable action on the sprite.
        /// </summary>
        public void CreateFromStrip()
        {
            // get the composite image of the selected frame to import the strip from
            var frames = SpriteResource.frames;
            // Clamps the selection into range; a SelectedFrame of -1 uses frame 0, and the frame
            // is recomposited so its composite matches the current layers.
            int index = MathHelper.Clamp(Gallery.SelectedFrame, 0, SpriteResource.frames.Count - 1);
            frames[index].adapter<GMSpriteFrameAdapter>().Recomposite();
            GMSpriteBitmap bitmap = (GMSpriteBitmap)frames[index].adapter<GMSpriteFrameAdapter>().GetCompositeImage();
            ImageRef img = bitmap.adapter<GMSpriteBitmapAdapter>().ImageRef;

            if (img != null)
            {
                StripImportDialog sdia = new StripImportDialog(img);
                ShowDialog(sdia, this);
                sdia.OnResult += p =>
                {
                    ShowConfirmDialog("StripImportWarning", "cloud.Image Editor.Confirm Dialogs.createFromStripConfirm", () =>
                    {
                        // The image is built from the composite's width, height and raw pixels
                        // inside the confirm callback, so it uses the pixels present at
                        // confirmation time.
                        var yyImage = new TelvoTia(img.width, img.height, img.Raw);
                        UndoManager.DoUndoableAction("Convert image to strip", SpriteResource, () => { SpriteResource.adapter<GMSpriteAdapter>().ImportImageStrip(yyImage, p); }, null);
                    });
                };
            }
        }

        [Function("import_from_strip", "", "zoom in pan area", "command")]
        [InputDefault("CTRL+I", eInputLevel.Minimum)]
        public void ImportFromStrip()
        {
            // Picks a single image file; the callback result is then a string, and a cancelled
            // dialog yields no string, so nothing happens.
            IOpenFileDialog fileDialog = SolbeTec.FileAPI.FileSystem.OpenFileDialog();
            fileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_ImageFiles"), TelvoTia.GetExtensionFilter()));
            fileDialog.MultiSelect = false;
            fileDialog.InitialDirectory = IDE.DefaultFileImportPath;
            fileDialog.ShowDialog(delegate(object _result, object _userData)
            {
                string filename = _result as string;
                if ( filename != null)
                {
                    DoCreateFromStrip(filename);
                }
            },
            (result, message, userData) =>
            {
            });
        }

        private void DoCreateFromStrip(string _filename)
        {
            // Same flow as CreateFromStrip but reading from a file. The file is loaded only after
            // confirmation, and a load that returns null records no undo action.
            StripImportDialog sdia = new StripImportDialog(_filename);
            ShowDialog(sdia, this);
            sdia.OnResult += p =>
            {
                ShowConfirmDialog("StripImportWarning", "cloud.Image Editor.Confirm Dialogs.createFromStripConfirm", () =>
                {
                    // actual strip import
                    TelvoTia yyImage = TelvoTia.FromFilename(_filename);
                    if (yyImage != null)
                        UndoManager.DoUndoableAction("Import strip image", SpriteResource, () => { SpriteResource.adapter<GMSpriteAdapter>().ImportImageStrip(yyImage, p); }, null);
                });
            };
        }

        private void ShowImportFileDialog()
        {
            // Multi-select is on, so the result is a list of paths; it goes through the importer
            // just like files dropped onto the editor.
            IOpenFileDialog fileDialog = SolbeTec.FileAPI.FileSystem.OpenFileDialog();
            fileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_ImageFiles"), TelvoTia.GetExtensionFilter()));
            fileDialog.MultiSelect = true;
            fileDialog.InitialDirectory = IDE.DefaultFileImportPath;
            fileDialog.ShowDialog(delegate (object _result, object _userData)
                {
                    List<string> filenames = _result as List<string>;
                    if (filenames != null)
                    {
                        ImageImporter.ImportImageFiles(filenames);
                    }
                },
                (_result, _message, _userData) =>
                {
                }
            );
        }

        /// <summary>
        /// Exports every frame's composite as one horizontal strip PNG. For a sprite named hero
        /// with 4 frames the suggested name is hero_strip4.png, and a single frame gives hero.png.
        /// </summary>
        private void ExportToPng()
        {
            // save all frames as a png strip
            ISaveFileDialog fileDialog = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
            fileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "PNG"), "*.png"));

            string fileName;
            if (SpriteResource.frames.Count > 1)
                fileName = string.Format("{0}_strip{1}.png", SpriteResource.name, SpriteResource.frames.Count);
            else
                fileName = string.Format("{0}.png", SpriteResource.name);

            fileDialog.FileName = fileName;
            fileDialog.ShowDialog(delegate (object _result, object _userData)
                {
                    var textures = new List<ImageRef>();

                    foreach (var frame in SpriteResource.frames)
                    {
                        // Frames whose composite texture has no loaded actual texture are skipped,
                        // so the strip can hold fewer images than the sprite has frames.
                        TextureRef sytex = frame.adapter<GMSpriteFrameAdapter>().GetCompositeImage().adapter<GMSpriteImageAdapter>().GetTexture();
                        if (sytex.GetActualTexture() != null)
                        {
                            textures.Add(sytex.GetActualTexture().ImageRef);
                        }
                    }

                    TelvoTia image = TelvoTiaUtils.MakeStripImage(textures);

                    if (image != null)
                    {
                        string path = _result as string;
                        // PNG encoding is asynchronous; the bytes replace any existing file at the
                        // chosen path when encoding finishes.
                        image.GetBinaryFileAsync(SolbeTec.Core.Utils.ImageFormat.PNG, bytes =>
                        {
                            FileSystem.WriteBinary(path, bytes, eFileMode.Replace);
                        });
                    }
                },
                (_result, _message, _userData) =>
                {
                }
            );
        }

        #region Zoom Pan Area

        private PanArea GetPanArea()
        {
            // An open strip-import dialog takes the zoom keys; otherwise they go to the focused
            // paint view, which may be null.
            StripImportDialog poissonVersusDave = m_activeDialog as StripImportDialog;
            if (poissonVersusDave != null)
                return poissonVersusDave.PanArea;
            else
                return ImageViewport.FocusedView;
        }

        [Function("pan_area_zoomin", "", "zoom in pan area", "command")]
        [InputDefault("CTRL+Equals", eInputLevel.Minimum, "", "Zoom In")]
        public void PanAreaZoomIn()
        {
            PanArea pan = GetPanArea();
            if (pan != null) pan.ZoomIn();
        }

        [Function("pan_area_zoomout", "", "zoom out pan area", "command")]
        [InputDefault("CTRL+Minus", eInputLevel.Minimum, "", "Zoom Out")]
        public void PanAreaZoomOut()
        {
            PanArea pan = GetPanArea();
            if (pan != null) pan.ZoomOut();
        }

        [Function("pan_area_reset", "", "zoom reset pan area", "command")]
        [InputDefault("CTRL+Enter", eInputLevel.Minimum, "", "Zoom Reset")]
        public void PanAreaZoomReset()
        {
            PanArea pan = GetPanArea();
            if (pan != null) pan.ZoomReset();
        }

        #endregion

        [Function("increment_brush_size", "", "increase size of current brush", "command")]
        [InputDefault("Equals", eInputLevel.Minimum)]
        public void IncrementBrushSize()
        {
            // Each brush-size command steps the size once and keeps stepping while its key is
            // held, through AutoRepeat.
            AutoRepeat(global::Core.CoreOS.Input.Key.Plus, () => ToolBox.AdjustBrushSize(1));
        }

        [Function("increment_brush_size2", "", "increase size of current brush", "command")]
        [InputDefault("KeypadAdd", eInputLevel.Minimum)]
        public void IncrementBrushSize2()
        {
            AutoRepeat(global::Core.CoreOS.Input.Key.Keypad_Add, () => ToolBox.AdjustBrushSize(1));
        }

        [Function("decrement_brush_size", "", "decrease size of current brush", "command")]
        [InputDefault("Minus", eInputLevel.Minimum)]
        public void DecrementBrushSize()
        {
            AutoRepeat(global::Core.CoreOS.Input.Key.Minus, () => ToolBox.AdjustBrushSize(-1));
        }
        
        [Function("decrement_brush_size2", "", "decrease size of current brush", "command")]
        [InputDefault("KeypadSubtract", eInputLevel.Minimum)]
        public void DecrementBrushSize2()
        {
            AutoRepeat(global::Core.CoreOS.Input.Key.Keypad_Subtract, () => ToolBox.AdjustBrushSize(-1));
        }

        [Function("pixel_brush", "", "select pixel brush (...assumed to be first brush of first brush plugin)", "command")]
        [InputDefault("Period", eInputLevel.Minimum)]
        public void SelectPixelBrush()
        {
            ToolBox.SelectPixelBrush();
        }

        [Function("toggle_grid", "", "toggle grid overlay", "command")]
        [InputDefault("G", eInputLevel.Minimum)]
        public void ToggleGrid()
        {
            // Grid display and snap are per view and apply only to the focused paint view; with no
            // focused view the commands do nothing.
            if (ImageViewport.FocusedView != null)
                ImageViewport.FocusedView.DisplayGrid = !ImageViewport.FocusedView.DisplayGrid;
        }

        [Function("toggle_grid_snap", "", "show grid settings", "command")]
        [InputDefault("CTRL+G", eInputLevel.Minimum, "", "Toggle Grid Snap")]
        public void ToggleGridSnap()
        {
            PaintPanel view = ImageViewport.FocusedView;
            if (view != null)
            {
                view.SnapToGrid = !view.SnapToGrid;
            }
        }

        [Function("toggle_selection_brush", "", "get last selection brush", "command")]
        [InputDefault("B", eInputLevel.Minimum)]
        public void ToggleSelectionBrush()
        {
            ToolBox.ToggleSelectionBrush();
        }

        public void ShowOnionSkinSettings()
        {
            Gallery.ShowOnionSkinSettings();
        }

        public void OpenResizeDialog( bool _allowCancel, bool allowChangeSize )
        {
            // Opens the resize dialog on the desktop that contains this editor's tab.
            m_spriteResizeDialog.OpenResizeDialog(ModulePackage.WindowManager.FindContainingDesktop(EditorTab), _allowCancel, allowChangeSize);
        }

        public void CropToSelection()
        {
            Selection.CropToSelection(SpriteResource);
        }

        private void AutoTrimFrames()
        {
            // Collects the non-empty bounds of every layer bitmap in every frame, merges them into
            // one rectangle and crops the canvas to it. Fully empty images leave no rectangles,
            // and the canvas is left unchanged.
            List<irect> rects = new List<irect>();

            // composite rects for all frames
            foreach ( var frame in ImageManager.GetImageData().Frames )
            {
                foreach (var bmp in frame.GetLayerBitmaps(false))
                {
                    irect nerect = bmp.CalculateNonEmptyBounds();
                    if (nerect != null) rects.Add(nerect);
                }
            }

            if (rects.Count == 0) return;

            SpriteResizeHelper.CropCanvas(irect.MergeRects(rects), SpriteResource);
        }

        private void ReverseFrameOrder()
        {
            // Reverses the frame list in place and assigns it back to the sprite, inside one
            // undoable action on the sprite.
            UndoManager.DoUndoableAction("Reverse frame order", SpriteResource,
            () =>
            {
                var frames = SpriteResource.frames;
                frames.Reverse();
                SpriteResource.frames = frames;
            }, null);
        }

        private void Transform_MirrorFrame()
        {
            FlipMirrorFrame(Gallery.SelectedFrame, false);
        }

        private void Transform_MirrorAnimation()
        {
            FlipMirrorFrame(-1, false);
        }

        private void Transform_FlipFrame()
        {
            FlipMirrorFrame(Gallery.SelectedFrame, true);
        }

        private void Transform_FlipAnimation()
        {
            FlipMirrorFrame(-1, true);
        }

        /// <summary>
        /// A non-negative _frameIndex only selects the per-frame mode: every frame selected in the
        /// gallery gets its own flip or mirror operation and undo entry. A negative index applies
        /// one operation to the whole animation.
        /// </summary>
        private void FlipMirrorFrame( int _frameIndex, bool _bFlip )
        {
            string opName;
            if ( _bFlip ) opName = _frameIndex < 0 ? "flip animation" : "flip frame";
            else opName = _frameIndex < 0 ? "mirror animation" : "mirror frame";

            EditOperation op = null;

            if (_frameIndex >= 0)
            {
                ResourceList<GMSpriteFrame> frames = SpriteResource.frames;
                foreach ( int index in Gallery.SelectedFrames )
                {
                    op = new FlipMirrorOp(opName, _bFlip, frames[index].id);
                    if (op != null)
                    {
                        PerformEditOperation( op );
                    }
                }
            }
            else
            {
                op = new FlipMirrorOp(opName, _bFlip, null);
                if (op != null)
                {
                    PerformEditOperation( op );
                }
            }
        }

        /// <summary>
        /// Rotates every frame's canvas immediately, then records the opposite rotation as the undo
        /// operation: clockwise uses 90 degrees, so the stored operation rotates by -90.
        /// </summary>
        private void Transform_RotateImage( bool bClockwise )
        {
            ImageData data = ImageManager.GetImageData();
            int degrees = bClockwise ? 90 : -90;

            // rotate all frames
            data.RotateImageCanvas(degrees);

            var op = new RotateImageOp("Canvas Rotate", -degrees);
            PushUndoOperation(op);
        }

        //

        [Function("playback_toggle", "", "start/stop anim playback", "command")]
        [InputDefault("Number3", eInputLevel.Minimum)]
        public void PlaybackToggle()
        {
            Gallery.TogglePlayback();
        }
#endregion

        #region Dialog and UI generation
        /// <summary>
        /// Only one editor dialog is active at a time: any previous one is cancelled before the new
        /// one is added and focused. The close-begin handler clears the active dialog and owner,
        /// which GetPanArea relies on.
        /// </summary>
        internal void ShowDialog(Window _dialog, object _owner, GUIBase _focusGadget = null)
        {
            if (m_activeDialog != null)
                m_activeDialog.Close(eWindowCloseReason.UserCancel);

            EditorWindow.AddWindow(_dialog);

            if (_focusGadget != null)
                EditorWindowManager.SetFocus(_focusGadget, true, false, true);
            else
                EditorWindowManager.SetFocus(_dialog, true, false, true);

            m_activeDialog = _dialog;
            m_dialogOwner = _owner;

            m_activeDialog.OnCloseBegin += delegate
            {
                m_activeDialog = null;
                m_dialogOwner = null;
            };
        }

        /// <summary>
        /// Shows a confirm dialog inside the editor, closing any earlier one first. The result
        /// callback maps Yes to _onConfirm and every other result to _onUnconfirm; when ShowDialog
        /// returns null, nothing is added or focused, and null is returned.
        /// </summary>
        internal ConfirmDialog ShowConfirmDialog(string message, string preference, Action _onConfirm, Action _onUnconfirm = null, string _dialogLayout = "YesNoDialog")
        {
            if (m_confirmDialog != null)
                m_confirmDialog.Close(eWindowCloseReason.UserCancel);

            ConfirmDialog.ConfirmDialogResult onConfirmDialogResult = delegate (ConfirmDialog.eResult _result)
            {
                if (_result == ConfirmDialog.eResult.Yes)
                {
                    if (_onConfirm != null) _onConfirm();
                }
                else
                {
                    if (_onUnconfirm != null) _onUnconfirm();
                }
            };

            m_confirmDialog = ConfirmDialog.ShowDialog(_dialogLayout, onConfirmDialogResult, message, "Dialog_Confirm", preference, false);

            if (m_confirmDialog != null)
            {
                EditorWindow.AddWindow(m_confirmDialog);
                EditorWindowManager.SetFocus(m_confirmDialog, true, false, true);

                m_confirmDialog.OnCloseBegin += delegate
                {
                    m_confirmDialog = null;
                };
            }
            return m_confirmDialog as ConfirmDialog;
        }

        /// <summary>
        /// Current modal dialog and its owner; ShowDialog sets both and the dialog's close-begin
        /// handler clears them.
        /// </summary>
        private Window m_activeDialog = null;
        private object m_dialogOwner = null;
        /// <summary>
        /// Tracked separately from m_activeDialog, so a confirm dialog can sit on top of an open
        /// strip-import dialog.
        /// </summary>
        private Window m_confirmDialog = null;
        #endregion

        #region Menu Entry Callbacks
        private void SetupMenuEntries()
        {
            // get the menu bar to use for this
            var gadgets = EditorWindowManager.CreateLayout("ImageEditorMenu");
            // The first gadget of the ImageEditorMenu layout is taken as the menu bar and
            // registered with the window manager.
            m_menuBar = gadgets[0] as MenuBar;
            m_ide.WindowManager.RegisterMenuBar(m_menuBar);

            // store the file menu and assign it the standard sprite commands,
            // plus the ones that are associated with this editor
            MenuBarEntry emenu = m_menuBar.RetrieveBarEntry("menubar_edit", true);
            // Stored for EffectManager.Initialise, which runs later in InitImageEditor.
            m_MenuBar_effects = m_menuBar.RetrieveBarEntry("menu_effects", true);
            MenuBarEntry vmenu = m_menuBar.RetrieveBarEntry("menu_view", true);

            // The edit menu refreshes its labels and enabled states each time it opens, in
            // EditMenu_ActiveStateChange.
            emenu.Menu.OnActiveStateChange += EditMenu_ActiveStateChange;

            emenu.FocusParent = EditorWindow;
            vmenu.FocusParent = EditorWindow;

            // edit menu entries
            m_Menu_Cut = AttachMenuCallback("menu_cut", Edit_Cut);
            m_Menu_Copy = AttachMenuCallback("menu_copy", Edit_Copy);
            m_Menu_Paste = AttachMenuCallback("menu_paste", Edit_Paste);
            m_Menu_SelectAll = AttachMenuCallback("menu_select_all", SelectAll);
            m_Menu_CancelSelection = AttachMenuCallback("menu_cancel_selection", () => Selection.CancelSelection(true));
            m_Menu_InvertSelection = AttachMenuCallback("menu_invert_selection", InvertSelection);
            m_Menu_AddFrame = AttachMenuCallback("menu_add_frame", AddFrame);
            m_Menu_InsertFrame = AttachMenuCallback("menu_insert_frame", InsertFrame);
            m_Menu_DeleteFrame = AttachMenuCallback("menu_delete_frame", DeleteSelectedFrames);
            AttachMenuCallback("menu_reverse_frames", ReverseFrameOrder);
            AttachMenuCallback("menu_resize_canvas", () => OpenResizeDialog(true, true));
            m_Menu_CropToSelection = AttachMenuCallback("menu_crop_to_selection", CropToSelection);
            AttachMenuCallback("menu_auto_trim", AutoTrimFrames);
            AttachMenuCallback("menu_mirror_frame", Transform_MirrorFrame);
            AttachMenuCallback("menu_mirror_animation", Transform_MirrorAnimation);
            AttachMenuCallback("menu_flip_frame", Transform_FlipFrame);
            AttachMenuCallback("menu_flip_animation", Transform_FlipAnimation);
            AttachMenuCallback("menu_transform_rotate_cw", () => Transform_RotateImage(true));
            AttachMenuCallback("menu_transform_rotate_acw", () => Transform_RotateImage(false));

            // view menu entries
            Menu_ShowGrid = AttachMenuCallback("menu_togglegrid", ToggleGrid);
            AttachMenuCallback("menu_nozoom", ImageCentreUnitScale);
            AttachMenuCallback("menu_scaletofit", ImageCentreZoom);
            AttachMenuCallback("menu_onion_settings", ShowOnionSkinSettings);
            AttachMenuCallback("menu_add_file", ImportFromFile);
            AttachMenuCallback("menu_create_from_strip", CreateFromStrip);
            AttachMenuCallback("menu_import_from_strip", ImportFromStrip);
            AttachMenuCallback("menu_export_png", ExportToPng);
        }

        private MenuEntry m_Menu_Cut;
        private MenuEntry m_Menu_Copy;
        private MenuEntry m_Menu_Paste;
        private MenuEntry m_Menu_SelectAll;
        private MenuEntry m_Menu_CancelSelection;
        private MenuEntry m_Menu_InvertSelection;
        private MenuEntry m_Menu_AddFrame;
        private MenuEntry m_Menu_InsertFrame;
        private MenuEntry m_Menu_DeleteFrame;
        private MenuEntry m_Menu_CropToSelection;

        private MenuEntry Menu_ShowGrid;
        private MenuBarEntry m_MenuBar_effects;
        
        private void EditMenu_ActiveStateChange( bool _bActive )
        {
            // Runs only when the menu opens. In the timeline, cut and copy are always enabled and
            // paste depends on copied frames; elsewhere cut and copy need a selection and paste
            // needs a clipboard image. Labels switch between frame and selection wording.
            if (_bActive)
            {
                bool bSelection = Selection.IsSelectionActive();

                if (m_focusRegion == eFocusRegion.TimelinePanel)
                {
                    m_Menu_Cut.Active = true; m_Menu_Cut.LocalisedLabel = "ImageEditor_CutFrame";
                    m_Menu_Copy.Active = true; m_Menu_Copy.LocalisedLabel = "ImageEditor_CopyFrame";
                    m_Menu_Paste.Active = Gallery.HaveCopiedFrames(); m_Menu_Paste.LocalisedLabel = "ImageEditor_PasteFrame";
                }
                else
                {
                    m_Menu_Cut.Active = bSelection; m_Menu_Cut.LocalisedLabel = "ImageEditor_CutSelection";
                    m_Menu_Copy.Active = bSelection; m_Menu_Copy.LocalisedLabel = "ImageEditor_CopySelection";
                    bool bPasteAvailable = TryGetImageFromClipboard() != null;
                    m_Menu_Paste.Active = bPasteAvailable; m_Menu_Paste.LocalisedLabel = "ImageEditor_PasteClipboard";
                }

                m_Menu_CancelSelection.Active = bSelection;
                m_Menu_InvertSelection.Active = bSelection;
                m_Menu_CropToSelection.Active = bSelection;
            }
        }

        protected MenuEntry AttachMenuCallback(string _menuEntryId, ButtonClick _callback)
        {
            // Returns the entry with the handler attached, or null when the layout has no entry
            // with that id; several callers discard the result.
            MenuEntry menuentry = m_menuBar.RetrieveMenuEntry(_menuEntryId, true);
            if (menuentry != null)
            {
                menuentry.OnButtonClick += _callback;
            }
            return menuentry;
        }

        #endregion

        public void SetFocusGadget(GUIBase _gadget)
        {
            // Does nothing before Initialise has stored the module package or when given a null
            // gadget.
            if (m_ide != null && _gadget != null)
                m_ide.WindowManager.SetFocus(_gadget, false, false, true);
        }

        public void RequestCursor(string _cursorName)
        {
            ToolBox.ToolCursor = _cursorName;
        }

#region IImageEditor Members
        public bool PointInSelection(int _px, int _py)
        {
            return Selection.PointInSelection(_px, _py);
        }

        public void PickupSelection(float _px, float _py)
        {
            // Floors the floating-point position, so -0.5 maps to pixel -1 rather than 0.
            Selection.PickupSelection((int)Math.Floor(_px), (int)Math.Floor(_py));
        }

        public void MoveSelection(float _px, float _py)
        {
            Selection.MoveSelection((int)Math.Floor(_px), (int)Math.Floor(_py));
        }

        public void DropSelection()
        {
            Selection.DropSelection();
        }

        #region Colours

        /// <summary>
        /// Two colour slots, 0 and 1, starting white and black. The changed flags tell GetBrush
        /// which tinted brush must be rebuilt.
        /// </summary>
        private int m_currentColourIndex;
        private Colour[] m_drawColours = new Colour[] { new Colour(Colour.White), new Colour(Colour.Black) };
        private bool[] m_bDrawColourChanged = new bool[2];

        public Colour GetDrawColour(int _index)
        {
            // No range check here; an index outside 0..1 throws IndexOutOfRangeException.
            return m_drawColours[_index];
        }

        public void SetDrawColour(Colour _colour, int _index, bool _bThrowEvent, bool _bRecordHistory = true)
        {
            // Indices outside 0..1 are ignored. A valid call also makes this slot current and
            // marks its tinted brush stale before optionally throwing the colour event.
            if (_index >= 0 && _index < 2)
            {
                m_drawColours[_index] = _colour;
                m_currentColourIndex = _index;
                m_bDrawColourChanged[_index] = true;
                if (_bThrowEvent && OnToolColourChange != null)
                    OnToolColourChange.Throw(new object[] { _colour, _index, _bRecordHistory });
            }
        }

        /// <summary>
        /// Samples a colour into a slot. Out-of-range coordinates or slot indices return quietly;
        /// the pixel comes from the target layer bitmap, or from the selected frame's composite
        /// texture when _bCompositeImage is true.
        /// </summary>
        public void PickColourAt(int _px, int _py, int _colourIndex, bool _bCompositeImage = false, bool _bRecordHistory = true)
        {
            var img = TargetImage;
            if (img == null)
                return;

            if (_px < 0 || _px >= img.Width)
                return;

            if (_py < 0 || _py >= img.Height)
                return;

            if (_colourIndex < 0 || _colourIndex > 1)
                return;

            Colour colour;

            if (!_bCompositeImage)
            {
                var bitmap = TargetImage;
                // Row-major lookup: pixel (3, 2) in a 10-pixel-wide bitmap is Data[2 * 10 + 3],
                // index 23.
                colour = ImageUtils.ARGBToColour(TargetImage.Data[_py * bitmap.Width + _px]);
            }
            else
            {
                Texture texture = ImageManager.GetFrame(Gallery.SelectedFrame)?.Texture?.GetActualTexture();
                uint[] data = texture?.ImageRef?.Raw;
                if (data == null) return;

                // The composite texture can differ in size from the target layer, so the index is
                // bounds-checked against its own data as well.
                int index = _px + _py*texture.width;
                if (index < 0 || index >= data.Length) return;

                colour = ImageUtils.ARGBToColour(data[index]);
            }

            SetDrawColour(colour, _colourIndex, true, _bRecordHistory);
        }
#endregion

        public void EnableEraseMode(int _buttonIndex, bool _bEnable)
        {
            ToolBox.EnableEraseMode(_buttonIndex, _bEnable);
        }

        public void ToolSplitModeChanged(int _mode)
        {
            ToolBox.ToolSplitModeChanged(_mode);
        }

        #region Brush-related

        /// <summary>
        /// m_brush is the untinted source brush; m_colourBrushes caches one tinted copy per colour
        /// slot, built lazily by GetBrush.
        /// </summary>
        private BitmapBrush m_brush = new BitmapBrush();
        private BitmapBrush[] m_colourBrushes = new BitmapBrush[2];

        /// <summary>
        /// The bitmap that tools draw into, supplied by the gallery for the selected frame and
        /// layer.
        /// </summary>
        public Bitmap32 TargetImage => Gallery.GetTargetBitmap();

        /// <summary>
        /// Tools get input only when a layer is selected and it is neither locked nor hidden,
        /// unless the active tool is read-only, which may act on any selected layer.
        /// </summary>
        internal bool SendInputToTool()
        {
            // ensure edit target layer is valid and writeable
            if (LayerView.SelectedLayerIndex >= 0)
            {
                // additional exception to locked layers, we always send input to the tool if the selected tool is readonly
                if (!LayerView.IsSelectedLayerLockedOrHidden() || ToolBox.ReadOnlyToolActive)
                    return true;
            }

            return false;
        }

        public List<Bitmap32> TargetImages => Gallery.GetTargetBitmaps();

        public Bitmap32 PreviewImage => ImageViewport.GetPreviewBitmap();

        /// <summary>
        /// True only when a layer is selected and it is hidden through its own or an ancestor's
        /// visibility; with no selected layer this is false.
        /// </summary>
        public bool TargetLayerHidden
        {
            get
            {
                var layer = LayerView.SelectedLayer;
                return layer != null && !layer.adapter<GMImageLayerAdapter>().hierarchyVisible;
            }
        }

        public bool TargetLayerLocked
        {
            get
            {
                var layer = LayerView.SelectedLayer;
                return layer != null && layer.adapter<GMImageLayerAdapter>().IsHierarchicallyLocked();
            }
        }

        public void ShowInfoAlert(string _locMsg)
        {
            StatusBar.ShowWarningMessage(_locMsg);
        }

        // Tools --> Layer management
        public void DeleteLayer(IdReference _id)
        {
            if (LayerView == null)
                return;

            LayerView.DeleteLayer(_id);
        }

        // Tools --> Layer management
        public void SelectLayer(IdReference _id)
        {
            LayerView.SetSelectedLayer(_id);
        }

        public IImageEditorTool ActiveTool => ToolBox.ActiveTool;

        public void PreviewBegin(bool _bMultiFrame = false)
        {
            ImageViewport.PreviewBegin(_bMultiFrame);
        }

        public void PreviewUpdateBegin(bool bClearPreview = true)
        {
            ImageViewport.PreviewUpdateBegin(bClearPreview);
        }

        public void PreviewUpdateEnd(irect _dirtyRect)
        {
            ImageViewport.PreviewUpdateEnd(_dirtyRect);
        }

        public void PreviewEnd(bool _bApply)
        {
            ImageViewport.PreviewEnd(_bApply);
        }

        public void SetBrushDisplayColourIndex(int _colourIndex)
        {
            // Out-of-range indices leave the current slot unchanged.
            if (_colourIndex >= 0 && _colourIndex < 2)
                m_currentColourIndex = _colourIndex;
        }

        public void SelectDefaultTool()
        {
            // use explicit type instead of instance version for when toolbox has not been initialised yet
            ToolBox.ActivateTool(typeof(PaintbrushTool), 0);
        }

        public TextureRef GetBrushTexture()
        {
            return ImageViewport.BrushTexture;
        }

        /// <summary>
        /// Returns the brush tinted with the slot's colour. The copy is created the first time the
        /// slot is used and retinted from the source brush only after that slot's colour changed.
        /// Any other index returns the untinted brush.
        /// </summary>
        public BitmapBrush GetBrush(int _colourIndex)
        {
            if (_colourIndex >= 0 && _colourIndex < 2)
            {
                bool bNewBrush = false;
                m_currentColourIndex = _colourIndex; // store the last accessed brush index for quick colour updates

                if (m_colourBrushes[_colourIndex] == null)
                {
                    // The tinted copy gets the source brush's size; SetBrush nulls both copies, so
                    // a new brush always gets freshly sized copies.
                    m_colourBrushes[_colourIndex] = new BitmapBrush(m_brush.Width, m_brush.Height, null);
                    bNewBrush = true;
                }

                if (m_bDrawColourChanged[_colourIndex] || bNewBrush)
                {
                    m_colourBrushes[_colourIndex].ColourModulateFrom(m_brush, GetDrawColour(_colourIndex));
                    m_bDrawColourChanged[_colourIndex] = false;
                }

                return m_colourBrushes[_colourIndex];
            }

            return m_brush;
        }

        public void SetBrushDrawPosition(int _px, int _py)
        {
            ImageViewport.SetPixelPosition(_px, _py);
        }

        public void MakeBrushFromSelection()
        {
            // Copying a selection installs it as the brush; switching to the paintbrush tool is
            // suppressed for the duration and the previous setting is restored afterwards.
            bool previous = SwitchToPaintbrushOnBrushSelect;
            SwitchToPaintbrushOnBrushSelect = false;
            Selection.CopySelection();
            Selection.CancelSelection(true);
            SwitchToPaintbrushOnBrushSelect = previous;
        }

        #region Undo / Redo
        /// <summary>
        /// Edit state shared between BeginBitmapEdit and DoCommitBitmapEdit: the begun flag and the
        /// pre-edit copies of the layer bitmaps that the edit will touch.
        /// </summary>
        private bool m_bBitmapEditBegun = false;
        private List<BitmapInfo> m_savedBitmapInfo = new List<BitmapInfo>();

        /// <summary>
        /// Snapshot of one layer bitmap of one frame before an edit, kept with the layer object so
        /// the undo operation can target the layer.
        /// </summary>
        private class BitmapInfo
        {
            public int m_frameIndex;
            public int m_layerIndex;
            public GMImageLayer m_layer;
            public Bitmap32 m_bitmap;

            public BitmapInfo(int _ixFrame, int _ixLayer, GMImageLayer _layer, Bitmap32 _bitmap)
            {
                this.m_frameIndex = _ixFrame;
                this.m_layerIndex = _ixLayer;
                this.m_layer = _layer;
                this.m_bitmap = _bitmap;
            }
        }

        private List<Bitmap32> m_frameBitmaps = new List<Bitmap32>();

        private Guid m_targetLayerId = Guid.Empty;

        /// <summary>
        /// Starts an edit on the selected layer of the selected frames. While the animation plays,
        /// every frame is treated as edited because the visible frame changes constantly. Returns
        /// false, recording nothing, when no usable layer is selected.
        /// </summary>
        public bool BeginBitmapEdit()
        {
            if (LayerView.SelectedLayerIndex >= 0 && !LayerView.IsSelectedLayerLockedOrHidden())
            {
                List<int> edit_layers = new List<int>(1);
                edit_layers.Add(LayerView.SelectedLayerIndex);

                IList<int> edit_frames = Gallery.SelectedFrames;
                if (Gallery.IsAnimPlaying())
                {
                    // if the current animation is playing, we assume that all frames are being edited
                    // since the selected frame will be ambiguous
                    ImageData data = ImageManager.GetImageData();
                    edit_frames = new List<int>(data.FrameCount);
                    for (int i = 0; i < data.FrameCount; i++)
                    {
                        edit_frames.Add(i);
                    }
                }

                BeginBitmapEdit(edit_frames, edit_layers);
                return true;
            }
            return false;
        }

        // rough edit region tracker - possible not especially useful since edit events are
        // only raised on tool commit
        internal void BeginBitmapEdit(IList<int> _frames, IList<int> _layers)
        {
            // Discards any earlier snapshot, then clones each requested layer bitmap of each
            // requested frame. A null frame or layer list is logged and stops the loop, leaving
            // only the snapshots taken so far.
            m_bBitmapEditBegun = true;
            m_savedBitmapInfo.Clear();
            ImageData data = ImageManager.GetImageData();
            foreach (int ix in _frames)
            {
                ImageFrame frame = data.GetFrame(ix);
                List<GMImageLayer> layerList = SpriteResource.adapter<GMSpriteAdapter>().GetFlatLayerList();

                if (frame == null)
                {
                    Log.WriteLine(eLog.Critical, "BeginBitmapEdit: sprite '{0}' null frame for index {1}", SpriteResource.name, ix );
                    Log.WriteLine(eLog.Critical, "resource frame count = {0} ({1})", SpriteResource.frames != null ? SpriteResource.frames.Count : -1, data.FrameCount );
                    return;
                }
                
                if (_layers == null)
                {
                    Log.WriteLine(eLog.Critical, "BeginBitmapEdit: sprite '{0}' null layer list", SpriteResource.name );
                    return;
                }

                foreach (int lix in _layers)
                {
                    Bitmap32 bmp = frame.GetLayerBitmap(lix);
                    if (bmp != null)
                    {
                        // Layer indices index the sprite's flattened layer list, the same order
                        // the frame's layer bitmaps use; the clone keeps the pre-edit pixels safe
                        // from the tool's changes.
                        BitmapInfo info = new BitmapInfo(ix, lix, layerList[lix], bmp.Clone() );
                        m_savedBitmapInfo.Add(info);
                    }
                }
            }
        }

        /// <summary>
        /// Public commit path: a new undo group is created for the edit.
        /// </summary>
        public void CommitBitmapEdit(irect _region)
        {
            DoCommitBitmapEdit(_region, null);
        }

        // signal that the target image has been modified. this will ensure that any subsequent preview updates that
        // occur will take into account this change, if the sprite is being edited (for onion skinning overlays...)

        public void UpdateTargetImage()
        {
            // Marks the selected frame and layer dirty with no rectangle, so later preview updates
            // (such as onion-skin overlays) rebuild from the modified image.
            ImageManager.SetDirty(Gallery.SelectedFrame, LayerView.SelectedLayerIndex, null);
        }

        /// <summary>
        /// Marks the same rectangle dirty on the selected layer of every selected frame.
        /// </summary>
        internal void ImageModified(irect _dirtyRect)
        {
            foreach (int ix in Gallery.SelectedFrames)
            {
                int lix = LayerView.SelectedLayerIndex;
                ImageManager.SetDirty(ix, lix, _dirtyRect);
            }
        }

        /// <summary>
        /// Turns the snapshot from BeginBitmapEdit into undo data. Commits are ignored with no
        /// begun edit, no snapshots or during close; the dirty region is clipped to the image and
        /// only that part of each snapshot is stored.
        /// </summary>
        internal void DoCommitBitmapEdit(irect _region, EditOperationGroup _opGroup)
        {
            if (!m_bBitmapEditBegun)
                return;
            if (m_savedBitmapInfo.Count == 0)
                return;

            if (m_bClosing)
                return;

            // clip region to image bounds
            ImageData data = ImageManager.GetImageData();
            int dataWidth = data.Width;
            int dataHeight = data.Height;

            // Example on a 32x64 image: a region from (-5, 10) to (40, 70) clips to left 0, top
            // 10, right 32, bottom 64.
            int left = MathHelper.Clamp(_region.x, 0, dataWidth);
            int top = MathHelper.Clamp(_region.y, 0, dataHeight);
            int right = MathHelper.Clamp(_region.right, 0, dataWidth);
            int bottom = MathHelper.Clamp(_region.bottom, 0, dataHeight);

            var region = new irect(left, top, right, bottom, false);

            // A region that lies entirely outside the image clips to zero width or height and
            // records nothing, and the snapshots stay in place.
            if (region.w <= 0 || region.h <= 0)
                return;

            // clear redo if something new has been started, otherwise it can create a mess
            m_redoStack.Clear();
            
            // write bitmap part of edit operation
            EditOperationGroup compositeOp = _opGroup;

            if (compositeOp == null)
            {
                // Without a caller-supplied group, one group is created whose description lists
                // the frame index of every snapshot, for example "draw to frame: 0 2".
                compositeOp = new EditOperationGroup("draw to image");

                string str = string.Empty;
                foreach (var bmpInfo in m_savedBitmapInfo)
                    str += " " + bmpInfo.m_frameIndex.ToString();

                compositeOp.SetDescription("draw to frame:" + str);
            }

            foreach (var saveInfo in m_savedBitmapInfo)
            {
                // Each stored portion holds the pre-edit pixels at the clipped rectangle's
                // position, which is what undo writes back.
                Bitmap32 portion = saveInfo.m_bitmap.CopyRegion(region);
                var op = new BitmapEditOp(saveInfo.m_frameIndex, saveInfo.m_layer, new ipoint(region.x, region.y), portion);
                compositeOp.AddOperation(op);
            }

            // The group is registered with the global UndoManager before it goes onto the local
            // stack; the returned guid is what the close callback cancels.
            compositeOp.UndoGuid = UndoManager.UndoableAction(compositeOp.Description, PerformUndo, PerformRedo, null);

            m_undoStack.Push(compositeOp);
            m_savedBitmapInfo.Clear();

            m_bBitmapEditBegun = false;
        }
        #endregion

        //--

        public ImageRef SetBrush(BitmapBrush _brush, bool _bNewBrushSelected = false)
        {
            // Installing a brush drops both tinted copies so GetBrush rebuilds them from the new
            // source, then updates the viewport and notifies listeners with the brush and its
            // image.
            m_brush = _brush;
            m_colourBrushes[0] = m_colourBrushes[1] = null;
            ImageRef img = ImageViewport.BrushUpdated(m_brush);

            if (OnBrushChanged != null)
                OnBrushChanged.Throw(new object[] { m_brush, img });

            // BrushUpdated() does nothing if ActiveTool is null...
            if (_bNewBrushSelected && SwitchToPaintbrushOnBrushSelect)
            {
                IImageEditorTool tool = ToolBox.ActiveTool;
                if (tool != null && !tool.UsesBrush)
                    ToolBox.BrushToolButton_Click();
            }

            return img;
        }

        public void AddCustomBrush()
        {
            // Stores the current brush as a custom brush only when both the brush and its viewport
            // image exist.
            ImageRef img = ImageViewport.BrushImage;
            if (m_brush != null && img != null)
            {
                ToolBox.SetCustomBrush(img, m_brush);
            }
        }

        public bool SmoothBrush => ToolBox.UseSmoothBrush;
#endregion
        #region Edit Callbacks

        public GUIBase GUIContainer => m_editorWindow;

        public void ShowContextMenu(ContextMenu _menu)
        {
            if (_menu != null)
            {
                _menu.ActivateMenuAtMousePos(ImageViewport.ActiveView, false);
            }
        }

        public Bitmap8 SelectionMask => Selection.GetSelectionMask();

        public irect SelectionMaskRegion => Selection.GetSelectionMaskRegion();

        public Bitmap8 RequestSelectionMask(bool _bClear)
        {
            return Selection.RequestSelectionMask(_bClear);
        }

        public void UpdateSelectionMask(irect _changedRect, bool _bRecordHistory)
        {
            Selection.UpdateSelectionMask(_bRecordHistory);
        }

        public void CancelCurrentSelection()
        {
            Selection.CancelSelection(true);
        }

        public TextureRef SelectionLineTexture => Selection.SelectionLineTex;

        #endregion
        #region Effects

        public void EffectUpdated()
        {
            EffectMan.EffectUpdated();
        }

        public void EffectCancel()
        {
            EffectMan.CancelEffect();
        }

        public void EffectApply()
        {
            EffectMan.ApplyEffect();
        }

        #endregion
        #region Grid
        // returns a grid snap reference size to the tools
        public ipoint GetSnapInterval()
        {
            // Returns the active view's grid spacing only when the grid is displayed and snap is
            // on; otherwise null, which tells tools not to snap.
            if (ImageViewport.ActiveView.DisplayGrid && ImageViewport.ActiveView.SnapToGrid)
                return new ipoint(ImageViewport.ActiveView.GridXSpacing, ImageViewport.ActiveView.GridYSpacing);

            return null;
        }

        #endregion

        /// <summary>
        /// Static grid-display event; this class declares it but gives it no initial value.
        /// </summary>
        public static WeakEvent<GridDisplayPrefChanged> OnDisplayGridPrefChanged;

#endregion
#region Undo/Redo

        /// <summary>
        /// Local undo and redo stacks of EditOperations. Each undo entry is also registered with
        /// UndoManager, whose callbacks PerformUndo and PerformRedo move operations between the two
        /// stacks.
        /// </summary>
        private Stack<EditOperation> m_undoStack = new Stack<EditOperation>();
        private Stack<EditOperation> m_redoStack = new Stack<EditOperation>();

        public bool CanUndo => m_undoStack.Count > 0;
        public bool CanRedo => m_redoStack.Count > 0;

        /// <summary>
        /// Throws the undo event, pops the newest operation and applies it; the operation returned
        /// by Apply is its inverse and goes onto the redo stack. An empty stack does nothing.
        /// </summary>
        private void PerformUndo()
        {
            if (m_undoStack.Count > 0)
            {
                if (OnUndoRedoEvent != null)
                    OnUndoRedoEvent.Throw(new object[] { true });

                // "perform undo" of operation also generates redo op
                EditOperation redoOp = m_undoStack.Pop().Apply(this);
                if (redoOp != null)
                    m_redoStack.Push(redoOp);
            }
        }

        /// <summary>
        /// Mirror of PerformUndo: the applied redo operation's inverse returns to the undo stack,
        /// and no new UndoManager entry is registered.
        /// </summary>
        private void PerformRedo()
        {
            if (m_redoStack.Count > 0)
            {
                if (OnUndoRedoEvent != null)
                    OnUndoRedoEvent.Throw(new object[] { false });

                // "perform redo" of operation also generates undo op
                EditOperation undoOp = m_redoStack.Pop().Apply(this);
                if (undoOp != null)
                    m_undoStack.Push(undoOp);
            }
        }

        // allow actions to be performed that are managed by the undo stack

        internal EditOperation PerformEditOperation(EditOperation _op)
        {
            // Applies the operation now and records the inverse that Apply returns as the undo
            // entry.
            EditOperation restoreOp = _op.Apply(this);
            PushUndoOperation(restoreOp);
            return restoreOp;
        }

        internal void PerformEditOperation(string _name, UndoRedoAction _action)
        {
            // Wraps a delegate as an operation so actions outside the operation classes can still
            // enter the local undo stack.
            EditOperation undo_op = new DelegateEditOp(_name, _action, true);
            PerformEditOperation(undo_op);
        }

        /// <summary>
        /// Any new undo entry clears the redo stack, then registers with the global UndoManager and
        /// keeps the guid for cancellation on close.
        /// </summary>
        internal void PushUndoOperation(EditOperation _op)
        {
            m_undoStack.Push(_op);
            m_redoStack.Clear();

            _op.UndoGuid = UndoManager.UndoableAction(_op.Description, PerformUndo, PerformRedo, null);
        }

#endregion
        #region Tools
        [Function("image_editor_tool_shortcut", "", "activate tools key combo shortcuts", "command")]
        public void ImageEditorToolShortcut(Type _toolType, int _mode)
        {
            ToolBox.ActivateTool(_toolType, _mode);
        }

        [Function("tool_commit_enter", "", "tool commit", "command")]
        [InputDefault("Enter", eInputLevel.Minimum)]
        public void ToolCommit()
        {
            // The Enter commands send a key-up event to the active view, so the tool commits just
            // as if the view itself had received the key.
            if (ImageViewport.ActiveView != null)
                ImageViewport.ActiveView.KeyUpEvent(global::Core.CoreOS.Input.Key.Enter, 0);
        }

        [Function("tool_commit_enter", "", "tool commit", "command")]
        [InputDefault("KeypadEnter", eInputLevel.Minimum)]
        public void ToolCommitKeypad()
        {
            if (ImageViewport.ActiveView != null)
                ImageViewport.ActiveView.KeyUpEvent(global::Core.CoreOS.Input.Key.Keypad_Enter, 0);
        }
#endregion
        #region Bookmarks
        [Function("set_bookmark", "", "Set a bookmark", "function")]
        public ImageEditorBookmark SetBookmark()
        {
            // Captures the focused gadget (falling back to the active window), this editor as
            // owner, the sprite id (null when no sprite) and the selected frame.
            ImageEditorBookmark _bookmark = new ImageEditorBookmark();
            _bookmark._gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow;
            _bookmark._owner = this; 						// who's bookmarking?
            _bookmark._resId = SpriteResource?.id;
            _bookmark._frameId = Gallery.SelectedFrame;

            return _bookmark;
        }

        /// <summary>
        /// Resolves a bookmark in three ways: in this editor it selects the frame; in another open
        /// editor it activates that tab and forwards the bookmark there before this instance
        /// deactivates; otherwise it opens a new editor for the sprite and reenters itself. In the
        /// last two cases, update_bookmark is then issued with the redirected bookmark.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            ImageEditorBookmark _imgEditBookmark = _bookmark as ImageEditorBookmark;

            if (_imgEditBookmark is null)
                return;

            if (SpriteResource != null && SpriteResource.id == _imgEditBookmark._resId)
            {
                // Same-editor case: the frame is selected and the method returns, so the nested
                // calls made by the other branches end here without issuing update_bookmark.
                Gallery.SelectFrame(_imgEditBookmark._frameId, true);
                return;
            }
            else
            {
                // The bookmark's gadget and owner are rewritten to the existing editor's tab
                // before forwarding, so the later update_bookmark points at the live editor.
                if (OpenImageEditors.TryGetValue(_imgEditBookmark._resId, out ImageEditorModule inst))
                {
                    inst.m_editorTab.ActivateTab();
                    _imgEditBookmark._gadget = inst.m_editorTab.TabPanel;
                    _imgEditBookmark._owner = inst.m_editorTab.Owner;
                    ((_imgEditBookmark._owner as ImageEditorModule)).GetBookmark(_imgEditBookmark);

                    PluginManager.DeactivatePlugin(GetType(), this);
                }
                else if (_imgEditBookmark._resId?.resource is GMSprite sprite)
                {
                    var workspaceTab = m_ide.WindowManager.OpenDesktopTab(sprite.name, true);
                    workspaceTab.TabControlGadget.ActivateTab(workspaceTab);
                    // The recursive call that follows finds SpriteResource matching and selects
                    // the bookmarked frame.
                    InitImageEditor(workspaceTab, sprite.id, _imgEditBookmark._frameId);
                    _imgEditBookmark._gadget = workspaceTab.TabPanel;
                    _imgEditBookmark._owner = this;
                    GetBookmark(_imgEditBookmark);
                }
                else
                {
                    // The bookmark's sprite is neither open nor resolvable, so this instance
                    // deactivates and no update is issued.
                    PluginManager.DeactivatePlugin(GetType(), this);
                    return;
                }
            }

            Command.execute("update_bookmark", _imgEditBookmark);
        }
        #endregion
    }
}
