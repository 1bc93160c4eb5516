/*
 * Shows a sprite's frames as a horizontal strip of thumbnails, led by an add-frame button, with a
 * playbar drawn under them. The panel scales its content to fit the available height. It shows
 * per-frame delete buttons on hover and highlights a playback position or an onion-skin range. It
 * lets frames of the same sprite be dragged to a new position, reporting the move through
 * OnFrameDragged. Slot 0 of Panel.StackedGadgets is always the add button, so frame n sits at slot
 * n+1. Every index conversion here shifts by that one slot.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI.Animation;
using SolbeTec.Core.Utils;
using System.Collections.ObjectModel;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using System.Linq;

using SolbeTec.GUI.Styles;
using SolbeTec.TextEditor;

namespace SolbeTec.GUI.Gadgets.Sprite
{
	public class ImageGalleryPanel : ScrollPanel
	{
		/// <summary>
		/// Delete button edge length in DPI pixels; ScaleDeleteButton divides by the clip scale so
		/// the on-screen size stays fixed.
		/// </summary>
		private static float kButtonSize = 16;
		private static float ms_scrollbarMargin = 0.0f;
		/// <summary>
		/// Offset of the playbar strip from the frame row; the y part is multiplied by
		/// DPIPixelToScreenConversion when drawn.
		/// </summary>
		private static point ms_playbarOffset = new point(1.0f, -3.0f);
		private static float ms_scrollIncrement = 10.0f; //pixels per second
        /// <summary>
        /// Width of the edge zone that triggers auto-scroll while dragging; DragOverEvent
        /// multiplies it by Layout.ClipScale.
        /// </summary>
        private static float ms_scrollMargin = 32; //margin around scroll area for trigger area (in screen space pixels)

		public StackPanel Panel;
		public Button AddFrameButton;

		internal ImageGallery ImageGallery { get; set; }

		private Image m_addFrameIcon;

		private int m_dropTargetIndex = -1;
		private int m_draggedFrameIndex = -1;

		/// <summary>
		/// Default metrics for one frame slot, replaced on each layout pass with values measured
		/// from a real slot gadget.
		/// </summary>
		private rect m_frameRect = new rect(8, 4, 64, 64);
		private float m_frameSpacing = 73;
		private float m_frameHeight = 78;
		/// <summary>
		/// Number of gallery frames, i.e. stacked gadgets minus the add button, refreshed in the
		/// layout callback.
		/// </summary>
		private int m_frameCount = 0;

		/// <summary>
		/// Cached once from the vertical scrollbar's content height the first time layout sees it
		/// as zero.
		/// </summary>
		private float m_scrollBarHeight = 0.0f;

        /// <summary>
        /// Playbar cell styles indexed by state: 0 empty slot, 1 existing frame, 2 frame at or
        /// before PlaybackFrame, 3 frame inside the onion range.
        /// </summary>
        GUIStyle[] m_playbarFrames = new GUIStyle[4];

		/// <summary>
		/// Insert position for a drag in progress, -1 when none; changing it starts a new highlight
		/// animation and fades out the old one.
		/// </summary>
		private int DropTargetIndex
		{
			get
			{
				return m_dropTargetIndex;
			}
			set
			{
				//pass insert state to visualiser code.
				//dropTargetIndex is set no -1 when accepteddragging ends. 
				if (value != m_dropTargetIndex)	{ 
					m_dropTargetIndex = value;
					RequireRender = true;
					BeginInsertAnim(m_dropTargetIndex);
				}
			}
		}

		public delegate void FrameDraggedEvent(int _draggedFrameIndex, int _targetIndex);
		public WeakEventStruct<FrameDraggedEvent> OnFrameDragged = new WeakEventStruct<FrameDraggedEvent>();
        /// <summary>
        /// Frames with index up to this value get the played playbar style, so -1 marks none as
        /// played.
        /// </summary>
        public int PlaybackFrame { get { return m_playbackFrame; } set { m_playbackFrame = value;} } //-1 = start

		//the actual frame
		private int m_playbackFrame = -1;

		//playbar colours
		private Colour OnionSkinBGcolour = new Colour((uint)(0x60030E9D));

		//onion skin range override
		public void SetOnionFrameRange(int _frameStart, int _frameEnd)
		{
			// Both ends are inclusive; a start greater than the end means the range wraps past the
			// last frame back to frame 0.
			m_onionF0 = _frameStart; m_onionF1 = _frameEnd; RequireRender = true;
		}
		public bool RenderOnionSkinRange { get; set; }
		private int m_onionF0 = 0;
		private int m_onionF1 = 0;

		private bool m_bFreezeFrames = false;

		public bool ShowDeleteButtons { get; set; }

		/// <summary>
		/// Wires render, drag, mouse and layout callbacks and builds the stack panel, whose first
		/// child is the add button.
		/// </summary>
		public ImageGalleryPanel () : base("image_gallery_panel")
		{
			ShowDeleteButtons = true;

			OnClientRender.DoEveryTime(GalleryPanel_ClientRender);

      // Left-to-right stack filling the panel; frames added later follow the add button.
      Panel = new StackPanel();
			Panel.StackOrder = eStackOrder.LeftToRight;
			Panel.ResizeMode = eStackPanelResizeMode.ResizeAll;
			Panel.Width = GUIMeasurement.Percentage(100);
			Panel.Height = GUIMeasurement.Percentage(100);
			Panel.Top = GUIMeasurement.NativePixels(0);
			Panel.Left = GUIMeasurement.DpiPixels(1);
			AddChildGadget(Panel);

			AddFrameButton = new Button() { StyleName = "timeline_add_button" };
			Panel.AddGadget(AddFrameButton);
			m_addFrameIcon = new Image();
			m_addFrameIcon.StyleName = "timeline_add_button_icon";
			AddFrameButton.OnRender.DoEveryTime(AddButtonRender);

           OnDragEnter.DoEveryTime(DragEnterEvent);
			OnDragLeave.DoEveryTime(DragLeaveEvent);
			OnDragOver.DoEveryTime(DragOverEvent);

			OnPreviewDropTarget.DoEveryTime(PreviewDropTargetEvent);
			OnWillAcceptDragGadget.DoEveryTime(WillAcceptDragGadgetEvent);
			OnGadgetDropped.DoEveryTime(GadgetDroppedEvent);

			// Each layout pass measures one slot to derive spacing and height, then picks a clip
			// scale so frame plus playbar fills the height.
			OnLayoutUpdate.DoEveryTime((_updated, _contentarea, _cliparea) =>
			{
				ReadOnlyCollection<GUIBase> frames = Panel.StackedGadgets;
				m_frameCount = frames.Count - 1;

				// Uses the second slot (a real frame) when there are at least two frames,
				// otherwise measures the add button.
				GUIBase acceptableFrame = m_frameCount > 1 ? frames[1] : frames[0];

				float marginleft = acceptableFrame.MarginLeft != null ? acceptableFrame.MarginLeft.ToPixels(this) : 0;
				float marginright = acceptableFrame.MarginRight != null ? acceptableFrame.MarginRight.ToPixels(this) : 0;
				float margintop = acceptableFrame.MarginTop != null ? acceptableFrame.MarginTop.ToPixels(this) : 0;
				float marginbottom = acceptableFrame.MarginBottom != null ? acceptableFrame.MarginBottom.ToPixels(this) : 0;

				m_frameSpacing = acceptableFrame.Width.ToPixels(this) + marginleft + marginright;
				m_frameRect = acceptableFrame.RelativeContentRect.Clone();
				m_frameHeight = acceptableFrame.Height.ToPixels(this) + margintop + marginbottom;

				if (m_scrollBarHeight == 0.0f)
				{
					ScrollBar vscrollBar = ScrollBars[1];
					m_scrollBarHeight = vscrollBar.AbsoluteContentRect.h;
				}

				bool hasScrollbar = !ScrollBars[1].RequestDisabled;
				// Height left for the content after taking off the scrollbar height when the
				// scrollbar is active.
				float height = hasScrollbar ? _contentarea.h - m_scrollBarHeight : _contentarea.h;

				if (height > 0)
				{
					float playbarHeight = m_playbarFrames[0].Height.ToPixels(acceptableFrame);
					float frameTotalHeight = m_frameHeight + playbarHeight;
					// Example: 100 px of height and a slot plus playbar of 100 px gives scale 1.0;
					// ms_scrollbarMargin is zero, so its term adds nothing.
					float desiredScale = (height - (ms_scrollbarMargin*DPIPixelToScreenConversion)) / frameTotalHeight;

					if (!hasScrollbar)
					{
						float containerWidth = (Left?.ToPixels(this) ?? 0.0f) + (Right?.ToPixels(this) ?? 0.0f) + (Panel.Left?.ToPixels(this) ?? 0.0f) + (Panel.Right?.ToPixels(this) ?? 0.0f);
						// If the scaled strip would be wider than the area, a scrollbar will be
						// needed, so the scale is recomputed with its height removed. With 84 px
						// left the scale becomes 0.84.
						if (((frames.Count * m_frameSpacing) * desiredScale) + containerWidth > _contentarea.w)
						{
							desiredScale = (height - m_scrollBarHeight - (ms_scrollbarMargin*DPIPixelToScreenConversion)) / frameTotalHeight;
						}
					}

					if (desiredScale != Layout.ClipScale)
					{
						Layout.ClipScale = desiredScale;
					}
				}
			});

			m_playbarFrames[0] = new GUIStyle();
			m_playbarFrames[0].StyleName = "playbar_empty";

			m_playbarFrames[1] = new GUIStyle();
			m_playbarFrames[1].StyleName = "playbar_filled";

			m_playbarFrames[2] = new GUIStyle();
			m_playbarFrames[2].StyleName = "playbar_active";

			m_playbarFrames[3] = new GUIStyle();
			m_playbarFrames[3].StyleName = "playbar_onion";

			OnMouseMove.DoEveryTime(OnMouseMoveEvent);
			OnLeave.DoEveryTime(OnMouseLeaveEvent);

			//prevent f.wave from clearing selection while using the programme.
			OnPreviewOsDropTarget.DoEveryTime(PreviewOsDropTargetEvent);
		}

		/// <summary>
		/// Returns this panel for every position, so an OS drop over it lands on the panel itself.
		/// </summary>
		protected GUIBase PreviewOsDropTargetEvent(float _mousex, float _mousey)
		{
			return this;
		}

		/// <summary>
		/// Draws the add icon centred in the button. Dividing by max(ClipScale, 1) keeps the icon
		/// from growing when the content is scaled up, while scales below 1 leave its size
		/// unchanged.
		/// </summary>
		void AddButtonRender(TimeSpan _deltatime, rect _contentArea)
		{
			TextureRef frame = m_addFrameIcon.GetFrameTexture(0);
			rect uv = new rect(0, 0, frame.width, frame.height, true);
			float w = (float)m_addFrameIcon.Width.ToPixels(this) / Math.Max(Layout.ClipScale, 1.0f);
            float h = (float)m_addFrameIcon.Width.ToPixels(this) / Math.Max(Layout.ClipScale, 1.0f);
			float x = (_contentArea.w - w) / 2;
			float y = (_contentArea.h - h) / 2;
			rect r = new rect(x, y, w, h, true);
            Scene.DrawTexturedQuadRegion(frame, r, uv, m_addFrameIcon.ContentColour);
		}

		GalleryFrame m_overGadget = null;
		/// <summary>
		/// Frame under the mouse. Changing it disables and unhooks the old frame's delete button,
		/// then enables, hooks and resizes the new one's before the other frames are refreshed.
		/// </summary>
		GalleryFrame OverGadget
		{
			get { return m_overGadget; }
			set
			{
				if (value != m_overGadget)
				{

					if (m_overGadget != null)
					{
						m_overGadget.DeleteButton.RequestDisabled = true;
						m_overGadget.DeleteButton.OnEnter.Remove(DeleteButtonMouseEnter);
						m_overGadget.DeleteButton.OnLeave.Remove(DeleteButtonMouseLeave);
						DirtyLayout();
					}
					m_overGadget = value;
					if (m_overGadget != null)
					{
						m_overGadget.DeleteButton.OnEnter.DoEveryTime(DeleteButtonMouseEnter);
						m_overGadget.DeleteButton.OnLeave.DoEveryTime(DeleteButtonMouseLeave);
						m_overGadget.DeleteButton.RequestDisabled = false;
						ScaleDeleteButton(m_overGadget.DeleteButton);
						DirtyLayout();
					}
					UpdateFrameDeleteButtons();
				}
			}
		}

		public void FrameSelectionUpdated()
		{
			UpdateFrameDeleteButtons();
		}

		private void DeleteButtonMouseEnter(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			UpdateFrameDeleteButtons();
		}

		private void DeleteButtonMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			UpdateFrameDeleteButtons();
		}

		/// <summary>
		/// The hovered frame's delete button is handled by OverGadget. Other frames show theirs
		/// only when the hovered frame and that frame are both selected, and those appear pressed
		/// while the mouse is on the hovered button, so one click visibly targets the whole
		/// selection.
		/// </summary>
		void UpdateFrameDeleteButtons()
		{
			bool someoneSelected = m_overGadget != null && m_overGadget.Selected;
			bool isMouseOverDeleteButton = m_overGadget != null && m_overGadget.DeleteButton.IsMouseOver;

			foreach (GUIBase gadget in Panel.StackedGadgets)
			{
				GalleryFrame frame = gadget as GalleryFrame;
				if (frame != null && frame != OverGadget)
				{
					frame.DeleteButton.RequestDisabled = !someoneSelected || !frame.Selected;
					//if someone selected and this frame is selected, pressed based on whether mouse is over the mouseover deletebutton
					frame.DeleteButton.Pressed =  (!frame.DeleteButton.RequestDisabled) && isMouseOverDeleteButton;
					if (!frame.DeleteButton.RequestDisabled)
					{
						ScaleDeleteButton(frame.DeleteButton);
					}
				}
			}

			DirtyLayout();
		}

		/// <summary>
		/// Sizes a delete button in the panel's scaled space. With DPI factor 1 and clip scale 0.5,
		/// 16 becomes 32 px, drawn as 16 on screen; the int cast truncates.
		/// </summary>
		void ScaleDeleteButton(Button _button)
		{
			if (_button != null)
			{
				var scale = Layout.ClipScale;
				var size = (int)(kButtonSize * DPIPixelToScreenConversion / scale);
				// Only writes new measurements when the size changed, avoiding needless
				// measurement objects.
				if ((_button.Width.ToPixels(this) != size) || (_button.Height.ToPixels(this) != size))
				{
					_button.Width = new GUIMeasurement(size, eGUIMeasurementMode.Pixel);
					_button.Height = new GUIMeasurement(size, eGUIMeasurementMode.Pixel);
				}
			}
		}

		/// <summary>
		/// Freezing deactivates the add button and icon and clears the hover, which hides the
		/// hovered delete button.
		/// </summary>
		public bool FreezeFrames { 
			get
			{
				return m_bFreezeFrames;
			}
			set
			{
				if (m_bFreezeFrames == value)
				{
					return;
				}
				m_bFreezeFrames = value;
				AddFrameButton.Deactivated = m_bFreezeFrames;
				m_addFrameIcon.Deactivated = m_bFreezeFrames;
				OverGadget = null;
			}
		}

		private void OnMouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Hover tracking is skipped while frozen, in onion-skin mode, or with delete buttons
			// turned off, so the last hover stays as it was.
			if (!m_bFreezeFrames && !RenderOnionSkinRange && ShowDeleteButtons)
			{
				GUIBase overGadget = null;
				if (RelativeContentRect.Contains(new point(_mousex, _mousey)))
				{
					// Without the half-width offset the index names the frame under the cursor,
					// not an insert gap; the bounds test skips the add button and positions past
					// the last frame.
					var frameIndex = GetFrameIndex(_mousex, _mousey, false);
					ReadOnlyCollection<GUIBase> list = Panel.StackedGadgets;
					if (frameIndex >= 0 && frameIndex < list.Count - 1)
					{
						overGadget = list[frameIndex + 1];
					}
				}

				OverGadget = overGadget as GalleryFrame;
			}
		}

		private void OnMouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			OverGadget = null;
		}

		/// <summary>
		/// Clears listeners and nulls the animation list first, so pending fade-out callbacks find
		/// it null and skip removal. Then the styles and icon are destroyed before the base.
		/// </summary>
		public override void Destroy()
		{
			OnFrameDragged.ClearListeners();
			m_currentAnims = null;

			foreach (GUIStyle framestyle in m_playbarFrames)
			{
				framestyle.Destroy();
			}

			if (m_addFrameIcon != null && !m_addFrameIcon.Destroyed)
			{
				m_addFrameIcon.Destroy();
			}

			base.Destroy();
		}

		/// <summary>
		/// _frame is a zero-based frame number; it is shifted by one past the add button, and
		/// numbers at or past the frame count do nothing.
		/// </summary>
		public void SetFrameTexture(TextureRef _tex, int _frame)
		{
			ReadOnlyCollection<GUIBase> frames = Panel.StackedGadgets;
			if (_frame < frames.Count - 1)
			{
				GalleryFrame frame = frames[_frame + 1] as GalleryFrame;
				if (frame != null)
				{
					frame.SetTexture(_tex);
				}
			}
		}

		public void SetFrameVector(GMSpriteVector _vector, int _frame)
		{
			List<GUIBase> frames = Panel.StackedGadgets.ToList();
			if (_frame < frames.Count - 1)
			{
				GalleryFrame frame = frames[_frame + 1] as GalleryFrame;
				if (frame != null)
				{
					frame.SetVector(_vector);
				}
			}
		}

		/// <summary>
		/// Destroys every frame gadget but keeps slot 0, the add button; works on a copied list, so
		/// the loop walks a fixed snapshot.
		/// </summary>
		public void RemoveAllFrames()
		{
			List<GUIBase> frames = Panel.StackedGadgets.ToList();
			if (frames.Count <= 1)
			{
				return;
			}

			for (int i = 1; i < frames.Count; ++i)
			{
				frames[i].Destroy();
			}
		}

		/// <summary>
		/// Shades the onion range behind the frames, from the left edge of the first frame to the
		/// left edge of the one after the last.
		/// </summary>
		private void RenderOnionSkinBG()
		{
			//Render box behind frames in the onionskin range.
			if (RenderOnionSkinRange)
			{
				float v_clipscale = Layout.ClipScale;

				// Wrapped range, e.g. start 8 and end 2 of 10 frames: one box covers frames 8 to
				// the end and a second covers frames 0 to 2, stopping 1 px before frame 3.
				if (m_onionF0 > m_onionF1)
				{
					//outside box
					float x0 = GetFramePos(m_onionF0);
					float x1 = GetFramePos(m_frameCount);

					Scene.DrawQuad(x0,0.0f,x1-x0,m_frameHeight,OnionSkinBGcolour);

					x0 = GetFramePos(0);
					x1 = GetFramePos(m_onionF1+1) - 1.0f;

					Scene.DrawQuad(x0,0.0f,x1-x0,m_frameHeight,OnionSkinBGcolour);

				}
				else
				{
					//inside box
					float x0 = GetFramePos(m_onionF0);
					float x1 = GetFramePos(m_onionF1 + 1);
					Scene.DrawQuad(x0,0.0f,x1-x0,m_frameHeight,OnionSkinBGcolour);
				}

			}
		}

		/// <summary>
		/// Draws onion background, insert highlights, then one playbar cell per visible slot,
		/// starting at the first slot scrolled into view.
		/// </summary>
		protected void GalleryPanel_ClientRender (TimeSpan _deltatime, rect _contentArea)
		{
			//render any background stuff
			if (RenderOnionSkinRange)
			{
				RenderOnionSkinBG();
			}

			//render any insert stuff
			foreach (InsertAnim anim in m_currentAnims)
			{
				anim.Render();
			}

			float a_spacingx = m_frameSpacing;
			// Slots needed to cover the width in unscaled units, e.g. 400 px at scale 0.5 with
			// spacing 73 gives ceil(10.96) = 11.
			int a_framesToDraw = (int)Math.Ceiling(_contentArea.w / Layout.ClipScale / a_spacingx);

			float a_frameH = m_playbarFrames[0].Height.ToPixels(this);
			float a_frameX = ms_playbarOffset.x;
			float a_frameY = m_frameHeight + (ms_playbarOffset.y * DPIPixelToScreenConversion);
			float a_frameW = a_spacingx;

			// Whole slots scrolled off the left; the first drawn cell starts at that slot's x so
			// cells stay aligned with frames.
			int a_clipped = (int)(Layout.ClipOffsetX / a_spacingx);

			a_frameX += (float)a_clipped * a_spacingx;

			//pixels to pt conversion
            float v_subpixelmarginmod = DPIPixelToScreenConversion;
           

			for (int i = 0; i < a_framesToDraw; i++)
			{
				//active if  (to playbackframe) + (i <= playbackframe) 

				//get frame visibility based on onion skin range
				int v_currentframe = a_clipped + i - 1;
				int v_active = 0;

				if (v_currentframe < m_frameCount && v_currentframe >= 0)
				{
					//set as active
					v_active += 1;

					if (RenderOnionSkinRange)
					{
						//show pink in range
						bool v_inrange;
						if (m_onionF0 <= m_onionF1)
						{
							v_inrange = (v_currentframe >= m_onionF0 && v_currentframe <= m_onionF1);
						}
						else
						{
							v_inrange = (v_currentframe >= m_onionF0 || v_currentframe <= m_onionF1);
						}

						// Adds 2 to the existing 1, so in-range frames use style 3 (onion) and
						// others style 1.
						v_active += v_inrange ? 2 : 0;
					}
					else
					{
						// Without onion mode, frames up to the playback frame reach style 2.
						v_active += v_currentframe <= PlaybackFrame ? 1 : 0;
					}
				}

				m_playbarFrames[v_active].Frame.RenderFrame(a_frameX, a_frameY, a_frameW, a_frameH, Colour.White, v_subpixelmarginmod);

				a_frameX += a_spacingx;
			}
		}

		//rendering for insert animations
		private class InsertAnim
		{
			static private Colour m_hilightColour = new Colour((uint)0xFFA09389);

			public float Width1 { get; set; }
			public float Width2 { get; set; }
			public float Alpha1 { get; set; }
			public float Alpha2 { get; set; }
			public float Alpha { get; set; }

			public rect Rect{ get; set; }

			public InsertAnim(rect _r)
			{
				Rect = _r;

				Width1 = 0.0f;
				Width2 = 0.0f;
				Alpha1 = 0.0f;
				Alpha2 = 0.0f;
				Alpha = 1.0f;
			}

			/// <summary>
			/// The second width multiplies the already-shrunk rect, so with w 9, Width2 1 and
			/// Width1 0.5 the two bars are 9 and 4.5 px wide; each alpha is scaled by the overall
			/// Alpha.
			/// </summary>
			public void Render()
			{
				//render behind

				rect rectx = Rect.Clone();
				Colour colour = m_hilightColour;
				rectx.w = (Width2 * rectx.w);
				colour.alphaf = Alpha * Alpha2;
				TextRenderer.DrawRect(rectx, colour);

				rectx.w = (Width1 * rectx.w);
				colour.alphaf = Alpha * Alpha1;
				TextRenderer.DrawRect(rectx, colour);
			}
		}

		AnimationSequence m_activeAnim;

		/// <summary>
		/// Highlights still drawing, including ones fading out; a fade-out removes its entry when
		/// it finishes.
		/// </summary>
		List<InsertAnim> m_currentAnims = new List<InsertAnim>();

		/// <summary>
		/// Fades out the current highlight, if any, and starts a new one at the gap before frame
		/// _insertIndex unless the index is -1.
		/// </summary>
		private void BeginInsertAnim(int _insertIndex)
		{		
			//this code kind of sucks since it was based on old visualiser code
			//we take it the way it is as its our preferred look.

			if (m_activeAnim != null)
			{
				InsertAnim anim = m_activeAnim.pObject as InsertAnim;
				AnimationManager.Abort(m_activeAnim);

				AnimationManager.Begin (anim, "sprite_gallery_insert_fadeout", () =>
				{
					if (m_currentAnims != null) 
					{
						m_currentAnims.Remove (anim);
					}
				}, null, eAnimationTier.Transition);
			}
			if (_insertIndex != -1)
			{
				//compute new start and length
				float width = m_frameSpacing - m_frameRect.w;
				// The highlight fills the gap between frames, centred on the frame's left edge:
				// spacing 73 and width 64 give a 9 px bar starting 4.5 px before it.
				float xpos = GetFramePos(_insertIndex) - (width * 0.5f);

				float ypos = 0;

				InsertAnim anim = new InsertAnim(new rect(xpos, ypos, width, m_frameHeight, true));

				m_activeAnim = AnimationManager.Begin (anim, "sprite_gallery_insert_fadein", OnAnimComplete, null, eAnimationTier.Transition);
				// The highlight is only tracked for drawing when the animation actually started.
				if (m_activeAnim != null)
				{
					m_currentAnims.Add(anim);
				}
			}
		}

		private void OnAnimComplete()
		{
		}

		//This should just be where the frame is a member of the sprite.
		private bool CanAcceptDragGadget(GUIBase _dragGadget)
		{
			GalleryFrame frame = _dragGadget as GalleryFrame;
			return frame != null && frame.OwnerSprite == ImageGallery.SpriteResource;
		}

		////////////////////////////////////////////////////////////////////////////
		// Why do the DragGadget event handlers only get called for the
		// source of the drag?
		protected void DragEnterEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			// Records the dragged frame's index, shifted past the add button; a gadget not in the
			// stack gives -2.
			if (CanAcceptDragGadget(_dragGadgets[0]))
			{
				ReadOnlyCollection<GUIBase> frames = Panel.StackedGadgets;
				if (frames.Count > 1)
				{
					m_draggedFrameIndex = frames.IndexOf(_dragGadgets[0]) - 1;
				}
			}
		}

		protected void DragLeaveEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			if (CanAcceptDragGadget(_dragGadgets[0]))
			{
				DropTargetIndex = -1;
			}
		}

		/// <summary>
		/// Auto-scrolls while dragging near an edge, faster the deeper the cursor is in the zone.
		/// Example: zone 32, cursor 8 px in, frame width 64, 16 ms frame gives 0.75 × 10 × 64 ×
		/// 0.016 = 7.68, negative on the left.
		/// </summary>
		protected void DragOverEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			ScrollBar hScrollBar = ScrollBars[1];
			if (hScrollBar != null)
			{
				float v_edgemargin = ms_scrollMargin * Layout.ClipScale;

				//left
				float lmousex = _mousex - AbsoluteContentRect.left;
				float scrollamount = 0.0f;
				if (lmousex < v_edgemargin)
				{
					scrollamount = -((v_edgemargin - lmousex) / v_edgemargin) * ms_scrollIncrement * m_frameRect.w * (float)IDE.DeltaTime.TotalSeconds;
				}
				else
				{
					//right
					lmousex = AbsoluteContentRect.right - _mousex;
					if (lmousex < v_edgemargin)
					{
						scrollamount = ((v_edgemargin - lmousex) / v_edgemargin) * ms_scrollIncrement * m_frameRect.w * (float)IDE.DeltaTime.TotalSeconds;
					}
				}

				if (scrollamount != 0.0f)
				{
					hScrollBar.Scroll(scrollamount);
				}
			}
		}
		////////////////////////////////////////////////////////////////////////////

		//here we can add support for a scroll if the frame is out of bounds during dragging.
		public void ScrollToFrame(GUIBase _frame)
		{
			ScrollBar hScrollBar = ScrollBars[1];
			if (hScrollBar != null)
			{
				//defer startup size and position computation to next available preprocess step.
				WindowManager.OnPreProcess.DoOnce((_delta) =>
               {
                    //get scrollbar horizontal bounds
                    float x = HorizontalScrollValue;

                    //if our left edge is smaller, move until we are in bounds
                    float change = (_frame.RelativeContentRect.left - x) - _frame.MarginLeft.ToPixels(this);
                    if (change < 0.0f)
                    {
                        hScrollBar.Scroll(change);
                    }
                    else
                    {
                        //otherwise compare our right edge
                        change = _frame.RelativeContentRect.right - (x + (RelativeContentRect.w / Layout.ClipScale)) + _frame.MarginRight.ToPixels(this);
                        if (change > 0.0f)
                        {
                            hScrollBar.Scroll(change);
                        }
                    }
              });
			}
		}

		//used to determine whether to show the mouse
		//and whether it can accept the gadget
		//and perform any hover animations
		protected GUIBase PreviewDropTargetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			if (CanAcceptDragGadget(_dragGadgets[0]))
			{
				int frameIndex = GetFrameIndex(_mousex, _mousey);

				//cant drop on ourselves or the frame to the left/right of us.
				if(frameIndex == m_draggedFrameIndex || frameIndex == m_draggedFrameIndex+1)
				{
					frameIndex = -1;
				}


				if (frameIndex != DropTargetIndex)
				{
					DropTargetIndex = frameIndex;
				}

				RequireRender = true;
				return this;
			}
			return null;
		}

		protected bool WillAcceptDragGadgetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			return CanAcceptDragGadget(_dragGadgets[0]);
		}

		/// <summary>
		/// Reports the move to listeners, possibly with target -1, then resets both indices;
		/// resetting the target fades its highlight.
		/// </summary>
		protected void GadgetDroppedEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			GalleryFrame frame = _dragGadgets[0] as GalleryFrame;

			if (frame != null && frame.OwnerSprite == ImageGallery.SpriteResource)
			{
				if (OnFrameDragged.HasListeners)
				{
					OnFrameDragged.Throw(m_draggedFrameIndex,DropTargetIndex);
				}

				DropTargetIndex = m_draggedFrameIndex = -1;
				RequireRender = true;
			}
		}

		// Converts Mouse position to logical frame index in the gallery
		public int GetFrameIndex(float _mousex, float _mousey, bool _bHalfWidthOffset = true)
		{
			float absX, absY;
			Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out absX, out absY);

			// Shifts x left 2 px before dividing into slots.
			absX -= 2.0f;

			int frameIndex;

			if (_bHalfWidthOffset)
			{
				frameIndex = (int)((absX + (m_frameSpacing / 2.0f)) / m_frameSpacing); //based on where the middle of the frame is
			}
			else
			{
				frameIndex = (int)(absX / m_frameSpacing);
			}
			frameIndex--; //minus the add frame button, +1 to the insert position

			if (frameIndex > m_frameCount)
			{
				frameIndex = -1;
			}

			return frameIndex;
		}

		//returns the leftmost boundary of the frame at _index
		public float GetFramePos(int _index)
		{
			// Left edge of frame _index in child space, skipping the add button slot: spacing 73
			// puts frame 0 at 74 and frame 2 at 220.
			return (m_frameSpacing * (_index + 1)) + 1;
		}
	}
}
