/*
 * An image showing the state of a layer's effect. The image is disabled when the bound layer has
 * no effect, and dimmed when the effect is switched off or the layer is hidden. It refreshes on
 * binding and whenever effectType, effectEnabled or visible changes.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

using Gadgets = SolbeTec.GUI.Gadgets;
namespace SolbeTec.Plugins.RoomEditor
{
    public class RoomEffectVisibilityIcon : Gadgets.Image
    {
        public override void BindModelObject(IChangeable _o)
        {
            base.BindModelObject(_o);
            Update();
        }
        /// <summary>
        /// The bound property value is ignored, because the state is read from the layer itself.
        /// </summary>
        protected override void SetFromBoundProperty(object _propertyValue) { }

        protected override void OnBoundObjectChanged(object _sender, string _propertyName)
        {
            if (_sender == BoundObject)
            {
                if (_propertyName == "effectType" || _propertyName == "effectEnabled" || _propertyName == "visible")
                {
                    Update();
                }
            }
        }

        private void Update()
        {
            var layer = BoundObject as GMRLayer;
            if (layer != null)
            {
                // A null, empty or "none" effect type counts as no effect.
                RequestDisabled = string.IsNullOrEmpty(layer.effectType) || layer.effectType.Equals("none");
                if (!RequestDisabled)
                {
                    // Alpha is set only while enabled: 64 when the effect is off or the layer is
                    // hidden, and 255 otherwise.
                    int alpha = !layer.effectEnabled || !layer.visible ? 64 : 255;
                    ContentColour.alpha = alpha;
                }
            }
        }
    }
}
