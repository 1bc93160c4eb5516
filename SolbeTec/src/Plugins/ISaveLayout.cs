using System.Xml;

namespace SolbeTec.Plugins
{
    //
    // Implemented by subsystems, implements only a layout level save. Will be explicitly
    // called by the layout manager.
    //    
    public interface ISaveLayout
    {
        //
        // The parent is created by the LayoutManager: Add XML nodes as appropriate,
        // applying appropriate names relating to the source instance type.
        //
        void SaveLayout(XmlDocument _xmlDoc, XmlElement _parentNode, bool _withWorkspacePosition);
    }
}
