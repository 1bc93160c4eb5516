/*
 * Shows an object asset from an instance track on the sequence canvas by drawing that object's
 * sprite. The constructor and UpdateHead take the first asset of the current keyframe and pass it
 * to ChangeObject. ChangeObject swaps which object is watched for "spriteId" changes and reloads
 * the sprite, and ObjectSpriteIdChanged keeps the sprite in step afterwards. Destroy removes the
 * last watch. The nested inspector types expose the track's default object with an image preview,
 * and the render and hit-test overrides handle missing objects or sprites and frames of fixed
 * screen size.
 */
using System;
using System.Linq;
using RuntimeInterface;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Dialogs;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;

using YYFloat = System.Single;
using YYUint32 = System.UInt32;

namespace SolbeTec.Sequences.Extensions
{
	public class CanvasInstance : CanvasSprite
	{
		/// <summary>
		/// Inspector extension for CInstanceInspectable; it differs from the sprite version only in
		/// the preview gadget it builds.
		/// </summary>
		class CanvasInstanceInspectorExt : CanvasSprite.CanvasSpriteInspectorExt
		{
			public override Type SupportedType { get { return typeof(CInstanceInspectable); } }

			public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
			{
				InstancePreviewGadget ret = new InstancePreviewGadget();
				ret.SetSource(_item);

				return ret;
			}
		}

		private class InstancePreviewGadget : InspectorImagePreview
		{
			/// <summary>
			/// ImageIndex is truncated to int, so 2.7 selects frame 2. An index outside the frame
			/// range leaves the current image path as it is; a missing sprite, or one with no
			/// frames, clears it.
			/// </summary>
			public override void SetSource(object _source)
			{
				CInstanceInspectable csprite = _source as CInstanceInspectable;
				GMSprite sprite = csprite?.ObjectResourceId?.spriteId;

				if (sprite != null && sprite.frames.Any())
				{
					int frameindex = (int)csprite.ImageIndex;

					if (frameindex >= 0 && frameindex < sprite.frames.Count)
					{
						string imagepath = sprite.frames[frameindex].GetFullCompositePath();
						m_image.ImagePath = imagepath;

						SetContentSize(sprite.width, sprite.height);
					}
				}
				else
				{
					m_image.ImagePath=null;
				}
			}
		}

		protected class CInstanceInspectable : CSpriteBaseInspectable
		{
			/// <summary>
			/// Narrows the base Item by casting m_item, so m_item must be a CanvasInstance or the
			/// cast throws.
			/// </summary>
			private new CanvasInstance Item{get{return (CanvasInstance)m_item;}}

			public CInstanceInspectable(CanvasItem _item) : base(_item)
			{
			}

			public override string GetTypeName(bool _plural)
			{
				return _plural ? "SeqObjectTrack_Plural" : "SeqObjectTrack_Singular";
			}

			public override string IconPath
			{
				get
				{
					// A null object, sprite or adapter at any step gives a null icon path.
					GMSprite sprite = ObjectResourceId?.spriteId;
					return sprite?.adapter<IDEResourceAdapter>()?.iconFile;
				}
			}

			/// <summary>
			/// Reads and writes go through the owning CanvasInstance, so the value is the track's
			/// default resource and setting it obeys Locked.
			/// </summary>
			[InspectableAssetRef(typeof(GMObject), "Inspector_AssetRefFW", Sticky=true, HasDefault=false, Order=2)]
			public GMObject ObjectResourceId
			{
				get { return Item.ObjectResourceId; }
				set { Item.ObjectResourceId = value; }
			}
		}

		public CanvasInstance(GUI.Gadgets.Sequences.Canvas.SequenceCanvas _canvas, GMInstanceTrack _track, Keyframe<AssetInstanceKeyframe> _keyframe, GMSequence _sequence) : base(_canvas, _track, _keyframe, _sequence)
		{
			m_track=_track;
			m_keyframe=_keyframe;
			// Only the first asset in the keyframe is used; a null keyframe gives a null value and
			// so ChangeObject(null), the missing-resource state.
			m_value=m_keyframe?.First();

			// An Id that is not a GMObject becomes null and is also shown as the missing-resource
			// placeholder.
			ChangeObject(m_value?.Id as GMObject);
		}

		public override ResourceBase GetResourceId()
		{
			return m_object;
		}

		public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
		{
			// While m_ignoreUpdate is set, the whole head update is skipped, including the base
			// class update.
			if (m_ignoreUpdate)
				return;

			base.UpdateHead(_headPosition, _keyframe);

			// The object is re-resolved only when the head moves onto a different keyframe, so
			// moving within one keyframe keeps the current watch and sprite.
			if (_keyframe != m_keyframe)
			{
				m_keyframe=(Keyframe<AssetInstanceKeyframe>)_keyframe;
				m_value=m_keyframe?.First();

				ChangeObject(m_value?.Id as GMObject);
			}
		}

		protected override void RecordSequenceState(bool _autoCreateKeyframe)
		{
			SaveDeltas(_autoCreateKeyframe);
		}

		/// <summary>
		/// Left empty because the sprite comes from the object's spriteId through ChangeObject, not
		/// from the keyframe.
		/// </summary>
		protected override void SetSpriteFromKeyframe()
		{
		}

		public override Inspector.IInspectable InspectableObject
		{
			get
			{
				// Created on first access and reused afterwards.
				if (m_inspectableItem==null)
					m_inspectableItem=new CInstanceInspectable(this);
				
				return m_inspectableItem;
			}
		}

		protected GMObject ObjectResourceId
		{
			get
			{
				// Reads the track's default resource, which is a separate source from m_object;
				// m_object follows the keyframe under the head.
				return m_track?.getDefaultResource() as GMObject;
			}
			set
			{
				// A Locked item, or a track without a GMResourceTrackAdapter, ignores the
				// assignment without reporting it.
				if (Locked)
					return;

				GMResourceTrackAdapter adapter = m_track?.adapter<GMResourceTrackAdapter>();

				if (adapter == null)
					return;

				adapter.ChangeResource(value);
			}
		}

		private void ChangeObject(GMObject _newObject)
		{
			// The old object's watch is removed before replacing it, so its sprite changes no
			// longer reach this item.
			if (m_object != null)
				m_object.StopWatchingForChange(ObjectSpriteIdChanged, "spriteId");

			// Gizmos stay off while an object is set; only the null-object branch turns them back
			// on.
			EnableGizmoRendering=false;

			m_object = _newObject;
			m_useOrigin = false;

			if (m_object != null)
			{
				GMSprite spr = m_object.spriteId;

				// The sprite is reloaded, and m_useOrigin set, only when the object's sprite
				// differs from the one already shown.
				if (m_sprite == null || m_sprite != spr)
				{
					m_useOrigin = true;
					ChangeSprite(spr);
					UpdateSprite();
				}

				m_object.StartWatchingForChange(ObjectSpriteIdChanged, "spriteId");
			}
			else
			{
				// With no object the sprite is cleared and gizmos are enabled so RenderLocalGizmos
				// can draw the placeholder.
				ChangeSprite(null);
				UpdateSprite();
				EnableGizmoRendering=true;
			}
		}

		private void ObjectSpriteIdChanged(object _sender, string _propertyname)
		{
			// Registered only while m_object is non-null. Unlike ChangeObject, this path leaves
			// m_useOrigin unchanged.
			GMSprite spr = m_object.spriteId;

			if (m_sprite == null || m_sprite != spr)
			{
				ChangeSprite(spr);
				UpdateSprite();
			}
		}

		protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea, float dpiPixelToScreenConversion)
		{
			// Index 0 is the global gizmo toggle checked here; ForceEnableGizmo overrides it.
			if (!ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled(0))
				return;

			if (m_object == null)
			{
				// The quad is placed at the content centre times ClipScale, then moved back by
				// half its size. Example: centre x 50, ClipScale 2 and width 32 give x = 100 - 16
				// = 84.
				point centre = _contentarea.Centre();
				rect quad = new rect(centre.x*_canvasLayout.ClipScale, centre.y*_canvasLayout.ClipScale, Canvas.MissingResourceTexture.width * dpiPixelToScreenConversion, Canvas.MissingResourceTexture.height * Canvas.DPIPixelToScreenConversion, true);
				quad.x-=quad.w*0.5f;
				quad.y-=quad.h*0.5f;
				Graphics.Scene.DrawTexturedQuadRegion(Canvas.MissingResourceTexture, quad, new rect(0, 0, Canvas.MissingResourceTexture.width, Canvas.MissingResourceTexture.height, false));
				return;
			}

			// If the object exists but has no sprite, the missing-sprite texture is drawn in the
			// same centred quad.
			if (m_object.spriteId == null)
			{
				point centre = _contentarea.Centre();
				rect quad = new rect(centre.x*_canvasLayout.ClipScale, centre.y*_canvasLayout.ClipScale, Canvas.MissingResourceTexture.width * dpiPixelToScreenConversion, Canvas.MissingResourceTexture.height * Canvas.DPIPixelToScreenConversion, true);
				quad.x-=quad.w*0.5f;
				quad.y-=quad.h*0.5f;
				Graphics.Scene.DrawTexturedQuadRegion(Canvas.MissingSpriteTexture, quad, new rect(0, 0, Canvas.MissingSpriteTexture.width, Canvas.MissingSpriteTexture.height, false));
			}
		}

		protected override void RenderBoundingBox(rect _bbox, GUIStyle _frame, GUILayout _canvasLayout, Core.Utils.Colour _col = null)
		{
			// If the frame texture is not loaded yet, one more editor render is requested on the
			// next process tick so the frame shows once it loads.
			if (!_frame.Frame.FrameTexture.IsLoaded)
				WindowManager.OnProcess.DoOnce(delegate(TimeSpan t) {Canvas.RequireRenderEditor=true;});

			Colour renderCol = _col ?? _frame.ContentColour;

			YYFloat dpiToScreenScale=Canvas.DPIPixelToScreenConversion;

			// sclX and sclY are half the frame border in canvas units, which centres the border on
			// the box edge. Example: frame width 8 and ClipScale 2 give sclX 2, topleft.x = 2*x -
			// 4 and width 2*(right - x) + 8, so the frame extends 4 px past each side.
			if (!HasFixedScreenSize)
			{
				YYFloat sclX=_frame.Frame.Sizes[0].w/_canvasLayout.ClipScale*0.5f;
				YYFloat sclY=_frame.Frame.Sizes[0].h/_canvasLayout.ClipScale*0.5f;

				point topleft=new point(_bbox.x-sclX, _bbox.y-sclY)*_canvasLayout.ClipScale;
				point bottomright=new point(_bbox.right-sclX, _bbox.bottom-sclY)*_canvasLayout.ClipScale;

				YYFloat fin_w=(bottomright.x-topleft.x + _frame.Frame.Sizes[0].w);
				YYFloat fin_h=(bottomright.y-topleft.y + _frame.Frame.Sizes[0].h);
				
				_frame.Frame.RenderFrame(topleft.x, topleft.y, fin_w, fin_h, renderCol, dpiToScreenScale);
				return;
			}

			// In fixed-size mode the frame has FixedScreenSize times the DPI scale, centred on the
			// box whatever the zoom.
			point centre=_bbox.Centre();
			YYFloat fixedW=FixedScreenSize.x;
			YYFloat fixedH=FixedScreenSize.y;

			rect quad=new rect(centre.x*_canvasLayout.ClipScale, centre.y*_canvasLayout.ClipScale, fixedW*dpiToScreenScale, fixedH*dpiToScreenScale, true);
			quad.x-=quad.w*0.5f;
			quad.y-=quad.h*0.5f;

			_frame.Frame.RenderFrame(quad.x, quad.y, quad.w, quad.h, renderCol, dpiToScreenScale);
		}

		public override bool PointWithinThis(float _x, float _y)
		{
			// Matches the fixed-size frame by converting half its screen size back to canvas
			// units. Example: size 20, ClipScale 2 and DPI 1 give a half extent of 5, so points
			// within 5 units of the centre hit.
			if (HasFixedScreenSize)
			{
				YYFloat CanvasDPIToScreenConversion=Canvas.DPIPixelToScreenConversion;

				point centre=GlobalBounds.Centre();
				float halfScale=0.5f/Canvas.Layout.ClipScale;

				float sclX=FixedScreenSize.x*halfScale*CanvasDPIToScreenConversion;
				float sclY=FixedScreenSize.y*halfScale*CanvasDPIToScreenConversion;

				float offX = Math.Abs(_x-centre.x);
				float offY = Math.Abs(_y-centre.y);

				return offX <= sclX && offY <= sclY;
			}
			else if ((ChildElements?.Count ?? 0)==0)
			{
				STraitBoundingBox cast=this;

				if (cast!=null)
					return cast.OrientedBoundingBox.Hits(_x, _y);
			}

			return GlobalBounds.Contains(_x, _y);
		}

		public override void Destroy()
		{
			base.Destroy();

			// Removes the watch so the destroyed item no longer receives the object's sprite
			// changes.
			if (m_object!=null)
				m_object.StopWatchingForChange(ObjectSpriteIdChanged, "spriteId");
		}

		/// <summary>
		/// m_track is fixed at construction, m_keyframe and m_value follow the play head, and
		/// m_object is the object currently watched.
		/// </summary>
		private readonly GMInstanceTrack m_track;
		private Keyframe<AssetInstanceKeyframe> m_keyframe;

		private AssetKeyframe m_value;
		private GMObject m_object;
	}
}
