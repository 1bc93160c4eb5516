/*
 * Picks the image path for a gadget bound to a sprite. The full_image style chooses between the
 * first frame's composite image and the sprite's icon. Object and tile-set controllers supply a
 * sprite view, and sprite controllers supply a frame list. Any other binding falls back to the
 * base Image behaviour.
 */
using System.Collections;

namespace SolbeTec.GUI.Gadgets
{
	public class ResourceImage : Image
	{
		[GUI.Styles.CSS("full_image", "use the fullsize sprite image if set (use the icon otherwise)", GUI.Styles.eCSSMode.Style)]
		public bool UseFullImage
		{
			get;
			set;
		}

		public ResourceImage()
		{

		}

        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // Object and tile-set controllers bind a sprite view; a null or non-sprite value
            // disables the request and leaves ImagePath unchanged.
            if(BoundObject is MVCFormat.GMObject_Controller || BoundObject is MVCFormat.GMTileSet_Controller)
            {
                MVCFormat.GMSprite_View spr = _propertyValue as MVCFormat.GMSprite_View;
                if (spr != null)
                {
                    RequestDisabled = false;
                    // The full image needs at least one frame, so a sprite with no frames falls
                    // back to its icon even when UseFullImage is set.
                    if (UseFullImage && spr.hasFrames)
                    {
                        ImagePath = spr.frames[0].GetCompositePath();
                    }
                    else
                    {
                        ImagePath = spr.iconFile;
                    }
                }
                else
                {
                    RequestDisabled = true;
                }
            }
            else if(BoundObject is MVCFormat.GMSprite_Controller && _propertyValue is IList)
            {
				// For sprite controllers the bound value is the frame list, while the icon is read
				// from the controller itself rather than from that value.
				if(UseFullImage)
				{
                    IList frames = _propertyValue as IList;

                    // An empty list, or a first element that is not a frame controller, leaves
                    // ImagePath as it was.
                    if (frames != null && frames.Count > 0)
                    {
                        MVCFormat.GMSpriteFrame_Controller frame = frames[0] as MVCFormat.GMSpriteFrame_Controller;
                        if (frame != null)
                        {
                            ImagePath = frame.GetCompositePath();
                        }
                    }
                }
				else
				{
                    MVCFormat.GMSprite_Controller spr = BoundObject as MVCFormat.GMSprite_Controller;
                    ImagePath = spr.iconFile;
                }
            }
			else
			{
                base.SetFromBoundProperty(_propertyValue);
            }
        }
	}
}
