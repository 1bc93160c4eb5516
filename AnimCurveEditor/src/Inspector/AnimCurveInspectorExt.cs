/*
 * Adds an inspector extension for GMAnimCurve resources that builds a preview: for an anim curve
 * item it creates an AnimCurvePreviewGadget already bound to that curve.
 */
using System;
using Core.Misc;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.Inspector;

namespace SolbeTec.Plugins.AnimCurveEditor.Inspector
{
    [CustomInspectorControl()]
    internal class AnimCurveInspectorExt : InspectorResourceExt
    {
        public override Type SupportedType { get { return typeof(Resources.GMAnimCurve); } }

        public override bool HasPreviewGadget { get { return true; } }

        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            var ac = _item as Resources.GMAnimCurve;
            if (ac != null)
            {
                var preview = new AnimCurvePreviewGadget();
                preview.SetSource(ac);
                return preview;
            }

            // Any other item gets no preview, even though HasPreviewGadget answers true for every
            // item.
            return null;
        }
    }
}
