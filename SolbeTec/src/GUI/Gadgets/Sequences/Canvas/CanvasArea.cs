/*
 * Gives a pannable canvas gadget that caches textures by file name and primitive builders by
 * texture, and can show a background image as a child gadget. LoadTexture fills the texture cache.
 * When a texture is not yet loaded, it loads the image itself and records that image so Destroy
 * can drop the extra reference later. ReloadTexture swaps one cache entry for another and releases
 * any such recorded image. GetBuilder hands out a builder per texture that is reset on every
 * request. Destroy releases the textures, the recorded images and the builders after the base
 * gadget is destroyed.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public class CanvasArea : PanArea
    {
        /// <summary>
        /// Texture cache keyed by the file name as passed in, before GUI path resolution; created
        /// on the first LoadTexture call.
        /// </summary>
        private IDictionary<string, TextureRef> m_texs;
        /// <summary>
        /// Images this canvas loaded itself; each holds one reference that Destroy or ReloadTexture
        /// gives back with DecRefCount.
        /// </summary>
        private List<ImageRef> m_forceLoadedImages;

        private IDictionary<TextureRef, PrimitiveBuilder<VertexFormatXYCUV>> m_builders;

        private Image m_image;
        public Image BackgroundImage
        {
            get => m_image;
            set
            {
                // Assigning the same instance again must not destroy it, so the setter returns
                // before touching anything.
                if (ReferenceEquals(m_image, value))
                {
                    return;
                }

                if (m_image != null)
                {
                    // The old image is detached and destroyed, so a replaced or cleared background
                    // image cannot be reused by the caller.
                    m_image.RemoveFromParent();
                    m_image.Destroy();
                }

                m_image = value;

                if (m_image != null)
                {
                    AddChildGadget(m_image);
                    // Turning off mouse handling on the image leaves mouse events to the canvas
                    // beneath it.
                    m_image.HandleMouseEvents = false;
                }
            }
        }

        /// <summary>
        /// Styles can set the canvas background colour through "background_color", which is stored
        /// as the gadget's content colour.
        /// </summary>
        [CSS("background_color", "", eCSSMode.Style)]
        public Colour BackgroundColor
        {
            get => ContentColour;
            set => ContentColour = value;
        }
        
        public CanvasArea() : base()
        {
            CentreFitBuffer = 25.0f;
            UseMiniZoomWidget = false;
            ShowZoomWidget = true;
            HandleMouseEvents = true;
            StyleName = "canvas";
        }

        public PrimitiveBuilder<VertexFormatXYCUV> GetBuilder(TextureRef _texture)
        {
            if (m_builders == null)
            {
                m_builders = new Dictionary<TextureRef, PrimitiveBuilder<VertexFormatXYCUV>>();
            }

            PrimitiveBuilder<VertexFormatXYCUV> builder;
            if (!m_builders.TryGetValue(_texture, out builder))
            {
                builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6, "CanvasArea::CachedBuilder");

                m_builders.Add(_texture, builder);
            }
            else
                builder.Reset();

            builder.SetTexture1(_texture);

            return builder;
        }

        internal void ReloadTexture(ref TextureRef _texture, string _oldPath, string _newPath)
        {
            m_texs.Remove(_oldPath);

            // remove it from the collection below
            ImageRef image = _texture.ActualTexture?.ImageRef;
            if (image != null)
            {
                // DecRefCount runs only when the image was in the force-loaded list, so images
                // loaded elsewhere keep their count.
                if (m_forceLoadedImages != null && m_forceLoadedImages.Remove(image))
                {
                    image.DecRefCount();
                }
            }

            _texture.Dispose();
            // LoadTexture caches the result under the new path, so later requests for that path
            // get this same instance.
            _texture = LoadTexture(_newPath);
        }

        public TextureRef LoadTexture(string _filename)
        {
            if (m_texs == null)
                m_texs = new Dictionary<string, TextureRef>();

            TextureRef tex;
            if (m_texs.TryGetValue(_filename, out tex))
                return tex;

            tex = TextureManager.Load(GUIStyle.ResolveGUIPath(_filename));

            // make sure we load this texture! it might not have been loaded elsewhere
            if (!tex.IsLoaded)
            {
                ImageRef image = tex.GetActualTexture().ImageRef;
                // The image is recorded only when Load succeeds, so Destroy decrements only
                // references this canvas actually took.
                if (image.Load(image.filename))
                {
                    if (m_forceLoadedImages == null)
                        m_forceLoadedImages = new List<ImageRef>();

                    m_forceLoadedImages.Add(image);
                }
            }

            m_texs.Add(_filename, tex);
            return tex;
        }

        public override void Destroy()
        {
            base.Destroy();

            if (m_texs != null)
            {
                foreach (var v in m_texs.Values)
                {
                    v.Dispose();
                }
            }

            if (m_forceLoadedImages != null)
            {
                foreach (var img in m_forceLoadedImages)
                {
                    img.DecRefCount();
                }

                m_forceLoadedImages = null;
            }

            if (m_builders != null)
            {
                foreach (var b in m_builders.Values)
                {
                    b.Free();
                }
            }
        }
    }
}
