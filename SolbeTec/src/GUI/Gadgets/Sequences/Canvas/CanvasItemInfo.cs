/*
 * Pairs a canvas item with a keyframe and an optional parent element; the constructor leaves the
 * parent null.
 */
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    internal class CanvasItemInfo
    {
        public CanvasItem item;
        public IKeyframe keyframe;
        public ICanvasElement parent;

        public CanvasItemInfo(CanvasItem _item, IKeyframe _keyframe)
        {
            parent = null;
            item = _item;
            keyframe = _keyframe;
        }
    }
}
