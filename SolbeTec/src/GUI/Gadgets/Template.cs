/*
 * A gadget named "template" that renders its content on every render pass and hands XML loading,
 * layout and saving to LayoutManager's generic basic helpers.
 */
using System.Xml;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    public class Template : GUIBase, IGadget
    {
        public Template() : base( "template" )
        {
            OnRender.DoEveryTime( RenderContent );
        }

        public void Load(XmlElement _node )
        {
            LayoutManager.BasicLoad<Template>( this, _node );
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            // The final true is passed through to the layout helper.
            LayoutManager.BasicAddLayout<Template>(this, _node, _instance, true);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument )
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }
    }
}
