/*
 * Draws a crosshair around a sprite's origin on a preview and lets the user drag the origin with
 * the left mouse button as one undoable action. MouseDown opens the undo action and saves the
 * starting origin, MouseOver writes the pointer position to the sprite while the drag is active,
 * and MouseUp closes the action. CancelAction instead cancels the action and writes the saved
 * origin back. The drawn position comes from m_x and m_y, which follow the sprite through its
 * OnChange event rather than the mouse handlers.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins.SpriteEditor.Addons
{
    /// <summary>
    /// Adds an origin marker for the provided sprite.
    /// </summary>
    internal class SpritePreviewOriginAddon : SpritePreviewAddon
    {
        /// <summary>
        /// Length in pixels of each one-pixel-thick arm of the crosshair.
        /// </summary>
        private const int LENGTH = 4;

        /// <summary>
        /// Guid.Empty means no drag is open, which is what CancelAction checks before undoing
        /// anything.
        /// </summary>
        private Guid m_undoAction;
        private bool m_hasClicked;
        /// <summary>
        /// Cached origin used for drawing, kept in step with the sprite by SpriteChange.
        /// </summary>
        private int m_x;
        private int m_y;
        /// <summary>
        /// Origin as it was when the drag began, restored by CancelAction.
        /// </summary>
        private int m_startx;
        private int m_starty;

        /// <summary>
        /// Gets or sets the colour used to draw the origin marker.
        /// </summary>
        [CSS("marker_colour", "The origin marker colour.", eCSSMode.Control)]
        public Colour Colour { get; set; }

        /// <summary>
        /// Gets or sets the colour used to draw an out of bounds pixel.
        /// </summary>
        [CSS("outofbounds_colour", "The origin marker colour.", eCSSMode.Control)]
        public Colour OutOfBoundsColor { get; set; }

        /// <summary>
        /// Creates a new origin addon on the given window.
        /// </summary>
        public SpritePreviewOriginAddon(Window _window, GUIBase _owner, SpriteEditorModule _module, GMSprite_Controller _sprite)
            : base(_window, _owner, _module, _sprite)
        {
            Colour = Colour.Black;
            StyleName = "origin_marker_style";
            // The cached values are seeded here because no change event has fired yet.
            _sprite.OnChange += SpriteChange;
            m_x = _sprite.xorig;
            m_y = _sprite.yorig;
        }

        private void SpriteChange(object _sender, string _propertyname)
        {
            // Changes to any other sprite property are ignored.
            if (_propertyname == "xorig")
            {
                m_x = m_sprite.xorig;
                RequireRender();
            }
            else if (_propertyname == "yorig")
            {
                m_y = m_sprite.yorig;
                RequireRender();
            }
        }

        /// <summary>
        /// Cancels the current action being performed.
        /// </summary>
        public override void CancelAction()
        {
            if (m_undoAction != Guid.Empty)
            {
                m_hasClicked = false;
                UndoManager.CancelUndoableAction(m_undoAction);
                m_undoAction = Guid.Empty;
                m_sprite.xorig = m_startx;
                m_sprite.yorig = m_starty;
            }
        }

        /// <summary>
        /// Called when the mouse is clicked down on the window.
        /// </summary>
        public override bool MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (!_buttons.HasFlag(eMouseButtons.Left))
                return false;
            // The old origin is saved before the mouse position is written, so a cancel can put it
            // back.
            m_undoAction = UndoManager.StartUndoableAction("Changed sprite origin", m_sprite, null);
            m_hasClicked = true;
            m_startx = m_sprite.xorig;
            m_starty = m_sprite.yorig;
            // The cast truncates toward zero, so 3.7 becomes 3 and -0.5 becomes 0.
            m_sprite.xorig = (int)_mousex;
            m_sprite.yorig = (int)_mousey;
            RequireRender();
            return true;
        }

        /// <summary>
        /// Called when the mouse is moved over the window.
        /// </summary>
        public override void MouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Movement with no left press in progress does nothing.
            if (!m_hasClicked)
                return;
            m_sprite.xorig = (int)_mousex;
            m_sprite.yorig = (int)_mousey;
        }

        /// <summary>
        /// Called when the mouse is released.
        /// </summary>
        public override void MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // A release of any button ends the drag, and a release without a prior left press does
            // nothing.
            if (m_hasClicked)
            {
                UndoManager.EndUndoableAction(m_undoAction);
                m_undoAction = Guid.Empty;
                RequireRender();
                m_hasClicked = false;
            }
        }

        /// <summary>
        /// Called to render the addon.
        /// </summary>
        public override void OnRender(TimeSpan _deltatime, rect _contentarea, TextureRef _currentFrame)
        {
            // get the colour 
            Colour col = OutOfBoundsColor;
            // With no frame, or an origin outside the frame, the marker keeps OutOfBoundsColor.
            if (_currentFrame != null && m_x > -1 && m_y > -1 && m_x < _currentFrame.width && m_y < _currentFrame.height)
            {
                // get the pixel under the origin
                uint pixel = _currentFrame.GetActualTexture().ImageRef.Raw[m_x + m_y * _currentFrame.width];
                // Alpha is taken from the top byte, with red, green and blue in the bytes at
                // shifts 16, 8 and 0.
                byte a = (byte)(pixel >> 24);
                if (a != 0)
                {
                    // An opaque pixel gets its inverse at alpha 180, so channels (200,50,0) draw
                    // as (55,205,255) to stand out against it.
                    col = new Colour(255 - (byte)(pixel >> 16), 255 - (byte)(pixel >> 8), 255 - (byte)pixel, 180);
                }
                else
                {
                    // A fully transparent pixel uses the configured marker Colour instead.
                    col = Colour;
                }
            }
            // 24 vertices are four arms of two triangles with three vertices each.
            PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, 24, "SpritePreviewAddon:Origin");
            // draw 4 cross hairs around the origin
            builder.Position(m_x, m_y); builder.Colour(col);
            // These six vertices form the top arm covering x..x+1 by y-LENGTH..y, and the later
            // groups form the right, bottom and left arms in turn, leaving the origin pixel itself
            // uncovered.
            builder.Position(m_x + 1, m_y); builder.Colour(col);
            builder.Position(m_x, m_y - LENGTH); builder.Colour(col);
            builder.Position(m_x + 1, m_y); builder.Colour(col);
            builder.Position(m_x, m_y - LENGTH); builder.Colour(col);
            builder.Position(m_x + 1, m_y - LENGTH); builder.Colour(col);
            // Right arm, covering x+1..x+1+LENGTH by y..y+1.
            builder.Position(m_x + 1, m_y); builder.Colour(col);
            builder.Position(m_x + 1, m_y + 1); builder.Colour(col);
            builder.Position(m_x + 1 + LENGTH, m_y); builder.Colour(col);
            builder.Position(m_x + 1, m_y + 1); builder.Colour(col);
            builder.Position(m_x + 1 + LENGTH, m_y); builder.Colour(col);
            builder.Position(m_x + 1 + LENGTH, m_y + 1); builder.Colour(col);
            // Bottom arm, covering x..x+1 by y+1..y+1+LENGTH.
            builder.Position(m_x, m_y + 1); builder.Colour(col);
            builder.Position(m_x + 1, m_y + 1); builder.Colour(col);
            builder.Position(m_x, m_y + 1 + LENGTH); builder.Colour(col);
            builder.Position(m_x + 1, m_y + 1); builder.Colour(col);
            builder.Position(m_x, m_y + 1 + LENGTH); builder.Colour(col);
            builder.Position(m_x + 1, m_y + 1 + LENGTH); builder.Colour(col);
            // Left arm, covering x-LENGTH..x by y..y+1.
            builder.Position(m_x, m_y); builder.Colour(col);
            builder.Position(m_x, m_y + 1); builder.Colour(col);
            builder.Position(m_x - LENGTH, m_y); builder.Colour(col);
            builder.Position(m_x, m_y + 1); builder.Colour(col);
            builder.Position(m_x - LENGTH, m_y); builder.Colour(col);
            builder.Position(m_x - LENGTH, m_y + 1); builder.Colour(col);
            builder.End(true);
        }
    }
}
