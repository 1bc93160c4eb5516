using System.Xml;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A plain container of gadgets built from a layout (a radio group, a settings page), saved
    /// and loaded with its contents.
    /// </summary>
    public class Group : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        public Group()
            : base("group")
        {
        }

        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
    }
}
