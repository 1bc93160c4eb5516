/*
 * Holds a gadget, its searchable name and an optional row gadget, which defaults to null.
 */
using SolbeTec.GUI;

namespace SolbeTec.Inspector
{
  public class InspectorSearchElement
  {
    public GUIBase Gadget;
    public string Name;
    public GUIBase RowGadget;
    public InspectorSearchElement( GUIBase _g, string _name, GUIBase _rowGadget = null )
    {
      Gadget = _g;
      Name = _name;
      RowGadget = _rowGadget;
    }
  }
}
