/*
 * A checkbox used as an inspector row. It handles its own mouse events, offers its icon and value
 * text to inspector search, and ignores name and tooltip requests.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using System.Xml;
using SolbeTec.Inspector;
using SolbeTec.GUI.Styles;
namespace SolbeTec.GUI.Gadgets.Inspector;

/// <summary>
/// Represents an inspector checkbox
/// </summary>
/// <seealso cref="SolbeTec.GUI.Gadgets.CheckBox" />
/// <seealso cref="SolbeTec.Inspector.IInspectorRootGadget" />
public class InspectorCheckbox : CheckBox, IInspectorRootGadget
{
  #region Constructors

  public InspectorCheckbox() : base()
  {
    HandleMouseEvents = true;
    StyleName = "inspector_checkbox";
  }

  #endregion

  #region Properties
  public bool IsExpanded { get; set; } = true;
  #endregion

  #region Public - Methods

  public void SetNameAndTooltip(string _name, string _tooltip)
  {
  }

  public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
  {
  }

  public bool IsNameGadget(GUIBase _gadget) => false;

  /// <summary>
  /// A new array is built on each read, so the search text is whatever ValueToString returns at
  /// that moment.
  /// </summary>
  public IEnumerable<InspectorSearchElement> SearchElements => new InspectorSearchElement[]
  {
        new InspectorSearchElement(Icon, ValueToString()),
  };


  public override void Load(XmlElement _node)
  {
    // Style attributes come from the XML node first; then each child gadget declared in the node
    // is created with the owner layout and added under the checkbox.
    LayoutManager.LoadStyleAttributes(this, _node);

    LayoutManager.AddGadgets(this, _node, OwnerLayout, (GUIBase x) =>
    {
      AddChildGadget(x);
    });
  }

  #endregion
}
