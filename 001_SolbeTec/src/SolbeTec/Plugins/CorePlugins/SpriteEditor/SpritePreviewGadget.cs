/*
 * Shows a sprite in the inspector as a vertical panel: an image preview with a play button over
 * it, then import and edit buttons. SetSource swaps the sprite and, only when it changes, rebuilds
 * the collision mask addon, stops playback and releases cached frame images. Playback hooks
 * PlaybackTick onto WindowManager.OnProcess; each tick moves a looping head and points the preview
 * at the matching frame's composite image. The expanded state of the nine-slice and collision-mask
 * inspector categories decides what is drawn: nine-slice guides in PreviewClientRender, and the
 * mask addon. Destroy unhooks the events it added and releases the origin icon and frame image
 * references.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using SmartAssembly.Attributes;

using SolbeTec.Inspector;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.CorePlugins.SpriteEditor.Addons;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Core;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.SpriteEditor
{
    class SpritePreviewGadget : StackPanel, IInspectorPreviewGadget
    {

        /// <summary>
        /// Origin icon size in screen pixels; it is divided by ClipScale when drawn, so at
        /// ClipScale 2 it covers 7 sprite units and looks the same size at any zoom.
        /// </summary>
        private static float originSize = 14;
        /// <summary>
        /// Returned as a pixel height by PreviewHeight, separate from the 140 pixel height given to
        /// the image preview itself.
        /// </summary>
        private static float kPreviewHeight = 216;

        #region Event Registration

        /// <summary>
        /// Both flags mirror whether their inspector category is expanded.
        /// </summary>
        bool m_bRenderNineslice;
        bool m_bRenderColMask;

        /// <summary>
        /// Created lazily for one sprite, and replaced when the previewed sprite changes.
        /// </summary>
        SpritePreviewMaskAddon m_maskAddon;

        private GMSprite m_sprite;

        private GMSprite Sprite
        {
            get { return m_sprite; }
            set
            {
                if (value == m_sprite)
                    return;

                m_sprite = value;
            }
        }

        #endregion
        #region Constructor

        private Button m_playButton;
        /// <summary>
        /// Playback position passed to GetHead and GetFrameIndexAtHead; it is reset to 0 when
        /// playback stops.
        /// </summary>
        private float m_animHead;
        /// <summary>
        /// Frame index currently shown; the mask addon reads it through GetCurrentFrame.
        /// </summary>
        private int m_displayFrame;
        private bool m_bPlaying;


        /// <summary>
        /// Null means frames are not loaded. Each entry holds one reference taken in
        /// LoadFrameImages and released in UnloadFrameImages.
        /// </summary>
        List<ImageRef> m_loadedImages;

        ICollapsiblePanel m_ninesliceCat;
        ICollapsiblePanel m_cmaskCat;

        TextureRef m_originIcon;

        InspectorImagePreview m_imagePreview;


        public SpritePreviewGadget(IInspectorModule _module)
        {
            StackOrder = eStackOrder.TopToBottom;
            
            m_imagePreview = new InspectorImagePreview();
            m_imagePreview.Height = new GUIAlignmentInput(140, eGUIAlignmentMode.Pixel);
            m_imagePreview.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);

            m_imagePreview.Image.ImageFlags = SolbeTec.GUI.Gadgets.eImageFlags.None;
            m_imagePreview.OnPostClientRender += PreviewClientRender;

            // Either category may be missing; its flag then stays false and no handler is
            // attached.
            m_ninesliceCat = _module.FindCategory("Inspector_Category_Nineslice");
            m_cmaskCat = _module.FindCategory("Inspector_Category_CollisionMask");

            if (m_ninesliceCat != null)
            {
                // Copies the current state, so guides appear at once if the category was already
                // open.
                m_bRenderNineslice = m_ninesliceCat.IsExpanded;
                m_ninesliceCat.OnExpanded += NinesliceCat_OnExpanded;
            }

            if (m_cmaskCat != null)
            {
                m_bRenderColMask = m_cmaskCat.IsExpanded;
                m_cmaskCat.OnExpanded += CMaskCat_OnExpanded;
            }

            // Loaded once here and disposed in Destroy.
            m_originIcon = TextureManager.Load(GUIStyle.ResolveGUIPath("Alice/sequence_origin.png"));

            m_imagePreview.CentreFitBuffer = 10;


            // play button
            m_playButton = new Button();
            m_playButton.StyleName = "ins_sprite_play_button";
            m_playButton.OnButtonClick += TogglePlayback;

            // The play button is a child of the image preview, not of this panel.
            m_imagePreview.AddGadget(m_playButton);

            m_bPlaying = false;
            m_animHead = 0f;
            m_displayFrame = 0;
            
            // import button
            var importButton = new Button();
            importButton.StyleName = "ins_spriteimport_button";
            importButton.OnButtonClick += Button_Import;

            // edit image button
            var editButton = new Button();
            editButton.StyleName = "ins_spriteedit_button";
            editButton.OnButtonClick += Button_EditImage;


            AddChildGadget(m_imagePreview);
            AddChildGadget(importButton);
            AddChildGadget(editButton);
        }

        /// <summary>
        /// Undoes what the constructor and playback set up before the base teardown runs.
        /// </summary>
        public override void Destroy()
        {
            if (m_cmaskCat != null)
                m_cmaskCat.OnExpanded -= CMaskCat_OnExpanded;

            if (m_ninesliceCat != null)
                m_ninesliceCat.OnExpanded -= NinesliceCat_OnExpanded;

            m_originIcon.Dispose();

            // PlaybackTick is subscribed only while playing, so it is removed only in that state.
            if (m_bPlaying)
                WindowManager.OnProcess -= PlaybackTick;

            UnloadFrameImages();

            base.Destroy();
        }


        #endregion

        /// <summary>
        /// Builds a new value on each read from kPreviewHeight.
        /// </summary>
        public GUIAlignmentInput PreviewHeight
        {
            get { return new GUIAlignmentInput(kPreviewHeight, eGUIAlignmentMode.Pixel); }
        }


        #region Button Actions

        /// <summary>
        /// Normal sprites open in the built-in image editor; every other type, such as Spine or
        /// SWF, goes to the external editor.
        /// </summary>
        public void Button_EditImage()
        {
            if (m_sprite == null)
                return;

            if (m_sprite.type == eGMSpriteType.SPRT_NORMAL)
                Command.execute("open_image_editor", m_sprite.id);
            else
                Command.execute("open_external_editor", m_sprite.id);
        }


        public void Button_Import()
        {
            if (m_sprite == null)
                return;

            ResourcesHelper.OpenResourceEditor(m_sprite.id, null, "Import");
        }
        #endregion

        #region Playback


        /// <summary>
        /// Starting subscribes the tick and loads frame images the first time. Stopping resets the
        /// head and frame to 0 and redraws frame 0 before unhooking the tick.
        /// </summary>
        private void TogglePlayback()
        {
            if (!m_bPlaying)
            {
                m_bPlaying = true;
                m_playButton.StyleName = "ins_sprite_stop_button";
                WindowManager.OnProcess += PlaybackTick;

                // Only loads once per sprite; SetSource clears the list when the sprite changes.
                if (m_loadedImages == null)
                    LoadFrameImages();

            }
            else
            {
                m_bPlaying = false;
                m_playButton.StyleName = "ins_sprite_play_button";

                m_animHead = 0;
                m_displayFrame = 0;
                UpdateSpriteFrame();

                WindowManager.OnProcess -= PlaybackTick;
            }
        }

        /// <summary>
        /// Moves the head by elapsed seconds times the sequence's actual speed, e.g. 0.5 s at speed
        /// 10 adds 5, then lets GetHead wrap it with Loop playback.
        /// </summary>
        private void PlaybackTick(TimeSpan _delta)
        {
            // With no sprite or no sequence the tick does nothing, though it stays subscribed.
            GMSequence seq = m_sprite?.sequence;
            if (seq == null)
                return;

            // Speed
            float spd = seq.adapter<GMSequenceAdapter>().actualSpeed;


            // Advance head
            m_animHead += (float)_delta.TotalSeconds * spd;
            m_animHead = SequencePlayback.GetHead(seq, m_animHead, eSequencePlayback.Loop);

            UpdateSpriteFrame();
        }


        /// <summary>
        /// Maps the head to a frame index through the sprite adapter, then points the preview image
        /// at that frame's composite path.
        /// </summary>
        private void UpdateSpriteFrame()
        {
            if (m_sprite == null)
                return;

            m_displayFrame = m_sprite.adapter<GMSpriteAdapter>().GetFrameIndexAtHead(m_animHead);

            string compositePath = m_sprite.frames[m_displayFrame].adapter<GMSpriteFrameAdapter>().GetCompositePath();
            m_imagePreview.Image.ImagePath = compositePath;
        }


        /// <summary>
        /// The early return stops a second load from taking extra references on the same images.
        /// </summary>
        private void LoadFrameImages()
        {
            if (m_sprite == null)
                return;

            if (m_loadedImages != null)
                return;

            m_loadedImages = new List<ImageRef>();
            foreach (var frame in m_sprite.frames)
            {
                ImageRef composite = Core.Utils.ImageManager.Load(frame.adapter<GMSpriteFrameAdapter>().GetCompositePath());
                // Paired with DecRefCount in UnloadFrameImages.
                composite.IncRefCount();

                m_loadedImages.Add(composite);
            }
        }

        /// <summary>
        /// Nulls the list afterwards, so a second call releases nothing more.
        /// </summary>
        private void UnloadFrameImages()
        {
            if (m_loadedImages != null)
            {
                foreach (var img in m_loadedImages)
                {
                    img.DecRefCount();
                }
            }

            m_loadedImages = null;
        }

        #endregion
        #region Rendering
        /// <summary>
        /// Expanding creates or re-enables the addon for the current sprite; collapsing only
        /// disables it, and the addon is kept for reuse.
        /// </summary>
        private void CMaskCat_OnExpanded(SolbeTec.Inspector.ICollapsiblePanel _panel, bool _expanded)
        {
            m_bRenderColMask = _expanded;

            if (_expanded)
                SetupMaskPreview(m_sprite);
            else
            {
                if (m_maskAddon != null && m_maskAddon.Enabled)
                    m_maskAddon.Toggle(false);
            }
        }

        private void NinesliceCat_OnExpanded(SolbeTec.Inspector.ICollapsiblePanel _panel, bool _expanded)
        {
            m_bRenderNineslice = _expanded;
        }
        
        #endregion
        /// <summary>
        /// Called with the current inspector item. The sprite-specific reset runs only on an actual
        /// change, while the frame and content size refresh on every call with a sprite.
        /// </summary>
        public void SetSource(object _source)
        {
            GMSprite sprite = _source as GMSprite;

            // Only a sprite whose frame list exists and is empty is replaced by null here.
            if (sprite?.frames?.Any() == false) 
                sprite = null;

            if (sprite != m_sprite)
            {
                m_sprite = sprite;

                if (m_bRenderColMask)
                    SetupMaskPreview(m_sprite);

                // Playback is on here, so this toggle stops it and redraws frame 0 of the new
                // sprite.
                if (m_bPlaying)
                    TogglePlayback();

                UnloadFrameImages();

                // Play is disabled for no sprite or a single-frame sprite.
                m_playButton.RequestDisabled = m_sprite == null || m_sprite.frames.Count <= 1;
            }

            if (sprite != null)
            {
                UpdateSpriteFrame();

                // Give img path to preview gadget
                m_imagePreview.SetContentSize(sprite.width, sprite.height);
            }
            else
            {
                m_imagePreview.Image.ImagePath = null;
            }
        }

        /// <summary>
        /// First discards an addon that belongs to another sprite, or any addon when the sprite is
        /// null, then creates one for the new sprite if needed and enables it. Example: switching
        /// from sprite A to B with the mask open unhooks and destroys A's addon, then builds one
        /// for B.
        /// </summary>
        private void SetupMaskPreview(GMSprite _sprite)
        {
            if (_sprite == null || m_maskAddon != null && _sprite != m_maskAddon.SpriteResource)
            {
                if (m_maskAddon != null)
                {
                    m_imagePreview.OnPostClientRender -= m_maskAddon.OnRender;
                    m_maskAddon.Destroy();
                    m_maskAddon = null;
                }
            }

            if (_sprite != null)
            {
                if (m_maskAddon == null)
                {
                    m_maskAddon = new SpritePreviewMaskAddon(null, this, _sprite);
                    // The addon reads the frame through this lambda, so it follows playback.
                    m_maskAddon.GetCurrentFrame += () => m_displayFrame;

                    m_imagePreview.OnPostClientRender += m_maskAddon.OnRender;

                    AddChildGadget(m_maskAddon);
                }

                if (!m_maskAddon.Enabled)
                    m_maskAddon.Toggle(true);
            }
        }

        /// <summary>
        /// Draws in sprite coordinates over the image: the bounds box, the origin icon and, when
        /// enabled, the nine-slice guides. Sizes divided by ClipScale keep a constant width on
        /// screen.
        /// </summary>
        private void PreviewClientRender(TimeSpan _deltatime, rect _contentArea)
        {
            var sprite = m_sprite;
            if (sprite == null)
                return;

            GUILayout layout = m_imagePreview.Layout;

            // Origin Bounds
            Scene.DrawBox(0, 0, m_sprite.width, m_sprite.height, Colour.Gray, null, 1 / layout.ClipScale);


            // Origin Point
            if (m_originIcon != null)
            {
                float size = originSize / layout.ClipScale;
                rect origRect = new rect(m_sprite.xorigin, m_sprite.yorigin, size, size);
                // Shifts by half the size, so the icon is centred on the origin point.
                origRect.x -= origRect.w * 0.5f; origRect.y -= origRect.h * 0.5f;

                Scene.DrawTexturedQuadRegion(m_originIcon, origRect, new rect(0, 0, m_originIcon.width, m_originIcon.height), null);
            }

            // Guides are drawn only while the nine-slice category is expanded and the sprite has
            // nine-slice data.
            if (m_bRenderNineslice && sprite.nineSlice != null)
            {
                var nineslice = sprite.nineSlice;

                // Room for 8 vertices: four lines of two vertices each.
                var lines = new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 8, "SpritePreviewGadget::NineSliceGuides");
                // One colour per side, looked up by GMNSColourIndices.
                var colours = nineslice.guideColour.Select(_i => new Colour(_i)).ToArray();

                float right = sprite.width;
                float bottom = sprite.height;

                // Left
                float x, y;
                x = nineslice.left;
                // The lines reach across the whole visible area, not just the sprite, by turning
                // the content area into sprite units. Example: offset -10, content height 200,
                // ClipScale 2 gives y from -10 to 90.
                y = layout.ClipOffsetY;

                float xl, xr;
                xl = layout.ClipOffsetX;
                xr = layout.ClipOffsetX + _contentArea.w / layout.ClipScale;
                float yb;
                yb = layout.ClipOffsetY + _contentArea.h / layout.ClipScale;

                lines.Position(x, y);
                lines.Colour(colours[(int)GMNSColourIndices.Left]);
                lines.Position(x, yb);
                lines.Colour(colours[(int)GMNSColourIndices.Left]);

                // Right
                x = right - nineslice.right;

                // The right guide is measured in from the right edge: width 64 with right 8 puts
                // it at x 56.
                lines.Position(x, y);
                lines.Colour(colours[(int)GMNSColourIndices.Right]);
                lines.Position(x, yb);
                lines.Colour(colours[(int)GMNSColourIndices.Right]);

                // Top
                y = nineslice.top;

                lines.Position(xl, y);
                lines.Colour(colours[(int)GMNSColourIndices.Top]);
                lines.Position(xr, y);
                lines.Colour(colours[(int)GMNSColourIndices.Top]);

                // Bottom
                y = bottom - nineslice.bottom;

                // The bottom guide is measured up from the bottom edge, in the same way as the
                // right one.
                lines.Position(xl, y);
                lines.Colour(colours[(int)GMNSColourIndices.Bottom]);
                lines.Position(xr, y);
                lines.Colour(colours[(int)GMNSColourIndices.Bottom]);

                // Finishes the line list; it is built and ended on every render.
                lines.End();
            }
        }
    }
}
