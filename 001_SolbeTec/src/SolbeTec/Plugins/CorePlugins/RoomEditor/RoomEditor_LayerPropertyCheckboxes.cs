/*
 * Checkboxes that set one boolean property on every layer of a room, sublayers included, in a
 * single undoable action. The box shows checked when any layer has the property set. Each layer is
 * watched, and the box resyncs when that property changes elsewhere. Subclasses supply the layer
 * list, the property name, and the read and write of the flag.
 */
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Editor.PropertyEditors;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    abstract class LayerPropertyCheckbox<T> : CheckBox
        where T: ResourceBase
    {
        protected List<T> m_listenerList = null;
        protected List<T> Listeners
        {
            // Subscribes or unsubscribes only the difference between the old and new lists. For
            // example, old {A,B} and new {B,C} subscribes C, unsubscribes A and leaves B alone.
            // When either list is null, the whole new list is subscribed or the whole old list is
            // unsubscribed.
            set
            {
                IEnumerable<T> del = m_listenerList;
                IEnumerable<T> add = value;

                if(value!=null && m_listenerList!=null)
                {
                    add = value.Except(m_listenerList);
                    del = m_listenerList.Except(value);
                }

                if(add!=null)
                {
                    foreach(var it in add)
                    {
                        it.StartWatchingForChange(LayerPropertyCheckbox_OnLayerChanged);
                    }
                }

                if(del != null)
                {
                    foreach(var it in del)
                    {
                        it.StopWatchingForChange(LayerPropertyCheckbox_OnLayerChanged);
                    }
                }

                m_listenerList = value;
            }
        }

        protected abstract List<T>  AllLayers       { get; }
        protected abstract string   PropertyName    { get; }

        protected abstract void     UpdateProperty(T _layer, bool _checked);
        protected abstract bool     IsActive(T _layer);


        public LayerPropertyCheckbox()
        {
            GUIFlags |= eGUIFlags.COMPUTE;
        }

        /// <summary>
        /// No single bound property is written. Clicks are applied through UpdateProperties
        /// instead.
        /// </summary>
        protected override void ApplyToBoundProperty()
        {
            //no standard property associated with this checkbox
        }

        protected void UpdateProperties(bool _checked)
        {
            var composite = AllLayers;
            if (composite != null)
            {
                // The flag makes the change handler ignore the notifications that this loop causes
                // on each layer.
                m_isupdating = true;

                UndoManager.DoUndoableAction("All Layers Checkbox", composite, delegate
                {
                    UndoAction action = UndoManager.CurrentAction;
                    if (action != null)
                    {
                        // After an undo or redo the layers change without this box being involved,
                        // so the checked state is re-read from them.
                        action.OnUndoActionComplete += delegate() { SetFromBoundProperty(null); };
                        action.OnRedoActionComplete += delegate() { SetFromBoundProperty(null); };
                    }

                    foreach (var it in composite)
                    {
                        UpdateProperty(it, _checked);
                    }
                });

                m_isupdating = false;
            }
        }

        private bool m_isupdating = false;
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // Detached from OnUpdated while Checked is set here, so setting it in code does not
            // write the value back to every layer.
            OnUpdated -= UpdateProperties;

            List<T> all = AllLayers;
            bool checkvalue = false;
            if (all != null)
            {
                foreach(var it in all)
                {
                    // An OR over all layers. One visible layer is enough to check the box, and a
                    // null or empty list leaves it unchecked.
                    checkvalue |= IsActive(it);
                }
            }

            Checked = checkvalue;
            // Each refresh re-targets the listeners, so layers added to or removed from the room
            // are picked up.
            Listeners = all;

            OnUpdated += UpdateProperties;
        }

        protected void LayerPropertyCheckbox_OnLayerChanged(object _sender, string _property)
        {
            // Reacts only to the subclass's property, and only when the layer's new state differs
            // from the box.
            if (!m_isupdating && _property == PropertyName)
            {
                T changedlayers = _sender as T;

                if (changedlayers != null)
                {
                    bool isactive = IsActive(changedlayers);

                    if (isactive != Checked)
                    {
                        SetFromBoundProperty(null);
                    }
                }
            }
        }
    }

    /////////////////////////////////////////////////////////////////////////////////////////
    class RoomEditor_LayerVisibilityCheckbox : LayerPropertyCheckbox<GMRLayer>
    {
        /// <summary>
        /// Reads the layer list from the bound property by reflection and flattens it with its
        /// sublayers. It returns null when no property is bound or the value is not a ResourceList.
        /// </summary>
        protected override List<GMRLayer>   AllLayers       { get { IReadOnlyList<GMRLayer> layer = m_bindProperty != null? m_bindProperty.GetMethod.Invoke(BoundObject, null) as ResourceList<GMRLayer> : null; return layer != null ? GMRoomHelper.RetrieveAllSubLayers(layer) : null; } }
        protected override string           PropertyName    { get { return "visible"; } }

        protected override void             UpdateProperty(GMRLayer _layer, bool _checked)  { _layer.visible = _checked; }
        protected override bool             IsActive(GMRLayer _layer)                       { return _layer.visible; }
    }

    /////////////////////////////////////////////////////////////////////////////////////////
    class RoomEditor_LayerLockedCheckbox : LayerPropertyCheckbox<GMRLayer>
    {
        protected override List<GMRLayer>   AllLayers       { get { IReadOnlyList<GMRLayer> layer = m_bindProperty != null ? m_bindProperty.GetMethod.Invoke(BoundObject, null) as ResourceList<GMRLayer> : null; return layer != null ? GMRoomHelper.RetrieveAllSubLayers(layer) : null; } }
        protected override string           PropertyName    { get { return "hierarchyFrozen"; } }

        protected override void             UpdateProperty(GMRLayer _layer, bool _checked)  { _layer.hierarchyFrozen = _checked; }
        protected override bool             IsActive(GMRLayer _layer)                       { return _layer.hierarchyFrozen; }
    }
}
