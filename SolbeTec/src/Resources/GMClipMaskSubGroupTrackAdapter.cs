/*
 * Treats clip-mask sub-groups as group tracks that users cannot reorder, modify or rename, while
 * keeping the rest of the inherited group-track behaviour.
 */
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Sequences.Extensions;

namespace SolbeTec.Resources
{
    public class GMClipMaskSubGroupTrackAdapter : GMGroupTrackAdapter
    {
        public override bool allowReorder => false;
        public override bool allowModify => false;
        public override bool allowRename => false;


        public GMClipMaskSubGroupTrackAdapter(ResourceBase _res) : base(_res)
        {
            
        }
    }
}
