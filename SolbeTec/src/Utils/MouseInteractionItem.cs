/*
 * Declares, without implementing, the geometry an item must expose to take part in mouse editing:
 * position, rotation, scale, origin settings, frame size, bounding rectangles and a global matrix.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Utils
{
  public abstract class MouseInteractionItem
  {
    public abstract point GetLocalDimensions();

    /// <summary>
    /// assuming origin is 0,0, this is the full original image size
    /// </summary>
    public abstract point GetOriginalDimensions();

    public abstract float GetRotation();
    public abstract point GetPosition();
    public abstract point GetLocalOrigin();
    public abstract point GetScale();
    public abstract float FrameW { get; }
    public abstract float FrameH { get; }
    public abstract bool CentreOrigin { get; }
    public abstract eOrigin FrameOrigin { get; }
    public abstract rect GetLocalAxisAlignedBounds();
    public abstract rect GetGlobalAxisAlignedBounds();
    public abstract point GetLocalAxisAlignedCenter();
    /// <summary>
    /// Takes the coordinates by ref, so an implementation returns the converted point by
    /// overwriting the caller's two variables.
    /// </summary>
    public abstract void ConvertAAPosToOBB(ref float _x, ref float _y, point _centre, float _rotation);
    public abstract rect CalculateGlobalAABB();
    public abstract Matrix4 GetGlobalMatrix();
  }
}
