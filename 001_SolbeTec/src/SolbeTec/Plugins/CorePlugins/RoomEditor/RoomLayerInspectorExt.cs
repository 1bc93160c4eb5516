/*
 * Provides the property inspectors and previews for room layers. When layers are opened, the
 * owning room's editor is opened, those layers are selected through the select_layers command, and
 * the handled layers are removed from the caller's list. Background layers get a first-frame
 * sprite preview and have their animation settings disabled unless a user-defined speed is set.
 * Tile layers get the same open behaviour together with a tileset preview.
 */
namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SmartAssembly.Attributes;
    using SolbeTec.GUI.Gadgets.Inspector;
    using SolbeTec.Inspector;
    using SolbeTec.Plugins.CorePlugins.TileSetEditor;
    using SolbeTec.Resources;

    /// <summary>
    /// Properties inspector for room layers.
    /// </summary>
    [DoNotObfuscate]
    class RoomLayerBaseInspectorExt : InspectorResourceExt
    {
        public override Type SupportedType
            => typeof(GMRLayer);

        /// <summary>
        /// The list is passed by ref so the layers handled here can be removed, leaving only other
        /// resources for whoever processes the list next.
        /// </summary>
        public override void OpenResourceEditors(ref List<ResourceBase> _resources)
        {
            List<GMRLayer> layerList = _resources
                .Select(_res => _res as GMRLayer)
                .Where(_ritem => _ritem != null)
                .ToList();

            if (layerList.Any())
            {
                // The owner of the first layer is taken as the room for the whole list. If it has
                // no owner, nothing is opened and the list is left unchanged.
                GMRoom owner = layerList[0].OwnerRoom;
                if (owner != null)
                {
                    ResourcesHelper.OpenResourceEditor(owner.id);

                    Command.execute("select_layers", owner, new ResourceList<GMRLayer>(layerList), layerList[0]);

                    // Except is a set operation, so any duplicate entries left in the list are
                    // collapsed as well.
                    _resources = _resources.Except(layerList).ToList();
                }
            }
        }
    }

    /// <summary>
    /// Properties inspector for Background layers.
    /// </summary>
    [DoNotObfuscate]
    class BackgroundLayerInspectorExt : RoomLayerBaseInspectorExt
    {
        public override Type SupportedType
            => typeof(GMRBackgroundLayer);

        public override bool HasPreviewGadget
            => true;

        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMRBackgroundLayer layer = _item as GMRBackgroundLayer;

            if (layer != null)
            {
                BGLayerPreviewGadget previewGardet = new BGLayerPreviewGadget();
                previewGardet.SetSource(layer);
                return previewGardet;
            }

            return null;
        }

        /// <summary>
        /// The settings are disabled if any selected background layer lacks the user-defined speed
        /// flag. Targets of other types are ignored, and with no background layers selected the
        /// settings stay enabled.
        /// </summary>
        public override void Update(IInspectorModule _module, IList<object> _targets)
        {
            // Disable the animation speed 
            // when the user defined speed flag is not set
            bool areAnimSettingsDisabled = _targets
                    .Select(_o => _o as GMRBackgroundLayer)
                    .Where(_s => _s != null)
                    .Any(_bg => !_bg.userdefinedAnimFPS);

            _module.DisableProperty("animationFPS", areAnimSettingsDisabled);
            _module.DisableProperty("animationSpeedType", areAnimSettingsDisabled);
        }
    }

    class BGLayerPreviewGadget : InspectorImagePreview
    {
        public override void SetSource(object _source)
        {
            GMRBackgroundLayer instance = _source as GMRBackgroundLayer;
            GMSprite source = (instance?.spriteId?.resource as GMSprite);

            if (source != null && source.frames.Any())
            {
                // The preview always uses the first frame, without regard to animation position.
                string path = source
                    .frames[0]
                    .adapter<GMSpriteFrameAdapter>()
                    .GetCompositePath();

                m_image.ImagePath = path;
                SetContentSize(source.width, source.height);
            }
            else
            {
                m_image.ImagePath = null ;
            }
        }
    }

    class TilerLayerInspectorExt : InspectorResourceExt
    {
        public override Type SupportedType
            => typeof(GMRTileLayer);

        public override void OpenResourceEditors(ref List<ResourceBase> _resources)
        {
            // Items are cast to GMRLayer, not just to tile layers, so this handles every layer in
            // the list in the same way as the base layer inspector.
            List<GMRLayer> layerList = _resources
                .Select(_res => _res as GMRLayer)
                .Where(_ritem => _ritem != null)
                .ToList();

            if (layerList.Any())
            {
                GMRoom owner = layerList[0].OwnerRoom;
                if (owner != null)
                {
                    ResourcesHelper.OpenResourceEditor(owner.id);

                    Command.execute("select_layers", owner, new ResourceList<GMRLayer>(layerList), layerList[0]);

                    _resources = _resources.Except(layerList).ToList();
                }
            }
        }

        public override bool HasPreviewGadget
            => true;

        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMRTileLayer layer = _item as GMRTileLayer;

            if (layer != null)
            {
                // The tileset is null when the layer has none or refers to another resource type,
                // and the display is still returned with DrawEmptyBG set.
                GMTileSet ts = layer.tilesetId?.resource as GMTileSet;
                TileSetEditor_InputDisplay gradet = new TileSetEditor_InputDisplay() { DrawEmptyBG = true, TileSet = ts };
                return gradet;
            }
            return null;
        }
    }
}
