/*
 * Holds one node of the asset tree, built from either an editor resource or a list view item, with
 * links to its parent and its children.
 */
using System.Collections.Generic;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Explorer
{
    public class AssetTreeNode
    {
        public List<AssetTreeNode> Children
        {
            get;
            private set;
        }
        public AssetTreeNode ParentNode
        {
            get;
            private set;
        }

        // editor resource
        public ResourceBase Resource;

        // folder (rather, asset may not be a resource)
        public bool IsFolder;
        public string Name;

        // image if resource is not available
        public string ImagePath;

        // listview item, if present (always present for gml files)
        public ListViewItem ListViewItem;

        /// <summary>
        /// Resource-based nodes take only the name. IsFolder stays false and ListViewItem stays
        /// null.
        /// </summary>
        public AssetTreeNode(ResourceBase _res)
        {
            Resource = _res;
            Name = Resource.name;
        }

        /// <summary>
        /// Copies the item's group flag, caption, icon path and resource, and keeps the item so a
        /// tree selection can act on it.
        /// </summary>
        public AssetTreeNode(ListViewItem _lvItem)
        {
            ListViewItem = _lvItem;
            IsFolder = _lvItem.IsGroup;
            Name = _lvItem.Caption;
            ImagePath = _lvItem.IconPath;
            Resource = _lvItem.Resource;
        }

        public void AddChildNode(AssetTreeNode node)
        {
            // Children stays null until the first child is added, so code that reads it must
            // handle null for nodes with no children.
            if (Children == null)
                Children = new List<AssetTreeNode>();

            Children.Add(node);
            node.ParentNode = this;
        }
    }
}
