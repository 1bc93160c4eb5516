using System.Xml;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI;

// In theory this isn't needed. In practice we want to inherit from GUIBase elsewhere which means multiple inheritance
// which means we're stuck replicating behaviour from the interface.
internal class BasicGadget : GUIBase, IGadget {
    /// <summary>
    /// Every member forwards to the LayoutManager Basic helpers, so this gadget has no layout
    /// behaviour of its own.
    /// </summary>
    public void Load(XmlElement _node) {
        LayoutManager.BasicLoad(this, _node);
    }

    public void AddLayout(XmlElement _node, LayoutInstanceID _layout) {
        // Passes true for the last argument of BasicAddLayout.
        LayoutManager.BasicAddLayout(this, _node, _layout, true);
    }

    public XmlElement? Save(XmlElement _parentNode, XmlDocument _document) {
        return LayoutManager.BasicSave(this, _parentNode, _document);
    }
}
