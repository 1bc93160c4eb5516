/*
 * Shows one checkbox that summarises a boolean property across a set of layers, and lets a click
 * write that value to every layer as one undoable action. Subclasses supply the layers, the
 * property name and how to read and write the property. SetFromBoundProperty recomputes the check
 * state, subscribes to each layer's change notifications through Listeners, and hooks
 * UpdateProperties to OnUpdated. Layer changes come back through
 * LayerPropertyCheckbox_OnLayerChanged, which triggers a recompute unless a write is in progress.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor.RoomEditing
{
    internal abstract class LayerPropertyCheckbox<T>: CheckBox where T: ResourceBase
    {
        /// <summary>
        /// Layers currently subscribed to; replaced only through Listeners so the subscriptions
        /// stay in step with this list.
        /// </summary>
        protected List<T> m_listenerList;
        /// <summary>
        /// True while UpdateProperties writes to the layers, so change callbacks raised by those
        /// writes are ignored instead of recomputing in the middle of the loop.
        /// </summary>
        private bool m_isupdating;

        protected abstract List<T> AllLayers { get; }
        protected abstract string PropertyName { get; }
        protected abstract void UpdateProperty(T _layer, bool _checked);
        protected abstract bool IsActive(T _layer);

        protected List<T> Listeners
        {
            // Subscribes only layers that are new to the list and unsubscribes only those dropped,
            // so a layer in both lists keeps a single subscription; if either list is null, the
            // whole of the other list is added or removed.
            set
            {
                IEnumerable<T> toRemove = m_listenerList;
                IEnumerable<T> toAdd = value;
                if (value != null && m_listenerList != null)
                {
                    toAdd = value.Except(m_listenerList);
                    toRemove = m_listenerList.Except(value);
                }
                if (toAdd != null)
                {
                    foreach (T layer in toAdd)
                    {
                        layer.StartWatchingForChange(LayerPropertyCheckbox_OnLayerChanged);
                    }
                }
                if (toRemove != null)
                {
                    foreach (T layer in toRemove)
                    {
                        layer.StopWatchingForChange(LayerPropertyCheckbox_OnLayerChanged);
                    }
                }
                m_listenerList = value;
            }
        }

        public LayerPropertyCheckbox() : base()
        {
        }

        protected override void ApplyToBoundProperty()
        {
            // We don't write back any values to the bound layers as this control is a readonly view of the layers, telling us that all layers have visibility etc. 
        }

        protected void UpdateProperties(bool _checked)
        {
            var layers = AllLayers;
            if (layers != null)
            {
                m_isupdating = true;
                // Undo and redo change the layers without going through this control, so both
                // handlers re-read the state once the action completes.
                SolbeTec.Core.Utils.UndoManager.DoUndoableAction("All Layers Checkbox", layers, () =>
                {
                    var undo = SolbeTec.Core.Utils.UndoManager.CurrentAction;
                    if (undo != null)
                    {
                        undo.OnUndoActionComplete.DoEveryTime(() => SetFromBoundProperty(null));
                        undo.OnRedoActionComplete.DoEveryTime(() => SetFromBoundProperty(null));
                    }

                    foreach (var layer in layers)
                    {
                        UpdateProperty(layer, _checked);
                    }
                });
                m_isupdating = false;
            }
        }

        protected override void SetFromBoundProperty(object _propertyValue)
        {

            // Detached first and re-added at the end so repeated calls never register
            // UpdateProperties more than once.
            OnUpdated.Remove(UpdateProperties);
            var layers = AllLayers;
            bool active = false;
            if (layers != null)
            {
                foreach (var layer in layers)
                {
                    // The box is checked if any layer is active; a null or empty layer list leaves
                    // it unchecked.
                    active |= IsActive(layer);
                }
            }


            Checked = active;

            Listeners = layers;

            OnUpdated.DoEveryTime(UpdateProperties);
        }

        protected void LayerPropertyCheckbox_OnLayerChanged(object _sender, string _property)
        {
            if (!m_isupdating)
            {
                if (_property == PropertyName)
                {
                    if (_sender is T layer)
                    {
                        // Only a mismatch forces a recount: while checked, a layer turning active
                        // is ignored, whereas a layer turning inactive triggers a recount that may
                        // still leave the box checked.
                        if (IsActive(layer) != Checked)
                        {
                            SetFromBoundProperty(null);
                        }
                    }
                }
            }
        }

    }
}
