using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using SolbeTec.Core.Utils;

using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Inspector;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;

using YYInspector = SolbeTec.Inspector;
using YYWidgets = SolbeTec.GUI.Gadgets.ToolWidget;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    /// <summary>
    /// Sequence Canvas, used for viewing sequences in a visual way (used for example in Script Defined Assets)
    /// </summary>
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        private SmartGuideManager m_smartGuide;

        #region Grid Settings

        /// <summary>Gets the grid settings.</summary>
        /// <value>The grid settings.</value>
        public YYWidgets.GridSettings GridSettings { get; private set; }
        
        /// <summary>
        /// The builder used to save and load grid settings to memory<br/>
        /// It should NOT be null if GridSettings is to be loaded.
        /// </summary>
        private string GridSettingsKey
        {
            get { return m_gridSettingsKey; }
            set
            {
                // A null or empty key, or missing GridSettings, leaves the current key and
                // settings untouched rather than clearing them.
                if (GridSettings == null || string.IsNullOrEmpty(value))
                    return;

                // The stored key is prefixed with "SequenceCanvas:", so the raw value "Foo" is
                // kept as "SequenceCanvas:Foo"; the comparison is against the prefixed form so
                // reassigning the same key does not reload settings.
                var newGridSettingsKey = "SequenceCanvas:" + value;
                if (newGridSettingsKey == m_gridSettingsKey)
                    return;

                m_gridSettingsKey = newGridSettingsKey;
                // Loading writes into the existing GridSettings object, so anything holding a
                // reference to it sees the loaded values.
                YYWidgets.GridSettingsCache.LoadSettings(m_gridSettingsKey, GridSettings);

                // The grid toggle button is synced after loading so its pressed state matches the
                // loaded DisplayGrid value.
                if (ZoomWidget != null && ZoomWidget.GridToggleButton != null)
                {
                    ZoomWidget.GridToggleButton.Pressed = GridSettings.DisplayGrid;
                }
            }
        }

        #endregion

        /// <summary>Gets the Missing Resource texture.</summary>
        /// <value>The Missing Resource texture.</value>
        public TextureRef MissingResourceTexture { get {
            // The texture is loaded on first access and cached; later reads return the same
            // reference.
            if (m_missingResourceTexture == null)
                m_missingResourceTexture = LoadTexture("Sequence/gizmo_missing_resource.png");
            return m_missingResourceTexture;
        } }

        /// <summary>Gets the Missing Sprite texture.</summary>
        /// <value>The Missing Sprite texture.</value>
        public TextureRef MissingSpriteTexture
        {
            get
            {
                // Loaded lazily on first access and then cached, like the missing resource
                // texture.
                if (m_missingSpriteTexture == null)
                    m_missingSpriteTexture = LoadTexture("Sequence/gizmo_missing_sprite.png");
                return m_missingSpriteTexture;
            }
        }

        /// <summary>
        /// Is this sequence embedded inside a sprite?
        /// If so, then don't render any gizmos, as they'll conflict with sprite gizmos?
        /// </summary>
        public bool EmbeddedSequence
        {
            get; set;
        }

        /// <summary>
        /// Should CanvasItem ignore their origin and be positioned relative to the sequence/layer rather than having the origin
        /// offset it.
        /// </summary>
        public bool IgnoreItemOriginX
        {
            get; set;
        }

        /// <summary>
        /// Should CanvasItem ignore their origin and be positioned relative to the sequence/layer rather than having the origin
        /// offset it.
        /// </summary>
        public bool IgnoreItemOriginY
        {
            get; set;
        }

        /// <summary>
        /// Whether this sequence is embedded inside another sequence.<br/>
        /// This stops gizmos from being created for them.
        /// </summary>
        public bool NestedSequence
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets a delegate to execute to get the next colour to use in the main module.
        /// </summary>
        public DopesheetGetNextColour DopesheetGetNextColour
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the bound resource, which may be a sequence or may expose ICanvasSettings
        /// </summary>
        public ResourceBase BoundResource { get { return m_boundResource; } set {
            m_boundResource = value;

            // Setting a resource that is not an ICanvasSettings leaves the current backdrop image
            // as it was.
            if (CanvasSettings != null)
            {
                UpdateBackdropImage(CanvasSettings.backdropImagePath);
            }
        } }

        /// <summary>
        /// Gets or sets the sequence being edited.<br/>
        /// NOTE: Added so Script Defined Assets can get their old sequence canvas to get the sequence, without needing to learn any new stuff. ;)
        /// </summary>
        public GMSequence Sequence { get { return this.BoundResource as GMSequence; } private set { this.BoundResource = value; if (m_smartGuide != null) m_smartGuide.AssociatedResource = this.BoundResource; } }

        /// <summary>
        /// Gets the canvas settings.
        /// </summary>
        public ICanvasSettings CanvasSettings { get { return this.BoundResource as ICanvasSettings; }  }

        /// <summary>Gets the list of transform gizmos.</summary>
        /// <value>The transform gizmo list.</value>
        public List<TransformGizmo2D> TransformGizmoList { get; set; }

        /// <summary>Gets or sets the origin move gizmo.</summary>
        /// <value>The origin select gizmo.</value>
        public MultiSelectOriginGizmo OriginSelectGizmo { get; set; }
        
        /// <summary>
        /// Gets or sets the parent item if this is nested inside a layer.
        /// </summary>
        /// <value>The parent item if nested.</value>
        public CanvasItem ParentItemIfNested { get; set; }
        
        /// <summary>
        /// The toolbox window that is currently open.  The sequence cannot play whilst this is open.
        /// </summary>
        public CanvasItemToolboxWindow ActiveToolbox { get; set; }

        /// <summary>
        /// Whether the Sequence canvas should automatically record changes.
        /// </summary>
        public bool AutoRecord
        {
            get
            {
                return m_autoRecord;
            }
            set
            {
                // Setting the same value again is a no-op, so deltas are not reset and the
                // sequence is not redisplayed.
                if (m_autoRecord == value) return;

                m_autoRecord = value;
                // Pending deltas are dropped before redisplay so changes made under the old
                // recording mode are not carried into the new one.
                ResetDeltas();

                if (Sequence != null)
                    DisplaySequence(Sequence.headPosition);
            }
        }

        /// <summary>
        /// The current position of the head in frames
        /// </summary>
        public float Head
        {
            get; private set;
        }

        #region Root Transformations

        /// <summary>
        /// Gets or sets the origin X.
        /// </summary>
        /// <value>The origin X.</value>
        public float RootOriginX
        {
            get { return m_rootOriginX; }
            set
            {
                // Equal values return early so PostUpdateRootTransforms only runs on a real
                // change; the same pattern is used by every root transform setter below.
                if (m_rootOriginX == value) return;
                m_rootOriginX = value;
                PostUpdateRootTransforms();
            }
        }

        /// <summary>
        /// Gets or sets the origin Y.
        /// </summary>
        /// <value>The origin Y.</value>
        public float RootOriginY
        {
            get { return m_rootOriginY; }
            set
            {
                if (m_rootOriginY == value) return;
                m_rootOriginY = value;
                PostUpdateRootTransforms();
            }
        }

        /// <summary>
        /// Gets or sets the scale x.
        /// </summary>
        /// <value>The scale x.</value>
        public float RootScaleX
        {
            get { return m_rootScaleX; }
            set
            {
                if (m_rootScaleX == value) return;
                m_rootScaleX = value;
                PostUpdateRootTransforms();
            }
        }

        /// <summary>
        /// Gets or sets the scale y.
        /// </summary>
        /// <value>The scale y.</value>
        public float RootScaleY
        {
            get { return m_rootScaleY; }
            set
            {
                if (m_rootScaleY == value) return;
                m_rootScaleY = value;
                PostUpdateRootTransforms();
            }
        }

        /// <summary>
        /// Gets the root scaled origin x.
        /// </summary>
        /// <value>The root scaled origin x.</value>
        public float RootScaledOriginX { get { return RootOriginX*RootScaleX; } }

        /// <summary>
        /// Gets the root scaled origin y.
        /// </summary>
        /// <value>The root scaled origin y.</value>
        public float RootScaledOriginY { get { return RootOriginY*RootScaleY; } }

        /// <summary>
        /// Gets or sets the rotation.
        /// </summary>
        /// <value>The rotation.</value>
        public float RootRotation
        {
            get { return m_rootRotation; }
            set {
                if (m_rootRotation == value) return;
                m_rootRotation = value;
                PostUpdateRootTransforms();
            }
        }
        
        /// <summary>
        /// Gets or sets the color.
        /// </summary>
        /// <value>The color.</value>
        public Colour RootColor
        {
            get { return m_rootColor; }
            set
            {
                if (m_rootColor == value) return;
                m_rootColor = value;
                PostUpdateRootTransforms();
            }
        }

        /// <summary>
        /// Gets or sets an option for whether the user should not be able to modify the sequence.
        /// </summary>
        /// <value><c>true</c> if ReadOnly; otherwise, <c>false</c>.</value>
        public bool ReadOnly
        {
            get; set;
        }

        /// <summary>
        /// Gets whether the sequence is locked or not.
        /// </summary>
        /// <value><c>true</c> if Locked; otherwise, <c>false</c>.</value>
        public bool Locked { get { return false; } }

        /// <summary>
        /// If true, the root transform matrix should be pushed as it has been modified.
        /// </summary>
        public bool PushRootTransformMatrix { get; set; }

        #endregion
        
        /// <summary>Gets or sets the size of the canvas area on the screen.</summary>
        /// <value>The size of the screen canvas.</value>
        public rect ScreenCanvasRect { get; private set; }

        /// <summary>
        /// The master volume for debugging the sequence's playback state.
        /// </summary>
        public float MasterVolume { get; set; }

        /// <summary>
        /// Gets or sets whether gizmos are enabled.
        /// </summary>
        public bool GizmosEnabled { get; set; }

        /// <summary>
        /// Gets if the specified gizmo type is enabled.
        /// </summary>
        /// <param name="_gizmo">The gizmo to query.</param>
        /// <returns>Whether the specified gizmo is enabled and this canvas is active.</returns>
        public bool IsGizmoEnabled(eBuiltinCanvasGizmo _gizmo)
        {
            return GizmosEnabled && SequenceExtensionManager.IsGizmoEnabled((int)_gizmo);
        }

        /// <summary>
        /// An observer that can be used to observe whether or not the sequence is playing.
        /// </summary>
        public ISequenceIsPlayingObserver SequenceIsPlayingObserver { get; set; }

        /// <summary>
        /// Gets or sets whether the sequence is playing, or resets whether it is playing back.
        /// </summary>
        public bool IsSequencePlaying
        {
            [DebuggerStepThrough]
            get {
                // A nested canvas that is not itself playing reports its parent canvas's playing
                // state; a canvas with no parent reports only its own flag.
                if (m_isSequencePlaying || this.ParentItemIfNested == null) return m_isSequencePlaying;
                return this.ParentItemIfNested.Canvas.IsSequencePlaying;
            }
            [DebuggerStepThrough]
            set
            {
                // The setter only changes this canvas's own flag; the inherited parent state read
                // by the getter is not affected.
                if (m_isSequencePlaying == value) return;
                
                m_isSequencePlaying = value;
                this.OnPlaybackChanged.Throw();
                this.RequireRenderEditor = true;
                UpdateInvokableProcesses();
                SequenceIsPlayingObserver?.Update(this);

                // Switching playback closes the overlap window and the toolbox, since the sequence
                // cannot play while a toolbox is open.
                UpdateViewportGizmo();
                CloseOverlapItemWindow();
                CloseToolbox();
            }
        }

        /// <summary>
        /// Gets the selected items without the destroyed items
        /// </summary>
        public List<CanvasItem> SelectedItems { get { return this.SelectionsWithoutDestroyed; } }

        /// <summary>
        /// Gets the smart guide manager.  Is <c>null</c> when smart guides are disabled.
        /// </summary>
        /// <value>The smart guide manager.</value>
        public SmartGuideManager SmartGuides { get { return m_smartGuide; } }
        
        /// <summary>
        /// Gets whether smart guides are enabled.
        /// </summary>
        /// <value><c>true</c> if smart guides enabled; otherwise, <c>false</c>.</value>
        public bool SmartGuidesEnabled { get { return m_smartGuide != null && m_smartGuide.Enabled; } }

        /// <summary>
        /// Gets or sets the on module mouse move event.
        /// </summary>
        public OnMouseMoveEvent OnModuleMouseMove { get; set; }

        /// <summary>
        /// Creates a sequence canvas for embedded sequences (i.e. sequences embeded in sprites)
        /// </summary>
        public SequenceCanvas() : this(false, false, true, null, eEditorFlags.All)
        {
            // The parameterless constructor marks the canvas as embedded and forces the root
            // transform matrix to be pushed.
            EmbeddedSequence = true;
            PushRootTransformMatrix = true;
        }

        /// <summary>
        /// Protected constructor for embedded sequences, called by sprite sequence canvas subclass
        /// </summary>
        /// <param name="_parent">Parent canvas item, or null if not nested</param>
        public SequenceCanvas(CanvasItem _parent) : this(false, false, false, null, eEditorFlags.All)
        {
            // Nested canvases keep their parent so IsSequencePlaying can fall back to the parent's
            // state.
            ParentItemIfNested = _parent;
            NestedSequence = true;
        }

        /// <summary>
        /// Both properties share RequireRender; setting RequireRenderItems to true also sets
        /// RequireRenderEditor, which writes the same flag.
        /// </summary>
        public bool RequireRenderItems { get => RequireRender; set {
            if (RequireRender != value)
            {
                RequireRender = value;
            }

            if (value)
            {
                RequireRenderEditor = true;
            }
        } }
        public bool RequireRenderEditor { get => RequireRender; set {
            if (RequireRender != value)
            {
                RequireRender = value;
            }
        } }
        public static bool IsDebugMode { get; set; }
        
        /// <summary>Gets or sets the default text track font.</summary>
        /// <value>The default text track font.</value>
        public GMFont DefaultTextTrackFont { get; set; }
        
        /// <summary>Gets the Colour used to colour items in the inspector.</summary>
        /// <value>The inspector selection colour.</value>
        public static Colour InspectorSelectColour { get; private set; }

        /// <summary>Get the main background image.</summary>
        public TextureRef BackgroundTex { get { return m_background; } }
        
        /// <summary>Gets the toggle gizmos button.</summary>
        /// <value>The toggle gizmos button.</value>
        public Button ToggleGizmosButton { get { return m_btnToggleGizmos; } }
        
        /// <summary>Gets the current gizmo mode.</summary>
        /// <value>The gizmo mode.</value>
        public eTransformGizmo TransformGizmoMode { get { return m_toggleTransformGizmosTool.CurrentGizmo; } }

        /// <summary>Gets or sets whether text tool is enabled.</summary>
        /// <value><c>true</c> if TextToolActive; otherwise, <c>false</c>.</value>
        public bool TextToolActive
        {
            // Reads false and ignores writes until the text tool button exists.
            get { return m_btnToggleTextTool?.Pressed ?? false; } 
            set { if (null != m_btnToggleTextTool) m_btnToggleTextTool.Pressed = value; }
        }

        private void ShowContextMenu(float childx, float childy)
        {
            // Plugin menus take priority; when a plugin shows its own menu the built-in menu is
            // not built.
            if (!EnableContextMenu)
            {
                return;
            }
            // attempt to show plugin context menu first
            if(ShowPluginContextMenu())
            {
                return;
            }
            ContextMenu menu = new ContextMenu();

            // Summary.
            bool allowTranslate = false;
            bool allowRotate = false;
            bool allowScale = false;

            bool allowGroup = true;
            bool allowGoTo = true;

            var selected = GetSelected().ToList();

            // The menu is only shown when something is selected and the backdrop image is not part
            // of the selection; otherwise the method returns without showing anything.
            if (selected.Count > 0 && !selected.Contains(this.canvasBackdropImage))
            {
                // Children whose ancestors are also selected are removed, so grouping and track
                // removal act on each subtree once.
                var parentsOnly = selected.FilterOutChildren(new GenericTrackIterator<CanvasItem>(ci=>ci.Track)).ToArray();
                
                GMBaseTrack firstParent = null;
                GMBaseTrack firstTrack = null;
                bool firstTrackFound = false;

                foreach (var selection in selected)
                {
                    // Each record entry is enabled if at least one selected item allows that
                    // transform.
                    allowTranslate |= selection.AllowTranslate;
                    allowRotate |= selection.AllowRotate;
                    allowScale |= selection.AllowScale;

                    // Go-to is only allowed when every selected item has a resource id.
                    if (allowGoTo && selection.GetResourceId() == null)
                    {
                        allowGoTo = false;
                    }

                    if (allowGroup)
                    {
                        // The first track whose parent is unset, or that is not a child of any
                        // other selected track, fixes the reference parent; later selections must
                        // share that parent, be top level, or sit under the first track for
                        // grouping to stay allowed.
                        if (selection.Track.adapter<GMTrackAdapter>().parentTrack == firstParent ||
                            (!firstTrackFound && selected.All(c => !selection.Track.adapter<GMTrackAdapter>().isChildOf(c.Track))))
                        {
                            firstTrackFound = true;
                            firstTrack = selection.Track;
                            firstParent = selection.Track.adapter<GMTrackAdapter>().parentTrack;
                        }
                        else if (firstTrackFound
                            && selection.Track.adapter<GMTrackAdapter>().parentTrack != null
                            && !selection.Track.adapter<GMTrackAdapter>().isChildOf(firstTrack))
                        {
                            allowGroup = false;
                        }
                    }
                }

                var recordSub = menu.AddLocalisedSubMenu("SequenceCanvas_Menu_Record");
                var recordTranslation = recordSub.AddLocalisedEntry("SequenceCanvas_Menu_RecordTranslation", () => RecordAllTranslations(selected));
                var recordScale = recordSub.AddLocalisedEntry("SequenceCanvas_Menu_RecordScale", () => RecordAllScales(selected));
                var recordRotation = recordSub.AddLocalisedEntry("SequenceCanvas_Menu_RecordRotation", () => RecordAllRotations(selected));

                recordTranslation.Active = allowTranslate;
                recordScale.Active = allowScale;
                recordRotation.Active = allowRotate;

                menu.AddSeparator();

                var groupSelected = menu.AddLocalisedEntry("SequenceCanvas_Menu_GroupSelected", () => GroupSelected(parentsOnly));
                groupSelected.Active = allowGroup;
                if (!allowGroup)
                    groupSelected.ToolTipLocalisationCaption = "SequenceCanvas_Menu_CannotGroupSelected_Tooltip";
                menu.AddLocalisedEntry("SequenceCanvas_Menu_Rename", null, "Rename", BeginRename);
                menu.AddSeparator();
                
                var caughtItems = GetItemsUnderCursor(childx, childy, false);
                var selectedItemsUnderCursor = caughtItems.Where(i => i.IsSelected).ToList();
                // The lambda indexes the first selected item under the cursor; the entry is made
                // inactive below when that list is empty so it cannot be run.
                var findMenu = menu.AddLocalisedEntry("SequenceCanvas_Menu_FindInDopeSheet", () => FindInDopeSheet(selectedItemsUnderCursor[0]));
                if (selectedItemsUnderCursor.Count == 0)
                    findMenu.Active = false;
                var findOthers = menu.AddLocalisedSubMenuEntry("SequenceCanvas_Menu_FindOtherInDopeSheet", null);

                // The find and select submenus only list items when more than one item is under
                // the cursor; with one or none they are disabled.
                if (caughtItems.Count > 1)
                {
                    foreach (var cis in caughtItems)
                    {
                        // Each loop iteration gets its own local for the lambda to capture.
                        var ci = cis;
                        if (cis?.Track == null) continue;
                        AddTrackEntry(findOthers.SubMenu, cis, () => FindInDopeSheet(ci));
                    }
                }
                else
                {
                    findOthers.Active = false;
                }

                menu.AddSeparator();

                var selectSub = menu.AddLocalisedSubMenuEntry("SequenceCanvas_Menu_Select", null);

                if (caughtItems.Count > 1)
                {
                    foreach (var cis in caughtItems)
                    {
                        var ci = cis;
                        if (ci?.Track == null) continue;
                        AddTrackEntry(selectSub.SubMenu, ci, () =>
                        {
                            // Without the multi-select hotkey, picking an entry replaces the
                            // selection with that item.
                            if (!Hotkey.IsPressed("Select Multiple"))
                            {
                                this.DeselectAll(ci);
                            }
                            this.SelectItem(ci, true);
                        });
                    }
                }
                else
                {
                    selectSub.Active = false;
                }

                menu.AddSeparator();
                menu.AddLocalisedEntry("SequenceCanvas_Menu_Remove", () => this.RemoveKeys(selected));
                menu.AddLocalisedEntry("SequenceCanvas_Menu_RemoveTracks", () => this.RemoveTracks(parentsOnly));
                menu.AddSeparator();
            }
            else return;

            MenuEntry openEditor = null;
            // The resource type name is only used when exactly one item is selected and it has a
            // resource id; otherwise a generic "Open Editor" entry is added.
            if (allowGoTo && selected.Count == 1)
            {
                var assetData = IDEAssetData.GetData(selected.First().GetResourceId().resourceType);
                if (assetData != null)
                {
                    string resType = Language.GetString(assetData.singularName);
                    openEditor = menu.AddEntry(Language.GetString("Inspector_OpenAssetTypeEditor", resType), OpenResourceEditors);
                }
            }

            if (openEditor == null)
                openEditor = menu.AddLocalisedEntry("SequenceCanvas_Menu_OpenEditor", OpenResourceEditors);
            // The editor entry stays visible but disabled when any selected item lacks a resource
            // id.
            openEditor.Active = allowGoTo;
            menu.AddLocalisedEntry("SequenceCanvas_Menu_OpenInspector", OpenResourceInspector);

            if (menu.EntryCount > 0)
            {
                menu.ActivateMenuAtMousePos(this, false);
            }
        }

        private void OpenResourceEditors()
        {
            // Every selected item with a resource id gets its editor opened; items without one are
            // skipped.
            foreach (var selection in this.GetSelected())
            {
                var res = selection.GetResourceId();
                if (res != null)
                {
                    ResourcesHelper.OpenResourceEditor(res);
                }
            }
        }

        private void OpenResourceInspector()
        {
            var inspectables = SelectionsWithoutDestroyed.Select(_item => _item.InspectableObject).Where(_obj => _obj != null);

            if (inspectables.Any())
            {
                // Only the first inspectable object's resource is opened in the inspector, then
                // the whole selection is inspected.
                var res = inspectables.First().Resource;
                if (res != null)
                {
                    InspectorManager.OpenInspector(res, true);
                    this.InspectSelection();
                }
            }
        }
        
        private static void AddTrackEntry(ContextMenu _menu, CanvasItem _item, ButtonClick _action)
        {
            // A null item or track is labelled "???".
            var entry = _menu.AddEntry(_item?.Track?.name ?? "???", _action);
            if (_item.IsSelected)
            {
                entry.LabelGadget.StyleName = "selected_canvas_item_label";
            }
        }

        private void FindInDopeSheet(CanvasItem _canvasItem)
        {
            this.OnFindInDopeSheet.Throw(_canvasItem);
        }

        private void BeginRename()
        {
            // Only the first selected item is renamed, and nothing happens when no listener
            // handles renaming.
            if (OnRenameTrack.HasNoListeners) return;

            foreach (var sel in GetSelected())
            {
                this.OnRenameTrack.Throw(sel);
                break;
            }
        }

        public void GroupSelected(IList<CanvasItem> items)
        {
            //Do the Logic of Group! Has to be a Undoable step!
            this.OnBeforeModifySequence.Throw();
            List<GMBaseTrack> childTracks = new List<GMBaseTrack>();
            DoUndoableRecord(true, () =>
            {
                // The group is placed under the first item's parent track, or under its sequence
                // when it has no parent track.
                var firstParentTrack = items[0].Track.adapter<GMTrackAdapter>().parentTrack;
                GMSequence parentSequence = items[0].Track.adapter<GMTrackAdapter>().getParentSequence();
                // smallestIndex is the lowest index in the parent among the items, so the group
                // takes the position of the first grouped track.
                int smallestIndex = items.Min(i => i.Track.adapter<GMTrackAdapter>().indexInParent());
                var newGroupTrack = SequenceExtensionManager.CreateGroup(true);
                if (newGroupTrack != null)
                {
                    // make sure track has a default name
                    newGroupTrack.name = Language.GetString("SequenceTrackGroupName");

                    // if the items had a parent track, add group to the parent track. Otherwise, add group to sequence
                    if (firstParentTrack != null)
                    {
                        firstParentTrack.adapter<GMTrackAdapter>().insertTrack(newGroupTrack, smallestIndex);
                    }
                    else
                    {
                        parentSequence.adapter<GMSequenceAdapter>().insertTrack(newGroupTrack, smallestIndex);
                    }

                    var nextColour = DopesheetGetNextColour != null ? DopesheetGetNextColour() : Colour.Red;
                    newGroupTrack.adapter<GMTrackAdapter>().setTrackColour(nextColour);
                    // parentSequence is the sequence that owns the first item's track.
                    parentSequence.adapter<GMSequenceAdapter>().onPostTrackCreate(newGroupTrack.GetType(), newGroupTrack);

                    // clone the list of tracks, ordered by their parent indices, then replace each of them with
                    // the newly spawned group track

                    List<KeyValuePair<int, GMBaseTrack>> trackMap = new List<KeyValuePair<int, GMBaseTrack>>(items.Count);
                    foreach(var item in items)
                    {
                        // Tracks are paired with their index in the parent; items with the same
                        // index keep their selection order.
                        trackMap.Add(new KeyValuePair<int, GMBaseTrack>(item.Track.adapter<GMTrackAdapter>().indexInParent(), item.Track));
                    }
                    // Ordering by index keeps the tracks in their original order inside the new
                    // group.
                    var tracks = trackMap.OrderBy(k => k.Key).ToArray();
                    // make sure pivot position is in middle
                    GroupTrackHelper.PositionGroupTrackToMidPoint(newGroupTrack as GMGroupTrack, tracks.Select(t => t.Value).ToList(), this);

                    foreach (var t in tracks)
                    {
                        if (smallestIndex == int.MaxValue) smallestIndex = t.Key;
                        // Tracks are detached first, then added to the group in one call.
                        t.Value.adapter<GMTrackAdapter>().removeFromParent(false);
                    }

                    newGroupTrack.adapter<GMTrackAdapter>().addTracks(tracks.Select(t => t.Value));
                    foreach (var t in tracks)
                    {
                        // The child tracks take the group's colour so the group reads as one unit.
                        t.Value.adapter<GMTrackAdapter>()?.setTrackColour(nextColour);
                    }

                    childTracks = tracks.Select(t => t.Value).ToList();
                }
            });

            // re-parenting clears selection, so do this afterwards
            foreach (var track in childTracks) {ReParentTrack(track);}


            // Redisplay at the current head so the canvas shows the new structure.
            this.DisplaySequence(Sequence.headPosition);
            this.OnAfterModifySequence.Throw();
        }

        /// <summary>
        /// Removes the given tracks
        /// </summary>
        public void RemoveTracks(IList<CanvasItem> selected)
        {
            //Do the Logic of Remove Tracks! Has to be a Undoable step!
            this.OnBeforeModifySequence.Throw();
            DoUndoableRecord(true, () =>
            {
                foreach (var sel in selected)
                {
                    // Top-level tracks are removed from their sequence; if there is no parent
                    // sequence they are skipped.
                    var parentTrack = sel.Track.adapter<GMTrackAdapter>().parentTrack;
                    if (parentTrack != null)
                    {
                        parentTrack.adapter<GMTrackAdapter>().removeTrack(sel.Track, true);
                    }
                    else
                    {
                        sel.Track.adapter<GMTrackAdapter>().getParentSequence()?.adapter<GMSequenceAdapter>().removeTrack(sel.Track, true);
                    }
                }
            });
            this.OnAfterModifySequence.Throw();
        }

        private void RemoveKeys(IList<CanvasItem> selected)
        {
            //Do the Logic of Remove Keys! Has to be a Undoable step!
            this.OnBeforeModifySequence.Throw();
            DoUndoableRecord(true, () =>
            {
                foreach (var sel in selected)
                {
                    // Items with no keyframe are skipped, so selected tracks without a key are
                    // left as they are.
                    if (sel.Keyframe != null)
                    {
                        sel.Track.adapter<GMTrackAdapter>().removeKeyframe(sel.Keyframe.Key, true);
                    }
                }
            });
            this.OnAfterModifySequence.Throw();
        }

        private void RecordAllTranslations(IList<CanvasItem> selected)
        {
            this.OnBeforeModifySequence.Throw();

            //Has to be a Undoable step!
            DoUndoableRecord(true, () =>
            {
                // All positions are saved in one undo step so a single undo reverts the whole
                // recording.
                foreach (var item in selected)
                {
                    item.SaveDeltaPosition(true);
                }
            });
            this.OnAfterModifySequence.Throw();
        }

        private void RecordAllScales(IList<CanvasItem> selected)
        {
            this.OnBeforeModifySequence.Throw();

            //Has to be a Undoable step!
            DoUndoableRecord(true, () =>
            {
                // All scales are saved in one undo step, as with translations.
                foreach (var item in selected)
                {
                    item.SaveDeltaScale(true);
                }
            });
            this.OnAfterModifySequence.Throw();
        }

        private void RecordAllRotations(IList<CanvasItem> selected)
        {
            this.OnBeforeModifySequence.Throw();

            //Has to be a Undoable step!
            DoUndoableRecord(true, () =>
            {
                // All rotations are saved in one undo step, as with translations.
                foreach (var item in selected)
                {
                    item.SaveDeltaRotation(true);
                }
            });
            this.OnAfterModifySequence.Throw();
        }
    }
}
