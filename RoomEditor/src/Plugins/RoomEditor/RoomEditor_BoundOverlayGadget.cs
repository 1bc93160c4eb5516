/*
 * An overlay gadget tied to a model object, which repositions itself whenever that object reports
 * a change and destroys itself when a bound resource is deleted. The BoundItem setter moves the
 * change and delete subscriptions from the old object to the new one, so handlers only react to
 * the object currently bound. BindModelObject and UnbindModelObject both go through that setter.
 * Each render pass draws the content into MarginRenderRect.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    public class RoomEditor_BoundOverlayGadget : RoomEditor_OverlayGadget
    {
        public IChangeable  BoundItem
        {
            get
            {
                return base.BoundObject;
            }
            protected set
            {
                // Assigning the object already bound does nothing, which keeps the handlers from
                // being subscribed twice.
                if( value != base.BoundObject )
                {
                    if( base.BoundObject != null )
                    {
                        base.BoundObject.StopWatchingForChange( RoomEditorFrame_OnChanged );
                        ResourceBase resourceBase       = base.BoundObject as ResourceBase;
                        if( resourceBase != null )
                        {
                            resourceBase.OnDeleted      -= RoomEditorFrame_OnDeleted;
                        }
                    }
                    base.BoundObject                    = value;
                    if( base.BoundObject != null )
                    {
                        base.BoundObject.StartWatchingForChange( RoomEditorFrame_OnChanged );
                        ResourceBase resourceBase       = base.BoundObject as ResourceBase;
                        if( resourceBase != null )
                        {
                            resourceBase.OnDeleted      += RoomEditorFrame_OnDeleted;
                        }
                    }
                }
            }
        }

        public RoomEditor_BoundOverlayGadget( string _type ) : base( _type )
        {
            OnRender.DoEveryTime(BoundOverlayGadget_Render);

        }

        protected  void    BoundOverlayGadget_Render( System.TimeSpan _delta, rect _content )
        {
            RenderContent( _delta, MarginRenderRect );
        }

        public override void BindModelObject(IChangeable _obj)
        {
            // Going through BoundItem subscribes the handlers, and the layout is then refreshed at
            // once for the new object.
            BoundItem = _obj;
            UpdateProperties(false);
        }

        public override void UnbindModelObject()
        {
            // Clearing BoundItem first removes this gadget's handlers before the base class does
            // its own unbinding.
            BoundItem = null;
            base.UnbindModelObject();
        }

        private void RoomEditorFrame_OnChanged(object _sender, string _property)
        {
            // Changes from any object other than the current one are ignored.
            if (_sender == BoundItem)
            {
                UpdateProperties(false);
            }
        }

        private void RoomEditorFrame_OnDeleted(object _sender)
        {
            // Only deletion of the bound resource destroys the overlay. Non-resource objects never
            // subscribe to OnDeleted.
            if (_sender == BoundItem)
            {
                Destroy();
            }
        }
    }
}
