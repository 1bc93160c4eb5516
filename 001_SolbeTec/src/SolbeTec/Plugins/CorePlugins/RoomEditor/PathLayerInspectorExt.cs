/*
 * Supplies the property inspector for room path layers. Once Target is set to a path layer, the
 * kind, closed and precision properties read and write through that layer's adapter. The preview
 * shows the path resource that the layer references.
 */
namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    using System;
    using SmartAssembly.Attributes;
    using SolbeTec.GUI.Gadgets.Inspector;
    using SolbeTec.Inspector;
    using SolbeTec.Resources;

    /// <summary>
    /// Properties inspector for Path layers.
    /// </summary>
    [DoNotObfuscate]
    class PathLayerInspectorExt : InspectorResourceExt, IInspectorProxy
    {
        #region Private

        GMRPathLayer m_layer;

        #endregion Private

        public override Type SupportedType
            => typeof(GMRPathLayer);

        public override bool HasPreviewGadget
            => true;

        /// <summary>
        /// Returns null for anything that is not a path layer, so no preview is shown for other
        /// items.
        /// </summary>
        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMRPathLayer layer = _item as GMRPathLayer;

            if (layer != null)
            {
                PathLayerPreviewGadget previewGardet = new PathLayerPreviewGadget();
                previewGardet.SetSource(layer);
                return previewGardet;
            }

            return null;
        }

        /// <summary>
        /// Any value that is not a path layer is stored as null, and the adapter-backed properties
        /// below then have no layer to work with.
        /// </summary>
        public object Target
        {
            get { return m_layer; }
            set { m_layer = value as GMRPathLayer; }
        }

        #region PickTypePath

        private class PathLayerPreviewGadget : InspectorPathPreview
        {
            public override void SetSource(object _source)
            {
                // A source that is not a path layer, has no path set, or refers to a non-path
                // resource resolves to null and leaves the preview empty.
                GMPath pathResource = (_source as GMRPathLayer)?.pathId?.resource as GMPath;

                PathResource = pathResource;
            }
        }

        #endregion PickTypePath

        #region PathKind

        /// <summary>
        /// Looked up on every property access, so each read or write goes to the current m_layer,
        /// which Target must already have set.
        /// </summary>
        private GMRPathLayerAdapter LayerAdapter
            => m_layer.adapter<GMRPathLayerAdapter>();

        [Inspectable("PathEditor_StraightLines", null, (int)IconEnum.STRAIGHT_LINES,
                     CustomLayout = "Inspector_PathLayerKind", Category = "Inspector_Category_Properties", Order = 400)]
        public int PathKind
        {
            get { return LayerAdapter.kind; }
            set { LayerAdapter.kind = value; }
        }

        #endregion PathKind

        #region PathClosed

        [Inspectable("PathEditor_Closed", null, (int)IconEnum.CLOSED_PATH, Category = "Inspector_Category_Properties", Order = 410)]
        public bool PathClosed
        {
            get { return LayerAdapter.closed; }
            set { LayerAdapter.closed = value; }
        }

        #endregion PathClosed

        #region PathPrecision

        /// <summary>
        /// The inspector limits the value to 1 through 20, and the limits are given as floats even
        /// though the property is an int.
        /// </summary>
        [InspectableRange(LocalisedName = "PathEditor_Precision", Category = "Inspector_Category_Properties",
                          MinRange = 1.0f, MaxRange = 20.0f, Order = 420)]
        public int PathPrecision
        {
            get { return LayerAdapter.precision; }
            set { LayerAdapter.precision = value; }
        }

        #endregion PathPrecision
    }
}
