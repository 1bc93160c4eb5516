/*
 * Adds path-layer handling to the room-layer inspector. It shows a preview of the layer's path. As
 * an inspector proxy, it exposes the path kind, closed flag and precision through the layer's
 * adapter. The inspector sets Target to the edited layer before these properties are read or
 * written. Undo records the referenced path resource instead of the layer itself.
 */
using System;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.Resources;

using System.Collections.Generic;
using SolbeTec.Core;



namespace SolbeTec.Plugins.RoomEditor;

class PathLayerInspectorExt : RoomLayerBaseInspectorExt, IInspectorProxy
{
    private GMRPathLayer m_layer;


    public override Type SupportedType => typeof(GMRPathLayer);

    public override bool HasPreviewGadget => true;

    public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
    {
        if (_item is GMRPathLayer pathLayer)
        {
            PathLayerPreviewGadget gadget = new PathLayerPreviewGadget();
            gadget.SetSource(pathLayer);
            return gadget;
        }

        return null;
    }


    #region IInspectorProxy

    public object Target
    {
        get => m_layer;
        set => m_layer = value as GMRPathLayer;
    }

    public IEnumerable<object> GetUndoObjects(object _target)
    {
        GMRPathLayer layer = _target as GMRPathLayer;
        // A layer with no path yields null, meaning no extra undo objects.
        if (layer?.pathId != null)
        {
            return new List<object>() { layer?.pathId };
        }
        
        return null;
    }

    /// <summary>
    /// The adapter is fetched on every access, so property reads and writes always reach the
    /// current Target layer.
    /// </summary>
    private GMRPathLayerAdapter LayerAdapter =>  m_layer.adapter<GMRPathLayerAdapter>();

    [Inspectable("PathEditor_StraightLines", Category = "Inspector_Category_Properties",
        Order = 400, CustomLayout = "Inspector_SplitRadio")]
    public Int32 PathKind
    {
        get => LayerAdapter.kind;
        set => LayerAdapter.kind = value;
    }


    [Inspectable("PathEditor_Closed", Category = "Inspector_Category_Properties", Order = 410)]
    public bool PathClosed
    {
        get => LayerAdapter.closed;
        set => LayerAdapter.closed = value;
    }


    [InspectableRange(LocalisedName = "PathEditor_Precision", Category = "Inspector_Category_Properties", Order = 420, MinRange = 1.0f, MaxRange = 20.0f)]
    public Int32 PathPrecision
    {
        get => LayerAdapter.precision;
        set => LayerAdapter.precision = value;
    }

    #endregion


    #region PathLayerPreviewGadget

    class PathLayerPreviewGadget : InspectorPathPreview
    {
        /// <summary>
        /// The preview gets null when the source is not a path layer or has no path.
        /// </summary>
        public override void SetSource(object _source) => 
            PathResource = (_source as GMRPathLayer)?.pathId;
    }

    #endregion
}
