/*
 * Tracks a drag rectangle from a fixed start to a moving end, selecting windows whose content
 * centre lies inside it, or deselecting them in DeselectMode. m_selections records only the
 * windows this rectangle flipped, so shrinking it reverts those and leaves earlier selections
 * alone. Update is called with each new pointer position.
 */
using Core.CoreOS.Input;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.DnD.Definitions;
using SolbeTec.GUI;
using SolbeTec.Plugins.MiscPlugins.DnD.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Utils;

internal class SelectionRectangle
{
    public bool DeselectMode { get; set; }

    private readonly IList<DnDNodeWindow> m_windows;
    private readonly IList<DnDNodeWindow> m_selections = new List<DnDNodeWindow>();
    private readonly point m_start;
    private point m_end;

    /// <summary>
    /// Start and End sort the corners, so Width and Height stay non-negative whichever way the drag
    /// goes.
    /// </summary>
    public point Start => new point(Math.Min(m_start.x, m_end.x), Math.Min(m_start.y, m_end.y));
    public point End => new point(Math.Max(m_start.x, m_end.x), Math.Max(m_start.y, m_end.y));
    public float Width => End.x - Start.x;
    public float Height => End.y - Start.y;

    public SelectionRectangle(IList<DnDNodeWindow> _windows, point _start, bool _deselectMode)
    {
        DeselectMode = _deselectMode;
        m_windows = _windows;
        m_start = _start;
        m_end = _start;
    }

    public void Update(point _pt)
    {
        m_end = _pt;
        var start = Start;

        var rect = new rect(start.x, start.y, Width, Height, true);

        foreach (var window in m_windows)
        {
            if (rect.Contains(window.RelativeContentRect.Centre()))
            {
                // Only windows not already in the target state are flipped and recorded.
                if (window.IsSelected == DeselectMode)
                {
                    m_selections.Add(window);
                    window.IsSelected = !DeselectMode;
                }
            }
            else if (window.IsSelected != DeselectMode)
            {
                // Windows that were already in that state before the drag are not reverted.
                if (m_selections.Contains(window) == true)
                {
                    m_selections.Remove(window);
                    window.IsSelected = DeselectMode;
                }
            }
        }
    }
}
