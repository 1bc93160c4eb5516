/*
 * Points an Image at one frame of a sprite and reports the sprite's size through out parameters.
 * Vector sprites use the frame's composite vector shape when it exists. Otherwise, and for every
 * other sprite type, the image loads the frame's composite image file.
 */
using System.Linq;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
    public static class ImageExtensionMethods
    {
        public static void SetImageFromSprite(this Image image, GMSprite sprite, int frameIndex, out int spriteWidth, out int spriteHeight)
        {
            // A null sprite, or one without frames, clears the image path and reports zero size.
            // frameIndex is used as given to index sprite.frames.
            if (sprite != null && sprite.frames.Any())
            {
                var vector = false;

                if (sprite.type == eGMSpriteType.Vector)
                {
                    var image2 = sprite.frames[frameIndex].GetCompositeImage();
                    var compositeVectorImage = image2 as GMSpriteVector;
                    if (compositeVectorImage != null && compositeVectorImage.shape != null)
                    {
                        image.SetVectorImage(compositeVectorImage.shape);
                        vector = true;
                    }

                    // Snapshot if we're missing image
                    if (!vector)
                    {
                        // With no usable shape, the frame's adapter is asked to create the vector
                        // composite, and this call falls back to the composite file path below.
                        sprite.frames[frameIndex].adapter<GMSpriteFrameAdapter>().CreateVectorCompositeImage();
                    }
                }

                if (!vector)
                {
                    var path = sprite.frames[frameIndex].GetFullCompositePath();
                    image.ImagePath = path;
                }

                // Width and height come from the sprite as a whole, not from the chosen frame.
                spriteWidth = sprite.width;
                spriteHeight = sprite.height;
            }
            else
            {
                image.ImagePath = null;
                spriteWidth = 0;
                spriteHeight = 0;
            }
        }
    }
}
