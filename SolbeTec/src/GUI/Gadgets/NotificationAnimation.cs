/*
 * Defines a pop-up window for one notification whose vertical position can be read and written as
 * plain pixels, and which records the pixel top it is meant to come to rest at.
 */
namespace SolbeTec.GUI.Gadgets
{
    public class NotificationAnimation : PopupWindow
    {
        bool m_usedpi;

        public float TopOffset
        {
            get
            {
                // Without a Top measurement the offset reads as 0.
                if (Top != null)
                    return Top.ToPixels(this);
                return 0;
            }
            set
            {
                this.Top = new GUIMeasurement(value, eGUIMeasurementMode.Pixel);
            }
        }

        public float TopDestination { get; set; }

        public NotificationAnimation(bool _usedpi, string _customLayout = null)
        {
            this.m_usedpi = _usedpi;
            // The dpi flag picks both the style and the default layout, and a custom layout name
            // replaces only the layout.
            this.StyleName = _usedpi ? "notification_message" : "notification_message_nodpi";
            this.HandleMouseEvents = true;

            var lGadgets = SolbeTec.GUI.Layout.LayoutManager.CreateLayout(_customLayout ?? (_usedpi ? "NotificationPopup" : "NotificationPopupNoDpi"));
            // Only the first gadget of the created layout is attached.
            AddChildGadget((GUIBase)lGadgets[0], true);

            OnLayoutCreated.Throw();
        }
    }
}
