/*
 * Shows a sprite in the inspector: the current frame, a gray outline of the sprite bounds, an
 * origin marker, nine-slice guides and a collision mask overlay. The overlays follow the expanded
 * state of the nine-slice and collision mask categories, tracked through their OnExpanded events.
 * Playback controls step through frames or play the sprite's sequence from a per-frame
 * WindowManager.OnProcess tick, holding reference counts on the frame images while playing.
 * SetSource swaps the sprite, stopping playback and releasing images as needed, and the import and
 * edit buttons pass the sprite to resource editor commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Plugins.SpriteEditor.Addons;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.SpriteEditor
{
    class SpritePreviewGadget : StackPanel, IInspectorPreviewGadget
    {
        /// <summary>
        /// Mirror whether the nine-slice and collision mask categories are expanded, which decides
        /// what PreviewClientRender and SetSource draw or set up.
        /// </summary>
        bool m_bRenderNineslice;
        bool m_bRenderColMask;
        SpritePreviewMaskAddon m_maskAddon;
        GMSprite m_sprite;
        GMSprite Sprite { get { return m_sprite; } set { if (value != m_sprite) m_sprite = value; } }
        GUIBase m_playbackGadget;
        Button m_playButton, m_btnLeft, m_btnRight;
        Label m_frameLabel;

        /// <summary>
        /// Playback position in the sequence, advanced by elapsed seconds times the sequence speed
        /// and turned into a frame index through the sprite adapter.
        /// </summary>
        float m_animHead;
        /// <summary>
        /// Zero-based frame index shown in the preview; the frame label shows it plus one.
        /// </summary>
        int m_displayFrame;
        bool m_bPlaying;
        /// <summary>
        /// Frame images loaded for playback; null when none are held.
        /// </summary>
        List<ImageRef> m_loadedImages;
        const int ms_autoRepeatStart = 350;
        const int ms_autoRepeatDelay = 100;

        ICollapsiblePanel m_ninesliceCat, m_cmaskCat;

        TextureRef m_originIcon;
        /// <summary>
        /// Drawn size of the origin icon, divided by the layout's clip scale when rendered.
        /// </summary>
        const float originSize = 14f;

        Button m_importButton, m_importStripButton, m_editButton;

        InspectorImagePreview m_imagePreview;

        /// <summary>
        /// Subscription of PlaybackTick to WindowManager.OnProcess; it exists only while playback
        /// is running.
        /// </summary>
        SystemWeakEventRegistration<ProcessEvent> m_registration_PlaybackTick;

        public SpritePreviewGadget(IInspectorModule _module)
        {
            StackOrder = eStackOrder.BottomToTop;
            ResizeMode = eStackPanelResizeMode.ResizeHeight;

            m_imagePreview = new InspectorImagePreview();
            m_imagePreview.Image.ImageFlags = eImageFlags.None;
            m_imagePreview.OnPostClientRender.DoEveryTime(PreviewClientRender);

            m_ninesliceCat = _module.FindCategory("Inspector_Category_Nineslice");
            m_cmaskCat = _module.FindCategory("Inspector_Category_CollisionMask");

            // A missing category leaves its render flag false, so that overlay never shows.
            if (m_ninesliceCat != null)
            {
                m_bRenderNineslice = m_ninesliceCat.IsExpanded;
                m_ninesliceCat.OnExpanded.DoEveryTime(NinesliceCat_OnExpanded);
            }

            if (m_cmaskCat != null)
            {
                m_bRenderColMask = m_cmaskCat.IsExpanded;
                m_cmaskCat.OnExpanded.DoEveryTime(CMaskCat_OnExpanded);
            }

            m_originIcon = TextureManager.Load(GUIStyle.ResolveGUIPath("Alice/sequence_origin.png"));

            m_imagePreview.CentreFitBuffer = 10;

            // Insert playback controls
            var plControls = ((IProvideIDE)_module).Package.WindowManager.CreateLayout("Ins_SpritePreviewPlayControl");
            // The playback controls are added only if the layout can be created; the step, play
            // and frame label fields stay null otherwise.
            if (plControls?.Any() == true)
            {
                m_playbackGadget = plControls[0] as GUIBase;
                if (m_playbackGadget != null)
                {
                    m_btnLeft = m_playbackGadget.FindGadget<Button>("button_left");
                    m_btnRight = m_playbackGadget.FindGadget<Button>("button_right");
                    m_playButton = m_playbackGadget.FindGadget<Button>("button_play");
                    m_frameLabel = m_playbackGadget.FindGadget<Label>("frame_label");

                    m_imagePreview.AddGadget(m_playbackGadget);

                    // Holding a step button repeats the step, using these two values for the
                    // initial delay and the repeat interval.
                    m_btnLeft.AutoRepeater = new GUI.Utils.AutoRepeater(ms_autoRepeatStart, ms_autoRepeatDelay);
                    m_btnRight.AutoRepeater = new GUI.Utils.AutoRepeater(ms_autoRepeatStart, ms_autoRepeatDelay);

                    m_btnLeft.OnButtonClick.DoEveryTime(() => AdvanceFrame(-1));
                    m_btnRight.OnButtonClick.DoEveryTime(() => AdvanceFrame(+1));
                    m_playButton.OnButtonClick.DoEveryTime(TogglePlayback);

                    // Shows frame index 0 as "1".
                    m_frameLabel.Caption = "1";
                }

                m_bPlaying = false;
                m_animHead = 0;
                m_displayFrame = 0;
            }

            m_importButton = new Button();
            m_importButton.StyleName = "ins_spriteimport_button";
            m_importButton.OnButtonClick.DoEveryTime(Button_Import);

            m_importStripButton = new Button();
            m_importStripButton.StyleName = "ins_spriteimportstrip_button";
            m_importStripButton.OnButtonClick.DoEveryTime(Button_ImportStrip);

            m_editButton = new Button();
            m_editButton.StyleName = "ins_spriteedit_button";
            m_editButton.OnButtonClick.DoEveryTime(Button_EditImage);

            this.AddChildGadget(m_imagePreview);
            this.AddChildGadget(m_importButton);
            this.AddChildGadget(m_importStripButton);
            this.AddChildGadget(m_editButton);
        }

        /// <summary>
        /// Undoes what the constructor and playback set up: event handlers, the origin icon, the
        /// playback tick, frame image references and the mask addon.
        /// </summary>
        public override void Destroy()
        {
            if (m_cmaskCat != null)
            {
                m_cmaskCat.OnExpanded.Remove(CMaskCat_OnExpanded);
            }
            if (m_ninesliceCat != null)
            {
                m_ninesliceCat.OnExpanded.Remove(NinesliceCat_OnExpanded);
            }

            m_originIcon.Dispose();
            // The tick registration is live only while playing, so it is removed only then.
            if (m_bPlaying)
            {
                m_registration_PlaybackTick?.Remove();
            }
            UnloadFrameImages();

            m_maskAddon?.Destroy();

            base.Destroy();
        }

        public void Button_EditImage()
        {
            if (m_sprite == null)
                return;

            // Use the external editor for non-normal sprites or when one is configured
            if (m_sprite.type != eGMSpriteType.Bitmap || !string.IsNullOrEmpty(SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.Bitmap_Editor")))
            {
                Command.execute("open_external_editor", m_sprite);
                return;
            }

            Command.execute("open_image_editor", m_sprite);
        }

        public void Button_Import()
        {
            if (m_sprite == null)
                return;

            ResourcesHelper.OpenResourceEditor(m_sprite, null, "Import");
        }

        public void Button_ImportStrip()
        {
            if (m_sprite == null)
                return;

            ResourcesHelper.OpenResourceEditor(m_sprite, null, "Import Strip");
        }

        /// <summary>
        /// Starts or stops playback; stopping resets to the first frame, and the step buttons are
        /// deactivated while playing.
        /// </summary>
        void TogglePlayback()
        {
            if (!m_bPlaying)
            {
                m_bPlaying = true;
                m_playButton.StyleName = "ins_sprite_stop_button";
                m_registration_PlaybackTick = WindowManager.OnProcess.DoEveryTime(PlaybackTick);

                // Frame images are loaded once per sprite and kept after playback stops, until
                // SetSource or Destroy releases them.
                if (m_loadedImages == null)
                {
                    LoadFrameImages();
                }
            }
            else
            {
                m_bPlaying = false;
                m_playButton.StyleName = "ins_sprite_play_button";
                m_animHead = 0;
                m_displayFrame = 0;
                UpdateSpriteFrame();
                m_registration_PlaybackTick?.Remove();
            }

            if (m_btnLeft != null && m_btnRight != null)
            {
                m_btnLeft.Deactivated = m_btnRight.Deactivated = m_bPlaying;
            }
        }

        /// <summary>
        /// Steps frames only while stopped, wrapping at both ends: frame 0 with step -1 and 5
        /// frames gives (0 - 1 + 5) % 5 = 4.
        /// </summary>
        void AdvanceFrame(int _step)
        {
            if (!m_bPlaying && m_sprite != null && m_sprite.frames.Any())
            {
                var count = m_sprite.frames.Count;
                m_displayFrame = (m_displayFrame + _step + count) % count;
                UpdateSpriteFrame();
            }
        }

        /// <summary>
        /// Advances the head by elapsed time: 0.5 seconds at 10 frames per second adds 5 before
        /// GetHead maps it into the sequence.
        /// </summary>
        void PlaybackTick(TimeSpan _delta)
        {
            var sequence = m_sprite?.sequence;
            if (sequence == null) return;

            float fps = sequence.actualSpeed;

            var newHead = m_animHead + (float)_delta.TotalSeconds * fps;
            newHead = SequencePlayback.GetHead(sequence, newHead, eSequencePlayback.Normal);

            var newFrame = m_sprite.adapter<GMSpriteAdapter>().GetFrameIndexAtHead(newHead);
            // If the target frame's image is still loading, the head is left unchanged, so the
            // animation holds on the current frame instead of skipping ahead.
            if (m_loadedImages != null && newFrame >= 0 && newFrame < m_loadedImages.Count)
            {
                // wait until frame loads
                if (!m_loadedImages[newFrame].IsLoaded)
                {
                    return;
                }
            }

            m_animHead = newHead;

            UpdateSpriteFrame();
        }

        /// <summary>
        /// Works out the frame to show, from the head while playing or the stepped index otherwise,
        /// clamps it to the frame range, and refreshes the image and label.
        /// </summary>
        void UpdateSpriteFrame()
        {
            var sprite = m_sprite;

            int frameCount = sprite?.frames.Count ?? 0;
            if (m_bPlaying && sprite?.frames.Any() == true)
            {
                m_displayFrame = sprite.adapter<GMSpriteAdapter>().GetFrameIndexAtHead(m_animHead);
            }

            m_displayFrame = MathHelper.Clamp(m_displayFrame, 0, frameCount-1);
            m_imagePreview.Image.SetImageFromSprite(sprite, m_displayFrame, out _, out _);

            if (m_frameLabel != null)
                m_frameLabel.Caption = (m_displayFrame + 1).ToString();
        }
        
        /// <summary>
        /// Loads the composite image of every frame and raises its reference count so it stays
        /// loaded during playback; it does nothing when images are already held.
        /// </summary>
        void LoadFrameImages()
        {
            if (m_sprite == null)
                return;

            if (m_loadedImages != null)
                return;

            m_loadedImages = new List<ImageRef>();
            foreach (var frame in m_sprite.frames)
            {
                var path = frame.GetFullCompositePath();
                var imgref = ImageManager.Load(path);
                imgref.IncRefCount();
                m_loadedImages.Add(imgref);
            }
        }

        /// <summary>
        /// Drops the reference taken for each loaded image and clears the list, so the next
        /// playback reloads the images.
        /// </summary>
        void UnloadFrameImages()
        {
            if (m_loadedImages != null)
            {
                foreach (var imgref in m_loadedImages)
                {
                    imgref.DecRefCount();
                }
            }

            m_loadedImages = null;
        }

        /// <summary>
        /// Expanding builds or enables the mask overlay for the current sprite; collapsing only
        /// disables it, keeping the addon for reuse.
        /// </summary>
        private void CMaskCat_OnExpanded(ICollapsiblePanel _panel, bool _expanded)
        {
            m_bRenderColMask = _expanded;

            if (_expanded)
            {
                SetupMaskPreview(m_sprite);
            }
            else
            {
                if (m_maskAddon != null && m_maskAddon.Enabled)
                {
                    m_maskAddon.Toggle(false);
                }
            }
        }

        void NinesliceCat_OnExpanded(ICollapsiblePanel _panel, bool _expanded) => m_bRenderNineslice = _expanded;

        /// <summary>
        /// Anything other than a sprite with at least one frame is treated as no sprite.
        /// </summary>
        public void SetSource(object _source)
        {
            var gmsprite = _source as GMSprite;
            if (gmsprite?.frames?.Any() != true)
                gmsprite = null;

            if (gmsprite != m_sprite)
            {
                m_sprite = gmsprite;

                // On a sprite change the mask overlay is rebuilt if visible, playback is stopped,
                // the frame returns to 0 and held images are released.
                if (m_bRenderColMask) SetupMaskPreview(m_sprite);
                if (m_bPlaying) TogglePlayback();

                m_displayFrame = 0;

                UnloadFrameImages();
            }

            if (gmsprite != null)
            {
                if (m_playbackGadget != null)
                {
                    // Playback controls are disabled for sprites with a single frame.
                    m_playbackGadget.RequestDisabled = m_sprite.frames == null || m_sprite.frames.Count <= 1;
                }

                UpdateSpriteFrame();

                m_imagePreview.SetContentSize(gmsprite.width, gmsprite.height);
            }
            else
            {
                // With no sprite, the preview image is cleared.
                m_imagePreview.Image.ImagePath = null;
            }
        }

        bool mReadOnly;
        /// <summary>
        /// Disables or enables the edit and both import buttons together.
        /// </summary>
        public bool ReadOnly
        {
            get { return mReadOnly; }
            set 
            {
                if (value != mReadOnly)
                {
                    mReadOnly = value;
                    m_editButton.RequestDisabled = m_importButton.RequestDisabled = m_importStripButton.RequestDisabled = mReadOnly;
                }
            }
        }

        /// <summary>
        /// Keeps one mask addon bound to the given sprite: an addon for another sprite is unhooked
        /// and destroyed, then one is created and enabled if needed.
        /// </summary>
        void SetupMaskPreview(GMSprite _sprite)
        {
            if (_sprite == null || (m_maskAddon != null && _sprite != m_maskAddon.SpriteResource))
            {
                if (m_maskAddon != null)
                {
                    m_imagePreview.OnPostClientRender.Remove(m_maskAddon.OnRender);
                    m_maskAddon.Destroy();
                    m_maskAddon = null;
                }
            }

            if (_sprite != null)
            {
                if (m_maskAddon == null)
                {
                    m_maskAddon = new SpritePreviewMaskAddon(null, this, _sprite);
                    // The addon reads the displayed frame through this delegate, so its mask
                    // follows stepping and playback.
                    m_maskAddon.GetCurrentFrame += () => m_displayFrame;
                    m_imagePreview.OnPostClientRender.DoEveryTime(m_maskAddon.OnRender);
                }

                if (!m_maskAddon.Enabled)
                {
                    m_maskAddon.Toggle(true);
                }
            }
        }

        /// <summary>
        /// Draws overlays after the preview image, in sprite coordinates, dividing sizes by the
        /// clip scale so they keep a fixed on-screen size.
        /// </summary>
        void PreviewClientRender(TimeSpan _deltatime, rect _contentArea)
        {
            var spr = m_sprite;
            if (spr == null) return;

            var layout = m_imagePreview.Layout;

            // render sprite bounds
            Scene.DrawBox(0, 0, m_sprite.width, m_sprite.height, Colour.Gray, null, 1f / layout.ClipScale);

            if (m_originIcon != null)
            {
                // The origin icon is centred on the origin: a size of 14 at clip scale 2 gives a
                // 7-unit square shifted 3.5 left and up.
                float os = (originSize / layout.ClipScale);
                rect originRect = new rect(m_sprite.xorigin, m_sprite.yorigin, os, os);
                originRect.x -= originRect.w * 0.5f;
                originRect.y -= originRect.h * 0.5f;

                Scene.DrawTexturedQuadRegion(m_originIcon, originRect, new rect(0, 0, m_originIcon.width, m_originIcon.height));
            }

            // Render nineslice lines
            if (m_bRenderNineslice && spr.nineSlice != null)
            {
                var nineSlice = spr.nineSlice;
                // Four guide lines need 8 vertices in a line list; the colours are taken in the
                // order left, top, right, bottom.
                var prim = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 8, "SpritePreviewGadget::NineSliceGuides");

                var colours = nineSlice.guideColour.Select(_i => new Colour(_i)).ToArray();
                float width = spr.width, height = spr.height;
                // Vertical guides run from the top of the visible area to its bottom, converted
                // from content pixels to sprite units.
                float xPos, yPos = layout.ClipOffsetY, yLen = layout.ClipOffsetY + (_contentArea.h / layout.ClipScale);
               
                // Left
                xPos = nineSlice.left;
                prim.AddXYC(xPos, yPos, colours[0]);
                prim.AddXYC(xPos, yLen, colours[0]);

                // Right
                xPos = width - nineSlice.right;
                // The right guide is measured in from the sprite's right edge: width 64 with a
                // right inset of 8 gives x = 56.
                prim.AddXYC(xPos, yPos, colours[2]);
                prim.AddXYC(xPos, yLen, colours[2]);

                float xLen;
                // Horizontal guides span the visible width, and the bottom guide sits at height
                // minus the bottom inset.
                xPos = layout.ClipOffsetX;
                xLen = xPos + (_contentArea.w / layout.ClipScale);
                yPos = nineSlice.top;

                // Top
                prim.AddXYC(xPos, yPos, colours[1]);
                prim.AddXYC(xLen, yPos, colours[1]);

                // Bottom
                yPos = height - nineSlice.bottom;
                prim.AddXYC(xPos, yPos, colours[3]);
                prim.AddXYC(xLen, yPos, colours[3]);

                prim.End(true);
            }
        }

    }
}
