/*
 * Adapts room items for the IDE. It takes the icon from a sprite graphic's sprite adapter, falling
 * back to the base icon. It also walks the parent chain upward to find the owning room and to
 * describe an item by its topmost item ancestor.
 */
namespace SolbeTec.Resources
{
    using SolbeTec.Graphics;
    using SolbeTec.Utils;

    public class GMRItemAdapter : IDEResourceAdapter
    {
        public override string iconPath
        {
            get
            {
                return (Resource as GMRSpriteGraphic)?.spriteId?.adapter<GMSpriteAdapter>()?.iconPath ?? base.iconPath;
            }
        }
        
        /// <summary>
        /// Describe this item by its topmost parent item and the room holding it.
        /// </summary>
        public string RootParentItemInfo()
        {
            GMRItem myParentWrapper = Resource as GMRItem;
            if (myParentWrapper.parent != null)
            {
                GMRItem myParent = myParentWrapper.parent as GMRItem;
                if (myParent != null)
                {
                    // Asks the parent first, and any non-empty answer wins, so the topmost item
                    // ancestor is reported. E.g. C inside B inside A: if A's parent is not a
                    // GMRItem, A returns null, B returns "A: <room>", and C passes that up.
                    string result = myParentWrapper.parent.adapter<GMRItemAdapter>().RootParentItemInfo();
                    if (!string.IsNullOrEmpty(result))
                        return result;
                    return myParent.name + ": " + ParentRoom.name;
                }
                // A parent that is not a GMRItem ends the chain with null.
                return null;
            }
            return null;
        }

        public GMRoom ParentRoom
        {
            get
            {
                ResourceBase p = base.Resource.parent;
                // The match is on the exact GMRoom type, so a subclass would be climbed past; a
                // null result means no room ancestor.
                while (p != null && p.GetType() != typeof(GMRoom))
                    p = p.parent;
                return p as GMRoom;
            }
        }

        public GMRItemAdapter(ResourceBase _res)
            : base(_res)
        {
        }
    }
}
