/*
 * Holds a canvas item's transform offsets for each component, plus two colour values, with helpers
 * that total the position offsets and zero groups of fields.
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

  /// <summary>
  /// The effective offset sums the base value and the parts from rotation, scale and origin. X=10,
  /// XFromRotation=2, XFromScale=-1 and XFromOrigin=0 give 11.
  /// </summary>
  public float GetXOffset() => this.X + this.XFromRotation + this.XFromScale + this.XFromOrigin;

  public float GetYOffset() => this.Y + this.YFromRotation + this.YFromScale + this.YFromOrigin;

  public void ResetX() => this.X = this.XFromRotation = this.XFromScale = this.XFromOrigin = 0.0f;

  public void ResetY() => this.Y = this.YFromRotation = this.YFromScale = this.YFromOrigin = 0.0f;

  /// <summary>
  /// Reset zeroes every float field, including ScaleX and ScaleY, and leaves ColourMultiply and
  /// ColourAdd unchanged.
  /// </summary>
  public void Reset()
  {
    this.ResetXY();
    this.ResetPosition();
    this.ResetScale();
    this.ResetRotation();
    this.ResetOrigin();
  }

  public void ResetXY()
  {
    this.ResetX();
    this.ResetY();
  }

  public void ResetPosition() => this.X = this.Y = 0.0f;

  public void ResetScale() => this.ScaleX = this.ScaleY = 0.0f;

  public void ResetRotation() => this.Rotation = 0.0f;

  public void ResetOrigin() => this.OriginX = this.OriginY = 0.0f;
}
