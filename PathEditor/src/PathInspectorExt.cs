/*
 * Connects path resources to the inspector by claiming GMPath items, reporting that a preview
 * exists, and building a PathPreviewGadget for each path, which passes the path on to the
 * inherited preview through PathResource.
 */
using System;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Inspector;

namespace SolbeTec.Plugins.PathEditor
{
    internal class PathInspectorExt: InspectorResourceExt
    {
        public override Type SupportedType
        {
            get
            {
                return typeof(GMPath);
            }
        }

        public override bool HasPreviewGadget
        {
            get
            {
                return true;
            }
        }

        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMPath p = _item as GMPath;
            // Any item that is not a GMPath gets null instead of a gadget.
            if (p != null)
            {
                PathPreviewGadget g = new PathPreviewGadget();
                g.SetSource(p);
                return g;
            }
            return null;
        }
    }

    internal class PathPreviewGadget: InspectorPathPreview
    {
        public override void SetSource(object _source)
        {
            // A source that is not a GMPath makes the cast yield null, which then clears
            // PathResource.
            GMPath path = _source as GMPath;
            PathResource = path;
        }
    }
}
