/*
 * Sprite preview overlay that draws the collision mask and, while the collision window is open and
 * the bounding box is in manual mode, lets the user drag its corners or the whole box. The preview
 * checkbox and the collision window switch it through Toggle, which also registers it with the
 * sprite adapter as a mask watcher. MouseDown takes the anchor that MouseOver found under the
 * cursor and opens an undoable action; later MouseOver calls move the sprite's bbox fields, and
 * FlipBbox keeps the edges ordered. MouseUp commits the action, or cancels it when nothing moved,
 * and CancelAction restores the box from the start of the drag.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.SpriteEditor.Addons
{
	internal class SpritePreviewMaskAddon : SpritePreviewAddon
	{
		#region Embedded
		/// <summary>
		/// Corner handles of the bounding box; All means the whole box is being moved, None that no
		/// handle is hovered or held.
		/// </summary>
		private enum Anchor
		{
			None = 0,
			TopLeft,
			TopRight,
			BottomLeft,
			BottomRight,
			All
		}

		public delegate void ToggleStateChanged(bool _enabled);
		#endregion

		/// <summary>
		/// Set once a drag actually moves the box; MouseUp uses it to choose between committing and
		/// cancelling the undo action.
		/// </summary>
		private bool			m_changedBbox	= false;
		/// <summary>
		/// Undo action opened on an anchor press; Guid.Empty means none is open.
		/// </summary>
		private Guid			m_undoAction	= Guid.Empty;
		/// <summary>
		/// Box captured at the start of a drag, restored by CancelAction.
		/// </summary>
		private irect			m_startbbox		= null;
		/// <summary>
		/// m_selectedAnchor is the handle being dragged; m_activeAnchor is the one under the
		/// cursor, or All during a left press inside the box.
		/// </summary>
		private Anchor			m_selectedAnchor= Anchor.None;
		private Anchor			m_activeAnchor	= Anchor.None;

		private bool			m_enabled		= false;

		public bool Enabled
		{
			get
			{
				return m_enabled;
			}
		}

		/// <summary>
		/// Last mouse position of a whole-box move; each move adds the difference from it to all
		/// four edges.
		/// </summary>
		private ipoint			m_mouseDelta	= null;
		/// <summary>
		/// True only while the collision window is restored; both editing and anchor drawing
		/// require it.
		/// </summary>
		private bool			m_allowEdit		= false;
		private bool			m_bMouseInputFocus = false;

		[CSS("mask_colour", "The colour used to display the mask.")]
		public Colour MaskColour { get; set; }

		[CSS("anchor_colour", "The colour used to display the anchors.")]
		public Colour AnchorColour { get; set; }

		[CSS("active_anchor_colour", "The colour used to display the active anchor.")]
		public Colour ActiveAnchorColour { get; set; }

		[CSS("selected_anchor_colour", "The colour used to display the selected anchor.")]
		public Colour SelectedAnchorColour { get; set; }

		[CSS("anchor_size", "The size of the anchors.")]
		public int AnchorSize { get; set; }

		[CSS("anchor_padding", "The padding of the anchors.")]
		public int AnchorPadding { get; set; }

		public WeakEventStruct<ToggleStateChanged> OnToggleChanged = new WeakEventStruct<ToggleStateChanged>();

		/// <summary>
		/// True when enabled and the last MouseOver found the cursor over an anchor or inside the
		/// box.
		/// </summary>
		public bool HasMouseInputFocus
		{
			get
			{
				return m_enabled && m_bMouseInputFocus;
			}
		}


		public SpritePreviewMaskAddon(SolbeTec.GUI.Gadgets.Window _window, GUIBase _owner, GMSprite _sprite) : base(_window, _owner, _sprite)
		{
			StyleName = "collision_mask_style";
			SubscribeToGadgets();
			HandleMouseEvents = false;
			m_owner.RequireRender = true;
		}


		private void SubscribeToGadgets()
		{
			if (m_window == null)
				return;

			// Shared by the three handlers below: records whether the mask was already shown
			// before the window was restored, or was ticked by hand while editing, so that
			// minimising does not untick it.
			Boolean bOverridden = false;

			var checkbox = m_window.FindGadget<CheckBox>("checkbox_preview_colmask");
			if (checkbox != null)
			{
				checkbox.OnUpdated.DoEveryTime((_checked) =>
				{
					Toggle(_checked);
					if (m_allowEdit)
					{
						bOverridden = true;
					}
				});
				// Starts in the checkbox's current state.
				Toggle(checkbox.Checked);
			}

			var configesWindow = m_window.FindGadget<SolbeTec.GUI.Gadgets.Window>("collision_window");
			if (configesWindow != null)
			{
				//Always minimize to start off with
				configesWindow.Minimize(true);

				configesWindow.OnRestoreWindow.DoEveryTime(() =>
				{
					m_owner.RequireRender = true;

					m_allowEdit = true;

					//Immediately tick the collision mask checkbox.
					//Later when the window is docked we'll undo this if it wasnt originally ticked
					if (checkbox != null)
					{
						var prev = checkbox.Checked;
						checkbox.Checked = true;
						// E.g. unticked before restore gives false, and minimising later unticks
						// it again; already ticked gives true and it stays ticked.
						bOverridden = prev;
					}
					else
						Toggle(true);
				});

				configesWindow.OnMinimizeWindow.DoEveryTime(() =>
				{
					m_owner.RequireRender = true;

					m_allowEdit = false;

					//Undo Restore action
					if (!bOverridden)
					{
						if (checkbox != null)
							checkbox.Checked = false;
						else
							Toggle(false);
					}

					bOverridden = false;
				});

				if (configesWindow.MinimizeButton != null && configesWindow.WindowTitleBar != null)
					configesWindow.MinimizeButton.HookMouseEvents(configesWindow.WindowTitleBar);
			}
		}

		/// <summary>
		/// Sets visibility, requests a redraw, notifies listeners with the new state and registers
		/// or unregisters this addon as a mask watcher.
		/// </summary>
		public void Toggle(bool _toggle)
		{
			m_enabled = _toggle;
			m_owner.RequireRender = true;

			if (OnToggleChanged.HasListeners)
				OnToggleChanged.Throw(_toggle);

			if (m_enabled)
				m_sprite.adapter<GMSpriteAdapter>().RegisterMaskWatcher(this);
			else
				m_sprite.adapter<GMSpriteAdapter>().UnregisterMaskWatcher(this);
		}

		/// <summary>
		/// Acts only while an undo action is open: cancels it, clears both anchors and restores all
		/// four bbox edges from m_startbbox.
		/// </summary>
		public override void CancelAction()
		{
			if (m_undoAction != Guid.Empty)
			{
				UndoManager.CancelUndoableAction(m_undoAction);
				m_undoAction = Guid.Empty;

				m_activeAnchor = Anchor.None;
				m_selectedAnchor = Anchor.None;

				m_changedBbox = false;

				m_sprite.bbox_left = m_startbbox.left;
				m_sprite.bbox_top = m_startbbox.top;
				m_sprite.bbox_right = m_startbbox.right;
				m_sprite.bbox_bottom = m_startbbox.bottom;

				m_owner.RequireRender = true;
			}
		}

		/// <summary>
		/// m_changedBbox is reset on every press so each drag starts unchanged.
		/// </summary>
		public override void MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			m_changedBbox = false;

			if (!m_enabled || !m_allowEdit || m_sprite.bboxMode != eBboxMode.Manual)
				return;

			// Hit testing is run first so the anchor under the cursor is known; a left press
			// inside the box yields All.
			MouseOver(_mousex, _mousey, _buttons);

			if (m_activeAnchor == Anchor.None)
			{
				m_selectedAnchor = Anchor.None;
				return;
			}
			else if (!_buttons.HasFlag(eMouseButtons.Left))
			{
				// Any press without the left button clears both anchors.
				m_activeAnchor = m_selectedAnchor = Anchor.None;
				return;
			}

			if (m_activeAnchor == Anchor.None)
			{
				m_selectedAnchor = Anchor.None;
				return;
			}

			// A new undo action is opened only when none is already open.
			if (m_undoAction == Guid.Empty)
				m_undoAction = UndoManager.StartUndoableAction("Change collision mask", m_sprite);

			// Press position is the starting point for whole-box moves.
			m_mouseDelta = new ipoint((int)_mousex, (int)_mousey);

			// The hovered anchor becomes the dragged one and the hover state is cleared, which
			// also stops hit testing during the drag.
			m_selectedAnchor = m_activeAnchor;
			m_activeAnchor = Anchor.None;

			m_startbbox = new irect(m_sprite.bbox_left, m_sprite.bbox_top, m_sprite.bbox_right, m_sprite.bbox_bottom, false);

			m_owner.RequireRender = true;
		}

		/// <summary>
		/// Focus is recomputed on every call and stays false when editing is off.
		/// </summary>
		public override void MouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			m_bMouseInputFocus = false;

			if (!m_enabled || !m_allowEdit || m_sprite.bboxMode != eBboxMode.Manual)
				return;

			// Hit testing runs only while nothing is being dragged.
			if (m_selectedAnchor == Anchor.None)
			{
				float zoom = GetZoom();
				float invzoom = 1f / zoom;
				// Sizes are scaled by 1/zoom to keep a steady on-screen size; below zoom 1 the
				// style value is the floor. E.g. AnchorSize 8 at zoom 4 gives max(1, 2) = 2 sprite
				// pixels, at zoom 0.5 max(8, 16) = 16.
				float anchorSize = Math.Max(zoom < 1f ? AnchorSize : 1, AnchorSize * invzoom), anchorpadding = Math.Max(zoom < 1f ? AnchorPadding : 1, AnchorPadding * invzoom);

				// Half-width of each hit zone: half the anchor plus half the padding.
				float size = anchorSize * 0.5f + anchorpadding * 0.5f;

				float left		= (float)m_sprite.bbox_left;
				float top		= (float)m_sprite.bbox_top;
				// Right and bottom get +1 because bbox edges are inclusive pixel indices, so the
				// handles sit on the outer edge of the last pixel.
				float right		= (float)m_sprite.bbox_right + 1;
				float bottom	= (float)m_sprite.bbox_bottom + 1;

				// Corners are tested top-left, top-right, bottom-left, bottom-right; where zones
				// overlap on a small box the first match wins.
				if (_mousex > left - size && _mousey > top - size &&
					_mousex <= left + size && _mousey < top + size)
				{
					m_activeAnchor = Anchor.TopLeft;
					m_owner.RequireRender = true;
				}
				else if (_mousex > right - size && _mousey > top - size &&
						 _mousex <= right + size && _mousey < top + size)
				{
					m_activeAnchor = Anchor.TopRight;
					m_owner.RequireRender = true;
				}
				else if (_mousex > left - size && _mousey > bottom - size &&
						_mousex <= left + size && _mousey < bottom + size)
				{
					m_activeAnchor = Anchor.BottomLeft;
					m_owner.RequireRender = true;
				}
				else if (_mousex > right - size && _mousey > bottom - size &&
						_mousex <= right + size && _mousey < bottom + size)
				{
					m_activeAnchor = Anchor.BottomRight;
					m_owner.RequireRender = true;
				}
				else if (_mousex > left && _mousey > top &&
						_mousex < right && _mousey < bottom)
				{
					// The interior counts as focus even without a press; only a left press there
					// selects the whole box.
					m_bMouseInputFocus = true;
					if (_buttons.HasFlag(eMouseButtons.Left))
					{
						m_activeAnchor = Anchor.All;
						m_owner.RequireRender = true;
					}
					else if (m_activeAnchor != Anchor.None)
					{
						//We need to change to the none anchor when we stop hovering the old one
						m_activeAnchor = Anchor.None;
						m_owner.RequireRender = true;
					}
				}
				else if (m_activeAnchor != Anchor.None)
				{
					m_activeAnchor = Anchor.None;
					m_owner.RequireRender = true;
				}
			}

			// Hovering any anchor also counts as focus.
			m_bMouseInputFocus |= m_activeAnchor != Anchor.None;

			if (m_selectedAnchor != Anchor.None)
			{
				// A corner drag sets that corner's two edges to the cursor pixel; the comparison
				// avoids marking a change while the cursor stays on the same pixel.
				switch (m_selectedAnchor)
				{
				case Anchor.TopLeft:
					if (m_sprite.bbox_left != (int)_mousex || m_sprite.bbox_top != (int)_mousey)
					{
						m_changedBbox = true;
						m_sprite.bbox_left = (int)_mousex;
						m_sprite.bbox_top = (int)_mousey;
					}
					break;

				case Anchor.TopRight:
					if (m_sprite.bbox_right != (int)_mousex || m_sprite.bbox_top != (int)_mousey)
					{
						m_changedBbox = true;
						m_sprite.bbox_right = (int)_mousex;
						m_sprite.bbox_top = (int)_mousey;
					}
					break;

				case Anchor.BottomLeft:
					if (m_sprite.bbox_left != (int)_mousex || m_sprite.bbox_bottom != (int)_mousey)
					{
						m_changedBbox = true;
						m_sprite.bbox_left = (int)_mousex;
						m_sprite.bbox_bottom = (int)_mousey;
					}
					break;

				case Anchor.BottomRight:
					if (m_sprite.bbox_right != (int)_mousex || m_sprite.bbox_bottom != (int)_mousey)
					{
						m_changedBbox = true;
						m_sprite.bbox_right = (int)_mousex;
						m_sprite.bbox_bottom = (int)_mousey;
					}
					break;

				case Anchor.All:
					{
						// No whole-box move without a start point from MouseDown.
						if (m_mouseDelta == null)
							return;

						var mousepos = new ipoint(_mousex, _mousey);
						// E.g. moving from (10,10) to (13,9) adds (3,-1) to every edge, and (13,9)
						// becomes the base for the next move.
						var delta = mousepos - m_mouseDelta;
						if (delta.x == 0 && delta.y == 0)
							return;

						m_changedBbox = true;
						m_sprite.bbox_left += delta.x;
						m_sprite.bbox_top += delta.y;
						m_sprite.bbox_right += delta.x;
						m_sprite.bbox_bottom += delta.y;

						m_mouseDelta = mousepos;
					}
					break;
				}

				// Runs after every drag step so a corner dragged past the opposite edge turns the
				// box around instead of inverting it.
				FlipBbox();
				m_owner.RequireRender = true;
			}
		}

		/// <summary>
		/// Clears both anchors on release; an open undo action is committed if the box moved and
		/// cancelled otherwise, and the id is cleared either way.
		/// </summary>
		public override void MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (!m_enabled || !m_allowEdit || m_sprite.bboxMode != eBboxMode.Manual)
				return;

			m_activeAnchor = m_selectedAnchor = Anchor.None;
			m_owner.RequireRender = true;

			if (m_undoAction != Guid.Empty)
			{
				if (m_changedBbox)
				{
					UndoManager.EndUndoableAction(m_undoAction);
					m_undoAction = Guid.Empty;
				}
				else if (!m_changedBbox)
				{
					UndoManager.CancelUndoableAction(m_undoAction);
					m_undoAction = Guid.Empty;
				}
			}
		}

		/// <summary>
		/// Draws the mask texture for the sprite's collision kind, then the box outline with
		/// anchors for rectangle kinds or any manual-mode mask.
		/// </summary>
		public override void OnRender(TimeSpan _deltatime, rect _contentarea)
		{
			if (!m_enabled)
				return;

			TextureRef texture = null;
			int curFrame;

			switch (m_sprite.collisionKind)
			{
			case eSpriteColKind.Precise:
				// Precise masks use frame 0's texture; per-frame masks use the current frame's.
				texture = m_sprite.adapter<GMSpriteAdapter>().GetCollisionMaskTexture(0);
				if (texture != null)
				{
					// The quad size is rounded up to whole texture tiles, e.g. width 50 with a
					// 32-wide texture gives ceil(1.5625) * 32 = 64.
					int width = (int)Math.Ceiling((float)m_sprite.width / (float)texture.width) * texture.width;
					int height = (int)Math.Ceiling((float)m_sprite.height / (float)texture.height) * texture.height;
					Scene.DrawTexturedQuad(texture, new point(_contentarea.left, _contentarea.top), width, height, MaskColour);
				}
				break;


			case eSpriteColKind.PrecisePerFrame:
				curFrame = GetCurrentFrame();
				texture = m_sprite.adapter<GMSpriteAdapter>().GetCollisionMaskTexture(curFrame);
				if (texture != null)
				{
					int width = (int)Math.Ceiling((float)m_sprite.width / (float)texture.width) * texture.width;
					int height = (int)Math.Ceiling((float)m_sprite.height / (float)texture.height) * texture.height;
					Scene.DrawTexturedQuad(texture, new point(_contentarea.left, _contentarea.top), width, height, MaskColour);
				}
				break;


			case eSpriteColKind.Ellipse:
			case eSpriteColKind.Diamond:
				texture = m_sprite.adapter<GMSpriteAdapter>().GetBitmapMaskTexture();
				if (texture != null)
				{
					// Ellipse and diamond textures are drawn at the box's top-left corner and get
					// their anchors here, since the second switch draws none for these kinds.
					Scene.DrawTexturedQuad(texture, new point(m_sprite.bbox_left, m_sprite.bbox_top), MaskColour);
				}
				RenderAnchorPoints();
				break;
			}

			//Also render the bounding box for rectangle masks or when the mask is set manually
			if (m_sprite.collisionKind != eSpriteColKind.Rectangle && m_sprite.collisionKind != eSpriteColKind.RectangleRotation && m_sprite.bboxMode != eBboxMode.Manual)
				return;

			switch(m_sprite.collisionKind)
			{
			case eSpriteColKind.Precise:
			case eSpriteColKind.Rectangle:
			case eSpriteColKind.PrecisePerFrame:
			case eSpriteColKind.RectangleRotation:
				// Width and height add 1 because the edges are inclusive, e.g. left 2 and right 5
				// cover 4 pixels.
				Scene.DrawQuad(m_sprite.bbox_left, m_sprite.bbox_top, m_sprite.bbox_right - m_sprite.bbox_left + 1, m_sprite.bbox_bottom - m_sprite.bbox_top + 1, MaskColour, null);
				RenderAnchorPoints();
				break;
			}
		}

		/// <summary>
		/// Batches four anchor squares into one triangle-list builder, submitted by End; draws
		/// nothing unless editing is allowed in manual mode.
		/// </summary>
		private void RenderAnchorPoints()
		{
			if (!m_allowEdit || m_sprite.bboxMode != eBboxMode.Manual)
				return;

			float zoom = GetZoom();
			float invzoom = 1f / zoom;
			// Same zoom scaling as the hit test but without padding, so the drawn square is
			// smaller than its hit zone.
			float anchorSize = Math.Max(zoom < 1f ? AnchorSize : 1, AnchorSize * invzoom);

			float size = anchorSize * 0.5f;

			float left = (float)m_sprite.bbox_left;
			float top = (float)m_sprite.bbox_top;
			float right = (float)m_sprite.bbox_right + 1;
			float bottom = (float)m_sprite.bbox_bottom + 1;

			var builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 24, "MaskEditor::DrawAnchors");
			// Per corner, the selected colour beats the hovered colour, which beats the plain one;
			// while the whole box is moved all four use the active colour.
			if (m_selectedAnchor != Anchor.All)
			{
				Scene.DrawQuad(right - size, bottom - size, anchorSize, anchorSize, m_selectedAnchor == Anchor.BottomRight ? SelectedAnchorColour : (m_activeAnchor == Anchor.BottomRight ? ActiveAnchorColour : AnchorColour), builder);
				Scene.DrawQuad(left - size, bottom - size, anchorSize, anchorSize, m_selectedAnchor == Anchor.BottomLeft ? SelectedAnchorColour : (m_activeAnchor == Anchor.BottomLeft ? ActiveAnchorColour : AnchorColour), builder);
				Scene.DrawQuad(right - size, top - size, anchorSize, anchorSize, m_selectedAnchor == Anchor.TopRight ? SelectedAnchorColour : (m_activeAnchor == Anchor.TopRight ? ActiveAnchorColour : AnchorColour), builder);
				Scene.DrawQuad(left - size, top - size, anchorSize, anchorSize, m_selectedAnchor == Anchor.TopLeft ? SelectedAnchorColour : (m_activeAnchor == Anchor.TopLeft ? ActiveAnchorColour : AnchorColour), builder);
			}
			else
			{
				Scene.DrawQuad((left) - size, (top) - size, anchorSize, anchorSize, ActiveAnchorColour, builder);
				Scene.DrawQuad((right) - size, (top) - size, anchorSize, anchorSize, ActiveAnchorColour, builder);
				Scene.DrawQuad((left) - size, (bottom) - size, anchorSize, anchorSize, ActiveAnchorColour, builder);
				Scene.DrawQuad((right) - size, (bottom) - size, anchorSize, anchorSize, ActiveAnchorColour, builder);
			}
			builder.End(true);
		}

		/// <summary>
		/// Swaps crossed edges and renames the dragged anchor so the drag continues from the corner
		/// now under the cursor, e.g. TopLeft dragged past the right edge swaps left and right and
		/// becomes TopRight.
		/// </summary>
		private void FlipBbox()
		{
			if (m_sprite.bbox_left > m_sprite.bbox_right)
			{
				//Flip the bbox
				int tmp = m_sprite.bbox_left;
				m_sprite.bbox_left = m_sprite.bbox_right;
				m_sprite.bbox_right = tmp;

				//We also need to flip the anchor selected
				switch (m_selectedAnchor)
				{
				case Anchor.TopLeft:
					m_selectedAnchor = Anchor.TopRight;
					break;

				case Anchor.BottomLeft:
					m_selectedAnchor = Anchor.BottomRight;
					break;

				case Anchor.TopRight:
					m_selectedAnchor = Anchor.TopLeft;
					break;

				case Anchor.BottomRight:
					m_selectedAnchor = Anchor.BottomLeft;
					break;
				}
			}
			if (m_sprite.bbox_top > m_sprite.bbox_bottom)
			{
				//Flip the bbox
				int tmp = m_sprite.bbox_top;
				m_sprite.bbox_top = m_sprite.bbox_bottom;
				m_sprite.bbox_bottom = tmp;

				//We also need to flip the anchor selected
				switch (m_selectedAnchor)
				{
				case Anchor.TopLeft:
					m_selectedAnchor = Anchor.BottomLeft;
					break;

				case Anchor.BottomLeft:
					m_selectedAnchor = Anchor.TopLeft;
					break;

				case Anchor.TopRight:
					m_selectedAnchor = Anchor.BottomRight;
					break;

				case Anchor.BottomRight:
					m_selectedAnchor = Anchor.TopRight;
					break;
				}
			}
		}

		public override void Destroy()
		{
			base.Destroy();

			//Make sure we unregister if we are being destroyed for whatever reason.
			m_sprite.adapter<GMSpriteAdapter>()?.UnregisterMaskWatcher(this);
		}
	}
}
