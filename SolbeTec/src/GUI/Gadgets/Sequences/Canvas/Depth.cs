/*
 * Links a track to its canvas element, with a render order that starts at zero; all fields are
 * public and writable.
 */
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    internal class Depth
    {
        public ICanvasElement element;
        public GMBaseTrack track;
        public int renderOrder;

        public Depth(GMBaseTrack _track, ICanvasElement _element)
        {
            renderOrder = 0;
            track = _track;
            element = _element;
        }
    }
}
