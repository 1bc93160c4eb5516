/*
 * Holds where an animation's frame image lives, how many frames it has, how many lie on each row
 * and each frame's size.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets
{
  public class AnimatedImageInfo : System.ICloneable
  {
    public string filepath;
    public int totalImages;
    public int imagesPerRow;
    public ipoint frameSize;

    public override string ToString()
    {
      return string.Format("{{ image:'{0}', total: {1}, row: {2}, size: [{3}, {4}] }}", filepath, totalImages, imagesPerRow, frameSize.x, frameSize.y);
    }

    /// <summary>
    /// Fails on a null instance or path, zero or negative counts, or a null frame size.
    /// </summary>
    public static bool Valid(AnimatedImageInfo _info)
    {
      return _info != null &&
                _info.filepath != null && _info.totalImages > 0 && _info.imagesPerRow > 0 &&
                (object)_info.frameSize != null;
    }

    /// <summary>
    /// Returns object, so callers cast the copy back.
    /// </summary>
    public object Clone()
    {
      return new AnimatedImageInfo()
      {
        filepath = filepath,
        totalImages = totalImages,
        imagesPerRow = imagesPerRow,
        frameSize = frameSize
      };
    }
  }
}
