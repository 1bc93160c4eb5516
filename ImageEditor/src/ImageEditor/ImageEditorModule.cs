/*
 * Hosts one image editor per bitmap sprite inside an IDE tab. Initialise reads its launch
 * parameter, which is a saved layout node, a bookmark, or a resource or selection with an optional
 * frame index. It then either brings forward an editor already listed in the static
 * OpenImageEditors map or builds a new one through InitImageEditor. That method wires the gallery,
 * toolbox, viewport, layers panel, data manager, selection, status bar, effect manager and menus,
 * then leaves the instance loading; EditorWindow_Process polls each frame until the data is loaded
 * and then registers the menu bar and shortcuts. Shortcuts, menus and plugin commands route by the
 * tracked focus region. Bitmap edits are snapshotted by BeginBitmapEdit and become undoable groups
 * in DoCommitBitmapEdit; closing the tab settles pending tool work, unhooks callbacks, cancels
 * this editor's undo entries and tears everything down.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Collections.Generic;

using Core.CoreOS.Input;
using Core.CoreOS.FileAPI;
using Core.CoreOS.System;

using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.Plugins.ImageEditor.UI;
using SolbeTec.Inspector;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

using CorePlugins.Attributes;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.Gadgets;
using SolbeTec.Plugins.ImageEditor.Utilities;
using SolbeTec.Plugins.SpriteEditor.Resize;
using SolbeTec.Plugins.ImageEditor.Tools;

namespace SolbeTec.Plugins.ImageEditor
{
    /// <summary>
    /// The module attribute exposes this class to the plugin system; each launch gets a fresh
    /// instance, which either becomes an editor in Initialise or deactivates itself through the
    /// resource editor manager.
    /// </summary>
    [global::CorePlugins.Attributes.Module( "Image Editor", "Allows you to edit a sprite")]
    public class ImageEditorModule : IProvideIDE, IDisposable, IShortcutContext, IImageEditor, IResourceEditor
    {
        /// <summary>
        /// Timeline gadget that owns the selected frame index (SelectedFrame and SelectedFrames)
        /// read by most frame-based commands; it is nulled in EditorTabCloseCallback, so it is
        /// usable only between InitImageEditor and the tab closing.
        /// </summary>
        public ImageEditorImageGallery      Gallery;
        /// <summary>
        /// Holds the per-frame, per-layer image data of SpriteResource; its IsLoaded result ends
        /// the loading state, and SetDirty records which frame, layer and region changed.
        /// </summary>
        public ImageDataManager             ImageManager;
        /// <summary>
        /// Paint views of the editor; preview begin/update/end, brush texture, split views and
        /// centring all pass through this object.
        /// </summary>
        public ImageView                    ImageViewport;
        /// <summary>
        /// Created with the IDE toolbar panel in InitImageEditor; its begin/end use events toggle
        /// pinch-to-zoom on the current pan area.
        /// </summary>
        public Toolbox                      ToolBox { get; private set; }
        public ImageSelection               Selection;              // the selection state/logic for this editor instance
        public InfoBar                      StatusBar;
        public LayersPanel                  LayerView;
        public EffectManager                EffectMan;              // manages image effects (blur/sharpen/noise etc)
        public SolbeTec.Plugins.ImageEditor.Utilities.ImageFileImport ImageImporter; // utility object to handle importing frames/strips from disc or clipboard


        // editor window state
        private ModulePackage               m_ide;
        /// <summary>
        /// Assign through the EditorTab property rather than this field, so the tab-rename listener
        /// moves with the tab; the close and bookmark paths read the field directly.
        /// </summary>
        private TabItem                     m_editorTab;            // the container tab
        /// <summary>
        /// The "client_panel" gadget found inside the created ImageEditorWindow layout; used as the
        /// root for gadget lookups, dialogs, menu focus and keyboard focus.
        /// </summary>
        private GUIBase                     m_editorWindow;         // the main panel
        private MenuBar                     m_menuBar;              // main menu (to be registered with IDE)
        /// <summary>
        /// Resize dialog bound to SpriteResource; created in InitImageEditor, refreshed when the
        /// sprite's width, height or frames change, and closed when the tab closes.
        /// </summary>
        private SpriteResizeDialog          m_spriteResizeDialog;
        /// <summary>
        /// Found by name in the layout and may be absent; LoadingUpdate destroys and nulls it once
        /// the image data is loaded.
        /// </summary>
        private GUIBase                     m_loadingOverlay;       // loading screen GUI
        /// <summary>
        /// Set at the end of InitImageEditor; Tick returns early until then because it calls into
        /// the gallery, viewport, effect manager and status bar.
        /// </summary>
        private bool                        m_bInitialised = false; // do extra initialisation once
        /// <summary>
        /// Set as the last step of EditorTabCloseCallback.
        /// </summary>
        private bool                        m_bDestroyed = false;
        /// <summary>
        /// Set at the start of EditorTabCloseCallback; DoCommitBitmapEdit and CommitOnRun check it
        /// so no bitmap commit is recorded while the editor is tearing down.
        /// </summary>
        private bool                        m_bClosing = false;
        /// <summary>
        /// Compared each frame with the window manager's active gadget, so UpdateFocusGadget walks
        /// the gadget tree only when focus has moved.
        /// </summary>
        private GUIBase                     m_activeGadget = null;  // the farthest gadget down the tree which has focus

        // layout names of gadgets we need to talk to
        private const string                kTimelineGadgetName = "timeline_cell";
        /// <summary>
        /// This and the timeline name are also used to find the drop-target panels inside
        /// main_grid; they must match the names in the ImageEditorWindow layout or focus routing
        /// and file drops stop working.
        /// </summary>
        private const string                kImageAreaGadgetName = "image_cell";
        /// <summary>
        /// Unlike the timeline and image names, this one is matched against the parent grid's
        /// LayoutID, not the focused gadget's own.
        /// </summary>
        private const string                kLayersPanelGadgetName = "layers_panel";


        /// <summary>
        /// Static and shared by every editor instance; set in PluginInitialised and replaced in
        /// OnPrefsChange whenever an image editor preference changes.
        /// </summary>
        public static ImageEditorSettings   PrefSettings { get; private set; }
        /// <summary>
        /// Same value as the internal ModulePackage property below.
        /// </summary>
        public ModulePackage                Package  { get { return m_ide; } }

        /// <summary>
        /// The setter unhooks the rename listener from the old tab's label gadget and hooks it onto
        /// the new one; assigning the tab it already holds does nothing, so the listener is not
        /// added twice.
        /// </summary>
        private TabItem EditorTab
        {
            get { return m_editorTab; }
            set
            {
                // The identity check keeps a repeated assignment of the same tab from adding a
                // second OnEditComplete listener.
                if (m_editorTab != value)
                {
                    if (m_editorTab != null && m_editorTab.LabelGadget != null)
                    {
                        m_editorTab.LabelGadget.OnEditComplete.Remove(ImageEditor_TabRenamed);
                    }

                    m_editorTab = value;

                    if (m_editorTab != null && m_editorTab.LabelGadget != null)
                    {
                        m_editorTab.LabelGadget.OnEditComplete.DoEveryTime(ImageEditor_TabRenamed);
                    }
                }
            }
        }

        /// <summary>
        /// Set in InitImageEditor and cleared on close or configuration reload; many callbacks and
        /// commands check it for null before using it.
        /// </summary>
        public GMSprite SpriteResource { get; private set; }

        /// <summary>
        /// The initialiser runs at construction, so each instance takes the next value of the
        /// static counter ms_nextId: the first instance gets 0, the second 1, and so on.
        /// </summary>
        public int id { get; private set; } = ms_nextId++;  // we need to uniquely identify instances for things like registering settings

        // IResourceEditor interface:
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            // Returns at most one resource, the frame selected in the gallery, and an empty array
            // when there is no sprite, no gallery, no frames or a negative selection. Example:
            // with 3 frames and SelectedFrame 5, the gallery is first moved to frame 2 and
            // frames[2] is returned.
            GMSpriteFrame[] ret = null;
            if( SpriteResource?.frames != null && Gallery != null )
            {
                // SelectedFrame can be out of sync with the actually selected frame, if for example when using multiselections on layers
                // lets check against the selected frame index
                // if its out of alignment, first synch up to something valid
                // once this function knows the frame is valid, we can use SelectedFrame as expected
                if( Gallery.SelectedFrame >= SpriteResource.frames.Count && SpriteResource.frames.Count > 0 )
                {
                    // Clamps the gallery selection to the last existing frame before it is used as
                    // an index below.
                    Gallery.SelectFrame( SpriteResource.frames.Count - 1, false );
                }


                // Now we know the sprite is within range, use the selected frame to determine what to return
                if( Gallery.SelectedFrame >= 0 && SpriteResource.frames.Count > 0 )
                {
                    ret = new GMSpriteFrame[ 1];
                    ret[ 0 ] = SpriteResource.frames[ Gallery.SelectedFrame ];
                }
            }


            // Callers get an empty array instead of null when nothing is selected.
            if( ret == null )
            {
                ret = new GMSpriteFrame[ 0];
            }

            return ret;
        }
		
		
		//
		// Image Editor - shared commands (also used as script functions)
		//
		// Note:	Please when adding new commands, add to this list the code, name and short description; then
		// 			add a declaration above the implementation (where the other functions are)
		//
		//	code		name							description
		//	---		--------------------			---------------------------------------------
		//	BGN		is_open_in_image_editor			is the given sprite open in this image editor
   // CI     open_image_editor               open image editor
		//	END
		
		
		public string OpenCommand { get { return "open_image_editor"; } }

        #region // PUBLIC PROPERTIES

        /// <summary>
        /// Reads the gallery's playback state, so it is only valid while Gallery is set.
        /// </summary>
        public bool IsAnimating
        {
            get
            {
                return Gallery.IsAnimPlaying();
            }
        }

        internal ModulePackage ModulePackage { get { return m_ide; } }
        internal GUIBase EditorWindow { get { return m_editorWindow; } }
        public IWindowInterface EditorWindowManager { get { return m_ide.WindowManager; } }

        #endregion

        /// <summary>
        /// indicates whether the given resource is currently being saved
        /// </summary>
        /// <param name="_res">the resource</param>
        /// <returns></returns>
        static private bool IsResourceSaving( ResourceBase _res )
        {
            // Linear search of the static list of sprites being saved; InitImageEditor uses the
            // answer to decide whether loading must wait for the save to finish.
            return m_savingResources.Contains<ResourceBase>( _res );
        }

        //
        // IImageEditor interface
        //
        public Colour BrushDisplayColour { get { return GetDrawColour( m_currentColourIndex ); } }


        #region // STANDARD IDE INTERFACE - Initialisation

        // we can't auto-initialise, since this module is dependant on parameters being passed
        public void Initialise( ModulePackage _ide )
        {
            // Stored before the parameters are parsed so every branch, including the deactivation
            // at the end, can reach the window manager.
            m_ide = _ide;
            // Stays false unless a new editor is built or a layout restore is scheduled; a false
            // value at the end deactivates this module instance.
            bool bOpened = false;

            // parse parameters
            if( _ide.Params != null && _ide.Params.Length > 0 )
            {
                // A layout node comes from a previous SaveProjectLayout, which wrote an
                // ImageEditor element holding the sprite name and frame.
                if( _ide.Params[ 0] is XmlNode )
                {
                    bOpened = LoadProjectLayout( _ide.Params[ 0] as XmlNode );
                }
                else if( _ide.Params[ 0] is ImageEditorBookmark )
                {
                    // The bookmark path returns at once, because GetBookmark deactivates this
                    // instance itself when it hands off to another editor or finds no sprite.
                    GetBookmark( _ide.Params[ 0] as ImageEditorBookmark );
                    return;
                }
                else
                {
                    // The first parameter may be a list of selected resources, whose first entry
                    // is used, or a single sprite.
                    IReadOnlyList<ResourceBase> selected = _ide.Params[ 0] as IReadOnlyList<ResourceBase>;
                    GMSprite sprite = _ide.Params[ 0] as GMSprite;
                    if( selected != null )
                    {
                        // Only the first selected resource is opened, and the list must hold at
                        // least one entry.
                        sprite = selected[ 0] as GMSprite;
                    }

                    // -1 means no frame was requested: an existing editor then keeps its current
                    // frame, and a new editor opens at frame 0 through Math.Max below.
                    int selectFrame = -1;
                    if( _ide.Params.Length > 1 && _ide.Params[ 1] is int )
                    {
                        selectFrame = (int)_ide.Params[ 1];
                    }

                    // Exact type test: when a frame resource was passed, its parent sprite is
                    // opened instead.
                    if( sprite != null && sprite.GetType() == typeof( GMSpriteFrame ) )
                    {
                        sprite = sprite.parent as GMSprite;
                    }

                    if( sprite != null )
                    {
                        ImageEditorModule instance;
                        // One editor per sprite: a sprite already in OpenImageEditors is brought
                        // forward rather than opened again.
                        if( OpenImageEditors.TryGetValue( sprite, out instance ) )
                        {
                            // bOpened stays false in this branch, so this fresh instance
                            // deactivates at the end while the existing editor carries on.
                            instance.m_editorTab.ActivateTab();  // instance already exists for this resource, just bring it forwards

                            if( selectFrame > -1 )
                            {
                                instance.Gallery.SetSelectedFrame( selectFrame );
                            }
                        }
                        else
                        {
                            GMSprite cur =  sprite;
                            // Only bitmap-type sprites are opened here; any other type leaves
                            // bOpened false and the instance deactivates.
                            if( cur == null || cur.type == eGMSpriteType.Bitmap )
                            {
                                bOpened = true;

                                string name = sprite.name;
                                TabItem tab = m_ide.WindowManager.OpenDesktopTab( name, true );

                                // Math.Max turns the "no frame" value into frame 0: -1 gives 0,
                                // while 3 stays 3.
                                InitImageEditor( tab, sprite, Math.Max( 0, selectFrame ) );
                            }
                        }
                    }
                }
            }

            if( !bOpened )
            {
                // An instance that did not become an editor removes itself from the resource
                // editor manager.
                PluginManager.ResourceEditorManager.DeactivateModule( typeof( ImageEditorModule ), this );
            }
        }

		
		
		/// <summary>
		/// Script-callable query; it compares the argument with the current sprite, so after close,
		/// when SpriteResource is null, a non-null sprite gives false.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction( "is_open_in_image_editor", "", "is the given sprite open in this image editor?", "command")]
		public bool IsOpenInThisEditor( GMSprite _id )
		{
			return SpriteResource == _id;
		}
		
		[global::CorePlugins.Attributes.PluginFunction( "open_image_editor_resize", "", "open the resize dialog for this sprite in the image editor", "command")]
        public void OpenImageEditorResize( GMSprite _id, bool _allowCancel, bool allowChangeSize )
		{
			// Acts only in the editor that owns the sprite, and brings its tab forward before the
			// dialog opens so the dialog appears over it.
			if( IsOpenInThisEditor( _id ) )
			{
				EditorTab.ActivateTab();
				OpenResizeDialog( _allowCancel, allowChangeSize );
			}
		}

        /// <summary>
        /// Runs once when the plugin loads: registers the settings type, builds the shared
        /// background texture, subscribes to preference changes and sets up tool preferences;
        /// Unload reverses the registration and the subscription.
        /// </summary>
        public static void PluginInitialised()
        {
            PreferencesManager.Register( typeof( ImageEditorSettings ) );
            PrefSettings = PreferencesManager.Get<ImageEditorSettings>();

            // Colours are converted to packed ints; the last argument is true only when the
            // single-colour background style is selected.
            GalleryFrame.InitBGTexture(
                ImageUtils.ColourToInt( PrefSettings.ImageBGColour1 ),
                ImageUtils.ColourToInt( PrefSettings.ImageBGColour2 ),
                PrefSettings.ImageBGBlockSize,
                PrefSettings.ImageBGStyle == ImageEditorSettings.eImageBGStyle.SingleColour
                    );

            // The handler is static, so it stays subscribed for the plugin's lifetime until Unload
            // removes it.
            PreferencesManager.OnChange.DoEveryTime( OnPrefsChange );

            // Tool preference setup is done over every tool found in this assembly.
            Toolbox.InitToolPreferencesInAssembly( typeof( ImageEditorModule ).Assembly );
        }

        public static void Unload()
        {
            SolbeTec.Core.Utils.Preferences.PreferencesManager.Unregister( typeof( ImageEditorSettings ) );
            // The explicit cast picks the same delegate type that was registered, so Remove finds
            // the subscription added in PluginInitialised.
            SolbeTec.Core.Utils.Preferences.PreferencesManager.OnChange.Remove( (SolbeTec.Core.Utils.Preferences.PreferencesManager.PreferenceChangeEvent)OnPrefsChange );
        }

        public delegate void SettingsChanged();
        /// <summary>
        /// Static weak event thrown after the image editor preferences have been reloaded, so open
        /// editors and tools can refresh.
        /// </summary>
        public static           WeakEventStruct<SettingsChanged> OnSettingsChanged = new WeakEventStruct<SettingsChanged>();
		
		// delegate type for when the display of the grid overlay in all image editors is toggled
        public delegate void GridDisplayPrefChanged( bool _bDisplayGrid );
        public static WeakEventStruct<GridDisplayPrefChanged> OnDisplayGridPrefChanged = new WeakEventStruct<GridDisplayPrefChanged>();

        /// <summary>
        /// Reacts only when some changed setting name contains "Image Editor"; it then reloads all
        /// settings at once and rebuilds the background texture. Example: a change list holding
        /// only unrelated names does nothing.
        /// </summary>
        static private void OnPrefsChange( List<string> _settings )
        {
            if( _settings.Any( _s => _s.Contains( "Image Editor" ) ) )
            {
                // don't bother parsing the list, just pull them all
                PrefSettings = PreferencesManager.Get<ImageEditorSettings>();

                GalleryFrame.InitBGTexture(
                    ImageUtils.ColourToInt( PrefSettings.ImageBGColour1 ),
                    ImageUtils.ColourToInt( PrefSettings.ImageBGColour2 ),
                    PrefSettings.ImageBGBlockSize,
                    PrefSettings.ImageBGStyle == ImageEditorSettings.eImageBGStyle.SingleColour
                        );

                // The listener check avoids throwing the event when nobody is subscribed.
                if( OnSettingsChanged.HasListeners ) { OnSettingsChanged.Throw(); }
            }
        }

        /// <summary>
        /// Builds a full editor in a fixed order: the tab and sprite are bound, the sprite gets at
        /// least one frame, the layout is created, gadgets are created and initialised in
        /// dependency order, menus are built before the effect manager needs their effects entry,
        /// and data is loaded. Only then are listeners attached and the loading state set, so no
        /// events arrive before the listeners exist.
        /// </summary>
        private void InitImageEditor( SolbeTec.GUI.Gadgets.TabItem _tab, GMSprite _id, int _frameIndex )
        {
            // Goes through the property so the tab-rename listener is attached.
            EditorTab = _tab;

            // big button - click to open properties
            if( EditorTab != null )
            {
                // Pressing the tab's button sends the sprite to the inspector through
                // EditorTab_ButtonStateChange.
                EditorTab.OnButtonStateChange.DoEveryTime( EditorTab_ButtonStateChange );
            }

            SpriteResource = _id;

            // test to see if the id is an embedded frame resource rather than a sprite resource,
            // and thus GetType didn't work
            if( SpriteResource == null )
            {
                GMSprite prt = _id.parent as GMSprite;

                if( prt != null )
                {
                    SpriteResource = prt;
                    _id = prt;
                }
            }

            if( SpriteResource == null )
            {
                // Without a sprite nothing else is built, and the tab is left as it is.
                return;
            }

            _tab.SetResource( SpriteResource );
            // The tab shows the sprite name; later renames update it through
            // ResourceChangedCallback.
            _tab.Label = SpriteResource.name;

            // having no frames is no good. bring in a blank frame to work on
            if( SpriteResource.frames == null || !SpriteResource.frames.Any() )
            {
                // A sprite without frames gets one blank frame, so the gallery and data manager
                // always have a frame 0 to select.
                SpriteResource.adapter<GMSpriteAdapter>().AddFrame();
            }

            // The change watcher and the delete handler are both removed again in
            // ClearResourceCallbacks.
            SpriteResource.StartWatchingForChange( ResourceChangedCallback );
            SpriteResource.OnDeleted += ResourceDeletedCallback;

            m_spriteResizeDialog = new SpriteResizeDialog( this.ModulePackage.WindowManager, SpriteResource );
            // Automatic masking stays paused while this tab is active; EditorWindow_Process
            // resumes it when the tab is disabled and pauses it again when the tab comes back.
            SpriteResource.adapter< GMSpriteAdapter>( ).PauseAutomaticMask();  // since we're manually managing masks

            // All teardown happens in EditorTabCloseCallback, driven by the tab's destruction.
            EditorTab.OnDestroyed.DoEveryTime( EditorTabCloseCallback );

            // Dictionary.Add throws on a duplicate key, so a sprite can be registered by one live
            // editor at a time; Initialise and GetBookmark look here to reuse that editor.
            OpenImageEditors.Add( _id, this );

            // The first gadget of the created layout is the editor's outer panel; "client_panel"
            // inside it becomes the root for everything else.
            GUIBase gad = m_ide.WindowManager.CreateLayout( "ImageEditorWindow" )[ 0 ] as GUIBase;

            m_editorWindow = gad.FindGadget<GUIBase>( "client_panel" );
			             
            _tab.AddChildGadget( gad, true );
            	
            // setup loading overlay
            m_loadingOverlay = gad.FindGadget( "loading_overlay" ); // since it's not a required element, not checking for existence
            // The overlay is set to handle mouse events while it is shown; LoadingUpdate destroys
            // it once the data is loaded.
            if( m_loadingOverlay != null )
            {
                m_loadingOverlay.HandleMouseEvents = true;
            }


            // register callbacks
            ProjectLayout.RegisterForSave( m_editorWindow, this, SaveProjectLayout, OpenCommand );  // enable re-opening this editor in the same state on subsequent IDE opens
            // Registers this editor's bookmark type under the open command; Initialise accepts an
            // ImageEditorBookmark parameter and hands it to GetBookmark.
            Command.execute( "register_bookmark_type", this, OpenCommand );

            // setup toolbar
            StackPanel tbar = new StackPanel();
            tbar.StyleName = "image_editor_ide_toolbar";
            // The toolbar panel is registered with the IDE here and removed with RemoveToolbar
            // when the tab closes.
            m_ide.WindowManager.RegisterToolbar( tbar );
            
            // initialise gadgets
            Gallery = new ImageEditorImageGallery( this );
            // The toolbox fills the toolbar panel created above; its begin/end use events drive
            // pinch-to-zoom on the current pan area.
            ToolBox = new Toolbox( this, tbar );
            ToolBox.OnToolBeginUse += OnToolBeginUse;
            ToolBox.OnToolEndUse += OnToolEndUse;
            ImageViewport = new ImageView( this );
            LayerView = new LayersPanel( this );


            // Created before the gadgets are initialised, but its data is loaded only after the
            // deferred-save check further down.
            ImageManager = new ImageDataManager( this, SpriteResource );

            // initialise and link gadgets

            Gallery.Initialise( m_editorWindow.FindGadget( kTimelineGadgetName ), "ImageEditorTimeline" );
            ImageViewport.Initialise( m_editorWindow );
			// The zoom widget's shortcuts are rebound as module shortcuts of this editor.
			ImageViewport.FocusedView.ZoomWidget.ConvertGadgetShortcutsToModuleShortcuts( this );

            GUIBase status = gad.FindGadget( "editor_status_bar" );
            StatusBar = new InfoBar( this );
            // The status bar is looked up in the outer layout gadget rather than in the client
            // panel.
            StatusBar.Initialise( status, SpriteResource );

            ToolBox.Initialise( m_editorWindow );
            // The layers panel takes the toolbox, so the toolbox is initialised first.
            LayerView.Initialise( m_editorWindow, ToolBox );

            // The selection works against the viewport, so it is created after ImageViewport has
            // been initialised.
            Selection = new ImageSelection( this, ImageViewport );

            // The registration is kept so EditorTabCloseCallback can stop per-frame processing
            // before the subsystems are nulled.
            m_registration_EditorWindow_Process = WindowManager.OnProcess.DoEveryTime( EditorWindow_Process );

            // Must run before EffectMan.Initialise, which takes the effects menu entry that
            // SetupMenuEntries stores.
            SetupMenuEntries();


            // are we saving this resource given to us? (can happen if someone doesn't wait for the save to complete)
            // if so, defer the loading of the resource until save is complete to avoid corruption sanity errors
            m_bDeferredImageLoad = false;
            // When a save of this sprite is still in progress, DeferredLoadImageData finishes the
            // image load once OnResourceSaveComplete reports that sprite.
            if( IsResourceSaving( SpriteResource ) )
            {
                m_bDeferredImageLoad = true;
                OnResourceSaveComplete.DoEveryTime( DeferredLoadImageData );
            }

            // initialise data by loading from disk
            ImageManager.LoadImageData();

            // load the layers
            LayerView.SetResource( _id );

            // select a frame of the timeline control - after importing images, since we need to use the instance of image layer, and not the static version (so they're automatically managed)
            Gallery.SetResource( SpriteResource, _frameIndex );
            
            // set up effect manager
            EffectMan = new EffectManager( this );
            // Takes the effects menu bar entry found by SetupMenuEntries.
            EffectMan.Initialise( m_MenuBar_effects );
            
            // Used by file drops and by the import dialog.
            ImageImporter = new SolbeTec.Plugins.ImageEditor.Utilities.ImageFileImport( this, SpriteResource );

            // From here on Tick runs its per-frame work.
            m_bInitialised = true;
            m_ide.WindowManager.SetFocus( m_editorWindow );

            // auto update colours - this must come after 'initialise', as the inital colour set can cause an empty image to be loaded
            OnToolColourChange.DoEveryTime( ( Colour _colour, int _index, bool _bRecordHistory ) =>
            {
                // Each colour change is forwarded to the active tool with the colour index that
                // SetDrawColour passed.
                if( ToolBox.ActiveTool != null )
                {
                    ToolBox.ActiveTool.OnColourUpdated( _colour, _index );
                }
            } );

            // ensure we receive item drop events over the main panels
            SolbeTec.GUI.Gadgets.Grid mainGrid = m_editorWindow.FindGadget< SolbeTec.GUI.Gadgets.Grid>( "main_grid" );
            // main_grid may be absent, but when it exists both the timeline and image panels are
            // expected inside it.
            if( mainGrid != null )
            {
                GUIBase timelinePanel = mainGrid.FindGadget( kTimelineGadgetName );
                GUIBase imagePanel = mainGrid.FindGadget( kImageAreaGadgetName );

                // Both panels send OS drag-and-drop events to the same handler, so files dropped
                // on either are imported.
                timelinePanel.OnOSDnd.DoEveryTime( OnOsDndEvent );
                imagePanel.OnOSDnd.DoEveryTime( OnOsDndEvent );
            }

            // set loading state - we specifically want to do it after initialising to guarantee that no events are generated before we set up the listeners
            IsLoading = true;
            // The menu bar is kept deactivated while loading; LoadingUpdate registers it with the
            // IDE once data is loaded.
            m_menuBar.Deactivated = true; // don't want the menu's updating the app gadget while we're loading
        }

        /// <summary>
        /// Only a press inspects the sprite; a release does nothing.
        /// </summary>
        private void EditorTab_ButtonStateChange( bool _pressed )
        {
            // if we're being selected, it indicates we want to inspect this resource
            if( _pressed && SpriteResource != null )
            {
                InspectorManager.InspectSingle( SpriteResource );
            }
        }

        private void OnOsDndEvent( eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames )
        {
            // currently just importing any project resources we can find on top of the image editor
            // ideally we should find a way to give the user more control

            switch( _type )
            {
                // Only the Drop event acts; other drag events such as enter or hover fall through
                // and do nothing.
                case eOSDndEventType.Drop:
                    ImageImporter.ImportImageFiles( _filenames, false );
                    break;
            }
        }

        /// <summary>
        /// An empty list does nothing. The resize helper gets true as its second argument only when
        /// the sprite has no frames; when it returns false, the files are appended here directly,
        /// the gallery is refreshed and the sprite is saved.
        /// </summary>
        public void AddImageFiles( IReadOnlyList<string> _filenames )
        {
            if( _filenames.Count() > 0 )
            {
                // drag image onto empty sprite should avoid adding the images with the dialog		
                Dictionary<string, TelvoTia> yyImages;
                if( !AddImagesWithResizeDialog( _filenames, SpriteResource.frames.Count == 0, out yyImages ) )
                {
                    SpriteResource.adapter<GMSpriteAdapter>().AddImages( _filenames );

                    // update the gallery display, and select the first new frame
                    Gallery.RefreshFrames( -1 );

                    // save project to make sure 'CurrentEditFrame' is written to disk
                    IDE.SaveSelectedResources( new List<ResourceBase>() { SpriteResource } );
                }
            }
        }

        /// <summary>
        /// Passes the resize helper two callbacks: one that reopens the resize dialog and reports
        /// whether it is showing, and one that saves the sprite once the dialog is finished.
        /// </summary>
        private bool AddImagesWithResizeDialog( IReadOnlyList<string> _filenames, bool _import, out Dictionary<string, TelvoTia> _yyImages )
        {
            // Any open resize dialog is closed first; it then reopens with cancel allowed unless
            // importing and size change allowed only when importing. For example, _import true
            // gives OpenResizeDialog(false, true).
            return SpriteResizeHelper.AddImagesWithResizeDialog( SpriteResource, m_spriteResizeDialog, _filenames, _import,
                () => { if( m_spriteResizeDialog.IsOpen ) { m_spriteResizeDialog.Close(); }; OpenResizeDialog( !_import, _import ); return m_spriteResizeDialog.IsOpen; },
                () =>
                {
                    // save project to make sure 'CurrentEditFrame' is written to disk

                    // deferred closure can happen if reloading the project, resize dialog isn't modal
                    if( disposed || m_editorWindow == null || m_editorWindow.Destroyed || SpriteResource == null )
                    {
                        // The dialog is not modal, so this callback can run after the editor was
                        // disposed, its window destroyed or its sprite cleared; in any of those
                        // cases no save is requested.
                        return;
                    }

                    IDE.SaveSelectedResources( new List<ResourceBase>() { SpriteResource } );
                }, out _yyImages );
        }

        /// <summary>
        /// Acts only while a deferred load is pending and the saved sprite is this editor's own.
        /// </summary>
        private void DeferredLoadImageData( GMSprite _savedResId )
        {
            if( m_bDeferredImageLoad && SpriteResource != null && SpriteResource == _savedResId )
            {
                // Unsubscribing first makes the handler one-shot, so later saves of the same
                // sprite do not reload the data.
                OnResourceSaveComplete.Remove( DeferredLoadImageData );
                m_bDeferredImageLoad = false;

                ImageData data = ImageManager.GetImageData();
                if( data != null )
                {
                    data.DoDeferredLoad();
                }
            }
        }

        /// <summary>
        /// Per-instance weak event thrown by SetDrawColour; its listeners are cleared when the tab
        /// closes.
        /// </summary>
        public WeakEventStruct<ToolColourChange> OnToolColourChange = new WeakEventStruct<ToolColourChange>();

        /// <summary>
        /// SetDrawColour passes the colour index, 0 or 1, as the second argument.
        /// </summary>
        public delegate void ToolColourChange( Colour _colour, int _buttons, bool _bRecordHistory );  // delegate type for when the drawing colour is changed

        #endregion

        #region // PROCESSING

        // tracks which region of the editor holds the focus
        enum eFocusRegion
        {
            /// <summary>
            /// None is only a working value in UpdateFocusGadget; the walk there never stores it
            /// into m_focusRegion.
            /// </summary>
            None,
            TimelinePanel,
            ToolPanel,
            PaintPanel,
            LayersPanel,
        };

        /// <summary>
        /// The paint area is assumed until focus moves, and it is restored each time the tab is
        /// re-enabled.
        /// </summary>
        eFocusRegion m_focusRegion = eFocusRegion.PaintPanel;
        /// <summary>
        /// The previous frame's enabled state, used to detect the moments the tab is switched on or
        /// off.
        /// </summary>
        bool m_bTabEnabled = true;

        /// <summary>
        /// Read by SetBrush to decide whether selecting a brush switches to the brush tool;
        /// MakeBrushFromSelection turns it off around its own brush creation.
        /// </summary>
        public bool SwitchToPaintbrushOnBrushSelect = true;

        /// <summary>
        /// Runs every frame through the window manager's process event. While the tab is enabled it
        /// either polls loading or runs each subsystem's per-frame work. On the frame the tab
        /// becomes disabled it flushes the data manager once, drops any key repeat and resumes
        /// masking and icon updates. On the frame it becomes enabled again it restores focus and
        /// pauses masking.
        /// </summary>
        void EditorWindow_Process( TimeSpan _deltatime )
        {
            if( !m_editorTab.TabPanel.Disabled )
            {
                if( !m_bTabEnabled )
                {
                    // tab switched on
                    m_focusRegion = eFocusRegion.PaintPanel;
                    PaintPanel viewport = ImageViewport.ActiveView;
                    // Re-activating a tab whose workspace view was active gives keyboard focus
                    // back to the paint panel.
                    if( viewport != null ) m_ide.WindowManager.SetFocus( viewport ); // make sure re-activating a tab that had our workspace tab active gives focus to the 'paintpanel'
                    SpriteResource?.adapter< GMSpriteAdapter>( )?.PauseAutomaticMask();
                }

                if( IsLoading )
                {
                    // While loading, only the loading check runs; none of the subsystems are
                    // processed.
                    LoadingUpdate( _deltatime );
                }
                else
                {
                    // The data manager and status bar take elapsed seconds as a float, while the
                    // effect manager and gallery take the raw TimeSpan.
                    ImageManager.Process( (float)_deltatime.TotalSeconds );
                    EffectMan.Process( _deltatime );
                    Gallery.ProcessEvent( _deltatime );
                    StatusBar.Process( (float)_deltatime.TotalSeconds );
                    UpdateFocusGadget();
                    ToolBox.Process();
                    LayerView.Process();

                    // A key repeater stays alive while its key is held and is dropped on the first
                    // frame the key is up.
                    if( m_keyRepeater != null )
                    {
                        bool stillTicking = m_keyRepeater.Update( _deltatime );
                        if( !stillTicking )
                        {
                            m_keyRepeater = null;
                        }
                    }
                }
            }
            else
            {
                if( m_bTabEnabled )
                {
                    // tab switched off
                    ImageManager.Process( (float)_deltatime.TotalSeconds );
                    // The held key is forgotten so a repeat cannot fire into a hidden tab.
                    m_keyRepeater = null;
                    SpriteResource?.adapter< GMSpriteAdapter>( )?.ResumeAutomaticMask();
                    // Pairs with the icon-update suspension flag, so the resume command is sent
                    // only when updates were suspended.
                    ResumeIconUpdate();
                }
            }

            // Recorded after both branches, so the next frame compares against this frame's state.
            m_bTabEnabled = !m_editorTab.TabPanel.Disabled;
        }

        /// <summary>
        /// Once the data is loaded, the overlay is removed, the menu bar is registered, the loading
        /// flag is cleared and shortcuts are registered. If the tab closes before this, m_shortcuts
        /// is still null and RemoveShortcuts returns at once.
        /// </summary>
        void LoadingUpdate( TimeSpan _deltatime )
        {
            if( ImageManager.IsLoaded() )
            {
                // data loading completed
                m_loadingOverlay?.Destroy();
                m_loadingOverlay = null;

                if( m_menuBar != null )
                {
                    m_ide.WindowManager.RegisterMenuBar( m_menuBar ); // register menu only when loaded
                }

                IsLoading = false;

                m_shortcuts = AddShortcuts();
            }
        }

        /// <summary>
        /// Keeps suspend and resume paired: repeated suspends send the suppress command once, and
        /// resume sends it only after a suspend.
        /// </summary>
        bool m_bIconUpdateSuspended = false;    // remembers whether we've turned off icon updates
        public void SuspendIconUpdate()
        {
            if( !m_bIconUpdateSuspended && SpriteResource != null )
            {
                m_bIconUpdateSuspended = true;

                // prevent main resource icon from updating, which will cause bitmap loads
                Command.execute( "suppress_icon_regen", SpriteResource, true );
            }
        }

        public void ResumeIconUpdate()
        {
            if( m_bIconUpdateSuspended && SpriteResource != null )
            {
                m_bIconUpdateSuspended = false;

                // reenable resource icon updates
                Command.execute( "suppress_icon_regen", SpriteResource, false );
            }
        }

        /// <summary>
        /// Climbs from the active gadget towards the root. At each step: a Grid parent with a child
        /// named after the timeline or image cell gives that region, a Grid parent named after the
        /// layers panel gives LayersPanel, and a StackPanel named "toolpanel_stack" gives
        /// ToolPanel. The first match wins, and with no match the previous region is kept. Example:
        /// a gadget inside image_cell gives PaintPanel.
        /// </summary>
        void UpdateFocusGadget()
        {
            // find the farthest gadget down the chain which still has focus
            GUIBase gad = m_ide.WindowManager.ActiveGadget;
            // Reference comparison: when focus has not moved, no walk is done.
            if( gad != m_activeGadget )
            {
                m_activeGadget = gad;

                // if a sub-region gadget, keep track
                if( m_activeGadget != null )
                {
                    GUIBase g = m_activeGadget;
                    while( g != null )
                    {
                        GUIBase parent = g.parent;
                        if( parent != null )
                        {
                            eFocusRegion f = eFocusRegion.None;

                            // When the parent is a Grid and the child has a LayoutID, only the
                            // child's name is tested at this step; the layers-panel test on the
                            // parent's name is reached only for Grid parents whose child has no
                            // LayoutID.
                            if( parent is Grid && g.LayoutID != null )
                            {
                                // note; FindGadget fails with monodevelop 4.3.5.1, So we're using names to discriminate for now..
                                string name = g.LayoutID.Name;

                                if( name == kTimelineGadgetName )
                                {
                                    f = eFocusRegion.TimelinePanel;
                                }
                                else if( name == kImageAreaGadgetName )
                                {
                                    f = eFocusRegion.PaintPanel;
                                }
                            }
                            else if( parent is Grid && parent.LayoutID != null )
                            {
                                // note; FindGadget fails with monodevelop 4.3.5.1, So we're using names to discriminate for now..
                                if( parent.LayoutID.Name == kLayersPanelGadgetName )
                                {
                                    f = eFocusRegion.LayersPanel;
                                }
                            }
                            else if( parent is StackPanel && parent.LayoutID != null )
                            {
                                // for now we only support a single toolbox, to add more you would extend this logic, match the layout ID to one of the viewports
                                if( parent.LayoutID.Name == "toolpanel_stack" )
                                {
                                    f = eFocusRegion.ToolPanel;
                                }
                            }

                            if( f != eFocusRegion.None )
                            {
                                m_focusRegion = f;

                                break;
                            }
                        }

                        g = parent;
                    }
                }
            }
        }

        #endregion



        #region // RESOURCE CHANGE CALLBACKS

        /// <summary>
        /// Reacts to the sprite's property changes by name; any property not listed is ignored.
        /// </summary>
        void ResourceChangedCallback( object _sender, string _property )
        {
            switch( _property )
            {
                case "name":
                    if( m_editorTab != null )
                    {
                        m_editorTab.Label = SpriteResource.name;
                    }

                    // The status bar is refreshed from the sprite even when the tab is gone.
                    StatusBar.UpdateFromResource( SpriteResource );
                    break;

                case "type":
                    // Non-bitmap sprites cannot stay in this editor, so the editor closes through
                    // the command system.
                    if( SpriteResource.type != eGMSpriteType.Bitmap ) // since FF and swf sprites don't stream, we need to just close. It's also possible this dll's code is still executing, but that's an extreme edge case
                    {
                        Command.execute_object( "close_image_editor", this );
                    }
                    break;

                case "height":
                case "width":
                    // The active tool's pending changes are discarded before the canvas size
                    // changes under it, then the resize dialog is refreshed for the new size.
                    ToolBox.ActiveTool?.DiscardChanges(); // it can be bad news to have anything lying around in the editor after we're pulling the rug out from underneath, the associated bitmaps and image effects are being invalidated, especially the BG4 bitmap for effects
                    m_spriteResizeDialog.UpdateResizeDialogSprite();
                    break;

                case "frames":
                    // A change in frame count also refreshes the resize dialog's view of the
                    // sprite.
                    m_spriteResizeDialog.UpdateResizeDialogSprite();
                    break;
            }
        }

        void ResourceDeletedCallback( object _sender )
        {
            // Only the deletion of this editor's own sprite closes the editor.
            if( _sender == SpriteResource )
            {
                Command.execute_object( "close_image_editor", this );
            }
        }

        /// <summary>
        /// Leaves the editor as it is when the configuration changes; the user reopens the image
        /// from the gallery if needed.
        /// </summary>
        void ConfigChangingCallback( string _newcfg, string _oldcfg )
        {
            // don't reload the image for the new config - it's easier not to manage it
            // user can edit the image again by selecting from the gallery at this point by double clicking
            //  OR
            // if the behaviour of the sprite switches back to static, and they're still in the image editor,
            // also don't reload
        }

        /// <summary>
        /// Callbacks are cleared while SpriteResource is still set, because ClearResourceCallbacks
        /// uses it; closing the tab then runs EditorTabCloseCallback with a null sprite, which
        /// skips the save and recomposite block.
        /// </summary>
        void ConfigChangedClearResource()
        {
            ClearResourceCallbacks();
            SpriteResource = null;
            m_editorTab.TabControlGadget.CloseTab( m_editorTab );
        }

        void ProjectReloaded( HashSet<ResourceBase> _changedResources, HashSet<ResourceBase> _changedResourceConfigHeirarchy )
        {
            // if resource is going to be reloaded, close, and then reopen after io is complete
            if( SpriteResource != null && _changedResourceConfigHeirarchy.Contains( SpriteResource ) )
            {
                // The sprite is captured before it is cleared, so the open command can reopen an
                // editor on it after the close.
                GMSprite sprite = SpriteResource;
                ConfigChangedClearResource();
                Command.execute( "open_image_editor", sprite );
            }
        }

        /// <summary>
        /// Requires a non-null SpriteResource; it removes the map entry and both resource callbacks
        /// added in InitImageEditor.
        /// </summary>
        void ClearResourceCallbacks()
        {
            OpenImageEditors.Remove( SpriteResource );
            SpriteResource.StopWatchingForChange( ResourceChangedCallback );
            SpriteResource.OnDeleted -= ResourceDeletedCallback;
        }

        #endregion






        #region // CLOSING / CLEANUP

        /// <summary>
        /// Settles the active tool's work: a waiting commit is committed, otherwise changes are
        /// discarded. Then the preview is ended without applying, and the data manager is processed
        /// once with zero time so queued updates are handled before teardown or a program run.
        /// </summary>
        void ApplyPendingToolChanges()
        {
            if( ToolBox == null || ImageViewport == null )
            {
                return; // not enough of the image editor built yet for there to be any pending changes
            }

            IImageEditorTool iet = ToolBox.ActiveTool;

            // commit changes to disk, if relevent
            if( iet != null )
            {
                if( iet.CommitWaiting() )
                {
                    iet.CommitChanges();
                }
                else
                {
                    iet.DiscardChanges();
                }
            }

            // we need to make sure both preview and edit textures are back to how they should be, in the event the user
            // doesn't commit/undo changes, and just closes the timeline
            ImageViewport.PreviewEnd( false );

            // process image manager to grab 'UpdateTargetImage' and 'EditEnd'
            ImageManager.Process( 0f );
        }

        /// <summary>
        /// Teardown in order: mark closing, settle tool work, unhook the sprite and, unless the
        /// project is closing, recomposite a dirty bitmap sprite, resume masking and icons, and
        /// request a save. Then per-frame processing stops, this editor's undo entries are
        /// cancelled, subsystems are destroyed and nulled, listeners and shortcuts are cleared, the
        /// toolbar is removed and the module deactivates.
        /// </summary>
        void EditorTabCloseCallback( GUIBase _item )
        {
            // The destroy event may come from another tab; only this editor's own tab triggers
            // teardown.
            if( _item as TabItem != m_editorTab )
            {
                return;
            }

            // Set first so commit paths reached during teardown return early.
            m_bClosing = true;

            ApplyPendingToolChanges();

            // save anything that's changed behind our back
            if( SpriteResource != null )
            {
                ClearResourceCallbacks();

                // When the whole project is closing, recompositing, resuming masks or icons and
                // requesting a save are all skipped.
                if( !IDE.ProjectClosing )
                {
                    if( SpriteResource.isDirty && SpriteResource.State != ResourceState.Destroyed )
                    {
                        if( SpriteResource.type == eGMSpriteType.Bitmap )
                        {
                            // Frames of a dirty bitmap sprite are recomposited before masking
                            // resumes and the icon is refreshed.
                            SpriteResource.adapter<GMSpriteAdapter>().RecompositeFrames();
                        }
                    }

                    // resume auto-masking
                    SpriteResource.adapter<GMSpriteAdapter>().ResumeAutomaticMask();

                    // allow icon regeneration to begin again, and update icon from multiframe if changed
                    ResumeIconUpdate();

                    if( SpriteResource.isDirty && SpriteResource.State != ResourceState.Destroyed )
                    {
                        if( SpriteResource.type == eGMSpriteType.Bitmap )
                        {
                            // A project save is requested only when the sprite is still dirty, not
                            // destroyed and of bitmap type.
                            FileIO.RequestProjectSave();
                        }
                    }
                }
            }

            // Per-frame processing stops before the subsystems it calls are destroyed and nulled
            // below.
            m_registration_EditorWindow_Process?.Remove();


            // discard undo/redo - the IDE can get unstable if a. the last used image editor is closed then another reopened
            // for the same resource, with undo/redo operations, and b, some tools can get confused with multiple copies of their
            // operations;
            // Allow undo/redo while active, but if the tab is closed ( and we're not just closing it since we are closing the
            // project, we want to clear these to hopefully make things more stable )
            UndoManager.SetContext( this );

            // can't clear them, because the EditOperation may still be the in the undo stack, and might get applied before we destroy the undomanager
            foreach( EditOperation undo in m_undoStack )
            {
                // An empty guid means the operation was never registered with the UndoManager, so
                // there is nothing to cancel.
                if( System.Guid.Empty != undo.UndoGuid )
                {
                    UndoManager.CancelUndoableAction( undo.UndoGuid );
                }
            }

            // close everything
            ImageManager.Destroy();
            ImageViewport.Destroy();
            Selection.Destroy();

            // This editor has already been removed from OpenImageEditors by ClearResourceCallbacks
            // when it had a sprite, so Count is 0, and the argument true, exactly when it was the
            // last open image editor.
            ToolBox.Destroy( OpenImageEditors.Count == 0 );

            if( m_spriteResizeDialog != null )
            {
                m_spriteResizeDialog.Close();
            }

            // Nullify the objects for garbage collection
            Gallery = null;
            ImageManager = null;
            ImageViewport = null;
            Selection = null;
            ToolBox = null;
            StatusBar = null;
            LayerView = null;
            EffectMan = null;
            m_keyRepeater = null;

            SpriteResource = null;
            m_bDeferredImageLoad = false;
            // The deferred-load listener is removed as well, in case the save never completed
            // while the editor was open.
            OnResourceSaveComplete.Remove( DeferredLoadImageData );

            // ensure none of the events we don't remove in EditorClose are kept around
            OnToolColourChange.ClearListeners();
            OnBrushChanged.ClearListeners();
            OnUndoRedoEvent.ClearListeners();
            


            // RemoveShortcuts accepts null, which covers a tab closed before loading finished.
            RemoveShortcuts( m_shortcuts );
            m_shortcuts = null;

            m_ide.WindowManager.RemoveToolbar();

            // The last step before marking destroyed; the instance is removed from the resource
            // editor manager.
            PluginManager.ResourceEditorManager.DeactivateModule( this.GetType(), this );

            m_bDestroyed = true;
        }

        /// <summary>
        /// Sends the edited tab caption to the sprite as its new name; when the sprite keeps
        /// another name, for example because the name is already taken, the label goes back to the
        /// old caption.
        /// </summary>
        void ImageEditor_TabRenamed( string _newCaption, string _oldCaption )
        {
            // if sprite resource is valid, send name change to the sprite resource
            if( SpriteResource != null )
            {
                SpriteResource.name = _newCaption;

                // the above can cause rename to fail, if a sprite has that name already.
                if( SpriteResource.name != _newCaption )
                {
                    EditorTab.Label = _oldCaption; // backup changes that failed to the resources actual name, before real world feedback enforces it
                }
            }
        }


        /// <summary>
        /// Only closes the tab; all cleanup runs in EditorTabCloseCallback when the tab is
        /// destroyed.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction( "close_image_editor", "close_project_layout", "Close image editor", "function")]
        public void CloseImageEditor()
        {
            if( m_editorTab != null )
            {
                m_editorTab.TabControlGadget.CloseTab( m_editorTab );
            }
            // TabControl.RemoveTab will eventually raise OnEditorTabClose which calls Shutdown
        }

        // save the sprite being edited so we can enable restoring an editor instance with the same sprite
        void SaveProjectLayout( XmlDocument _xmlDoc, XmlElement _layoutNode )
        {
            // Without a sprite nothing is written, so no editor is restored for this tab.
            if( SpriteResource != null )
            {
                XmlElement node = _xmlDoc.CreateElement( "ImageEditor" );
                // The sprite is stored by name; LoadProjectLayout finds it again by comparing
                // names.
                node.SetAttribute( "id", SpriteResource.name );
                node.SetAttribute( "frame", Gallery.SelectedFrame.ToString() );

                _layoutNode.AppendChild( node );
            }
        }

        /// <summary>
        /// Int32.Parse throws on a missing or non-numeric frame attribute, unlike
        /// LoadProjectLayout, which falls back to frame 0.
        /// </summary>
        public void RestoreLayout( XmlNode _layoutNode )
        {
            XmlElement elem = _layoutNode as XmlElement;
            if( elem != null && elem.LocalName == "ImageEditor" )
            {
                int currentFrame = (int)Int32.Parse( elem.GetAttribute( "frame" ) );
                Gallery.SelectFrame( currentFrame, false );
            }
        }

        /// <summary>
        /// Returns false and deactivates when the node is not an ImageEditor element. Any
        /// ImageEditor element returns true; with an empty id nothing is scheduled.
        /// </summary>
        bool LoadProjectLayout( XmlNode _layoutNode )
        {
            XmlElement elem = _layoutNode as XmlElement;
            if( elem != null && elem.LocalName == "ImageEditor" )
            {
                string resource = elem.GetAttribute( "id" );
                int frame = 0;
                // TryParse leaves frame at 0 when the attribute is missing or not a number; "abc"
                // gives 0.
                Int32.TryParse( elem.GetAttribute( "frame" ), out frame );

                // if there is no resource name, do nothing
                if( resource != string.Empty )
                {

                    // defer the creation of an image editor instance until the layout restore is complete,
                    // since we can't do bitmap manipulation before resources are in a consistent state
                    SolbeTec.GUI.Gadgets.TabItem workspaceTab = m_ide.WindowManager.CurrentWorkspace;
                    // Creation waits for the IDE to finish restoring the layout, and uses the
                    // workspace tab that was current when this ran.
                    IDE.OnCompleteLayoutRestoreDo(
                         () =>
                    {
                        // The first sprite whose name equals the stored id is used.
                        Predicate<ResourceBase> match = x => x.name == resource;
                        GMSprite sprite = ProjectInfo.Current?.GetResourcesByType<GMSprite>()?.Find( match ) as GMSprite;

                        if( sprite != null )
                        {
                            InitImageEditor( workspaceTab, sprite, frame );
                            // The frame is selected again after InitImageEditor, through
                            // RestoreLayout.
                            RestoreLayout( _layoutNode );
                        }
                        else // didn't find a sprite resource matching the project name, so shut the image editor down
                        {
                            // With no matching sprite, the restored tab is closed and this
                            // instance deactivates.
                            workspaceTab.TabControlGadget.CloseTab( workspaceTab );
                            PluginManager.ResourceEditorManager.DeactivateModule( this.GetType(), this );
                        }
                    } );
                }
            }
            else
            {
                PluginManager.ResourceEditorManager.DeactivateModule( this.GetType(), this );
                // Initialise deactivates nothing more itself when this returns false, because
                // deactivation already happened here.
                return false; // can't init because we have insufficient data to work with
            }
            return true;
        }

        #endregion



        #region // DISPOSE

        /// <summary>
        /// Only marks the instance as disposed; the flag is read by the resize dialog's save
        /// callback to skip saving.
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
            if( !disposed )
            {
                disposed = true;
            }
        }

        ~ImageEditorModule()
        {
            Dispose( false );
        }

        /// <summary>
        /// keep track of whether we already did dispose, as it might get called twice due to close tab control etc
        /// </summary>
        bool disposed = false;

        #endregion


        #region // SCRIPTING INTERFACE

        /// <summary>
        /// Runs on every IDE tick; nothing happens until InitImageEditor has finished.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction( "image_editor_tick", "ide_tick", "image editor frame tick", "command")]
        public void Tick()
        {
            if( !m_bInitialised )
            { return; }

            Gallery.Tick( IDE.DeltaTime );
            ImageViewport.Tick( IDE.DeltaTime );
            EffectMan.Tick();
            // The status bar's frame number is refreshed from the gallery each tick.
            StatusBar.SetFrameNumber( Gallery.SelectedFrame );
        }

        #endregion

        /// <summary>
        /// Null until loading completes, when AddShortcuts fills it; emptied again when the tab
        /// closes.
        /// </summary>
        SolbeTec.KeyboardShortcuts.Shortcut[] m_shortcuts;

        /// <summary>
        /// Each NewShortcut call registers its shortcut at once with the keyboard manager; entries
        /// returned as null are dropped, so the array holds only registered shortcuts for
        /// RemoveShortcuts.
        /// </summary>
        SolbeTec.KeyboardShortcuts.Shortcut[] AddShortcuts()
        {
            var items = new List<SolbeTec.KeyboardShortcuts.Shortcut>()
            {
                //To avoid future conflicts these entries must stay with a singular target action.
                
                NewShortcut( "Toggle Vertical Split" ,							ToggleVSplit ),
                NewShortcut( "Toggle Horizontal Split" ,						ToggleHSplit ),
                NewShortcut( "Remove Horizontal and Vertical Split" ,			RemoveSplit ),
                NewShortcut( "Centre Image with Unit Scale" ,					ImageCentreUnitScale ),
                NewShortcut( "Centre Image with Zoom" ,							ImageCentreZoom ),
                NewShortcut( "Select Next Frame" ,								GalleryNextFrame ),
                NewShortcut( "Select Previous Frame" ,							GalleryPreviousFrame ),
                NewShortcut( "Copy" ,											Edit_Copy ),
                NewShortcut( "Paste" ,											Edit_Paste ),
                NewShortcut( "Cut" ,											Edit_Cut ),
                NewShortcut( "Make Brush From Selection" ,						Shortcut_BrushFromSelection ),
                NewShortcut( "Cancel" ,											CancelPressed ),
                NewShortcut( "ImageEditor.InvertSelection" ,					InvertSelection ),
                NewShortcut( "Delete" ,											OnDeletePressed ),
                NewShortcut( "Backspace" ,										OnBackSpacePressed ),
                NewShortcut( "ImageEditor.AddFrame" ,							AddFrame ),
                NewShortcut( "Insert" ,											InsertFrame ),
                NewShortcut( "Rename" ,											RenameLayer ),
                NewShortcut( "ImageEditor.Duplicate" ,							Shortcut_Duplicate ),
                NewShortcut( "Select All" ,										SelectAll ),
                NewShortcut( "Import Frame From File" ,							ImportFromFile ),
                NewShortcut( "ImageEditor.MoveSelectionUp" ,						ShiftSelectionUp ),
                NewShortcut( "ImageEditor.MoveSelectionDown" ,					ShiftSelectionDown ),
                NewShortcut( "ImageEditor.MoveSelectionLeft" ,					ShiftSelectionLeft ),
                NewShortcut( "ImageEditor.MoveSelectionRight" ,					ShiftSelectionRight ),
                NewShortcut( "Import From Strip" ,								ImportFromStrip ),
                NewShortcut( "Export To PNG" ,									ExportToPng ),
                NewShortcut( "ImageEditor.IncreaseBrushSize" ,						IncrementBrushSize ),
                NewShortcut( "ImageEditor.DecreaseBrushSize" ,						DecrementBrushSize ),
                NewShortcut( "Select Pixel Brush" ,								SelectPixelBrush ),
                NewShortcut( "Toggle Snap to Grid" ,							ToggleGridSnap ),
                NewShortcut( "Toggle Selection Brush" ,							ToggleSelectionBrush ),
                NewShortcut( "Auto Trim Frames" ,								AutoTrimFrames ),

                NewShortcut( "ImageEditor.Play" ,									PlaybackToggle ),
                NewShortcut( "Enter" ,											ToolCommit ),
            };
            items.RemoveAll( shortcut => shortcut == null );
            return items.ToArray();
        }

        /// <summary>
        /// Each shortcut is unregistered in turn; a failure is logged and the rest are still
        /// processed.
        /// </summary>
        void RemoveShortcuts( SolbeTec.KeyboardShortcuts.Shortcut[] shortcuts)
        {
            if( shortcuts == null )
                return;

            foreach( Shortcut shortcut in shortcuts )
            {
                bool success = KeyboardShortcutManager.UnregisterShortcut( shortcut );
                if( !success)
                {
                    Log.WriteLine( eLog.Critical, "Error removing shortcut from SpriteEditorModule" );
                }
            }
        }

        // Register a keyboard shortcut using the lazy load method
        private SolbeTec.KeyboardShortcuts.Shortcut NewShortcut(string hotkeyName, System.Action action)
        {
            if( action == null )
            {
                Log.WriteLine( eLog.Critical, $"Error registering shortcut '{hotkeyName}' in SpriteEditorModule - Action is required" );
                return null;
            }

            var shortcut = new ModuleShortcut( hotkeyName, action, this );
            KeyboardShortcutManager.RegisterShortcut( shortcut );
            return shortcut;
        }



        //
        //	IMAGE EDITOR - SHORTCUTs
        //

        // note: icon buttons can point to this
        [global::CorePlugins.Attributes.PluginFunction( "toggle_vsplit", "", "toggle image view vertical split", "command")]
        public void ToggleVSplit()
        {
            ImageViewport.ToggleSplitView( ImageView.eSplitType.Vertical );
        }

        [global::CorePlugins.Attributes.PluginFunction( "toggle_hsplit", "", "toggle image view horizontal split", "command")]
        public void ToggleHSplit()
        {
            ImageViewport.ToggleSplitView( ImageView.eSplitType.Horizontal );
        }

        [global::CorePlugins.Attributes.PluginFunction( "remove_splitmagnify", "", "remove horizontal and vertical split", "command")]
        public void RemoveSplit()
        {
            // Passing None removes both horizontal and vertical splits.
            ImageViewport.ToggleSplitView( ImageView.eSplitType.None );
        }

        [global::CorePlugins.Attributes.PluginFunction( "centre_unit", "", "centre the image in its view, with unit scale", "command")]
        public void ImageCentreUnitScale()
        {
            ImageViewport.CentreUnit();
        }

        [global::CorePlugins.Attributes.PluginFunction( "centre_fit", "", "centre the image in its view, and scale to fit view", "command")]
        public void ImageCentreZoom()
        {
            ImageViewport.CentreFit();
        }

        [global::CorePlugins.Attributes.PluginFunction( "next_frame", "", "next frame", "command")]
        public void GalleryNextFrame()
        {
            Gallery.NextFrame();
        }

        [global::CorePlugins.Attributes.PluginFunction( "previous_frame", "", "previous frame", "command")]
        public void GalleryPreviousFrame()
        {
            Gallery.PreviousFrame();
        }


        // --------------------------------------------------------------------------------------

        [global::CorePlugins.Attributes.PluginFunction( "edit_cut", "", "cut", "command")]
        public void Edit_Cut()
        {
            // With the timeline focused, whole frames are cut. Otherwise the paste-mode preference
            // decides: in brush mode the cut becomes a brush and draw colour 0 is set to white
            // when the cut succeeds; in the other mode the selection is cut without making a
            // brush.
            if( m_focusRegion == eFocusRegion.TimelinePanel )
            {
                Gallery.CutSelectedFrames();
            }
            else
            {
                // The preference is read on every call, so a changed paste mode applies at once.
                ImageEditorSettings.eImagePasteMode mode = PreferencesManager.Get<ImageEditorSettings.eImagePasteMode>( "cloud.Image Editor.pasteMode", true );
                if( mode == ImageEditorSettings.eImagePasteMode.PasteAsBrush )
                {
                    if( Selection.CutSelection( true, false ) ) // true = make brush
                    {
                        // auto switch to paintbrush
                        SetDrawColour( new Colour( Colour.White ), 0, true );
                    }
                }
                else
                {
                    Selection.CutSelection( false, true );
                }
            }
        }

        [global::CorePlugins.Attributes.PluginFunction( "edit_copy", "", "copy", "command")]
        public void Edit_Copy()
        {
            // Outside the timeline, copying needs an active selection. Both paste modes cancel the
            // selection after copying; the copied pixels are then put on the system clipboard as
            // raw BGRA data plus PNG bytes.
            if( m_focusRegion == eFocusRegion.TimelinePanel )
            {
                Gallery.CopySelectedFrames();
            }
            else if( Selection.IsSelectionActive() )
            {
                Bitmap32 brushIfAny = null;

                ImageEditorSettings.eImagePasteMode mode = PreferencesManager.Get<ImageEditorSettings.eImagePasteMode>( "cloud.Image Editor.pasteMode", true );
                if( mode == ImageEditorSettings.eImagePasteMode.PasteAsBrush )
                {
                    brushIfAny = Selection.CopySelection( true ); // true = make brush
                    // Cancelling makes sure no preview is left behind that would later be applied
                    // with the preview colour.
                    Selection.CancelSelection( true ); // ensure preview is not left for applying preview colour

                    // auto switch to paintbrush
                    SetDrawColour( new Colour( Colour.White ), 0, true );
                }
                else
                {
                    // copy and cut should both leave the bitmaps intact, since cut can ( and usually actually is ), call Copy() first
                    brushIfAny = Selection.CopySelection();  // default = false, lose selection
                    Selection.CancelSelection( true ); // ensure preview is not left for applying preview colour
                }

                // now that we have the copied image, store it on the clipboard
                if( brushIfAny != null )
                {
                    try
                    {
                        // The PNG is encoded from the same pixels stored as BGRA data, so other
                        // applications can read either form.
                        byte[] png = TelvoTia.GetBinaryPNG( (uint)brushIfAny.Width, (uint)brushIfAny.Height, brushIfAny.Data );
                        SystemClipboard.SetImage( new SystemClipboardBitmapInfo()
                        {
                            BgraData = brushIfAny.Data,
                            Width = brushIfAny.Width,
                            Height = brushIfAny.Height,
                            pngBytes = png
                        } );
                    }
                    catch( Exception e )
                    {
                        // A clipboard or encoding failure is logged with the image size and data
                        // length, and the copy otherwise does nothing.
                        Log.WriteLine( eLog.Critical, $"ImageEditor.EditCopy exception {brushIfAny.Width}x{brushIfAny.Height},{brushIfAny.Data.Length} :\n{e.ToString()}" );
                    }
                }
            }
        }

        [global::CorePlugins.Attributes.PluginFunction( "edit_paste", "", "paste", "command")]
        public void Edit_Paste()
        {
            // With the timeline focused, copied frames are pasted. In brush mode the clipboard
            // image becomes the current and custom brush with draw colour 0 set to white, and a
            // brush wider or taller than the sprite offers to grow the canvas. In the other mode
            // an image on the clipboard cancels the selection and switches to the Pan tool.
            if( m_focusRegion == eFocusRegion.TimelinePanel )
            {
                Gallery.PasteFrames();
            }
            else
            {
                ImageEditorSettings.eImagePasteMode mode = PreferencesManager.Get<ImageEditorSettings.eImagePasteMode>( "cloud.Image Editor.pasteMode", true );
                if( mode == ImageEditorSettings.eImagePasteMode.PasteAsBrush )
                {
                    // get bitmap
                    Bitmap32 ret = TryGetImageFromClipboard();
                    // A missing or empty clipboard image gives no brush and the paste stops, so
                    // pixel picking still fails quietly.
                    BitmapBrush brush = ret != null ? new BitmapBrush( ret ) : null;

                    // do nothing when there is no valid image, so pixel picking still fails nicely
                    if( brush == null )
                    {
                        return;
                    }

                    // make brush
                    ImageRef brushRef = SetBrush( brush );
                    // The pasted brush is also added to the toolbox as a custom brush, using the
                    // thumbnail returned by SetBrush.
                    ToolBox.SetCustomBrush( brushRef, brush );

                    // auto switch to paintbrush
                    SetDrawColour( new Colour( Colour.White ), 0, true, false );

                    // compare to bounds of sprite to see if we need to scale up canvas size
                    if( brush.Width > ( SpriteResource.width ) || m_brush.Height > ( SpriteResource.height ) )
                    {
                        // The new canvas takes the brush's exact width and height; e.g. a 64x32
                        // brush on a 32x32 sprite gives a 64x32 canvas.
                        int newWidth = brush.Width;
                        int newHeight = brush.Height;

                        ipoint scale = new ipoint( brush.Width, brush.Height );

                        ImportImageDialog dlg = new ImportImageDialog( m_ide.WindowManager, scale, true );
                        ShowDialog( dlg, null );
                        // On confirm, scaling stretches the frames to the new size, while resizing
                        // keeps pixels and places them by the chosen anchor.
                        dlg.OnDialogConfirm.DoEveryTime( ( ImportImageDialog.eResizeType _resizeType, bool _bScale, eImageInterp _interp, int _cropPos ) =>
                        {
                            if( _bScale ) { SpriteResizeHelper.ScaleCanvas( newWidth, newHeight, _interp, SpriteResource, false ); } else { SpriteResizeHelper.ResizeCanvas( newWidth, newHeight, (eAnchor)_cropPos, SpriteResource, false ); }
                        } );
                    }
                }
                else // paste with 'transform and blit'
                {
                    // get image from clipboard, test it's valid, then switch to the pan tool
                    Bitmap32 ret = TryGetImageFromClipboard();
                    // This branch does not place the clipboard image itself; it only prepares the
                    // selection and activates the Pan tool in mode 1.
                    if( ret != null )
                    {
                        Selection.CancelSelection( false );
                        ToolBox.ActivateTool( "Pan", 1 );
                    }
                }
            }
        }

        /// <summary>
        /// Sets draw colour 0 to white, turns the selection into a brush, then cancels the
        /// selection.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction( "brush_from_selection", "", "make brush from selection", "command")]
        public void Shortcut_BrushFromSelection()
        {
            if( Selection.IsSelectionActive() )
            {
                SetDrawColour( new Colour( Colour.White ), 0, true );
                Selection.CopySelection( true );
                Selection.CancelSelection( true );
            }
        }

        /// <summary>
        /// Returns null for a missing clipboard image, zero width or height, or empty pixel data;
        /// otherwise wraps the clipboard's BGRA data in a Bitmap32.
        /// </summary>
        internal Bitmap32 TryGetImageFromClipboard()
        {
            SystemClipboardBitmapInfo bitmapInfo = SystemClipboard.GetImage();

            if( bitmapInfo == null || bitmapInfo.Width == 0 || bitmapInfo.Height == 0 || bitmapInfo.BgraData == null || bitmapInfo.BgraData.Length == 0 )
            {
                return null;
            }

            return new Bitmap32( bitmapInfo.Width, bitmapInfo.Height, bitmapInfo.BgraData );
        }


        /// <summary>
        /// Repeats an action while one specific key stays down; EditorWindow_Process calls Update
        /// each frame and drops the repeater when Update returns false.
        /// </summary>
        class KeyRepeater
        {
            public KeyRepeater( Key _key, System.Action _action )
            {
                m_key = _key;
                m_action = _action;
                m_autoRepeater = new AutoRepeater( 350, 75 );
            }

            /// <summary>
            /// Returns false on the first frame the key is up. When several triggers build up in
            /// one frame, the action still runs once.
            /// </summary>
            public bool Update( TimeSpan _delta )
            {
                if( KeyboardManager.IsKeyDown( m_key ) )
                {
                    int numExtraTriggers = m_autoRepeater.Update( _delta );
                    if( numExtraTriggers > 0 )
                    {
                        m_action.Invoke();
                    }

                    return true;
                }

                return false; // stop ticking
            }

            Key m_key = Key.Unknown;
            AutoRepeater m_autoRepeater;
            System.Action m_action;
        }

        KeyRepeater m_keyRepeater = null;


        // helper to handle repeating on key down, like for brush size key chords
        private void AutoRepeat( Key _key, System.Action _action )
        {
            // The action runs once at once, then repeats while the key is held; the new repeater
            // replaces any previous one, so only one key repeats at a time.
            _action.Invoke();
            m_keyRepeater = new KeyRepeater( _key, _action );
        }


        // ----

        [global::CorePlugins.Attributes.PluginFunction( "cancel_pressed", "", "cancel pressed", "command")]
        public void CancelPressed()
        {
            // Escape-style cancel: an active effect is cancelled first, and only without one is
            // the selection cancelled.
            if( EffectMan.EffectActive )
            {
                EffectMan.CancelEffect();
            }
            else
            {
                Selection.CancelSelection( true );
            }
        }

        [global::CorePlugins.Attributes.PluginFunction( "invert_selection", "", "invert selection", "command")]
        public void InvertSelection()
        {
            Selection.InvertSelection();
        }

        [global::CorePlugins.Attributes.PluginFunction( "add_frame", "", "add empty frame", "command")]
        public void AddFrame()
        {
            Gallery.AddFrame();
        }

        [global::CorePlugins.Attributes.PluginFunction( "insert_frame", "", "insert empty frame", "command")]
        public void InsertFrame()
        {
            Gallery.InsertFrame();
        }

        /// <summary>
        /// With the layers panel focused the selected layer is renamed; otherwise the tab title
        /// becomes editable, and finishing that edit renames the sprite through
        /// ImageEditor_TabRenamed.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction( "rename_layer", "", "rename selected layer", "command")]
        public void RenameLayer()
        {
            // this should be ok, if we require the TabItem to remain in a fixed state
            if( m_focusRegion == eFocusRegion.LayersPanel )
            {
                LayerView.RenameSelectedLayer();
            }
            else
            {
                if( EditorTab != null )
                {
                    EditorTab.EditTabTitle();
                }
            }
        }

        [global::CorePlugins.Attributes.PluginFunction( "backspace_delete", "", "delete selected frame/custom brush/layer/selection", "command")]
        public void OnBackSpacePressed()
        {
            // Backspace behaves exactly like Delete.
            OnDeletePressed();
        }

        [global::CorePlugins.Attributes.PluginFunction( "delete_frames", "", "delete selected frame/custom brush/layer/selection", "command")]
        public void OnDeletePressed()
        {
            // Checks in order: a focused gallery frame deletes the selected frames after
            // confirmation; otherwise the toolbox may remove a custom brush for the focused
            // gadget; otherwise the layers region deletes a layer; otherwise an existing selection
            // mask is cut without making a brush. With no focused gadget nothing happens.
            GUIBase activeGadget = m_ide.WindowManager.ActiveGadget;

            if( activeGadget != null )
            {
                if( activeGadget is GalleryFrame )
                {
                    DeleteSelectedFrames();
                }
                else if( !ToolBox.RemoveCustomBrush( activeGadget ) )
                {
                    if( m_focusRegion == eFocusRegion.LayersPanel )
                    {
                        LayerView.DeleteLayerClick();
                    }
                    else if( Selection.GetSelectionMask() != null )
                    {
                        // Both flags false: the selected pixels are removed without becoming a
                        // brush.
                        Selection.CutSelection( false, false );
                    }
                }
            }
        }

        [global::CorePlugins.Attributes.PluginFunction( "image_editor_duplicate", "", "duplicate selected layers", "command")]
        public void Shortcut_Duplicate()
        {
            GUIBase activeGadget = m_ide.WindowManager.ActiveGadget;

            if( activeGadget != null )
            {
                // Frames are duplicated when a gallery frame or the gallery panel has focus, even
                // if the tracked region differs.
                if( activeGadget is GalleryFrame || activeGadget is ImageGalleryPanel )
                {
                    Gallery.DuplicateSelectedFrames();
                }
                else if( m_focusRegion == eFocusRegion.LayersPanel )
                {
                    LayerView.DuplicateLayerClick();
                }
            }
        }

        private void DeleteSelectedFrames()
        {
            // Frames are deleted only when the user answers Yes; the preference key is handed to
            // the confirm dialog.
            ShowConfirmDialog( "Dialog_DeleteFrame_Query", "cloud.Image Editor.Confirm Dialogs.frameDeleteConfirm", () =>
            {
                Gallery.DeleteFrames();
            } );
        }

        [global::CorePlugins.Attributes.PluginFunction( "select_all", "", "select the entire frame", "command")]
        public void SelectAll()
        {
            // Focus moves to the active paint view so a following Delete acts on the selection,
            // not on a gadget the pointer passed over.
            Selection.SelectAll();
            // focus to paint panel to avoid operations like delete act on passed over widgets
            m_ide.WindowManager.SetFocus( ImageViewport.ActiveView );
        }

        [global::CorePlugins.Attributes.PluginFunction( "import_files", "", "add frame from file", "command")]
        public void ImportFromFile()
        {
           ShowImportFileDialog();
        }

        // overwrite frames(s) with all of the files, starting at the current frame
        public void ReplaceFrames( IReadOnlyList<string> _filenames )
        {
            // Null does nothing. When any file has an unsupported extension a message is shown,
            // worded for one or several files by count, and nothing is imported. Otherwise the
            // user confirms overwriting, and the resize helper gets first chance before the files
            // replace frames from the current one.
            if( _filenames == null ) { return; }
			
            if( _filenames.Any( _f => !TelvoTia.HasSupportedExtension( _f ) ) )
            {
                string message = _filenames.Count > 1 ? "ImageEditor_InvalidFileGroup" : "ImageEditor_InvalidFileSingle";
                ConfirmDialog.ShowDialog( "MessageDialog", null, message, "SpriteEditor_InvalidFileFormat_Title", null, true );
            }
            else
            {
                ConfirmDialog.ShowDialog( "YesNoDialog", ( ConfirmDialog.eResult _result ) =>
                {
                    Dictionary<string, TelvoTia> yyImages;
                    if( _result == ConfirmDialog.eResult.Yes && !AddImagesWithResizeDialog( _filenames, true, out yyImages ) )
                    {
                        SpriteResource.adapter<GMSpriteAdapter>().ImportImageFiles( _filenames, yyImages );
                    }
                }, "OverwriteFramesMessage", "OverwriteFramesTitle", null, true );
            }
         }

        /// <summary>
        /// Moves the selection by whole pixels and only while a selection is active; y grows
        /// downwards, so up is (0, -1).
        /// </summary>
        void ShiftSelection( int _px, int _py )
        {
            if( Selection.IsActive )
            {
                Selection.ShiftSelection( _px, _py );
            }
        }

        [global::CorePlugins.Attributes.PluginFunction( "move_selection_up", "", "move selection up one pixel", "command")]
        public void ShiftSelectionUp()
        {
            ShiftSelection( 0 , -1) ;
        }

        [global::CorePlugins.Attributes.PluginFunction( "move_selection_down", "", "move selection down one pixel", "command")]
        public void ShiftSelectionDown()
        {
            ShiftSelection( 0, 1) ;
        }

        [global::CorePlugins.Attributes.PluginFunction( "move_selection_left", "", "move selection left one pixel", "command")]
        public void ShiftSelectionLeft()
        {
            ShiftSelection( -1, 0 );
        }

        [global::CorePlugins.Attributes.PluginFunction( "move_selection_right", "", "move selection right one pixel", "command")]
        public void ShiftSelectionRight()
        {
            ShiftSelection( 1, 0 );
        }

        /// <summary>
        /// Flattens the selected frame's layers into its composite image, shows the strip import
        /// dialog on it, and after the user confirms, imports the strip as one undoable action on
        /// the sprite.
        /// </summary>
        public void CreateFromStrip()
        {
            ResourceList< GMSpriteFrame> frames = SpriteResource.frames;
            // The gallery index is clamped into range; with 4 frames, -1 gives 0 and 9 gives 3.
            int selectedFrame = MathHelper.Clamp( Gallery.SelectedFrame, 0, SpriteResource.frames.Count - 1 );

            // recomposite so we have no layers
            frames[ selectedFrame ].adapter<GMSpriteFrameAdapter>().Recomposite();

            ImageRef img = frames[ selectedFrame ].GetCompositeImage().adapter<GMSpriteBitmapAdapter>().ImageRef;
            if( img != null )
            {
                StripImportDialog dlg = new StripImportDialog( img );
                ShowDialog( dlg, this );

                dlg.OnResult.DoEveryTime( _params =>
                {
                    ShowConfirmDialog( "StripImportWarning", "cloud.Image Editor.Confirm Dialogs.createFromStripConfirm", () =>
                    {
                        // The source image is read from the composite only when the user confirms,
                        // after both dialogs have closed.
                        TelvoTia yyImage = new TelvoTia( img.width, img.height, img.ReadRaw );
                        UndoManager.SetContext( this );
                        UndoManager.DoUndoableAction( "Convert image to strip", SpriteResource, () =>
                        {
                            SpriteResource.adapter<GMSpriteAdapter>().ImportImageStrip( yyImage, _params );
                        } );
                    } );
                } );
            }
        }

        /// <summary>
        /// Single-file picker; a cancelled pick or file error does nothing.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction( "import_from_strip", "", "zoom in pan area", "command")]
        public void ImportFromStrip()
        {
            IOpenFileDialog openDialog = FileSystem.OpenFileDialog();
            openDialog.Filters.Add( new Tuple<string, string>( Language.GetString( "FileFilters_ImageFiles" ), TelvoTia.GetExtensionFilter() ) );
            openDialog.MultiSelect = false;
            openDialog.InitialDirectory = IDE.DefaultFileImportPath;
            openDialog.ShowDialog( ( object _result, object _userData ) =>
            {
                string filename = _result as string;
                if( filename != null )
                {
                    DoCreateFromStrip( filename );
                }
            },
            ( FileError _result, string _message, object _userData ) =>
            {
            } );
        }

        /// <summary>
        /// The file is loaded only after both the strip dialog and the confirmation succeed; a file
        /// that fails to load leaves the sprite untouched.
        /// </summary>
        private void DoCreateFromStrip( string _filename )
        {
            StripImportDialog dlg = new StripImportDialog( _filename );
            ShowDialog( dlg, this );
            dlg.OnResult.DoEveryTime( _params =>
            {
                ShowConfirmDialog( "StripImportWarning", "cloud.Image Editor.Confirm Dialogs.createFromStripConfirm", () =>
                {
                    TelvoTia yyImage = TelvoTia.FromFilename( _filename );
                    if( ( yyImage != null ) )
                    {
                        UndoManager.SetContext( this );
                        UndoManager.DoUndoableAction( "Import strip image", SpriteResource, () =>
                        {
                            SpriteResource.adapter<GMSpriteAdapter>().ImportImageStrip( yyImage, _params );
                        } );
                    }
                } );
            } );
        }

        private void ShowImportFileDialog()
        {
            IOpenFileDialog openDialog = FileSystem.OpenFileDialog();
            openDialog.Filters.Add( new Tuple<string, string>( Language.GetString( "FileFilters_ImageFiles" ), TelvoTia.GetExtensionFilter() ) );
            // With multi-select on, the dialog result is a list of paths, which is imported
            // through ImageImporter as dropped files are.
            openDialog.MultiSelect = true;
            openDialog.InitialDirectory = IDE.DefaultFileImportPath;
            openDialog.ShowDialog( ( object _result, object _userData ) =>
            {
                List<string> filenames = _result as List<string>;
                if( filenames != null )
                {
                    ImageImporter.ImportImageFiles( filenames, false );
                }
            },
            ( FileError _result, string _message, object _userData ) =>
            {
            } );
        }

        // ----

        [global::CorePlugins.Attributes.PluginFunction( "export_to_png", "", "export image to png", "command")]
        public void ExportToPng()
        {
            // Exports every frame that has a composite texture as one horizontal strip PNG. The
            // default name includes the frame count when there are several frames: a sprite
            // "spr_walk" with 4 frames suggests "spr_walk_strip4.png", with one frame
            // "spr_walk.png".
            ISaveFileDialog openDialog = FileSystem.SaveFileDialog();
            openDialog.Filters.Add( new Tuple<string, string>( Language.GetString( "FileFilters_Info", "PNG" ), @"*.png" ) );
            string filename;
            if( SpriteResource.frames.Count > 1 )
                filename = string.Format( "{0}_strip{1}.png", SpriteResource.name, SpriteResource.frames.Count );
            else
                filename = string.Format( "{0}.png", SpriteResource.name );
            openDialog.FileName = filename;
            openDialog.ShowDialog( ( object _result, object _userData ) =>
            {
                string resultFilename = _result as string;

                List< ImageRef> imageRefs = new List<ImageRef>();

                foreach( GMSpriteFrame frame in SpriteResource.frames )
                {
                    TextureRef texture = frame.GetCompositeImage().adapter<GMSpriteImageAdapter>().GetTexture();

                    // Frames whose composite texture has no actual texture loaded are left out of
                    // the strip.
                    if( texture.GetActualTexture() != null )
                    {
                        imageRefs.Add( texture.GetActualTexture().ImageRef );
                    }
                }

                TelvoTia imageOut = TelvoTiaUtils.MakeStripImage( imageRefs );

                if( imageOut != null )
                {
                    // Encoding runs asynchronously, and the file is written when the PNG bytes
                    // arrive.
                    imageOut.GetBinaryFileAsync( ImageFormat.PNG, ( byte[] _pngBytes ) =>
                    {
                        FileSystem.WriteBinary( resultFilename, _pngBytes );
                    } );
                }
            },
            ( FileError _result, string _message, object _userData ) =>
            {
            } );
        }
		
        #region // toolbox interaction

        /// <summary>
        /// Tools that ask for it turn off pinch-to-zoom while in use; OnToolEndUse turns it back on
        /// for the same pan area.
        /// </summary>
        void OnToolBeginUse( IImageEditorTool tool )
        {
            if( tool.DisablePinchToZoomOnUse )
            {
                GetPanArea().AllowPinchToZoom = false;
            }
        }

        void OnToolEndUse( IImageEditorTool tool )
        {
            if( tool.DisablePinchToZoomOnUse )
            {
                GetPanArea().AllowPinchToZoom = true;
            }
        }

        /// <summary>
        /// When the active dialog is a strip import dialog its pan area is used, otherwise the
        /// focused paint view.
        /// </summary>
        PanArea GetPanArea()
        {
            StripImportDialog dlg = m_activeDialog as StripImportDialog;
            if( dlg != null )
            {
                return dlg.PanArea;
            }

            return ImageViewport.FocusedView;
        }

        [global::CorePlugins.Attributes.PluginFunction( "pan_area_zoomin", "", "zoom in pan area", "command")]
        public void PanAreaZoomIn()
        {
            // Zoom commands act on the strip dialog's pan area when it is open, so zooming applies
            // where the user is working.
            var panArea = GetPanArea();
            if( panArea != null )
            {
                panArea.ZoomIn();
            }
        }

        [global::CorePlugins.Attributes.PluginFunction( "pan_area_zoomout", "", "zoom out pan area", "command")]
        public void PanAreaZoomOut()
        {
            var panArea = GetPanArea();
            if( panArea != null )
            {
                panArea.ZoomOut();
            }
        }
		
		[global::CorePlugins.Attributes.PluginFunction( "pan_area_reset", "", "zoom reset pan area", "command")]
		public void PanAreaZoomReset()
		{
			var panArea = GetPanArea();
			if( panArea != null )
			{
				panArea.ZoomReset();
			}
		}
		

        [global::CorePlugins.Attributes.PluginFunction( "increment_brush_size", "", "increase size of current brush", "command")]        // bind as key repeat
        public void IncrementBrushSize()
        {
            // The repeater polls Key.Equals. If this command is bound to another key, holding it
            // fires only once.
            AutoRepeat( Key.Equals, () => ToolBox.AdjustBrushSize( 1 ) );
        }

        [global::CorePlugins.Attributes.PluginFunction( "decrement_brush_size", "", "decrease size of current brush", "command")]        // bind as key repeat
        public void DecrementBrushSize()
        {
            // The repeater polls Key.Minus. If this command is bound to another key, holding it
            // fires only once.
            AutoRepeat( Key.Minus, () => ToolBox.AdjustBrushSize( -1 ) );
        }

        [global::CorePlugins.Attributes.PluginFunction( "pixel_brush", "", "select pixel brush (...assumed to be first brush of first brush plugin)", "command")]
        public void SelectPixelBrush()
        {
            ToolBox.SelectPixelBrush();
        }

        [global::CorePlugins.Attributes.PluginFunction( "toggle_grid", "", "toggle grid overlay", "command")]
        public void ToggleGrid()
        {
            // The grid toggles only on the focused view; other split views keep their setting.
            if( ImageViewport.FocusedView != null )
            {
                ImageViewport.FocusedView.DisplayGrid = !ImageViewport.FocusedView.DisplayGrid;
            }
        }

        [global::CorePlugins.Attributes.PluginFunction( "toggle_grid_snap", "", "show grid settings", "command")]
        public void ToggleGridSnap()
        {
            // Grid snapping is per view; GetSnapInterval honours it only when the grid is also
            // displayed.
            PaintPanel paint = ImageViewport.FocusedView;
            if( paint != null )
            {
                paint.SnapToGrid = !paint.SnapToGrid;
            }
        }

        [global::CorePlugins.Attributes.PluginFunction( "toggle_selection_brush", "", "get last selection brush", "command")]
        public void ToggleSelectionBrush()
        {
            ToolBox.ToggleSelectionBrush();
        }

        #endregion

        #region // Context menu handling

        public void ShowOnionSkinSettings()
        {
            // global settings
            Gallery.ShowOnionSkinSettings();
        }

        /// <summary>
        /// The dialog is placed on the desktop that holds this editor's tab; just before resizing,
        /// the callback commits the active tool's waiting changes or discards them, as
        /// ApplyPendingToolChanges does.
        /// </summary>
        public void OpenResizeDialog( bool _allowCancel, bool allowChangeSize )
        {
            m_spriteResizeDialog.OpenResizeDialog( m_ide.WindowManager.FindContainingDesktop( EditorTab ), _allowCancel, allowChangeSize, () => 
            {
                IImageEditorTool tool = ToolBox.ActiveTool;
                if( tool != null )
                {
                    if( tool.CommitWaiting() )
                    {
                        tool.CommitChanges();
                    }
                    else
                    {
                        tool.DiscardChanges();
                    }
                }
            } );
        }

        public void CropToSelection()
        {
            Selection.CropToSelection( SpriteResource );
        }

        /// <summary>
        /// Collects the non-empty bounds of every layer bitmap of every frame, merges them with
        /// irect.MergeRects and crops the canvas to the result.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction( "auto_trim_frames", "", "trim zero-alpha pixels from edges of sprite", "command")]
        public void AutoTrimFrames()
        {
            List< irect> frameBounds = new List<irect>();

            foreach( ImageFrame frame in ImageManager.GetImageData().Frames )
            {
                foreach( Bitmap32 layerBitmap in frame.GetLayerBitmaps() )
                {
                    irect bounds = layerBitmap.CalculateNonEmptyBounds();
                    if( bounds != null )
                    {
                        frameBounds.Add( bounds );
                    }
                }
            }

            // When every layer of every frame is fully transparent, nothing is collected and the
            // canvas is left alone.
            if( frameBounds.Count == 0 )
            {
                return;
            }
            
            SpriteResizeHelper.CropCanvas( irect.MergeRects( frameBounds ), SpriteResource );
        }

        void ReverseFrameOrder()
        {
            // The reversed list is assigned back to the sprite's frames, as one undoable action.
            UndoManager.DoUndoableAction( "Reverse frame order", SpriteResource, () =>
            {
                ResourceList< GMSpriteFrame> frames = SpriteResource.frames;
                frames.Reverse();
                SpriteResource.frames = frames;
            } );
        }

        #endregion

        #region transforms

        void Transform_MirrorFrame()
        {
            FlipMirrorFrame( Gallery.SelectedFrame, false );
        }

        void Transform_MirrorAnimation()
        {
            // -1 selects whole-animation mode.
            FlipMirrorFrame( -1, false );
        }

        void Transform_FlipFrame()
        {
            FlipMirrorFrame( Gallery.SelectedFrame, true );
        }

        void Transform_FlipAnimation()
        {
            FlipMirrorFrame( -1, true );
        }

        /// <summary>
        /// Any non-negative _frameIndex selects per-frame mode, whose frames come from
        /// Gallery.SelectedFrames, not from _frameIndex. Each selected frame gets its own operation
        /// and undo entry; a negative index makes one operation over the whole animation.
        /// </summary>
        void FlipMirrorFrame( int _frameIndex, bool _bFlip )
        {
            string actionName;
            if( _bFlip )
            {
                actionName = _frameIndex < 0 ? "flip animation" : "flip frame";
            }
            else
            {
                actionName = _frameIndex < 0 ? "mirror animation" : "mirror frame";
            }

            EditOperation op = null;

            if( _frameIndex >= 0 )
            {
                ResourceList< GMSpriteFrame> frames = SpriteResource.frames;

                foreach( int i in Gallery.SelectedFrames )
                {
                    op = new FlipMirrorOp( actionName, _bFlip, frames[ i ] );
                    if( op != null )
                    {
                        PerformEditOperation( op );
                    }
                }
            }
            else
            {
                // A null frame tells the operation to act on the whole animation.
                op = new FlipMirrorOp( actionName, _bFlip, null );
                if( op != null )
                {
                    PerformEditOperation( op );
                }
            }
        }

        /// <summary>
        /// The data canvas is rotated at once, and an operation with the opposite angle is pushed
        /// for undo without being applied. Clockwise: rotate by 90, undo entry -90.
        /// </summary>
        void Transform_RotateImage( bool bClockwise )
        {
            // do the image manipulation on the actual target
            ImageData data = ImageManager.GetImageData();

            int angle = bClockwise ? 90 : -90;
            data.RotateImageCanvas( angle );

            // bring the image backing to line up with the canvas
            EditOperation op = new RotateImageOp( "Canvas Rotate", -angle );
            PushUndoOperation( op );
        }

        #endregion

        #region LayerEffects
        
        /// <summary>
        /// Thrown with true just before an undo is applied and with false just before a redo;
        /// cleared when the tab closes.
        /// </summary>
        public delegate void UndoRedoEvent( bool _Undo );
        public WeakEventStruct<UndoRedoEvent> OnUndoRedoEvent = new WeakEventStruct<UndoRedoEvent>();

        #endregion

        #region AnimationPreview

        [global::CorePlugins.Attributes.PluginFunction( "playback_toggle", "", "start/stop anim playback", "command")]
        public void PlaybackToggle()
        {
            Gallery.TogglePlayback();
        }

        #endregion


        #region Internal dialog code

        /// <summary>
        /// One dialog at a time: an open dialog is cancelled first. The new one joins the editor
        /// window and takes focus, or gives it to the given gadget, and the active dialog and owner
        /// are cleared when it begins closing.
        /// </summary>
        internal void ShowDialog( Window _dialog, object _owner, GUIBase _focusGadget = null )
        {
            if( m_activeDialog != null )
            {
                m_activeDialog.Close( eWindowCloseReason.Cancel );
            }

            EditorWindow.AddWindow( _dialog );

            if( _focusGadget != null )
            {
                EditorWindowManager.SetFocus( _focusGadget );
            }
            else
            {
                EditorWindowManager.SetFocus( _dialog );
            }

            m_activeDialog = _dialog;
            m_dialogOwner = _owner;

            m_activeDialog.OnCloseBegin.DoEveryTime( () =>
            {
                m_activeDialog = null;
                m_dialogOwner = null; // the dialog will probably be gone in a moment anyway
            } );
        }

        /// <summary>
        /// Confirm dialogs are tracked apart from other dialogs, and an open one is cancelled
        /// first. Yes runs _onConfirm, any other answer runs _onUnconfirm. When ShowDialog returns
        /// null, nothing is added to the window and null is returned.
        /// </summary>
        internal ConfirmDialog ShowConfirmDialog( string message, string preference, System.Action _onConfirm, System.Action _onUnconfirm = null, string _dialogLayout = "YesNoDialog" )
        {
            if( m_confirmDialog != null )
            {
                m_confirmDialog.Close( eWindowCloseReason.Cancel );
            }

            ConfirmDialog.ConfirmDialogResult confirmDialogResult = ( ConfirmDialog.eResult _result ) =>
            {
                if( _result == ConfirmDialog.eResult.Yes )
                {
                    if( _onConfirm != null ) { _onConfirm(); }
                }
                else
                {
                    if( _onUnconfirm != null ) { _onUnconfirm(); }
                }
            };

            m_confirmDialog = ConfirmDialog.ShowDialog( _dialogLayout, confirmDialogResult, message, "Dialog_Confirm", preference, false );
            if( m_confirmDialog != null )
            {
                EditorWindow.AddWindow( m_confirmDialog );
                EditorWindowManager.SetFocus( m_confirmDialog );

                m_confirmDialog.OnCloseBegin.DoEveryTime( () =>
                {
                    m_confirmDialog = null;
                } );
            }

            return m_confirmDialog as ConfirmDialog;
        }

        #endregion Internal dialog code

        #region IDE Menu Setup

        /// <summary>
        /// Kept so EditMenu_ActiveStateChange can enable, disable and relabel these entries each
        /// time the Edit menu opens.
        /// </summary>
        MenuEntry m_Menu_Cut;
        MenuEntry m_Menu_Copy;
        MenuEntry m_Menu_Paste;
        MenuEntry m_Menu_SelectAll;
        MenuEntry m_Menu_CancelSelection;
        MenuEntry m_Menu_InvertSelection;
        MenuEntry m_Menu_AddFrame;
        MenuEntry m_Menu_InsertFrame;
        MenuEntry m_Menu_DeleteFrame;
        MenuEntry m_Menu_CropToSelection;
        MenuEntry Menu_ShowGrid;

        MenuBarEntry m_MenuBar_effects;

        /// <summary>
        /// Builds the editor menu from the ImageEditorMenu layout and attaches callbacks by entry
        /// id; an id missing from the layout gives a null entry and no callback.
        /// </summary>
        void SetupMenuEntries()
        {
            List<IGadget> g = EditorWindowManager.CreateLayout( "ImageEditorMenu" );
            m_menuBar = g[ 0] as MenuBar;

            MenuBarEntry Menu_Edit = m_menuBar.RetrieveBarEntry( "menubar_edit" );
            m_MenuBar_effects = m_menuBar.RetrieveBarEntry( "menu_effects" );
            MenuBarEntry Menu_View = m_menuBar.RetrieveBarEntry( "menu_view" );


            // Cut, copy and paste labels and enabled states are recomputed each time the Edit menu
            // opens.
            Menu_Edit.Menu.OnActiveStateChange.DoEveryTime( EditMenu_ActiveStateChange );


            // Menu focus returns to the editor window, so commands act on this editor.
            Menu_Edit.FocusParent = EditorWindow;
            Menu_View.FocusParent = EditorWindow;

            m_Menu_Cut = AttachMenuCallback( "menu_cut", Edit_Cut );
            m_Menu_Copy = AttachMenuCallback( "menu_copy", Edit_Copy );
            m_Menu_Paste = AttachMenuCallback( "menu_paste", Edit_Paste );
            m_Menu_SelectAll = AttachMenuCallback( "menu_select_all", SelectAll );
            m_Menu_CancelSelection = AttachMenuCallback( "menu_cancel_selection", () => { Selection.CancelSelection( true ); } );
            m_Menu_InvertSelection = AttachMenuCallback( "menu_invert_selection", InvertSelection );
            m_Menu_AddFrame = AttachMenuCallback( "menu_add_frame", AddFrame );
            m_Menu_InsertFrame = AttachMenuCallback( "menu_insert_frame", InsertFrame );
            m_Menu_DeleteFrame = AttachMenuCallback( "menu_delete_frame", DeleteSelectedFrames );

            AttachMenuCallback( "menu_reverse_frames", ReverseFrameOrder );
            AttachMenuCallback( "menu_resize_canvas", () => OpenResizeDialog( true, true ) );

            m_Menu_CropToSelection = AttachMenuCallback( "menu_crop_to_selection", CropToSelection );
            AttachMenuCallback( "menu_auto_trim", AutoTrimFrames );
            AttachMenuCallback( "menu_mirror_frame", Transform_MirrorFrame );
            AttachMenuCallback( "menu_mirror_animation", Transform_MirrorAnimation );
            AttachMenuCallback( "menu_flip_frame", Transform_FlipFrame );
            AttachMenuCallback( "menu_flip_animation", Transform_FlipAnimation );
            AttachMenuCallback( "menu_transform_rotate_cw", () => Transform_RotateImage( true ) );
            AttachMenuCallback( "menu_transform_rotate_acw", () => Transform_RotateImage( false ) );

            Menu_ShowGrid = AttachMenuCallback( "menu_togglegrid", ToggleGrid );
            AttachMenuCallback( "menu_nozoom", ImageCentreUnitScale );
            AttachMenuCallback( "menu_scaletofit", ImageCentreZoom );
            AttachMenuCallback( "menu_onion_settings", ShowOnionSkinSettings );
            AttachMenuCallback( "menu_add_file", ImportFromFile );
            AttachMenuCallback( "menu_create_from_strip", CreateFromStrip );
            AttachMenuCallback( "menu_import_from_strip", ImportFromStrip );
            AttachMenuCallback( "menu_export_png", ExportToPng );
        }

        /// <summary>
        /// With the timeline focused, cut and copy are always on with frame labels, and paste needs
        /// copied frames. Otherwise cut and copy need an active selection and paste needs an image
        /// on the clipboard, which is queried on every menu opening. Selection-only entries follow
        /// the selection state in both cases.
        /// </summary>
        private void EditMenu_ActiveStateChange( bool _bActive )
        {
            if( _bActive )
            {
                // update the enabled status of cut/copy/etc based on selection state
                bool bSelectionActive = Selection.IsSelectionActive();
                
                if( m_focusRegion == eFocusRegion.TimelinePanel )
                {
                    m_Menu_Cut.Active = true;
                    m_Menu_Cut.LocalisedLabel = "ImageEditor_CutFrame";
                    m_Menu_Copy.Active = true;
                    m_Menu_Copy.LocalisedLabel = "ImageEditor_CopyFrame";
                    m_Menu_Paste.Active = Gallery.HaveCopiedFrames();
                    m_Menu_Paste.LocalisedLabel = "ImageEditor_PasteFrame";
                }
                else
                {
                    m_Menu_Cut.Active = bSelectionActive;
                    m_Menu_Cut.LocalisedLabel = "ImageEditor_CutSelection";
                    m_Menu_Copy.Active = bSelectionActive;
                    m_Menu_Copy.LocalisedLabel = "ImageEditor_CopySelection";
                    bool bHaveClipboardBrush = TryGetImageFromClipboard() != null;
                    m_Menu_Paste.Active = bHaveClipboardBrush;
                    m_Menu_Paste.LocalisedLabel = "ImageEditor_PasteClipboard";
                }

                m_Menu_CancelSelection.Active = bSelectionActive;
                m_Menu_InvertSelection.Active = bSelectionActive;
                m_Menu_CropToSelection.Active = bSelectionActive;
            }
        }

        /// <summary>
        /// Looks up the entry by id and returns it, even when null, so optional entries do not stop
        /// menu setup.
        /// </summary>
        protected MenuEntry AttachMenuCallback( string _menuEntryId, ButtonClick _callback )
        {
            MenuEntry bEntry = m_menuBar.RetrieveMenuEntry( _menuEntryId );

            if( bEntry != null )
            {
                bEntry.OnButtonClick.DoEveryTime( _callback );
            }
            return bEntry;
        }

        #endregion

        #region IImageEditor interface

        public void SetFocusGadget( GUIBase _gadget )
        {
            if( m_ide != null && _gadget != null )
            {
                m_ide.WindowManager.SetFocus( _gadget, false );
            }
        }

        public void RequestCursor( string _cursorName )
        {
            ToolBox.ToolCursor = _cursorName;
        }

        // selection
        public bool PointInSelection( int _px, int _py )
        {
            return Selection.PointInSelection( _px, _py );
        }

        public void PickupSelection( float _px, float _py )
        {
            // Floor rather than a plain cast keeps negative positions on the correct pixel: -0.5
            // gives -1, where a cast would give 0; 3.7 gives 3.
            Selection.PickupSelection( (int)Math.Floor( _px ),( (int)Math.Floor( _py ) ) );
        }

        public void MoveSelection( float _px, float _py )
        {
            Selection.MoveSelection( (int)Math.Floor( _px ), (int)Math.Floor( _py ) );
        }

        public void DropSelection()
        {
            Selection.DropSelection();
        }
        
        /// <summary>
        /// One dirty flag per draw colour, so GetBrush re-tints a cached brush only after that
        /// colour changed.
        /// </summary>
        private bool  [] m_bDrawColourChanged = new bool[ 2 ];

        /// <summary>
        /// No range check here: callers must pass 0 or 1.
        /// </summary>
        public Colour GetDrawColour(int _index)
        {
            return m_drawColours[_index];
        }

        /// <summary>
        /// Indexes other than 0 and 1 are ignored. A valid call also makes the index current and
        /// marks its tinted brush dirty, then optionally throws the colour change event.
        /// </summary>
        public void SetDrawColour( Colour _colour, int _index, bool _bThrowEvent, bool _bRecordHistory = true )
        {
            if( _index >= 0 && _index < 2 )
            {
                m_drawColours[ _index ] = _colour;
                m_currentColourIndex = _index;
                m_bDrawColourChanged[ _index ] = true;

                if( _bThrowEvent && OnToolColourChange.HasListeners )
                {
                    OnToolColourChange.Throw( _colour, _index, _bRecordHistory );
                }
            }
        }

        /// <summary>
        /// Picks from the target layer bitmap, or from the selected frame's composite texture when
        /// asked; out-of-range positions or colour indexes, missing data and fully transparent
        /// pixels leave the colour unchanged.
        /// </summary>
        public void PickColourAt( int _px, int _py, int _colourIndex, bool _bCompositeImage = false, bool _bRecordHistory = true )  // colour indices: 0 or 1
        {
            Bitmap32 targetImage = TargetImage;
            if( targetImage == null )
            {
                return;
            }

            if( _px < 0 || _px >= targetImage.Width )
            {
                return;
            }
            if( _py < 0 || _py >= targetImage.Height )
            {
                return;
            }

            if( _colourIndex < 0 || _colourIndex > 1 )
            {
                return;
            }

            Colour ret;
            if( !_bCompositeImage )
            {
                // Layer pixels are row-major: with width 32, pixel (5, 2) is at 2*32+5 = 69.
                ret = ImageUtils.ARGBToColour( TargetImage.Data[_py*targetImage.Width+_px] );
            }
            else
            {
                Texture composite = ImageManager.GetFrame( Gallery.SelectedFrame )?.Texture?.GetActualTexture();
                uint[] compRaw = composite?.ImageRef?.Raw;
                if( compRaw == null )
                {
                    return;
                }

                // The composite is indexed with its own texture width, and the index is checked
                // against its raw data length.
                int ixBitmap = _px + _py * composite.width;
                if( ixBitmap < 0 || ixBitmap >= compRaw.Length )
                {
                    return;
                }

                ret = ImageUtils.ARGBToColour( compRaw[ixBitmap] );
            }

            if( ret.alpha == 0 ) // picking transparent colour has no meaning in this editor, so just do nothing
            {
                return;
            }
            
            SetDrawColour(ret,_colourIndex,true,_bRecordHistory);
        }
        

        public void EnableEraseMode( int _buttonIndex, bool _bEnable )
        {
            ToolBox.EnableEraseMode( _buttonIndex, _bEnable );
        }

        public void ToolSplitModeChanged( int _mode )
        {
            ToolBox.ToolSplitModeChanged( _mode );
        }

        // target image: image beneath preview (if in preview)
        public Bitmap32 TargetImage
        {
            get
            {
                return Gallery.GetTargetBitmap();
            }
        }

        /// <summary>
        /// Tool input is passed on only when a layer is selected and that layer is editable, or the
        /// active tool only reads the image.
        /// </summary>
        internal bool SendInputToTool()
        {
            // message pump criteria
            if( ( LayerView.SelectedLayerIndex >= 0 ) )
            {
                if( !LayerView.IsSelectedLayerLockedOrHidden() || ToolBox.ReadOnlyToolActive )
                {
                    return true;
                }
            }

            return false;
        }

        public List< Bitmap32> TargetImages
        {
            get
            {
                return Gallery.GetTargetBitmaps();
            }
        }

        // image to preview drawn with
        public Bitmap32 PreviewImage
        {
            get
            {
                return ImageViewport.GetPreviewBitmap();
            }
        }

        /// <summary>
        /// Negation of the selected layer's hierarchyVisible flag; false when no layer is selected.
        /// </summary>
        public bool TargetLayerHidden
        {
            get
            {
                GMImageLayer layer = LayerView.SelectedLayer;
                if( layer != null )
                {
                    return !layer.adapter<GMImageLayerAdapter>().hierarchyVisible;
                }
                return false;
            }
        }

        public bool TargetLayerLocked
        {
            get
            {
                GMImageLayer layer = LayerView.SelectedLayer;
                if( layer != null )
                {
                    return layer.adapter<GMImageLayerAdapter>().IsHierarchicallyLocked();
                }
                return false;
            }
        }


        public void ShowInfoAlert( string _locMsg )
        {
            StatusBar.ShowWarningMessage( _locMsg );
        }

        public void DeleteLayer( GMImageLayer _id )
        {
            if( LayerView == null )
                return;
            LayerView.DeleteLayer( _id );
        }

        public void SelectLayer( GMImageLayer _id )
        {
            LayerView.SetSelectedLayer( _id );
        }

        public IImageEditorTool ActiveTool
        {
            get { return ToolBox.ActiveTool; }
        }


        [global::CorePlugins.Attributes.PluginFunction( "image_editor_tool_shortcut", "", "activate tools key combo shortcuts", "command")]
        public void ImageEditorToolShortcut( Type _toolType, int _mode )
        {
            ToolBox.ActivateTool( _toolType, _mode );
        }

        [global::CorePlugins.Attributes.PluginFunction( "tool_commit_enter", "", "tool commit", "command")]
        public void ToolCommit()
        {
            // Commits by sending an Enter key-up to the active paint view, as if the user pressed
            // Enter there.
            if( ImageViewport.ActiveView != null )
            {
                ImageViewport.ActiveView.KeyUpEvent( Key.Enter, 0 );
            }
        }

        /// <summary>
        /// Triggered on run_program; with the same guards as DoCommitBitmapEdit, it settles pending
        /// tool changes only while a bitmap edit is under way with saved snapshots and the editor
        /// is not closing.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction( "commit_on_run", "run_program", "Commit pending changes on run start", "function")]
        public void CommitOnRun()
        {
            // note; bitmap edit behaviour copied from 'CommitEditBitmap'
            if( !m_bBitmapEditBegun ) { return; }
            if( m_savedBitmapInfo.Count == 0 ) { return; }
            if( m_bClosing ) { return; } // skip out if closing the image editor, since we could have already blitted it

            ApplyPendingToolChanges();
        }

        [global::CorePlugins.Attributes.PluginFunction( "set_bookmark", "", "Set a bookmark", "function")]
        public ImageEditorBookmark SetBookmark()
        {
            // The bookmark records the focused gadget, or the active window when no gadget has
            // focus, along with this editor, its sprite and the selected frame.
            return new ImageEditorBookmark()
            {
                _gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow,
                _owner = this,
                _resId = SpriteResource,
                _frameId = Gallery.SelectedFrame
            };
        }

        /// <summary>
        /// Three cases: a bookmark for this editor's sprite just selects the frame; a sprite open
        /// in another editor is handed over to it and this instance deactivates; otherwise a new
        /// tab is opened and initialised for the sprite, and the recursive call lands in the first
        /// case. Both latter cases then send update_bookmark.
        /// </summary>
        public void GetBookmark( Utils.Bookmark _bookmark )
        {
            ImageEditorBookmark bookmark = _bookmark as ImageEditorBookmark;
            if( bookmark == null )
            {
                return;
            }

            // bookmark for the sprite this editor is already showing, just select the frame
            if( SpriteResource != null && SpriteResource == bookmark._resId )
            {
                Gallery.SelectFrame( bookmark._frameId, true );
                return;
            }

            ImageEditorModule instance;
            if( bookmark._resId != null && OpenImageEditors.TryGetValue( bookmark._resId, out instance ) )
            {
                // another editor already has this sprite open, hand the bookmark over to it
                instance.m_editorTab.ActivateTab();
                bookmark._gadget = instance.m_editorTab.TabPanel;
                bookmark._owner = instance.m_editorTab.Owner;
                ( bookmark._owner as ImageEditorModule ).GetBookmark( bookmark );
                PluginManager.ResourceEditorManager.DeactivateModule( this.GetType(), this );
            }
            else
            {
                GMSprite sprite = bookmark._resId;
                if( sprite != null )
                {
                    TabItem tab = m_ide.WindowManager.OpenDesktopTab( sprite.name, true );
                    tab.TabControlGadget.ActivateTab( tab );
                    InitImageEditor( tab, sprite, bookmark._frameId );
                    bookmark._gadget = tab.TabPanel;
                    bookmark._owner = this;
                    // The recursion stops in the first case, because InitImageEditor has just set
                    // SpriteResource to the bookmark's sprite.
                    GetBookmark( bookmark );
                }
                else
                {
                    PluginManager.ResourceEditorManager.DeactivateModule( this.GetType(), this );
                    return;
                }
            }

            Command.execute( "update_bookmark", bookmark );
        }

        /// <summary>
        /// The preview methods below pass straight through to the viewport, which keeps the preview
        /// state.
        /// </summary>
        public void PreviewBegin( bool _bMultiFrame = false )
        {
            ImageViewport.PreviewBegin( _bMultiFrame );
        }
        
        public void PreviewUpdateBegin( bool bClearPreview = true )
        {
            ImageViewport.PreviewUpdateBegin( bClearPreview );
        }

        public void PreviewUpdateEnd( irect _dirtyRect )
        {
            ImageViewport.PreviewUpdateEnd( _dirtyRect );
        }

        public void PreviewEnd( bool _bApply )
        {
            ImageViewport.PreviewEnd( _bApply );
        }

        public irect BeginLayerPastePreview()
        {
            return ImageViewport.BeginLayerPastePreview();
        }

        public irect PanLayerPastePreview( int _px, int _py )
        {
            return ImageViewport.PanLayerPastePreview( _px, _py );
        }

        public void EndPasteLayerPreview( bool _apply, bool _switchTool )
        {
            ImageViewport.EndPasteLayerPreview( _apply, _switchTool );
        }

        // set the colour index, and let image updates use it
        public void SetBrushDisplayColourIndex( int _colourIndex )
        {
            // Out-of-range indexes are ignored, leaving the current colour index unchanged.
            if( _colourIndex >= 0 && _colourIndex < 2 )
            {
                m_currentColourIndex = _colourIndex;
            }
        }

        public void SelectDefaultTool()
        {
            // HACK: knows that PaintbrushTool is the default tool
            ToolBox.ActivateTool( typeof( PaintbrushTool ), 0 );
        }

        public TextureRef GetBrushTexture()
        {
            return ImageViewport.BrushTexture;
        }

        /// <summary>
        /// Tinted copies of the base brush are built lazily, one per draw colour. Example: the
        /// first GetBrush(1) creates a brush sized like m_brush and tints it with colour 1; later
        /// calls reuse it until SetDrawColour marks it dirty or SetBrush clears the cache. Other
        /// indexes return the untinted base brush.
        /// </summary>
        public BitmapBrush GetBrush( int _colourIndex )
        {
            if( _colourIndex >= 0 && _colourIndex < 2 )
            {
                bool bRegenerateBrush = false;
                m_currentColourIndex = _colourIndex;

                if( m_colourBrushes[ _colourIndex ] == null )
                {
                    m_colourBrushes[ _colourIndex ] = new BitmapBrush( m_brush.Width, m_brush.Height, null );
                    bRegenerateBrush = true;
                }

                // Both operands are already-computed bools, so the non-short-circuit | gives the
                // same result as ||.
                if( m_bDrawColourChanged[ _colourIndex ] | bRegenerateBrush )
                {
                    m_colourBrushes[ _colourIndex ].ColourModulateFrom( m_brush, GetDrawColour( _colourIndex ) );
                    m_bDrawColourChanged[ _colourIndex ] = false;
                }

                return m_colourBrushes[ _colourIndex ];
            }
            return m_brush;
        }

        public void SetBrushDrawPosition( int _px, int _py )
        {
            ImageViewport.SetPixelPosition( _px, _py );
        }

        /// <summary>
        /// The flag is saved and restored around the copy, so making a brush here does not switch
        /// the active tool.
        /// </summary>
        public void MakeBrushFromSelection()
        {
            // turn off the temp switch behaviour, since this doesn't involve the user clicking on the brush
            bool temp = SwitchToPaintbrushOnBrushSelect;
            SwitchToPaintbrushOnBrushSelect = false;

            Selection.CopySelection( true );
            Selection.CancelSelection( true );

            // turn it back on 
            SwitchToPaintbrushOnBrushSelect = temp;
        }

        /// <summary>
        /// Starts an edit only when a layer is selected and editable. It snapshots that layer over
        /// the selected frames, or over every frame while the animation plays: 5 frames playing
        /// give frames 0 to 4.
        /// </summary>
        public bool BeginBitmapEdit()
        {
            if( ( LayerView.SelectedLayerIndex >= 0 )
             && !LayerView.IsSelectedLayerLockedOrHidden() )
            {
                // use logic ( always current frame )
                List< int> layers = new List<int>( 1 );
                layers.Add( LayerView.SelectedLayerIndex );
                IList< int> frames = Gallery.SelectedFrames;
                if( Gallery.IsAnimPlaying() )
                {
                    ImageData frameData = ImageManager.GetImageData();
                    frames = new List<int>( frameData.FrameCount );
                    for( int idx = 0; idx < frameData.FrameCount; idx++ )
                    {
                        frames.Add( idx );
                    }
                }
                
                BeginBitmapEdit( frames, layers );
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears earlier snapshots, then clones each existing layer bitmap per frame so
        /// DoCommitBitmapEdit can record the pre-edit pixels. A null frame or layer list logs and
        /// returns early with m_bBitmapEditBegun already true and the snapshots taken so far.
        /// </summary>
        internal void BeginBitmapEdit( IList< int> _frames, IList< int> _layers )
        {
            // logic begin bitmap edit

            m_bBitmapEditBegun = true;

            m_savedBitmapInfo.Clear();
            ImageData images = ImageManager.GetImageData();

            foreach( int frameIndex in _frames )
            {
                ImageFrame frame = images.GetFrame( frameIndex );
                // The flat layer list is indexed with the same layer indexes as the frame's
                // bitmaps, so each snapshot can record its layer object.
                List<GMImageLayer> layerList = SpriteResource.adapter<GMSpriteAdapter>().GetFlatLayerList();

                if( frame == null )
                {
                    Log.WriteLine( eLog.Critical, "BeginBitmapEdit: sprite '{0}' null frame for index {1}", SpriteResource.name, frameIndex );
                    Log.WriteLine( eLog.Critical, "resource frame count = {0} ({1})", ( SpriteResource.frames != null ) ? SpriteResource.frames.Count : -1, images.FrameCount );
                    return;
                }

                if( _layers == null)
                {
                    Log.WriteLine( eLog.Critical, "BeginBitmapEdit: sprite '{0}' null layer list", SpriteResource.name );
                    return;
                }

                foreach( int layerIndex in _layers )
                {
                    Bitmap32 bitmap = frame.GetLayerBitmap( layerIndex );

                    if( bitmap != null)
                    {
                        // The clone is taken before any drawing, so it holds the pixels an undo
                        // must restore.
                        BitmapInfo info = new BitmapInfo( frameIndex, layerIndex, layerList[ layerIndex ], bitmap.Clone() );

                        m_savedBitmapInfo.Add( info );
                    }
                }
            }
        }

        public void CommitBitmapEdit( irect _region )
        {
            DoCommitBitmapEdit( _region, null );
        }

        /// <summary>
        /// Marks the whole selected layer of the selected frame dirty, since a null region means no
        /// bounds are given.
        /// </summary>
        public void UpdateTargetImage()
        {
            ImageManager.SetDirty( Gallery.SelectedFrame, LayerView.SelectedLayerIndex, null );
        }

        /// <summary>
        /// Marks the same region dirty in every selected frame, on the selected layer.
        /// </summary>
        internal void ImageModified( irect _dirtyRect )
        {
            // set active bitmap content as dirty - which currently just updates the thumbnail regeneration hints
            // in ImageDataManager, and queues for save.
            foreach( int frameIndex in Gallery.SelectedFrames )
            {
                int layerIndex = LayerView.SelectedLayerIndex;
                ImageManager.SetDirty( frameIndex, layerIndex, _dirtyRect );
            }
        }

        // (top left of) region of affected area is relative to the image, not the canvas, or the texture being used ( in pixels )
        internal void DoCommitBitmapEdit( irect _region, EditOperationGroup _opGroup )
        {
            if( !m_bBitmapEditBegun )
            {
                return;
            }

            if( m_savedBitmapInfo.Count == 0 )
            {
                return;
            }

            if( m_bClosing ) { return; } // skip out if closing the image editor, since we could have already blitted it

            ImageData images = ImageManager.GetImageData();
            int width = images.Width, height = images.Height;

            int x0 = MathHelper.Clamp( _region.x, 0, width );
            int y0 = MathHelper.Clamp( _region.y, 0, height );
            int x1 = MathHelper.Clamp( _region.right, 0, width );
            int y1 = MathHelper.Clamp( _region.bottom, 0, height );

            irect region = new irect( x0, y0, x1, y1, false );

            if( region.w <= 0 || region.h <= 0 )
            {
                return; // don't do edit if no area was touched
            }

            //Clear old redo operations
            m_redoStack.Clear();

            EditOperationGroup opGroup = _opGroup;
            if (opGroup == null)
            {
                opGroup = new EditOperationGroup("draw to image");
                // The description lists one frame index per snapshot, so two layers of frame 0
                // read "draw to frame: 0 0".
                string frames = String.Empty;
                foreach( BitmapInfo info in m_savedBitmapInfo )
                {
                    frames = frames + " " + info.m_frameIndex.ToString();
                }
                opGroup.SetDescription("draw to frame:" + frames);
            }

            foreach( BitmapInfo info in m_savedBitmapInfo )
            {
                Bitmap32 newBitmap = info.m_bitmap.CopyRegion( region );

                BitmapEditOp editOp = new BitmapEditOp( info.m_frameIndex, info.m_layer, new ipoint( region.x, region.y ), newBitmap );

                opGroup.AddOperation( editOp );
            }

            // The guid is kept so EditorTabCloseCallback can cancel this entry in the UndoManager.
            opGroup.UndoGuid = UndoManager.UndoableAction( opGroup.Description, PerformUndo, PerformRedo );

            m_undoStack.Push( opGroup );

            //Clear bitmap info so we get new data next time
            m_savedBitmapInfo.Clear();

            // Snapshots are cleared and the flag reset so the next edit starts from fresh pixels.
            m_bBitmapEditBegun = false;
        }

        /// <summary>
        /// Replaces the base brush and drops both tinted copies so GetBrush rebuilds them. It
        /// refreshes the viewport thumbnail and throws OnBrushChanged. When a new brush was picked
        /// and switching is enabled, a tool that does not use brushes is swapped for the brush
        /// tool.
        /// </summary>
        public ImageRef SetBrush( BitmapBrush _brush, bool _bNewBrushSelected = false )
        {
            m_brush = _brush;

            m_colourBrushes[0] = m_colourBrushes[1] = null;

            // also updated custom brush thumbnail
            ImageRef imageRef = ImageViewport.BrushUpdated( m_brush );

            // throw an event indicating that the brush was updated ( the editor itself uses this for brush inspection because it needs to track when brush is updated e.g. colour change, brush resize, etc )
            if( OnBrushChanged.HasListeners )
            {
                OnBrushChanged.Throw( m_brush, imageRef );
            }

            // automatically switch tools between the simple 'paint' tools
            if( _bNewBrushSelected && SwitchToPaintbrushOnBrushSelect )
            {
                IImageEditorTool tool = ToolBox.ActiveTool;
                if( tool != null && !tool.UsesBrush ) // check for 'uses brush' instead of 'is paintbrush', since custom brushes on effect brushes ( such as blur, CE ) don't work unless you remain on those special effect paint brush tools ( otherwise we would be demanding an excessive amount of graphics knowledge from 'vanilla' and script plugins )
                {
                    ToolBox.BrushToolButton_Click();
                }
            }

            return imageRef;
        }

        /// <summary>
        /// Adds the current brush to the toolbox only when both the brush and the viewport's brush
        /// image exist.
        /// </summary>
        public void AddCustomBrush()
        {
            ImageRef brushimg = ImageViewport.BrushImage;

            if( m_brush != null )
            {
                if( brushimg != null )
                {
                    ToolBox.SetCustomBrush( brushimg, m_brush );
                }
            }
        }

        public delegate void BrushChangedEvent( BitmapBrush _bitmap, ImageRef _brushImg );            // delegate type for when the brush is changed

        public WeakEventStruct<BrushChangedEvent> OnBrushChanged = new WeakEventStruct<BrushChangedEvent>();   // event to notify that the brush has been changed

        public bool SmoothBrush
        {
            get
            {
                return ToolBox.UseSmoothBrush;
            }
        }

        // UI controls centre
        public GUIBase GUIContainer
        {
            get
            {
                return m_editorWindow;
            }
        }

        public void ShowContextMenu( ContextMenu _menu )
        {
            if( _menu != null )
            {
                _menu.ActivateMenuAtMousePos( ImageViewport.ActiveView );
            }
        }

        public Bitmap8 SelectionMask
        {
            get
            {
                return Selection.GetSelectionMask();
            }
        }

        public irect SelectionMaskRegion
        {
            get
            {
                return Selection.GetSelectionMaskRegion();
            }
        }

        public Bitmap8 RequestSelectionMask( bool _bClear )
        {
            return Selection.RequestSelectionMask( _bClear );
        }

        public void UpdateSelectionMask( irect _changedRect, bool _bRecordHistory )
        {
            Selection.UpdateSelectionMask( _bRecordHistory );
        }

        public void CancelCurrentSelection()
        {
            Selection.CancelSelection( true );
        }

        public TextureRef SelectionLineTexture
        {
            get
            {
                return Selection.SelectionLineTex;
            }
        }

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

        /// <summary>
        /// Returns the view's grid spacing only when the grid is both shown and snapped to, and
        /// null otherwise; the active view must exist.
        /// </summary>
        public ipoint GetSnapInterval()
        {
            PaintPanel view = ImageViewport.ActiveView;
            if( view.DisplayGrid && view.SnapToGrid )
            {
                return new ipoint( view.GridXSpacing, view.GridYSpacing );
            }
            return null;
        }

        #endregion

        #region Undo / Redo

        /// <summary>
        /// Counts only this editor's local stack, not the IDE-wide undo history.
        /// </summary>
        public bool CanUndo
        {
            get
            {
                return m_undoStack.Count > 0;
            }
        }

        public bool CanRedo
        {
            get
            {
                return m_redoStack.Count > 0;
            }
        }

        /// <summary>
        /// The UndoManager calls this through the callback registered in PushUndoOperation or
        /// DoCommitBitmapEdit. Applying the popped operation returns its inverse, which goes on the
        /// redo stack; a null inverse drops the step from history.
        /// </summary>
        private void PerformUndo()
        {
            if( m_undoStack.Count > 0 )
            {
                if( OnUndoRedoEvent.HasListeners )
                {
                    OnUndoRedoEvent.Throw( true );
                }

                EditOperation redo = m_undoStack.Pop().Apply( this );
                if( redo != null)
                {
                    m_redoStack.Push( redo );
                }
            }
        }

        /// <summary>
        /// Mirror of PerformUndo: the inverse of a redone operation goes back on the undo stack.
        /// </summary>
        private void PerformRedo()
        {
            if( m_redoStack.Count > 0 )
            {
                if( OnUndoRedoEvent.HasListeners )
                {
                    OnUndoRedoEvent.Throw( false );
                }

                EditOperation undo = m_redoStack.Pop().Apply( this );
                if( undo != null)
                {
                    m_undoStack.Push( undo );
                }
            }
        }

        /// <summary>
        /// The operation is applied at once, and the inverse it returns is what goes on the undo
        /// stack.
        /// </summary>
        internal EditOperation PerformEditOperation( EditOperation _op )
        {
            EditOperation invertedOp = _op.Apply( this );
            PushUndoOperation( invertedOp);
            return invertedOp;
        }

        internal void PerformEditOperation( string _name, UndoRedoAction _action )
        {
            EditOperation delegateOp = new DelegateEditOp( _name, _action, true );
            PerformEditOperation( delegateOp );
        }

        /// <summary>
        /// A new edit clears the redo stack, since redoing past it would no longer match the image.
        /// The UndoManager then drives PerformUndo and PerformRedo, which pop these local stacks,
        /// so both histories must stay in step.
        /// </summary>
        internal void PushUndoOperation( EditOperation _op )
        {
            // add undo operation to stack, clear out the redo stack
            m_undoStack.Push( _op );
            m_redoStack.Clear();

            _op.UndoGuid = UndoManager.UndoableAction( _op.Description, PerformUndo, PerformRedo );
        }

        #endregion Undo / Redo

        #region // Module Commands

        /// <summary>
        /// Pre-edit copy of one layer bitmap of one frame, taken by BeginBitmapEdit and turned into
        /// an edit operation by DoCommitBitmapEdit.
        /// </summary>
        private class BitmapInfo
        {
            public BitmapInfo( int _ixFrame, int _ixLayer, GMImageLayer _layer, Bitmap32 _bitmap )
            {
                m_frameIndex = _ixFrame;
                m_layerIndex = _ixLayer;
                m_layer = _layer;
                m_bitmap = _bitmap;
            }

            public int m_frameIndex;
            public int m_layerIndex;
            public GMImageLayer m_layer;
            public Bitmap32 m_bitmap;
        }

        // image editor specific bookmark
        public class ImageEditorBookmark : Utils.Bookmark, IEquatable<ImageEditorBookmark>
        {
            // non-null id - if resource is deleted, m_resId will be null; if not empty we're still valid.
            private GMSprite m_resId;
            /// <summary>
            /// The setter passes the value through Preprocess; a result that is not a sprite is
            /// stored as null.
            /// </summary>
            public GMSprite _resId
            {
                get
                {
                    return m_resId;
                }
                set
                {
                    m_resId = Preprocess( value ) as GMSprite;
                }
            }

            public int _frameId;

            public override ResourceBase InspectableResource { get { return m_resId; } }
            public override string DisplayIcon { get { return "ResourceIcons/icon_IDE_edit_image.png"; } }

            /// <summary>
            /// Two bookmarks are equal when they point at the same sprite; the frame is not
            /// compared.
            /// </summary>
            public override bool Equals( object obj )
            {
                ImageEditorBookmark rhs = obj as ImageEditorBookmark;

                if( rhs == null )
                {
                    return false;
                }

                return Equals( rhs );
            }

            /// <summary>
            /// Consistent with Equals: the hash comes from the sprite alone, and 0 when it is null,
            /// so two sprite-less bookmarks are equal and share a hash.
            /// </summary>
            public override int GetHashCode()
            {
                return _resId == null ? 0 : ( (Object)_resId ).GetHashCode();
            }

            public bool Equals( ImageEditorBookmark _rhs )
            {
                if( _rhs == null )
                {
                    return false;
                }
                if( ReferenceEquals( this, _rhs ) )
                {
                    return true;
                }
                if( _resId == _rhs._resId )
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Static map from sprite to its editor, shared by all instances to keep one editor per
        /// sprite; entries are added in InitImageEditor and removed in ClearResourceCallbacks.
        /// </summary>
        static private Dictionary< ResourceBase, ImageEditorModule > OpenImageEditors = new Dictionary< ResourceBase, ImageEditorModule >();

        #endregion


        // module fields
        private bool IsLoading { get; set; } = true;

        /// <summary>
        /// True while the image load waits for a save of the sprite to finish.
        /// </summary>
        bool m_bDeferredImageLoad = false;

        /// <summary>
        /// Starts at 0, so BrushDisplayColour begins as draw colour 0, white.
        /// </summary>
        private int m_currentColourIndex;
        private SystemWeakEventRegistration<ProcessEvent> m_registration_EditorWindow_Process;

        /// <summary>
        /// The currently shown non-confirm dialog, cleared when it begins closing; GetPanArea
        /// checks it for a strip import dialog.
        /// </summary>
        private Window m_activeDialog;
        private object m_dialogOwner;
        /// <summary>
        /// Tracked apart from m_activeDialog so a confirm prompt can sit over another dialog.
        /// </summary>
        private Window m_confirmDialog;

        /// <summary>
        /// Set by BeginBitmapEdit and cleared by a successful DoCommitBitmapEdit; commit paths do
        /// nothing while it is false.
        /// </summary>
        private bool m_bBitmapEditBegun;
        /// <summary>
        /// Base brush from which both colour-tinted brushes are made.
        /// </summary>
        private BitmapBrush m_brush = new BitmapBrush();
        /// <summary>
        /// One cached tinted brush per draw colour; null means it must be rebuilt.
        /// </summary>
        private BitmapBrush[] m_colourBrushes = new BitmapBrush[ 2 ];
        /// <summary>
        /// Draw colour 0 starts white and colour 1 black.
        /// </summary>
        private Colour[] m_drawColours = new Colour[] { new Colour( Colour.White ), new Colour( Colour.Black ) };
        /// <summary>
        /// Snapshots taken by BeginBitmapEdit and consumed by DoCommitBitmapEdit.
        /// </summary>
        private List< BitmapInfo> m_savedBitmapInfo = new List<BitmapInfo>();
        /// <summary>
        /// Local undo and redo stacks, in step with the entries registered in the UndoManager.
        /// </summary>
        private Stack< EditOperation> m_undoStack = new Stack<EditOperation>();
        private Stack< EditOperation> m_redoStack = new Stack<EditOperation>();

        // save instance to track lifetime of this sprite, since we need to check for project unloaded events
        static int ms_nextId = 0;

        /// <summary>
        /// Static list checked by IsResourceSaving when an editor opens, to decide whether loading
        /// must wait for the save.
        /// </summary>
        static List< GMSprite> m_savingResources = new List<GMSprite>(); // list of resources 'SaveSelectedResource' has been called on, because of threading issues
        /// <summary>
        /// Static event thrown when a sprite finishes saving; DeferredLoadImageData listens to it
        /// while a load is deferred.
        /// </summary>
        static internal WeakEventStruct<ResourceSaveComplete> OnResourceSaveComplete = new WeakEventStruct<ResourceSaveComplete>();    // event to dispatch when a project has been saved
        internal delegate void ResourceSaveComplete( GMSprite _resId );
    }
}
