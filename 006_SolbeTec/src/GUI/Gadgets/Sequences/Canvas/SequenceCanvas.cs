/*
 * Builds and refreshes the canvas view of a bound sequence at one playhead time. DisplaySequence
 * clamps the time and walks the track tree with ShowSliceInCanvas. For each track,
 * CreateOrUpdateCanvasElement either reuses the item held in m_allItemsById or creates one, and
 * places it under the parent and position held by m_currentDepth and the m_depth stack. Tracks not
 * marked in m_keepAliveById during a pass have their items destroyed afterwards, and then bounds,
 * selection, toolbox and plugins are refreshed. Model change notifications reach
 * OnBoundObjectChanged, which handles backdrop properties directly and routes other redraws
 * through DeferDisplaySequence, so several changes before the next OnProcess pass cost one
 * rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Debug;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Xml;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.MenuBar;
using SolbeTec.GUI.Gadgets.Sequences.Plugins;
using SolbeTec.GUI.Gadgets.Sequences.Tools;
using SolbeTec.GUI.Styles;
using SolbeTec.Modes.IDE;
using SolbeTec.Preferences;
using SolbeTec.Resources;
using SolbeTec.Undo;
using SolbeTec.Utils;
using YYInput = SolbeTec.Core.Utils.Input;
using SolbeTec.Timers;
using SolbeTec.Mathematics;
using SolbeTec.Yy.Eys;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.ExtensionService;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, SolbeTec.GUI.ISmartGuideClient
    {
        #region Canvas Self - Declarations and Initialization

        public const float DEFAULT_RESIZE_ROTATE_THICKNESS = 10f;

        /// <summary>
        /// Render parent and running sibling position for the track level being walked;
        /// ShowSliceInCanvas saves it on m_depth before descending and restores it afterwards.
        /// </summary>
        private Depth m_currentDepth;
        /// <summary>
        /// Re-entrancy guard: a DisplaySequence call made while one is already running returns at
        /// once.
        /// </summary>
        private bool m_displayingSequence;
        /// <summary>
        /// Nesting count kept by PushIgnoreChanges and PopIgnoreChanges; while it is above zero,
        /// BindModelObject skips its display and OnBoundObjectChanged ignores notifications.
        /// </summary>
        private int m_ignore;
        /// <summary>
        /// True while a deferred display is queued, so further DeferDisplaySequence calls merge
        /// into it instead of queueing another.
        /// </summary>
        private bool m_accumulatingChanges;
        /// <summary>
        /// Set when a queued display came from undo or redo; it makes CreateOrUpdateCanvasElement
        /// drop new resource tracks whose resource is not loaded, and is cleared after that
        /// display.
        /// </summary>
        private bool m_validateResources;

        public IWindowInterface WindowInterface;

        protected TextureRef m_background;
        protected TextureRef m_origin;
        protected TextureRef m_zerozero = new TextureRef(null);

        private SolbeTec.GUI.Styles.GUIStyle m_boundsStyle;

        private bool m_isSequencePlaying;

        private float m_rootOriginX;
        private float m_rootOriginY;
        private float m_rootScaleX;
        private float m_rootScaleY;
        private float m_rootRotation;

        private PrimitiveBuilder<VertexFormatXYC> m_gridbuilder;

        private Button m_btnToggleGizmos;
        private Button m_btnToggleTransformGizmos;
        private Button m_btnToggleBackdrop;

        private SequenceCanvasTransformGizmoToggleTool m_toggleTransformGizmosTool;

        public enum eVectorSpriteRenderMode { NONE, EDIT, PREVIEW }
        public eVectorSpriteRenderMode VectorSpriteRenderMode = eVectorSpriteRenderMode.NONE;

        private point m_lastToolboxLocation = null;

        private bool m_autoRecord;
        private ToggleButton m_btnToggleTextTool;

        public TextureRef backdropTextureRef = new TextureRef(null);
        protected SequenceCanvasBackdrop canvasBackdropImage;
        private List<GMBaseTrack> m_selectedTracks = new List<GMBaseTrack>();
        private rect m_selectedArea = null;

        /// <summary>
        /// Null when the canvas has no child elements; otherwise recomputed by UpdateGlobalBounds
        /// after each display.
        /// </summary>
        public rect GlobalBounds { get; private set; } = null;

        private string m_gridSettingsKey;
        private bool m_storeGridSettings;

        private TextureRef m_missingResourceTexture;
        private TextureRef m_missingSpriteTexture;
        private ResourceBase m_boundResource;
        private Matrix4 m_rootMatrix;
        private Colour m_rootColor;

        private SmartGuideManager m_smartGuide;
        #endregion
        #region canvas.items

        /// <summary>
        /// Top-level render list; UpdateRenderOrder and AddCanvasUnion treat the canvas like any
        /// other parent element when it is the current depth.
        /// </summary>
        public IList<ICanvasElement> ChildElements { get; set; }

        /// <summary>
        /// Inserts at _index only when it is a valid position and appends otherwise, so -1 or any
        /// index at or past the end both add to the end; a null list is created holding just the
        /// element.
        /// </summary>
        public void ExplicitAddCanvasElement(int _index, ICanvasElement _element)
        {
            if (ChildElements == null) ChildElements = new List<ICanvasElement> { _element };
            else if (_index < 0 || _index >= ChildElements.Count) ChildElements.Add(_element);
            else ChildElements.Insert(_index, _element);
            // Only CanvasItem instances join m_allItemsInCanvas; other elements are rendered but
            // not tracked as items.
            if (_element is CanvasItem) m_allItemsInCanvas.Add((CanvasItem)_element);
            RequireRenderItems = true;
        }

        public void ExplicitRemoveCanvasElement(ICanvasElement _element)
        {
            if (_element is CanvasItem) m_allItemsInCanvas?.Remove((CanvasItem)_element);
            // ChildElements is null after UnbindModelObject, so removal tolerates a missing list.
            ChildElements?.Remove(_element);
            RequireRenderItems = true;
        }

        public void PushIgnoreChanges() { ++m_ignore; }

        /// <summary>
        /// Returns true once the count falls to zero or below, meaning change handling is live
        /// again; a count below zero still reads as not ignoring, since the checks test for above
        /// zero.
        /// </summary>
        public bool PopIgnoreChanges() { return --m_ignore <= 0; }

        public void DisplaySequence(float _key = -1)
        {
            GMSequence seq = BoundObject as GMSequence;
            if (seq == null) return;
            if (m_displayingSequence) return;
            m_displayingSequence = true;
            // A negative key means the sequence's own playhead; keys at or past the end clamp to
            // the last frame, e.g. length 60 and key 75 gives 59. With length 0 the key becomes -1
            // and the Max below raises Head to 0.
            if (_key < 0) _key = Sequence.headPosition;
            if (_key >= Sequence.length) _key = Sequence.length - 1;
            // The toolbox is closed only when the displayed time actually changes.
            if (Head != _key) CloseToolbox();
            Head = Math.Max(0, _key);
            // Each pass rebuilds depth state and the item and keep-alive sets from scratch;
            // m_allItemsById is kept so existing items are reused rather than recreated.
            m_currentDepth = new Depth(null, this);
            m_depth.Clear();
            m_allItemsInCanvas.Clear();
            m_keepAliveById.Clear();
            // Count taken before the rebuild, compared below to detect selections that came back.
            int selectionCount = SelectionsWithoutDestroyed.Count;
            ResourceList<GMBaseTrack> tracks = seq.tracks;
            if (tracks != null) ShowSliceInCanvas(Head, tracks);
            // Keys are copied first because DestroyCanvasElement removes entries from
            // m_allItemsById during the loop.
            foreach (var res in new List<ResourceBase>(m_allItemsById.Keys))
            {
                if (!m_keepAliveById.Contains(res) && m_allItemsById.ContainsKey(res))
                    DestroyCanvasElement(res, m_allItemsById[res]);
            }
            UpdateGlobalBounds();
            // The sequence area is pushed to the adapter only when showing time 0 and the sequence
            // has its own directory.
            if (Head == 0 && seq.HasOwnDirectory())
            {
                seq.adapter<GMSequenceAdapter>().UpdateSequenceArea(GlobalBounds);
            }
            // Keeps only selected items that are neither destroyed nor deactivated; if that set
            // grew since before the rebuild, the inspector is refreshed.
            if (Selections.Count > 0) SelectionsWithoutDestroyed = new List<CanvasItem>(Selections.Where(c => !c.Destroyed && !c.Deactivated));
            else SelectionsWithoutDestroyed?.Clear();
            if (SelectionsWithoutDestroyed.Count > selectionCount) InspectSelection();
            if (SelectionsWithoutDestroyed == null || SelectionsWithoutDestroyed.Count == 0) CloseToolbox();
            if (IsShowingViewportGizmo()) UpdateViewportGizmo();
            UpdatePlugins();
            RequireRenderItems = true;
            m_displayingSequence = false;
        }

        /// <summary>
        /// Moves a reused item to the position this pass assigns. With a different render parent,
        /// it is taken from the old parent's list and appended to the new one; with the same
        /// parent, it is removed and reinserted at renderOrder. The keyframe it now shows is
        /// recorded, and OnCanvasItemRepresentsNewKeyframe is raised with old and new keyframes for
        /// selected items.
        /// </summary>
        private void UpdateRenderOrder(IKeyframe _keyframe, CanvasItemInfo _itemInfo)
        {
            ICanvasElement renderParent = m_currentDepth.element;
            int renderOrder = m_currentDepth.renderOrder;
            if (renderParent != _itemInfo.parent)
            {
                _itemInfo.parent.ChildElements.Remove(_itemInfo.item);
                if (renderParent.ChildElements == null) renderParent.ChildElements = new List<ICanvasElement>(8);
                renderParent.ChildElements.Add(_itemInfo.item);
                _itemInfo.parent = renderParent;
            }
            else
            {
                int currentIndex = renderParent.ChildElements.IndexOf(_itemInfo.item);
                if (currentIndex > -1 && renderParent.ChildElements.Remove(_itemInfo.item))
                {
                    if (renderOrder >= renderParent.ChildElements.Count) renderParent.ChildElements.Add(_itemInfo.item);
                    else
                    {
                        int insertIndex = renderOrder;
                        // Removing the item shifts later entries down by one, so a target past the
                        // old position moves back one: index 1 with renderOrder 3 in a list of 5
                        // leaves 4 entries and reinserts at 2.
                        if (currentIndex != 0 && currentIndex < renderOrder) insertIndex--;
                        renderParent.ChildElements.Insert(insertIndex, _itemInfo.item);
                    }
                }
            }
            if (_itemInfo.keyframe != _keyframe)
            {
                if (_itemInfo.item?.IsSelected ?? false) OnCanvasItemRepresentsNewKeyframe.Throw(_itemInfo.item, _itemInfo.keyframe, _keyframe);
                _itemInfo.keyframe = _keyframe;
            }
            // Re-registers the reused item, since DisplaySequence cleared m_allItemsInCanvas at
            // the start of the pass.
            if (_itemInfo.item != null) m_allItemsInCanvas.Add(_itemInfo.item);
        }

        /// <summary>
        /// Registers a newly created item under its track and inserts it into the current render
        /// parent at renderOrder, or appends when the list is shorter; selection state held for the
        /// track then moves to the new item.
        /// </summary>
        private void AddCanvasUnion(GMBaseTrack _track, CanvasItemInfo _item)
        {
            m_allItemsById[_track] = _item;
            ICanvasElement renderParent = m_currentDepth.element;
            int renderOrder = m_currentDepth.renderOrder;
            if (renderParent.ChildElements == null) renderParent.ChildElements = new List<ICanvasElement>(8) { _item.item };
            else if (renderOrder >= renderParent.ChildElements.Count) renderParent.ChildElements.Add(_item.item);
            else renderParent.ChildElements.Insert(renderOrder, _item.item);
            _item.parent = renderParent;
            if (_item.item != null)
            {
                m_allItemsInCanvas.Add(_item.item);
                MaintainSelection(_track, _item);
            }
        }

        /// <summary>
        /// A selected item for the track is replaced in Selections by the new item, a temporary
        /// selection is swapped in TempSelections, and a track queued in SelectWhenCreated is
        /// selected once and removed from that queue. If none of these apply, the new item is
        /// deselected.
        /// </summary>
        private void MaintainSelection(GMBaseTrack _track, CanvasItemInfo _item)
        {
            int selIndex = Selections?.FindIndex(c => c.Track == _track) ?? -1;
            int tempSelIndex = TempSelections?.FindIndex(c => c.Track == _track) ?? -1;
            bool persist = SelectWhenCreated.Contains(_track);
            if (persist || selIndex != -1 || tempSelIndex != -1)
            {
                if (selIndex != -1) RemoveFromSelection(Selections[selIndex]);
                if (tempSelIndex != -1) TempSelections.RemoveAt(tempSelIndex);
                _item.item.Select();
                if (selIndex != -1 || persist) AddToSelection(_item.item);
                if (tempSelIndex != -1) TempSelections.Add(_item.item);
                // Reported with a null previous keyframe, as the new item has shown no earlier
                // keyframe.
                OnCanvasItemRepresentsNewKeyframe.Throw(_item.item, null, _item.keyframe);
                if (persist) SelectWhenCreated.Remove(_track);
                return;
            }
            if (_item.item.IsSelected) _item.item.Deselect();
        }

        /// <summary>
        /// Tries the track dictionary first; on a miss it walks all items, and the callback records
        /// an item that is not deactivated and whose Track is the given resource.
        /// </summary>
        public CanvasItem FindCanvasItem(ResourceBase _res)
        {
            CanvasItem search = LookupCanvasItem(_res);
            if (search != null) return search;
            TraverseItems(_item =>
            {
                if (_item.Deactivated || _item.Track != _res) return false;
                search = _item;
                return true;
            }, null, true);
            return search;
        }

        /// <summary>
        /// Returns null both for unknown resources and for entries that hold no item.
        /// </summary>
        private CanvasItem LookupCanvasItem(ResourceBase _res) { CanvasItemInfo info; return m_allItemsById.TryGetValue(_res, out info) ? info.item : null; }

        //inheritedVisibility ->  means that no track higher in the hierarchy hides it.
        //->  it spreads things down the track tree.
        private void ShowSliceInCanvas(float _key, IEnumerable<GMBaseTrack> _children, bool _inheritedVisibility = true)
        {
            // Children are visited in reverse list order, so render positions are handed out from
            // the last track in the list to the first.
            foreach (GMBaseTrack element in _children.Reverse())
            {
                GMTrackAdapter adapter = element.adapter<GMTrackAdapter>();
                // Disabled and parameter tracks get no canvas element and are not marked kept
                // alive, so DisplaySequence destroys any item they had.
                if (adapter.hasModifier<DisableModifier>() || element is GMParameterTrack) continue;
                CanvasItemInfo item = CreateOrUpdateCanvasElement(_key, element);
                // A null result, a resource track removed during undo/redo validation, uses up no
                // render position.
                if (item == null) continue;
                ++m_currentDepth.renderOrder;
                if (item.item != null)
                {
                    // Visibility is the AND of every ancestor's visibility and this track's own
                    // InvisibleModifier, so a visible child under an invisible group stays hidden.
                    item.item.Visible = _inheritedVisibility && !adapter.hasModifier<InvisibleModifier>();
                    item.item.UpdateHead(Head, item.keyframe);
                    item.item.PostUpdateHead();
                }

                ResourceList<GMBaseTrack> children = element.tracks;
                if (children != null)
                {
                    // Descends with this track's item as render parent, so child items are ordered
                    // inside it; the previous depth is restored after the recursion.
                    m_depth.Push(m_currentDepth);
                    m_currentDepth = new Depth(element, item.item);
                    ShowSliceInCanvas(_key, children, _inheritedVisibility && !adapter.hasModifier<InvisibleModifier>());
                    m_currentDepth = m_depth.Pop();
                }

                // Called after the recursion, so the item's child list already reflects this pass.
                if (item?.item != null) item.item.ChildHierarchyUpdated();
                else item?.item?.ChildHierarchyUpdated();
            }
        }

        /// <summary>
        /// A deactivated item stays in m_allItemsById and in its render list; only the flag
        /// changes, plus a deselection event if it was selected.
        /// </summary>
        private void DeactivateCanvasElement(CanvasItemInfo _element)
        {
            _element.item.Deactivated = true;
            if (_element.item?.IsSelected ?? false) OnCanvasItemDeselected.Throw(_element.item, false);
        }

        /// <summary>
        /// Destroys the item, detaches it from the parent recorded in its info and drops its
        /// dictionary entry.
        /// </summary>
        private void DestroyCanvasElement(ResourceBase _res, CanvasItemInfo _element)
        {
            _element.item?.Destroy();
            _element.parent.ChildElements.Remove(_element.item);
            m_allItemsById.Remove(_res);
            if (_element.item?.IsSelected ?? false) OnCanvasItemDeselected.Throw(_element.item, false);
        }

        /// <summary>
        /// An adapter reporting the element inactive always deactivates it. A non-persistent track
        /// is active only with a keyframe at _key that is not disabled, and a persistent track
        /// stays active with its keyframe left null. Both branches mark the track kept alive unless
        /// they return null.
        /// </summary>
        private CanvasItemInfo CreateOrUpdateCanvasElement(float _key, GMBaseTrack _track)
        {
            CanvasItemInfo item;
            GMTrackAdapter adapter = _track.adapter<GMTrackAdapter>();
            if (m_allItemsById.TryGetValue(_track, out item))
            {
                IKeyframe thisKeyframe = null;
                if (!adapter.isCanvasElementActive) DeactivateCanvasElement(item);
                else if (!adapter.isCanvasElementPersistent)
                {
                    bool isActive = true;
                    if ((adapter.evalGetKeyframes()?.Count ?? 0) == 0) isActive = false;
                    thisKeyframe = adapter.evalGetKeyframes().GetThisOrNull(_key);
                    // A missing keyframe counts as disabled, since the null-coalescing default is
                    // true.
                    if (thisKeyframe?.Disabled ?? true) isActive = false;
                    if (!isActive) DeactivateCanvasElement(item);
                    else item.item.Deactivated = false;
                }
                else item.item.Deactivated = false;
                // Lock state is reread on each pass, so a LockedModifier change applies to the
                // reused item.
                item.item.Locked = _track.adapter<GMTrackAdapter>().hasModifier<LockedModifier>();
                UpdateRenderOrder(thisKeyframe, item);
            }
            else
            {
                bool deactivate = false;
                IKeyframe thisKeyframe = null;

                if (!adapter.isCanvasElementPersistent)
                {
                    var keyframes = adapter.evalGetKeyframes();
                    if (keyframes == null || keyframes.Count == 0) deactivate = true;
                    else
                    {
                        thisKeyframe = keyframes.GetThisOrNull(_key);
                        if (thisKeyframe?.Disabled ?? true) deactivate = true;
                    }
                }

                // This only runs when a deferred display came from undo or redo. A resource track
                // whose default resource is missing or not loaded is removed from its parent here,
                // and no canvas item is made for it.
                if (m_validateResources)
                {
                    GMResourceTrackAdapter resourceAdapter = adapter as GMResourceTrackAdapter;
                    if (resourceAdapter != null)
                    {
                        ResourceBase resource = _track.getDefaultResource();
                        if (resource == null || resource.State != ResourceState.LOADED)
                        {
                            resourceAdapter.removeFromParent(true);
                            return null;
                        }
                    }
                }

                CanvasItem itemToAdd;
                // Adapters with their own canvas element build it with the keyframe at _key; other
                // tracks get an EmptyCanvasItem.
                if (adapter.hasCanvasElement) itemToAdd = adapter.getCanvasItem(this, thisKeyframe);
                else itemToAdd = new EmptyCanvasItem(this, _track, Sequence);
                if (deactivate || !adapter.isCanvasElementActive) itemToAdd.Deactivated = true;
                itemToAdd.Locked = _track.adapter<GMTrackAdapter>().hasModifier<LockedModifier>();

                item = new CanvasItemInfo(itemToAdd, thisKeyframe);
                AddCanvasUnion(_track, item);
            }
            m_keepAliveById.Add(_track);
            return item;
        }

        public void UpdateGlobalBounds()
        {
            // An empty or missing child list leaves no bounds at all rather than a rect at the
            // origin.
            if (ChildElements == null || ChildElements.Count == 0)
            {
                GlobalBounds = null;
                return;
            }

            // Starts from a rect built at the root scaled origin, so the origin is part of every
            // union; children with null bounds are skipped.
            GlobalBounds = new rect(RootScaledOriginX, RootScaledOriginY, RootScaledOriginX, RootScaledOriginY ,false);
            foreach (ICanvasElement ce in ChildElements)
            {
                if (ce.GlobalBounds != null) GlobalBounds = rect.Union(GlobalBounds, ce.GlobalBounds);
            }
        }

        public override void UnbindModelObject()
        {
            // Items are destroyed only when base unbinding left the canvas alive; the dictionary
            // and child list are then reset so a later bind starts empty.
            base.UnbindModelObject();
            if (Destroyed) return;
            TraverseItems(_item => { _item.Destroy(); return false; }, null, true);
            m_allItemsById.Clear();
            ChildElements = null;
        }

        /// <summary>
        /// Objects that are not sequences are ignored. Binding to headPosition shows the sequence's
        /// own playhead, and any other binding keeps the canvas's current Head.
        /// </summary>
        public override void BindModelObject(IChangeable _object)
        {
            GMSequence seq = _object as GMSequence;
            if (seq == null) return;
            Sequence = seq;
            // When grid settings are stored per sequence, their key becomes the sequence name, set
            // before base binding runs.
            if (GridSettings != null && m_storeGridSettings) GridSettingsKey = seq.name;
            base.BindModelObject(seq);
            if (m_ignore > 0) return;
            if (BindPropertyName == "headPosition") DisplaySequence(seq.headPosition);
            else DisplaySequence(Head);
        }

        protected override void OnBoundObjectChanged(object _sender, string _propertyName)
        {
            if (m_ignore > 0) return;
            // Unless the canvas binds to headPosition, playhead moves are not handled here.
            if (BindPropertyName != "headPosition") if (_propertyName == "headPosition") return;
            // Blacklisted properties only set RequireRenderEditor and skip everything below,
            // including the rebuild.
            if (Sequence.adapter<GMSequenceAdapter>().blacklistProperties.Contains(_propertyName))
            {
                RequireRenderEditor = true;
                return;
            }
            CloseOverlapItemWindow();
            if (_propertyName == "parent")
            {
                GMBaseTrack track = _sender as GMBaseTrack;
                // Any track that sends a parent change is reparented.
                if (track is GMResourceTrack || track != null) ReParentTrack(track);
            }
            switch (_propertyName)
            {
                case "showBackdropImage":
                case "backdropImagePath":
                case "showBackdrop":
                    UpdateBackdropImage(Sequence.backdropImagePath);
                    break;
                // Offset and size changes update the existing backdrop in place and rebuild its
                // matrices, doing nothing when there is no backdrop; the visibility and path cases
                // instead go through UpdateBackdropImage.
                case "backdropXOffset":
                    if (canvasBackdropImage == null) break;
                    canvasBackdropImage.Deltas.X = Sequence.backdropXOffset;
                    canvasBackdropImage.RebuildMatrices(true);
                    break;
                case "backdropYOffset":
                    if (canvasBackdropImage == null) break;
                    canvasBackdropImage.Deltas.Y = Sequence.backdropYOffset;
                    canvasBackdropImage.RebuildMatrices(true);
                    break;
                case "backdropWidth":
                    if (canvasBackdropImage == null) break;
                    canvasBackdropImage.SetWidth(Sequence.backdropWidth);
                    canvasBackdropImage.RebuildMatrices(true);
                    break;
                case "backdropHeight":
                    if (canvasBackdropImage != null)
                    {
                        canvasBackdropImage.SetHeight(Sequence.backdropHeight);
                        canvasBackdropImage.RebuildMatrices(true);
                    }
                    break;
            }
            // During undo or redo the base handler is skipped: a non-nested canvas first takes the
            // sequence's playhead, and the redraw is queued with resource validation on.
            if (UndoManager.IsExecutingUndoRedo)
            {
                if (!NestedSequence) Head = Sequence.headPosition;
                DeferDisplaySequence(Head, true);
                return;
            }
            base.OnBoundObjectChanged(_sender, _propertyName);
            // A nested canvas does not follow the playhead property; a top-level canvas resets its
            // deltas before redisplaying at the new head.
            if(!NestedSequence && _propertyName == "headPosition")
            {
                ResetDeltas();
                DeferDisplaySequence(Sequence.headPosition, false);
            }
            else if (_propertyName == "tracks" || _propertyName == "modifiers" || _propertyName == "keyframes" ||
                _propertyName == "enabled" || _propertyName == "name" || _propertyName == "visible")
                DeferDisplaySequence(Head);
            // Reached by every path that is not undo or redo, including property names that queue
            // no redisplay.
            RequireRenderItems = true;
        }

        /// <summary>
        /// Merges requests into one DisplaySequence on a later OnProcess pass. The head of the
        /// first request in a batch is used and later heads are dropped, while validation is OR-ed
        /// in, so one undo/redo request turns it on for the whole display.
        /// </summary>
        internal void DeferDisplaySequence(float head, bool _fromUndoRedo = false)
        {
            m_validateResources |= _fromUndoRedo;
            if (m_accumulatingChanges) return;
            m_accumulatingChanges = true;
            WindowManager.OnProcess.DoOnce(delta =>
            {
                m_accumulatingChanges = false;
                DisplaySequence(head);
                // Reset only after the display, so CreateOrUpdateCanvasElement sees it throughout
                // the pass.
                m_validateResources = false;
            });
        }

        /* Extracts the TotalRotation in Degrees */
        private static float ExtractRotDegrees(Matrix4 _mat)
        {
            // Calculate the Quaternion of the extracted rotation part 
            Quaternion rot = _mat.ExtractRotation(true);
            // Rotates the up vector by the extracted rotation; Atan2(x, y) measures its angle from
            // +Y toward +X, so a vector turned to (1, 0) gives 90 degrees and an unrotated one
            // gives 0.
            Vector3 vector = new Vector3(0, 1, 0);
            vector = Vector3.Transform(vector, rot);
            return (float)MathHelper.RadiansToDegrees(Math.Atan2(vector.X, vector.Y));
        }
        #endregion
    }

}
