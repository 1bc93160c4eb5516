/*
 * Base for images bound to one room resource of type T. Binding registers change and delete
 * handlers and calls the subclass's UpdateProperties. After that, later changes call
 * UpdateProperties again, and deleting the resource destroys the image.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    abstract class RoomEditor_LayerImage<T> : Image where T : ResourceBase
    {
        protected T BoundController
        {
            get => BoundObject as T;
            set
            {
                // Handlers move from the old object to the new one, so a rebind or unbind leaves
                // no handlers on the previous resource.
                if (value != BoundObject)
                {
                    if (BoundObject != null)
                    {
                        ((ResourceBase)BoundObject).StopWatchingForChange(LayerImage_OnChanged);
                        ((ResourceBase)BoundObject).OnDeleted -= LayerImage_OnDeleted;
                    }
                    BoundObject = value;
                    if (BoundObject != null)
                    {
                        ((ResourceBase)BoundObject).StartWatchingForChange(LayerImage_OnChanged);
                        ((ResourceBase)BoundObject).OnDeleted += LayerImage_OnDeleted;
                    }
                }
            }
        }

        public override void BindModelObject(IChangeable _obj)
        {
            // Objects of any other type are ignored, leaving the current binding in place.
            if (_obj is T resource)
            {
                BoundController = resource;
                UpdateProperties();
            }
        }

        public override void UnbindModelObject()
        {
            BoundController = null;
            base.UnbindModelObject();
        }

        void LayerImage_OnChanged(object _sender, string _change)
        {
            // Changes whose names contain "name" are skipped, as are "isSerialising" notifications
            // and changes from objects other than the bound one.
            if (_change.Contains("name"))
                return;

            if (_sender == BoundController && _change != "isSerialising")
                UpdateProperties();
        }

        void LayerImage_OnDeleted(object _sender)
        {
            // The image removes itself when its resource is deleted.
            if (_sender == BoundController)
                Destroy();
        }

        protected abstract void UpdateProperties();
    }
}
