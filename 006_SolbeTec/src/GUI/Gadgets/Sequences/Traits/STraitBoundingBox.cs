/*
 * Exposes an item's bounding box width and height and its settable oriented bounding polygon.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Traits
{
    public interface STraitBoundingBox
    {
        float BoundingBoxWidth { get; }
        float BoundingBoxHeight { get; }
        polygon OrientedBoundingBox { get; set; }
    }
}
