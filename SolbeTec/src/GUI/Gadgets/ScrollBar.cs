/*
 * Defines horizontal and vertical scroll bar gadgets that differ only in the direction and style
 * name they pass to the shared ScrollBar base. Each one meets the IGadget contract by handing its
 * XML load, layout and save work to LayoutManager. It passes its own concrete type to the generic
 * helpers.
 */
using System.Xml;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    public class HorizontalScrollBar : ScrollBar,IGadget
    {
        /// <summary>
        /// The base constructor runs before this body, so the direction and style name are fixed
        /// before anything else touches the gadget.
        /// </summary>
        public HorizontalScrollBar() : base(eGUIDirection.Horizontal, "horizontal_scrollbar")
        {
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<HorizontalScrollBar>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<HorizontalScrollBar>(this, _node, _instance);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
        }
    }

    public class VerticalScrollBar : ScrollBar, IGadget
    {
        public VerticalScrollBar() : base(eGUIDirection.Vertical, "vertical_scrollbar")
        {
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<VerticalScrollBar>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<VerticalScrollBar>(this, _node, _instance);
        }
        
        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
        }
    }
}
