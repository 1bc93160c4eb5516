/*
 * Part of the sequence canvas that holds its public state and sets it up. Placeholder gizmo
 * textures load on first use. The root transform setters ignore unchanged values and otherwise
 * post a transform update. The playing flag defers to the parent canvas when this canvas is
 * nested. The constructors pick read-only or editor behaviour, attach tool buttons to the zoom
 * widget, seed grid settings and register the handlers at the end of the file, and SubscribeEvents
 * runs last. The handlers keep inspector highlights, preference-driven values, smart guides and
 * the toolbox in step with the rest of the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Preferences = SolbeTec.Core.Utils.Preferences.PreferencesManager;
using SolbeTec.Core.Rendering;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.PluginManagement;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.Resources;
using ToggleButton = SolbeTec.GUI.Gadgets.ToggleButton;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Helpers;
using SolbeTec.Utils;
using Graphics;
using CyvaNia;
using SolbeTec.Graphics;
using SolbeTec.GUI.Docking;
using SolbeTec.GUI.Dialogs;
using SolbeTec.GUI.Fonts.TextRenderElements;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Dopesheet;
using SolbeTec.GUI.Gadgets.TitlebarButtons;
using SolbeTec.GUI.Gadgets.UndoSupport;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Utils.UndoRedo;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        /// <summary>
        /// Loads the missing-resource gizmo image on first read and caches it in
        /// m_missingResourceTexture, so later reads return the same TextureRef without loading
        /// again.
        /// </summary>
        public TextureRef MissingResourceTexture
        {
            get
            {
                if (m_missingResourceTexture == null)
                {
                    m_missingResourceTexture = LoadTexture("Sequence/gizmo_missing_resource.png");
                }
                return m_missingResourceTexture;
            }
        }

        /// <summary>
        /// Same lazy caching as MissingResourceTexture, for the missing-sprite gizmo image.
        /// </summary>
        public TextureRef MissingSpriteTexture
        {
            get
            {
                if (m_missingSpriteTexture == null)
                {
                    m_missingSpriteTexture = LoadTexture("Sequence/gizmo_missing_sprite.png");
                }
                return m_missingSpriteTexture;
            }
        }

        public bool EmbeddedSequence { get; set; }
        public bool IgnoreItemOriginX { get; set; }
        public bool IgnoreItemOriginY { get; set; }
        public bool NestedSequence { get; private set; }
        public DopesheetGetNextColour DopesheetGetNextColour { get; set; }

        /// <summary>
        /// Setting the bound resource also re-applies the backdrop image, but only when the new
        /// resource implements ICanvasSettings; otherwise the backdrop is not touched.
        /// </summary>
        public ResourceBase BoundResource
        {
            get { return m_boundResource; }
            set
            {
                m_boundResource = value;
                if (CanvasSettings != null)
                {
                    UpdateBackdropImage(CanvasSettings.backdropImagePath);
                }
            }
        }

        /// <summary>
        /// Reads null when the bound resource is not a GMSequence. The private setter goes through
        /// BoundResource, so it refreshes the backdrop too, and then points an existing smart guide
        /// manager at the new resource.
        /// </summary>
        public GMSequence Sequence
        {
            get { return BoundResource as GMSequence; }
            private set
            {
                BoundResource = value;
                if (m_smartGuide != null)
                {
                    m_smartGuide.AssociatedResource = BoundResource;
                }
            }
        }

        /// <summary>
        /// Null whenever the bound resource does not implement ICanvasSettings, which is why
        /// BoundResource checks it before reading the backdrop path.
        /// </summary>
        public ICanvasSettings CanvasSettings
        {
            get { return BoundResource as ICanvasSettings; }
        }

        public List<TransformGizmo2D> TransformGizmoList { get; set; }
        public MultiSelectOriginGizmo OriginSelectGizmo { get; set; }
        public CanvasItem ParentItemIfNested { get; set; }
        public CanvasItemToolboxWindow ActiveToolbox { get; set; }

        /// <summary>
        /// A real change discards pending deltas and redisplays the sequence at its current head.
        /// Assigning the value already held returns early and does neither.
        /// </summary>
        public bool AutoRecord
        {
            get { return m_autoRecord; }
            set
            {
                if (m_autoRecord == value)
                {
                    return;
                }
                m_autoRecord = value;
                ResetDeltas();
                if (Sequence != null)
                {
                    DisplaySequence(Sequence.headPosition);
                }
            }
        }

        public float Head { get; private set; }

        /// <summary>
        /// Like the other root setters below, an equal value returns early, and any other value is
        /// stored and followed by PostUpdateRootTransforms, so repeated assignments cause no extra
        /// update.
        /// </summary>
        public float RootOriginX
        {
            get { return m_rootOriginX; }
            set
            {
                if (m_rootOriginX == value)
                {
                    return;
                }
                m_rootOriginX = value;
                PostUpdateRootTransforms();
            }
        }

        public float RootOriginY
        {
            get { return m_rootOriginY; }
            set
            {
                if (m_rootOriginY == value)
                {
                    return;
                }
                m_rootOriginY = value;
                PostUpdateRootTransforms();
            }
        }

        public float RootScaleX
        {
            get { return m_rootScaleX; }
            set
            {
                if (m_rootScaleX == value)
                {
                    return;
                }
                m_rootScaleX = value;
                PostUpdateRootTransforms();
            }
        }

        public float RootScaleY
        {
            get { return m_rootScaleY; }
            set
            {
                if (m_rootScaleY == value)
                {
                    return;
                }
                m_rootScaleY = value;
                PostUpdateRootTransforms();
            }
        }

        /// <summary>
        /// Origin multiplied by scale: with RootOriginX 10 and RootScaleX 2 this reads 20.
        /// </summary>
        public float RootScaledOriginX
        {
            get { return RootOriginX * RootScaleX; }
        }

        public float RootScaledOriginY
        {
            get { return RootOriginY * RootScaleY; }
        }

        public float RootRotation
        {
            get { return m_rootRotation; }
            set
            {
                if (m_rootRotation == value)
                {
                    return;
                }
                m_rootRotation = value;
                PostUpdateRootTransforms();
            }
        }

        public Colour RootColor
        {
            get { return m_rootColor; }
            set
            {
                if (m_rootColor == value)
                {
                    return;
                }
                m_rootColor = value;
                PostUpdateRootTransforms();
            }
        }

        public bool ReadOnly { get; set; }

        /// <summary>
        /// Always false for this canvas.
        /// </summary>
        public bool Locked
        {
            get { return false; }
        }

        public bool PushRootTransformMatrix { get; set; }
        public rect ScreenCanvasRect { get; private set; }
        public float MasterVolume { get; set; }
        public bool GizmosEnabled { get; set; }
        public ISequenceIsPlayingObserver SequenceIsPlayingObserver { get; set; }

        /// <summary>
        /// A local true is returned at once. A local false on a nested canvas asks the parent
        /// item's canvas, which may ask its own parent in turn, so a nested canvas reports playing
        /// while an ancestor plays even though its own flag is false.
        /// </summary>
        public bool IsSequencePlaying
        {
            get
            {
                if (m_isSequencePlaying || ParentItemIfNested == null)
                {
                    return m_isSequencePlaying;
                }
                return ParentItemIfNested.Canvas.IsSequencePlaying;
            }
            // The setter changes only the local flag, so setting false on a nested canvas can
            // still leave the getter true through its parent.
            set
            {
                if (m_isSequencePlaying == value)
                {
                    return;
                }
                m_isSequencePlaying = value;
                // Listeners hear of the change first. In an editor-featured canvas this includes
                // CanvasPlaybackChanged, which resets deltas before processes, the observer and
                // the gizmos are updated and the overlap window and toolbox close.
                OnPlaybackChanged.Throw();
                RequireRenderEditor = true;
                UpdateInvokableProcesses();
                SequenceIsPlayingObserver?.Update(this);
                UpdateViewportGizmo();
                CloseOverlapItemWindow();
                CloseToolbox();
            }
        }

        /// <summary>
        /// Returns the SelectionsWithoutDestroyed list object itself, so callers see later
        /// selection changes and any change they make lands in that list.
        /// </summary>
        public List<CanvasItem> SelectedItems
        {
            get { return SelectionsWithoutDestroyed; }
        }

        public SmartGuideManager SmartGuides
        {
            get { return m_smartGuide; }
        }

        /// <summary>
        /// False until InitSmartGuides has created the manager.
        /// </summary>
        public bool SmartGuidesEnabled
        {
            get { return m_smartGuide != null && m_smartGuide.Enabled; }
        }

        public OnMouseMoveEvent OnModuleMouseMove { get; set; }

        private Stack<Depth> m_depth = new Stack<Depth>(8);
        /// <summary>
        /// Walked by UpdateInvokableProcesses whenever playback starts or stops; the capacities of
        /// 64 here and below are only initial sizes.
        /// </summary>
        protected readonly IList<CanvasItem> m_allItemsInCanvas = new List<CanvasItem>(64);
        private readonly IDictionary<ResourceBase, CanvasItemInfo> m_allItemsById = new Dictionary<ResourceBase, CanvasItemInfo>(64);
        private readonly HashSet<ResourceBase> m_keepAliveById = new HashSet<ResourceBase>();

        public bool EnableContextMenu { get; set; } = true;
        public bool CacheInView = true;

        public enum eNineSliceRenderMode
        {
            UseSpriteSetting = 0,
            Natural = 1,
            Tile = 2,
            Stretch = 3
        }
        public eNineSliceRenderMode EnableNineSlice { get; set; } = eNineSliceRenderMode.UseSpriteSetting;
         
        public bool ShowAxes { get; set; } = true;
        /// <summary>
        /// Both selection lists are replaced with fresh ones by the editor-features constructor
        /// branch. SelectedItems exposes the second list, and CanvasItemDeselected checks its
        /// count.
        /// </summary>
        private List<CanvasItem> Selections = new List<CanvasItem>();
        private List<CanvasItem> SelectionsWithoutDestroyed = new List<CanvasItem>();
        private readonly List<GMBaseTrack> SelectWhenCreated = new List<GMBaseTrack>();
        public bool Visible { get; set; } = true;
        /// <summary>
        /// Needs both the canvas-wide switch and the extension manager's switch for this gizmo,
        /// which is looked up by the enum's integer value.
        /// </summary>
        public bool IsGizmoEnabled(eBuiltinCanvasGizmo _gizmo)
        {
            return GizmosEnabled && SequenceExtensionManager.IsGizmoEnabled((int) _gizmo);
        }
        private Dictionary<TransformGizmo2D, eTransformGizmoAxis> m_gizmoToAxes = new Dictionary<TransformGizmo2D, eTransformGizmoAxis>();
        private int m_cursorID = -1;
        [Styles.CSS("axes_color")] public Colour AxesColor { get; set; } = new Colour("#FF413A3A");
        private MouseInteractionsHelper m_translationHelper = MouseInteractionsHelper.Create(eMouseInteractionFactory.Translation);
        private MouseInteractionsHelper m_scaleHelper = MouseInteractionsHelper.Create(eMouseInteractionFactory.Scale);
        private MouseInteractionsHelper m_rotateHelper = MouseInteractionsHelper.Create(eMouseInteractionFactory.Rotation);
        private MouseInteractionsHelper m_frameResizeHelper = new MouseInteractionsHelper_FrameResizing();
        private string[] RotatedScaleCursors = new string[]
        {
            "cursor_scale_r0",
            "cursor_scale_r45",
            "cursor_scale_r90",
            "cursor_scale_r135",
        };
        [Styles.CSS("origin_enabled")] public bool OriginEnabled { get; set; } = true;

        [Styles.CSS("allowed_interactions")]
        public eUserInteraction AllowedInteractions { get; set; } = eUserInteraction.All;

        public bool CanvasWindowsEnabled { get; private set; } = true;
        
        protected bool EnableOverlapWindow = true;
        
        public WeakEventStruct<OriginChanged> OnOriginChanged = new WeakEventStruct<OriginChanged>();
        public WeakEventStruct<OriginChanged> OnOriginDragged = new WeakEventStruct<OriginChanged>();
        public WeakEventStruct<CanvasItemSelected> OnCanvasItemSelected = new WeakEventStruct<CanvasItemSelected>();
        public WeakEventStruct<CanvasSelectTrack> OnCanvasSelectTrack = new WeakEventStruct<CanvasSelectTrack>();
        public WeakEventStruct<CanvasItemSelected> OnCanvasItemDeselected = new WeakEventStruct<CanvasItemSelected>();
        public WeakEventStruct<EmptyCallback> OnSelectionChanged = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<SharedAnimCurveWarningDel> OnShowSharedAnimCurveWarning = new WeakEventStruct<SharedAnimCurveWarningDel>();
        public WeakEventStruct<CreateResourceEvent> OnCreateResourceTrack = new WeakEventStruct<CreateResourceEvent>();
        public WeakEventStruct<CanvasItemKeyframeChange> OnCanvasItemRepresentsNewKeyframe = new WeakEventStruct<CanvasItemKeyframeChange>();
        public WeakEventStruct<EmptyCallback> OnSelectionCleared = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnPlaybackChanged = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnRewind = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnApplyAutoRecord = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnBeforeModifySequence = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnAfterModifySequence = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<CanvasItemCallback> OnRenameTrack = new WeakEventStruct<CanvasItemCallback>();
        public WeakEventStruct<CanvasItemCallback> OnShowTrackProperties = new WeakEventStruct<CanvasItemCallback>();
        public WeakEventStruct<CanvasItemCallback> OnFindInDopeSheet = new WeakEventStruct<CanvasItemCallback>();
        public WeakEventStruct<EmptyCallback> OnPreRecordSequenceState = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnPostRecordSequenceState = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<RecordSequenceState> OnRecordSequenceState = new WeakEventStruct<RecordSequenceState>();
        public WeakEventStruct<CanvasRenderCallback> OnRenderOverlay = new WeakEventStruct<CanvasRenderCallback>();

        public WeakEventStruct<CanvasItemEditEvent> OnEditEvent = new WeakEventStruct<CanvasItemEditEvent>();
        public WeakEventStruct<CanvasItemDeltasChanged> OnCanvasItemDeltasChanged = new WeakEventStruct<CanvasItemDeltasChanged>();
        public WeakEventStruct<Action> OnRefreshTracks = new WeakEventStruct<Action>();

        /// <summary>
        /// Non-editor canvas with editor features off and rendering allowed, then marked embedded
        /// and set to push the root transform matrix.
        /// </summary>
        public SequenceCanvas()
            : this(false, false, true, null, eEditorFlags.All)
        {
            EmbeddedSequence = true;
            PushRootTransformMatrix = true;
        }

        /// <summary>
        /// Non-editor canvas with editor features and rendering off. Storing the parent item lets
        /// IsSequencePlaying defer to the parent's canvas.
        /// </summary>
        public SequenceCanvas(CanvasItem _parent)
            : this(false, false, false, null)
        {
            ParentItemIfNested = _parent;
            NestedSequence = true;
        }

        /// <summary>
        /// Two independent switches shape the canvas. _isEditor picks styling, gizmos and
        /// background textures, or else turns off scrolling, zooming and mouse handling.
        /// _enableEditorFeatures adds zoom widget tools, render target, grid defaults, selection
        /// and handler registration, or else makes the canvas read-only with no interactions.
        /// </summary>
        public SequenceCanvas(bool _isEditor, bool _enableEditorFeatures, bool _allowRendering,
            IWindowInterface _windowInterface = null, eEditorFlags _flags = eEditorFlags.All)
        {
            WindowInterface = _windowInterface;

            MasterVolume = 1.0f;
            // Set through the property setters, so each one calls PostUpdateRootTransforms if it
            // changes the stored value.
            RootScaleX = 1.0f;
            RootScaleY = 1.0f;
            RootColor = Colour.White;

            GUIFlags |= eGUIFlags.YYMouseEventOray;

            ItemConvexHullMargin = new GUIMeasurement(1	, eGUIMeasurementMode.DPIRelative);

            if (_isEditor)
            {
                StyleName = "sequence_canvas";

                GizmosEnabled = true;

                // Background and origin textures load only when their paths are non-empty.
                if (!String.IsNullOrEmpty(BackgroundImagePath))
                {
                    m_background = LoadTexture(BackgroundImagePath);
                }

                if (!String.IsNullOrEmpty(OriginImagePath))
                {
                    m_origin = LoadTexture(OriginImagePath);
                }
                                    
				// With editor features on, this GridSettings is replaced again further down.
				GridSettings = new GridSettings();
            }
            else
            {
                AllowVerticalScrolling = false;
                AllowHorizontalScrolling = false;
                AllowZooming = false;
                HandleMouseEvents = false;
            }

            if (_enableEditorFeatures)
            {
                ShowZoomWidget = true;
                LoadTexture("Sequence/canvas_window_bordered_frame.png");
                LoadTexture("Sequence/canvas_window_frame.png");

                // The |= only adds a render target or stencil when rendering is allowed; it never
                // clears one already requested.
                UseRenderTarget |= _allowRendering;
                UseStencil |= _allowRendering;

                TransformGizmoList = new List<TransformGizmo2D>();

                GizmosEnabled = true;

                // The button's pressed state starts from GizmosEnabled, which was just set true. A
                // click flips the canvas-wide flag and requests a redraw. Extension-side gizmo
                // toggles route to GizmoToggled.
                if (_flags.HasFlag(eEditorFlags.GizmosButton))
                {
                    SequenceCanvasGizmoToggleTool tool = new SequenceCanvasGizmoToggleTool(this);

                    m_btnToggleGizmos = m_zoomWidget.AddSettingsToolButton("seq_toolwidget_btn_togglegizmos", "gizmo_toggle", "SequenceCanvas_ToggleGizmosSpecific", true, tool);
                    SequenceExtensionManager.OnSequenceGizmoToggled.DoEveryTime(GizmoToggled);
                    m_btnToggleGizmos.Pressed = GizmosEnabled;
                    m_btnToggleGizmos.OnButtonClick.DoEveryTime(() =>
                    {
                        GizmosEnabled = !GizmosEnabled;
                        RequireRenderEditor = true;
                    });
                }

                // Created even when the transform gizmo button is not requested. Whenever its mode
                // changes, every gizmo in TransformGizmoList is switched to that mode and the
                // editor redraws.
                m_toggleTransformGizmosTool = new SequenceCanvasTransformGizmoToggleTool(this, eTransformGizmo.Transform);
                m_toggleTransformGizmosTool.OnGizmoChanged.DoEveryTime((_tool) =>
                {
                    foreach (TransformGizmo2D g in TransformGizmoList)
                    {
                        g.CurrentMode = _tool;
                    }
                    RequireRenderEditor = true;
                });

                NewTransformGizmo();

                if (_flags.HasFlag(eEditorFlags.TransformGizmosButton))
                {
 
                    m_btnToggleTransformGizmos = m_zoomWidget.AddSettingsToolButton("Buttons/icon_transform_gizmo_move.png", "gizmo_transform_toggle", "SequenceCanvas_ToggleTransformGizmo"
                        ,"SequenceCanvas_ToggleTransformGizmoSpecific"
                        ,
                        false, m_toggleTransformGizmosTool);

                    m_toggleTransformGizmosTool.SetToggleButton(m_btnToggleTransformGizmos);

                    // Each click advances the tool to its next mode, which then reaches the gizmos
                    // through OnGizmoChanged above.
                    m_btnToggleTransformGizmos.OnButtonClick.DoEveryTime(() =>
                    {
                        m_toggleTransformGizmosTool.ToggleNextTool();

                    });

                    // Makes the button start on the first gizmo's current mode; skipped when the
                    // list is empty.
                    if (TransformGizmoList.Count > 0)
                    {
                        m_toggleTransformGizmosTool.SetCurrentGizmo(TransformGizmoList[0].CurrentMode);
                    }
                }

                if (_flags.HasFlag(eEditorFlags.CanvasBackdropButton))
                {
                    SequenceCanvasBackdropTool backdropTool = new SequenceCanvasBackdropTool(this);
                    m_btnToggleBackdrop = m_zoomWidget.AddSettingsToolButton("seq_toolwidget_btn_togglebackdrop", "settings_backdrop", "SequenceCanvas_ToggleBackdropSpecific", true, backdropTool);
                    // Binds the backdrop button to the resource property named showBackdrop.
                    m_btnToggleBackdrop.BindPropertyName = "showBackdrop";
                }

                if (!String.IsNullOrEmpty(ZeroZeroImagePath))
                {
                    m_zerozero = LoadTexture(ZeroZeroImagePath);
                }

                m_storeGridSettings = true;

                // Replaces any GridSettings made in the editor branch with one seeded from the
                // default colour, spacing, display and snap values.
                GridSettings = new GridSettings();

                GridSettings.GridColour = DefaultGridColour;
                GridSettings.XSpacing = DefaultGridX;
                GridSettings.YSpacing = DefaultGridY;
                GridSettings.DisplayGrid = DefaultDisplayGrid;
                GridSettings.SnapToGrid = DefaultSnapToGrid;

                // Runs only when the zoom widget and its grid toggle exist. The toggle starts from
                // DisplayGrid, and each click copies the button's pressed state back into
                // GridSettings.
                if (ZoomWidget?.GridToggleButton != null)
                {
                    ZoomWidget.GridToggleButton.Pressed = GridSettings.DisplayGrid;

                    ZoomWidget.GridToggleButton.OnButtonClick.DoEveryTime(() =>
                    {
                        GridSettings.DisplayGrid = ZoomWidget.GridToggleButton.Pressed;
                    });

                    ((ZoomWidget) ZoomWidget).OnGridSettingsOpened.DoEveryTime(OnGridWidgetSettingsOpened);
                }

                if (_flags.HasFlag(eEditorFlags.TextToolButton))
                {

                    IconTTF i = new IconTTF("asset_type_icon_font", "AT_icon_fonts");
                    // The "as" cast yields null if the added button is not a ToggleButton. The
                    // separator added next gets a 4 DPI-pixel right margin.
                    m_btnToggleTextTool = (m_zoomWidget.AddToolButton(i.ToString(), "text_tool", "Sequence_Tooltip_TextTrackTool", true)) as SolbeTec.GUI.Gadgets.ToggleButton;

                    m_zoomWidget.AddSeparator(1).MarginRight = GUIMeasurement.DpiPixels(4);
                }

                Selections = new List<CanvasItem>();
                SelectionsWithoutDestroyed = new List<CanvasItem>();

                OriginSelectGizmo = new MultiSelectOriginGizmo("multiselect_origin_select_buttons", UpdateViewportGizmo);
                // Read once here and refreshed by PreferencesChanged when that preference key
                // changes.
                InspectorSelectColour = Preferences.Get<Colour>("machine.Sequences.InspectorSelectionColour");

                Preferences.OnChange.DoEveryTime(PreferencesChanged);
                OnIsPickWhipTarget.DoEveryTime(CheckIsPickWhipTarget);
                OnPickWhipDropped.DoEveryTime(PickWhipDroppedTarget);
                OnCanvasItemDeselected.DoEveryTime(CanvasItemDeselected);
                OnPlaybackChanged.DoEveryTime(CanvasPlaybackChanged);

                // Plugins are instantiated after the selection lists and origin gizmo exist and
                // the handlers above are registered.
                InstantiatePlugins();

                m_selectedTracks = new List<GMBaseTrack>();
                InspectorManager.OnInspectorMultiSelectionChange.DoEveryTime(OnInspectorSelectionChange);

            }
            else
            {
                // Without editor features the canvas is read-only, hides its axes and allows no
                // user interaction.
                ReadOnly = true;
                ShowAxes = false;
                AllowedInteractions = eUserInteraction.None;
            }

            // Runs last, after every branch above has set up state, with the same three switches.
            SubscribeEvents(_isEditor, _enableEditorFeatures, _allowRendering);
        }
        
        /// <summary>
        /// Sets IsInspectorHighlighted on canvas items whose inspector objects are selected.
        /// Non-inspectable targets are dropped: for targets [A', x] where only A' is inspectable,
        /// only A's item is lit. Items lit by the previous call are cleared first.
        /// </summary>
        private void OnInspectorSelectionChange(List<object> _hiTargets)
        {
            // A deferred query: Any, the foreach and ToList each run it again over _hiTargets.
            var items = _hiTargets
                .Where(_obj => _obj is ICanvasItemInspectable)
                .Select(_item => ((ICanvasItemInspectable) _item).CanvasItem);

            if (m_inspectorHighlightItems?.Any() == true)
            {
                foreach (CanvasItem item in m_inspectorHighlightItems)
                {
                    item.IsInspectorHighlighted = false;
                }
            }

            // When no target is inspectable, the old items are cleared but
            // m_inspectorHighlightItems keeps the old list, and the next call sets those same
            // flags false again.
            if (items.Any())
            {
                foreach (CanvasItem item in items)
                {
                    item.IsInspectorHighlighted = true;
                }

                m_inspectorHighlightItems = items.ToList();
            }
        }
        /// <summary>
        /// Registered on OnPlaybackChanged by the editor-features constructor branch, so every
        /// start or stop of playback discards pending deltas.
        /// </summary>
        private void CanvasPlaybackChanged()
        {
            ResetDeltas();
        }

        /// <summary>
        /// Called from the IsSequencePlaying setter. Only items that implement IInvokableProcess
        /// are told to update; all others are skipped.
        /// </summary>
        private void UpdateInvokableProcesses()
        {
            foreach (CanvasItem item in m_allItemsInCanvas)
            {
                if ((item as Sequences.Extensions.IInvokableProcess) is { } inv)
                {
                    inv.UpdateInvokableProcess();
                }
            }
        }


        /// <summary>
        /// The manager and its overlay gadget are created the first time guides or rulers are
        /// enabled and kept afterwards, even if later settings turn both off. When a manager
        /// exists, the new settings are applied and it is reset.
        /// </summary>
        public void InitSmartGuides(SmartGuideSettings _settings)
        {
            if (_settings.EnableGuides || _settings.EnableRulers)
            {
                // Create smart guides if they don't exist
                if (m_smartGuide == null)
                {
                    m_smartGuide = new SmartGuideManager(this, WindowInterface, _settings, this);
                    AddGadget(m_smartGuide.RenderOverlay);
                }
            }

            // Update settings if we have smart guides
            if (m_smartGuide != null)
            {
                m_smartGuide.Settings = _settings;
                m_smartGuide.Reset();
            }

            // The zoom widget moves down 17 DPI-relative units to clear the rulers, and otherwise
            // sits at DEFAULT_RESIZE_ROTATE_THICKNESS.
            if (m_zoomWidget != null)
            {
                ((GUIStyle) m_zoomWidget).Top = _settings.EnableRulers
                    ? new GUIMeasurement(17, eGUIMeasurementMode.DPIRelative)
                    : new GUIMeasurement(DEFAULT_RESIZE_ROTATE_THICKNESS, eGUIMeasurementMode.DPIRelative);
            }
        }
        
        /// <summary>
        /// Both arguments are ignored. The toolbox closes only when no non-destroyed item is left
        /// selected.
        /// </summary>
        private void CanvasItemDeselected(CanvasItem _item, bool _selected)
        {
            if (SelectionsWithoutDestroyed.Count == 0)
            {
                CloseToolbox();
            }
        }

        /// <summary>
        /// The overlap delay is re-read, and the timer reset, only when the timer exists and that
        /// key is in the changed list. The inspector colour is handled on its own, so either, both
        /// or neither may update.
        /// </summary>
        private void PreferencesChanged(List<string> _changed)
        {
            if (m_overlapTimer != null && _changed.Contains("cloud.Sequences.Overlap Selection Delay"))
            {
                int delay = Preferences.Get<int>("cloud.Sequences.Overlap Selection Delay");
                m_overlapTimer.Duration = delay;
                m_overlapTimer.Reset();
            }

            if (_changed.Contains("machine.Sequences.InspectorSelectionColour"))
            {
                InspectorSelectColour = Preferences.Get<Colour>("machine.Sequences.InspectorSelectionColour");
            }
        }

        /// <summary>
        /// Any extension gizmo toggle, whatever its key or new state, only requests a redraw.
        /// </summary>
        private void GizmoToggled(int _key, bool _enabled)
        {
            RequireRenderEditor = true;
        }
    }
}
