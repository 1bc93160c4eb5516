/*
 * Covers every window on each desktop with a coloured panel that handles mouse events, and takes
 * those panels away again. AddBlockingOverlays adds one panel per window and records it in a list;
 * RemoveBlockingOverlays destroys the recorded panels and empties the list. The two calls are
 * meant to be paired: calling Add twice without Remove adds a second panel to each window, and
 * both layers are tracked.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
    public sealed class BlockingOverlay
    {
        /// <summary>
        /// Holds every panel added by AddBlockingOverlayTo, so that removal destroys exactly those
        /// panels and no others.
        /// </summary>
        private readonly List<SolbeTec.GUI.GUIBase> overlays = new List<SolbeTec.GUI.GUIBase>();
		private SolbeTec.Core.Utils.Colour m_overlayColour;

		public BlockingOverlay(Colour overlayColour)
        {
            m_overlayColour = overlayColour;
        }

        public void AddBlockingOverlays()
        {
            foreach (int desktop in IDE.WindowManager.Desktops)
            {
                AddBlockingOverlayTo(desktop);
            }
        }

        public void RemoveBlockingOverlays()
        {
            foreach (GUIBase overlay in overlays)
            {
                overlay.Destroy();
            }
            // After clearing, a repeated call destroys nothing, and the next Add starts with an
            // empty list.
            overlays.Clear();
        }

        private void AddBlockingOverlayTo(int desktop)
        {
            foreach (SolbeTec.GUI.GUIBase window in IDE.WindowManager.GetDesktopDetails(desktop).WindowList)
            {
                SolbeTec.GUI.Gadgets.ScrollPanel blockingOverlay = new SolbeTec.GUI.Gadgets.ScrollPanel();
                blockingOverlay.ContentColour = new Colour(m_overlayColour);
                blockingOverlay.HandleMouseEvents = true;
                window.AddGadget(blockingOverlay);
                overlays.Add(blockingOverlay);
            }
        }
    }
}
