/*
 * Inspector extension for room layers. It opens the owning room's editor with the selected layers
 * selected, and deactivates the inspector when the first target layer has a frozen hierarchy.
 * Layers from rooms other than the first layer's room are left in the caller's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    class RoomLayerBaseInspectorExt : InspectorResourceExt
    {
        public override Type SupportedType => typeof(GMRLayer);

        public override void OpenResourceEditors(ref List<ResourceBase> _resources)
        {
            List<GMRLayer> items = _resources.Select(_res => _res as GMRLayer).Where(_ritem => _ritem != null).ToList();

            if (items.Any())
            {
                // Divide the items against their parent objects
                GMRoom roomOwner = items[0].OwnerRoom;
                if (roomOwner != null)
                {

                    // Keeps only layers in the first layer's room. items[0] passes its own check,
                    // so it stays first for the select command.
                    items = items.Where(_ritem => _ritem.OwnerRoom == roomOwner).ToList();

                    // Open/select it
                    ResourcesHelper.OpenResourceEditor(roomOwner, null, null);

                    Command.execute("select_layers", new object[] { roomOwner, new ResourceList<GMRLayer>(items), items[0] });
                    // Through the ref parameter, the caller is left with the layers of other rooms
                    // and the non-layer entries.
                    _resources = _resources.Except(items).ToList();
                }
            }
        }

        public override void Update(IInspectorModule _module, IList<object> _targets)
        {
            // Only the first target decides. A non-layer first target leaves the module's active
            // state unchanged, even if later targets are frozen layers.
            GMRLayer layerTarget = _targets.FirstOrDefault() as GMRLayer;
            
            if(layerTarget != null)
            {
                _module.Deactivate(layerTarget.hierarchyFrozen);
            }
        }
    }
}
