using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using Core.CoreOS.Input;
using SolbeTec.Resources;
using SolbeTec.Sequences.Render;
using SolbeTec.GUI.Layout;
using Core.CoreOS.Graphics;
using System.Xml;

namespace SolbeTec.GUI.Gadgets.Sprite
{
    public class GalleryFrame : GUIBase, IGadget
    {
        protected TextureRef m_texture;
        private bool m_selected;
        private GUIStyle m_highlightFrame = new GUIStyle();
        protected point m_grabPoint = new point();
        private Button m_deleteButton = new Button();
        public readonly GMSprite OwnerSprite;
        private GMSpriteVector m_vector;
        public static TextureRef BackgroundTexture = null;

        /// <summary>
        /// Public getter/setter for the selected state of the Gallery Frame - changing it requests a re-render
        /// </summary>
        public bool Selected
        {
            get { return m_selected; }
            set { if (m_selected != value) { m_selected = value; RequireRender = true; } }
        }

        public Button DeleteButton
        {
            get => m_deleteButton;
        }
        /// <summary>
        /// Constructor - initialises the default style
        /// </summary>
        public GalleryFrame()
        {
            this.Initialise("gallery_frame_style");
        }

        public GalleryFrame(GMSprite _sprite)
        {
            OwnerSprite = _sprite;
            this.Initialise("gallery_frame_style");
        }

        /// <summary>
        /// Prepares various callbacks and initialises the style
        /// </summary>
        /// <param name="_styleName">String name of the style to used when coming up with the margins</param>
        private void Initialise(string _styleName)
        {
            this.StyleName = _styleName;

            this.OnRender.DoEveryTime(RenderEvent);
            this.OnDragRender.DoEveryTime(DragRenderEvent);
            this.OnMouseDown.DoEveryTime(MouseDownEvent);
            this.OnKeyDown.DoEveryTime(KeyDownEvent);

            /// Style for the highlighted frame
            this.m_highlightFrame.StyleName = "timeline_frame_highlight";

            this.m_deleteButton.StyleName = "ie_gallery_delete_button";
            // The delete button is kept out of the layout flow so it does not move the frame's
            // content.
            this.m_deleteButton.AcceptsFlow = false;
            this.AddGadget(this.m_deleteButton);
            // The delete button is added as a child but starts out disabled.
            this.m_deleteButton.RequestDisabled = true;
        }

        /// <summary>
        /// Cleans up created objects
        /// </summary>
        public override void Destroy()
        {
            m_highlightFrame.Destroy();

            // The frame owns its texture and disposes of it here.
            if (m_texture != null)
            {
                ((IDisposable)m_texture).Dispose();
            }

            base.Destroy();
        }

        public static float BackgroundTexScale = 1.0f;

        public virtual void SetVector(GMSpriteVector _vector)
        {
            if (m_vector != _vector)
            {
                // Passing null releases any texture the frame holds before the vector takes its
                // place.
                SetTexture(null);
                m_vector = _vector;
                RequireRender = true;
            }
        }

        /// <summary>
        /// Sets the texture ref use to render this frame
        /// </summary>
        /// <param name="_tex"></param>
        public virtual void SetTexture(TextureRef _tex)
        {
            // Setting a texture always clears the vector, even when the same texture is passed in
            // again, so a frame never holds both.
            m_vector = null;

            if ((m_texture != _tex))
            {
                // The frame disposes of the texture it held before, so it owns the texture it is
                // given. Callers must not dispose of a texture after passing it in.
                if (m_texture != null)
                {
                    ((IDisposable)m_texture).Dispose();
                }

                m_texture = _tex;
                RequireRender = true;
            }
        }

        protected virtual void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The grab point is stored in child space. DragRenderEvent scales it back up to screen
            // pixels.
            Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);

            this.m_grabPoint.x = _mousex;
            this.m_grabPoint.y = _mousey;
        }

        /// <summary>
        /// Check for arrow key pushes so that that can change the selected frame if issued to one of the frames
        /// </summary>
        /// <param name="_key">Key input</param>
        /// <param name="_scanCode">Scancode for key</param>
        /// <param name="_modifiers">Any key modifiers (e.g. alt/ctrl)</param>
        /// <param name="_repeat">True if this is a repeated key press generated by windows.</param>
        /// <returns>True if the gadgets should stop processing this message, false if the message should contintue to the next frame on the gadget stack</returns>
        protected virtual bool KeyDownEvent(global::Core.CoreOS.Input.Key _key, global::Core.CoreOS.Input.Scancode _scanCode, global::Core.CoreOS.Input.KeyModifiers _modifiers, bool _repeat)
        {
            if (_key == global::Core.CoreOS.Input.Key.Right || _key == global::Core.CoreOS.Input.Key.Left)
            {
                // The gallery panel is found by walking up the parents, so a frame nested at any
                // depth can move the gallery selection.
                GUIBase p = parent;
                while (p != null && !(p is ImageGalleryPanel)) p = p.parent;
                ImageGalleryPanel imgp = p as ImageGalleryPanel;

                if (imgp != null)
                {
                    ImageGallery imgg = imgp.ImageGallery;
                    if (imgg != null && imgg.AcceptArrowKeys)
                    {
                        // The selection is moved by one frame to the left or right. Any range
                        // checking is left to SelectFrame.
                        int selFrame = (_key == global::Core.CoreOS.Input.Key.Left) ? imgg.SelectedFrame - 1 : imgg.SelectedFrame + 1;

                        imgg.SelectFrame(selFrame, false);
                    }
                }
            }

            // Returning false lets the key continue on to the next gadget, even after it has been
            // handled.
            return false;
        }

        /// <summary>
        /// Draws the frame at the mouse position plus any grab delta when dragging started
        /// </summary>
        /// <param name="_deltatime">Time in seconds of the current frame</param>
        /// <param name="_contentArea">Space within the frame for content</param>
        protected virtual void DragRenderEvent(TimeSpan _deltatime, rect _contentArea, GUIBase _dropTargetGadget)
        {
            // Nothing is drawn while the drag is not over a drop target.
            if (_dropTargetGadget == null)
            {
                return;
            }

            float renderWidth = this.AbsoluteContentRect.w;
            float renderHeight = this.AbsoluteContentRect.h;
            // The grab point was stored in child space, so it is multiplied by the absolute scale
            // to convert it back to screen pixels. This keeps the spot that was grabbed under the
            // cursor.
            float x = _contentArea.x - this.m_grabPoint.x * this.Layout.AbsoluteScale;
            float y = _contentArea.y - this.m_grabPoint.y * this.Layout.AbsoluteScale;
            rect tempArea = new rect(x, y, renderWidth, renderHeight);

            if (m_texture != null)
            {
                // 0x80 in the alpha byte draws the dragged texture at about half opacity.
                SolbeTec.Graphics.Scene.DrawTexturedQuadRegion(m_texture, tempArea, new rect(0.0f, 0.0f, (float)m_texture.width, (float)m_texture.height), new Colour(0x80FFFFFFu));
            }
            else if (m_vector != null && m_vector.shape != null)
            {
                GMShape shape = m_vector.shape;
                GMShapeAdapter adapter = shape.adapter<GMShapeAdapter>();

                ShapeRenderer.DrawShape(shape, adapter.GetUniformViewMatrix(x, y, renderWidth, renderHeight), new ColorTransform());
            }
        }

        /// <summary>
        /// Draws the frame
        /// </summary>
        /// <param name="_deltatime">Time in seconds of the current frame</param>
        /// <param name="_contentArea">Space within the frame for content</param>
        protected virtual void RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            //// highlight
            if (Selected == true)
            {
                // The highlight frame extends outward by the margins so that it surrounds the
                // content area. The left edge is pulled out one extra pixel.
                float t_left = this.MarginLeft.ToPixels(this) - 1.0f;
                float t_right = this.MarginRight.ToPixels(this) + 0.0f;
                float t_top = this.MarginTop.ToPixels(this) + 0.0f;
                float t_bottom = this.MarginBottom.ToPixels(this) + 0.0f;
                this.m_highlightFrame.Frame.RenderFrame(_contentArea.x - t_left, _contentArea.y - t_top, _contentArea.w + (t_left + t_right), _contentArea.h + (t_top + t_bottom), Colour.White, DPIPixelToScreenConversion);
            }
            /// Draw the background transparency grid...
            if (_contentArea.w > 0.0f)
            {
                // This is the ratio of the layout content width to the width of the area being
                // drawn. The UV rectangle is widened by it, so the grid keeps its scale when the
                // draw area changes. It is skipped when the width is zero to avoid dividing by
                // zero.
                float texScale = this.AbsoluteContentRect.w / _contentArea.w;
                rect uvs = new rect(0.0f, 0.0f, _contentArea.w * texScale * BackgroundTexScale, _contentArea.h * texScale * BackgroundTexScale);
                Scene.DrawTexturedQuadRegion(BackgroundTexture, _contentArea, uvs);
            }

            //// image/vector
            //// if no texture and no sprite... nothing to do here...
            if (m_texture == null && OwnerSprite == null)
            {
                return;
            }

            //// make sure we render with the correct aspect ratio
            float render_w = (m_texture != null) ? (float)m_texture.width : (float)OwnerSprite.width;
            float render_h = (m_texture != null) ? (float)m_texture.height : (float)OwnerSprite.height;

            float w_ratio = _contentArea.w / render_w;
            float h_ratio = _contentArea.h / render_h;

            // The smaller ratio fits the whole image inside the content area and keeps its aspect
            // ratio. Example: a 200x100 image in an 80x80 area gives ratios 0.4 and 0.8, so it is
            // drawn at 80x40 and centred with 20 pixels above and below.
            float min_ratio = Math.Min(w_ratio, h_ratio);

            render_w = render_w * min_ratio;
            render_h = render_h * min_ratio;

            float centeredX = _contentArea.x + ((_contentArea.w - render_w) * 0.5f);
            float centeredY = _contentArea.y + ((_contentArea.h - render_h) * 0.5f);

            // The texture reference alone is not enough here; a texture whose actual texture is
            // still null draws nothing.
            if (m_texture != null && m_texture.GetActualTexture() != null)
            {
                rect area = new rect(centeredX, centeredY, render_w, render_h);



                SolbeTec.Graphics.Scene.DrawTexturedQuadRegion(m_texture, area, new rect(0.0f, 0.0f, (float)m_texture.width, (float)m_texture.height));
            }
            else if (m_vector != null && m_vector.shape != null)
            {
                GMShape shape = m_vector.shape;
                GMShapeAdapter adapter = shape.adapter<GMShapeAdapter>();

                ShapeRenderer.DrawShape(shape, adapter.GetUniformViewMatrix(centeredX, centeredY, render_w, render_h), new ColorTransform());
            }
        }

        /// <summary>
        /// Loads the gadget from the passed layout node. This will call AddLayout with the instance id InvalidInstance
        /// </summary>
        /// <param name="_node">The top level node to retrieve data from</param>
        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<GalleryFrame>(this, _node);
        }

        /// <summary>
        /// Gets the data for the passed node into an instance of the gadget.
        /// </summary>
        /// <param name="_node">Top level node containing gadget data</param>
        /// <param name="_instance">Instance of the gadget to fill out</param>
        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<GalleryFrame>(this, _node, _instance);
        }

        /// <summary>
        /// Gets data from this instance of a gadget class and fills it out into a new node ready to be added to a layout file.
        /// The implementation of this should take the given node and create it's own child node and return it.
        /// This instance node to write data too
        /// </summary>
        /// <param name="_parentNode">The node to attach the save data to</param>
        /// <param name="_parentDocument">The XML document the parent node belongs to...</param>
        /// <returns></returns>
        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
        }

        /// <summary>
        /// Fills out the transparency grid "BackgroundTexture" with a 16x16 pixel checkerboard made of four blocks in two alternating
        /// colours. Will dispose of any existing texture held at that space.
        /// </summary>
        /// <param name="ImageBGColour1">The first checkerboard colour</param>
        /// <param name="ImageBGColour2">The second checkerboard colour</param>
        /// <param name="ImageBGBlockSize">The size (in pixels) of each alternating background tile in the image gallery</param>
        /// <param name="singleColour">Set to true if only the first colour should be used when painting</param>
        public static void InitBGTexture(uint ImageBGColour1, uint ImageBGColour2, int ImageBGBlockSize, bool singleColour)
        {
            ImageRef image = new ImageRef(16, 16, false);
            // No filtering keeps the block edges sharp when the small texture is scaled up for
            // drawing.
            TextureRef t = TextureManager.CreateEmpty(image, RendererTextureFlags.Nearest | RendererTextureFlags.Linear);

            uint colour1 = ImageBGColour1;
            uint colour2 = ImageBGColour2;

            uint[] data = new uint[image.width * image.height];

            /* Iterate through pixel for pixel, and pick one of the two colours depending on 
            * which block of the image the pixel lies in */

            bool hasSingleColour = singleColour;

            for (int j = 0; j < image.height; j++)
            {
                for (int i = 0; i < image.width; i++)
                {
                    uint newPixel = 0;

                    if (hasSingleColour)
                    {
                        newPixel = colour1;
                    }
                    else
                    {
                        // Integer division maps columns 0-7 to block 0 and 8-15 to block 1 for a
                        // 16 pixel wide image, which gives a two by two checkerboard.
                        var xBlock = (i * 2) / image.width; // define the block as either 0 or 1
                        var yBlock = (j * 2) / image.height;

                        // Blocks whose indices sum to an even number take the first colour, so
                        // diagonal blocks share a colour.
                        if ((xBlock + yBlock) % 2 == 0)
                        {
                            newPixel = colour1;
                        }
                        else
                        {
                            newPixel = colour2;
                        }
                    }

                    data[j * image.width + i] = newPixel;                   
                }
            }

            // The pixel data is uploaded once, after the whole array is filled.
            t.GetActualTexture().UpdateTextureData(data);

            // The old shared texture is disposed only after the new one is fully filled, so
            // BackgroundTexture is never left pointing at a half-built texture.
            TextureRef.DisposeTexture(ref BackgroundTexture);
            BackgroundTexture = t;

            int BlockSize = ImageBGBlockSize;
            // The 16x16 texture holds two blocks per axis, so t.width / 2 is the pixel size of one
            // block; dividing by the requested block size gives the texture scale. Example: 8 / 4
            // = 2.0, so each drawn block spans 4 pixels.
            BackgroundTexScale = ((float)(t.width / 2) / (float)BlockSize);

        }
    }
}
