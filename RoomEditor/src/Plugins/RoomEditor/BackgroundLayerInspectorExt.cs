/*
 * Adds background-layer handling to the room-layer inspector. It supplies a preview gadget that
 * shows the first frame of the layer's sprite. After the base update, it disables the animation
 * FPS and speed-type properties.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using System.Linq;



namespace SolbeTec.Plugins.RoomEditor;

class BackgroundLayerInspectorExt : RoomLayerBaseInspectorExt
{
    public override Type SupportedType => typeof(GMRBackgroundLayer);

    public override bool HasPreviewGadget => true;

    public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
    {
        if (_item is GMRBackgroundLayer bg)
        {
            BGLayerPreviewGadget gadget = new BGLayerPreviewGadget();
            gadget.SetSource(bg);
            return gadget;
        }

        return null;
    }

    public override void Update(IInspectorModule _module, IList<object> _targets)
    {
        base.Update(_module, _targets);

        // True as soon as one selected background layer has userdefinedAnimFPS false; other target
        // types are ignored, and with no background layers it is false, so both properties stay
        // enabled.
        bool allAnimSpeed = _targets.Select((_o) => _o as GMRBackgroundLayer).Where((_s) => _s != null).Any((_bg) => !_bg.userdefinedAnimFPS);
        _module.DisableProperty("animationFPS", allAnimSpeed, false);
        _module.DisableProperty("animationSpeedType", allAnimSpeed, true);
    }
}

class BGLayerPreviewGadget : InspectorImagePreview
{
    public override void SetSource(object _source)
    {
        GMSprite sprite = (_source as GMRBackgroundLayer)?.spriteId;
        // With no sprite, or a sprite with zero frames, the preview image is cleared rather than
        // left showing the previous source.
        if (sprite != null && sprite.frames.Any())
        {
            var path = sprite.frames[0].GetFullCompositePath();
            m_image.ImagePath = path;
            SetContentSize(sprite.width, sprite.height);
        }
        else
        {
            m_image.ImagePath = null;
        }
    }
}
