/*
 * Keeps a tree of canvas items in step with a bound sequence at one head time and rebuilds it when
 * the model changes. DisplaySequence resets the per-pass state and walks the track tree with
 * ShowSliceInCanvas. For each track, CreateOrUpdateCanvasElement either reuses the stored
 * CanvasItemInfo and moves it with UpdateRenderOrder, or builds a new one and registers it with
 * AddCanvasUnion and MaintainSelection. Tracks not reached in a pass are destroyed afterwards.
 * During the walk, m_currentDepth and the m_depth stack hold the parent element and the running
 * insertion index. OnBoundObjectChanged filters change notifications, queues redisplays through
 * DeferDisplaySequence, and calls ReParentTrack to rewrite a moved track's position and rotation
 * keyframes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Sequences.Plugins;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Timers;
using SolbeTec.Utils;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        /// <summary>
        /// Parent element and running render index for the tree level ShowSliceInCanvas is filling.
        /// DisplaySequence resets it to the canvas itself, and each recursion pushes and pops it on
        /// m_depth.
        /// </summary>
        private Depth m_currentDepth;
        /// <summary>
        /// Re-entrancy guard: while a DisplaySequence pass runs, nested calls return at once.
        /// </summary>
        private bool m_displayingSequence = false;
        /// <summary>
        /// Nesting counter from PushIgnoreChanges/PopIgnoreChanges. While it is above zero,
        /// BindModelObject and OnBoundObjectChanged do not redisplay.
        /// </summary>
        private int m_ignore = 0;
        /// <summary>
        /// Set while a deferred display is queued. Further DeferDisplaySequence calls are dropped
        /// until the queued one runs, and it uses the head it was given first.
        /// </summary>
        private bool m_accumulatingChanges = false;
        public const float DEFAULT_RESIZE_ROTATE_THICKNESS = 10f;

        public IWindowInterface WindowInterface;
		protected TextureRef m_background = null;
        protected TextureRef m_origin = null;
        protected TextureRef m_zerozero = null;
        private GUIStyle m_boundsStyle;
        private bool m_isSequencePlaying = false;
        private float m_rootOriginX = 0;
        private float m_rootOriginY = 0;
        private float m_rootScaleX = 1;
        private float m_rootScaleY = 1;
        private float m_rootRotation = 0;
        private PrimitiveBuilder<VertexFormatXYC> m_gridbuilder = null;
        private Button m_btnToggleGizmos;
        private Button m_btnToggleTransformGizmos;
        private Button m_btnToggleBackdrop;
        private SequenceCanvasTransformGizmoToggleTool m_toggleTransformGizmosTool;
        public eVectorSpriteRenderMode VectorSpriteRenderMode = eVectorSpriteRenderMode.Solid;
        private point m_lastToolboxLocation = point.Empty;
        private bool m_autoRecord;
        private ToggleButton m_btnToggleTextTool;
        public TextureRef backdropTextureRef = null;
        protected SequenceCanvasBackdrop canvasBackdropImage;
        private List<GMBaseTrack> m_selectedTracks = new List<GMBaseTrack>();
        private rect m_selectedArea = null;
		public IList<ICanvasElement> ChildElements { get; set; }

		private string m_gridSettingsKey = null;
		private bool m_storeGridSettings;

		TextureRef m_missingResourceTexture = null;
		TextureRef m_missingSpriteTexture = null;
		ResourceBase m_boundResource;

		Matrix4 m_rootMatrix;
		Colour m_rootColor;

		IList<CanvasItem> m_inspectorHighlightItems;

		bool m_toolboxForceDetach = false;

		point m_mousePointChildSpace = point.Empty;
		point m_mousePoint = point.Empty;
		eUserInteraction m_mouseAction = eUserInteraction.None;
		eUserInteraction m_displayedMouseAction = eUserInteraction.None;
		point m_selectRectStart = point.Empty;
		point m_scaleStart = point.Empty;
		point m_scaleSize = point.Empty;
		point m_scaleMagnitude = new point(1.0f, 1.0f);
		rect m_selectrect = null;
		string m_cursorName = null;
		List<CanvasItem> TempSelections = new List<CanvasItem>();
		IList<CanvasItem> m_highlightedItems;
		IList<CanvasItem> m_pendingOverlapItems;
		CanvasItem m_itemUnderCursor = null;
		bool m_mouseOver;
		bool m_startedScaling;
		ISequenceCanvasPlugin m_mouseOverPlugin = null;
		int m_scaleCursorDir = 8;
		LocalSpaceTransform m_localTransform;
		IList<MouseInteractionItem> m_interactionItems;

		MouseUndoAction m_currentUndo = null;

		private point m_grab;
		private point m_drag;
		private point m_origGrab;
		private const string CloneTranslationHotkey = "Clone Translation";
		private const string RestrictTranslationAxisHotkey = "Restrict Translation Axis";
		private const string SnapOriginHotkey = "Snap Origin";
		private bool m_isCloneTranslation;

		IList<CanvasItem> m_itemsUnderCursorList;

		IList<ISequenceCanvasPlugin> m_plugins = new List<ISequenceCanvasPlugin>();
		ISequenceCanvasPlugin m_mousePlugin;

        /// <summary>
		/// <see cref="rect"/> with the global bounds of all visible elements in the canvas.
		/// </summary>
		public rect GlobalBounds { get; private set; }

		GUIStyle m_backdropStyle = null;
		string m_backdropStyleName;

        HSVColourRandomizer m_trackColourRandomizer;

        private string mBackgroundImagePath;
        private CanvasItemOverlapWindow m_currentItemOverlapWindow;
        private rect m_overlapSelectorRect;
        private DranoTor m_overlapTimer;
        private TabItem m_workspace;
        private WorkspaceArea m_workspaceArea;

        /// <summary>
        /// Adds an element to the canvas's collection of child elements.
        /// </summary>
        /// <param name="_index">The zero-based index to place the element.
        /// Pass the value -1 to add the element to the end of the collection.</param>
        /// <param name="_element">The element to be added.</param>
        public void ExplicitAddCanvasElement(int _index, ICanvasElement _element)
        {
            // A missing list is created with this element as its only entry, and the index is
            // ignored.
            if (ChildElements == null)
            {
                ChildElements = new List<ICanvasElement> { _element };
            }
            else if (_index < 0 || _index >= ChildElements.Count)
            {
                ChildElements.Add(_element);
            }
            else
            {
                ChildElements.Insert(_index, _element);
            }

            // Only CanvasItem instances join m_allItemsInCanvas; other canvas elements go only
            // into the child list.
            CanvasItem item = _element as CanvasItem;
            if (item != null)
            {
                m_allItemsInCanvas.Add(item);
            }

            this.RequireRenderItems = true;
        }

        public void ExplicitRemoveCanvasElement(ICanvasElement _element)
        {
            // Both removals tolerate missing collections, and RequireRenderItems is set even if
            // nothing was removed.
            if (_element is CanvasItem item)
            {
                m_allItemsInCanvas?.Remove(item);
            }

            ChildElements?.Remove(_element);
            this.RequireRenderItems = true;
        }

        public void PushIgnoreChanges()
        {
            m_ignore++;
        }

        /// <summary>
        /// Returns true once the counter is at or below zero. After two pushes, the first pop gives
        /// false and the second gives true.
        /// </summary>
        public bool PopIgnoreChanges()
        {
            return --m_ignore <= 0;
        }

        public void DisplaySequence(float _key = -1.0f)
        {
			// take a ref to the sequence
			GMSequence sequence = BoundObject as GMSequence;
			if (sequence == null)
				return;
			if (m_displayingSequence == true)
				return;

			// catch this to avoid re-entrancy
			m_displayingSequence = true;

			// reset
			if (_key < 0f)
				_key = Sequence.headPosition;
			if (_key >= Sequence.length)
				_key = Sequence.length - 1f;
            if (Head != _key)
                CloseToolbox();
			Head = Math.Max(0f, _key);
            // The walk refills m_allItemsInCanvas and m_keepAliveById, so both start empty here.
            // Anything absent from m_keepAliveById after the walk is destroyed.
            m_currentDepth = new Depth(null, this);
            m_depth.Clear();
			m_allItemsInCanvas.Clear();
            m_keepAliveById.Clear();

			int selectionCount = SelectionsWithoutDestroyed.Count;

			// create and register the CanvasItem unions
		    ResourceList<GMBaseTrack> tracklist = sequence.tracks;
		    if (tracklist != null)
                ShowSliceInCanvas(Head, tracklist);

		    // Iterates a copy of the keys because DestroyCanvasElement removes entries from
		    // m_allItemsById.
		    foreach (ResourceBase id in new List<ResourceBase>(m_allItemsById.Keys))
            {
                if (m_keepAliveById.Contains(id) || !m_allItemsById.ContainsKey(id))
                    continue;

                DestroyCanvasElement(id, m_allItemsById[id]);
            }

            UpdateGlobalBounds();
			// The sequence area is refreshed from the bounds only when the head sits on frame
			// zero.
			if (Head == 0f) {
                sequence.adapter<GMSequenceAdapter>().UpdateSequenceArea(GlobalBounds);
            }

			// Rebuilds the live selection list without items that were destroyed or deactivated in
			// this pass.
			if (Selections.Count > 0)
				SelectionsWithoutDestroyed = new List<CanvasItem>(Selections.Where(c => !c.Destroyed && !c.Deactivated));
			else
				SelectionsWithoutDestroyed?.Clear();

            if (SelectionsWithoutDestroyed.Count > selectionCount)
                InspectSelection();

			if (SelectionsWithoutDestroyed == null || SelectionsWithoutDestroyed.Count == 0)
				CloseToolbox();
			if (IsShowingViewportGizmo())
				UpdateViewportGizmo();

			UpdatePlugins();
			RequireRenderItems = true;

			// done
			m_displayingSequence = false;
        }

		/// <summary>
		/// Moves an existing item under the current parent at the current render index and records
		/// the keyframe it now shows. Parent changes append to the new parent's list.
		/// </summary>
		void UpdateRenderOrder(IKeyframe _keyframe, CanvasItemInfo _itemInfo)
		{
			ICanvasElement parent = m_currentDepth.element;
			int n = m_currentDepth.renderOrder;

			if (parent != _itemInfo.parent)
			{
				_itemInfo.parent.ChildElements.Remove(_itemInfo.item);
				if (parent.ChildElements == null)
				{
					parent.ChildElements = new List<ICanvasElement>(8);
				}
				parent.ChildElements.Add(_itemInfo.item);
				_itemInfo.parent = parent;
			}
			else
			{
				// The item is removed before it is reinserted. When it sat before the target at a
				// nonzero index, the target drops by one to account for the shift. Example:
				// [A,B,C,D] with B at k=1 and n=3 becomes [A,C,D], then B goes in at 2, giving
				// [A,C,B,D].
				int k = parent.ChildElements.IndexOf(_itemInfo.item);
				if (k > -1 && parent.ChildElements.Remove(_itemInfo.item))
				{
					if (n >= parent.ChildElements.Count)
					{
                        parent.ChildElements.Add(_itemInfo.item);
					}
					else
					{
						int m = n;
						if (k != 0 && k < n)
						{
							m--;
						}
                        parent.ChildElements.Insert(m, _itemInfo.item);
					}
				}
			}

			// Selected items raise an event with the old and new keyframe so listeners can follow
			// the change.
			if (_itemInfo.keyframe != _keyframe)
			{
				if (_itemInfo.item?.IsSelected == true)
                {
                    OnCanvasItemRepresentsNewKeyframe.Throw(_itemInfo.item, _itemInfo.keyframe, _keyframe);
				}
				_itemInfo.keyframe = _keyframe;
			}

			if (_itemInfo.item != null)
			{
				m_allItemsInCanvas.Add(_itemInfo.item);
			}
		}

		/// <summary>
		/// First-time registration of a track's node: it is stored by track, inserted at the
		/// current render index of the current parent, and its parent is remembered for later moves
		/// and removal.
		/// </summary>
		void AddCanvasUnion(GMBaseTrack _track, CanvasItemInfo _item)
		{
			m_allItemsById[_track] = _item;

			ICanvasElement parent = this.m_currentDepth.element;
			int renderOrderIndex = this.m_currentDepth.renderOrder;
			if (parent.ChildElements == null)
			{
				parent.ChildElements = new List<ICanvasElement> { _item.item };
			}
			else if (renderOrderIndex >= parent.ChildElements.Count)
			{
				parent.ChildElements.Add(_item.item);
			}
			else
			{
				parent.ChildElements.Insert(renderOrderIndex, _item.item);
			}

			_item.parent = parent;

			if (_item.item != null)
			{
				m_allItemsInCanvas.Add(_item.item);
				MaintainSelection(_track, _item);
			}
		}

		/// <summary>
		/// Carries selection over to a newly built item for the same track, from Selections,
		/// TempSelections or the one-shot SelectWhenCreated set. The old entries are swapped for
		/// the new item, and an unselected new item is explicitly deselected.
		/// </summary>
		void MaintainSelection(GMBaseTrack _track, CanvasItemInfo _item)
		{
			int previous = Selections?.FindIndex(c => c.Track == _track) ?? -1;
			int temp = TempSelections?.FindIndex(c => c.Track == _track) ?? -1;
			bool autoSelect = SelectWhenCreated.Contains(_track);
			if (autoSelect || previous != -1 || temp != -1)
			{
				if (previous != -1)
					RemoveFromSelection(Selections[previous]);
				if (temp != -1)
					TempSelections.RemoveAt(temp);

				_item.item.Select();
				if (previous != -1 || autoSelect)
                    AddToSelection(_item.item);
				if (temp != -1)
					TempSelections.Add(_item.item);

                // The previous keyframe is passed as null because this item has just been created.
                OnCanvasItemRepresentsNewKeyframe.Throw(_item.item, null, _item.keyframe);
                if (autoSelect)
                {
                    SelectWhenCreated.Remove(_track);
                }
			}
			else if (_item.item.IsSelected)
			{
				_item.item.Deselect();
			}
		}

		public CanvasItem FindCanvasItem(ResourceBase _res)
		{
            // Fast path through the per-track dictionary. The traversal is a fallback that matches
            // any non-deactivated item whose Track equals the resource, with the callback
            // returning true on a match.
            CanvasItem search = LookupCanvasItem(_res);
			if (search != null)
				return search;

			TraverseItems((CanvasItem _item) =>
			{
				if (!_item.Deactivated && _item.Track == _res)
				{
					search = _item;
					return true;
				}
				return false;
			});
			return search;
		}

        CanvasItem LookupCanvasItem(ResourceBase _res)
        {
            if (m_allItemsById.TryGetValue(_res, out var info))
                return info.item;
            return null;
        }

		/// <summary>
		/// Recursive per-level walk. Each handled track bumps the render index, so the next sibling
		/// is placed after it. Visibility is inherited, so an invisible ancestor hides all its
		/// descendants.
		/// </summary>
		void ShowSliceInCanvas(float _key, IEnumerable<GMBaseTrack> _children, bool _inheritedVisibility = true)
		{
			// loop through layers in reverse order
			IEnumerable<GMBaseTrack> reversed = _children.Reverse();
			foreach (GMBaseTrack trackItem in reversed)
			{
				// ignore unrendered layers
				GMTrackAdapter trackAdapter = trackItem.adapter<GMTrackAdapter>();
				// Tracks carrying a DisableModifier, and parameter tracks, get no node and are not
				// marked kept alive. If they had a node, DisplaySequence destroys it afterwards.
				if (trackAdapter.hasModifier<DisableModifier>() || trackItem is GMParameterTrack)
					continue;

				// create/update the render item
				CanvasItemInfo trackNode = CreateOrUpdateCanvasElement(_key, trackItem);
				if (trackNode == null)
					continue;

				// update visibility
				++m_currentDepth.renderOrder;
				if (trackNode.item != null)
				{
					trackNode.item.Visible = _inheritedVisibility && !trackAdapter.hasModifier<InvisibleModifier>();
					// The item is told the head and its active keyframe before its children are
					// processed.
					trackNode.item.UpdateHead(Head, trackNode.keyframe);
					trackNode.item.PostUpdateHead();
				}

				// sub-layer?
				ResourceList<GMBaseTrack> children = trackItem.tracks;
				if (children != null)
				{
                    // Children are placed under this track's item with a fresh render index, and
                    // the outer level's depth is restored afterwards.
                    m_depth.Push(m_currentDepth);
                    m_currentDepth = new Depth(trackItem, trackNode.item);
                    ShowSliceInCanvas(_key, children, _inheritedVisibility && !trackAdapter.hasModifier<InvisibleModifier>());
                    m_currentDepth = m_depth.Pop();
				}

                if (trackNode?.item != null)
                {
                    trackNode.item.ChildHierarchyUpdated();
                }
                else
                {
                    trackNode?.item?.ChildHierarchyUpdated();
                }
            }
		}

		/// <summary>
		/// Marks an element as no longer needed to be rendered.
		/// Keeps it around in memory.
		/// </summary>
		void DeactivateCanvasElement(CanvasItemInfo _element)
		{
			// The item stays in its parent list and in m_allItemsById, so reactivating it later
			// needs no rebuild. A selected item raises a deselect event.
			_element.item.Deactivated = true;
			if (_element.item?.IsSelected == true)
			{
                OnCanvasItemDeselected.Throw(_element.item, false);
			}
		}

		/// <summary>
		/// Completely gets rid of an element.
		/// Gets rid of it in memory.
		/// </summary>
		void DestroyCanvasElement(ResourceBase _res, CanvasItemInfo _element)
		{
			// Unlike deactivation, this detaches the item from its parent and forgets the track
			// mapping.
			_element.item?.Destroy();
			_element.parent.ChildElements.Remove(_element.item);
			m_allItemsById.Remove(_res);
			if (_element.item?.IsSelected == true)
			{
                OnCanvasItemDeselected.Throw(_element.item, false);
			}
		}

		/// <summary>
		/// Responible for creating and positioning CanvasItems
		/// </summary>
		CanvasItemInfo CreateOrUpdateCanvasElement(float _key, GMBaseTrack _track)
		{
			CanvasItemInfo result;
			GMTrackAdapter _trackAdapter = _track.adapter<GMTrackAdapter>();

            if (m_allItemsById.TryGetValue(_track, out result))
			{
				IKeyframe activeKeyframe = null;

				// Three cases for an existing node. An adapter marked inactive deactivates it. A
				// non-persistent track stays active only when a non-disabled keyframe exists at
				// _key. A persistent track is always reactivated, with no keyframe.
				if (!_trackAdapter.isCanvasElementActive)
				{
					DeactivateCanvasElement(result);
				}
				else if (!_trackAdapter.isCanvasElementPersistent)
				{
					bool keep = true;
					IReadOnlyList<IKeyframe> a = _trackAdapter.evalGetKeyframes();
					if ((a?.Count ?? 0) == 0)
					{
						keep = false;
					}

					// A null or disabled keyframe at _key also deactivates, through the
					// null-coalescing to true.
					activeKeyframe = a.GetThisOrNull(_key);
					if (activeKeyframe?.Disabled ?? true)
					{
						keep = false;
					}

					if (!keep)
					{
						DeactivateCanvasElement(result);
					}
					else
					{
						result.item.Deactivated = false;
					}
				}
				else
				{
					result.item.Deactivated = false;
				}

				// The lock state is refreshed on every pass, so toggling a LockedModifier takes
				// effect at the next display.
				result.item.Locked = _track.adapter<GMTrackAdapter>().hasModifier<LockedModifier>();
				UpdateRenderOrder(activeKeyframe, result);
			}
			else
			{
				bool deactivate = false;
				IKeyframe activeKeyframe = null;

				// Same activity rules as above, applied to a node built for the first time.
				if (!_trackAdapter.isCanvasElementPersistent)
				{
					IReadOnlyList<IKeyframe> keyframes = _trackAdapter.evalGetKeyframes();

					if (keyframes == null || keyframes.Count == 0)
					{
						deactivate = true;
					}
					else
					{
						activeKeyframe = keyframes.GetThisOrNull(_key);
						if (activeKeyframe?.Disabled ?? true)
						{
							deactivate = true;
						}
					}
				}

				CanvasItem item;
				// Tracks without their own canvas element get an EmptyCanvasItem, so they still
				// have a node that can parent child tracks.
				if (_trackAdapter.hasCanvasElement)
				{
					item = _trackAdapter.getCanvasItem(this, activeKeyframe);
				}
				else
				{
					item = new EmptyCanvasItem(this, _track, Sequence);
				}

				if (deactivate || !_trackAdapter.isCanvasElementActive)
				{
					item.Deactivated = true;
				}

				item.Locked = _track.adapter<GMTrackAdapter>().hasModifier<LockedModifier>();
				result = new CanvasItemInfo(item, activeKeyframe);
				AddCanvasUnion(_track, result);
			}

			// Marks the track as seen in this pass so DisplaySequence's cleanup loop keeps it.
			m_keepAliveById.Add(_track);
			return result;
		}

		public void UpdateGlobalBounds()
		{
			if (ChildElements == null || ChildElements.Count == 0)
			{
				GlobalBounds = null;
				return;
			}

			// Seeded with a rectangle built from the scaled root origin alone, so the origin
			// always lies inside the bounds. Children without bounds are skipped.
			GlobalBounds = new rect(RootScaledOriginX, RootScaledOriginY, RootScaledOriginX, RootScaledOriginY);

            foreach (ICanvasElement element in ChildElements)
            {
                if (element.GlobalBounds != null)
				{
					GlobalBounds = rect.Union(GlobalBounds, element.GlobalBounds);
				}
            }
		}

		public override void UnbindModelObject()
		{
			base.UnbindModelObject();

			// Items are destroyed and the lookup cleared only when the canvas itself is still
			// alive.
			if (!Destroyed)
			{
				TraverseItems(delegate(CanvasItem _item)
				{
					_item.Destroy();
					return false;
				});
				m_allItemsById.Clear();
				ChildElements = null;
			}
		}

		public override void BindModelObject(IChangeable _object)
		{
			GMSequence sequence = _object as GMSequence;
			if (sequence == null)
				return;

			this.Sequence = sequence;

			// When grid settings are stored per sequence, the key follows the sequence name.
			if (GridSettings != null && m_storeGridSettings)
			{
				GridSettingsKey = sequence.name;
			}

			base.BindModelObject(sequence);
			if (m_ignore > 0)
				return;
			// A canvas bound to headPosition jumps to the sequence's head. Otherwise it redisplays
			// at its own current Head.
			if (BindPropertyName == "headPosition")
			{
				this.DisplaySequence(sequence.headPosition);
			}
			else
				this.DisplaySequence(this.Head);
		}

		protected override void OnBoundObjectChanged(object _sender, string _propertyName)
		{
			if (m_ignore > 0)
				return;

			// Head moves are ignored unless this canvas is bound to headPosition.
			if (BindPropertyName != "headPosition" && _propertyName == "headPosition")
				return;

			var blacklist = Sequence.adapter<GMSequenceAdapter>().blacklistProperties;

			// Blacklisted properties only repaint the editor and skip the rebuild and the base
			// handler.
			if (blacklist.Contains(_propertyName))
			{
				this.RequireRenderEditor = true;
				return;
			}

			// drop any open overlap window
			CloseOverlapItemWindow();

			// Moving a resource or group track to a new parent rewrites its keyframes before the
			// redisplay below.
			if (_propertyName == "parent")
			{
				GMBaseTrack track = _sender as GMBaseTrack;
				if (track is GMResourceTrack || track is GMGroupTrack)
				{
					ReParentTrack(track);
				}
			}

			switch (_propertyName)
			{
				case "showBackdropImage":
				case "backdropImagePath":
				case "showBackdrop":
					UpdateBackdropImage(Sequence.backdropImagePath);
					break;

				// backdrop updating...
				case "backdropXOffset":
					// Each backdrop property updates the live backdrop and rebuilds its matrices.
					// Nothing happens when no backdrop exists.
					if (canvasBackdropImage != null)
					{
						canvasBackdropImage.Deltas.X = this.Sequence.backdropXOffset;
						canvasBackdropImage.RebuildMatrices(true);
					}
					break;
				case "backdropYOffset":
					if (canvasBackdropImage != null)
					{
						canvasBackdropImage.Deltas.Y = Sequence.backdropYOffset;
						canvasBackdropImage.RebuildMatrices(true);
					}
					break;
				case "backdropWidth":
					if (canvasBackdropImage != null)
					{
						canvasBackdropImage.SetWidth(Sequence.backdropWidth);
						canvasBackdropImage.RebuildMatrices(true);
					}
					break;
				case "backdropHeight":
					if (canvasBackdropImage != null)
					{
						canvasBackdropImage.SetHeight(Sequence.backdropHeight);
						canvasBackdropImage.RebuildMatrices(true);
					}
					break;
			}

            // During undo/redo the head is synced (unless nested) and a redisplay queued,
            // returning before the base handler and the property cases below.
            if (UndoManager.IsExecutingUndoRedo)
			{
				if (!NestedSequence)
					this.Head = Sequence.headPosition;

				this.DeferDisplaySequence(this.Head);
				return;
			}

			base.OnBoundObjectChanged(_sender, _propertyName);

			// A head move on a top-level canvas clears pending deltas before redisplaying at the
			// new head.
			if (!this.NestedSequence && _propertyName == "headPosition")
			{
				this.ResetDeltas();
				this.DeferDisplaySequence(Sequence.headPosition);
			}
            else if (_propertyName == "tracks" || _propertyName == "modifiers" || _propertyName == "keyframes" || _propertyName == "enabled" || _propertyName == "name" || _propertyName == "visible")
            {
                this.DeferDisplaySequence(this.Head);
            }

			RequireRenderItems = true;
        }

        /// <summary>
        /// Coalesces several change notifications into one DisplaySequence on the next
        /// WindowManager process tick.
        /// </summary>
        internal void DeferDisplaySequence(float head)
        {
            if (m_accumulatingChanges)
                return;
            m_accumulatingChanges = true;
            
            WindowManager.OnProcess.DoOnce((_delta) =>
            {
                m_accumulatingChanges = false;
                DisplaySequence(head);
            });
        }

		/// <summary>
		/// Rotates the unit +Y vector by the matrix's rotation and measures its angle from +Y with
		/// Atan2(x, y), in degrees. The identity matrix gives (0,1), so 0.
		/// </summary>
		private static float ExtractRotDegrees(Matrix4 _mat)
		{
			Quaternion q = _mat.ExtractRotation(true);
			Vector3 v = new Vector3(0, 1, 0);
			v = Vector3.Transform(v, q);
			return (float)MathHelper.RadiansToDegrees(Math.Atan2(v.X, v.Y));
		}

		public void ReParentTrack(GMBaseTrack childTrack)
		{

			// Only resource and group tracks with an owner are handled. Owners or previous parents
			// of other types count as no parent and use the identity matrix.
			if (!(childTrack is GMResourceTrack) && !(childTrack is GMGroupTrack))
			{
				return;
			}
			if (childTrack.Owner == null)
			{
				return;
			}
			GMBaseTrack ownerTrack = childTrack.Owner as GMResourceTrack ?? (GMBaseTrack)(childTrack.Owner as GMGroupTrack);
			GMBaseTrack prevOwnerTrack = childTrack.adapter<GMTrackAdapter>().prevParent as GMResourceTrack ?? (GMBaseTrack)(childTrack.adapter<GMTrackAdapter>().prevParent as GMGroupTrack);
			CanvasItem newParent = ownerTrack != null ? FindCanvasItem(ownerTrack) : null;
			CanvasItem prevParent = prevOwnerTrack != null ? FindCanvasItem(prevOwnerTrack) : null;
			Matrix4 newparentMatrix = Matrix4.Identity;
			if (newParent != null)
			{
				newparentMatrix = newParent.ClientToChildMatrix;
			}
			Matrix4 prevparentMatrix = Matrix4.Identity;
			if (prevParent != null)
			{
				prevparentMatrix = prevParent.ClientToChildMatrix;
			}
			// Both angles are taken before the inversion, which changes newparentMatrix in place.
			float originalParentRot = ExtractRotDegrees(newparentMatrix);
			float prevParentRot = ExtractRotDegrees(prevparentMatrix);

			newparentMatrix.Invert();
			// diffMatrix combines the previous parent's matrix with the inverse of the new one and
			// is applied to every position keyframe. Rotation keyframes are shifted by the
			// difference in parent angle: a previous parent at 30° and a new one at 10° add 20 to
			// each value.
			Matrix4 diffMatrix = prevparentMatrix * newparentMatrix;
			float parentdeltaRot = prevParentRot - originalParentRot;

			try
			{
				foreach (GMBaseTrack item in childTrack.tracks)
				{
					if (item is GMRealTrack)
					{
						GMRealTrack tempiteM = (GMRealTrack)item;
						if (tempiteM.builtinName == eBuiltinTrack.Position)
						{

							// Edits a clone of the keyframe store and swaps it in through the
							// adapter. Clearing the cache makes evaluated values pick up the new
							// keyframes.
							KeyframeStore<RealKeyframe> temp = tempiteM.keyframes.CloneForUndoable(tempiteM) as KeyframeStore<RealKeyframe>;
							float v1 = 0f;
							float v2 = 0f;
							foreach (Keyframe<RealKeyframe> tempKeyframe in temp.Keyframes)
							{
								RealKeyframe xval = tempKeyframe.GetValue(0);
								RealKeyframe yval = tempKeyframe.GetValue(1);
								if (xval != null)
									v1 = xval.RealValue;
								if (yval != null)
									v2 = yval.RealValue;

								// Position keyframes keep x in channel 0 and y in channel 1. A
								// missing channel is left unwritten.
								CanvasItem.Transform(diffMatrix, ref v1, ref v2);

								if (xval != null)
									xval.RealValue = v1;
								if (yval != null)
									yval.RealValue = v2;

							}
							tempiteM.adapter<GMRealTrackAdapter>()?.setKeyframeStore(temp);
							tempiteM.adapter<GMRealTrackAdapter>()?.clearCache();
						}

						if (tempiteM.builtinName == eBuiltinTrack.Rotation)
						{
							KeyframeStore<RealKeyframe> temp2 = tempiteM.keyframes.CloneForUndoable(tempiteM) as KeyframeStore<RealKeyframe>;
							foreach (Keyframe<RealKeyframe> x in temp2.Keyframes)
							{
								float vn = x.GetValue(0).RealValue;
								vn = vn + parentdeltaRot;
								x.GetValue(0).RealValue = vn;
							}
							tempiteM.adapter<GMRealTrackAdapter>()?.setKeyframeStore(temp2);
							tempiteM.adapter<GMRealTrackAdapter>()?.clearCache();
						}

					}
				}
			}
			catch (NullReferenceException nulle) {
				// A null anywhere stops processing of the remaining child tracks. Stores already
				// swapped in stay changed, and the error is only written to the console.
				Console.WriteLine("Error reparenting {0}, {1}", childTrack.ToString(), nulle.Message);
			}
		}
	}
}
