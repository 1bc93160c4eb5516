/*
 * Pick-whip context that carries the resource, name, canvas item and icon or image describing a
 * canvas target, created with the gadget that started the pick.
 */
using Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class CanvasTargetEventContext : PickWhipContext
    {
        public ResourceBase TargetId { get; set; }
        public string TargetName { get; set; }
        public CanvasItem CanvasItem { get; set; }

        public IconTTF TargetFontIcon { get; set; }
        public string TargetImage { get; set; }

        public CanvasTargetEventContext(GUIBase _sender)
            : base(_sender)
        {
        }
    }
}
