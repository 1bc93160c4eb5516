/*
 * Keeps one checkbox in step with a boolean property across a list of layers that a subclass
 * supplies. SetFromBoundProperty reads the layers, ticks the box if any layer is active, and
 * watches exactly the current layers for changes. A user toggle reaches UpdateProperties, which
 * writes the value to every layer inside one undoable action. A change to the named property
 * re-runs SetFromBoundProperty when a layer disagrees with the box, and undo or redo of the action
 * does the same.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;


namespace SolbeTec.Plugins.RoomEditor
{
    abstract class LayerPropertyCheckbox<T> : CheckBox where T : ResourceBase
    {
        protected List<T>   m_listenerList = null;
        /// <summary>
        /// Set only around the undoable write in UpdateProperties, so change notifications raised
        /// during that call do not trigger a re-sync midway.
        /// </summary>
        private bool        m_isupdating = false;

        protected abstract List<T> AllLayers { get; }
        protected abstract string PropertyName { get; }
        protected abstract void UpdateProperty(T _layer, bool _checked);
        protected abstract bool IsActive(T _layer);

        public void RefreshState( )
        {
            SetFromBoundProperty( null );
        }

        protected List<T> Listeners
        {
            set {
                // Diffs the old and new lists so that only layers entering the set start being
                // watched and only layers leaving it stop. For old {A, B} and new {B, C}, C is
                // watched and A is released. When either list is null, the whole new list is added
                // and the whole old list is removed.
                IEnumerable<T> removedValues = m_listenerList;
                IEnumerable<T> addedValues = value;

                if (value != null && m_listenerList != null)
                {
                    addedValues = value.Except( m_listenerList ); 
                    removedValues = m_listenerList.Except( value );
                }

                if (addedValues != null)
                    foreach (var layer in addedValues)
                        layer.StartWatchingForChange( LayerPropertyCheckbox_OnLayerChanged );

                if (removedValues != null)
                    foreach (var layer in removedValues)
                        layer.StopWatchingForChange( LayerPropertyCheckbox_OnLayerChanged );

                m_listenerList = value;
            }
        }

        public LayerPropertyCheckbox ( )
        {
            GUIFlags |= eGUIFlags.None;
        }

        /// <summary>
        /// Nothing is written back through the base binding; layer values change only through
        /// UpdateProperties.
        /// </summary>
        protected override void ApplyToBoundProperty( )
        {
            return;
        }

        protected void UpdateProperties( bool _checked )
        {
            List<T> layers = AllLayers;

            if (layers != null)
            {
                m_isupdating = true;
                // All layers change inside one undoable action. Undo and redo hook their
                // completion to re-derive the checkbox from the layers, because they do not pass
                // through a toggle here.
                UndoManager.DoUndoableAction( "All Layers Checkbox", layers, ( ) => {
                    UndoAction action = UndoManager.CurrentAction;
                    if (action != null)
                    {
                        action.OnUndoActionComplete.DoEveryTime( ( ) => {
                            SetFromBoundProperty( null );
                        } );

                        action.OnRedoActionComplete.DoEveryTime( ( ) => {
                            SetFromBoundProperty( null );
                        } );
                    }

                    foreach (var layer in layers)
                        UpdateProperty( layer, _checked );

                     // The project-wide room UI flag is mirrored only for the visibility and
                     // locked subclasses.
                     var uiAsset = RoomUIMan.ProjectRoomUI;

                    if (uiAsset != null)
                    {
                        if (this is RoomEditor_LayerVisibilityCheckbox)
                        {
                            uiAsset.visible = _checked;
                        } else
                        if (this is RoomEditor_LayerLockedCheckbox)
                        {
                            uiAsset.locked = _checked;
                        }
                    }

                }, null );

                m_isupdating = false;
            }
        }

        protected override void SetFromBoundProperty( object _propertyValue )
        {
            // Detached while Checked is assigned and reattached at the end, so any OnUpdated
            // raised by this refresh is not handled as a user toggle and repeated calls keep a
            // single subscription.
            OnUpdated.Remove( UpdateProperties );

            List<T> layers = AllLayers;

            bool isactive = false;

            // The box is ticked when at least one layer is active: with three layers of which one
            // is active, it is checked. A null or empty list leaves it false unless the UI flag
            // below sets it.
            if (layers != null)
                foreach (var layer in layers)
                    isactive |= IsActive( layer );

            var uiAsset = RoomUIMan.ProjectRoomUI;

            if (uiAsset != null)
            {
                if (this is RoomEditor_LayerVisibilityCheckbox)
                {
                    isactive |= uiAsset.visible;
                } else
                if (this is RoomEditor_LayerLockedCheckbox)
                {
                    isactive |= uiAsset.locked;
                }
            }

            Checked = isactive;

            Listeners = layers;

            OnUpdated.DoEveryTime( UpdateProperties );
        }

        protected void LayerPropertyCheckbox_OnLayerChanged( object _sender, string _property )
        {
            if (!m_isupdating && _property == PropertyName)
            {
                T resource = _sender as T;

                if (resource != null)
                {
                    // A full re-derive is needed only on disagreement, since one layer turning off
                    // while others stay on still leaves the box ticked.
                    if (IsActive( resource ) != Checked)
                        SetFromBoundProperty( null );
                }
            }
        }
    }
}
