/*
 * Shows a sprite frame as a thumbnail key in a sprite's dope sheet, and lets it be opened in the
 * image editor or dragged to reorder frames. The constructor finds the frame its keyframe refers
 * to in the owning sprite. It then prepares a vector image for SWF sprites, or a texture
 * otherwise. RenderFrame draws whichever is present inside a bordered box. Key_Drag repacks the
 * track end to end when the dragged selection crosses the midpoint of another key. Destroy
 * releases the texture before the base class tears the key down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.FileAPI;
using SolbeTec.Sequences.Render;

namespace SolbeTec.Sequences.Extensions
{
    public class SpriteFrameDopeKey : SequenceDopeSheetKey
    {
        #region Constants & Statics

        /// <summary>
        /// Border colours drawn around the key, chosen by IsSelected in RenderFrame.
        /// </summary>
        private static readonly Colour m_selectedBorderCol = new Colour(0xff5b9d03);
        private static readonly Colour m_unselectedBorderCol = new Colour(0xff494949);

        #endregion

        #region Constructor

        public
            SpriteFrameDopeKey
        (
            SequenceDopeSheet _dopesheet,
            GMBaseTrack _track,
            float _key,
            bool _stretch,
            float _length,
            IKeyframe _keyframe
        )
            : base(_dopesheet, _track, _key, _stretch, _length, _keyframe)
        {
            {
                // Keys are 60 pixels tall, leaving room for the thumbnail.
                DesiredHeight = new GUIAlignmentInput(60f, eGUIAlignmentMode.Pixel);

                OnMouseLeftDoubleClick.DoEveryTime((a, b, c) => OnClickToOpen());

                SpriteFrameKeyframe keyframe = (SpriteFrameKeyframe)Keyframe.First();
                // The dope sheet's sequence must be owned by a GMSprite, since its frames are
                // searched next.
                m_sprite = _dopesheet.Sequence.Owner as GMSprite;

                // Search for the right frame
                GMSpriteFrame frame = m_sprite.frames.FirstOrDefault(f => f == keyframe.Id as GMSpriteFrame);
                if (frame == null)
                {
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Critical,
                        "Sprite doesn't contain frame " + keyframe + " present in the dope sheet");
                    return;
                }
                else
                {
                    if (m_sprite.type == eGMSpriteType.SWF)
                    {
                        GMSpriteImage compImg = frame.adapter<GMSpriteFrameAdapter>().GetCompositeImage();
                        if (compImg != null)
                        {
                            // A bitmap composite on an SWF sprite is rebuilt as an SWF composite.
                            // If the SWF file exists and the cached vector data cannot be loaded
                            // at the sprite's precision, the vector is built from the file's
                            // bytes.
                            if (compImg is GMSpriteBitmap)
                            {
                                frame.adapter<GMSpriteFrameAdapter>()
                                    .CreateCompositeImage(eGMSpriteType.SWF);
                                var swfFile = frame.adapter<GMSpriteFrameAdapter>()
                                    .GetAssociatedFilePath(eSpriteAssociatedFile.SWF)[0];
                                var vsFile = frame.adapter<GMSpriteFrameAdapter>()
                                    .GetAssociatedFilePath(eSpriteAssociatedFile.RendererData)[0];

                                if (FileSystem.FileExists(swfFile).wait() == FileError.OK
                                    && frame.compositeImage != null
                                    && frame.compositeImage is GMSpriteVector
                                    && !frame.compositeImage.adapter<GMSpriteVectorAdapter>().LoadFromCache(
                                        vsFile, m_sprite.swfPrecision))
                                {
                                    byte[] bytes = System.IO.File.ReadAllBytes(swfFile);
                                    frame.compositeImage.adapter<GMSpriteVectorAdapter>()
                                        .Create(bytes, m_sprite.swfPrecision, vsFile, true);
                                }
                            }

                            m_vector = (GMSpriteVector)frame.adapter<GMSpriteFrameAdapter>().GetCompositeImage();
                        }
                    }
                    else
                    {
                        // Non-SWF sprites draw from a texture. A reload of that texture flags the
                        // key for redraw through ImageReloaded.
                        m_frame = frame.adapter<GMSpriteFrameAdapter>().GetCompositeImage().adapter<GMSpriteImageAdapter>()
                            .GetTexture();
                        if (m_frame != null)
                        {
                            m_frame.OnLoad.DoEveryTime(ImageReloaded);
                        }
                    }
                }

                OnRender.DoEveryTime(RenderFrame);

                // Key presses go to the sprite dope sheet's handler and count as handled only when
                // it returns true; other dope sheets leave them unhandled.
                OnKeyDown.DoEveryTime((key, scanCode, modifiers, repeat) =>
                    (_dopesheet as SpriteDopeSheet)?.Handle_KeyPressed(this, key) == true
                );
            }
        }

        [CSS("frame_inset_margin", "The margin between the key edge and the frame", eCSSMode.Style)]
        public int FrameInsetMargin { get; set; }

        #endregion

        #region Interface

        /// <summary>
        /// Fits the frame inside the inset area without upscaling. If the area is larger in both
        /// dimensions, the frame is drawn at native size; otherwise it is scaled by the smaller
        /// ratio. Example: a 100x60 area with margin 4 leaves 92x52. A 64x64 sprite gets scale
        /// min(1.4375, 0.8125) = 0.8125, so it is drawn 52x52 at x+24, y+4.
        /// </summary>
        void
        RenderFrame
            (TimeSpan _deltatime, rect _contentarea)
        {
            Colour col = IsSelected ? m_selectedBorderCol : m_unselectedBorderCol;
            Scene.DrawBox(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, col);

            float frameW = m_sprite.width;
            float frameH = m_sprite.height;
            var w = _contentarea.w - (FrameInsetMargin * 2);
            var h = _contentarea.h - (FrameInsetMargin * 2);

            // An area smaller than twice the margin draws only the border.
            if (w < 0 || h < 0) return;

            float scale;
            if (w > frameW && h > frameH)
            {
                scale = 1.0f;
            }
            else
            {
                scale = Math.Min(w / frameW, h / frameH);
            }

            frameW *= scale;
            frameH *= scale;

            var x = _contentarea.x + FrameInsetMargin + ((w - frameW) * 0.5f);
            var y = _contentarea.y + FrameInsetMargin + ((h - frameH) * 0.5f);

            // Draw the image
            var frame = new rect(x, y, frameW, frameH);
            // The vector shape takes precedence. The texture is drawn whole, stretched into the
            // fitted rectangle.
            if (m_vector != null && m_vector.shape != null)
            {
                GMShape sh = m_vector.shape;
                ShapeRenderer.DrawShape
                (
                    sh,
                    sh.adapter<GMShapeAdapter>().GetUniformViewMatrix(frame.x, frame.y, frame.w, frame.h),
                    new ColorTransform()
                );
            }
            else if (m_frame != null)
            {
                Scene.DrawTexturedQuadRegion(m_frame, frame,
                    new rect(0.0f, 0.0f, m_frame.width, m_frame.height, false));
            }
        }

        protected override void
        OnClickToOpen()
        {
            var frameTrack = (GMSpriteFramesTrack)Track;
            var sprite = frameTrack.adapter<GMTrackAdapter>().getParentSequence().spriteId;

            SpriteFrameKeyframe keyframe = (SpriteFrameKeyframe)Keyframe.First();

            // The image editor is opened at the keyframe's index in the track. A keyframe not
            // found in the track is logged as critical and nothing opens.
            int keyframeIndex = frameTrack.keyframes.Keyframes.FindIndex((kf) => kf.GetValue(0) == keyframe);
            if (keyframeIndex == -1)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Sprite frame track " + frameTrack.name + " doesn't contain keyframe " +
                                          KeyframeId
                                          + " present in the dope sheet");
                return;
            }

            Command.execute("open_image_editor", sprite, keyframeIndex);
        }

        protected override void
        Key_Drag
        (
            float _mousex,
            float _mousey,
            eMouseButtons _buttons
        )
        {
            if (IsReadOnly) return;

            // Converts the mouse x into key units, so m_dragKey and start share the track's frame
            // scale.
            float start = _mousex / KeyWidth - KeyframeOffset;
            float delta = start - m_dragKey;

            if (IsMoving)
            {
                // down means the drag moved left since the last recorded position. Selected keys
                // are excluded from the keys tested for insertion.
                bool down = start < m_dragKey;
                var trackKeys = OwnerTrack.Keyframes.Except(m_dopesheet.SelectedKeys).ToList();

                // Check if the key is being inserted before or after a track key
                int insertKey = -1;
                foreach (DopeSheetKey trackKey in trackKeys)
                {
                    float trackKeyStart = trackKey.Key;
                    float trackKeyEnd = trackKey.Key + trackKey.Length;

                    // An insertion point is set only when the drag passes the midpoint of an
                    // unselected key. Moving left into its first half inserts before it; moving
                    // right into its second half inserts after it. If several keys match, the last
                    // one wins.
                    if (start >= trackKeyStart && start < trackKeyEnd)
                    {
                        // The drag key is within an existing track key
                        float normalizedPos = (start - trackKeyStart) / trackKey.Length;

                        if (down && normalizedPos < 0.5f)
                        {
                            insertKey = (int)trackKeyStart;
                        }
                        else if (!down && normalizedPos > 0.5f)
                        {
                            insertKey = (int)Math.Ceiling(trackKeyEnd);
                        }
                    }
                }

                // Repacks every key end to end from 0: unselected keys before the insert point,
                // then the selection in key order, then the rest. Example: A at 0 (length 1), B at
                // 1 (length 2), selected S (length 1). Dragging left to 1.3 sets insertKey 1,
                // giving A=0, S=1, B=2. Gaps in the track are closed.
                if (insertKey != -1)
                {
                    // Push the previous frames back before the insertion
                    float pos = 0.0f;
                    List<DopeSheetKey> frames = trackKeys.Where(_k => _k.Key < insertKey).ToList();
                    foreach (DopeSheetKey frame in frames)
                    {
                        frame.Key = pos;
                        pos += frame.Length;
                    }

                    // Update the selected frames
                    foreach (DopeSheetKey frame in m_dopesheet.SelectedKeys.OrderBy(_k => _k.Key))
                    {
                        frame.Key = pos;
                        pos += frame.Length;
                    }

                    // Update the rest of the track
                    foreach (DopeSheetKey trackKey in trackKeys.Except(frames).ToList())
                    {
                        trackKey.Key = pos;
                        pos += trackKey.Length;
                    }

                    m_dragKey = start;
                    return; // We don't need to move this key
                }
            }
            else
            {
                // A drag below 0.1 key units is treated as a click. Past that, moving starts and
                // listeners of OnBeginMove are notified once.
                if (Math.Abs(delta) > 0.1f)
                {
                    // Only after moving the mouse by some amount initiate as a move
                    IsMoving = true;
                    m_dragKey = start;

                    if (OnBeginMove.HasListeners)
                    {
                        OnBeginMove.Throw();
                    }
                }
            }
        }

        void ImageReloaded(ImageRef _sender)
        {
            // Called when the texture reloads, so the thumbnail is redrawn with the new image.
            RequireRender = true;
        }

        public override void
        Destroy()
        {
            if (m_frame != null)
            {
                // The texture is released and cleared before the base class is destroyed, so later
                // renders fall through both draw branches.
                m_frame.Dispose();
                m_frame = null;
            }

            m_vector = null;
            base.Destroy();
        }

        #endregion

        #region Fields

        /// <summary>
        /// m_frame is the texture for non-SWF sprites and m_vector the composite for SWF sprites;
        /// RenderFrame checks both for null.
        /// </summary>
        TextureRef m_frame;
        GMSpriteVector m_vector;
        GMSprite m_sprite;

        #endregion
    }
}
