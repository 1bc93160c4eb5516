/*
 * Inspector preview gadgets for room items. The instance and sprite-graphic gadgets show the
 * sprite frame at the item's current playback position, wrapped into the sprite sequence's length.
 * The sequence gadget binds the item's sequence for preview. The inspector extensions call
 * SetSource on each newly built gadget.
 */
using System;
using System.Linq;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    class GMRInstancePreviewGadget : InspectorImagePreview
    {
        public override void SetSource(object _source)
        {
            // Any source that is not a GMRInstance gives null here, which clears the image below.
            GMRInstance spriteRes = _source as GMRInstance;

            // Without a sprite, or with a sprite that has no frames, the image path is cleared.
            GMSprite spriteId = spriteRes?.SpriteResource;

            if (spriteId != null && spriteId.frames.Any())
            {
                float CurrentFrame = spriteRes.imageIndex % spriteId.sequence.length;

                // C# % keeps the dividend's sign, so a negative index is shifted into range.
                // Example: index -1 with length 4 gives -1, then -1 + 4 = 3.
                if (CurrentFrame < 0)
                    CurrentFrame += spriteId.sequence.length;

                int idx = spriteId.adapter<GMSpriteAdapter>().GetFrameIndexAtHead(CurrentFrame);
                if (idx >= 0 && idx < spriteId.frames.Count)
                {
                    string frameImagePath = spriteId.frames[idx].GetFullCompositePath();

                    m_image.ImagePath = frameImagePath;
                    SetContentSize(spriteId.width, spriteId.height);
                }
            }
            else
            {
                m_image.ImagePath = null;
            }

        }
    }

    class GMRSpriteGraphicPreviewGadget : InspectorImagePreview
    {
        public override void SetSource(object _source)
        {
            GMRSpriteGraphic spriteRes = _source as GMRSpriteGraphic;

            GMSprite spriteId = spriteRes?.spriteId;

            if (spriteId != null && spriteId.frames.Any())
            {
                // Same frame lookup as the instance gadget, but driven by the sprite graphic's
                // headPosition and its spriteId.
                float CurrentFrame = spriteRes.headPosition % spriteId.sequence.length;

                if (CurrentFrame < 0)
                    CurrentFrame += spriteId.sequence.length;

                int idx = spriteId.adapter<GMSpriteAdapter>().GetFrameIndexAtHead(CurrentFrame);
                if (idx >= 0 && idx < spriteId.frames.Count)
                {
                    string frameImagePath = spriteId.frames[idx].GetFullCompositePath();

                    m_image.ImagePath = frameImagePath;
                    SetContentSize(spriteId.width, spriteId.height);
                }
            }
            else
            {
                m_image.ImagePath = null;
            }

        }
    }
    
    class GMRSequenceGraphicPreviewGadget : SequencePreviewGadget
    {
        public override void SetSource(object _sourceObject)
        {
            GMRSequenceGraphic seqInstance = _sourceObject as GMRSequenceGraphic;

            GMSequence sequence = seqInstance?.sequenceId;

            // Rebinding and re-fitting happen only when the sequence object changes, so repeated
            // calls with the same sequence keep the current view. A non-sequence source binds
            // null.
            if(BoundObject != sequence)
            {
                m_bDoCentreFit = true;
                DirtyLayout();

                BindModelObject(sequence);
            }
        }
    }
}
