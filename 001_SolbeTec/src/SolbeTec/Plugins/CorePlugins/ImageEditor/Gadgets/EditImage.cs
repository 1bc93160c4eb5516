/*
 * Acts as a gallery frame used as the image editor canvas, drawing layers in a fixed order. First
 * comes a stack of textures, each tinted by its own colour. Then comes an optional selection
 * overlay shifted by an offset. Last comes either the brush texture centred on the brush position
 * or a one-pixel red marker. SetTextureList, SetSelectionTexture and SetSelectionOffset request a
 * redraw, while the brush and preview setters only store values that take effect on the next
 * render. Brush drawing clips the brush rectangle and its source region together against the
 * content area's width and height.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets
{
    /// <summary>
    /// One canvas layer: the texture, the tint passed to its draw call, and a depth value.
    /// </summary>
    internal class TextureColourPair {
        public TextureRef m_texture;
        public Colour m_colour;
        public int m_depth;

        public TextureColourPair(TextureRef _tex, Colour _colour, int _depth)
        {
            m_texture = _tex;
            m_colour = _colour;
            m_depth = _depth;
        }
    }

    // Overload GalleryFrame to facilitate editing a single texture...

    internal class EditImage : GalleryFrame
    {
        private ipoint m_selectionOffset = new ipoint(0, 0);
        private ipoint m_brushPos = new ipoint(0, 0);
        private bool m_bShowBrush = true;
        private IList<TextureColourPair> m_textureList;
        private static TextureRef m_previewTex;
        private TextureRef m_selectionTex;
        private TextureRef m_brushTex;
        private Colour m_brushColour;

        /// <summary>
        /// Replaces any layer list with a single untinted (white) layer at depth 0.
        /// </summary>
        public override void SetTexture(TextureRef _tex){
            m_textureList = new List<TextureColourPair>(1);
            m_textureList.Add(new TextureColourPair(_tex, Colour.White, 0));
        }

        /// <summary>
        /// Keeps the caller's list itself, not a copy, so later changes to that list appear on the
        /// next render.
        /// </summary>
        public void SetTextureList(IList<TextureColourPair> _texList)
        {
            m_textureList = _texList;
            RequireRender = true;
        }

        /// <summary>
        /// False both before any texture is set and when the list is empty.
        /// </summary>
        public bool HasTexture() {
            return m_textureList != null && m_textureList.Count > 0;
        }

        protected override void RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            if (m_textureList != null){
                // Layers are drawn in list order, so later entries paint over earlier ones;
                // entries whose texture is null or has no actual texture behind it are skipped.
                foreach (TextureColourPair pair in m_textureList)
                {
                    TextureRef tex = pair.m_texture;
                    if (tex != null && tex.GetActualTexture() != null)
                    {
                        Scene.DrawTexturedQuadRegion(tex, _contentArea, new rect(0, 0, tex.width, tex.height, false), pair.m_colour);
                    }
                }
            }

            if (m_selectionTex != null)
            {
                // The overlay keeps the content area's size but is placed at the selection offset
                // rather than at the content area's origin.
                rect selDrawRect = new rect(m_selectionOffset.x, m_selectionOffset.y, _contentArea.w, _contentArea.h);
                Scene.DrawTexturedQuadRegion(m_selectionTex, selDrawRect,
                    new rect(0, 0, m_selectionTex.width, m_selectionTex.height, false));
            }

            if (m_bShowBrush)
            {
                DrawBrush(_contentArea);
            }
            else
            {
                // With the brush hidden, a one-pixel red box marks the brush position, but only
                // when that position lies within 0..w-1 and 0..h-1 of the content area.
                if (m_brushPos.x >= 0 &&
                    m_brushPos.x < (int)_contentArea.w &&
                    m_brushPos.y >= 0 &&
                    m_brushPos.y < (int)_contentArea.h)
                {
                    DrawBox(m_brushPos.x, m_brushPos.y, m_brushPos.x + 1, m_brushPos.y + 1, Colour.Red);
                }
            }
        }

        /// <summary>
        /// Centres the brush texture on m_brushPos and trims whatever falls outside the content
        /// area from both the draw and the source rectangles, so the visible part keeps its scale.
        /// </summary>
        private void DrawBrush(rect _contentArea)
        {
            if (m_brushTex != null)
            {
                var bw = m_brushTex.width;
                var bh = m_brushTex.height;
                // Half size is taken by shifting; e.g. an 8-pixel brush at x 2 starts at -2 and
                // ends at 6.
                int br_x0 = m_brushPos.x - (bw >> 1);
                int br_y0 = m_brushPos.y - (bh >> 1);
                int br_x1 = br_x0 + bw;
                int br_y1 = br_y0 + bh;
                int src_x0 = 0;
                int src_y0 = 0;
                int src_x1 = bw;
                int src_y1 = bh;
                if (br_x0 < 0)
                {
                    // Continuing the example, x0 of -2 moves the source start to 2 and the draw
                    // start to 0, so source 2..8 maps onto 0..6 without stretching.
                    src_x0 -= br_x0;
                    br_x0 = 0;
                }
                if (br_y0 < 0)
                {
                    src_y0 -= br_y0;
                    br_y0 = 0;
                }
                // Any overhang past the right or bottom edge is cut from the end of the source by
                // the same amount.
                int over_x = br_x1 - (int)_contentArea.w;
                int over_y = br_y1 - (int)_contentArea.h;
                if (over_x > 0)
                {
                    src_x1 -= over_x;
                    br_x1 = (int)_contentArea.w;
                }
                if (over_y > 0)
                {
                    src_y1 -= over_y;
                    br_y1 = (int)_contentArea.h;
                }

                // These rectangles are built from corner coordinates; a brush lying entirely
                // outside leaves zero or negative width or height, and nothing is drawn.
                var br_draw = new rect(br_x0, br_y0, br_x1, br_y1, false);
                if (br_draw.w > 0 && br_draw.h > 0)
                {
                    var src_in = new rect(src_x0, src_y0, src_x1, src_y1, false);
                    Scene.DrawTexturedQuadRegion(m_brushTex, br_draw, src_in, m_brushColour);
                }
            }
        }

        private void DrawBox(float x0, float y0, float x1, float y1, Colour c1)
        {
            // Draws nothing unless the parent has a layout.
            var panel = (GUIStyle)parent;
            if (panel == null || panel.Layout == null)
            {
                return;
            }
            float aspectScale = panel.Layout.ClipScale;
            // The last argument is 1 divided by the layout's clip scale; a zero or negative scale
            // skips the draw instead of dividing by it.
            if (aspectScale > 0)
            {
                Scene.DrawBox(x0, y0, x1 - x0, y1 - y0, c1, null, 1.0f/aspectScale);
            }
        }

        public void SetPreviewTexture(TextureRef _previewTex)
        {
            m_previewTex = _previewTex;
        }

        public void SetBrushTexture(TextureRef _brushTex)
        {
            m_brushTex = _brushTex;
        }

        public void SetBrushPos(int _px, int _py)
        {
            m_brushPos.x = _px;
            m_brushPos.y = _py;
        }

        /// <summary>
        /// The colour tints the brush texture in DrawBrush; hiding the brush switches RenderEvent
        /// to the red marker.
        /// </summary>
        public void ShowBrush(bool _bShow, Colour _brushColour)
        {
            m_bShowBrush = _bShow;
            m_brushColour = _brushColour;
        }

        public void SetSelectionTexture(TextureRef _selTex)
        {
            m_selectionTex = _selTex;
            RequireRender = true;
        }

        public EditImage()
            : base(null) {}

        internal void SetSelectionOffset(ipoint _offset)
        {
            m_selectionOffset = _offset;
            RequireRender = true;
        }
    }
}
