/*
 * Holds the per-item transform and colour adjustments applied on top of an item's base values. The
 * final X and Y offsets are the direct position plus extra offsets contributed by rotation, scale
 * and origin, and the reset methods clear chosen groups to zero. Being a struct, it is copied on
 * assignment, which lets snapshots keep unchanged values.
 */
namespace SolbeTec.GUI.Gadgets.Sequences;

public struct DeltaVars
{
    public float X;

    public float Y;

    public float ScaleX;

    public float ScaleY;

    public float Rotation;

    public float OriginX;

    public float OriginY;

    public float XFromRotation;

    public float YFromRotation;

    public float XFromScale;

    public float YFromScale;

    public float XFromOrigin;

    public float YFromOrigin;

    public uint ColourMultiply;

    public uint ColourAdd;
    
    public float GetXOffset()
    {
        return X + XFromRotation + XFromScale + XFromOrigin;
    }
    
    public float GetYOffset()
    {
        return Y + YFromRotation + YFromScale + YFromOrigin;
    }

    public void ResetX()
    {
        X = XFromRotation = XFromScale = XFromOrigin = 0f;
    }

    public void ResetY()
    {
        Y = YFromRotation = YFromScale = YFromOrigin = 0f;
    }

    /// <summary>
    /// Colours are left untouched, and scale is reset to 0 rather than 1.
    /// </summary>
    public void Reset()
    {
        ResetXY();
        ResetPosition();
        ResetScale();
        ResetRotation();
        ResetOrigin();
    }

    public void ResetXY()
    {
        ResetX();
        ResetY();
    }

    public void ResetPosition()
    {
        X = 0f;
        Y = 0f;
    }

    public void ResetScale()
    {
        ScaleX = 0f;
        ScaleY = 0f;
    }

    public void ResetRotation()
    {
        Rotation = 0f;
    }

    public void ResetOrigin()
    {
        OriginX = 0f;
        OriginY = 0f;
    }
}
