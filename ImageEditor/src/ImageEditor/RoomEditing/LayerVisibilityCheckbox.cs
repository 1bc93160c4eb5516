/*
 * Two concrete layer checkboxes over the layers reached from the same bound property: one reflects
 * and sets each layer's visible flag, the other its hierarchyFrozen flag.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor.RoomEditing
{
    internal class RoomEditor_LayerVisibilityCheckbox : LayerPropertyCheckbox<GMRLayer>
    {
        protected override List<GMRLayer> AllLayers
        {
            get
            {
                // Reads the bound property through its getter on BoundObject; a missing binding,
                // or a value that is not a ResourceList<GMRLayer>, yields null, which leaves the
                // box unchecked and drops all subscriptions.
                var layers = m_bindProperty != null ? m_bindProperty.GetMethod.Invoke(BoundObject, null) as ResourceList<GMRLayer> : null;
                return layers != null ? GMRoom.RetrieveAllSubLayers(layers) : null;
            }
        }

        /// <summary>
        /// nameof keeps this string equal to the property name carried in change notifications,
        /// which the base class compares against.
        /// </summary>
        protected override string PropertyName => nameof(GMRLayer.visible);

        protected override void UpdateProperty(GMRLayer _layer, bool _checked)
        {
            _layer.visible=_checked;
        }

        protected override bool IsActive(GMRLayer _layer)
        {
            return _layer.visible;
        }
    }

    internal class RoomEditor_LayerLockedCheckbox : LayerPropertyCheckbox<GMRLayer>
    {
        protected override List<GMRLayer> AllLayers
        {
            get
            {
                var layers = m_bindProperty != null ? m_bindProperty.GetMethod.Invoke(BoundObject, null) as ResourceList<GMRLayer> : null;
                return layers != null ? GMRoom.RetrieveAllSubLayers(layers) : null;
            }
        }
        /// <summary>
        /// Must name the same property that UpdateProperty and IsActive touch, or layer changes
        /// would never resync the box.
        /// </summary>
        protected override string PropertyName => nameof(GMRLayer.hierarchyFrozen);

        protected override void UpdateProperty(GMRLayer _layer, bool _checked)
        {
            _layer.hierarchyFrozen=_checked;
        }

        protected override bool IsActive(GMRLayer _layer)
        {
            return _layer.hierarchyFrozen;
        }
    }
}
