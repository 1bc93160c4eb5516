/*
 * Two checkbox types tie a checkbox to one boolean member of a room layer: visibility, or
 * hierarchyFrozen (locking). Each gets its layers by calling the bound property's getter through
 * reflection, then reads and writes the member through IsActive and UpdateProperty.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.GUI.Styles;
using System.Collections.Generic;

namespace SolbeTec.Plugins.RoomEditor
{
  /// <summary>
  /// Visibility checkbox for use in layer contents views.
  /// </summary>
  class RoomEditor_LayerVisibilityCheckbox : LayerPropertyCheckbox<GMRLayer>
  {
    protected override List<GMRLayer> AllLayers
    {
      get
      {
        // Yields null, not an empty list, when no property is bound or the getter's value is not a
        // ResourceList<GMRLayer>.
        ResourceList<GMRLayer> layers = m_bindProperty != null ? m_bindProperty.GetMethod.Invoke( BoundObject, null ) as ResourceList<GMRLayer> : null;
        return layers != null ? GMRoom.RetrieveAllSubLayers( layers ) : null;
      }
    }


    protected override string PropertyName => "visible";
    protected override void UpdateProperty( GMRLayer _layer, bool _checked )
    {
      _layer.visible = _checked;
    }
    protected override bool IsActive( GMRLayer _layer )
    {
      return _layer.visible;
    }
  }

	/// <summary>
  /// Frozen (locked) checkbox for use in layer contents views.
  /// </summary>
  class RoomEditor_LayerLockedCheckbox : LayerPropertyCheckbox<GMRLayer>
  {
    protected override List<GMRLayer> AllLayers
    {
      get
      {
        ResourceList<GMRLayer> layers = m_bindProperty != null ? m_bindProperty.GetMethod.Invoke( BoundObject, null ) as ResourceList<GMRLayer> : null;
        return layers != null ? GMRoom.RetrieveAllSubLayers( layers ) : null;
      }
    }


    /// <summary>
    /// Names the same member that UpdateProperty writes and IsActive reads.
    /// </summary>
    protected override string PropertyName => "hierarchyFrozen";
    protected override void UpdateProperty( GMRLayer _layer, bool _checked )
    {
      // A true value makes LayerContentsView.EditEnabled false for this layer, which blocks
      // deleting and dropping items in its contents view.
      _layer.hierarchyFrozen = _checked;
    }
    protected override bool IsActive( GMRLayer _layer )
    {
      return _layer.hierarchyFrozen;
    }
  }
}
