/*
 * Shows, in a scrolling properties panel, which path a bound path layer uses. Binding a layer
 * moves the change subscription from the old layer to the new one and binds the path-name label to
 * the layer's path. Any later change to the layer's pathId property re-binds the label. The label
 * is looked up only once the layout is created, so binding before then does not update it.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.Tools
{
    public class PathPropertiesPanel : ScrollPanel
    {
        private Label m_pathlabel = null;

        private GMRPathLayer BoundLayer
        {
            get { return BoundObject as GMRPathLayer; }
        }

        public PathPropertiesPanel()
        {
            OnLayoutCreated.DoEveryTime(this.PathPropertiesPanel_LayoutCreated);
        }

        /// <summary>
        /// Rebinding the same object does nothing, so the change handler is never subscribed twice
        /// to one layer.
        /// </summary>
        public override void BindModelObject(IChangeable _obj)
        {
            if (_obj != BoundObject)
            {
                GMRPathLayer oldlayer = BoundLayer;
                if (oldlayer != null)
                {
                    // Unsubscribes before BoundObject is replaced, because BoundLayer reads
                    // BoundObject.
                    oldlayer.StopWatchingForChange(PathPropertiesPanel_OnChange);
                }

                if (BoundObject != null)
                    this.UnbindModelObject();

                GMRPathLayer layer = _obj as GMRPathLayer;

                GMPath path = layer?.pathId;

                BoundObject = _obj;

                if (layer != null)
                {
                    layer.StartWatchingForChange(PathPropertiesPanel_OnChange);
                }

                base.BindModelObject(_obj);

                // Runs after the base binding, so the label reflects the new layer's path, or the
                // no-path caption when the object isn't a path layer.
                this.BindPathName(path);
            }
        }

        /// <summary>
        /// With no label yet (layout not created) this is a no-op; a null path unbinds the label
        /// and shows the localised no-path caption.
        /// </summary>
        protected void BindPathName(GMPath _path)
        {
            if (m_pathlabel != null)
            {
                if (_path != null)
                {
                    m_pathlabel.BindModelObject(_path);
                }
                else
                {
                    m_pathlabel.UnbindModelObject();
                    m_pathlabel.LocalisationCaption = "PathEditor_RoomPlugin_NoPath";
                }
            }
        }

        protected void PathPropertiesPanel_OnChange(object _sender, string _property)
        {
            GMRPathLayer layer = this.BoundLayer;

            // Only a pathId change on the currently bound layer matters; other properties or stale
            // senders are ignored.
            if (_sender == layer && _property == "pathId")
            {
                this.BindPathName(layer.pathId);
            }
        }

        protected void PathPropertiesPanel_LayoutCreated()
        {
            m_pathlabel = this.FindGadget<Label>("label_path");
        }
    }
}
