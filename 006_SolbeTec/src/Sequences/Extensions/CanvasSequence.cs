/*
 * Shows a keyframe of an embedded sequence as one item on a sequence canvas, drawing it through a
 * child SequenceCanvas bound to that sequence. The constructor and UpdateHead pick the sequence
 * from the current keyframe and pass it to ChangeSequence, which moves the change subscription and
 * origin. SliceEmbeddedSequence then creates, rebinds or destroys the child canvas, works out the
 * child's play head and refreshes bounds from the embedded items. Rendering, traversal, gizmos and
 * the canvas playback and rewind events are passed on to the child canvas. Destroy undoes the
 * event and change subscriptions made earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Drawing;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Commands;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Events;
using SolbeTec.GUI.Gadgets.Sequences.Timeline;
using SolbeTec.GUI.Gadgets.Sequences.Tracks;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.GUI.Style;
using SolbeTec.Inspector;
using SolbeTec.Packaging.Sequences;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Sequences.Extensions
{
    public class CanvasSequence : CanvasItem, STraitForceDisplayAABB
    {
        /// <summary>
        /// Creates the inspectable wrapper on first request and reuses it afterwards.
        /// </summary>
        public override IInspectable InspectableObject
        {
            get
            {
                if (m_inspectableItem == null)
                    m_inspectableItem = new CSequenceInspectable(this);

                return m_inspectableItem;
            }
        }

        /// <summary>
        /// Adds align and flip icon panels to the Transform category of the inspector and supplies
        /// a preview of the embedded sequence.
        /// </summary>
        public class CanvasSequenceInspectorExt : CanvasBaseItemInspectorExt
        {
            public override Type SupportedType { get { return typeof(CSequenceInspectable); } }

            public override IEnumerable<InspectableAttribute> ExtraAttributes
            {
                get
                {
                    return
                    [
						new InspectableAttribute("Inspector_AlignIcons", null, 45)
						{
							// Order 5 and 100 place the align panel before the flip panel, and the
							// flip panel opens with a separator.
							CustomLayout = "Inspector_AlignIconPanel",
							Category	 = "Inspector_Category_Transform",
							Order		 =  5,
							AutoExpand   = true,
						},
						new InspectableAttribute("Inspector_FlipIcons", null, 46)
						{
							CustomLayout = "Inspector_FlipIconPanel",
							Category	 = "Inspector_Category_Transform",
							Separator	 = true,
							Order		 =  100,
						},
                    ];

                }
            }

            public override bool HasPreviewGadget
            {
                get { return true; }
            }

            public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
            {
                CanvasSequencePreview preview = new CanvasSequencePreview();
                preview.SetSource(_item);
                return preview;
            }
        }

        /// <summary>
        /// Preview gadget that shows the sequence chosen on the inspected item.
        /// </summary>
        private class CanvasSequencePreview : SequencePreviewGadget
        {
            public override void SetSource(object _sourceObject)
            {
                // Any source that is not a CSequenceInspectable yields null, which binds the
                // preview to nothing.
                GMSequence sequence = (_sourceObject as CSequenceInspectable)?.SequenceResourceId;

                // Rebinds only when the sequence differs, so repeated calls with the same source
                // do no work.
                if (BoundObject != sequence)
                    BindModelObject(sequence);
            }
        }

        protected class CSequenceInspectable : CItemInspectable
        {
            public CSequenceInspectable(CanvasItem _item) : base(_item)
            {
            }

            public CanvasSequence Item { get { return m_item as CanvasSequence; } }

            public override string GetTypeName(bool _plural)
            {
                return _plural ? "SeqSeqTrack_Plural" : "SeqSeqTrack_Singular";
            }

            [InspectableAssetRef(typeof(GMSequence), "Inspector_AssetRefFW", Sticky = true, HasDefault = false, Order = 2)]
            public GMSequence SequenceResourceId { get { return Item.SequenceResourceId; } set { Item.SequenceResourceId = value; } }
        }

        /// <summary>
        /// The getter reads the track's default resource. The setter does nothing while the item is
        /// locked, for a null value, when the owning canvas has no sequence adapter, or when that
        /// adapter's canAddResource rejects the sequence.
        /// </summary>
        protected GMSequence SequenceResourceId
        {
            get { return m_track?.getDefaultResource() as GMSequence; }
            set
            {
                if (Locked)
                    return;

                GMSequenceAdapter canvasSequenceAdapter = Canvas?.Sequence?.adapter<GMSequenceAdapter>();

                if (canvasSequenceAdapter != null && value != null && canvasSequenceAdapter.canAddResource(value))
                    m_track?.adapter<GMResourceTrackAdapter>()?.ChangeResource(value);
            }
        }

        public CanvasSequence(SequenceCanvas _canvas, GMSequenceTrack _track, Keyframe<AssetSequenceKeyframe> _keyframe, GMSequence _sequence)
            : base(_canvas, _track, _keyframe, _sequence)
        {
            // Both subscriptions last for the item's lifetime and are removed again in Destroy.
            _canvas.OnPlaybackChanged.DoEveryTime(PlayStateChanged);
            _canvas.OnRewind.DoEveryTime(RewindOrWrapAround);

            m_track = _track;
            m_keyframe = _keyframe;
            // Only the first value of the keyframe is used as the embedded sequence.
            m_value = m_keyframe?.First();

            ChangeSequence(m_value?.Id as GMSequence);
            // The icon loads only for a top-level canvas, so items inside a nested sequence get no
            // icon and no gizmo rendering.
            if (!Canvas.NestedSequence)
                m_icon = Canvas.LoadTexture("Sequence/gizmo_sequence.png");
            EnableGizmoRendering = (m_icon != null);
        }

        private void PlayStateChanged()
        {
            m_childCanvas?.OnPlaybackChanged.Throw();
        }

        private void RewindOrWrapAround()
        {
            m_childCanvas?.OnRewind.Throw();
        }

        /// <summary>
        /// Traversal goes into the embedded sequence's items; without a child canvas it returns
        /// false.
        /// </summary>
        protected override bool TraverseItem(Func<CanvasItem, bool> _preitem, Func<CanvasItem, bool> _postitem)
        {
            return m_childCanvas?.TraverseItems(_preitem, _postitem, true) ?? false;
        }

        protected override void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
        {
            if (!Visible)
                return;

            m_childCanvas?.RenderElement(_deltatime, _canvasLayout);
        }

        protected override void RenderGhostedItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
        {
            if (!Visible)
                return;

            m_childCanvas?.RenderGhostedElement(_deltatime, _canvasLayout);
        }

        protected override void RenderItemOverlays(TimeSpan _deltatime, GUILayout _canvasLayout)
        {
            m_childCanvas?.RenderOverlays(_deltatime, _canvasLayout);

            //render localspace bounding box
            if (IsSelected || IsHighlighted)
            {
                if (IsInViewWithChildren(_canvasLayout))
                    RenderSequenceBoundingBox(_canvasLayout);
            }
        }

        /// <summary>
        /// Draws the selection or highlight outline around the backdrop area of the embedded
        /// sequence. A single selection uses the selected style with the hull margin, a multiple
        /// selection draws only the rectangle with the highlight margin, and a highlight draws only
        /// while the sequence is not playing.
        /// </summary>
        private void RenderSequenceBoundingBox(GUILayout _canvasLayout)
        {
            float OriginX = 0f, OriginY = 0f;

            if (Track.tracks != null)
            {
                // Each enabled Scale track is evaluated at Head, and a later one overwrites
                // earlier values; the two channels shift the rectangle.
                foreach (GMBaseTrack track in Track.tracks)
                {
                    GMTrackAdapter adapter = track.adapter<GMTrackAdapter>();

                    if (!adapter.hasModifier<DisableModifier>())
                    {
                        if (track.builtinName == eBuiltinTrack.Scale)
                        {
                            OriginX = adapter.evalValue<float>(0, Head, m_childSequence.length, 0f);
                            OriginY = adapter.evalValue<float>(1, Head, m_childSequence.length, 0f);
                        }
                    }
                }
            }

            if (IsSelected)
            {
                if (Canvas.SelectionCount == 1)
                {
                    float dpi = Canvas.DPIPixelToScreenConversion;

                    // The margin is converted to pixels and divided by the clip scale so it keeps
                    // its on-screen size at any zoom; with no margin set it is 0 and the bounds
                    // are used as they are.
                    float emargin = (Canvas.ItemConvexHullMargin?.ToPixels(Canvas) / _canvasLayout.ClipScale) ?? 0f;

                    // The rectangle is centred on the item origin: a 640x480 backdrop with zero
                    // offsets gives (-320, -240, 640, 480).
                    rect bounds = new rect(
                                0 - m_childSequence.backdropWidth  * 0.5f + OriginX,
                                0 - m_childSequence.backdropHeight * 0.5f + OriginY,
                                m_childSequence.backdropWidth,
                                m_childSequence.backdropHeight,
                                true);

                    rect ebounds = emargin != 0 ? bounds.Extrude(emargin) : bounds;

                    STraitBoundingBox polytrait = this as STraitBoundingBox;
                    bool renderPolygon = polytrait != null && !HasFixedScreenSize;
                    if (renderPolygon)
                    {
                        polygon polybounds = emargin != 0 ? STraitBoundingBoxMethods.GetPolygon(polytrait, ClientToChildMatrix, emargin, null, true) : polytrait.OrientedBoundingBox;
                        RenderPolygon(polybounds, SelectedStyle, _canvasLayout, dpi);
                    }

                    // This class implements STraitForceDisplayAABB, so the axis-aligned rectangle
                    // is drawn here even when the polygon is drawn too.
                    if (!renderPolygon || ChildElements?.Count > 0 || this is STraitForceDisplayAABB)
                        RenderBoundingBox(ebounds, AABBSelectedStyle.Frame, _canvasLayout);
                }
                else
                {
                    float emargin = (Canvas.ItemConvexHullHighlightMargin?.ToPixels(Canvas) / _canvasLayout.ClipScale) ?? 0f;

                    rect bounds = new rect(
                                0 - m_childSequence.backdropWidth  * 0.5f + OriginX,
                                0 - m_childSequence.backdropHeight * 0.5f + OriginY,
                                m_childSequence.backdropWidth,
                                m_childSequence.backdropHeight,
                                true);

                    rect ebounds = emargin != 0 ? bounds.Extrude(emargin) : bounds;

                    RenderBoundingBox(ebounds, AABBMultiSelectedStyle.Frame, _canvasLayout);
                }
            }
            else if (IsHighlighted && !Canvas.IsSequencePlaying)
            {
                float emargin = (Canvas.ItemConvexHullHighlightMargin?.ToPixels(Canvas) / _canvasLayout.ClipScale) ?? 0f;

                rect bounds = new rect(
                                0 - m_childSequence.backdropWidth  * 0.5f + OriginX,
                                0 - m_childSequence.backdropHeight * 0.5f + OriginY,
                                m_childSequence.backdropWidth,
                                m_childSequence.backdropHeight,
                                true);

                rect ebounds = emargin != 0 ? bounds.Extrude(emargin) : bounds;

                STraitBoundingBox polytrait = this as STraitBoundingBox;
                bool renderPolygon = polytrait != null && !HasFixedScreenSize;
                if (renderPolygon)
                {
                    polygon polybounds = emargin != 0 ? STraitBoundingBoxMethods.GetPolygon(polytrait, ClientToChildMatrix, emargin, null, true) : polytrait.OrientedBoundingBox;
                    RenderPolygon(polybounds, HighlightedStyle, _canvasLayout, Canvas.DPIPixelToScreenConversion);
                }

                if (!renderPolygon || ChildElements?.Count > 0 || this is STraitForceDisplayAABB)
                    RenderBoundingBox(ebounds, AABBHighlightStyle.Frame, _canvasLayout);
            }
        }

        /// <summary>
        /// The track stays fixed for the item's lifetime, while keyframe, value, sequence and child
        /// canvas change with the play head.
        /// </summary>
        private readonly GMResourceTrack m_track;
        private Keyframe<AssetSequenceKeyframe> m_keyframe;
        private AssetKeyframe m_value;
        private GMSequence m_childSequence;
        private SequenceCanvas m_childCanvas;

        private TextureRef m_icon;

        public override void RenderThumbnail(TimeSpan _deltatime, rect _contentarea, float DPIPixelToScreenConversion)
        {
            if (m_icon == null)
                return;

            //render the icon
            point center = _contentarea.Centre();
            // The rectangle is built at the centre and then moved back by half its size so the
            // icon ends up centred in the content area.
            rect icon = new rect(center.x, center.y, m_icon.width, m_icon.height, true);
            icon.x = icon.x - icon.w * 0.5f;
            icon.y = icon.y - icon.h * 0.5f;

            Scene.DrawTexturedQuadRegion(m_icon,
                                          icon,
                                          new rect(0, 0, m_icon.width, m_icon.height));
        }

        /// <summary>
        /// Items with zero-size bounds get the missing-sprite texture as a placeholder when the
        /// gizmo is forced or enabled. Otherwise the timeline icon is drawn if one is loaded and
        /// its gizmo type is enabled.
        /// </summary>
        protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea, float dpiPixelToScreenConversion)
        {
            point center;

            if (GlobalBounds.w == 0 || GlobalBounds.h == 0)
            {
                if (ForceEnableGizmo || SequenceExtensionManager.IsGizmoEnabled(0)) //Means the gizmo in case you cant load the sprite
                {
                    //render the icon
                    center = _contentarea.Centre();
                    // The centre is multiplied by the clip scale, but the texture keeps its pixel
                    // size, so the placeholder does not grow or shrink with zoom.
                    rect icon = new rect(center.x * _canvasLayout.ClipScale, center.y * _canvasLayout.ClipScale, Canvas.MissingSpriteTexture.width, Canvas.MissingSpriteTexture.height, true);
                    icon.x = icon.x - icon.w * 0.5f;
                    icon.y = icon.y - icon.h * 0.5f;
                    Scene.DrawTexturedQuadRegion(Canvas.MissingSpriteTexture,
                                                icon,
                                                new rect(0, 0, Canvas.MissingSpriteTexture.width, Canvas.MissingSpriteTexture.height));
                    return;
                }
            }

            if (m_icon == null)
                return;

            if (!ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled(CanvasExtensionTypes.CET_TimelineIcon))
                return;

            //render the icon
            center = _contentarea.Centre();
            rect loc = new rect(center.x * _canvasLayout.ClipScale, center.y * _canvasLayout.ClipScale, m_icon.width, m_icon.height, true);
            loc.x = loc.x - loc.w * 0.5f;
            loc.y = loc.y - loc.h * 0.5f;
            Scene.DrawTexturedQuadRegion(m_icon,
                                          loc,
                                          new rect(0, 0, m_icon.width, m_icon.height));
        }

        protected override void RenderGlobalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea, float dpiPixelToScreenConversion)
        {
            m_childCanvas?.RenderGizmos(_deltatime, _canvasLayout, dpiPixelToScreenConversion);
        }

        public override ResourceBase GetResourceId()
        {
            return m_value?.Id;
        }

        /// <summary>
        /// Skips all work while updates are ignored. A different keyframe switches the embedded
        /// sequence; after that matrices are rebuilt and the child canvas is re-sliced at the new
        /// head.
        /// </summary>
        public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
        {
            if (m_ignoreUpdate)
                return;

            base.UpdateHead(_headPosition, _keyframe);

            if (m_keyframe != _keyframe)
            {
                // The cast assumes every keyframe given to this item holds sequence assets; any
                // other kind throws InvalidCastException.
                m_keyframe = (Keyframe<AssetSequenceKeyframe>)_keyframe;
                m_value = m_keyframe?.First();
                ChangeSequence(m_value?.Id as GMSequence);
            }

            RebuildMatrices();
            SliceEmbeddedSequence();
        }

        public override void RefreshSpatial()
        {
            base.RefreshSpatial();
            SliceEmbeddedSequence();
        }

        /// <summary>
        /// With a child canvas, bounds cover the immediate children of the embedded canvas and of
        /// this item together. When either dimension comes out zero, the item gets a fixed screen
        /// size equal to the missing-sprite texture plus the hull margin, for example 32x32 with a
        /// margin of 4 gives 36x36.
        /// </summary>
        public override void UpdateBoundsBasedOnChildren()
        {
            if (m_childCanvas == null)
            {
                base.UpdateBoundsBasedOnChildren();
            }
            else
            {
                IEnumerable<CanvasItem> embeddedItems = FindImmediateChildren(m_childCanvas);
                IEnumerable<CanvasItem> directChildren = FindImmediateChildren(this);
                UpdateBounds(embeddedItems.Concat(directChildren));
            }

            // Cleared first so a fixed size set earlier does not stay after the bounds become
            // non-empty again.
            FixedScreenSize = null;

            if (GlobalBounds.w == 0 || GlobalBounds.h == 0)
            {
                TextureRef tex = Canvas.MissingSpriteTexture;
                if (tex != null)
                {
                    float bias = (Canvas?.ItemConvexHullMargin?.ToPixels(Canvas)) ?? 0;
                    FixedScreenSize = new ipoint(tex.width + bias, tex.height + bias);
                }
            }
        }

        protected override void RecordSequenceState(bool _autoCreateKeyframe)
        {
            SaveDeltas(_autoCreateKeyframe);
        }

        /// <summary>
        /// Stops watching the previous sequence before it is replaced, so only one sequence ever
        /// calls ChildSequenceChanged. The source origin follows the new sequence, or drops to 0,0
        /// when there is none.
        /// </summary>
        private void ChangeSequence(GMSequence _newSequence)
        {
            if (m_childSequence != null)
                m_childSequence.StopWatchingForChange(ChildSequenceChanged);
            m_childSequence = _newSequence;
            if (m_childSequence != null)
            {
                m_childSequence.StartWatchingForChange(ChildSequenceChanged);
                SourceOriginX = m_childSequence.xorigin;
                SourceOriginY = m_childSequence.yorigin;
            }
            else
            {
                SourceOriginX = SourceOriginY = 0;
            }
            UserUpdated();
        }

        private bool m_queuedUpdate = false;

        /// <summary>
        /// Play-head moves and blacklisted properties are ignored. Origin changes apply at once and
        /// rebuild matrices; every other change is grouped into a single re-slice after the next
        /// layout.
        /// </summary>
        private void ChildSequenceChanged(object _sender, string _propertyname)
        {
            if (_propertyname == "headPosition")
                return;
            if (m_childSequence.adapter<GMSequenceAdapter>().blacklistProperties.Contains(_propertyname))
                return;
            if (_propertyname == "xorigin")
            {
                SourceOriginX = m_childSequence.xorigin;
                RequestRebuildMatrices();
            }
            if (_propertyname == "yorigin")
            {
                SourceOriginY = m_childSequence.yorigin;
                RequestRebuildMatrices();
            }
            // The flag makes many changes within one frame queue only one callback; it is cleared
            // inside the callback, so the next change queues again.
            if (!m_queuedUpdate)
            {
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    // The canvas may have been destroyed before the callback runs, so the callback
                    // stops and m_queuedUpdate stays set.
                    if (Canvas.Destroyed)
                        return;
                    SliceEmbeddedSequence();
                    Canvas.RequireRenderItems = true;
                    m_queuedUpdate = false;
                });
                m_queuedUpdate = true;
            }
        }

        /// <summary>
        /// Keeps the child canvas in step with m_childSequence: it is destroyed when there is no
        /// sequence, created on demand otherwise, and rebound when the sequence changes. It is then
        /// shown at the child head.
        /// </summary>
        private void SliceEmbeddedSequence()
        {
            if (m_childSequence == null)
            {
                if (m_childCanvas != null)
                {
                    m_childCanvas.Destroy();
                    m_childCanvas = null;
                }
            }
            else
            {
                if (m_childCanvas == null)
                {
                    m_childCanvas = new SequenceCanvas(this);
                    m_childCanvas.BindPropertyName = "playback";
                }

                if (m_childCanvas.BoundObject != m_childSequence)
                {
                    // Binding is wrapped in ignore-changes so it is not recorded as an edit.
                    m_childCanvas.PushIgnoreChanges();
                    m_childCanvas.BindModelObject(m_childSequence);
                    m_childCanvas.PopIgnoreChanges();
                }

                float selfDeltaTime    = (float)IDE.DeltaTime.TotalMilliseconds * m_sequence.playbackSpeed       * 0.001f;
                float childDeltaTime   = (float)IDE.DeltaTime.TotalMilliseconds * m_childSequence.playbackSpeed * 0.001f;
                // The delta time cancels, so the factor is the ratio of the two playback speeds: a
                // parent at 30 and a child at 60 give 2.
                float childDeltaFactor = childDeltaTime / selfDeltaTime;

                // Time since the keyframe starts is scaled into child time: head 10 on a keyframe
                // at 4 with factor 2 gives 12, which GetHead maps onto the child sequence.
                float childHead = SequencePlayback.GetHead(m_childSequence,
                                                          (Head - m_keyframe.Key) * childDeltaFactor,
                                                          eSequencePlayback.NoOverride);
                
                m_childCanvas.DisplaySequence(childHead);
            }
            UpdateBoundsBasedOnChildren();
        }

        /// <summary>
        /// The child canvas is destroyed and subscriptions are removed before base.Destroy, so no
        /// events reach this item after it is torn down.
        /// </summary>
        public override void Destroy()
        {
            m_childCanvas?.Destroy();
            m_childCanvas = null;

            Canvas.OnPlaybackChanged.Remove(PlayStateChanged);
            Canvas.OnRewind.Remove(RewindOrWrapAround);

            if (m_childSequence != null)
                m_childSequence.StopWatchingForChange(ChildSequenceChanged);

            base.Destroy();
        }
    }
}
