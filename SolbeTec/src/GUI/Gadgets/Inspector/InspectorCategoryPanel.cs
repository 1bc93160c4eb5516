/*
 * A collapsible inspector panel that exposes its content stack's gadgets as StackedGadgets, hiding
 * any inherited member with that name.
 */
using System.Collections.ObjectModel;
using SolbeTec.GUI.Layout;
namespace SolbeTec.GUI.Gadgets.Inspector;

public class InspectorCategoryPanel : CollapsibleInspectorPanel
{
  #region Properties
  public new ReadOnlyCollection<GUIBase> StackedGadgets => m_contentStack.StackedGadgets;
  #endregion
}
