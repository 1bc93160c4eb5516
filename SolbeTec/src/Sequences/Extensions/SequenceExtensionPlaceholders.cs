/*
 * Places an embedded sequence on a sequence-editor canvas. It owns a child SequenceCanvas that it
 * binds to the keyframe's sequence and drives to a head position derived from the parent's head.
 * The constructor subscribes to the parent canvas's playback and rewind events and re-raises them
 * on the child canvas. UpdateHead and RefreshSpatial both funnel into SliceEmbeddedSequence, which
 * creates, rebinds or destroys the child canvas and then recomputes bounds. Property changes on
 * the embedded sequence are coalesced into one post-layout re-slice, and Destroy undoes every
 * subscription. CanvasSound is an audio emitter that draws a sound gizmo icon centred on its
 * content area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Utils;
using Canvas = SolbeTec.GUI.Gadgets.Sequences.Canvas;
using Traits = SolbeTec.GUI.Gadgets.Sequences.Traits;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences.Extensions
{
	/// <summary>
	/// Implementing STraitForceDisplayAABB makes the `this is Traits.STraitForceDisplayAABB` checks
	/// in RenderSequenceBoundingBox always true. The axis-aligned box is therefore drawn whenever
	/// the item is singly selected or highlighted, even alongside a convex hull.
	/// </summary>
	public class CanvasSequence : CanvasItem, Traits.STraitForceDisplayAABB
	{
		public class CanvasSequenceInspectorExt: CanvasBaseItemInspectorExt
		{
			public override Type SupportedType => typeof(CSequenceInspectable);

			/// <summary>
			/// A new array is built on every read; the lower Order value (5) puts the align panel
			/// ahead of the flip panel within the transform category.
			/// </summary>
			public override IEnumerable<InspectableAttribute> ExtraAttributes => new[]
			{
				new InspectableAttribute("Inspector_AlignIcons", null, 275)
				{
					CustomLayout = "Inspector_AlignIconPanel", Category="Inspector_Category_Transform", Order = 5, AutoExpand = true
				},
				new InspectableAttribute("Inspector_FlipIcons", null, 276)
				{
					CustomLayout = "Inspector_FlipIconPanel", Category="Inspector_Category_Transform", Separator = true, Order = 100
				},
			};
	
			public override bool HasPreviewGadget => true;
	
			public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
			{
				var preview = new CanvasSequencePreview();
				preview.SetSource(_item);
				return preview;
			}
		}
		
		private class CanvasSequencePreview : Canvas.SequencePreviewGadget
		{
			public override void SetSource(object _sourceObject)
			{
				// Any source that is not a CSequenceInspectable yields null, so the preview
				// unbinds; rebinding happens only when the resolved sequence differs from the
				// current one.
				var seqId = (_sourceObject as CSequenceInspectable)?.SequenceResourceId;
				if (BoundObject != seqId)
					BindModelObject(seqId);
			}
		}

		// This is gonna be crazy confusing with all those different references
		protected class CSequenceInspectable : CItemInspectable
		{
			public CSequenceInspectable(CanvasItem _item) : base(_item)
			{
			}

			/// <summary>
			/// The constructor accepts any CanvasItem, so this cast throws on access if the wrapped
			/// item is not a CanvasSequence.
			/// </summary>
			public CanvasSequence Item => (CanvasSequence)m_item;
	
			public override string GetTypeName(bool _plural)
			{
				return _plural ? "SeqSeqTrack_Plural" : "SeqSeqTrack_Singular";
			}

			[InspectableAssetRef(typeof(GMSequence), "Inspector_AssetRefFW", Sticky = true, HasDefault = false, Order = 2)]
			public GMSequence SequenceResourceId
			{
				// Getter and setter route through CanvasSequence.SequenceResourceId, so inspector
				// edits are subject to its Locked and canAddResource checks.
				get => Item.SequenceResourceId;
				set => Item.SequenceResourceId = value;
			}
		}

		public override IInspectable InspectableObject
		{
			// Created lazily on first access and cached in m_inspectableItem.
			get { return (m_inspectableItem ??= new CSequenceInspectable(this)); }
		}
		
		private readonly GMResourceTrack m_track;
		private Keyframe<AssetSequenceKeyframe> m_keyframe;
		/// <summary>
		/// First entry of m_keyframe; its Id is both the embedded sequence and the value returned
		/// by GetResourceId.
		/// </summary>
		private AssetKeyframe m_value;
		private GMSequence m_childSequence;
		private Canvas.SequenceCanvas m_childCanvas;
		/// <summary>
		/// Set while a post-layout re-slice is pending, so repeated child changes schedule only
		/// one.
		/// </summary>
		private bool m_queuedUpdate;
		private TextureRef m_icon;

		protected GMSequence SequenceResourceId
		{
			// Read from the track's default resource rather than from m_value; yields null when
			// the track, its adapter or a GMSequence resource is absent.
			get => m_track?.adapter<GMSequenceTrackAdapter>()?.getDefaultResource() as GMSequence;
			set
			{
				if (Locked)
					return;

				var seqAdapter = Canvas?.Sequence?.adapter<GMSequenceAdapter>();
				// Null values and sequences the parent's adapter refuses through canAddResource
				// are silently ignored.
				if (seqAdapter != null && value != null && seqAdapter.canAddResource(value))
				{
					m_track?.adapter<GMResourceTrackAdapter>()?.ChangeResource(value);
				}
			}
		}

		public CanvasSequence(Canvas.SequenceCanvas _canvas, GMSequenceTrack _track, Keyframe<AssetSequenceKeyframe> _keyframe, GMSequence _sequence) : base(_canvas, _track, _keyframe, _sequence)
		{
			// Both subscriptions are removed again in Destroy.
			_canvas.OnPlaybackChanged.DoEveryTime(PlayStateChanged);
			_canvas.OnRewind.DoEveryTime(RewindOrWrapAround);

			m_track = _track;
			m_keyframe = _keyframe;
			m_value = m_keyframe?.First();
			// Sets the origin and starts watching the sequence; the child canvas itself is only
			// created later, by SliceEmbeddedSequence.
			ChangeSequence(m_value?.Id as GMSequence);

			// Nested canvases load no icon, so gizmo rendering is disabled, RenderThumbnail draws
			// nothing, and the sequence icon branch of RenderLocalGizmos returns early.
			if (Canvas.NestedSequence == false)
			{
				m_icon = Canvas.LoadTexture("Sequence/gizmo_sequence.png");
			}

			EnableGizmoRendering = m_icon != null;
		}

		private void PlayStateChanged()
		{
			m_childCanvas?.OnPlaybackChanged.Throw();
		}

		private void RewindOrWrapAround()
		{
			m_childCanvas?.OnRewind.Throw();
		}

		protected override bool TraverseItem(Func<CanvasItem, bool> _preitem, Func<CanvasItem, bool> _postitem)
		{
			// Traversal descends into the child canvas's items; with no child canvas it reports
			// false.
			return m_childCanvas?.TraverseItems(_preitem, _postitem, true) ?? false;
		}

		protected override void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
		{
			// Hidden items draw nothing here, but overlays and global gizmos are not gated by
			// Visible.
			if (Visible == false)
				return;
			
			m_childCanvas?.RenderElement(_deltatime, _canvasLayout);
		}
		
		protected override void RenderGhostedItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
		{
			if (Visible == false)
				return;
			
			m_childCanvas?.RenderGhostedElement(_deltatime, _canvasLayout);
		}
		
		protected override void RenderItemOverlays(TimeSpan _deltatime, GUILayout _canvasLayout)
		{
			m_childCanvas?.RenderOverlays(_deltatime, _canvasLayout);

			if ((IsSelected || IsHighlighted) && IsInViewWithChildren(_canvasLayout))
				RenderSequenceBoundingBox(_canvasLayout);
		}
		
		private void RenderSequenceBoundingBox(GUILayout _canvasLayout)
		{
			if (m_childSequence == null)
				return;

			// Offset defaults to 0,0. Disabled tracks are skipped, and if several enabled Position
			// tracks exist the last one wins. Channels 0 and 1 are evaluated at the current Head.
			float posx=0f, posy=0f;
			var trackGroup = Track.tracks;
			if (trackGroup != null)
			{
				foreach (GMBaseTrack track in trackGroup)
				{
					GMTrackAdapter adapter = track.adapter<GMTrackAdapter>();
					if (adapter.hasModifier<DisableModifier>()) continue;

					if (track.builtinName == eBuiltinTrack.Position)
					{
						posx = adapter.evalValue<float>(0, Head, m_childSequence.length);
						posy = adapter.evalValue<float>(1, Head, m_childSequence.length);
					}
				}
			}
	
			if (IsSelected)
			{
				// Show bounding box
				if (Canvas.SelectionCount == 1)
				{
					// Dividing by ClipScale keeps the margin constant on screen: a margin of 4 at
					// ClipScale 2 becomes 2 canvas units. With no margin value the result is 0 and
					// no extrusion is applied.
					float expand = (Canvas.ItemConvexHullMargin?.value / _canvasLayout.ClipScale) ?? 0.0f;
	
					// The rect is the backdrop centred on the position offset. For a 1920x1080
					// backdrop at (100,50) it starts at (-860,-490) and is 1920x1080.
					rect selclip = new rect( -m_childSequence.backdropWidth * 0.5f + posx,
						                     -m_childSequence.backdropHeight * 0.5f + posy,
						                     m_childSequence.backdropWidth,  m_childSequence.backdropHeight, true);
					rect selclip_extruded = expand != 0 ? selclip.Extrude(expand) : selclip;
	
					Traits.STraitBoundingBox thisAsBB = this as Traits.STraitBoundingBox;
	
					// The hull is drawn only when the item implements STraitBoundingBox and has no
					// fixed screen size.
					bool renderConvexHull = thisAsBB != null && !HasFixedScreenSize;
					if (renderConvexHull)
					{
						polygon orientedBoundingBox = expand != 0 ? Traits.STraitBoundingBoxMethods.GetPolygon(thisAsBB, ClientToChildMatrix, expand) : thisAsBB.OrientedBoundingBox;
						RenderPolygon(orientedBoundingBox, SelectedStyle, _canvasLayout);
					}
					if(renderConvexHull == false || ChildElements?.Count > 0 || this is Traits.STraitForceDisplayAABB)
						RenderBoundingBox(selclip_extruded, AABBSelectedStyle.Frame, _canvasLayout);
				}
				else
				{
					float expand = (Canvas.ItemConvexHullHighlightMargin?.value / _canvasLayout.ClipScale) ?? 0.0f;
	
					rect selclip = new rect(-m_childSequence.backdropWidth * 0.5f + posx, 
											-m_childSequence.backdropHeight * 0.5f + posy,
											m_childSequence.backdropWidth, m_childSequence.backdropHeight, true);
					rect selclip_extruded = expand != 0 ? selclip.Extrude(expand) : selclip;
	
					RenderBoundingBox(selclip_extruded, AABBMultiSelectedStyle.Frame, _canvasLayout);
				}
			}
			else if (IsHighlighted && !Canvas.IsSequencePlaying)
			{
				// Show bounding box
				float expand = (Canvas.ItemConvexHullHighlightMargin?.value / _canvasLayout.ClipScale) ?? 0.0f;
	
				rect selclip = new rect(-m_childSequence.backdropWidth * 0.5f + posx, 
										-m_childSequence.backdropHeight * 0.5f + posy,
										m_childSequence.backdropWidth, m_childSequence.backdropHeight, true);
	
				rect selclip_extruded = expand != 0 ? selclip.Extrude(expand) : selclip;
	
				Traits.STraitBoundingBox thisAsBB = this as Traits.STraitBoundingBox;
				bool renderConvexHull = thisAsBB != null && !HasFixedScreenSize;
				if (renderConvexHull)
				{
					polygon orientedBoundingBox = expand != 0 ? Traits.STraitBoundingBoxMethods.GetPolygon(thisAsBB, ClientToChildMatrix, expand) : thisAsBB.OrientedBoundingBox;
					RenderPolygon(orientedBoundingBox, HighlightedStyle, _canvasLayout);
				}
				if(renderConvexHull == false || ChildElements?.Count > 0 || this is Traits.STraitForceDisplayAABB)
					RenderBoundingBox(selclip_extruded, AABBHighlightStyle.Frame, _canvasLayout);
			}
		}

		public override void RenderThumbnail(TimeSpan _deltatime, rect _contentarea)
		{
			if (m_icon == null)
				return;

			point centre = _contentarea.Centre();
			
			// The rect starts at the centre and is shifted back by half its size. For a centre of
			// (50,40) and a 32x32 icon, it is drawn from (34,24).
			var drawrect = new rect(centre.x, centre.y, m_icon.width, m_icon.height, true);
			drawrect.x -= drawrect.w * 0.5f;
			drawrect.y -= drawrect.h * 0.5f;
			
			Scene.DrawTexturedQuadRegion(m_icon, drawrect, new rect(0, 0, m_icon.width, m_icon.height) );
		}
		
		protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
		{
			var localRect = GlobalBounds;
			// Zero-size bounds draw the missing-resource sprite, if enabled, and return before the
			// sequence icon is drawn.
			if (localRect.w == 0 || localRect.h == 0)
			{
				if (ForceEnableGizmo || SequenceExtensionManager.IsGizmoEnabled((int)eBuiltinCanvasGizmo.MissingResource))
				{
					point centre = _contentarea.Centre();
	
					// The position is scaled by ClipScale while the width and height are not, so
					// the sprite keeps its pixel size at any zoom.
					var drawrect = new rect(centre.x * _canvasLayout.ClipScale, centre.y * _canvasLayout.ClipScale, Canvas.MissingSpriteTexture.width, Canvas.MissingSpriteTexture.height, true);
					drawrect.x -= drawrect.w * 0.5f;
					drawrect.y -= drawrect.h * 0.5f;
					
					Scene.DrawTexturedQuadRegion(Canvas.MissingSpriteTexture, drawrect, new rect(0, 0, Canvas.MissingSpriteTexture.width, Canvas.MissingSpriteTexture.height) );
					return;
				}
			}
			
			if (m_icon == null)
				return;
			
			// The icon is drawn only when gizmos are forced on or the sequence gizmo is enabled.
			if (!ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled((int)eBuiltinCanvasGizmo.Sequence))
				return;
			
			point resourcecentre = _contentarea.Centre();
			
			var gridrect = new rect(resourcecentre.x * _canvasLayout.ClipScale, resourcecentre.y * _canvasLayout.ClipScale, m_icon.width, m_icon.height, true);
			gridrect.x -= gridrect.w * 0.5f;
			gridrect.y -= gridrect.h * 0.5f;
			
			Scene.DrawTexturedQuadRegion(m_icon, gridrect, new rect(0, 0, m_icon.width, m_icon.height) );
		}
		
		protected override void RenderGlobalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
		{
			m_childCanvas?.RenderGizmos(_deltatime, _canvasLayout);
		}
		
		public override ResourceBase GetResourceId()
		{
			// Null when the keyframe is missing or empty.
			return m_value?.Id;
		}
		
		// Updates the current frame position for this keyframe item, switching sequence if the keyframe has changed.
		public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
		{
			// With m_ignoreUpdate set, the whole update, including re-slicing, is skipped.
			if (m_ignoreUpdate)
				return;
			
			// The base update runs first, and the keyframe swap follows. SliceEmbeddedSequence
			// reads Head and m_keyframe, so both must be current before it runs.
			base.UpdateHead(_headPosition, _keyframe);

			if (m_keyframe != _keyframe)
			{
				// ReSharper disable once PossibleNullReferenceException
				m_keyframe = (Keyframe<AssetSequenceKeyframe>)_keyframe;
				m_value = m_keyframe?.First();
				ChangeSequence(m_value?.Id as GMSequence);
			}
			RebuildMatrices(false);
			SliceEmbeddedSequence();
		}

		public override void RefreshSpatial()
		{
			base.RefreshSpatial();
			SliceEmbeddedSequence();
		}

		public override void UpdateBoundsBasedOnChildren()
		{
			// Without a child canvas only the base calculation applies.
			if (m_childCanvas == null)
			{
				base.UpdateBoundsBasedOnChildren();
			}
			else
			{
				// We need to check the bounds all the way down the nested hierarchy.
				// So we'll get the bounds of what we just sliced and the invisible parent of the slice
				var sliceMinimums = FindImmediateChildren(m_childCanvas);
				// Bounds combine the immediate children of the child canvas with this item's own
				// children.
				var otherChildren = FindImmediateChildren(this);
				UpdateBounds(sliceMinimums.Concat(otherChildren));
			}

			// FixedScreenSize is cleared on each pass and set again only when bounds are empty and
			// a missing-sprite texture exists. For example, a 32x32 texture with margin 4 gives
			// 36x36.
			FixedScreenSize = null;
			if (GlobalBounds.w == 0 || GlobalBounds.h == 0)
			{
				var textureRef = Canvas.MissingSpriteTexture;
				if (textureRef != null)
				{
					float extraMargin = Canvas?.ItemConvexHullMargin?.value ?? 0;
					FixedScreenSize = new ipoint(textureRef.width + extraMargin, textureRef.height + extraMargin);
				}
			}
		}
		
		protected override void RecordSequenceState(bool _autoCreateKeyframe)
		{
			// Delegates entirely to SaveDeltas, passing the auto-create flag through.
			SaveDeltas(_autoCreateKeyframe);
		}
		
		private void ChangeSequence(GMSequence _newSequence)
		{
			// The watch on the old sequence is dropped before replacing it, so the old sequence
			// stops calling ChildSequenceChanged.
			if (m_childSequence != null)
			{
				m_childSequence.StopWatchingForChange(ChildSequenceChanged);
			}
			
			m_childSequence = _newSequence;
			
			if (m_childSequence != null)
			{
				m_childSequence.StartWatchingForChange(ChildSequenceChanged);
				SourceOriginX = m_childSequence.xorigin;
				SourceOriginY = m_childSequence.yorigin;
			}
			else
			{
				// Definitely the wrong sprite, so set the origin to 0,0 to make it obvious
				SourceOriginX = 0;
				SourceOriginY = 0;
			}
			
			UserUpdated();
		}
		
		private void ChildSequenceChanged(object _sender, string _propertyname)
		{
			// Head movement and properties on the adapter's blacklist cause no origin change and
			// no re-slice.
			if (_propertyname == "headPosition")
				return;
			
			var childSeq = m_childSequence.adapter<GMSequenceAdapter>();
			if (childSeq.blacklistProperties.Contains(_propertyname))
				return;
			
			// Origin changes are applied immediately; matrix rebuilding is requested rather than
			// done inline.
			if (_propertyname == "xorigin")
			{
				SourceOriginX = m_childSequence.xorigin;
				RequestRebuildMatrices();
			}
			else if (_propertyname == "yorigin")
			{
				SourceOriginY = m_childSequence.yorigin;
				RequestRebuildMatrices();
			}
			
			// Extension of ChangeSequence without removing the watch.
			// We need to do this to update the extents of the canvas sequence, and to intersect the child sequence.

			if (m_queuedUpdate == false)
			{
				// The callback runs once after the next layout pass. Any number of changes before
				// then produce a single slice and a single render request.
				WindowManager.OnPostLayout.DoOnce(() =>
				{
					// If the canvas has been destroyed in the meantime, the callback returns
					// without slicing.
					if (Canvas.Destroyed)
						return;

					SliceEmbeddedSequence();
					Canvas.RequireRenderItems = true;
					m_queuedUpdate = false;
				});
				m_queuedUpdate = true;
			}
		}
		
		private void SliceEmbeddedSequence()
		{
			// Losing the sequence destroys the child canvas, which is recreated on demand later.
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
					m_childCanvas = new Canvas.SequenceCanvas(this);
					m_childCanvas.BindPropertyName = "playback";
				}
				
				// The child canvas is rebound only when the sequence differs, with the bind
				// bracketed by the push/pop pair.
				if (m_childCanvas.BoundObject != m_childSequence)
				{
					m_childCanvas.PushIgnoreChanges();
					m_childCanvas.BindModelObject(m_childSequence);
					m_childCanvas.PopIgnoreChanges();
				}
				
				// The frame time cancels out, so childDeltaSpeed equals the child's playbackSpeed
				// divided by the parent's. For a parent at 30 and a child at 60 it is 2.
				float parentDeltaSpeed = (float)(IDE.DeltaTime.TotalMilliseconds * m_sequence.playbackSpeed * 0.001f);
				float childDeltaSpeed = (float)(IDE.DeltaTime.TotalMilliseconds * m_childSequence.playbackSpeed * 0.001f) / parentDeltaSpeed;
				
				// The offset is measured from the keyframe's start. Ten frames into the keyframe
				// at a speed ratio of 2 asks GetHead for head 20 of the child.
				float targetHead = SequencePlayback.GetHead(m_childSequence, (Head - m_keyframe.Key) * childDeltaSpeed, eSequencePlayback.None);
				m_childCanvas.DisplaySequence(targetHead);
			}
			
			// Bounds are recomputed after every slice, including one that just removed the child
			// canvas.
			UpdateBoundsBasedOnChildren();
		}
		
		public override void Destroy()
		{
			// The child canvas is destroyed first, then the parent-event handlers and the sequence
			// watch are removed, and the base class is torn down last.
			m_childCanvas?.Destroy();
			m_childCanvas = null;

			Canvas.OnPlaybackChanged.Remove(PlayStateChanged);
			Canvas.OnRewind.Remove(RewindOrWrapAround);
			
			if (m_childSequence != null)
			{
				m_childSequence.StopWatchingForChange(ChildSequenceChanged);
			}
			
			base.Destroy();
		}
	}

	public class CanvasSound : CanvasAudioEmitter
	{
		public CanvasSound(Canvas.SequenceCanvas _canvas, GMAudioTrack _track, Keyframe<AudioKeyframe> _keyframe, GMSequence _sequence) : base(_canvas, _track, _keyframe, _sequence)
		{
		}

		protected override void Init()
		{
			// Loads the sound gizmo image through the base class's SetTexture.
			SetTexture("Sequence/gizmo_sound.png");
		}

		protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
		{
			// With no frame loaded, no gizmo is drawn.
			if (m_frame == null)
				return;
			
			if (!ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled((int)eBuiltinCanvasGizmo.Sound))
				return;
			
			point centre = _contentarea.Centre();
			
			// Unlike the sequence icon, the size here is multiplied by DPIPixelToScreenConversion;
			// the position still scales with ClipScale.
			var drawrect = new rect(centre.x * _canvasLayout.ClipScale, centre.y * _canvasLayout.ClipScale, m_frame.width * GUILayout.DPIPixelToScreenConversion, m_frame.height * GUILayout.DPIPixelToScreenConversion, true);
			drawrect.x -= drawrect.w * 0.5f;
			drawrect.y -= drawrect.h * 0.5f;
			
			Scene.DrawTexturedQuadRegion(m_frame, drawrect, new rect(0, 0, m_frame.width, m_frame.height) );
		}
	}
}
