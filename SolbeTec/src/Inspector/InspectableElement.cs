/*
 * Builds a tree of inspector entries. Each node wraps one InspectableAttribute, and AddAttribute
 * appends a child node whose flags are derived from that attribute.
 */
using System.Collections.Generic;

namespace SolbeTec.Inspector
{
  public class InspectableElement
  {
    public IList<InspectableElement> Children  ;
    public bool                      IsCategory    { get; set; }
    public bool                      AutoExpand    { get; set; }
    public bool                      IsRoot        { get; set; }
    public bool                      IsPropertyOrField  { get; set; }
    public bool                      IsMethod     { get; set; }
    public InspectableAttribute Attribute     { get; set; }

    public void AddAttribute( InspectableAttribute _structure )
    {
      // Children starts null and is only created when the first attribute is added, so a node that
      // never gets an attribute keeps a null list.
      if (Children == null)
        Children = new List<InspectableElement>( 16 );

            InspectableElement @inspectableElement = new InspectableElement() { Attribute = _structure };

            // A delegate counts as a method even when it has an attached property or field, and
            // IsPropertyOrField is set only for non-delegates.
            inspectableElement.IsPropertyOrField = (_structure.IsDelegate == false && (_structure.AttachedProperty != null || _structure.AttachedField != null));
            inspectableElement.IsMethod = (_structure.AttachedMethod != null || _structure.IsDelegate);
            inspectableElement.IsCategory = (_structure.Category != null);
            inspectableElement.AutoExpand = _structure.AutoExpand;
            Children.Add(inspectableElement);
        }}
}
