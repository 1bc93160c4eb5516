/*
 * A list row that draws an optional icon and caption inside a private grid and can hold nested
 * ListViewItem children. Children passed to AddChildGadget are not attached as ordinary child
 * gadgets. They are kept in the Children list with a Parent back-link, and FindGadget,
 * RemoveGadget, ClearItems and Destroy all walk that list. The constructor attaches the grid
 * through base.AddChildGadget, because the override here rejects anything that is not a
 * ListViewItem. Mouse enter and leave toggle a hover flag, and the render callback paints one
 * background: hover, then selection, then highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
    public class ListViewItem : GUIBase, IGadget
    {
        public delegate void Selected();

        private bool m_isMouseOver;
        private bool m_hasLabel;
        private GMSprite m_associatedSprite;
        /// <summary>
        /// Set when the first non-empty caption puts the label into the grid, so setting both
        /// Caption and LocalisedCaption adds it only once.
        /// </summary>
        private ImageRef m_icon;
        private bool m_isSelected;
        private string m_iconPath;
        
        private readonly Grid m_grid = new Grid { StyleName = "list_view_item_grid", HandleMouseEvents = false };
        /// <summary>
        /// Created with requests disabled, so nothing is fetched until IconPath receives a new
        /// value.
        /// </summary>
        private readonly Image m_image = new Image { StyleName = "list_view_item_icon", HandleMouseEvents = false, RequestDisabled = true };
        private readonly Label m_label = new Label { StyleName = "list_view_item_label", HandleMouseEvents = false };
        public readonly IList<ListViewItem> Children = new List<ListViewItem>();
        [CSS("selection_colour", "the color when selected")]
        public Colour SelectedColor { get; set; }
        [CSS("mouse_over_colour", "the color when active")]
        public Colour ActiveColor { get; set; }

        [CSS("icon", "the item icon path")]
        public string IconPath
        {
            get { return m_iconPath; }
            set
            {
                // Rendering reassigns this every frame when Resource is set, so an unchanged path
                // returns here without touching the image.
                if (value == m_iconPath)
                    return;

                m_image.RequestDisabled = false;
                m_image.FontImagePath = value;

                m_iconPath = value;
            }
        }

        public IconTTF FontIcon { get; private set; }

        [CSS("caption", "the item caption")]
        public string Caption
        {
            get { return m_label.Caption; }
            set
            {
                m_label.Caption = value;
                AddLabel();
            }
        }

        [CSS("localised_caption", "the localised item caption")]
        public string LocalisedCaption
        {
            get { return m_label.LocalisationCaption; }
            set
            {
                m_label.LocalisationCaption = value;
                AddLabel();
            }
        }

        [CSS("localise_arguments", "the localised item caption")]
        public string[] LocalisedArguments
        {
            get { return m_label.LocalisationArguments; }
            set { m_label.LocalisationArguments = value; }
        }

        public bool IsSelected
        {
            get { return m_isSelected; }
            // Only code in this assembly can change selection, and every change asks for a redraw
            // so the selection colour appears or clears.
            internal set
            {
                m_isSelected = value;
                RequireRender = true;
            }
        }

        public bool IsGroup { get; set; }
        public bool IncludeInItemCount { get; set; } = true;
        public ListViewItem Parent { get; internal set; }
        public Colour HighlightColor { get; set; }
        public ResourceBase Resource { get; set; }
        public WeakEventStruct<Selected> OnSelected = new WeakEventStruct<Selected>();

        private ListViewItem(string _caption = null, string _localisedCaption = null)
        {
            AcceptsFlow = true;
            StyleName = "list_view_item";
            HandleMouseEvents = true;

            // register for events
            OnRender.DoEveryTime(ListViewItem_Render);

            // Hover only sets a flag and asks for a redraw. The background is actually painted in
            // ListViewItem_Render.
            OnEnter.DoEveryTime((float _x, float _y, eMouseButtons _query) =>
            {
                m_isMouseOver = true;
                RequireRender = true;
            });

            OnLeave.DoEveryTime((float _x, float _y, eMouseButtons _query) =>
            {
                m_isMouseOver = false;
                RequireRender = true;
            });

            // set label, if we have one
            if (_caption != null)
                Caption = _caption;
            if (_localisedCaption != null)
                LocalisedCaption = _localisedCaption;

            // Cells already in the grid are set not to handle mouse events, matching the grid,
            // image and label.
            foreach (GUIBase child in m_grid.GridCells)
                child.HandleMouseEvents = false;

            // If a caption was passed, its setter has already placed the label, so this AddLabel
            // call then does nothing.
            m_grid.AddChildGadget(m_image, 0, 0, 1, 1);
            AddLabel();

            // self
            base.AddChildGadget(m_grid);
        }

        public ListViewItem() :
            this(null, null) { }

        public ListViewItem(ResourceBase _resourceId, string _localisedCaption = null, string _caption = null) :
            this(_caption, _localisedCaption)
        {
            // The icon is not set here. ListViewItem_Render looks it up from this resource on each
            // render.
            Resource = _resourceId;
        }

        public ListViewItem(string _icon, string _localisedCaption = null, string _caption = null) :
            this(_caption, _localisedCaption)
        {
            if (_icon != null)
                IconPath = _icon;
        }

        public override void Destroy()
        {
            base.Destroy();

            // Children are destroyed after the item itself, and any child already destroyed
            // elsewhere is skipped.
            if (Children?.Any() == true)
            {
                foreach (ListViewItem child in Children)
                    if (!child.Destroyed)
                        child.Destroy();
            }
        }

        private Image m_warningIcon;

        public void AddWarningIcon(string _stylename, string _tooltip)
        {
            // Only the first call has any effect. The icon goes into cell (0, 0), the same cell as
            // the item icon, and the tooltip is set on the item itself.
            if (m_warningIcon != null) return;

            m_warningIcon = new Image { StyleName = _stylename };
            m_grid.AddChildGadget(m_warningIcon, 0, 0, 1, 1);
            if (_tooltip != null)
                ToolTipLocalisationCaption = _tooltip;
        }

        public void ClearItems()
        {
            // Iterates over a copy, because RemoveGadget removes each child from Children and
            // changing a List while enumerating it throws.
            foreach (ListViewItem child in Children.ToList())
            {
                child.RemoveFromParent();
                RemoveGadget(child);
            }
        }

        private void ListViewItem_Render(TimeSpan deltaTime, rect contentArea)
        {
            // Update resource if ID is set
            if (Resource != null)
            {
                IconPath = ResourcesHelper.GetResourceIcon(Resource);
            }
            
            // Only one quad is drawn. Hover outranks selection, and selection outranks the
            // highlight, which is drawn only when non-null.
            if (m_isMouseOver)
                Scene.DrawQuad(contentArea.x, contentArea.y, contentArea.w, contentArea.h, ActiveColor);
            else if (IsSelected)
                Scene.DrawQuad(contentArea.x, contentArea.y, contentArea.w, contentArea.h, SelectedColor);
            else if (HighlightColor != null)
                Scene.DrawQuad(contentArea.x, contentArea.y, contentArea.w, contentArea.h, HighlightColor);
        }

        private void AddLabel()
        {
            // The label joins the grid only when some caption is non-empty, so an item with no
            // caption has just the icon cell.
            if (!m_hasLabel && (!string.IsNullOrEmpty(Caption) || !string.IsNullOrEmpty(LocalisedCaption)))
            {
                // label is always row 0
                m_grid.AddChildGadget(m_label, 1, 0, 1, 1);
                m_hasLabel = true;
            }
        }

        public override void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            // A gadget that is not a ListViewItem breaks into the debugger and is dropped without
            // being stored.
            if (!(_gadget is ListViewItem item))
            {
                YYDebug.BreakDebugger();
                return;
            }

            // A single child marks the item as a group, and removing children does not clear the
            // flag.
            IsGroup = true;
            
            // children are linked to their parents via this
            item.Parent = this;
         
            // An index of -1 appends. Any other index is passed to List.Insert, which throws if it
            // is outside 0 to Count.
            if (_index == -1)
                Children.Add(item);
            else
                Children.Insert(_index, item);
        }

        public override GUIBase FindGadget(string _layoutid, bool _recurse = true)
        {
            // search our children first
            foreach (ListViewItem child in Children)
            {
                // The children are not in the base gadget tree, so they are searched first,
                // depth-first. A match on a child's LayoutID name wins before its descendants are
                // searched.
                if (child.LayoutID != null && child.LayoutID.Name == _layoutid)
                    return child;

                if (_recurse)
                {
                    GUIBase found = child.FindGadget(_layoutid, _recurse);
                    if (found != null)
                        return found;
                }
            }

            return base.FindGadget(_layoutid, _recurse);
        }

        public override bool RemoveGadget(GUIBase _gadget)
        {
            if (_gadget is ListViewItem item)
            {
                // Clears the back-link and drops the item from Children, then still defers to the
                // base removal for its result.
                item.Parent = null;
                Children.Remove(item);
            }

            return base.RemoveGadget(_gadget);
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            // Only direct child elements named ListViewItem are read. Each one becomes a new item
            // that is appended in document order.
            foreach (var node in _node.OfType<System.Xml.XmlElement>())
            {
                if (node.Name != "ListViewItem")
                    continue;

                // load from node
                ListViewItem item = new ListViewItem();
                LayoutManager.BasicLoad(item, node);
                AddChildGadget(item);
            }
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
    }
}
