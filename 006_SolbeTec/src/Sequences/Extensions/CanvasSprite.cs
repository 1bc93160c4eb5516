/*
 * Draws one sprite as an item on a sequence canvas and keeps its shown frame in step with the
 * playhead. A graphic-track item takes its sprite from the asset keyframe under the head and swaps
 * sprites as the head crosses keyframes. A sprite-frames item uses the sequence's parent sprite.
 * Each track evaluation runs BeforeEvaluateTrack to reset per-pass flags, then
 * QueryUnhandledParameter to capture frame progress and image_index, then PostEvaluateTrack to
 * size the bounding box. UpdateSprite picks either a bitmap texture or a vector shape for
 * RenderItem to draw. ChangeSprite and Destroy pair the sprite change-watch and texture reload
 * hooks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Sequences.Extensions
{
	public class CanvasSprite : CanvasItem, GUI.Gadgets.Sequences.Traits.STraitBoundingBox
	{
		/// <summary>
		/// Assigned only through ChangeSprite, so the SpriteChanged subscription always follows the
		/// current sprite.
		/// </summary>
		protected GMSprite m_sprite { get; private set; }
		
		/// <summary>
		/// The keyframe under the head. m_key is its start position, or -1 when there is none, and
		/// UpdateSprite uses Head - m_key as the distance animated.
		/// </summary>
		private IKeyframe m_keyframe;
		private AssetKeyframe m_value;
		private float m_key;
		private readonly GMBaseTrack m_track;
		/// <summary>
		/// True only for the sprite-frames constructor; it stops UpdateHead from swapping sprites
		/// when the keyframe changes.
		/// </summary>
		private readonly bool m_spriteFrames;

		/// <summary>
		/// While true, the item's origin follows the sprite sequence's xorigin/yorigin.
		/// </summary>
		protected bool m_useOrigin;

		/// <summary>
		/// Set per evaluation when an enabled image_index parameter drives the frame; otherwise the
		/// frame animates from the head.
		/// </summary>
		protected bool m_useImageIndex;

		/// <summary>
		/// While a width or height parameter sets the size, the sprite's own dimensions must not
		/// overwrite the bounding box.
		/// </summary>
		protected bool m_useWidthParameter;

		protected bool m_useHeightParameter;

		private bool m_useCentreOrigin;
		public bool UseCentreOrigin
		{
			get { return m_useCentreOrigin; }
			// Turning this on replaces sprite-sequence origins with the sprite centre. Turning it
			// off does not restore m_useOrigin and leaves the current origin in place.
			set
			{
				m_useCentreOrigin = value;
				if (value)
				{
					m_useOrigin = false;

					SourceOriginX = m_sprite.width/2;
					SourceOriginY = m_sprite.height/2;

					RequestRebuildMatrices();
					UpdateBoundsBasedOnChildren();
				}
			}
		}
		
		/// <summary>
		/// Evaluated image_index: the inherited value plus any pending delta, in frames.
		/// </summary>
		private float m_imageIndex;

		private TextureRef m_frame;
		private GMSpriteFrame m_frameView;
		/// <summary>
		/// m_frame is set for bitmap frames and m_shape for vector sprites. UpdateSprite fills at
		/// most one of them, and RenderItem prefers m_frame.
		/// </summary>
		private GMShape m_shape; // shape from vector sprite

		/// <summary>
		/// Textures that already carry a ReloadedImage hook, so that each texture is hooked only
		/// once and can be unhooked later.
		/// </summary>
		private IList<TextureRef> m_textures = new List<TextureRef>();

		[Inspector.InspectableIgnore]
		public float BoundingBoxWidth { get; private set; }

		[Inspector.InspectableIgnore]
		public float BoundingBoxHeight { get; private set; }

		[Inspector.InspectableIgnore]
		public polygon OrientedBoundingBox { get; set; }

		public override IInspectable InspectableObject
		{
			// Returns null on a read-only canvas so the item cannot be edited there; otherwise it
			// creates one inspectable and reuses it.
			get
			{
				if (Canvas?.ReadOnly == true)
				{
					return null;
				}
				if (m_inspectableItem == null)
				{
					m_inspectableItem = new CSpriteInspectable(this);
				}
				return m_inspectableItem;
			}
		}

		protected GMSprite SpriteResourceId
		{
			get
			{
				return m_track?.getDefaultResource() as GMSprite;
			}
			// Writes go to the track's resource adapter rather than to m_sprite. They are ignored
			// when the item is locked or the track has no such adapter.
			set
			{
				if (Locked)
					return;

				GMResourceTrackAdapter result = m_track?.adapter<GMResourceTrackAdapter>();
				if (result == null)
				{
					return;
				}
				result.ChangeResource(value);
			}
		}

		protected float ImageSpeed
		{
			get { return GetHeadParameterValueF("image_speed", 0, 1f); }
			set { ApplyHeadParameterValue(value, "image_speed", 0, 1f); }
		}

		protected float ImageIndex
		{
			get { return GetHeadParameterValueF("image_index", 0, 0f); }
			set
			{
				// Clamps to the valid frame range, e.g. with 4 frames, 7 becomes 3 and -2 becomes
				// 0; a sprite without frames gives 0.
				float maxIndex = m_sprite?.frames != null ? m_sprite.frames.Count - 1 : 0;
				float clamped = Math.Min(value, maxIndex);
				clamped = Math.Max(clamped, 0f);
				ApplyHeadParameterValue(clamped, "image_index", 0, null);
			}
		}

		private float m_imageSpeed = 1;

		public class CanvasSpriteInspectorExt : CanvasItemInspectorExt
		{
			public override Type SupportedType
			{
				get { return typeof(CanvasSprite.CSpriteInspectable); }
			}
			
			public override bool HasPreviewGadget
			{
				get
				{
					return true;
				}
			}
			
			public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
			{
				SpritePreviewGadget result = new SpritePreviewGadget();
				result.SetSource(_item);
				return result;
			}
		}
		
		private class SpritePreviewGadget : InspectorImagePreview
		{
			/// <summary>
			/// Shows the frame at the current image index, sized to the sprite. An out-of-range
			/// index returns without touching the image, while a missing sprite or an empty frame
			/// list clears it.
			/// </summary>
			public override void SetSource(object _source)
			{
				CSpriteInspectable csprite = _source as CSpriteInspectable;
				
				GMSprite source = csprite?.SpriteResourceId;
				if (source != null && source.frames.Any())
				{
					int imageIndex = (int)csprite.ImageIndex;
					if (imageIndex >= 0 && imageIndex < source.frames.Count)
					{
						string path = source.frames[imageIndex].GetFullCompositePath();
						m_image.ImagePath = path;

						SetContentSize(source.width, source.height);
					}
					else
					{
						// bail out: the imageIndex currently we stand at is invalid
						return;
					}
				}
				else
				{
					m_image.ImagePath = null;
				}
			}
		}
		
		private class CSpriteInspectable : CSpriteBaseInspectable
		{
			public CSpriteInspectable(CanvasItem _item) : base(_item) {}

			[InspectableAssetRef(typeof(GMSprite), "Inspector_AssetRefFW", Sticky=true, HasDefault=false, Order=2)]
			public GMSprite SpriteResourceId
			{
				get { return Item.SpriteResourceId; }
				set { Item.SpriteResourceId = value; }
			}
		}

		/// <summary>
		/// Frame index last applied while image_index drives. Setting it to -1 makes the next
		/// UpdateSprite reload the frame, even if the index is unchanged.
		/// </summary>
		private int m_lastImageIndex = -1;

		protected class CSpriteBaseInspectable : CItemInspectable
		{
			public CanvasSprite Item
			{
				get { return (CanvasSprite)m_item; }
			}

			public CSpriteBaseInspectable(CanvasItem _item) : base(_item) {}

			public override string GetTypeName(bool _plural)
			{
				return _plural ? "SeqSpriteTrack_Plural" : "SeqSpriteTrack_Singular";
			}

			[InspectorModifiesTrack("blend_multiply")]
			[Inspectable("Track_Color",null,145,Category="Inspector_Category_Transform",Order=80)]
			public Colour ColourMultiply { get { return Item.ColourMultiply; } set { Item.ColourMultiply = value; } }

			[InspectorModifiesTrack("image_speed")]
			[Inspectable("Track_ImageSpeed", null, 153, Separator = true, Order = 120, Category="Inspector_Category_Transform")]
			public float ImageSpeed { get { return Item.ImageSpeed * 100; } set { Item.ImageSpeed = value / 100.0f; } }

			[InspectorModifiesTrack("image_index")]
			[Inspectable("Track_ImageIndex", null, 162, Order = 130, Category="Inspector_Category_Transform")]
			public float ImageIndex { get { return Item.ImageIndex; } set { Item.ImageIndex = value; } }
		}

		protected CanvasSprite(SequenceCanvas _canvas, GMBaseTrack _track, IKeyframe _keyframe, GMSequence _sequence) : base(_canvas, _track, _keyframe, _sequence)
		{
		}

		public CanvasSprite(SequenceCanvas _canvas, GMGraphicTrack _track, Keyframe<AssetSpriteKeyframe> _keyframe, GMSequence _sequence)
			: base(_canvas, _track, _keyframe, _sequence)
		{
			// The key falls back to -1 without a keyframe, and the sprite comes from the first
			// asset in the keyframe.
			m_track = _track;
			m_key = _keyframe?.Key ?? -1;
			m_keyframe = _keyframe;
			m_value = _keyframe?.First();
			m_useOrigin = true;

			ChangeSprite(m_value?.Id as GMSprite);
		}

		public CanvasSprite(SequenceCanvas _canvas, GMSpriteFramesTrack _track, Keyframe<SpriteFrameKeyframe> _keyframe, GMSequence _sequence)
			: base(_canvas, _track, _keyframe, _sequence)
		{
			m_track = _track;
			m_key = 0; // assume that we're following head
			// Only an embedded sequence uses the sprite's sequence origins here.
			m_useOrigin = _canvas.EmbeddedSequence;
			m_keyframe = _keyframe;
			m_spriteFrames = true;

			ChangeSprite(m_sequence?.parent as GMSprite);
		}

		public override ResourceBase GetResourceId()
		{
			return m_sprite;
		}

		public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
		{
			if (m_ignoreUpdate)
			{
				return;
			}

			base.UpdateHead(_headPosition, _keyframe);

			// A new keyframe swaps sprites only on graphic tracks. The frame is refreshed on every
			// head update in either case.
			if (!m_spriteFrames && m_keyframe != _keyframe)
			{
				m_key = _keyframe?.Key ?? -1;
				m_keyframe = _keyframe;
				SetSpriteFromKeyframe();
			}
			UpdateSprite();
		}

		protected virtual void SetSpriteFromKeyframe()
		{
			m_value = m_keyframe?.First() as AssetKeyframe;
			ChangeSprite(m_value?.Id as GMSprite);
		}

		protected override void BeforeEvaluateTrack()
		{
			base.BeforeEvaluateTrack();
			// Resets per-pass state so parameters missing from this evaluation fall back to
			// head-driven animation. A frame distance of -1 means "use Head - m_key".
			m_useImageIndex = false;
			m_imageSpeed = 1;
			m_frameDistance = -1;
			m_useWidthParameter = false;
			m_useHeightParameter = false;
		}

		protected override void PostEvaluateTrack()
		{
			// Runs after parameters were queried, so a width or height parameter met this pass
			// keeps its own value.
			if (!m_useWidthParameter)
			{
				BoundingBoxWidth = m_sprite?.width ?? 0;
			}
			if (!m_useHeightParameter)
			{
				BoundingBoxHeight = m_sprite?.height ?? 0;
			}
		}

		float m_frameDistance = -1.0f;

		protected override void QueryUnhandledParameter(eBuiltinTrack _int, GMBaseTrack _parameter, float _head, float _length)
		{
			bool needsUpdate = false;
			switch ((int)_int)
			{
			case (int)eBuiltinTrack.FrameProgress:
				float origDistance = m_frameDistance;
				if (m_keyframe != null)
				{
					// Distance is measured only when there is a keyframe; otherwise the previous
					// distance is kept.
					m_frameDistance = SequenceHelper.GetAnimDistanceAtKey(Canvas, Track, m_key, _head, _length);
				}

				needsUpdate = m_frameDistance != origDistance;
				break;
			case (int)eBuiltinTrack.ImageIndex:
				bool previousState = m_useImageIndex;
				m_useImageIndex = !_parameter.adapter<GMTrackAdapter>().hasModifier<DisableModifier>();
				if (m_useImageIndex)
				{
					// Inherited values are summed with FloatAdd (default 0) before the unsaved
					// delta is applied.
					m_imageIndex = SequenceHelper.GetInheritedParameter(Canvas, Track, _parameter.name, 0, _head, _length, CommonJoinOps.FloatAdd, 0f);
					ApplyParameterDeltaChangeF(_parameter.name, 0, ref m_imageIndex);
				}

				// Also updates when image_index has just switched off, so the frame goes back to
				// animating.
				needsUpdate = m_useImageIndex || previousState;
				break;
			}

			if (needsUpdate)
			{
				UpdateSprite();
			}
		}

		protected override void RecordSequenceState(bool _autoCreateKeyframe)
		{
			SaveDeltas(_autoCreateKeyframe);
		}

		protected void ChangeSprite(GMSprite _newSprite)
		{
			// Old texture hooks are dropped first, because those textures belong to the previous
			// sprite.
			RemoveTextureHooks();

			EnableGizmoRendering = false;

			if (m_sprite != null)
			{
				m_sprite.StopWatchingForChange(SpriteChanged);
			}
			m_sprite = _newSprite == null ? null : _newSprite;
			if (m_sprite != null)
			{
				m_sprite.StartWatchingForChange(SpriteChanged);
				if (!m_useWidthParameter)
				{
					BoundingBoxWidth = m_sprite.width;
				}
				if (!m_useHeightParameter)
				{
					BoundingBoxHeight = m_sprite.height;
				}
			}
			else
			{
				// sprite has changed to null
				EnableGizmoRendering = true;
				if (!m_useWidthParameter)
				{
					BoundingBoxWidth = 0;
				}
				if (!m_useHeightParameter)
				{
					BoundingBoxHeight = 0;
				}
			}
			// Forces UpdateSprite to reselect a frame for the new sprite, even at the same image
			// index.
			m_lastImageIndex = -1;

			UserUpdated();

			// Also redraws when the sprite becomes null, so the missing-sprite texture appears.
			Canvas.RequireRenderItems = true;
		}

		protected void UpdateSprite()
		{
			GMSpriteFrame frame = null;

			if (m_sprite != null)
			{
				FixedScreenSize = null;

				// fix origins
				if (m_useOrigin)
				{
					SourceOriginX = !Canvas.IgnoreItemOriginX ? m_sprite.sequence.xorigin : 0.0f;
					SourceOriginY = !Canvas.IgnoreItemOriginY ? m_sprite.sequence.yorigin : 0.0f;
				}
				else if (UseCentreOrigin)
				{
					SourceOriginX = m_sprite.width / 2;
					SourceOriginY = m_sprite.height / 2;
				}
				
				if (!m_useImageIndex)
				{
					float ourSpeed = m_sequence.actualSpeed;
					float sprSpeed = m_sprite.actualSpeed;
					// Example: sequence speed 30 and sprite speed 15 give a ratio of 0.5. A head
					// at 10 with key 4 travels 6, which maps to sprite head 3 and then loops over
					// the sprite's own sequence.
					float speedMod = ourSpeed != 0 ? sprSpeed / ourSpeed : 1;

					float distanceTravelled = m_frameDistance >= 0 ? m_frameDistance : Head - m_key;

					float animSeqSpeed = speedMod * distanceTravelled;
					float spriteOffsetHead = SequencePlayback.GetHead(m_sprite.sequence, animSeqSpeed, eSequencePlayback.Loop);

					frame = m_sprite.GetFrameAtHead(spriteOffsetHead);
					m_lastImageIndex = -1;
				}
				else
				{
					int imageIndex = (int)m_imageIndex;
					if (imageIndex < 0 || imageIndex >= m_sprite.frames.Count)
					{
						// Clamps e.g. an index of 9 to 3 for a 4-frame sprite.
						imageIndex = MathHelper.Clamp(imageIndex, 0, m_sprite.frames.Count - 1);
					}

					if (imageIndex != m_lastImageIndex)
					{
						frame = m_sprite.frames[imageIndex];
						m_lastImageIndex = imageIndex;
					}
					else
					{
						// Existing update loop is expensive for images, so add an early return for this case
						// - which is the common one
						return;
					}
				}
			}
			else
			{
				SourceOriginX = 0;
				SourceOriginY = 0;

				// Without a sprite, the item keeps a fixed on-screen size: the missing-texture
				// size plus the hull margin, in pixels.
				TextureRef tex = Canvas.MissingSpriteTexture;
				if (tex != null)
				{
					// the fixed size here is in pixels
					float margin = Canvas?.ItemConvexHullMargin?.ToPixels(Canvas) ?? 0;
					FixedScreenSize = new ipoint(tex.width + margin, tex.height + margin);
				}
			}

			if (frame != null)
			{
				m_frameView = frame;
				
				// display vector image
				if (m_sprite == null || m_sprite.type != eGMSpriteType.eGMSpriteType_Vector)
				{
					m_frame = GetFrame(frame);
				}
				else
				{
					m_frame = null;
					GMSpriteImage image = frame.GetCompositeImage();
					if (image != null && image is GMSpriteBitmap)
					{
						// Turn bitmap into a vector.
						frame.CreateVectorCompositeImage();
					}

					GMSpriteVector spriteVector = (GMSpriteVector)frame.GetCompositeImage();
					GMShape shape = spriteVector.shape;
					// A frame without a shape keeps the previously shown shape.
					if (shape != null)
					{
						m_shape = shape;
					}
				}
			}
			else
			{
				m_frameView = null;
				m_frame = null;
				m_shape = null;
			}
		}

		private void SpriteChanged(object _sender, string _propertyname)
		{
			// Size changes refresh the bounding box and drop cached polygons. Frame-list changes
			// redraw only if a different frame results. Origin changes apply only while sprite
			// origins are in use.
			if (_propertyname == "width" || _propertyname == "height")
			{
				// recalculate
				if (!m_useWidthParameter)
				{
					BoundingBoxWidth = m_sprite.width;
				}
				if (!m_useHeightParameter)
				{
					BoundingBoxHeight = m_sprite.height;
				}
				
				m_polygonCache?.Clear();
			}
			
			else if (_propertyname == "frames")
			{
				GMSpriteFrame newFrameRef = m_frameView;
				UpdateSprite();
				if (newFrameRef != m_frameView)
				{
					Canvas.RequireRenderItems = true;
				}
			}

			else if (_propertyname == "nineSlice")
			{
				Canvas.RequireRenderItems = true;
			}

			else if (m_useOrigin)
			{
				if (_propertyname == "xorigin" && !Canvas.IgnoreItemOriginX)
				{
					SourceOriginX = m_sprite.sequence.xorigin;
					RequestRebuildMatrices();
				}
				else if (_propertyname == "yorigin" && !Canvas.IgnoreItemOriginY)
				{
					SourceOriginY = m_sprite.sequence.yorigin;
					RequestRebuildMatrices();
				}
			}
		}

		protected override void RenderGhostedItem(TimeSpan _deltatime, GUI.GUILayout _canvasLayout, rect _contentarea)
		{
			// Plain ghosts reuse RenderItem; nine-sliced ghosts are drawn at GhostScale instead of
			// the item's own scale.
			if (!RenderNinesliced)
			{
				RenderItem(_deltatime, _canvasLayout, _contentarea);
			}
			else
			{
				if (Visible && m_frame != null)
				{
					PrimitiveBuilder<VertexFormatXYCUV> builder = Canvas.GetBuilder(m_frame);
					NineSliceHelper.RenderTexture(m_sprite.nineSlice, m_frame, GhostScale, FinalBlendColor, builder);
				}
			}
		}

		private bool RenderNinesliced
		{
			get
			{
				// Nine-slice needs slice data on the sprite and a canvas mode other than Off. It
				// then needs either the sprite's own enabled flag or the Always mode.
				return m_sprite?.nineSlice != null
				        && Canvas.EnableNineSlice != SequenceCanvas.eNineSliceRenderMode.Off
				        && (m_sprite.nineSlice.enabled || Canvas.EnableNineSlice == SequenceCanvas.eNineSliceRenderMode.Always);
			}
		}

		protected override void RenderItem(TimeSpan _deltatime, GUI.GUILayout _canvasLayout, rect _contentarea)
		{
			if (!Visible)
			{
				return;
			}

			if (m_frame != null)
			{
				if (RenderNinesliced)
				{
					PrimitiveBuilder<VertexFormatXYCUV> builder = Canvas.GetBuilder(m_frame);
					// Scale is the item's final scale multiplied by the canvas root scale, e.g. 2
					// × 0.5 gives 1.
					point t = new point(FinalScaleX * Canvas.RootScaleX, FinalScaleY * Canvas.RootScaleY);
					NineSliceHelper.RenderTexture(m_sprite.nineSlice, m_frame, t, FinalBlendColor, builder);
				}
				else
				{
					RenderTexture(_contentarea, m_frame);
				}
			}
			else if (m_shape != null)
			{
				RenderVectorShape(_contentarea, m_shape);
			}
		}

		protected override void RenderLocalGizmos(TimeSpan _deltatime, GUI.GUILayout _canvasLayout, rect _contentarea, float dpiPixelToScreenConversion)
		{
			// Skips all gizmo drawing unless it is forced or gizmo 0 is enabled.
			if (!ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled(0))
			{
				return;
			}

			if (m_sprite == null)
			{
				// The base class will render a default icon, but we want to always show the
				// sprite missing one at the least.
				point itemCentre = _contentarea.Centre();
				// Places the missing-resource icon at native size, centred on the content centre
				// scaled by ClipScale.
				rect iconContentarea = new rect(
					(float)itemCentre.x * _canvasLayout.ClipScale,
					(float)itemCentre.y * _canvasLayout.ClipScale,
					Canvas.MissingResourceTexture.width, Canvas.MissingResourceTexture.height, true);
				
				iconContentarea.x -= iconContentarea.w * 0.5f;
				iconContentarea.y -= iconContentarea.h * 0.5f;

				Scene.DrawTexturedQuadRegion(Canvas.MissingResourceTexture, iconContentarea,
					new rect(0f, 0f, Canvas.MissingResourceTexture.width, Canvas.MissingResourceTexture.height));
			}
		}

		private TextureRef GetFrame(GMSpriteFrame _frame)
		{
			GMSprite spr = m_sprite;

			if (spr == null)
			{
				return null;
			}

			// Loads the frame's composite image file. The ReloadedImage hook makes the canvas
			// redraw whenever that texture finishes loading again.
			TextureRef textureRef = Canvas.LoadTexture(_frame.GetCompositeImage().GetFilePath());
			if (!m_textures.Contains(textureRef))
			{
				textureRef.OnLoad.DoEveryTime(ReloadedImage);
				m_textures.Add(textureRef);
			}

			return textureRef;
		}

		private void ReloadedImage(ImageRef _sender)
		{
			Canvas.RequireRenderItems = true;
		}

		private void RemoveTextureHooks()
		{
			if(m_textures == null || m_textures.Count == 0)
				return;

			// Only textures that have a loaded ImageRef are unhooked. The list is then replaced,
			// so later loads start with no recorded hooks.
			foreach (TextureRef tex in m_textures)
			{
				if (tex.ActualTexture?.ImageRef != null)
				{
					tex.OnLoad.Remove(ReloadedImage);
				}
			}

			m_textures = new List<TextureRef>();
		}

		public void CenterOriginOnSprite()
		{
			// Writes channels 0 and 1 of the origin parameter at the current head, e.g. a 64×32
			// sprite gives 32, 16.
			Track.adapter<GMTrackAdapter>().setParameter("origin", Head, 0, m_sprite.width * 0.5f, false);
			Track.adapter<GMTrackAdapter>().setParameter("origin", Head, 1, m_sprite.height * 0.5f, false);
		}

		public override void Destroy()
		{
			// Unhooks textures and the sprite watch so the released item no longer receives
			// callbacks.
			base.Destroy();

			RemoveTextureHooks();
			if (m_sprite != null)
			{
				m_sprite.StopWatchingForChange(SpriteChanged);
			}
		}
	}
}
