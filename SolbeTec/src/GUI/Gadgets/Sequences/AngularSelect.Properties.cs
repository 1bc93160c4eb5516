/*
 * Keeps a subscription to at most one resource. Binding first drops any previous subscription,
 * then watches the new resource for property changes and deletion, and finally calls
 * OnApplyBinding so a subclass can read the new resource's state. Subclasses react to later
 * changes by overriding BoundObject_OnChange.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class ControllerBinding : IDisposable
    {
        public ResourceBase BoundObject { get; private set; }
        private bool m_disposed = false;
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~ControllerBinding()
        {
            Dispose(false);
        }
        /// <summary>
        /// Only an explicit Dispose unsubscribes; the finalizer path just marks the object
        /// disposed. A second call returns at once.
        /// </summary>
        void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
                return;
            m_disposed = true;

            if (_alsoManaged == true)
            {
                UnbindModelObject();
            }
        }
        public void UnbindModelObject()
        {
            if (BoundObject != null)
            {
                BoundObject.StopWatchingForChange(BoundObject_OnChange);
                BoundObject.OnDeleted -= BoundObject_OnDelete;
            }
            BoundObject = null;
        }
        public void BindModelObject(ResourceBase _controller)
        {
            UnbindModelObject();
            BoundObject = _controller;
            if (BoundObject != null)
            {
                BoundObject.StartWatchingForChange(BoundObject_OnChange);
                BoundObject.OnDeleted += BoundObject_OnDelete;
                OnApplyBinding(BoundObject);
            }
        }
        void BoundObject_OnDelete(object _sender)
        {
            // When the resource is deleted, both subscriptions are removed and the reference is
            // dropped, without calling any subclass hook.
            if (BoundObject != null)
            {
                BoundObject.StopWatchingForChange(BoundObject_OnChange);
                BoundObject.OnDeleted -= BoundObject_OnDelete;
                BoundObject = null;
            }
        }

        protected virtual void OnApplyBinding(ResourceBase _controller)
        {
        }

        protected virtual void BoundObject_OnChange(object _sender, string _propertyname)
        {
        }
    }
}
