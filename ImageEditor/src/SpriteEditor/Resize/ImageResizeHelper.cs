/*
 * Builds new images at a target size, frame by frame, either by resizing the canvas or by scaling.
 * Resizing places each frame's pixels into a new bitmap of the target size, using an offset and
 * source rectangle derived from the anchor. Scaling resamples each frame through an interpolator.
 * Each public method does its setup once, then returns one new TelvoTia per source frame.
 */
#region Using Statements

using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;

#endregion

namespace SolbeTec.Plugins.SpriteEditor.Resize
{
	internal static class ImageResizeHelper
	{
		public static TelvoTia[] ResizeImage(TelvoTia _image, int _newWidth, int _newHeight, eAnchor _anchor)
		{
			// The offset and source rectangle depend only on the sizes and the anchor, so they are
			// computed once and reused for every frame.
			ImageData.CalculateResize(_image.Width, _image.Height, _newWidth, _newHeight, (int)_anchor, out ipoint offset, out irect srcRect);
			var result = new TelvoTia[_image.FrameCount];
			for (int i = 0; i < _image.FrameCount; i++)
			{
				uint[] resizedPixels = Resize(_image, i, _newWidth, _newHeight, offset, srcRect);
				result[i] = new TelvoTia(_newWidth, _newHeight, resizedPixels);
			}
			return result;
		}

        public static TelvoTia[] ScaleImage(TelvoTia _image, int _newWidth, int _newHeight, eImageInterp _interpolation)
        {
            // A single interpolator is fetched once and shared by all frames.
            IInterpolator interpolator = InterpolatorFactory.GetInterpolator(_interpolation);

            var result = new TelvoTia[_image.FrameCount];
            for (int i = 0; i < _image.FrameCount; i++)
            {
                uint[] scaledPixels = Scale(_image, i, _newWidth, _newHeight, interpolator);
                result[i] = new TelvoTia(_newWidth, _newHeight, scaledPixels);
            }
            return result;
        }

        static uint[] Resize(TelvoTia _image, int _frame, int _width, int _height, ipoint _offset, irect _srcRect)
        {
			Bitmap32 source = new Bitmap32(_image.Width, _image.Height, _image.GetPixelsUint(_frame));
			Bitmap32 resized = new Bitmap32(_width, _height);
			resized.PasteBitmapRegion(source, _srcRect, _offset);
			return resized.Data;
        }

        static uint[] Scale(TelvoTia _image, int _frame, int _width, int _height, IInterpolator _interpolator)
        {
            Bitmap32 source = new Bitmap32(_image.Width, _image.Height, _image.GetPixelsUint(_frame));
            Bitmap32 scaled = source.ScaleBitmap(_width, _height, _interpolator);
            return scaled.Data;
        }
	}
}
