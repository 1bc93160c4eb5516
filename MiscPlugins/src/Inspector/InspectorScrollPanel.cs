using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.MiscPlugins.Inspector;

public class InspectorScrollPanel : ScrollPanel
{
    internal InspectorModule m_module;

    /// <summary>
    /// Rect in which to scroll.
    /// </summary>
    public override rect TotalScrollAreaRect {
        get {
            // Falls back to the base rect while no module is attached.
            return m_module?.m_contentPanel.Layout.ChildAreaRect ?? base.TotalScrollAreaRect;
        }
    }
    
    /// <summary>
    /// Page size, less the top offset of the content panel.
    /// </summary>
    public override float VerticalPageSize {
        get {
            var content = m_module?.m_contentPanel;
            if (content != null)
            {
                // Clamped at 0 so a top offset larger than the base page never gives a negative
                // page size; e.g. base 300 with offset 40 gives 260.
                return Math.Max(base.VerticalPageSize - content.RelativeContentRect.top, 0);
            }

            return base.VerticalPageSize;
        }
    }
}
