/*
 * Shared adapter for items placed on room layers: picks an icon from a sprite graphic's sprite,
 * finds the enclosing room, and builds a label naming the outermost item ancestor and its room.
 */
using SolbeTec.Utils;

namespace SolbeTec.Resources
{
    public class GMRItemAdapter : IDEResourceAdapter
    {
        public virtual string itemBaseName => "graphic_";

        public override string iconPath
        {
            get
            {
                string iconpath = (this.Resource as GMRSpriteGraphic)?.spriteId?.adapter<GMSpriteAdapter>()?.iconPath;
                if (iconpath != null)
                    return iconpath;

                return base.iconPath;
            }
        }

        public string RootParentItemInfo()
        {
            var self = this.Resource as GMRItem;
            // Worked case: a graphic G inside item P, whose parent is room R. P's call finds its
            // parent is not a GMRItem and returns null, so G returns "P: R". Deeper nesting
            // returns the outermost item's label.
            if (self.parent != null)
            {
                var pi = self.parent as GMRItem;
                if (pi != null)
                {
                    string rootinfo = self.parent.adapter<GMRItemAdapter>().RootParentItemInfo();
                    if (!string.IsNullOrEmpty(rootinfo))
                        return rootinfo;
                }
                // The room part comes from ParentRoom, which can be null if no GMRoom is found
                // above.
                return pi != null ? pi.name + ": " + ParentRoom.name : null;
            }
            return null;
        }

        public GMRoom ParentRoom
        {
            get
            {
                ResourceBase it = this.Resource.parent;
                // The exact type is compared, so a subclass of GMRoom in the chain is stepped
                // past, not returned.
                while (it != null && it.GetType() != typeof(GMRoom))
                {
                    it = it.parent;
                }
                return it as GMRoom;
            }
        }
        public GMRItemAdapter(ResourceBase _res) : base(_res) { }
    }
}
