/*
 * Sizes scrolling from the linked inspector module's content panel when one is present, and
 * otherwise uses the base ScrollPanel values.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.Inspector
{
    public class InspectorScrollPanel : ScrollPanel
    {
        internal InspectorModule m_module;
        
        public override rect TotalScrollAreaRect
        {
            get
            {
                return m_module?.m_contentPanel?.Layout.ChildAreaRect ?? base.TotalScrollAreaRect; 
            }
        }

        public override float VerticalPageSize
        {
            get
            {
                // Subtracts the content panel's top offset from the page size and clamps at zero,
                // so a page of 400 with a top of 50 gives 350.
                return m_module?.m_contentPanel == null ? base.VerticalPageSize : System.Math.Max(base.VerticalPageSize - m_module.m_contentPanel.RelativeContentRect.top, 0);
            }
        }
    }
}
