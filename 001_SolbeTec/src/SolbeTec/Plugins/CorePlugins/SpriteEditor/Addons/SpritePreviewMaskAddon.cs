/*
 * Draws a sprite's collision mask over the sprite preview and, while the collision window is open
 * and the bounding box is in manual mode, lets the user drag the box's corners or the whole box
 * with the mouse. Precise kinds use one mask texture for the whole sprite, or one per frame, built
 * from frame alpha. Disk and diamond kinds use a single render target sized to the bounding box,
 * and rectangle, ellipse and manual-mode boxes are drawn as a plain quad. Sprite property changes,
 * frame image loads (deferred until after the next layout) and checkbox toggles all lead back into
 * rebuilding these textures. A drag opens an undo action on mouse down, which mouse up commits if
 * the box moved or cancels if not, and Destroy releases the textures, load handlers and forced
 * image references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using IDE = SolbeTec.IDE;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.CorePlugins.SpriteEditor.Addons
{
    /// <summary>
    /// Mouse handling is done here through the MouseDown/MouseOver/MouseUp overrides rather than
    /// the base class's basic handling, which the constructor switches off.
    /// </summary>
    internal class SpritePreviewMaskAddon : SpritePreviewAddon
    {
        #region Private Members

        /// <summary>
        /// Set when a drag really changed a bounding box edge. It is cleared on each MouseDown, and
        /// MouseUp reads it to decide whether to commit or cancel the undo action.
        /// </summary>
        private bool m_changedBbox;
        /// <summary>
        /// Id of the undo action opened by MouseDown. Guid.Empty means no action is open; MouseUp
        /// and CancelAction reset it to Empty.
        /// </summary>
        private Guid m_undoAction;

		/// <summary>
		/// One mask for SPCOL_PRECISE, or one per frame for SPCOL_PRECISE_PER_FRAME, each sized to
		/// the sprite's width and height. It is null when the kind is not precise or the sprite has
		/// no frames.
		/// </summary>
		private TextureRef[]	m_preciseMasks	= null;
		/// <summary>
		/// Render target for disk and diamond masks, sized to the bounding box. It is only replaced
		/// when the box's width or height changes.
		/// </summary>
		private TextureRef		m_bitmapMask	= null;
        /// <summary>
        /// Bounding box captured at MouseDown. CancelAction writes it back to the sprite.
        /// </summary>
        private irect           m_startbbox;
        /// <summary>
        /// The anchor currently being dragged. m_activeAnchor is the one under the cursor, and is
        /// set to All when the left button is down inside the box.
        /// </summary>
        private Anchor          m_selectedAnchor;
        private Anchor          m_activeAnchor;
        /// <summary>
        /// Whether the mask is shown. It gates rendering, mouse editing and the reaction to sprite
        /// changes.
        /// </summary>
        private bool            m_enabled;
        /// <summary>
        /// Frame composite images whose OnLoad currently has ImageLoaded attached.
        /// </summary>
        private List<ImageRef> m_loadedImages = new List<ImageRef>();
        /// <summary>
        /// Images whose ref count this addon raised because it was zero or below. The Contains
        /// checks keep each image in the list once, so Destroy lowers each count exactly once.
        /// </summary>
        private List<ImageRef> m_forceLoadedImages = new List<ImageRef>();
        /// <summary>
        /// Last whole-pixel mouse position during a whole-box move. Each move is applied as the
        /// difference from it.
        /// </summary>
        private ipoint          m_mouseDelta;
        /// <summary>
        /// True only while the collision window is restored. It gates both bounding box editing and
        /// anchor drawing.
        /// </summary>
        private bool m_allowEdit;
        /// <summary>
        /// Set by MouseOver when the cursor is inside the box or over an anchor.
        /// </summary>
        private bool m_bMouseInputFocus;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="_window">The properties window.</param>
        /// <param name="_owner">The GUI owner of the addon.</param>
        /// <param name="_sprite">The GMSprite being edited.</param>
        public SpritePreviewMaskAddon(Window _window, GUIBase _owner, GMSprite _sprite) :
            base(_window, _owner, _sprite)
        {
            StyleName = "collision_mask_style";

            // subscribe to resource events
            SubscribeToEvents();

            // subscribe to gadgets
            SubscribeToGadgets();

            // do basic mouse events
            HandleMouseEvents = false;

	        // Requests a redraw so the initial mask state is shown.
	        m_owner.RequireRender = true;

            // Attaches to each frame's image load so the masks are rebuilt once the pixels arrive.
            ListenToImageLoadEvents();

            // This only allocates empty precise textures. They are filled by later
            // UpdatePreciseCollisionMasks calls, such as the one run after an image load.
            if (m_sprite.collisionKind == eSpriteColKind.SPCOL_PRECISE || m_sprite.collisionKind == eSpriteColKind.SPCOL_PRECISE_PER_FRAME)
				CreatePreciseMaskTextures(true);
        }

        /// <summary>
        /// Drops the old subscriptions before subscribing again, so repeated calls from Toggle and
        /// from size or frame changes don't stack handlers. With zero frames it returns early and
        /// keeps the previous subscriptions.
        /// </summary>
        private void ListenToImageLoadEvents()
        {
            if (m_sprite.frames.Count == 0) return;

            RemoveImageLoad();

            for (int i = 0; i < m_sprite.frames.Count; i++)
            {
                // Produces one ImageRef per frame, in frame order.
                var image = ImageManager.Load(m_sprite.frames[i].adapter<GMSpriteFrameAdapter>().GetCompositePath());
                image.OnLoad += ImageLoaded;
                m_loadedImages.Add(image);
            }
        }

        private void RemoveImageLoad()
        {
            // Remove image load events
            foreach (var item in m_loadedImages)
            {
                item.OnLoad -= ImageLoaded;
            }

            // Replaces the list instead of clearing it.
            m_loadedImages = new List<ImageRef>();
        }

        /// <summary>
        /// Defers the rebuild to after the next layout pass. The layout handler removes itself, so
        /// each load triggers one rebuild.
        /// </summary>
        private void ImageLoaded(ImageRef _image)
        {
            if (m_sprite == null)
            {
                _image.OnLoad.RemoveThis();
                return;
            }

            WindowManager.OnPostLayout += () =>
            {
                WindowManager.OnPostLayout.RemoveThis();
                // By the time layout runs, the image may have no raw data; in that case nothing is
                // rebuilt.
                if (_image == null || _image.Raw == null) return;
                UpdatePreciseCollisionMasks();

            };
        }
        #endregion

        #region SubscribeToGadgets

        /// <summary>
        /// Links the preview checkbox and the collision window. The captured local overridden
        /// decides whether minimizing turns the mask off again: it holds the checkbox state from
        /// before the restore forced it on, or becomes true if the user toggles it while editing.
        /// Example: if the box was unchecked, restoring gives overridden false, so minimizing
        /// unchecks it. If the box was already checked, overridden is true and minimizing leaves it
        /// checked.
        /// </summary>
        private void SubscribeToGadgets()
        {
            bool overridden = false;
            if (m_window == null) return;

            var checkbox = m_window.FindGadget<CheckBox>("checkbox_preview_colmask");
            if (checkbox != null)
            {
                checkbox.OnUpdated += (bool _checked) =>
                {
                    Toggle(_checked);
                    // A toggle made while editing is kept after minimizing.
                    if (m_allowEdit) overridden = true;
                };
                // Applies the checkbox's current state immediately.
                Toggle(checkbox.Checked);
            }

            var window = m_window.FindGadget<Window>("collision_window");
            if (window != null)
            {
                // The window starts minimized, so m_allowEdit stays false and editing begins
                // disabled.
                window.Minimize(true);

                window.OnRestoreWindow += () =>
                {
                    m_owner.RequireRender = true;
                    m_allowEdit = true;
                    if (checkbox != null)
                    {
                        var state = checkbox.Checked;
                        checkbox.Checked = true;
                        // Forces the mask on, but remembers the state from before the restore for
                        // the minimize handler.
                        overridden = state;
                    }
                    else Toggle(true);
                };

                window.OnMinimizeWindow += () =>
                {
                    m_owner.RequireRender = true;
                    m_allowEdit = false;

                    if (!overridden)
                    {
                        if (checkbox != null) checkbox.Checked = false;
                        else Toggle(false);
                    }
                    // Reset so the next restore/minimize cycle starts fresh.
                    overridden = false;
                };
            }
        }

        /// <summary>
        /// Toggles on/off the preview collision mask.
        /// </summary>
        /// <param name="_toggle">True to show mask, false otherwise.</param>
        public void Toggle(bool _toggle)
        {
            // Refreshes the precise masks before changing visibility.
            UpdatePreciseCollisionMasks();
            m_enabled = _toggle;
            m_owner.RequireRender = true;
            // Resubscribes to the frame image loads when showing, so masks that were still waiting
            // for pixels get rebuilt.
            if (m_enabled) ListenToImageLoadEvents();

            // Notifies OnToggleChanged listeners with the new state.
            if (OnToggleChanged != null) OnToggleChanged.Throw(_toggle);
        }

		public bool Enabled { get { return m_enabled; } }
        /// <summary>
        /// True only while the mask is shown and the last MouseOver found the cursor inside the box
        /// or over an anchor.
        /// </summary>
        public bool HasMouseInputFocus { get { return m_enabled && m_bMouseInputFocus; } }
		#endregion

		#region Resource Events

		private void SubscribeToEvents()
        {
            // Routes property changes on the sprite to SpriteOnChange.
            m_sprite.StartWatchingForChange(SpriteOnChange);
        }

		#endregion

		#region Create Textures

		/// <summary>
		/// Builds the disk or diamond shape mask into m_bitmapMask. It does nothing for other
		/// kinds, for a sprite with no frames, or off the main thread. The size comes from the
		/// inclusive bbox: left 10 and right 29 give width 20. Math.Abs and the minimum of 1 keep
		/// degenerate boxes at least 1 pixel.
		/// </summary>
		private void CreateBitmapMask()
		{
			if ((m_sprite.collisionKind != eSpriteColKind.SPCOL_DIAMOND && m_sprite.collisionKind != eSpriteColKind.SPCOL_DISK) || m_sprite.frames.Count == 0) return;
			if (!IDE.IsMainThread) return;

			m_owner.RequireRender = true;

			int width	= Math.Max(1, Math.Abs(m_sprite.bbox_right  - m_sprite.bbox_left + 1));
			int height	= Math.Max(1, Math.Abs(m_sprite.bbox_bottom - m_sprite.bbox_top + 1));

			if (m_bitmapMask == null || m_bitmapMask.width != width || m_bitmapMask.height != height)
			{
				// The old target is disposed before it is replaced.
				if (m_bitmapMask != null) m_bitmapMask.Dispose();
				m_bitmapMask = TextureManager.CreateRenderTarget(new ImageRef(width, height), RendererTextureFlags.SpriteAny, false);
			}

			// Frames whose composite texture is null are skipped.
			IList<TextureRef> textures = new List<TextureRef>(m_sprite.frames.Count);
			for (int i = 0; i < m_sprite.frames.Count; ++i)
			{
				TextureRef frameTexture = m_sprite.frames[i].adapter<GMSpriteFrameAdapter>().GetCompositeImage().adapter<GMSpriteImageAdapter>().GetTexture();
				if (frameTexture != null)
				{
					var myTexRef = frameTexture.GetActualTexture();
                    if (myTexRef != null)
                    {
                        ImageRef frame2 = myTexRef.ImageRef;
                        // Images with a ref count of zero or below get one extra reference, so
                        // they stay available until Destroy releases it.
                        if (frame2 != null && frame2.RefCount <= 0 && !m_forceLoadedImages.Contains(frame2))
                        {
                            m_forceLoadedImages.Add(frame2);
                            frame2.IncRefCount();
                        }
                    }

					textures.Add(frameTexture);
				}
			}

            // Draws the mask from all the frame textures, then disposes the texture refs obtained
            // from GetTexture.
            var makeMask = new Action(() => { 
                SpriteMaskHelper.TextureByShapeTolerance(textures, m_sprite, m_bitmapMask);

			    foreach (TextureRef frameTexture in textures)
				    frameTexture.Dispose();
            });

            // The mask is built once every texture has loaded, either right here or in the OnLoad
            // of the last texture to arrive. Example: with 3 textures and 2 already loaded,
            // loadedCount reaches 2 here and the third OnLoad makes it 3, which runs makeMask. If
            // no textures were gathered, makeMask never runs.
            int loadedCount = 0;
            int texCount = textures.Count;
			foreach (TextureRef texRef in textures)
			{
			    if (texRef.IsLoaded)
			    {
			        if (++loadedCount >= texCount) makeMask();
			    }
			    else
			    {
			        texRef.OnLoad += (_imgRef) => 
			        { 
                        // The callback detaches itself so it counts only once.
                        texRef.OnLoad.RemoveThis();
			            if (++loadedCount >= texCount) makeMask();
			        };
			    }
			}
		}

        /// <summary>
        /// Always disposes any existing masks. With _recreate false or no frames, the field is left
        /// null; otherwise new empty textures of the sprite's size are allocated.
        /// </summary>
        private void CreatePreciseMaskTextures(bool _recreate)
        {
            if (m_preciseMasks != null)
            {
                foreach (TextureRef preciseMask in m_preciseMasks)
                    preciseMask.Dispose();

                m_preciseMasks = null;
            }
            if (m_sprite.frames.Count == 0 || !_recreate) return;

            // Example: 4 frames with SPCOL_PRECISE_PER_FRAME give 4 masks; SPCOL_PRECISE gives 1.
            m_preciseMasks = new TextureRef[m_sprite.collisionKind == eSpriteColKind.SPCOL_PRECISE_PER_FRAME ? m_sprite.frames.Count : 1];

			for (int i = 0; i < m_preciseMasks.Length; ++i)
			{
				m_preciseMasks[i] = TextureManager.CreateEmpty(new ImageRef(m_sprite.width, m_sprite.height), RendererTextureFlags.SpriteAny);
			}
        }

        /// <summary>
        /// Updates the collision masks for precise collisions.
        /// </summary>
        private void UpdatePreciseCollisionMasks()
        {
            if (m_sprite.collisionKind != eSpriteColKind.SPCOL_PRECISE && m_sprite.collisionKind != eSpriteColKind.SPCOL_PRECISE_PER_FRAME) return;
            if (m_sprite.frames.Count == 0) return;

	        // Number of masks the current kind needs, used below to spot a frame count change in
	        // per-frame mode.
	        var colSize = m_sprite.collisionKind == eSpriteColKind.SPCOL_PRECISE_PER_FRAME ? m_sprite.frames.Count : 1;

			// The textures are reallocated when they are missing, have lost their underlying
			// texture, no longer match the sprite size, or don't match the needed count.
			if (    m_preciseMasks == null
				||	m_preciseMasks[0].GetActualTexture() == null
				||	m_preciseMasks[0].width  != m_sprite.width
				||	m_preciseMasks[0].height != m_sprite.height
				||	colSize != m_preciseMasks.Count())
			{
				CreatePreciseMaskTextures(true);
			}
            
			// Whole-sprite mode merges the alpha of all frames into m_preciseMasks[0], using the
			// collision tolerance and the bbox rectangle.
			if (m_sprite.collisionKind != eSpriteColKind.SPCOL_PRECISE_PER_FRAME)
			{
                IList<TextureRef> textures = new List<TextureRef>(m_sprite.frames.Count);
				for (int i = 0; i < m_sprite.frames.Count; ++i)
				{
					var img = m_sprite.frames[i].adapter<GMSpriteFrameAdapter>().GetCompositeImage();
	                // A frame without a composite image breaks into the debugger and is skipped.
	                if (img == null) { YYDebug.BreakDebugger(); continue; }

					TextureRef frameTexture = img.adapter<GMSpriteImageAdapter>().GetTexture();
					if (frameTexture != null)
					{
						var myTexRef = frameTexture.GetActualTexture();
                        if (myTexRef != null)
                        {
                            ImageRef frame2 = myTexRef.ImageRef;
                            if (frame2 != null && frame2.RefCount <= 0 && !m_forceLoadedImages.Contains(frame2))
                            {
                                m_forceLoadedImages.Add(frame2);
                                frame2.IncRefCount();
                            }
                        }

						textures.Add(frameTexture);
					}
				}

                var makeMask = new Action(() => {

                    SpriteMaskHelper.TextureByMergedAlphaTolerance(
                        textures,
                        m_sprite.collisionTolerance, m_preciseMasks[0],
                        new rect(m_sprite.bbox_left, m_sprite.bbox_top, m_sprite.bbox_right, m_sprite.bbox_bottom)
                    );

                    foreach (TextureRef frameTexture in textures)
                        frameTexture.Dispose();

                });

                // The merge runs only if there is at least one texture and every texture is loaded
                // and the sprite's size. Example: with 3 frames and one still loading, the count
                // is 2, not 3, so nothing is drawn. The refs are disposed, the old mask contents
                // stay, and a later ImageLoaded retries.
                if (textures.Any() && textures.Count(_tex => _tex.IsLoaded && _tex.width == m_sprite.width && _tex.height == m_sprite.height) == textures.Count)
                {
                    makeMask();
                }
                else
                {
                    foreach (TextureRef frameTexture in textures)
                        frameTexture.Dispose();
                }
			}
			else
			{
				// Per-frame mode fills m_preciseMasks[i] from frame i. The indices line up because
				// the check above made the mask count equal the frame count.
				for (int i = 0; i < m_sprite.frames.Count; ++i)
				{
					var img = m_sprite.frames[i].adapter<GMSpriteFrameAdapter>().GetCompositeImage();
	                if (img == null) { YYDebug.BreakDebugger(); continue; }

					TextureRef frameTexture = img.adapter<GMSpriteImageAdapter>().GetTexture();
					if (frameTexture != null)
					{
                        if (frameTexture.IsLoaded)
                        {
                            if (frameTexture.width == m_sprite.width && frameTexture.height == m_sprite.height)
                            {
                                SpriteMaskHelper.TextureByAlphaTolerance(
                                    frameTexture.GetActualTexture(),
                                    m_sprite.collisionTolerance, m_preciseMasks[i],
                                    new rect(m_sprite.bbox_left, m_sprite.bbox_top, m_sprite.bbox_right, m_sprite.bbox_bottom)
                                );
                            }
                            // The frame texture ref is disposed whether or not it was drawn.
                            frameTexture.Dispose();
						}
						else frameTexture.Dispose();
					}
					else YYDebug.BreakDebugger();
				}
			}

            m_owner.RequireRender = true;
        }

		#endregion

		#region Sprite Events

		/// <summary>
		/// Ignored while the mask is hidden and during serialisation. Size and frame changes rebind
		/// the load events and rebuild; kind, tolerance and bbox mode changes reallocate and
		/// refill; bbox edge changes only refill.
		/// </summary>
		private void SpriteOnChange(object _sender, string _property)
        {
            if (!m_enabled || _sender == null || _property == "isSerialising") return;

            switch (_property)
            {
                case "width":
                case "height":
                    ListenToImageLoadEvents();
                    // Allocates new textures only for precise kinds; for any other kind the old
                    // ones are disposed and the field is left null.
                    CreatePreciseMaskTextures(m_sprite.collisionKind == eSpriteColKind.SPCOL_PRECISE || m_sprite.collisionKind == eSpriteColKind.SPCOL_PRECISE_PER_FRAME);
                    UpdatePreciseCollisionMasks();
                    break;

                case "frames":
                    ListenToImageLoadEvents();
                    CreatePreciseMaskTextures(m_sprite.collisionKind == eSpriteColKind.SPCOL_PRECISE || m_sprite.collisionKind == eSpriteColKind.SPCOL_PRECISE_PER_FRAME);
                    UpdatePreciseCollisionMasks();
                    break;

                case "collisionKind":
                case "collisionTolerance":
                case "bboxMode":
                    CreatePreciseMaskTextures(m_sprite.collisionKind == eSpriteColKind.SPCOL_PRECISE || m_sprite.collisionKind == eSpriteColKind.SPCOL_PRECISE_PER_FRAME);
                    UpdatePreciseCollisionMasks();
                    break;

                case "bbox_left":
                case "bbox_right":
                case "bbox_top":
                case "bbox_bottom":
                    UpdatePreciseCollisionMasks();
                    break;
            }

			// Runs after every handled property, including unlisted ones. CreateBitmapMask itself
			// returns early unless the kind is disk or diamond.
			CreateBitmapMask();
            m_owner.RequireRender = true;
        }

		#endregion

		#region Event Handlers

		/// <summary>
		/// Cancels the current bounding box edit and restores the original bounding box.
		/// </summary>
		public override void CancelAction()
        {
            // Only acts while a drag's undo action is open, between MouseDown and MouseUp.
            if (m_undoAction != Guid.Empty)
            {
                UndoManager.CancelUndoableAction(m_undoAction);
                m_undoAction = Guid.Empty;
                m_activeAnchor = Anchor.None;
                m_selectedAnchor = Anchor.None;
                m_changedBbox = false;
                // Puts back the box saved at MouseDown.
                m_sprite.bbox_left = m_startbbox.left;
                m_sprite.bbox_top = m_startbbox.top;
                m_sprite.bbox_right = m_startbbox.right;
                m_sprite.bbox_bottom = m_startbbox.bottom;
                m_owner.RequireRender = true;
            }
        }
        /// <summary>
        /// Handler for a mouse down event on the preview window.
        /// </summary>
        /// <param name="_mousex">The preview window space x position of the mouse.</param>
        /// <param name="_mousey">The preview window space y position of the mouse.</param>
        /// <param name="_buttons">The mouse buttons being held down.</param>
        public override void MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Cleared on each press so that MouseUp only commits drags that change the box.
            m_changedBbox = false;
            if (!m_enabled || !m_allowEdit || m_sprite.bboxMode != eBboxMode.SPBBOXMODE_MANUAL) return;

            // Runs the hover test at the press position to find the anchor under the cursor.
            MouseOver(_mousex, _mousey, _buttons);

            // A press away from every anchor and from the box interior clears the selection.
            if (m_activeAnchor == Anchor.None)
            {
                m_selectedAnchor = Anchor.None;
                return;
            }

            // Any press without the left button clears both anchors.
            if (!_buttons.HasFlag(eMouseButtons.Left))
            {
                m_selectedAnchor = m_activeAnchor = Anchor.None;
                return;
            }

            // An action that is already open is reused instead of starting a second one.
            if (m_undoAction == Guid.Empty)
            {
                m_undoAction = UndoManager.StartUndoableAction("Change collision mask", m_sprite);
            }

            // Starting point for whole-box moves, truncated to whole pixels.
            m_mouseDelta = new ipoint((int)_mousex, (int)_mousey);
            // The hovered anchor becomes the dragged one, and the hover highlight is cleared.
            m_selectedAnchor = m_activeAnchor;
            m_activeAnchor = Anchor.None;
            m_startbbox = new irect(m_sprite.bbox_left, m_sprite.bbox_top, m_sprite.bbox_right, m_sprite.bbox_bottom);
            m_owner.RequireRender = true;
        }

        /// <summary>
        /// Handler for a mouse move event on the preview window.
        /// </summary>
        /// <param name="_mousex">The preview window space x position of the mouse.</param>
        /// <param name="_mousey">The preview window space y position of the mouse.</param>
        /// <param name="_buttons">The mouse buttons being held down.</param>
        public override void MouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Reset on each call and recomputed below.
            m_bMouseInputFocus = false;
            if (!m_enabled || !m_allowEdit || m_sprite.bboxMode != eBboxMode.SPBBOXMODE_MANUAL) return;

            if (m_selectedAnchor == Anchor.None)
            {
                // The hit square's size in sprite pixels is the styled size divided by zoom, with
                // a minimum of 1 when zoom is 1 or more. Example: AnchorSize 8, AnchorPadding 4
                // and zoom 4 give size 2, padding 1 and offset 1.5. At zoom 0.5 the size is max(8,
                // 16) = 16.
                float zoom = GetZoom();
                float iZoom = 1.0f / zoom;
                float size = Math.Max(zoom < 1 ? AnchorSize : 1, AnchorSize * iZoom);
                float padding = Math.Max(zoom < 1 ? AnchorPadding : 1, AnchorPadding * iZoom);

                // Half-width of the hit square around each corner: half the size plus half the
                // padding.
                float offset = size * 0.5f + padding * 0.5f;

                float bx = m_sprite.bbox_left;
                float by = m_sprite.bbox_top;
                // bw and bh are the exclusive right and bottom edges, because the bbox values name
                // inclusive pixels.
                float bw = m_sprite.bbox_right + 1;
                float bh = m_sprite.bbox_bottom + 1;

                // Top left
                if (_mousex > bx - offset && _mousey > by - offset && _mousex <= bx + offset && _mousey < by + offset)
                {
                    m_activeAnchor = Anchor.TopLeft;
                    m_owner.RequireRender = true;
                }
                    // Top right
                else if (_mousex > bw - offset && _mousey > by - offset && _mousex <= bw + offset && _mousey < by + offset)
                {
                    m_activeAnchor = Anchor.TopRight;
                    m_owner.RequireRender = true;
                }
                    // Bottom left
                else if (_mousex > bx - offset && _mousey > bh - offset && _mousex <= bx + offset && _mousey < bh + offset)
                {
                    m_activeAnchor = Anchor.BottomLeft;
                    m_owner.RequireRender = true;
                }
                    // Bottom right
                else if (_mousex > bw - offset && _mousey > bh - offset && _mousex <= bw + offset && _mousey < bh + offset)
                {
                    m_activeAnchor = Anchor.BottomRight;
                    m_owner.RequireRender = true;
                }
                    // Full move
                else if (_mousex > bx && _mousey > by && _mousex < bw && _mousey < bh)
                {
                    m_bMouseInputFocus = true;
                    if (_buttons.HasFlag(eMouseButtons.Left))
                    {
                        m_activeAnchor = Anchor.All;
                        m_owner.RequireRender = true;
                    }
                    else if (m_activeAnchor != Anchor.None)
                    {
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
                // Corner drags move the two edges that meet at that corner to the truncated mouse
                // pixel. The change is flagged only when a value really differs.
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

                    // Shifts all four edges by the whole-pixel offset since the last position,
                    // then stores the new position so the next move is relative to it. Example:
                    // from (10,10) to (13,9), left and right gain 3, and top and bottom lose 1.
                    case Anchor.All:
                        if (m_mouseDelta == null) return;

                        var move = new ipoint(_mousex, _mousey);
                        var diff = move - m_mouseDelta;
                        // With no whole-pixel movement it returns early, skipping FlipBbox and the
                        // redraw.
                        if (diff.x == 0 && diff.y == 0) return;

                        m_changedBbox = true;
                        m_sprite.bbox_left += diff.x;
                        m_sprite.bbox_top += diff.y;
                        m_sprite.bbox_right += diff.x;
                        m_sprite.bbox_bottom += diff.y;

                        m_mouseDelta = move;
                        break;
                }

                // Keeps left ≤ right and top ≤ bottom when a corner is dragged past the opposite
                // edge.
                FlipBbox();
                m_owner.RequireRender = true;
            }
        }

        /// <summary>
        /// Handler for a mouse up event on the preview window.
        /// </summary>
        /// <param name="_mousex">The preview window space x position of the mouse.</param>
        /// <param name="_mousey">The preview window space y position of the mouse.</param>
        /// <param name="_buttons">The mouse buttons being held down.</param>
        public override void MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Uses the same gating as MouseDown.
            if (!m_enabled || !m_allowEdit || m_sprite.bboxMode != eBboxMode.SPBBOXMODE_MANUAL) return;

            m_activeAnchor = Anchor.None;
            m_selectedAnchor = Anchor.None;
            m_owner.RequireRender = true;

            // Commits the undo action if the box changed and cancels it otherwise; either way it
            // is closed.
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

        #endregion

        #region Render

		/// <summary>
		/// Renders the masks in a given GUI content area.
		/// </summary>
		/// <param name="_deltatime">The time since the last frame.</param>
		/// <param name="_contentarea">The content area to render within.</param>
		public override void OnRender(TimeSpan _deltatime, rect _contentarea)
        {
            if (!m_enabled) return;
            
			switch (m_sprite.collisionKind)
			{
				case eSpriteColKind.SPCOL_PRECISE:
					// The precise mask covers the whole sprite, so it is drawn at the content
					// area's top-left.
					if (m_preciseMasks != null) Scene.DrawTexturedQuad(m_preciseMasks[0], new point(_contentarea.left, _contentarea.top), MaskColour);
					break;

				case eSpriteColKind.SPCOL_PRECISE_PER_FRAME:
                    // A frame index of -1 or past the last mask draws nothing and also skips the
                    // box drawing below.
                    int idx = GetCurrentFrame();
					if (idx == -1 || m_preciseMasks.Length <= idx) return;

					Scene.DrawTexturedQuad(m_preciseMasks[idx], new point(_contentarea.left, _contentarea.top), MaskColour);
					break;

				case eSpriteColKind.SPCOL_DISK:
				case eSpriteColKind.SPCOL_DIAMOND:
					// The shape mask is built lazily and drawn at the bbox's top-left, because the
					// texture is bbox-sized.
					if (m_bitmapMask == null) CreateBitmapMask();
					Scene.DrawTexturedQuad(m_bitmapMask, new point(m_sprite.bbox_left, m_sprite.bbox_top), MaskColour);

					RenderAnchorPoints();
					break;
			}

			// The box quad is always drawn for rectangle and ellipse, and for the precise kinds
			// only in manual bbox mode. Disk and diamond return at the switch, since they drew
			// their anchors above.
			if (    m_sprite.collisionKind != eSpriteColKind.SPCOL_RECTANGLE
				&&	m_sprite.collisionKind != eSpriteColKind.SPCOL_ELLIPSE
				&&	m_sprite.bboxMode != eBboxMode.SPBBOXMODE_MANUAL) return;

			switch (m_sprite.collisionKind)
			{
				case eSpriteColKind.SPCOL_PRECISE:
				case eSpriteColKind.SPCOL_ELLIPSE:
				case eSpriteColKind.SPCOL_PRECISE_PER_FRAME:
				case eSpriteColKind.SPCOL_RECTANGLE:
					break;
				default:
					return;
			}

			Scene.DrawQuad(
				m_sprite.bbox_left,
				m_sprite.bbox_top,
				m_sprite.bbox_right  - m_sprite.bbox_left + 1,
				m_sprite.bbox_bottom - m_sprite.bbox_top  + 1,
				MaskColour
			);

    		RenderAnchorPoints();
        }

        /// <summary>
        /// Anchors are drawn only while editing a manual box. The size uses the same zoom formula
        /// as MouseOver, but the offset leaves out the padding, so the hit area reaches half the
        /// padding beyond each drawn square.
        /// </summary>
        private void RenderAnchorPoints()
        {
	        if (!m_allowEdit || m_sprite.bboxMode != eBboxMode.SPBBOXMODE_MANUAL) return;

			float zoom = GetZoom();
	        float iZoom = 1.0f / zoom;
	        float size = Math.Max(zoom < 1 ? AnchorSize : 1, AnchorSize * iZoom);

	        float offset = size * 0.5f;

	        float bx = m_sprite.bbox_left;
	        float by = m_sprite.bbox_top;
	        float bw = m_sprite.bbox_right + 1;
	        float bh = m_sprite.bbox_bottom + 1;

	        var builder = new PrimitiveBuilder(ePrimType.QUADS, null, VertexFormat.Standard2D_NoTexture, 24, "MaskEditor::DrawAnchors");
	        // Each corner's colour is the selected colour if it is being dragged, the active
	        // colour if it is hovered, and the normal colour otherwise.
	        if (m_selectedAnchor != Anchor.All)
	        {
		        Scene.DrawQuad(bw - offset, bh - offset, size, size, m_selectedAnchor == Anchor.BottomRight ? SelectedAnchorColour : (m_activeAnchor == Anchor.BottomRight ? ActiveAnchorColour : AnchorColour), builder);
		        Scene.DrawQuad(bx - offset, bh - offset, size, size, m_selectedAnchor == Anchor.BottomLeft  ? SelectedAnchorColour : (m_activeAnchor == Anchor.BottomLeft  ? ActiveAnchorColour : AnchorColour), builder);
		        Scene.DrawQuad(bw - offset, by - offset, size, size, m_selectedAnchor == Anchor.TopRight    ? SelectedAnchorColour : (m_activeAnchor == Anchor.TopRight    ? ActiveAnchorColour : AnchorColour), builder);
		        Scene.DrawQuad(bx - offset, by - offset, size, size, m_selectedAnchor == Anchor.TopLeft     ? SelectedAnchorColour : (m_activeAnchor == Anchor.TopLeft     ? ActiveAnchorColour : AnchorColour), builder);
	        }
	        else
	        {
				// During a whole-box move, all four corners use the active colour.
				Scene.DrawQuad(bx - offset, by - offset, size, size, ActiveAnchorColour, builder);
				Scene.DrawQuad(bw - offset, by - offset, size, size, ActiveAnchorColour, builder);
				Scene.DrawQuad(bx - offset, bh - offset, size, size, ActiveAnchorColour, builder);
				Scene.DrawQuad(bw - offset, bh - offset, size, size, ActiveAnchorColour, builder);
	        }
	        builder.End(true);
		}
		#endregion

		#region Anchors

		/// <summary>
		/// None means no anchor; All means the whole box is being moved.
		/// </summary>
		private enum Anchor
        {
            None,
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
            All
        }

        /// <summary>
        /// Swapping edges also mirrors the dragged anchor, so the drag stays on the same physical
        /// corner. Example: dragging TopLeft until left is 20 and right is 15 swaps them to 15 and
        /// 20, and the anchor becomes TopRight, so later moves set bbox_right. If both checks
        /// apply, TopLeft becomes BottomRight.
        /// </summary>
        private void FlipBbox()
        {
            if (m_sprite.bbox_left > m_sprite.bbox_right)
            {
                int swap = m_sprite.bbox_left;
                m_sprite.bbox_left = m_sprite.bbox_right;
                m_sprite.bbox_right = swap;

                switch (m_selectedAnchor)
                {
                    case Anchor.TopLeft: m_selectedAnchor = Anchor.TopRight; break;
                    case Anchor.TopRight: m_selectedAnchor = Anchor.TopLeft; break;
                    case Anchor.BottomLeft: m_selectedAnchor =Anchor.BottomRight; break;
                    case Anchor.BottomRight: m_selectedAnchor = Anchor.BottomLeft; break;
                }
            }

            if (m_sprite.bbox_top > m_sprite.bbox_bottom)
            {
                int swap = m_sprite.bbox_top;
                m_sprite.bbox_top = m_sprite.bbox_bottom;
                m_sprite.bbox_bottom = swap;

                switch (m_selectedAnchor)
                {
                    case Anchor.TopLeft: m_selectedAnchor = Anchor.BottomLeft; break;
                    case Anchor.TopRight: m_selectedAnchor = Anchor.BottomRight; break;
                    case Anchor.BottomLeft: m_selectedAnchor = Anchor.TopLeft; break;
                    case Anchor.BottomRight: m_selectedAnchor = Anchor.TopRight; break;
                }
            }
        }
        #endregion

        #region CSS

        /// <summary>
        /// AnchorSize and AnchorPadding are treated as on-screen sizes; MouseOver and
        /// RenderAnchorPoints divide them by zoom.
        /// </summary>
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

        #endregion

        /// <summary>
        /// Releases the shape mask, detaches the image load handlers, lowers once each ref count
        /// this addon raised, and disposes the non-null precise masks.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

			if (m_bitmapMask != null)
			{
				m_bitmapMask.Dispose();
				m_bitmapMask = null;
			}
            // Remove image load events
            RemoveImageLoad();

            foreach (var item in m_forceLoadedImages)
            {
                item.DecRefCount();
            }

            if (m_preciseMasks == null) return;

			foreach (TextureRef preciseMask in m_preciseMasks.Where(_t => _t != null))
				preciseMask.Dispose();

	        // With more than 100 masks, it also releases the destroyed textures and forces a
	        // garbage collection. A failure is logged and not rethrown. The field is set to null
	        // only in this branch.
	        if (m_preciseMasks.Length > 100)
	        {
		        try
		        {
			        TextureManager.DestroyReleasedTextures();
			        GC.Collect();
		        }
		        catch
		        {
			        Log.WriteLine(eLog.Developer, "Revise mask addon release.");
		        }
				m_preciseMasks = null;
	        }
        }

        public delegate void ToggleStateChanged(bool _enabled);
        /// <summary>
        /// Raised by Toggle with the new visibility.
        /// </summary>
        public WeakEvent<ToggleStateChanged> OnToggleChanged;
    }
}
