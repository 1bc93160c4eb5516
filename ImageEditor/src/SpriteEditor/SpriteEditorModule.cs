/*
 * Hosts the IDE editor window for one sprite resource. It builds the window from the
 * "SpriteEditorWindow" layout, binds the sprite to a dope sheet and to its sequence on a preview
 * canvas, and mirrors every change notification from the sprite back into the gadgets through
 * Controller_OnChange. Initialise picks a path from Params[0]: a saved layout node, a bookmark, or
 * a list of sprites, which is checked against the static OpenEditors map so that a sprite already
 * open is focused instead of opened twice. Frame edits from shortcuts, dope-sheet broadcasts and
 * drag-and-drop run through UndoManager, and the static copy buffer lets frames move between
 * editor instances. Opening the nine-slice settings panel adds a second canvas in a grid column
 * and turns on guide dragging and slice picking on the preview canvas. Closing removes the editor
 * from OpenEditors on OnCloseBegin, and OnDestroyed then unhooks project, sprite and shortcut
 * subscriptions and deactivates the module.
 */
using CorePlugins.Attributes;
using Core.CoreOS.System;
using Core.CoreOS.FileAPI;
using System;
using SolbeTec.Core.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.SpriteEditor.Addons;
using SolbeTec.Plugins.SpriteEditor.Resize;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.SpriteEditor
{
    [global::CorePlugins.Attributes.Module("Sprite Editor", "Allows editing of sprites")]
    public class SpriteEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        #region Static

        /// <summary>
        /// Outline colour for the box drawn around the sprite's full width and height in the
        /// preview canvas's OnRender handler. It is static, so every editor instance draws with the
        /// same colour.
        /// </summary>
        private static Colour kBBoxColour = new Colour(0x80808080);

        /// <summary>
        /// These are indexed by resource id's, which can be reused. So any accesses must check
        /// gadgets are valid
        /// </summary>
        public static readonly Dictionary<GMSprite, SpriteEditorModule> OpenEditors = new Dictionary<GMSprite, SpriteEditorModule>();

        /// <summary>
        /// Static, so a splitter position written back when one editor's nine-slice canvas is
        /// destroyed becomes the starting width of the nine-slice column in the next editor opened
        /// this session. The write-back stores 100 minus column 0's percentage, so a column 0 left
        /// at 65 gives 35 here.
        /// </summary>
        private static float m_gridSplitPC = 40;     // 40% of the editor window to the nine slice canvas

        // mouse interaction radio in pixels for picking guide lines
        private static int ms_grabPixelDist = 8;

        #endregion

        #region Fields

        private GUIBase m_bboxInputArea;
        private Window m_window;
        private Label m_widthLabel;
        private SpriteResizeDialog m_spriteResizeDialog;
        private Button m_btnResize;
        private GUIBase m_toleranceStack;
        private ComboBox m_collisionMode;
        private ConfirmDialog m_deleteDialog;
        private GUIBase m_swfControls;
        private GUIBase m_swfControlsParent;
        /// <summary>
        /// Child index of the SWF/vector controls inside "controls_panel", read before the controls
        /// may be removed. When the sprite type changes back to SWF or Vector, Controller_OnChange
        /// uses it (minus one) to put them back in place.
        /// </summary>
        private int m_swfControlsIndex;
        private ComboBox m_originCombo;
        private NumericTextBox m_textboxOrigX;
        private NumericTextBox m_textboxOrigY;
        /// <summary>
        /// True for Spine and SWF sprites. It makes the dope sheet read-only and turns delete, add,
        /// insert, copy, paste and cut of frames into no-ops.
        /// </summary>
        private bool m_freezeFrames;
        private Label m_heightLabel;
        /// <summary>
        /// True while a resize dialog opened by an image import is showing. OpenImageEditor checks
        /// it so that such a dialog is left in place and is not moved over to the image editor.
        /// </summary>
        private bool m_importImagesResizeDialogActive;
        /// <summary>
        /// Re-entrancy guard shared by UpdateCollisionKind and SetCollisionKind. Selecting a combo
        /// item from code raises OnValueChanged, and without this flag that would record a new
        /// undoable collision-kind change while the UI is only being synced to the model.
        /// </summary>
        private bool m_skipeSpriteColKind;
        private GMSprite m_sprite;
        internal ModulePackage ModulePackage;
        private ComboBox m_comboCollisionType;
        private ComboBox m_comboTextureGroups;
        private SequenceCanvas m_previewCanvas;
        private SpriteDopeSheet m_dopesheet;
        /// <summary>
        /// Static, so frames copied in one sprite editor can be pasted into another. Null means
        /// nothing is copied. m_copySprite records the sprite the buffer was filled from;
        /// PasteFrames compares its type and size with the target sprite.
        /// </summary>
        private static IList<CopyItem> m_copyBuffer;
        private static GMSprite m_copySprite;
        private Label m_spriteexport;
        private Label m_spriteTypeLabel;
        private bool m_disposed;
        private Button m_editImages;
        /// <summary>
        /// Raised while the collision-mode combo's own selection is being written to bboxMode. The
        /// change notification that follows reselects the combo item, and this flag keeps that
        /// reselection from starting a second write.
        /// </summary>
        private bool m_ignoreColMode;
        private CheckBox m_tileHCheckbox;
        private CheckBox m_tileVCheckbox;
        private CheckBox m_preMultiplyCheckbox;
        private CheckBox m_use3DCheckbox;
        private CheckBox m_edgeFilteringCheckbox;
        private GUIBase m_texgroupLabel;
        private SpriteEditorRenderModeGizmoToggleTool m_renderModeGizmoToggleTool;
        private Button m_btnToggleRenderModeGizmos;
        private SpritePreviewMaskAddon m_maskAddon;
        private TextBox m_nameTextBox;
        private Window m_ninesliceWin;
        private Window m_texSettingsWin;
        private Slider m_swfPrecisionSlider;
        /// <summary>
        /// Raised while Controller_OnChange pushes a new swfPrecision into the slider, so the
        /// slider's completion handler does not write the converted value back to the sprite.
        /// </summary>
        private bool m_bIgnorePrecisionSliderChange;
        private SolbeTec.KeyboardShortcuts.Shortcut[] m_shortcuts;
        /// <summary>
        /// Coalesces width and height notifications. Only one post-layout refresh is queued until
        /// it has run, so changing both dimensions in one action refreshes the labels and canvases
        /// once.
        /// </summary>
        private bool m_pendingSizeChange;
        private MessageDialog m_importFailedDialog;
        /// <summary>
        /// Whether the nine-slice column, canvas and guide handlers are currently installed.
        /// ToggleNinesliceMode uses it to ignore repeated requests for the same state.
        /// </summary>
        private bool m_bNinesliceMode;
        private Grid m_previewGrid;
        private ComboBox m_highlightCombo;
        private ColourSelectButton m_highlightColourButton;
        private ComboBox m_selectedSliceCombo;
        private ComboBox m_tileModeCombo;
        private SequenceCanvas m_nineSliceCanvas;
        /// <summary>
        /// Last play-head position shown on the nine-slice canvas. Dopesheet_HeadChanged redraws
        /// that canvas only when the dope sheet head differs from it.
        /// </summary>
        private float m_nineSliceHead;
        private DockSplitter m_splitter;
        /// <summary>
        /// Undo action id returned by StartUndoableAction when a guide drag begins.
        /// Canvas_OnMouseUp passes it to EndUndoableAction, so one drag becomes a single undo step.
        /// </summary>
        private Guid ninesliceGuideUndo;
        /// <summary>
        /// The sprite element found as the first child of the nine-slice canvas.
        /// ShowTransformHandles selects and deselects it to show or hide the transform handles.
        /// </summary>
        private CanvasSprite m_canvasSprite;

        #endregion

        #region Bookmarks

        /// <summary>
        /// Bookmark that identifies a sprite editor by the sprite object it shows. Two bookmarks
        /// are equal when they reference the same sprite, which is how ApplyActiveBookmarks and
        /// GetBookmark match a bookmark to an editor.
        /// </summary>
        public class SpriteBookmark : Bookmark, IEquatable<SpriteBookmark>
        {
            private GMSprite m_spriteId;
            public GMSprite _spriteId
            {
                get => m_spriteId;
                // The value is passed through Preprocess, and the result is kept only if it is a
                // GMSprite. Any other result stores null, which GetBookmark then treats as
                // "nothing to open".
                set => m_spriteId = Preprocess(value) as GMSprite;
            }

            public override ResourceBase InspectableResource => m_spriteId;

            public override bool Equals(object obj)
            {
                if (obj is SpriteBookmark rhs)
                    return Equals(rhs);

                return false;
            }

            public override int GetHashCode()
            {
                return _spriteId.GetHashCode().GetHashCode();
            }

            public bool Equals(SpriteBookmark _rhs)
            {
                if (_rhs == null)
                    return false;

                if (ReferenceEquals(this, _rhs))
                    return true;

                // Sprite identity is compared with ==, so two distinct bookmark objects on the
                // same sprite count as equal.
                if (_spriteId == _rhs._spriteId)
                    return true;

                return false;
            }
        }

        #endregion

        #region Preferences

        /// <summary>
        /// Settings registered with PreferencesManager in PluginInitialised. The ConfirmImport and
        /// LoadVectorSpritesAsVectors key strings are also passed straight to
        /// ConfirmDialog.ShowDialog by the import paths, which tie those dialogs to these stored
        /// choices.
        /// </summary>
        public class SpriteEditorPrefs
        {
            public const string ConfirmImport = "cloud.Sprite Editor.Confirm Dialogs.Confirm Import Dialog";
            public const string FailedToLoad = "cloud.Sprite Editor.Confirm Dialogs.Failed To Load Choice";
            public const string ResizeOrigin = "cloud.Sprite Editor.ResizeOrigin";
            public const string LoadVectorSpritesAsVectorsPref = "cloud.Sprite Editor.Confirm Dialogs.LoadVectorSpriteAsVectors";

            [Prefs(ConfirmImport, "Automatic dialog choice on file import", "SpriteEditorPref_ImportImages",
                ePrefType.Enum, new object[] { false, false })]
            public ConfirmDialog.eStandardAcceptancePreference ConfirmImportPref { get; set; } = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;

            [Prefs(FailedToLoad, "Automatic choice for images that failed to load", "SpriteEditorPref_FailedToLoadImages",
                ePrefType.Enum, new object[] { false, false })]
            public ConfirmDialog.eStandardAcceptancePreference ChoiceFailedToLoad { get; set; } = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;

            [Prefs(LoadVectorSpritesAsVectorsPref, "Load vector sprites as vectors", "SpritePref_LoadVectorSpritesAsVectors",
                ePrefType.Enum, new object[] { false, false })]
            public ConfirmDialog.eStandardConfirmPreference LoadVectorSpritesAsVectors { get; set; } = ConfirmDialog.eStandardConfirmPreference.ShowDialog;

            [Prefs(ResizeOrigin, "Apply resize and scale to sprite origin", "SpritePref_ResizeOrigin")]
            public bool ResizeApplyToOrigin { get; set; } = true;
        }
        /// <summary>
        /// Filled by PluginInitialised and left null before that runs. Unload unregisters the type
        /// but does not clear this property.
        /// </summary>
        public static SpriteEditorPrefs PrefSettings { get; private set; }

        #endregion

        #region Setup

        private IBookmarkManager BookmarkManager => IDE.BookmarkManager;

        /// <summary>
        /// Called when the plugin is initialised. Contains plugin initialisation
        /// routines.
        /// </summary>
        public static void PluginInitialised()
        {
            // register Sprite Editor settings
            PreferencesManager.Register(typeof(SpriteEditorPrefs));
            // The instance is fetched after Register, from the type that was just registered, and
            // cached for the static PrefSettings accessor.
            PrefSettings = PreferencesManager.Get<SpriteEditorPrefs>();
        }

        /// <summary>
        /// Reverses PluginInitialised's registration of the settings type.
        /// </summary>
        public static void Unload()
        {
            PreferencesManager.Unregister(typeof(SpriteEditorPrefs));
        }

        public ModulePackage Package => ModulePackage;
        /// <summary>
        /// A one-element array holding the current sprite. After the editor closes, Sprite has been
        /// set to null, so the single entry is null.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds() => new[] { m_sprite };
        public string OpenCommand => "open_sprite_editor";

        /// <summary>
        /// The toggle tool is created in OnSpriteTypeChanged only for eGMSpriteType.Vector, so this
        /// reflects a gizmo choice only for vector sprites.
        /// </summary>
        public SequenceCanvas.eVectorSpriteRenderMode RenderModeGizmoMode => m_renderModeGizmoToggleTool.CurrentGizmo;

        private IWindowInterface WindowInterface => ModulePackage.WindowManager;

        #endregion

        #region Operational

        public bool IsSequencePlaying => m_dopesheet.IsSequencePlaying;

        /// <summary>
        /// Null when no sprite is assigned. The preview canvas, nine-slice canvas and dope sheet
        /// bind to this sequence rather than to the sprite itself.
        /// </summary>
        public GMSequence SequenceResource => SpriteResource?.sequence;

        private GMSprite SpriteResource => m_sprite;

        /// <summary>
        /// Gets and sets the currently edited sprite.
        /// </summary>
        public GMSprite Sprite
        {
            get => m_sprite;
            // The old sprite's change, preview and delete handlers are detached, and the window
            // and dope sheet are unbound, before the field is replaced. This keeps notifications
            // from a sprite no longer shown out of this editor; assigning null only runs this
            // teardown.
            set
            {
                if (m_sprite != null)
                {
                    m_sprite.StopWatchingForChange(Controller_OnChange);
                    m_sprite.adapter<GMSpriteAdapter>().OnPreviewGeneratingChange.Remove(PreviewGeneratingChange);
                    m_sprite.OnDeleted -= Controller_OnDelete;

                    if (m_window != null)
                    {
                        m_window.UnbindModelObject();
                        m_dopesheet.UnbindModelObject();
                    }
                }

                m_sprite = value;

                if (SpriteResource != null)
                {
                    // A sprite with a null or empty frame list gets one frame through the adapter
                    // at assignment time, so the dope sheet and preview start with at least one
                    // frame to show.
                    if (SpriteResource.frames == null || !SpriteResource.frames.Any())
                    {
                        m_sprite.adapter<GMSpriteAdapter>().AddFrame();
                    }

                    SpriteResource.StartWatchingForChange(Controller_OnChange);
                    SpriteResource.OnDeleted += Controller_OnDelete;

                    UpdateWindowTitleBars();

                    // While the adapter reports that a preview is being generated,
                    // PreviewGeneratingChange deactivates the SWF precision slider.
                    m_sprite.adapter<GMSpriteAdapter>().OnPreviewGeneratingChange.DoEveryTime(PreviewGeneratingChange);
                }

                // Binding only happens once the window exists. CreateEditorWindow sets m_window
                // and creates m_dopesheet before it assigns Sprite, so this branch runs during
                // window creation.
                if (m_window != null && m_sprite != null)
                {
                    m_window.BindModelObject(SpriteResource);
                    m_dopesheet.BindModelObject(SequenceResource);

                    // don't allow the sprite editor to have frame negative
                    DopeSheetTrack track = m_dopesheet?.Tracks?.TrackPanel?.Tracks?.FirstOrDefault();
                    // Only the first dope-sheet track is changed here, so its keys cannot be
                    // dragged to a negative time.
                    if (track != null)
                        track.AllowNegativeKey = false;
                }
            }
        }

        /// <summary>
        /// Greys out the precision slider while the adapter regenerates a preview, and enables it
        /// again when generation ends.
        /// </summary>
        private void PreviewGeneratingChange(bool _isGenerating)
        {
            if (m_swfPrecisionSlider != null)
                m_swfPrecisionSlider.Deactivated = _isGenerating;
        }

        /// <summary>
        /// Entry point from the plugin manager. Params[0] chooses the path: an XmlNode restores a
        /// saved layout, a SpriteBookmark focuses or opens its editor, and anything else is cast to
        /// a list of sprites. An optional Params[2] gives the workspace, and an optional Params[3]
        /// gives an init action string.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            ModulePackage = _ide;

            // With no package or params the module stays inert and no shortcuts are registered.
            // Otherwise shortcuts are registered before dispatching, and each path that ends
            // without a window removes them again.
            if (_ide == null || _ide.Params == null)
                return;

            // add shortcuts
            m_shortcuts = AddShortcuts();

            // if the sprite editor module is being made from a load of a prior project - we need
            // to deserialise and message our controller properly
            XmlNode node = _ide.Params[0] as XmlNode;
            // Layout restore defers window creation to LoadProjectLayout, which waits until the
            // whole IDE layout has been restored.
            if (node != null) // restoring from a project layout
            {
                LoadProjectLayout(node);
            }
            else if (_ide.Params[0] is SpriteBookmark bookmark)
            {
                GetBookmark(bookmark);
            }
            else
            {
                // Any Params[0] that is neither a layout node nor a bookmark is cast directly to a
                // resource list, and each element is then cast to GMSprite in the loop below.
                IReadOnlyList<ResourceBase> ids = (IReadOnlyList<ResourceBase>)_ide.Params[0];
                if (ids != null)
                {
                    List<GMSprite> newIds = new List<GMSprite>();
                    foreach (GMSprite resourceId in ids)
                    {
                        // open up an existing editor
                        if (OpenEditors.TryGetValue(resourceId, out SpriteEditorModule editor))
                        {
                            // A sprite that already has an editor gets that editor focused and
                            // panned to, and the init action (resize or import) runs on the
                            // existing editor rather than on a duplicate.
                            if (editor.m_window != null)
                            {
                                _ide.WindowManager.SetFocus(editor.m_window);
                                _ide.WindowManager.PanToGadget(editor.m_window);
                                editor.PerformInitAction(_ide.Params);
                            }
                        }
                        else
                        {
                            newIds.Add(resourceId);
                        }
                    }

                    // This instance takes the first sprite that is not yet open. Each further one
                    // is opened by issuing open_sprite_editor again with a one-element list, null
                    // at index 1 and the same workspace, so every sprite gets its own module
                    // instance. Example: for [A (open), B, C], A's editor is focused, B's window
                    // is built here, and the command runs once for C without an init action.
                    if (newIds.Count > 0)
                    {
                        TabItem workspace = (_ide.Params.Length > 2 ? _ide.Params[2] as TabItem : null);
                        if (workspace == null)
                            workspace = _ide.WindowManager.CurrentWorkspace;

                        CreateEditorWindow(newIds[0], workspace);
                        PerformInitAction(_ide.Params);

                        foreach (GMSprite id in newIds.Skip(1))
                        {
                            object[] commandParams = { new List<GMSprite> { id }, null, workspace };

                            Command.execute("open_sprite_editor", commandParams);
                        }

                        // Returning here skips the deactivation below; that deactivation is
                        // reached when the list is null or every listed sprite was already open.
                        return;
                    }
                }

                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
        }

        /// <summary>
        /// Only Params[3] is looked at. "Resize" applies only to bitmap sprites, because of the
        /// when clause, and a missing or unknown action string does nothing.
        /// </summary>
        private void PerformInitAction(object[] _params)
        {
            if (_params != null && _params.Length >= 4)
            {
                // A null or non-string entry gives a null switch value, which matches no case.
                switch (_params[3] as string)
                {
                    case "Resize" when SpriteResource?.type == eGMSpriteType.Bitmap:
                        OpenResizeDialog(true, true, true);
                        break;
                    case "Import":
                        Import();
                        break;
                    case "Import Strip":
                        ImportFromStrip();
                        break;
                }
            }
        }

        /// <summary>
        /// Creates the main window's layout.
        /// </summary>
        /// <returns></returns>
        private Window CreateEditorWindow(GMSprite _id, TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
        {
            // create our layout using ids from marked up XAML
            var layoutObjects = ModulePackage.WindowManager.CreateLayout("SpriteEditorWindow");
            // An empty layout, or a first layout object that is not a Window, returns null before
            // m_window is set, so none of the setup below happens and the caller gets no window.
            if (layoutObjects == null || layoutObjects.Count == 0)
                return null;

            Window w = layoutObjects[0] as Window;
            if (w == null)
                return null;

            m_window = w;
            // Destroying the window disposes this module, which closes the resize and failure
            // dialogs and clears the cursor. Teardown of the subscriptions is registered
            // separately further down.
            m_window.OnDestroyed.DoEveryTime(_g =>
            {
                Dispose();
            });

            //Dope sheet
            m_dopesheet = new SpriteDopeSheet(this);
            // Dope-sheet events are routed to this module. Header clicks move the play head, key
            // moves reorder frames, files dropped from the OS are appended, and broadcast messages
            // from its toolbar run the frame commands.
            m_dopesheet.OnHeaderMouseDown.DoEveryTime(DopeSheet_HeaderMouseDown);
            m_dopesheet.OnKeyMoved.DoEveryTime(DopeSheet_KeyMoved);
            m_dopesheet.OnKeyResized.DoEveryTime(DopeSheet_KeyResized);
            m_dopesheet.OnOSDnd.DoEveryTime(DopeSheet_OnOsDndEvent);
            m_dopesheet.OnBroadcast.DoEveryTime(DopeSheet_BroadcastEvent);
            // The dope sheet has to exist before Sprite is assigned below, because the setter
            // binds m_dopesheet whenever m_window is set.
            m_window.FindGadget("sprite_frames_container").AddChildGadget(m_dopesheet);

            // set the controller halfway through setup - this allows it to correctly update our gadgets
            // as it is being deserialised and rebind its XAML references.
            Sprite = _id;

            // create our resize dialog
            m_spriteResizeDialog = new SpriteResizeDialog(ModulePackage.WindowManager, SpriteResource);

            // These three lookups, and those in SubscribeToGadgets, rely on gadget ids defined by
            // the "SpriteEditorWindow" layout.
            m_nameTextBox = m_window.FindGadget<TextBox>("textbox_name");
            m_texSettingsWin = m_window.FindGadget<Window>("texsettings_window");
            m_ninesliceWin = m_window.FindGadget<Window>("nslice_settings_window");

            // update vis and auxiliary gadgets
            SubscribeToGadgets(w);
            // CreateCanvasArea must come before InitialiseToolbar, which receives m_previewCanvas,
            // and before OnSpriteTypeChanged further down, which uses the canvas's zoom widget.
            CreateCanvasArea();
            m_dopesheet.InitialiseToolbar(m_previewCanvas);
            // Relies on m_comboCollisionType having been found in SubscribeToGadgets just above.
            UpdateCollisionKind(SpriteResource.collisionKind);
            UpdateWindowTitleBars();
            UpdateTextureGroups();
            ToggleBboxUI();

            // Removing the entry from OpenEditors when closing begins means a later open request
            // for this sprite builds a fresh editor instead of focusing one that is going away.
            w.OnCloseBegin.DoEveryTime(TryRemoveOpenEditor);
            m_window.OnDestroyed.DoEveryTime(_reason => EditorWindow_OnCloseBegin());
            // The window joins the given workspace as the root of its own window chain. That chain
            // is what SaveProjectLayout saves and what a restored chainInfo is applied to.
            ModulePackage.WindowManager.AddChainRoot(w, _workspace);
            ModulePackage.WindowManager.SetFocus(w, true);
            ModulePackage.WindowManager.PanToGadget(w);

            // Only set when the window is rebuilt from a saved project layout.
            if (_chainInfo != null)
            {
                var chain = ModulePackage.WindowManager.FindParentChain(m_window);
                chain.RestoreWorkspaceChainInfo(_chainInfo);
            }

            //Project layout saver
            ProjectLayout.RegisterForSave(w, this, SaveProjectLayout, "open_sprite_editor");

            // register bookmark type
            Command.execute("register_bookmark_type", this, "open_sprite_editor");
            // Reactivates any stored bookmarks whose sprite is the one this editor now shows.
            BookmarkManager?.ApplyActiveBookmarks<SpriteBookmark>(m_window, _bm => ((SpriteBookmark)_bm)._spriteId == Sprite);

            // TryAdd leaves an existing entry for the same sprite unchanged.
            OpenEditors.TryAdd(_id, this);

            // Zoom-to-fit runs on every layout update until the window has been restored and the
            // preview has a non-zero clip height; then the handler removes itself. Until then each
            // pass fits again, so layouts that run at zero size do not leave the preview at a
            // wrong zoom.
            if (SpriteResource.frames.Count > 0 && m_previewCanvas != null)
            {
                bool restored = false;
                m_window.OnRestoreWindow.DoOnce(() => { restored = true; });
                LayoutCallback onLayoutUpdate = null;
                onLayoutUpdate = delegate (bool _updated, rect _contentArea, rect _clipArea)
                {
                    if (restored && m_previewCanvas.RelativeClipRect.h > 0)
                        m_window.OnLayoutUpdate.Remove(onLayoutUpdate); // Removes this
                    if (SpriteResource.frames.Count == 0)
                        return;

                    // With a sequence the view is fitted and centred. Without one it is panned to
                    // the middle centre with zero offsets.
                    if (SequenceResource != null)
                        m_previewCanvas.ZoomCentreFit(false);
                    else
                        m_previewCanvas.PanAreaZoom(PanDestination.MiddleCenter, 0, 0, 0, false);
                };
                m_window.OnLayoutUpdate.DoEveryTime(onLayoutUpdate);
            }

            // Both settings panels start minimised. Restoring the nine-slice panel later is what
            // turns nine-slice mode on.
            m_texSettingsWin?.Minimize(true, true);
            m_ninesliceWin?.Minimize(true, true);

            if (m_ninesliceWin?.MinimizeButton != null && m_ninesliceWin.WindowTitleBar != null)
                m_ninesliceWin.MinimizeButton.HookMouseEvents(m_ninesliceWin.WindowTitleBar);
            if (m_texSettingsWin?.MinimizeButton != null && m_texSettingsWin.WindowTitleBar != null)
                m_texSettingsWin.MinimizeButton.HookMouseEvents(m_texSettingsWin.WindowTitleBar);

            // NinesliceInit needs m_ninesliceWin and the preview grid from the window.
            // OnSpriteTypeChanged then deactivates the nine-slice panel for any type other than
            // Bitmap.
            NinesliceInit();
            OnSpriteTypeChanged(SpriteResource.type);

            var project = SpriteResource.project;
            // These three handlers keep the texture-group combo current and are unsubscribed in
            // EditorWindow_OnCloseBegin when the window is destroyed.
            project.OnResourceAdded += Project_OnResourceAddedRemoved;
            project.OnResourceRemoved += Project_OnResourceAddedRemoved;
            project.OnActiveConfigChanged += Project_OnActiveConfigChanged;

            return w;
        }

        private void Project_OnResourceAddedRemoved(ResourceBase _id)
        {
            // Only texture groups being added or removed rebuild the combo; other resources are
            // ignored.
            if (_id is GMTextureGroup)
                UpdateTextureGroups();
        }

        private void Project_OnActiveConfigChanged(string _newConfig)
        {
            UpdateTextureGroups();
        }

        /// <summary>
        /// Called once at window creation and again for each "type" change. Tiling, 3D,
        /// premultiply, edge filtering and the nine-slice panel are enabled only for Bitmap
        /// sprites.
        /// </summary>
        private void OnSpriteTypeChanged(eGMSpriteType _type)
        {
            // Spine and SWF frames come from their source data, so the dope sheet is made
            // read-only and the frame commands check this flag.
            m_freezeFrames = _type == eGMSpriteType.Spine || _type == eGMSpriteType.SWF;
            m_dopesheet.ReadOnly = m_freezeFrames;

            // hide nineslice if not normal
            DeactivateSection(m_ninesliceWin, _type != eGMSpriteType.Bitmap);

            // no tilinG!
            if (m_tileHCheckbox != null) m_tileHCheckbox.Deactivated = _type != eGMSpriteType.Bitmap;
            if (m_tileVCheckbox != null) m_tileVCheckbox.Deactivated = _type != eGMSpriteType.Bitmap;

            // no 3D on anything but normal type sprites
            if (m_use3DCheckbox != null) m_use3DCheckbox.Deactivated = _type != eGMSpriteType.Bitmap;
            if (m_preMultiplyCheckbox != null) m_preMultiplyCheckbox.Deactivated = _type != eGMSpriteType.Bitmap;
            if (m_edgeFilteringCheckbox != null) m_edgeFilteringCheckbox.Deactivated = _type != eGMSpriteType.Bitmap;

            if (m_spriteTypeLabel != null)
            {
                switch (_type)
                {
                    case eGMSpriteType.Spine:
                        m_spriteTypeLabel.LocalisationCaption = "SpriteEditor_SpineLabel";
                        m_spriteTypeLabel.ToolTipLocalisationCaption = "SpriteEditor_SpineLabelTT";
                        break;

                    case eGMSpriteType.SWF:
                        m_spriteTypeLabel.LocalisationCaption = "SpriteEditor_SWFLabel";
                        m_spriteTypeLabel.ToolTipLocalisationCaption = "SpriteEditor_SWFLabelTT";
                        break;

                    case eGMSpriteType.Vector:
                        m_spriteTypeLabel.LocalisationCaption = "SpriteEditor_SVGLabel";
                        m_spriteTypeLabel.ToolTipLocalisationCaption = "SpriteEditor_SVGLabelTT";
                        break;

                    default:
                        m_spriteTypeLabel.RequestDisabled = true;
                        break;
                }
            }

            // The widget is switched off and back on and its tool flags cleared before any
            // vector-only buttons are added.
            m_previewCanvas.ShowZoomWidget = false;
            m_previewCanvas.ShowZoomWidget = true;
            m_previewCanvas.ZoomWidget.ToolFlags = SolbeTec.GUI.Gadgets.ToolWidget.ZoomWidget.eToolFlags.None;

            // The render-mode toggle is created only for vector sprites. It starts in Solid mode;
            // each click on its button moves to the next mode, and each change is copied to the
            // preview canvas's VectorSpriteRenderMode.
            if (_type == eGMSpriteType.Vector)
            {
                m_renderModeGizmoToggleTool = new SpriteEditorRenderModeGizmoToggleTool(m_previewCanvas, SequenceCanvas.eVectorSpriteRenderMode.Solid);

                m_btnToggleRenderModeGizmos = m_previewCanvas.ZoomWidget.AddSettingsToolButton(
                    "Sequence/icon_backdrop.png", "settings_backdrop",
                    "SequenceCanvas_ToggleBackdrop", "SequenceCanvas_ToggleBackdropSpecific",
                    true, m_renderModeGizmoToggleTool);
                m_renderModeGizmoToggleTool.SetToggleButton(m_btnToggleRenderModeGizmos);
                m_btnToggleRenderModeGizmos.OnButtonClick.DoEveryTime(() => m_renderModeGizmoToggleTool.ToggleNextTool());
                m_renderModeGizmoToggleTool.OnGizmoChanged.DoEveryTime(_mode =>
                {
                    m_previewCanvas.VectorSpriteRenderMode = _mode;
                });
            }
        }

        /// <summary>
        /// Does nothing when the window is null or already in the requested state. Deactivating
        /// minimises the window first, but reactivating does not restore it.
        /// </summary>
        private void DeactivateSection(Window _window, bool _deactivate)
        {
            if (_window != null && _window.Deactivated != _deactivate)
            {
                if (_deactivate)
                    _window.Minimize(true, true);

                _window.Deactivated = _deactivate;
                if (_window.MinimizeButton != null)
                {
                    _window.MinimizeButton.Deactivated = _deactivate;
                }
                _window.WindowTitleBar.Deactivated = _deactivate;
                _window.WindowTitleBar.TitleLabel.Deactivated = _deactivate;
                _window.RequestDisabled = _deactivate;
            }
        }

        /// <summary>
        /// Manual bbox inputs are enabled only in Manual mode. Because &amp;&amp; binds tighter
        /// than ||, the tolerance slider is enabled when bboxMode is Automatic, when collisionKind
        /// is Precise, or when it is PrecisePerFrame with any bboxMode except FullImage. Example:
        /// PrecisePerFrame with FullImage leaves the slider disabled, while Precise with FullImage
        /// enables it.
        /// </summary>
        private void ToggleBboxUI()
        {
            ToggleEnableBboxInput(SpriteResource.bboxMode == eBboxMode.Manual);
            ToggleSliderControls(SpriteResource.bboxMode == eBboxMode.Automatic || (SpriteResource.collisionKind == eSpriteColKind.Precise || SpriteResource.collisionKind == eSpriteColKind.PrecisePerFrame && SpriteResource.bboxMode != eBboxMode.FullImage));
            ToggleCollisionTypeOptions();
        }

        /// <summary>
        /// Finds the gadgets by their layout ids, fills them from the sprite and wires their
        /// events. It runs once per window, after Sprite has been assigned, because it reads
        /// SpriteResource directly.
        /// </summary>
        private void SubscribeToGadgets(GUIBase _window)
        {
            if (_window == null)
                return;

            Button btnImport = _window.FindGadget<Button>("btn_import");
            m_editImages = _window.FindGadget<Button>("btn_edit");
            m_tileHCheckbox = _window.FindGadget<CheckBox>("tileh_checkbox");
            m_tileVCheckbox = _window.FindGadget<CheckBox>("tilev_checkbox");
            m_preMultiplyCheckbox = _window.FindGadget<CheckBox>("premultiply_checkbox");
            m_use3DCheckbox = _window.FindGadget<CheckBox>("use3d_checkbox");
            m_edgeFilteringCheckbox = _window.FindGadget<CheckBox>("edgefiltering_checkbox");
            Button btnOK = _window.FindGadget<Button>("btn_ok");
            m_comboCollisionType = _window.FindGadget<ComboBox>("combo_collisiontype");
            m_comboTextureGroups = _window.FindGadget<ComboBox>("combo_texturegroup");
            m_bboxInputArea = _window.FindGadget("grid_colmask_manual");
            m_texgroupLabel = _window.FindGadget("texgroup_label");
            m_widthLabel = _window.FindGadget<Label>("label_width");
            m_heightLabel = _window.FindGadget<Label>("label_height");
            m_collisionMode = _window.FindGadget<ComboBox>("combo_colmode");
            m_textboxOrigX = _window.FindGadget<NumericTextBox>("textbox_xorig");
            m_textboxOrigY = _window.FindGadget<NumericTextBox>("textbox_yorig");
            m_originCombo = _window.FindGadget<ComboBox>("combobox_origin");
            m_swfControls = _window.FindGadget("swf_controls");
            // The parent and index are taken before the controls may be removed below, so
            // Controller_OnChange can put them back when the type changes.
            m_swfControlsParent = m_swfControls.FocusParent;
            m_swfControlsIndex = _window.FindGadget("controls_panel").ChildGadgets.IndexOf(m_swfControls);
            m_swfPrecisionSlider = _window.FindGadget<Slider>("swf_slider");
            // The slider works in quality units, and the adapter's helpers convert between quality
            // and the sprite's swfPrecision in both directions.
            m_swfPrecisionSlider.SliderValue = GMSpriteAdapter.GetSWFQualityValueFromPrecision(SpriteResource.swfPrecision);
            m_swfPrecisionSlider.OnSliderChangeComplete.DoEveryTime(SwfPrecisionSlider_ChangeComplete);

            // Sprites that are neither SWF nor Vector have no precision to edit, so the controls
            // are removed from the layout but kept in m_swfControls.
            if (SpriteResource.type != eGMSpriteType.SWF && SpriteResource.type != eGMSpriteType.Vector)
                m_swfControls.RemoveFromParent();

            if (m_widthLabel != null)
            {
                m_widthLabel.LocalisationArguments = new[] { SpriteResource.width.ToString() };
            }
            if (m_heightLabel != null)
            {
                m_heightLabel.LocalisationArguments = new[] { SpriteResource.height.ToString() };
            }

            m_btnResize = _window.FindGadget<Button>("btn_resize");
            if (m_btnResize != null)
            {
                m_btnResize.Deactivated = SpriteResource.type != eGMSpriteType.Bitmap;
                m_btnResize.OnButtonClick.DoEveryTime(() => OpenResizeDialog(true, true, true));
                m_btnResize.HotkeyName = "Resize Sprite";
            }

            m_toleranceStack = m_window.FindGadget("stack_tolerance");

            // external sprite export
            m_spriteexport = _window.FindGadget<Label>("sprite_export");
            if (m_spriteexport != null)
                m_spriteexport.HandleMouseEvents = true;
            UpdateSpriteExportState();

            m_spriteTypeLabel = _window.FindGadget<Label>("sprite_type_label");

            if (m_originCombo != null)
            {
                // A locked origin disables the origin preset combo and both coordinate boxes. The
                // "lockOrigin" case in Controller_OnChange repeats this on change.
                m_originCombo.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
            }

            if (m_textboxOrigX != null)
            {
                m_textboxOrigX.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
            }

            if (m_textboxOrigY != null)
            {
                m_textboxOrigY.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
            }

            if (m_collisionMode != null)
            {
                // The list index and the eBboxMode value are used interchangeably here and in the
                // handler below, so the combo items must be listed in enum order.
                m_collisionMode.SelectionListBox.SelectListItem((int)(SpriteResource.bboxMode), true);
                m_collisionMode.OnSelectionChange.DoEveryTime(_item =>
                {
                    // When the combo itself started the write, the bboxMode notification that
                    // reselects the item is ignored through m_ignoreColMode.
                    if (m_ignoreColMode)
                        return;

                    int ind = m_collisionMode.SelectionListBox.GetListItemIndex(_item);
                    m_ignoreColMode = true;
                    // If an undoable action is already open, the mode is written directly so that
                    // it joins that action instead of starting a nested one.
                    if (UndoManager.CurrentAction == null)
                    {
                        UndoManager.DoUndoableAction("Changed sprite collision mode", SpriteResource,
                            () =>
                            {
                                SpriteResource.bboxMode = (eBboxMode)ind;
                            });
                    }
                    else
                    {
                        SpriteResource.bboxMode = (eBboxMode)ind;

                    }
                    m_ignoreColMode = false;
                });
            }

            if (m_comboCollisionType != null)
            {
                m_comboCollisionType.OnValueChanged.DoEveryTime(delegate (string a)
                {
                    // The first selected gadget's layout id decides the collision kind; see
                    // SetCollisionKind.
                    this.SetCollisionKind(m_comboCollisionType.SelectionListBox.GadgetSelections[0]);
                });
            }

            if (m_comboTextureGroups != null)
            {
                // The handler is removed before it is added, so it is never subscribed twice.
                m_comboTextureGroups.OnSelectionChange.Remove(TextureGroupSelected);
                m_comboTextureGroups.OnSelectionChange.DoEveryTime(TextureGroupSelected);
            }

            if (btnOK != null)
            {
                // The OK button closes the window with reason Cancel.
                btnOK.OnButtonClick.DoEveryTime(() => m_window.Close(eWindowCloseReason.Cancel));
            }

            if (btnImport != null)
            {
                btnImport.OnButtonClick.DoEveryTime(Import);
            }

            if (m_editImages != null)
            {
                m_editImages.OnButtonClick.DoEveryTime(OpenImageEditor);
            }
        }

        /// <summary>
        /// The selected item's Tag holds the texture group, set in CreateNewTextureGroupItem. The
        /// change is recorded as one undo step on the sprite.
        /// </summary>
        private void TextureGroupSelected(GUIBase _selection)
        {
            if (m_sprite == null)
                return;

            UndoManager.DoUndoableAction("Changed sprite texture group", SpriteResource,
                () =>
                {
                    SpriteResource.textureGroupId = (GMTextureGroup)_selection.Tag;
                });
        }

        private void SwfPrecisionSlider_ChangeComplete(float newvalue)
        {
            // Ignored while Controller_OnChange is syncing the slider from the model; otherwise
            // the quality value is converted back to a precision and stored.
            if (!m_bIgnorePrecisionSliderChange)
                SpriteResource.swfPrecision = GMSpriteAdapter.GetSWFPrecisionValueFromQuality(newvalue);
        }

        /// <summary>
        /// Resizing applies only to bitmap sprites. An open resize dialog is focused. If the sprite
        /// is open in the image editor and delegation is allowed, the resize is handed to that
        /// editor; otherwise this editor's own dialog opens on the window's desktop.
        /// </summary>
        private void OpenResizeDialog(bool _allowCancel, bool allowChangeSize, bool _allowOpenInImageEditor)
        {
            if (SpriteResource?.type != eGMSpriteType.Bitmap)
            {
                return;
            }

            if (m_spriteResizeDialog.IsOpen)
            {
                ModulePackage.WindowManager.SetFocus(m_spriteResizeDialog.Window);
            }
            else
            {
                if (_allowOpenInImageEditor)
                {
                    // The command returns an object. A null or false result falls through to the
                    // built-in dialog below.
                    var retVal = Command.execute("is_open_in_image_editor", m_sprite);

                    if (retVal != null && (bool)retVal)
                    {
                        Command.execute("open_image_editor_resize", m_sprite, _allowCancel, allowChangeSize);
                        return;
                    }
                }
                // The two flags are passed through to the dialog unchanged.
                m_spriteResizeDialog.OpenResizeDialog(ModulePackage.WindowManager.FindContainingDesktop(m_window), _allowCancel, allowChangeSize);
            }
        }

        private void OnConfigChanging(string _newcfg, string _oldcfg)
        {
        }

        /// <summary>
        /// Update the list box in the editor that shows the available texture groups ot add the sprite to
        /// </summary>
        private void UpdateTextureGroups()
        {
            // A sprite with no texture group is given the project's first group. This writes to
            // the resource itself, not only to the combo.
            if (SpriteResource.textureGroupId == null)
                SpriteResource.textureGroupId = SolbeTec.Resources.ProjectInfo.Current?.TextureGroups?.FirstOrDefault();

            // The list is rebuilt from scratch, with one layout item per texture group in project
            // order.
            this.m_comboTextureGroups.SelectionListBox.RemoveAllListItems(false);

            foreach (GMTextureGroup txg in SolbeTec.Resources.ProjectInfo.Current.TextureGroups)
            {
                GUIBase item = this.CreateNewTextureGroupItem(txg);
                this.m_comboTextureGroups.AddItem(item);
                if (txg == SpriteResource.textureGroupId)
                {
                    // The selection handler is detached while the matching item is shown as the
                    // current value, so this sync does not record an undoable texture-group
                    // change.
                    m_comboTextureGroups.OnSelectionChange.Remove(TextureGroupSelected);
                    this.m_comboTextureGroups.SetDisplayGadget(item);
                    m_comboTextureGroups.OnSelectionChange.DoEveryTime(TextureGroupSelected);
                }
            }
        }

        /// <summary>
        /// Each item is built from the "SpriteEditor_TextureGroup_Item" layout, bound to the group
        /// for display, and tagged with it for TextureGroupSelected.
        /// </summary>
        private GUIBase CreateNewTextureGroupItem(GMTextureGroup _textureGroup)
        {
            var itemLayoutObjects = ModulePackage.WindowManager.CreateLayout("SpriteEditor_TextureGroup_Item");
            GUIBase item = (GUIBase)itemLayoutObjects[0];
            item.BindModelObject(_textureGroup);
            item.Tag = _textureGroup;
            return item;
        }

        private void CreateCanvasArea()
        {
            //Sprite preview area
            GUIBase spriteHolder = m_window.FindGadget("sprite_preview_container");
            // Without the container or a sprite the method returns before creating the canvas,
            // leaving m_previewCanvas null, which later calls such as OnSpriteTypeChanged
            // dereference.
            if (spriteHolder == null || m_sprite == null)
                return;

            spriteHolder.OnOSDnd.DoEveryTime(OnOsDndEvent);

            // ~eEditorFlags.None sets every flag bit, so all editor features of the canvas are
            // requested.
            m_previewCanvas = new SequenceCanvas(true, false, true, ModulePackage.WindowManager, ~SequenceCanvas.eEditorFlags.None);
            m_previewCanvas.BindPropertyName = "headPosition";
            m_previewCanvas.BindModelObject(SequenceResource);
            // The preview is read-only and only viewport gizmo interaction is allowed, which turns
            // off zooming by mouse on this canvas.
            m_previewCanvas.ReadOnly = true;
            m_previewCanvas.AllowedInteractions = eUserInteraction.ViewportGizmo; // deactivate zoom
            m_previewCanvas.OnOSDnd.DoEveryTime(OnOsDndEvent);
            m_previewCanvas.ShowZoomWidget = true;
            m_previewCanvas.ZoomWidget.ToolFlags = SolbeTec.GUI.Gadgets.ToolWidget.ZoomWidget.eToolFlags.None;
            m_previewCanvas.BackdropStyleName = null;
            m_previewCanvas.BackdropFitMargin = null;
            m_previewCanvas.CacheInView = false;
            m_previewCanvas.EnableNineSlice = SequenceCanvas.eNineSliceRenderMode.Disabled;

            spriteHolder.AddChildGadget(m_previewCanvas);

            m_previewCanvas.OnOriginDragged.DoEveryTime(delegate (float _ox, float _oy)
            {
                m_textboxOrigX.Value = _ox;
                m_textboxOrigY.Value = _oy;
            });

            // Draws the sprite's full bounds in screen space. Example: ClipScale 2, ClipOffset
            // (10, 5), sprite 32x16 gives a box at (-20, -10) of size 64x32, using floor for the
            // position and round for the size.
            m_previewCanvas.OnRender.DoEveryTime(delegate (TimeSpan a, rect b)
            {
                // Sprite bounds

                float scale = m_previewCanvas.Layout.ClipScale;
                float offx = m_previewCanvas.Layout.ClipOffsetX;
                float offy = m_previewCanvas.Layout.ClipOffsetY;
                Scene.DrawBox((float)Math.Floor(scale * (-offx)), (float)Math.Floor(scale * (-offy)), (float)Math.Round(SpriteResource.width * scale), (float)Math.Round(SpriteResource.height * scale), kBBoxColour);
            });

            //Preview mask addon
            this.m_maskAddon = new SpritePreviewMaskAddon(m_window, m_previewCanvas, SpriteResource);
            // The mask addon gets frame, zoom, render and mouse hooks through AddAddon before it
            // is added to the container as a gadget.
            this.AddAddon(m_maskAddon);

            spriteHolder.AddChildGadget(m_maskAddon);

            // While the mask overlay is toggled on and the bbox is Manual, the canvas allows no
            // interactions of its own, so mouse input goes to the addon for editing the mask.
            m_maskAddon.OnToggleChanged.DoEveryTime(delegate (bool _active)
            {
                bool bEnable = _active && SpriteResource.bboxMode == eBboxMode.Manual;
                m_previewCanvas.AllowedInteractions = bEnable ? eUserInteraction.None : eUserInteraction.ViewportGizmo;
            });

        }

        /// <summary>
        /// Duplicate addons are ignored. Addons are never removed, so each one stays hooked to the
        /// preview canvas for the editor's lifetime.
        /// </summary>
        public void AddAddon(SpritePreviewAddon _addon)
        {
            if (this.Addons.Contains(_addon))
                return;

            // The addon asks for the frame at the dope sheet's current display head and for the
            // canvas zoom on demand, instead of caching them.
            _addon.GetCurrentFrame += () => m_sprite.adapter<GMSpriteAdapter>().GetFrameIndexAtHead(m_dopesheet.SequenceDisplayHead);
            _addon.GetZoom += () => m_previewCanvas.Zoom;

            m_previewCanvas.OnPostClientRender.DoEveryTime(_addon.OnRender);

            // Mouse positions are converted from canvas-relative coordinates to the canvas child's
            // space before they reach the addon, so addons work in sprite coordinates.
            Action<float, float, eMouseButtons, Action<float, float, eMouseButtons>> mouseEvent = (_x, _y, _b, _event) =>
            {
                m_previewCanvas.Layout.ConvertRelativePositionToChildSpace(_x, _y, out _x, out _y);
                _event(_x, _y, _b);
            };

            m_previewCanvas.OnMouseDown.DoEveryTime((_x, _y, _b) => mouseEvent(_x, _y, _b, _addon.MouseDown));
            m_previewCanvas.OnMouseOver.DoEveryTime((_x, _y, _b) => mouseEvent(_x, _y, _b, _addon.MouseOver));
            m_previewCanvas.OnMouseUp.DoEveryTime((_x, _y, _b) => mouseEvent(_x, _y, _b, _addon.MouseUp));

            this.Addons.Add(_addon);
        }

        /// <summary>
        /// Only Move drops are handled. Every file must have a supported extension, or end in .swf
        /// or .json, so one unsupported file rejects the whole drop; the error message depends on
        /// whether more than one file was dropped.
        /// </summary>
        private void OnOsDndEvent(eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
        {
            if (_type == eOSDndEventType.Move)
            {
                // Accepted drops go through ImportImageFiles, which asks for confirmation before
                // importing.
                if (_filenames != null && _filenames.All(_f => TelvoTia.HasSupportedExtension(_f) || _f.EndsWith(".swf") || _f.EndsWith(".json")))
                    ImportImageFiles(_filenames);
                else
                {
                    string msg = _filenames != null && _filenames.Count > 1 ? "ImageEditor_InvalidFileGroup" : "ImageEditor_InvalidFileSingle";
                    ConfirmDialog.ShowDialog("MessageDialog", null, msg, "SpriteEditor_InvalidFileFormat_Title");
                }
            }
        }

        /// <summary>
        /// A drop on the dope sheet uses the same extension check, but accepted files go to
        /// AddImageFiles and are appended without the import confirmation.
        /// </summary>
        private void DopeSheet_OnOsDndEvent(eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
        {
            if (_type == eOSDndEventType.Move && _filenames != null)
            {
                if (_filenames.All(_f => TelvoTia.HasSupportedExtension(_f) || _f.EndsWith(".swf") || _f.EndsWith(".json")))
                    AddImageFiles(_filenames);
                else
                {
                    string msg = _filenames.Count > 1 ? "ImageEditor_InvalidFileGroup" : "ImageEditor_InvalidFileSingle";
                    ConfirmDialog.ShowDialog("MessageDialog", null, msg, "SpriteEditor_InvalidFileFormat_Title");
                }
            }
        }

        /// <summary>
        /// Broadcast message names from the dope sheet map onto the same frame commands as the
        /// keyboard shortcuts; unknown messages are ignored.
        /// </summary>
        private void DopeSheet_BroadcastEvent(DopeSheet _sender, string _message, object[] _params)
        {
            switch (_message)
            {
                case "Sprite_AddFrame":
                    AddFrame();
                    break;

                case "Sprite_InsertFrame":
                    InsertFrame();
                    break;

                case "Sprite_CutSelected":
                    CutFrames();
                    break;

                case "Sprite_CopyFrames":
                    CopySelectedFrames();
                    break;

                case "Sprite_PasteFrames":
                    PasteFrames();
                    break;

                case "Sprite_DeleteFrames":
                    DeleteFrames();
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the frame list in the order of the keyframes on the "frames" track, and commits
        /// it only when the count matches and the order differs. Otherwise the undo action just
        /// recorded is discarded. Example: frames [A, B, C] with keys now [B, A, C] are committed;
        /// a key moved but still in the same order gives [A, B, C] and nothing is kept.
        /// </summary>
        private void DopeSheet_KeyMoved(DopeSheetKey _key, float _newkey, bool _snapped)
        {
            bool cancelUndo = true;
            UndoManager.DoUndoableAction("Moved key", SpriteResource, delegate
            {
                if (_key is SpriteFrameDopeKey)
                {
                    // Reads the key order straight from the sequence's "frames" root track, after
                    // the dope sheet has already moved the key.
                    IReadOnlyList<IKeyframe> keyframes = ((KeyframeStore<SpriteFrameKeyframe>)SequenceResource.adapter<GMSequenceAdapter>().getRootTrackByName("frames").adapter<GMTrackAdapter>().getKeyframeStore()).GetKeyframes();
                    ResourceList<GMSpriteFrame> newFrames = new ResourceList<GMSpriteFrame>();
                    if (keyframes != null)
                    {
                        for (int i = 0; i < keyframes.Count; i++)
                        {
                            // Keys without a SpriteFrameKeyframe that references a GMSpriteFrame
                            // are skipped. That makes the count smaller than the frame list, which
                            // blocks the commit.
                            if (keyframes[i].First() is SpriteFrameKeyframe frameKey && frameKey.Id is GMSpriteFrame frame)
                                newFrames.Add(frame);
                        }
                    }

                    // only commit when the frame order has actually changed
                    if (newFrames.Count == SpriteResource.frames.Count && !newFrames.SequenceEqual(SpriteResource.frames))
                    {
                        newFrames.Owner = SpriteResource;
                        SpriteResource.frames = newFrames;
                        cancelUndo = false;
                    }
                }
            });

            // Drops the empty undo step when no new order was committed.
            if (cancelUndo)
                UndoManager.DiscardLastAction();
        }

        private void DopeSheet_KeyResized(DopeSheetKey _key, float _newlength, bool _snapped)
        {
        }

        /// <summary>
        /// The head jumps to the clicked time. If the click was not clamped, the rest of the mouse
        /// gesture is handed to the head pin so dragging keeps scrubbing.
        /// </summary>
        private void DopeSheet_HeaderMouseDown(float _key, bool _clamped)
        {
            m_dopesheet.SetSequenceHead(_key, true);
            if (!_clamped)
                ModulePackage.WindowManager.TransferGadgetMouseEvents(m_dopesheet.HeadPin);
        }

        #endregion

        #region Shortcuts

        /// <summary>
        /// Each shortcut is registered with KeyboardShortcutManager through SC as it is built. The
        /// array is kept in m_shortcuts so that RemoveShortcuts can unregister the same objects
        /// later.
        /// </summary>
        private SolbeTec.KeyboardShortcuts.Shortcut[] AddShortcuts()
        {
            List<SolbeTec.KeyboardShortcuts.Shortcut> shortcuts = new List<SolbeTec.KeyboardShortcuts.Shortcut>()
            {
                SC("SpriteEditor.Play",TogglePlay),
                SC("SpriteEditor.JumpToStart", JumpToStart),
                SC("SpriteEditor.JumpToEnd", JumpToEnd),
                SC("Select All", SelectAllFrames),
                SC("Add Broadcast Message", ShortCut_AddBroadcastMessage),
                SC("Delete", DeleteFrames),
                SC("Backspace", DeleteFrames),
                SC("SpriteEditor.AddFrame", AddFrame),
                SC("Insert", InsertFrame),
                SC("Copy", CopySelectedFrames),
                SC("Paste", PasteFrames),
                SC("Cut", CutFrames),
                SC("Cancel", CancelAction),
                SC("Rename", Rename),
                SC("SpriteEditor.EditSprite", OpenImageEditor),
                SC("Import Image", Import),
                SC("Resize Sprite", () => OpenResizeDialog(true, true, true))
            };

            // SC returns null when an action is missing, so such entries are dropped rather than
            // stored.
            shortcuts.RemoveAll(delegate(SolbeTec.KeyboardShortcuts.Shortcut shortcut) { return shortcut == null; });

            return shortcuts.ToArray();
        }

        /// <summary>
        /// Registers a ModuleShortcut bound to this module as its context, or logs and returns null
        /// when no action is given.
        /// </summary>
        private SolbeTec.KeyboardShortcuts.Shortcut SC(string _hotkeyName, Action _action)
        {
            if (_action == null)
            {
                Log.WriteLine(eLog.Developer, $"Error registering shortcut '{_hotkeyName}' in {nameof(SpriteEditorModule)} - Action is required");
                return null;
            }

            ModuleShortcut shortcut = new ModuleShortcut(_hotkeyName, _action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }

        /// <summary>
        /// A null array is allowed. Each shortcut that fails to unregister is logged, and the
        /// remaining ones are still processed.
        /// </summary>
        private void RemoveShortcuts(SolbeTec.KeyboardShortcuts.Shortcut[] shortcuts)
        {
            if (shortcuts == null)
            {
                return;
            }

            foreach (SolbeTec.KeyboardShortcuts.Shortcut s in shortcuts)
            {
                if (!SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.UnregisterShortcut(s))
                {
                    Core.Utils.Log.WriteLine(Core.Utils.eLog.Developer, "Error removing shortcut from {0}",
                        nameof(SpriteEditorModule));
                }
            }
        }

        /// <summary>
        /// NineslicePanAreaFocus is set when the mouse is over the nine-slice canvas and cleared
        /// when it is over the preview content, so zoom commands act on the canvas under the mouse.
        /// </summary>
        [PluginFunction("pan_area_zoomin", "", "zoom in pan area")]
        public void PanAreaZoomIn()
        {
            // hidden control behind panel which is on focus
            var _g = NineslicePanAreaFocus ? m_nineSliceCanvas : m_previewCanvas;
            if (_g != null)
            {
                _g.ZoomIn();
            }
        }

        [PluginFunction("pan_area_zoomout", "", "zoom in pan area")]
        public void PanAreaZoomOut()
        {
            var _g = NineslicePanAreaFocus ? m_nineSliceCanvas : m_previewCanvas;
            if (_g != null)
            {
                _g.ZoomOut();
            }
        }

        [PluginFunction("pan_area_reset", "", "zoom reset pan area")]
        public void PanAreaZoomReset()
        {
            var _g = NineslicePanAreaFocus ? m_nineSliceCanvas : m_previewCanvas;
            if (_g != null)
            {
                _g.ZoomReset();
            }
        }

        /// <summary>
        /// Plays when stopped and stops when playing, based on the dope sheet's own state.
        /// </summary>
        [PluginFunction("sequence_editor_toggle_play", "", "Toggle play mode")]
        public void TogglePlay()
        {
            if (!IsSequencePlaying)
                m_dopesheet.PlaySequence();
            else m_dopesheet.StopSequence();
        }

        private void JumpToStart()
        {
            m_dopesheet.RewindSequence();
        }

        private void JumpToEnd()
        {
            m_dopesheet.FastfowardSequence();
        }

        /// <summary>
        /// Selects the keys of every dope-sheet track, including non-frame tracks such as broadcast
        /// messages.
        /// </summary>
        [PluginFunction("select_all_frames", "", "select all frames in the frame view.")]
        public void SelectAllFrames()
        {
            IEnumerable<DopeSheetKey> sequenceKeys = m_dopesheet.Items.SelectMany(track => track.Keyframes);
            m_dopesheet.SelectKeys(sequenceKeys);
        }

        [PluginFunction("sprite_add_broadcast_message", "", "add broadcast message")]
        public void ShortCut_AddBroadcastMessage()
        {
            this.m_dopesheet?.AddNewBroadcastMessage();
        }

        [PluginFunction("delete_frames", "", "delete selected frames in the frame view.")]
        public void DeleteFrames()
        {
            // Spine and SWF frames cannot be deleted.
            if (m_freezeFrames)
                return;

            // The selection is copied into a list now, because the dialog callback runs later and
            // DeselectAll clears the live selection after the delete.
            IList<SequenceDopeSheetKey> selectedKeys = GetSelectedKeys().ToList();
            if (selectedKeys.Count == 0)
                return;

            // A vector sprite keeps at least one frame. When the selection covers as many keys as
            // there are frames, nothing happens.
            if (this.SpriteResource.type == eGMSpriteType.Vector && selectedKeys.Count == SpriteResource.frames.Count)
                return;// cannot delete all frames from a vector type sprite

            // A delete dialog that is still open is closed and replaced.
            m_deleteDialog?.Close();
            m_deleteDialog = ConfirmDialog.ShowDialog("OKCancelDialog",
                _result =>
                {
                    // Only OK deletes. The preference key passed below stores the user's choice
                    // for this dialog.
                    if (_result != ConfirmDialog.eResult.OK)
                        return;

                    UndoManager.DoUndoableAction(string.Format("Delete {0} keys", selectedKeys.Count), SpriteResource, delegate
                    {
                        ResourceList<GMSpriteFrame> frames = SpriteResource.frames;
                        bool bDirty = false;
                        foreach (SequenceDopeSheetKey key in selectedKeys)
                        {
                            // Frame keys remove both the frame and its stored data. Other keys,
                            // such as broadcast messages, are only removed from their track.
                            if (key is SpriteFrameDopeKey spriteFrameKey)
                            {
                                RemoveSpriteFrame(((SpriteFrameKeyframe)spriteFrameKey.Keyframe.First()).Id as GMSpriteFrame, frames);
                                bDirty = true;
                            }
                            else
                            {
                                // The false argument is passed through to the track adapter's
                                // removeKeyframe.
                                key.Track.adapter<GMTrackAdapter>().removeKeyframe(key.Key, false);
                            }
                        }

                        if (bDirty)
                            SpriteResource.frames = frames;

                        // Deleting every frame of a bitmap sprite adds one empty frame inside the
                        // same undo step, so the sprite is not left without frames.
                        if (SpriteResource.frames.Count == 0)
                            this.Sprite.adapter<GMSpriteAdapter>().AddFrame();
                    });

                    m_dopesheet.DeselectAll();
                    // An incremental project save is queued for after the next layout pass.
                    WindowManager.OnPostLayout.DoOnce(() => IDE.SaveProjectIncremental());
                },
                "Dialog_DeleteFrame_Query", "Dialog_Confirm", "cloud.Image Editor.Confirm Dialogs.frameDeleteConfirm", false);

            // The dialog is registered, focused and owned only when ShowDialog returned one. Its
            // close handler clears m_deleteDialog.
            if (m_deleteDialog != null)
            {
                m_deleteDialog.OnCloseBegin.DoEveryTime(() => m_deleteDialog = null);
                ModulePackage.WindowManager.AddWindow(m_deleteDialog);
                ModulePackage.WindowManager.SetFocus(m_deleteDialog);
                ModulePackage.WindowManager.SetOwner(m_deleteDialog);
            }
        }

        [PluginFunction("add_sprite_frame", "", "add empty frame")]
        public void AddFrame()
        {
            // Frames are added only to bitmap sprites whose frames are not frozen, each add as one
            // undo step.
            if (m_freezeFrames || Sprite?.type != eGMSpriteType.Bitmap)
                return;

            UndoManager.DoUndoableAction("Add frame", SpriteResource, delegate
            {
                Sprite.adapter<GMSpriteAdapter>().AddFrame();
            });
        }

        [PluginFunction("insert_sprite_frame", "", "insert empty frame")]
        public void InsertFrame()
        {
            if (m_freezeFrames || Sprite?.type != eGMSpriteType.Bitmap)
                return;

            // Inserts after the last selected frame key, or at the end when no frame is selected.
            // Example: a selected frame at index 2 inserts at 3; with no selection and five frames
            // it inserts at 5.
            int index = GetSelectedFrameIndex();
            if (index == -1)
                index = SpriteResource.frames.Count;
            else index++;

            UndoManager.DoUndoableAction("Insert frame at " + index, SpriteResource, delegate
            {
                m_sprite.adapter<GMSpriteAdapter>().AddFrame(index, true);
            });
        }

        [PluginFunction("copy_frames", "", "copy all selected frames.")]
        public void CopySelectedFrames()
        {
            if (m_freezeFrames || Sprite?.type != eGMSpriteType.Bitmap)
                return;

            // Each copy starts a fresh buffer. If no keys are selected the buffer stays null, and
            // m_copySprite keeps its previous value until CopyKey next creates a buffer.
            m_copyBuffer = null;
            foreach (DopeSheetKey dopeKey in m_dopesheet.Tracks.SelectedKeys)
                CopyKey((SequenceDopeSheetKey)dopeKey);
        }

        [PluginFunction("paste_frames", "", "paste all copied frames.")]
        public void PasteFrames()
        {
            if (m_freezeFrames || Sprite?.type != eGMSpriteType.Bitmap)
                return;

            if (m_copyBuffer == null || m_copyBuffer.Count == 0 || m_copySprite == null)
                return;

            // Pasting needs the target sprite to have the same runtime type as the sprite the
            // frames were copied from.
            if (Sprite.GetType() != m_copySprite.GetType())
                return;

            // The whole paste is one undo step.
            UndoManager.DoUndoableAction("Paste", SpriteResource, delegate
            {
                // Get the index of the current frame being displayed
                int index = GetSelectedFrameIndex();
                // The paste position is worked out as in InsertFrame: right after the last
                // selected frame, or at the end.
                if (index == -1)
                    index = SpriteResource.frames.Count;
                else index++;

                // Insert each new key directly after index
                foreach (CopyItem copyItem in m_copyBuffer.ToList())
                {
                    // The loop runs over a copy of the buffer, so entries that are no longer
                    // usable can be removed from the buffer during the loop.
                    SequenceDopeSheetKey dopeKey = copyItem.Key;
                    GMSpriteFrame frame = copyItem.Frame as GMSpriteFrame;

                    GMBaseTrack track = dopeKey.Track;
                    // Entries whose track has gone, or which hold no frame (non-frame keys), are
                    // dropped from the buffer for good.
                    if (track == null || frame == null)
                    {
                        m_copyBuffer.Remove(copyItem);
                        continue;
                    }

                    if (dopeKey is SpriteFrameDopeKey)
                    {
                        SpriteFrameDopeKey spriteFrameKey = dopeKey as SpriteFrameDopeKey;
                        SpriteFrameKeyframe sprKey = (SpriteFrameKeyframe)spriteFrameKey.Keyframe.First();
                        if (frame == null)
                        {
                            YYDebug.BreakDebugger();
                            Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, "Trying to delete missing sprite frame with id " + sprKey.Id);
                        }
                        else
                        {
                            GMSprite spr = m_copySprite;

                            // The index is incremented after each frame, so copied frames land one
                            // after another, clamped to [0, frame count]. Example: with frame 1
                            // selected the first goes to 2, and three copies go to 2, 3 and 4.
                            int frameIndex = MathHelper.Clamp(index++, 0, SpriteResource.frames.Count);
                            // A source sprite of a different size has its frames resized and
                            // copied through ImageGallery; a same-size source keeps each key's
                            // stretch and length.
                            if (spr.width != SpriteResource.width || spr.height != SpriteResource.height)
                            {
                                ImageGallery.ResizeAndCopyFrameToSprite(frame, frameIndex, spr, this.SpriteResource);
                            }
                            else
                            {
                                Sprite.adapter<GMSpriteAdapter>().AddFrame(frame, frameIndex, spriteFrameKey.Stretch, spriteFrameKey.Length);
                            }
                        }
                    }
                }
            });
        }

        [PluginFunction("cut_frames", "", "cut all selected frames.")]
        public void CutFrames()
        {
            if (m_freezeFrames || Sprite?.type != eGMSpriteType.Bitmap)
                return;

            // The copy happens before the delete dialog asks for confirmation, so the frames stay
            // copied even if the delete is cancelled.
            CopySelectedFrames();
            DeleteFrames();
        }

        [PluginFunction("cancel_current_action", "", "cancel any current undoable action.")]
        public void CancelAction()
        {
            // Each addon is asked to abandon whatever interaction it has in progress.
            foreach (SpritePreviewAddon a in Addons)
                a.CancelAction();
        }

        [PluginFunction("rename_sprite", "", "rename the current focused sprite")]
        public void Rename()
        {
            // Focuses the name text box and selects its contents so typing replaces the name.
            ModulePackage.WindowManager.SetFocus(m_nameTextBox);
            m_nameTextBox.SelectAll();
        }
        #endregion

        #region GadgetManagement

        /// <summary>
        /// Event triggered when the model is changed by an undo
        /// </summary>
        /// <param name="_sender"></param>
        /// <param name="_property"></param>
        private void Controller_OnChange(object _sender, string _property)
        {
            // Notifications that arrive after the window is gone, or that come from anything other
            // than the sprite being edited, are ignored.
            if (_sender == null || _property == null ||
                m_window == null || m_window.Destroyed)
                return;

            // Only changes to this editor's own sprite are handled.
            if (_sender != SpriteResource)
                return;

            switch (_property)
            {
                case "name":
                    UpdateWindowTitleBars();
                    break;

                case "frames":
                    // Both canvases redraw at the preview's current head. Spine sprites are also
                    // refitted because their bounds can change with new frames.
                    m_previewCanvas.DisplaySequence(m_previewCanvas.Head);
                    m_nineSliceCanvas?.DisplaySequence(m_previewCanvas.Head);
                    m_spriteResizeDialog.UpdateResizeDialogSprite();

                    if (SpriteResource?.type == eGMSpriteType.Spine && m_previewCanvas != null)
                    {
                        m_previewCanvas.ZoomCentreFit(false);
                    }
                    break;

                // Width and height changes both go to HandleSizeChange, which merges them into one
                // deferred refresh.
                case "width":
                    HandleSizeChange();
                    break;

                case "height":
                    HandleSizeChange();
                    break;

                case "collisionKind":
                    UpdateCollisionKind(SpriteResource.collisionKind);
                    ToggleBboxUI();
                    break;

                case "textureGroupId":
                    UpdateTextureGroups();
                    break;

                case "type":
                    // A type change removes the SWF/vector controls when they no longer apply,
                    // updates the type-dependent UI, and enables resizing only for Bitmap.
                    if (SpriteResource.type != eGMSpriteType.SWF && SpriteResource.type != eGMSpriteType.Vector)
                    {
                        if (m_swfControls.parent != null)
                            m_swfControls.RemoveFromParent();
                    }
                    OnSpriteTypeChanged(SpriteResource.type);

                    if (SpriteResource.type == eGMSpriteType.Bitmap)
                    {
                        m_btnResize.Deactivated = false;
                    }
                    else
                    {
                        if (SpriteResource.type == eGMSpriteType.SWF || SpriteResource.type == eGMSpriteType.Vector)
                        {
                            // SWF and Vector types put the controls back under their saved parent,
                            // one position before the index recorded in SubscribeToGadgets.
                            m_swfControlsParent.AddChildGadget(m_swfControls, m_swfControlsIndex - 1);
                        }
                        m_btnResize.Deactivated = true;
                    }
                    m_spriteResizeDialog.UpdateResizeDialogSprite();
                    break;

                case "sprite_export":
                    this.UpdateSpriteExportState();
                    break;

                case "lockOrigin":
                    if (m_originCombo != null)
                    {
                        m_originCombo.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
                    }

                    if (m_textboxOrigX != null)
                    {
                        m_textboxOrigX.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
                    }

                    if (m_textboxOrigY != null)
                    {
                        m_textboxOrigY.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
                    }
                    break;

                case "bboxMode":
                    ToggleBboxUI();

                    m_collisionMode.SelectionListBox.SelectListItem((int)(SpriteResource.bboxMode), true);

                    // Changing bboxMode to or from Manual updates whether the mask addon captures
                    // the mouse, using the same rule as the addon's toggle handler.
                    bool bEnable = m_maskAddon != null && m_maskAddon.Enabled && SpriteResource.bboxMode == eBboxMode.Manual;
                    m_previewCanvas.AllowedInteractions = bEnable ? eUserInteraction.None : eUserInteraction.ViewportGizmo;
                    break;

                case "swfPrecision":
                    // The flag stops SwfPrecisionSlider_ChangeComplete from writing this value
                    // back to the sprite.
                    m_bIgnorePrecisionSliderChange = true;
                    m_swfPrecisionSlider.SliderValue =
                        GMSpriteAdapter.GetSWFQualityValueFromPrecision(SpriteResource.swfPrecision);
                    m_bIgnorePrecisionSliderChange = false;
                    break;
            }
        }

        private void HandleSizeChange()
        {// last minute changes must occur
            // Only the first notification queues the refresh. Later width or height changes before
            // the next layout are covered by that same refresh, which reads the current values
            // when it runs.
            if (!m_pendingSizeChange)
            {
                m_pendingSizeChange = true;
                // The deferred work checks again whether the editor was disposed or lost its
                // sprite in the meantime.
                WindowManager.OnPostLayout.DoOnce(delegate
                {
                    m_pendingSizeChange = false;
                    if (Sprite == null || m_disposed)
                        return;

                    // "paint" resource dependent label values in the window with new ones
                    if (m_widthLabel != null)
                    {
                        m_widthLabel.LocalisationArguments = new[] { SpriteResource.width.ToString() };
                    }
                    if (m_heightLabel != null)
                    {
                        m_heightLabel.LocalisationArguments = new[] { SpriteResource.height.ToString() };
                    }

                    m_spriteResizeDialog?.UpdateResizeDialogSprite();

                    m_previewCanvas.DisplaySequence(m_previewCanvas.Head);
                    m_nineSliceCanvas?.DisplaySequence(m_previewCanvas.Head);
                    m_previewCanvas?.ZoomCentreFit(false);
                });
            }
        }

        /// <summary>
        /// Bitmap sprites always have the built-in editor. SWF, Vector and Spine count as editable
        /// only when their external editor path preference is non-empty.
        /// </summary>
        private bool HasEditor(eGMSpriteType _type)
        {
            switch (_type)
            {
                case eGMSpriteType.Bitmap:
                    return true;

                case eGMSpriteType.SWF:
                    return !string.IsNullOrEmpty(PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.SWF_Editor", false));
                case eGMSpriteType.Vector:
                    return !string.IsNullOrEmpty(PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.SVG_Editor", false));
                case eGMSpriteType.Spine:
                    return !string.IsNullOrEmpty(PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.Spine_Editor", false));

                default:
                    return false;
            }
        }

        private void UpdateSpriteExportState()
        {
            if (m_spriteexport != null)
            {
                List<GMTileSet> exportedTilesets;
                // When GetExportState returns true the export label is disabled. Otherwise it is
                // enabled with a tooltip listing the tilesets that use the sprite.
                if (m_sprite.adapter<GMSpriteAdapter>().GetExportState(out exportedTilesets))
                {
                    m_spriteexport.RequestDisabled = true;
                }
                else
                {
                    m_spriteexport.RequestDisabled = false;
                    m_spriteexport.ToolTipLocalisationCaption = "SpriteEditor_ToolTip_NoExport";
                    string tileset = "";
                    // Names are joined with ", ". Example: tilesets "Ground" and "Walls" give
                    // "Ground, Walls".
                    foreach (GMTileSet ts in exportedTilesets)
                    {
                        if (tileset.Length > 0) tileset += ", ";
                        tileset += ts.name;
                    }
                    m_spriteexport.ToolTipLocalisationArguments = new string[] { tileset };
                }
            }
        }

        private void Controller_OnDelete(object _sender)
        {
            if (_sender != SpriteResource)
                return;
            // Deleting the sprite closes its editor window, which then runs the usual close and
            // destroy teardown.
            m_window.Close();
        }

        private void UpdateCollisionKind(eSpriteColKind _colKind)
        {
            // Maps the enum value to the layout id of a combo item and selects it. The guard stops
            // that selection from starting SetCollisionKind.
            if (m_skipeSpriteColKind) return;
            m_skipeSpriteColKind = true;

            string name = null;
            switch (_colKind)
            {
                case eSpriteColKind.Precise: name = "precise"; break;
                case eSpriteColKind.PrecisePerFrame: name = "preciseperframe"; break;
                case eSpriteColKind.RectangleRotation: name = "rectanglerotation"; break;
                case eSpriteColKind.Rectangle: name = "rectangle"; break;
                case eSpriteColKind.Ellipse: name = "ellipse"; break;
                case eSpriteColKind.Diamond: name = "diamond"; break;
                case eSpriteColKind.SpineMesh: name = "spinemesh"; break;
            }

            // A kind not listed above has no name; it is logged as critical and breaks into the
            // debugger.
            if (name != null)
            {
                GUIBase item = m_comboCollisionType.FindGadget(name);
                if (item != null)
                {
                    this.m_comboCollisionType.SelectionListBox.SelectListItem(this.m_comboCollisionType.SelectionListBox.GetListItemIndex(item));
                }
                else
                {
                    SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Default, "Cannot set sprite collision kind, no gadget with ID '{0}'", name);
                }
            }
            else
            {
                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Critical, "Cannot set sprite collision kind, wrong entry set");
                YYDebug.BreakDebugger();
            }

            m_skipeSpriteColKind = false;
        }

        private void SetCollisionKind(GUIBase _item)
        {
            if (m_skipeSpriteColKind) return;
            m_skipeSpriteColKind = true;

            // The selected item's layout id names the kind. An item without an id is logged and
            // ignored, with the guard cleared first so later selections still work.
            if (_item.LayoutID == null)
            {
                m_skipeSpriteColKind = false;
                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Default, "Cannot set sprite collision kind, gadget does not specify an ID: rectangle/ellipse/diamond/precise/preciseperframe");
                YYDebug.BreakDebugger();
                return;
            }

            // Each recognised id writes collisionKind as its own undo step. The resulting
            // "collisionKind" notification then updates the combo and the bbox UI.
            switch (_item.LayoutID.Name)
            {
                case "precise":
                    UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => { SpriteResource.collisionKind = eSpriteColKind.Precise; });
                    break;

                case "preciseperframe":
                    UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => { SpriteResource.collisionKind = eSpriteColKind.PrecisePerFrame; });
                    break;

                case "rectangle":
                    UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => { SpriteResource.collisionKind = eSpriteColKind.Rectangle; });
                    break;

                case "rectanglerotation":
                    UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => { SpriteResource.collisionKind = eSpriteColKind.RectangleRotation; });
                    break;

                case "ellipse":
                    UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => { SpriteResource.collisionKind = eSpriteColKind.Ellipse; });
                    break;

                case "diamond":
                    UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => { SpriteResource.collisionKind = eSpriteColKind.Diamond; });
                    break;

                case "spinemesh":
                    UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => { SpriteResource.collisionKind = eSpriteColKind.SpineMesh; });
                    break;

                default:
                    SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Default, "Cannot set sprite collision kind, gadget does not specify an ID: rectangle/ellipse/diamond/precise/preciseperframe");
                    YYDebug.BreakDebugger();
                    break;
            }

            m_skipeSpriteColKind = false;
        }

        private void ToggleEnableBboxInput(bool _enable)
        {
            // Does nothing when the area is already in the requested state; otherwise it toggles
            // the area, its four labels and its four number boxes together.
            if (m_bboxInputArea.Deactivated == !_enable)
                return;

            m_bboxInputArea.Deactivated = !_enable;
            m_bboxInputArea.FindGadget("label_bbleft").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("label_bbtop").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("label_bbright").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("label_bbbottom").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("textbox_numleft").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("textbox_numtop").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("textbox_numright").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("textbox_numbottom").Deactivated = !_enable;
        }

        /// <summary>
        /// Same pattern for the tolerance slider and its text box, and it allows the tolerance
        /// stack to be missing from the layout.
        /// </summary>
        private void ToggleSliderControls(bool _enable)
        {
            if (m_toleranceStack == null)
                return;

            if (m_toleranceStack.Deactivated == !_enable)
                return;

            m_toleranceStack.Deactivated = !_enable;
            m_toleranceStack.FindGadget("slider_tolerance").Deactivated = !_enable;
            m_toleranceStack.FindGadget("textbox_tolerance").Deactivated = !_enable;
        }

        private void ToggleCollisionTypeOptions()
        {
            // Spine sprites may use only the spine mesh option, alongside "rectangle", which this
            // method never touches. All other types get every option except spine mesh.
            bool spine = SpriteResource.type == eGMSpriteType.Spine;

            if (m_comboCollisionType != null)
            {
                m_comboCollisionType.FindGadget("rectanglerotation").Deactivated = spine;
                m_comboCollisionType.FindGadget("ellipse").Deactivated = spine;
                m_comboCollisionType.FindGadget("diamond").Deactivated = spine;
                m_comboCollisionType.FindGadget("precise").Deactivated = spine;
                m_comboCollisionType.FindGadget("preciseperframe").Deactivated = spine;
                m_comboCollisionType.FindGadget("spinemesh").Deactivated = !spine;
            }
        }

        #endregion

        #region Image Editing

        private void Import()
        {
            // Multiple files may be chosen, starting in the IDE's default import folder.
            IOpenFileDialog fd = FileSystem.OpenFileDialog();
            fd.Filters = ResourcesHelper.GetSpriteFileFilters();
            fd.MultiSelect = true;
            fd.SelectFolder = false;
            fd.InitialDirectory = IDE.DefaultFileImportPath;

            // An exception thrown during the import is caught here and shown as a warning,
            // replacing any earlier warning. The error callback below does nothing.
            fd.ShowDialog(delegate (object _result, object _data)
            {
                try
                {
                    List<string> filenames = _result as List<string>;

                    if (filenames == null || !filenames.Any())
                        return;

                    ImportImageFiles(filenames);
                }
                catch
                {
                    // Only one failure warning is kept open at a time.
                    if (m_importFailedDialog != null)
                        m_importFailedDialog.Close();

                    m_importFailedDialog = MessageDialog.ShowWarning("Dialog_ImportFailed_Title", "Dialog_ImportFailed_Msg");
                }
            }, delegate (FileError _result, string _message, object _data)
            {
            });
        }

        private void ImportFromStrip()
        {
            IOpenFileDialog fd = FileSystem.OpenFileDialog();
            // A strip comes from a single image file, filtered by the image extensions TelvoTia
            // reports.
            fd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_ImageFiles"), TelvoTia.GetExtensionFilter()));
            fd.MultiSelect = false;
            fd.SelectFolder = false;
            fd.InitialDirectory = IDE.DefaultFileImportPath;

            fd.ShowDialog(delegate (object _result, object _data)
            {
                try
                {
                    string filename = _result as string;
                    if (filename != null)
                        DoImportStrip(filename);
                }
                catch
                {
                    if (m_importFailedDialog != null)
                        m_importFailedDialog.Close();

                    m_importFailedDialog = MessageDialog.ShowWarning("Dialog_ImportFailed_Title", "Dialog_ImportFailed_Msg");
                }
            }, delegate (FileError _result, string _message, object _data)
            {
            });

        }

        public void DoImportStrip(string _filename)
        {
            if (_filename == null)
                return;

            // The extension is lower-cased, so ".SVG" follows the same path as ".svg".
            string ext = RalvoVel.GetExtension(_filename).ToLower();

            var window = ConfirmDialog.ShowDialog("YesNoDialog",
                (_result) =>
                {
                    if (_result == ConfirmDialog.eResult.Yes)
                    {
                        // SVG files with the "svg" feature enabled get a second question about
                        // importing as vectors; every other file goes straight to the strip dialog
                        // as a raster image.
                        if (ext == ".svg" && IDE.IsFeatureEnabled("svg"))
                        {
                            var window = ConfirmDialog.ShowDialog("YesNoDialog",
                                (_result2) =>
                                {
                                    bool vectors = false;
                                    if (_result2 == ConfirmDialog.eResult.Yes)
                                        vectors = true;

                                    // A bitmap sprite that a tileset uses cannot be turned into a
                                    // vector sprite, so the import is stopped with a warning
                                    // naming that tileset.
                                    if (vectors && SpriteResource.type == eGMSpriteType.Bitmap)
                                    {
                                        GMTileSet tileSet = ResourcesHelper.RetrieveResourceListByType<GMTileSet>().FirstOrDefault(_ts => _ts.spriteId == this.m_sprite);
                                        if (tileSet != null)
                                        {
                                            MessageDialog.ShowWarning("SpriteEditor_ImportImagesTitle", "SpriteEditor_ImportSpineSwfBlocked", new string[] { tileSet.name });
                                            return;
                                        }
                                    }

                                    if (vectors)
                                    {
                                        GMShape shape = new GMShape();
                                        // If the SVG does not parse, no strip dialog is shown and
                                        // nothing is imported.
                                        if (shape.adapter<GMShapeAdapter>().ParseSVG(_filename))
                                        {
                                            var stripDialog = new SolbeTec.GUI.Gadgets.StripImportDialog(shape);
                                            stripDialog.OnResult.DoEveryTime((StripImportParams _params) => this.ImportImageStrip(_filename, _params, true));
                                            IDE.WindowManager.AddWindow(stripDialog);
                                            IDE.WindowManager.SetFocus(stripDialog);
                                        }
                                    }
                                    else
                                    {
                                        var stripDialog = new SolbeTec.GUI.Gadgets.StripImportDialog(_filename);
                                        stripDialog.OnResult.DoEveryTime((StripImportParams _params) => this.ImportImageStrip(_filename, _params, false));
                                        IDE.WindowManager.AddWindow(stripDialog);
                                        IDE.WindowManager.SetFocus(stripDialog);
                                    }

                                }, "SpriteEditor_ImportVectorSprite", "SpriteEditor_ImportVectorSpriteTitle", "cloud.Sprite Editor.Confirm Dialogs.LoadVectorSpriteAsVectors");
                            if (window != null)
                            {
                                ModulePackage.WindowManager.SetOwner(window);
                            }
                        }
                        else
                        {
                            var stripDialog = new SolbeTec.GUI.Gadgets.StripImportDialog(_filename);
                            stripDialog.OnResult.DoEveryTime((StripImportParams _params) => this.ImportImageStrip(_filename, _params, false));
                            IDE.WindowManager.AddWindow(stripDialog);
                            IDE.WindowManager.SetFocus(stripDialog);
                        }
                    }
                }, "SpriteEditor_ImportImages", "SpriteEditor_ImportImagesTitle", "cloud.Sprite Editor.Confirm Dialogs.Confirm Import Dialog");
            if (window != null)
            {
                ModulePackage.WindowManager.SetOwner(window);
            }
        }

        private void ImportImageStrip(string _filename, StripImportParams _params, bool _importAsVector)
        {
            // cancel any particular actions
            foreach (var addon in Addons)
                addon.CancelAction();

            // Running addon actions are cancelled first so that no in-progress overlay edit is
            // left running against frames the import replaces.
            UndoManager.ClearContext(null);

            // this is a basic import
            m_sprite.adapter<GMSpriteAdapter>().ImportImageStrip(_filename, _params, _importAsVector);
            // After the adapter has imported the strip, the view is refitted, and Bitmap and
            // Vector sprites are saved at once.
            m_previewCanvas.ZoomCentreFit(true);
            if (SpriteResource.type == eGMSpriteType.Bitmap || SpriteResource.type == eGMSpriteType.Vector)
                IDE.SaveSelectedResources(new List<ResourceBase>() { SpriteResource });
        }

        private void ImportImages(IReadOnlyList<string> _filenames, bool _importAsVectors)
        {
            // cancel any particular actions
            foreach (var addon in Addons)
                addon.CancelAction();

            // Vector imports skip the resize dialog. For raster imports, a true result means the
            // resize dialog took over the import, so the basic import below is skipped; a false
            // result may still supply pre-loaded images in yyImages.
            UndoManager.ClearContext(null);

            // the resize image dialog may be used to optionally resize import
            Dictionary<string, TelvoTia> yyImages = null;

            // The user may inhibit the resize dialog, so let the base import handle it
            if (!_importAsVectors && AddImagesWithResizeDialog(_filenames, true, out yyImages))
                return;

            // this is a basic import
            m_sprite.adapter<GMSpriteAdapter>().ImportImageFiles(_filenames, yyImages, _importAsVectors);
            // After a basic import the view is refitted, and Bitmap and Vector sprites are saved
            // at once.
            m_previewCanvas.ZoomCentreFit(true);

            if (SpriteResource.type == eGMSpriteType.Bitmap || SpriteResource.type == eGMSpriteType.Vector)
                IDE.SaveSelectedResources(new List<ResourceBase>() { SpriteResource });
        }

        #endregion

        #region Image Adding

        public void ImportImageFiles(IReadOnlyList<string> _filenames)
        {
            // An empty list does nothing. Only the first file's extension is checked, so it
            // decides the blocking check and the SVG question for the whole list.
            if (!_filenames.Any())
                return;

            string ext = RalvoVel.GetExtension(_filenames[0]).ToLower();

            // Spine (.json) or SWF files would turn a bitmap sprite into that type, so a sprite
            // that a tileset uses is blocked with a warning.
            if (ext == ".swf" || ext == ".json")
            {
                if (this.SpriteResource.type == eGMSpriteType.Bitmap)
                {
                    GMTileSet tileSet = ResourcesHelper.RetrieveResourceListByType<GMTileSet>().FirstOrDefault(_ts => _ts.spriteId == this.m_sprite);
                    if (tileSet != null)
                    {
                        MessageDialog.ShowWarning("SpriteEditor_ImportImagesTitle", "SpriteEditor_ImportSpineSwfBlocked", new string[] { tileSet.name });
                        return;
                    }
                }
            }

            // The import runs only after OK. The preference key passed below stores the user's
            // choice for this dialog.
            var window = ConfirmDialog.ShowDialog("OKCancelDialog",
                         (_result) =>
                         {
                             if (_result == ConfirmDialog.eResult.OK)
                             {
                                 // SVG with the "svg" feature asks whether to import as vectors.
                                 // Other files are imported as raster images.
                                 if (ext == ".svg" && IDE.IsFeatureEnabled("svg"))
                                 {
                                     var window = ConfirmDialog.ShowDialog("YesNoDialog",
                                         (_result2) =>
                                         {
                                             bool vectors = false;
                                             if (_result2 == ConfirmDialog.eResult.Yes)
                                                 vectors = true;

                                             if (vectors && SpriteResource.type == eGMSpriteType.Bitmap)
                                             {
                                                 GMTileSet tileSet = ResourcesHelper.RetrieveResourceListByType<GMTileSet>().FirstOrDefault(_ts => _ts.spriteId == this.m_sprite);
                                                 if (tileSet != null)
                                                 {
                                                     MessageDialog.ShowWarning("SpriteEditor_ImportImagesTitle", "SpriteEditor_ImportSpineSwfBlocked", new string[] { tileSet.name });
                                                     return;
                                                 }
                                             }

                                             ImportImages(_filenames, vectors);
                                         }, "SpriteEditor_ImportVectorSprite", "SpriteEditor_ImportVectorSpriteTitle", "cloud.Sprite Editor.Confirm Dialogs.LoadVectorSpriteAsVectors");
                                     if (window != null)
                                     {
                                         ModulePackage.WindowManager.SetOwner(window);
                                     }
                                 }
                                 else
                                 {
                                     ImportImages(_filenames, false);
                                 }
                             }
                         }, "SpriteEditor_ImportImages", "SpriteEditor_ImportImagesTitle", "cloud.Sprite Editor.Confirm Dialogs.Confirm Import Dialog");
            if (window != null)
            {
                ModulePackage.WindowManager.SetOwner(window);
            }
        }

        public void AddImageFiles(IReadOnlyList<string> _filenames)
        {
            // An empty list is ignored. The resize helper is told this is an import only when the
            // sprite has no frames yet. When it does not take over, vector sprites get vector
            // images appended; other sprites get images appended and are saved.
            if (_filenames.Any())
            {
                // the resize image dialog may be used to optionally resize import (it may scale or be inactive)
                if (!AddImagesWithResizeDialog(_filenames, SpriteResource.frames.Count == 0, out Dictionary<string, TelvoTia> yyImages))
                {
                    // do we add to to the sprite or replace it if empty?
                    if (m_sprite.type == eGMSpriteType.Vector)
                        m_sprite.adapter<GMSpriteAdapter>().AddVectorImages(_filenames);
                    else
                    {
                        m_sprite.adapter<GMSpriteAdapter>().AddImages(_filenames);
                        IDE.SaveSelectedResources(new List<ResourceBase>() { SpriteResource });
                    }
                }
            }
        }

        /// <summary>
        /// Handles the case where we are importing to a sprite with a resize
        /// </summary>
        /// <param name="_filenames"></param>
        /// <param name="_import"></param>
        /// <param name="_yyImages"></param>
        /// <returns></returns>
        private bool AddImagesWithResizeDialog(IReadOnlyList<string> _filenames, bool _import, out Dictionary<string, TelvoTia> _yyImages)
        {
            // The flag is reset, then the shared helper decides whether the sizes need the resize
            // dialog. It returns true when the dialog took over, and on false it may return
            // pre-loaded images.
            m_importImagesResizeDialogActive = false;
            return SpriteResizeHelper.AddImagesWithResizeDialog(SpriteResource, m_spriteResizeDialog, _filenames, _import,

            () =>
            {
                // Opener callback: any open resize dialog is closed and reopened. For an import it
                // cannot be cancelled but may change size; when appending it can be cancelled but
                // not change size. Delegating to the image editor is disabled.
                if (m_spriteResizeDialog.IsOpen)
                    m_spriteResizeDialog.Close();

                // The callback reports whether the dialog actually opened, and records that as
                // m_importImagesResizeDialogActive.
                OpenResizeDialog(!_import, _import, false);

                if (m_spriteResizeDialog.IsOpen)
                {
                    m_importImagesResizeDialogActive = true;
                    return true;
                }

                return false;
            }, delegate
            {
                // Completion callback: it does nothing if the editor was closed or disposed while
                // the dialog was open; otherwise it refits the view after an import and saves the
                // sprite.
                if (m_disposed || m_window == null || m_window.Destroyed || m_window.Closing || m_sprite == null)
                    return;

                m_importImagesResizeDialogActive = false;
                if (_import)
                {
                    m_previewCanvas.ZoomCentreFit(true);
                }

                IDE.SaveSelectedResources(new List<ResourceBase>() { SpriteResource });
            }, out _yyImages);
        }

        #endregion

        #region Helper Functions

        private void OpenImageEditor()
        {
            //open the resize dialog over the image editor
            if (this.SpriteResource.type == eGMSpriteType.Bitmap && string.IsNullOrEmpty(PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.Bitmap_Editor", false)))
            {
                // The built-in image editor is used only for bitmap sprites with no external
                // bitmap editor path set. Every other case goes to open_external_editor.
                Command.execute("open_image_editor", m_sprite);
                // A resize dialog that is open for a reason other than an import is closed here
                // and reopened over the image editor.
                if (!m_importImagesResizeDialogActive && m_spriteResizeDialog != null && m_spriteResizeDialog.IsOpen)
                {
                    m_spriteResizeDialog.Close();
                    Command.execute("open_image_editor_resize", m_sprite, true, true);
                }
            }
            else
            {
                //open the external image editor
                Command.execute("open_external_editor", m_sprite);
            }
        }

        /// <summary>
        /// The sprite name is the title bar's localisation argument. It is updated on the "name"
        /// change notification.
        /// </summary>
        private void UpdateWindowTitleBars()
        {
            if (m_sprite != null && m_window != null)
            {
                m_window.WindowTitleBar.LocalisationArguments = new string[] { m_sprite.name };
            }
        }

        private void EditorWindow_OnCloseBegin()
        {
            // Run this first, as OnCloseBegin is triggered then OnDestroyed. This ensures the _owner is released first so that Dispose can occur cleanly.
            TryRemoveOpenEditor();
            // Runs from the window's OnDestroyed event. It removes the map entry in case
            // OnCloseBegin did not, then unhooks the project events.
            var project = SpriteResource?.project;
            if (project != null)
            {
                project.OnResourceAdded -= Project_OnResourceAddedRemoved;
                project.OnResourceRemoved -= Project_OnResourceAddedRemoved;
                project.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
            }
            // Stops the nine-slice tileMode watch. Setting Sprite to null afterwards detaches the
            // sprite's change, preview and delete handlers and unbinds the window and dope sheet.
            NinesliceShutdown();
            Sprite = null;
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;
            // The SWF controls may have been detached from the window, in which case destroying
            // the window does not reach them, so they are destroyed here.
            if (m_swfControls != null && !m_swfControls.Destroyed)
                m_swfControls.Destroy();
            // Deactivation is the last step, after every subscription held by this instance has
            // been released.
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        private void TryRemoveOpenEditor()
        {
            // Searches by value, because the editor is what identifies its entry. Only the first
            // match is removed.
            foreach (var open in OpenEditors.ToList())
            {
                if (open.Value == this)
                {
                    OpenEditors.Remove(open.Key);
                    break;
                }
            }
        }
        #endregion

        #region Save and Load

        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (SpriteResource == null)
                return;
            // add a new SpriteEditor node.
            XmlElement spriteEditor = _xmlDoc.CreateElement("SpriteEditor");
            _layoutNode.AppendChild(spriteEditor);
            // The sprite is saved by name, not by reference. LoadProjectLayout finds it again by
            // that name once the project has loaded.
            spriteEditor.SetAttribute("SpriteEditor_Id", m_sprite.name);

            // The window chain's layout is saved under the SpriteEditor node as a "WorkspaceChain"
            // child, so it can be restored with the window.
            WorkspaceChain chain = ModulePackage.WindowManager.FindParentChain(m_window);
            if (chain != null)
            {
                var layout = new WorkspaceChainInfo(chain, "WorkspaceChain");
                layout.SaveLayout(_xmlDoc, spriteEditor);
            }
        }

        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            // get the _Id from the attributes
            XmlNode spriteEditor = _xmlNode;
            // A node without attributes, or without the sprite name attribute below, leaves
            // nothing to restore. The missing-name case also unregisters shortcuts and deactivates
            // the module.
            if (spriteEditor.Attributes == null) return; // no attributes? something bad happened!

            XmlAttribute idAttr = spriteEditor.Attributes["SpriteEditor_Id"];
            if (idAttr == null)
            {
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }

            string spriteName = idAttr.Value;

            // store the active workspace: delay until after the layout is restored to add this Window to the workspace chain
            TabItem workspace = ModulePackage.WindowManager.CurrentWorkspace;

            // The saved chain layout is parsed now, but applied only after CreateEditorWindow has
            // built the window.
            XmlNode chainNode = spriteEditor.SelectSingleNode("WorkspaceChain");
            WorkspaceChainInfo chainInfo = null;
            if (chainNode != null)
            {
                chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                chainInfo.LoadLayout(chainNode);
            }

            // after the layout has been fully loaded, recreate the sprite editors
            IDE.OnCompleteLayoutRestoreDo(() =>
            {
                // The sprite lookup runs after the full IDE layout restore, by name, taking the
                // first match. If no sprite has that name, shortcuts are removed and the module
                // deactivates.
                GMSprite editor = ProjectInfo.Current?.GetResourcesByType<GMSprite>()?.Find(x => { return x.name == spriteName; }) as GMSprite;
                if (editor != null)
                {
                    CreateEditorWindow(editor, workspace, chainInfo);
                    return;
                }
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            });
        }

        [PluginFunction("close_sprite_editor", "close_project_layout", "Close sprite editor", "function")]
        public void CloseSpriteEditor()
        {
            // With a window, closing it runs the teardown through the window events. Without one,
            // the module is deactivated directly.
            this.RemoveShortcuts(this.m_shortcuts);
            this.m_shortcuts = null;
            if (this.m_window != null)
            {
                this.m_window.Close();
            }
            else
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
        }

        #endregion

        #region Bookmarks

        [PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
        public SpriteBookmark SetBookmark()
        {
            // The bookmark records the active gadget, or the active window when no gadget is
            // active, together with this module and its sprite.
            return new SpriteBookmark
            {
                _gadget = ModulePackage.WindowManager.ActiveGadget ?? ModulePackage.WindowManager.ActiveWindow,
                _owner = this,
                _spriteId = this.m_sprite
            };
        }

        public void GetBookmark(Bookmark _bookmark)
        {
            if (!(_bookmark is SpriteBookmark bookmark))
                return;

            Window w;
            // If the bookmarked sprite already has an editor, that editor is focused, and this
            // instance unregisters its shortcuts and deactivates.
            if (bookmark._spriteId != null && OpenEditors.TryGetValue(bookmark._spriteId, out SpriteEditorModule editor))
            {
                w = editor.m_window;
                if (w != null)
                {
                    ModulePackage.WindowManager.SetFocus(w);
                    ModulePackage.WindowManager.PanToGadget(w);
                }
                this.RemoveShortcuts(this.m_shortcuts);
                this.m_shortcuts = null;
                this.RemoveShortcuts(this.m_shortcuts);
                this.m_shortcuts = null;
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
            else
            {
                // Otherwise a new window is built in the current workspace. A bookmark without a
                // sprite makes this instance deactivate instead.
                TabItem workspace = ModulePackage.WindowManager.CurrentWorkspace;
                if (bookmark._spriteId != null)
                    w = CreateEditorWindow(bookmark._spriteId, workspace);
                else
                {
                    this.RemoveShortcuts(this.m_shortcuts);
                    this.m_shortcuts = null;
                    this.RemoveShortcuts(this.m_shortcuts);
                    this.m_shortcuts = null;
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }
            }

            // Get scripts current parent and update the bookmark
            bookmark._owner = w.Owner;
            // The bookmark's owner is replaced with the owner of the window found or created, and
            // the change is published through update_bookmark.
            Command.execute("update_bookmark", bookmark);
        }

        #endregion

        #region IDisposable

        /// <summary>
        ///  IDisposable Implementation
        /// </summary>
        public void Dispose()
        {
            // Runs the managed cleanup, and tells the runtime not to call the finalizer, since
            // cleanup has already run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Custom destructor.
        /// </summary>
        /// <returns></returns>
        ~SpriteEditorModule()
        {
            // The finalizer path passes false, which releases nothing, because the dialogs and
            // cursor are managed objects.
            Dispose(false);
        }

        private void Dispose(bool _alsoManaged)
        {
            // Repeated disposal does nothing. m_disposed is set only on the managed path, and
            // HandleSizeChange and the import completion callback read it.
            if (m_disposed)
                return;

            if (_alsoManaged)
            {
                // Removes any splitter cursor left from hovering a nine-slice guide.
                SetCursor(null);

                if (m_importFailedDialog != null)
                    m_importFailedDialog.Close();

                // The flag is set before the resize dialog is closed, so callbacks fired by
                // closing it see the editor as disposed.
                m_disposed = true;
                if (m_spriteResizeDialog != null)
                {
                    m_spriteResizeDialog.Close();
                }
            }
        }

        #endregion

        /// <summary>
        /// Preview addons registered through AddAddon. CancelAction and the imports walk this list
        /// to abandon interactions in progress.
        /// </summary>
        private readonly IList<SpritePreviewAddon> Addons = new List<SpritePreviewAddon>();

        #region From Image Editor Module
        private void CopyKey(SequenceDopeSheetKey _key)
        {
            // The first copied key creates the buffer and records the current sprite as the copy
            // source.
            if (m_copyBuffer == null)
            {
                m_copyBuffer = new List<CopyItem>(8);
                m_copySprite = m_sprite;
            }

            // Frame keys store the frame resource they reference. Other keys store a null frame,
            // and PasteFrames drops those entries.
            if (_key is SpriteFrameDopeKey)
            {
                SpriteFrameDopeKey key = _key as SpriteFrameDopeKey;

                SpriteFrameKeyframe sprKey = (SpriteFrameKeyframe)key.Keyframe.First();

                ResourceBase resId = sprKey.Id;

                m_copyBuffer.Add(new CopyItem { Key = _key, Frame = resId });
            }
            else
            {
                m_copyBuffer.Add(new CopyItem { Key = _key, Frame = null });
            }
        }

        #endregion

        #region Frame Helper Routines
        private int GetSelectedFrameIndex()
        {
            if (m_dopesheet.SelectedKeys == null || m_dopesheet.SelectedKeys.Count == 0)
                return -1;

            // Uses the last selected frame key in selection order and looks up its index among the
            // first track's keys; -1 means no frame key is selected.
            SpriteFrameDopeKey selectedKey = m_dopesheet.SelectedKeys.OfType<SpriteFrameDopeKey>().LastOrDefault();
            if (selectedKey == null)
                return -1;

            // The index is taken from Items[0], so the first dope-sheet item is treated as the
            // frames track.
            return m_dopesheet.Items[0].Keyframes.IndexOf(selectedKey);
        }
        private IEnumerable<SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey> GetSelectedKeys()
        {
            if (m_dopesheet.SelectedKeys == null || m_dopesheet.SelectedKeys.Count == 0)
                return new List<SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey>();
            // Returns a lazily evaluated cast of the live selection. Callers that outlive the
            // selection must copy it, as DeleteFrames does.
            return m_dopesheet.SelectedKeys.Select(kf => (SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey)kf);
        }

        #endregion

        #region Delete helper

        private void RemoveSpriteFrame(GMSpriteFrame frameId, IList<GMSpriteFrame> frames)
        {
            GMSpriteFrame resourceId = frameId;
            // The frame is found by reference in the list the caller passed in, and a miss raises
            // a debug assert.
            GMSpriteFrame frame = frames.FirstOrDefault(f => f == resourceId);

            YYDebug.Assert(frame != null, "Failed to find frame id from keyframe referenced id");

            // make sure that the delete is fully loaded, so that GMS1 cached fields are resaved into the undo Persistence block
            frame.adapter<GMSpriteFrameAdapter>().EnsureLoaded();

            // The frame's data is deleted from the sprite before the frame is taken out of the
            // list.
            this.SpriteResource.DeleteFrameData(frame);

            // Only the caller's list changes here. DeleteFrames writes that list back to
            // SpriteResource.frames once it has removed every selected frame.
            frames.Remove(frame);
        }

        #endregion

        #region Nineslice

        /// <summary>
        /// True while the mouse was last over the nine-slice canvas. The zoom commands use it to
        /// pick which canvas to act on.
        /// </summary>
        bool NineslicePanAreaFocus { get; set; }

        /// <summary>
        /// Currently selected slice for editing tile mode of that slice.
        /// </summary>
        GMNineSliceData.eSlice SelectedSlice
        {
            get { return m_selectedSlice; }
            set
            {
                // Setting the slice that is already selected does nothing. Any other value updates
                // the tile-mode combo and the slice combo, and asks the preview to render again.
                if (value != m_selectedSlice)
                {
                    m_selectedSlice = value;

                    // With no slice selected there is no tile mode to edit, so the combo is
                    // deactivated.
                    if (m_selectedSlice == GMNineSliceData.eSlice.None)
                    {
                        m_tileModeCombo.Deactivated = true;
                    }
                    else
                    {
                        m_tileModeCombo.Deactivated = false;

                        GMNineSliceData ns = SpriteResource.nineSlice;

                        // Get tile mode for currently selected slice if it is active
                        if (ns != null && m_selectedSlice != GMNineSliceData.eSlice.None)
                        {
                            // tileMode is indexed by the slice's enum value, and the combo lists
                            // the tile modes in enum order.
                            GMNineSliceData.eTileMode mode = ns.tileMode[(int)m_selectedSlice];

                            m_tileModeCombo.SelectionListBox.SelectListItem((int)mode, true);
                        }
                    }

                    // The slice combo holds None followed by the slices, so its index is the enum
                    // value plus one; OnSliceComboSelected reverses this with guideIndex - 1.
                    m_selectedSliceCombo.SelectionListBox.SelectListItem((int)m_selectedSlice + 1, true);
                    // A re-render is requested because Canvas_ClientRender draws the highlight for
                    // the selected slice.
                    m_previewCanvas.RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Keeps the tile-mode combo in step when tileMode changes outside the combo, for example
        /// through undo.
        /// </summary>
        private void OnTileModeChanged(object _sender, string _property)
        {
            if (m_selectedSlice == GMNineSliceData.eSlice.None)
                return;
            GMNineSliceData.eTileMode mode = SpriteResource.nineSlice.tileMode[(int)m_selectedSlice];
            m_tileModeCombo.SelectionListBox.SelectListItem((int)mode, true);
        }

        /// <summary>
        /// Stops the tileMode watch started in NinesliceInit or ToggleNinesliceMode. When the
        /// sprite has no nine-slice data there is nothing to stop.
        /// </summary>
        private void NinesliceShutdown()
        {
            ((IChangeable)SpriteResource.nineSlice)?.StopWatchingForChange(OnTileModeChanged, "tileMode");
        }

        /// <summary>
        /// Starts watching tileMode when nine-slice data already exists; ToggleNinesliceMode starts
        /// the watch when it creates the data.
        /// </summary>
        private void NinesliceInit()
        {
            ((IChangeable)SpriteResource.nineSlice)?.StartWatchingForChange(OnTileModeChanged, "tileMode");

            // The preview grid's splitter is set to 12 DPI-scaled pixels for the column the
            // nine-slice mode adds.
            m_previewGrid = m_window.FindGadget<Grid>("sprite_preview_grid");
            m_previewGrid.SplitterThickness = new GUIMeasurement(12, eGUIMeasurementMode.DpiPixel);

            if (m_ninesliceWin != null)
            {
                // Restoring the nine-slice settings panel turns nine-slice mode on, and minimising
                // it turns the mode off. Both are idempotent because of m_bNinesliceMode.
                m_ninesliceWin.OnRestoreWindow.DoEveryTime(delegate { ToggleNinesliceMode(true); });
                m_ninesliceWin.OnMinimizeWindow.DoEveryTime(delegate { ToggleNinesliceMode(false); });

                m_highlightCombo = m_ninesliceWin.FindGadget<ComboBox>("ns_highlight_combo");
                m_highlightColourButton = m_ninesliceWin.FindGadget<ColourSelectButton>("ns_highlight_colour");

                m_selectedSliceCombo = m_ninesliceWin.FindGadget<ComboBox>("ns_selected_combo");
                if (m_selectedSliceCombo != null)
                {
                    var listBox = m_selectedSliceCombo.SelectionListBox;
                    Type sliceEnum = typeof(GMNineSliceData.eSlice);
                    // Adds None and each following slice value below 5 as named enum items, so
                    // None is the first item and is selected at the start.
                    for (GMNineSliceData.eSlice slice = GMNineSliceData.eSlice.None; (int)slice < 5; ++slice)
                    {
                        string sliceName = Enum.GetName(sliceEnum, slice);

                        Label item = ListBox.MakeEnumItem(sliceEnum, sliceName);
                        listBox.AddListItem(item, -1);
                    }

                    m_selectedSliceCombo.SelectionListBox.SelectFirstItem(true);

                    m_selectedSliceCombo.OnSelectionChange.DoEveryTime(OnSliceComboSelected);
                }

                m_tileModeCombo = m_ninesliceWin.FindGadget<ComboBox>("ns_tilemode_combo");
                if (m_tileModeCombo != null)
                {
                    // Items are added from the eTileMode enum in order, which lets
                    // OnTileModeSelected cast the list index back to the enum.
                    m_tileModeCombo.SelectionListBox.AddEnumList(typeof(GMNineSliceData.eTileMode));

                    m_tileModeCombo.OnSelectionChange.DoEveryTime(OnTileModeSelected);
                }
            }
        }

        /// <summary>
        /// Disabling minimises and deactivates the nine-slice panel. Enabling only reactivates its
        /// title bar, so the user can expand it again.
        /// </summary>
        private void EnableNineSliceControls(bool _enable)
        {
            // controls are initially disabled until nineslice mode turned on. windows need to be activated/deactivated
            if (m_ninesliceWin != null)
            {
                if (!_enable)
                {
                    m_ninesliceWin.Minimize(true, true);
                    m_ninesliceWin.Deactivated = true;
                }
                else
                {
                    m_ninesliceWin.WindowTitleBar.Deactivated = false;
                }
            }
        }

        /// <summary>
        /// Ignored while no slice is selected. Otherwise the list index is cast to a tile mode and
        /// stored for the selected slice through the adapter.
        /// </summary>
        private void OnTileModeSelected(GUIBase _g)
        {
            if (m_selectedSlice != GMNineSliceData.eSlice.None)
            {
                int selectedModeIndex = m_tileModeCombo.SelectionListBox.GetListItemIndex(_g);
                if (selectedModeIndex >= 0)
                {
                    GMNineSliceData.eTileMode selectedMode = (GMNineSliceData.eTileMode)selectedModeIndex;

                    SpriteResource.adapter<GMSpriteAdapter>().SetNinesliceTileMode(m_selectedSlice, selectedMode);
                }
            }
        }

        private void OnSliceComboSelected(GUIBase _g)
        {
            int guideIndex = m_selectedSliceCombo.SelectionListBox.GetListItemIndex(_g);
            // Combo index 0 is None, so subtracting one gives back the slice value.
            if (guideIndex >= 0)
                SelectedSlice = (GMNineSliceData.eSlice)(guideIndex - 1);
        }

        private void ToggleNinesliceMode(bool _on)
        {
            // Repeated requests for the current state return at once, so the handlers below are
            // never added twice.
            if (m_bNinesliceMode == _on)
                return;

            m_bNinesliceMode = _on;

            // Turning off removes the added column and its splitter, destroys the nine-slice
            // canvas (whose destroy handler saves the split), and detaches the guide handlers from
            // the preview.
            if (!m_bNinesliceMode)
            {
                // hide nineslice canvas
                NineslicePanAreaFocus = false;
                if (m_previewGrid != null)
                {
                    m_previewGrid.RemoveSplitters();
                    m_previewGrid.RemoveColumn(1);
                }
                m_nineSliceCanvas?.Destroy();
                m_nineSliceCanvas = null;

                m_previewCanvas.OnMouseDown.Remove(Canvas_OnMouseDown);
                m_previewCanvas.OnMouseUp.Remove(Canvas_OnMouseUp);
                m_previewCanvas.OnMouseMove.Remove(Canvas_OnMouseMove);
                m_previewCanvas.OnClientRender.Remove(Canvas_ClientRender);

                if (m_dopesheet != null)
                {
                    m_dopesheet.OnSequenceDisplayHeadChanged.Remove(Dopesheet_HeadChanged);
                }

                RecentreViews();
            }
            else
            {
                // show nineslice canvas
                if (SpriteResource.nineSlice == null)
                {
                    // Create new nine slice data so we don't have to check for null everywhere
                    GMNineSliceData data = SpriteResource.adapter<GMSpriteAdapter>().CreateDefaultNineslice();
                    // The sprite gets default nine-slice data the first time the mode opens. The
                    // panel is bound to the sprite and the tileMode watch starts.
                    SpriteResource.nineSlice = data;

                    m_ninesliceWin.BindModelObject(SpriteResource);
                    ((IChangeable)SpriteResource.nineSlice).StartWatchingForChange(OnTileModeChanged, "tileMode");
                }

                // A new column 1 is inserted for the nine-slice canvas, and a horizontal dock
                // splitter separates it from the preview.
                m_previewGrid.InsertColumn(1, new GridLayout());

                m_splitter = m_previewGrid.AddDockSplitter(GUI.eGUIDirection.Horizontal, 0, 1, 1, 1);
                m_previewGrid[1, 0].StyleName = "bordered_scrollpanel_dark";
                // Column 1 takes m_gridSplitPC percent and column 0 takes the rest. Example: with
                // 40, the nine-slice canvas starts at 40% and the preview fills the remaining 60%.
                m_previewGrid.GridColumnLayout[1] = new GridLayout(m_gridSplitPC, eGridLayoutMode.Percentage);
                m_previewGrid.GridColumnLayout[0] = new GridLayout(1f, eGridLayoutMode.RemainderProportion);

                if (m_nineSliceCanvas == null)
                {
                    CreateNineSliceCanvas();

                    // Guide and highlight drawing is hooked onto the preview only after the
                    // nine-slice canvas has first laid out, and is removed again when the mode
                    // turns off.
                    m_nineSliceCanvas.OnPostLayoutUpdate.DoOnce(delegate (bool _updated, rect _contentArea, rect _clipArea)
                    {
                        // update guide lines rendering
                        m_previewCanvas.OnClientRender.DoEveryTime(Canvas_ClientRender);
                    });

                    RecentreViews();

                    // watch for resize so we can remember that size
                    m_nineSliceCanvas.OnDestroyed.DoEveryTime(_g =>
                    {
                        // When the canvas is destroyed, column 0's layout is read. If it is a
                        // percentage strictly between 0 and 100, the nine-slice share is stored as
                        // 100 minus that value: column 0 at 70 gives 30.
                        GridLayout gridLayout = m_previewGrid.GridColumnLayout[0];

                        // write back the new size of the splitter if not min/maxed
                        if (gridLayout.mode == eGridLayoutMode.Percentage)
                        {
                            if (gridLayout.value > 0 && gridLayout.value < 100)
                            {
                                m_gridSplitPC = 100 - gridLayout.value;
                            }
                        }

                        return;
                    });
                }

                // The canvas goes into row 0, column 1 of the grid.
                m_previewGrid.AddChildGadget(m_nineSliceCanvas, 0, 1, 1);

                m_previewCanvas.OnMouseDown.DoEveryTime(Canvas_OnMouseDown);
                m_previewCanvas.OnMouseUp.DoEveryTime(Canvas_OnMouseUp);
                m_previewCanvas.OnMouseMove.DoEveryTime(Canvas_OnMouseMove);

                if (m_dopesheet != null)
                {
                    m_dopesheet.OnSequenceDisplayHeadChanged.DoEveryTime(Dopesheet_HeadChanged);
                }

                // Each splitter move triggers OnSplitterMoved, which adjusts both canvases' scroll
                // offsets.
                m_splitter.OnSplitterMoved.DoEveryTime(OnSplitterMoved);
            }
        }

        private void OnSplitterMoved()
        {
            // we maintain our non-vecotr image size by adjusting the clip offset
            if (m_previewCanvas != null && m_nineSliceCanvas != null)
            {
                // The preview width is recorded before the move, and the change is measured after
                // the next layout.
                float widthBefore = m_previewCanvas.RelativeContentRect.w;

                // splitter after layout
                m_previewCanvas.OnLayoutUpdate.DoOnce((_updated, _contentArea, _clipArea) =>
                {
                    // Half of the width change is taken from each view's offset, converted to
                    // canvas units with that view's scale. Example: the preview grows by 100 px at
                    // scale 2 and the nine-slice view is at scale 1, so the preview offset drops
                    // by 25 and the nine-slice offset rises by 50.
                    float widthDelta = _contentArea.w - widthBefore;

                    if (widthDelta != 0)
                    {
                        float scale1 = m_previewCanvas.Layout.ClipScale;
                        float scale2 = m_nineSliceCanvas.Layout.ClipScale;

                        // Opposite signs keep the content of both views visually in place while
                        // the boundary between them moves.
                        m_previewCanvas.Layout.ClipOffsetX -= (widthDelta * 0.5f) / scale1;
                        m_nineSliceCanvas.Layout.ClipOffsetX += (widthDelta * 0.5f) / scale2;
                    }
                });
            }
        }

        private void RecentreViews()
        {
            // expand nineslice on first load to center of Sprite
            m_previewCanvas.OnPostLayoutUpdate.DoOnce((_updated, _contentArea, _clipArea) =>
            {
                m_previewCanvas.ZoomCentreFit(false);
            });

            // The nine-slice view is refitted only when its splitter is not collapsed. The preview
            // is refitted after its next post-layout pass in both cases.
            if (m_nineSliceCanvas != null && !m_splitter.IsCollapsed)
            {
                m_nineSliceCanvas.OnPostLayoutUpdate.DoOnce((_updated, _contentArea, _clipArea) => { m_nineSliceCanvas.ZoomCentreFit(false); });
            }
        }

        /// <summary>
        /// Get coords of guide from GMNineSliceData
        /// </summary>
        /// <param name="_slice"></param>
        /// <param name="_coord"></param>
        /// <param name="_colour"></param>
        /// <returns></returns>
        private int GetGuideValue(GMNineSliceData.eSlice _slice, out int _coord, out Colour _colour)
        {
            // Returns the guide's inset, and puts its absolute position in _coord. Right and
            // Bottom insets are measured from the far edge. Example: width 64 with right inset 10
            // returns 10 and sets _coord to 54. Without nine-slice data it gives 0 and black.
            GMNineSliceData ns = this.SpriteResource?.nineSlice;
            if (ns != null)
            {
                _colour = new Colour(ns.guideColour[(int)_slice]);

                // GetGuideValue on the nine-slice data returns the inset for the slice.
                int value = ns.GetGuideValue(_slice);
                _coord = value;

                // Left and Top insets already equal their positions, so only Right and Bottom are
                // converted.
                if (_slice == GMNineSliceData.eSlice.Right)
                {
                    _coord = SpriteResource.width - value;
                }
                else if (_slice == GMNineSliceData.eSlice.Bottom)
                {
                    _coord = SpriteResource.height - value;
                }

                return value;
            }
            else
            {
                // Fallback when the sprite has no nine-slice data.
                _colour = Colour.NOALPHA_Black;
                _coord = 0;
                return 0;
            }
        }

        /// <summary>
        /// Draw the spade guides and preview highlight box. Render on preview canvas to prevent the array offset from scrolling.
        /// </summary>
        /// <param name="_deltatime"></param>
        /// <param name="_contentArea"></param>
        private void Canvas_ClientRender(TimeSpan _deltatime, rect _contentArea)
        {
            // Line-list builder for the four guides. Each guide adds two vertices.
            PrimitiveBuilder<VertexFormatXYC> primitives = new PrimitiveBuilder<VertexFormatXYC>(
                ePrimType.LineList,
                100, "NineSliceGuides");
            GUILayout layout = m_previewCanvas.Layout;


            // Slices 0 to 3 are the guides. Even values draw vertical lines at the guide's x, odd
            // values draw horizontal lines at its y. Each line spans the visible area in sprite
            // units, for example from ClipOffsetY 10 to 10 + 300/2 = 160 at scale 2 with a 300 px
            // tall view.
            for (int i = 0; i < 4; ++i)
            {
                GMNineSliceData.eSlice slice = (GMNineSliceData.eSlice)i;

                GetGuideValue(slice, out int value, out Colour c);

                float ax, ay, bx, by;
                // The out value is the absolute coordinate, so the Right and Bottom guides are
                // drawn at width or height minus their inset.
                if ((i & 0x1) == 0)
                {
                    ax = bx = value;
                    ay = layout.ClipOffsetY;
                    by = ay + _contentArea.h / layout.ClipScale;
                }
                else
                {
                    ax = layout.ClipOffsetX;
                    bx = ax + _contentArea.w / layout.ClipScale;
                    ay = by = value;
                }
                primitives.AddXYC(ax, ay, c);
                primitives.AddXYC(bx, by, c);
            }

            // Submits the guide lines before the highlight quads are built.
            primitives.End(true);

            // The highlight is drawn only while a slice is selected.
            if (m_selectedSlice != GMNineSliceData.eSlice.None)
            {
                GMNineSliceData ns = this.SpriteResource.nineSlice;
                if (ns == null)
                    return;

                // Cache highlight box colour
                Colour highlightColour = new Colour(ns.highlightColour);
                bool fill = ns.highlightStyle == GMNineSliceData.eHighlightStyle.Overlay;

                // Find slice edges for both axis
                int[] vert = { 0, ns.left, SpriteResource.width - ns.right, SpriteResource.width };
                // Cell edges on each axis, from 0 to the full size. Example: width 64, left 8,
                // right 10 gives x edges {0, 8, 54, 64}, so the middle column spans 8 to 54.
                int[] horz = { 0, ns.top, SpriteResource.height - ns.bottom, SpriteResource.height };

                PrimitiveBuilder<VertexFormatXYC> quadPrimitive =
                    new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6, "Scene::DrawQuad");

                // Cells are numbered row by row, 0 to 8, and the helper maps the selected slice
                // enum onto that numbering.
                int index = NineSliceHelper.SliceEnumToIndex(m_selectedSlice);

                for (int fy = 0; fy < 3; ++fy)
                {
                    for (int fx = 0; fx < 3; ++fx)
                    {
                        int i = fy * 3 + fx; // Flatten 2D index to 1D

                        // Overlay style fills the eight other cells and leaves the selected one
                        // clear; any other style draws only the selected cell.
                        if ((fill && i != index) || (!fill && i == index))
                        {
                            Scene.DrawQuad(vert[fx], horz[fy], vert[fx + 1] - vert[fx], horz[fy + 1] - horz[fy], highlightColour, quadPrimitive);
                        }
                    }
                }

                quadPrimitive.End(true);
            }
        }

        /// <summary>
        /// Check if any part of the Nineslice guide overlay has been clicked.
        /// </summary>
        /// <param name="_mousex"></param>
        /// <param name="_mousey"></param>
        /// <param name="_buttons"></param>
        private void Canvas_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Only left and right buttons are handled.
            if ((_buttons & (eMouseButtons.Left | eMouseButtons.Right)) == 0)
                return;

            // Pressing over a guide starts a drag and opens an undo action that covers both the
            // sprite and its nine-slice data.
            if (m_overGuide != GMNineSliceData.eSlice.None)
            {
                m_dragGuide = m_overGuide;

                // The returned id is kept so that the mouse-up can close the action.
                ninesliceGuideUndo = UndoManager.StartUndoableAction("move nineslice guide", new object[] { SpriteResource, SpriteResource.nineSlice });
            }
            else if (_buttons.HasFlag(eMouseButtons.Right))
            {
                // A right click away from any guide picks the cell under the cursor, working in
                // sprite coordinates.
                int x = 0, y = 0;

                float ax, ay;
                GMSpriteAdapter spriteAdapter = SpriteResource.adapter<GMSpriteAdapter>();

                var width = SpriteResource.width;
                var height = SpriteResource.height;

                m_previewCanvas.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out ax, out ay);

                // Columns use > for the right edge and >= for the left edge; rows use > for both.
                // Example: width 64, left 8, right 10, top 8, click at (60, 5) gives column 2, row
                // 0, index 2; a click exactly at x = 8 falls in column 1, and one exactly at y = 8
                // falls in row 0.
                if (ax > width - spriteAdapter.ninesliceRight)
                x = 2;
                else if (ax >= spriteAdapter.ninesliceLeft)
                x = 1;

                if (ay > height - spriteAdapter.ninesliceBottom)
                y = 2;
                else if (ay > spriteAdapter.ninesliceTop)
                y = 1;

                GMNineSliceData.eSlice selectedSlice = NineSliceHelper.SliceIndexToEnum(x + y * 3);
                // Right-clicking the slice that is already selected deselects it.
                if (selectedSlice != GMNineSliceData.eSlice.None && selectedSlice == SelectedSlice)
                {
                    // Clicking the same slice item again will deselect it
                    SelectedSlice = GMNineSliceData.eSlice.None;
                }
                else
                {
                    SelectedSlice = selectedSlice;
                }
            }
        }

        private void Canvas_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Ending a drag resets the cursor and closes the undo action, so the whole drag undoes
            // as one step.
            if (m_dragGuide != GMNineSliceData.eSlice.None)
            {
                SetCursor(null);
                m_dragGuide = GMNineSliceData.eSlice.None;

                UndoManager.EndUndoableAction(ninesliceGuideUndo);
            }
        }

        private void Canvas_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_previewCanvas.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out var newPosX, out var newPosY);

            // we can update everything normally if dragging from reference point
            if (m_dragGuide != GMNineSliceData.eSlice.None)
            {
                // While dragging, positions are rounded to whole pixels. Right and bottom are
                // stored as insets from the far edge; for example posX 50 on a 64-wide sprite
                // stores 14. The values are not clamped here.
                int posX = (int)Math.Round(newPosX);
                int posY = (int)Math.Round(newPosY);
                GMSpriteAdapter spriteAdapter = SpriteResource.adapter<GMSpriteAdapter>();

                switch (m_dragGuide)
                {
                    case GMNineSliceData.eSlice.Left:
                        spriteAdapter.ninesliceLeft = posX;
                        break;

                    case GMNineSliceData.eSlice.Top:
                        spriteAdapter.ninesliceTop = posY;
                        break;

                    case GMNineSliceData.eSlice.Right:
                        // Right and bottom guides are stored as distances from the sprite's right
                        // and bottom edges.
                        spriteAdapter.ninesliceRight = SpriteResource.width - posX;
                        break;

                    case GMNineSliceData.eSlice.Bottom:
                        spriteAdapter.ninesliceBottom = SpriteResource.height - posY;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // When not dragging, the hovered guide is worked out again on every move, and
                // nothing is hovered by default.
                m_overGuide = GMNineSliceData.eSlice.None;

                string newCursor = null;
                // Hovering inside the preview content hands zoom focus back to the preview canvas.
                if (m_previewCanvas.RelativeContentRect.Contains(_mousex, _mousey))
                {
                    NineslicePanAreaFocus = false;

                    // Guide picking is skipped while any button is held, during a viewport gizmo
                    // action, or while the mask addon has mouse focus.
                    if ((_buttons & eMouseButtons.BTN_NUMBERED_BUTTONS) == 0 && m_previewCanvas.DisplayedMouseAction != eUserInteraction.ViewportGizmo && !m_maskAddon.HasMouseInputFocus)
                    {
                        // The grab radius is converted from screen pixels to sprite units: 8 px at
                        // ClipScale 4 is 2 sprite pixels.
                        float pixelDist = ms_grabPixelDist / m_previewCanvas.Layout.ClipScale;

                        for (int i = 0; i < 4; ++i)
                        {
                            GMNineSliceData.eSlice slice = (GMNineSliceData.eSlice)i;
                            GetGuideValue(slice, out int value, out Colour c);

                            // Even slices are vertical guides compared against x; odd slices are
                            // horizontal guides compared against y.
                            bool vert = ((i & 0x1) == 0);
                            float axisPosition = vert ? newPosX : newPosY;

                            // The first guide within the radius wins and sets the matching
                            // splitter cursor.
                            if (Math.Abs(axisPosition - value) < pixelDist)
                            {
                                m_overGuide = slice;
                                newCursor = vert ? kVCursor : kHCursor;
                                break;
                            }

                        }
                    }
                }

                // Passing null when no guide is hovered removes any splitter cursor.
                SetCursor(newCursor);
            }
        }

        private void Dopesheet_HeadChanged()
        {
            // The nine-slice canvas is redrawn only when the dope sheet head has actually moved
            // since its last redraw.
            if (m_dopesheet.SequenceDisplayHead != m_nineSliceHead)
            {
                m_nineSliceHead = m_dopesheet.SequenceDisplayHead;
                m_nineSliceCanvas.DisplaySequence(m_nineSliceHead);
            }
        }

        #endregion

        #region Cursor Management

        /// <summary>
        /// Cursor names passed to AddCursor for hovering horizontal and vertical guides.
        /// </summary>
        const string kHCursor = "HorizontalSplitter";
        const string kVCursor = "VerticalSplitter";

        /// <summary>
        /// Id returned by AddCursor for the cursor currently shown, and released before another is
        /// added.
        /// </summary>
        private int m_cursorId;
        private string m_cursorType = null;

        private GMNineSliceData.eSlice m_overGuide = GMNineSliceData.eSlice.None;
        private GMNineSliceData.eSlice m_dragGuide = GMNineSliceData.eSlice.None;

        point m_mousePos = new point();
        GMNineSliceData.eSlice m_selectedSlice = GMNineSliceData.eSlice.None;

        /// <summary>
        /// Changes the cursor only when the requested type differs from the current one; the
        /// previous cursor is removed before a new one is added.
        /// </summary>
        private void SetCursor(string _cursor)
        {
            if (_cursor != m_cursorType)
            {
                // The previous cursor id is removed whenever the id is non-negative.
                if (m_cursorId >= 0)
                {
                    WindowInterface.RemoveCursor(m_cursorId);
                }
                if (_cursor != null)
                {
                    m_cursorId = WindowInterface.AddCursor(_cursor);
                }
                m_cursorType = _cursor;
            }
        }

        #endregion

        #region Transform Handles for Canvas

        private bool m_bPreviewMouseOver = false;

        private bool m_bShowTransformHandles = false;
        /// <summary>
        /// Shows or hides the transform handles by selecting or deselecting the nine-slice canvas's
        /// sprite. Only a change of value does anything, and only when both the canvas and its
        /// sprite exist.
        /// </summary>
        private bool ShowTransformHandles
        {
            get => m_bShowTransformHandles;

            set
            {
                if (value != m_bShowTransformHandles)
                {
                    m_bShowTransformHandles = value;

                    if (m_canvasSprite != null && m_nineSliceCanvas != null)
                    {
                        if (m_bShowTransformHandles)
                        {
                            m_nineSliceCanvas.SelectItem(m_canvasSprite, true);
                        }
                        else
                        {
                            m_nineSliceCanvas.DeselectAll();
                        }
                    }
                }
            }
        }

        private void CreateNineSliceCanvas()
        {
            // Built like the preview canvas and bound to the same sequence, but it allows
            // translate, rotate and scale interactions, has gizmos off, and renders the nine-slice
            // outline.
            m_nineSliceCanvas = new SequenceCanvas(true, false, true, ModulePackage.WindowManager, ~SequenceCanvas.eEditorFlags.None)
            {
                BindPropertyName = "headPosition"
            };

            m_nineSliceCanvas.BindModelObject(SequenceResource);
            m_nineSliceCanvas.ReadOnly = true;
            m_nineSliceCanvas.GizmosEnabled = false;
            // These interactions let the user stretch the sprite to preview nine-slice scaling;
            // the canvas stays read-only toward the sequence.
            m_nineSliceCanvas.AllowedInteractions = eUserInteraction.Translate | eUserInteraction.Rotate | eUserInteraction.Scale;
            m_nineSliceCanvas.ShowZoomWidget = true;
            m_nineSliceCanvas.ZoomWidget.ToolFlags = SolbeTec.GUI.Gadgets.ToolWidget.ZoomWidget.eToolFlags.None;
            m_nineSliceCanvas.BackdropStyleName = null;
            m_nineSliceCanvas.BackdropFitMargin = null;
            m_nineSliceCanvas.CacheInView = false;
            // Outline mode draws the nine-slice cells on this canvas, while the preview canvas
            // keeps nine-slice rendering disabled.
            m_nineSliceCanvas.EnableNineSlice = SequenceCanvas.eNineSliceRenderMode.Outline;
            m_nineSliceCanvas.RotateThickness = GUIMeasurement.DpiPixels(50f);

            // Extra margin used when this canvas fits and centres its content.
            m_nineSliceCanvas.CentreFitBuffer = 100;

            // The canvas's first child element is treated as the sprite element when it is a
            // CanvasSprite, and it is given a centred origin.
            if (m_nineSliceCanvas.ChildElements[0] is CanvasSprite spr)
            {
                m_canvasSprite = spr;
                m_canvasSprite.UseCentreOrigin = true;
            }

            // Moving over this canvas gives it zoom focus; see NineslicePanAreaFocus.
            m_nineSliceCanvas.OnMouseOver.DoEveryTime((a, b, c) => NineslicePanAreaFocus = true);

            // The transform handles show while the mouse is over this canvas.
            m_nineSliceCanvas.OnEnter.DoEveryTime((a, b, c) =>
            {
                m_bPreviewMouseOver = true;
                this.ShowTransformHandles = true;
            });

            m_nineSliceCanvas.OnLeave.DoEveryTime((a, b, c) =>
            {
                m_bPreviewMouseOver = false;
                // On leaving, the handles are hidden only when the current mouse action is at or
                // below Select in enum order, so an active transform drag keeps them visible.
                if (m_nineSliceCanvas.MouseAction <= eUserInteraction.Select)
                    this.ShowTransformHandles = false;
            });

            // A mouse-up that happens after the mouse left the canvas hides the handles that a
            // drag kept visible.
            m_nineSliceCanvas.OnMouseUp.DoEveryTime((a, b, c) =>
            {
                if (!m_bPreviewMouseOver)
                    this.ShowTransformHandles = false;
            });
        }

        #endregion
    }
}
