using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;


namespace SolbeTec.Plugins.RoomEditor
{
  /// <summary>
  /// Contents view for instances in a layer panel.
  /// </summary>
  class RoomEditor_LayerInstancesView : LayerContentsView<GMRInstance>
  {
    /// <summary>
    /// Override of LayerContentsView::GetSourceInfo.
    /// </summary>
    protected override string GetSourceInfo( GMRInstance _item )
    {
      // Instances without an object give an empty source string in the tooltip, not a null.
      return _item.objectId == null ? "" : _item.objectId.name;
    }
  }
}
