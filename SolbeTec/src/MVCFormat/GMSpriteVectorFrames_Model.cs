/*
 * Enums for sprite format, collision kind, bounding-box mode and associated file kinds.
 */
using System.Drawing;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GMX;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Utils;

namespace SolbeTec.MVCFormat
{
    public enum eGMSpriteType
    {
        Bitmap = 0,
        SWF = 1,
        Spine = 2,
        Vector = 3
    }
    public enum eSpriteColKind
    {
        Rectangle = 1,
        Ellipse = 2,
        Diamond = 3,
        /// <summary>
        /// Precise has value 0 even though it is listed after Rectangle, Ellipse and Diamond.
        /// </summary>
        Precise = 0,
        PrecisePerFrame = 4,
        RectangleRotation = 5
    }
    public enum eBboxMode
    {
        Automatic = 0,
        FullImage = 1,
        Manual = 2
    }
    /// <summary>
    /// Stored as a byte.
    /// </summary>
    public enum eSpriteAssociatedFile : byte
    {
        SWF = 0,
        Json = 1,
        Atlas = 2,
        SpineTexture = 3
    }
}
