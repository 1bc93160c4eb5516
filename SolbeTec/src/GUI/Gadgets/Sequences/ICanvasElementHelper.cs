/*
 * Forwards each render pass of a canvas element to its direct children: normal, ghosted, gizmo and
 * overlay. Each helper loops once over ChildElements and calls the matching method on every child,
 * which may in turn use these helpers to reach deeper levels. A null element or a null child list
 * is skipped without error, so leaf elements need no special case.
 */
using System;

namespace SolbeTec.GUI.Gadgets.Sequences;

public static class ICanvasElementHelper
{
    public static void RenderChildElements(ICanvasElement _element, TimeSpan _deltatime, GUILayout _canvasLayout)
    {
        if (_element?.ChildElements != null)
        {
            foreach (ICanvasElement child in _element.ChildElements)
            {
                child.RenderElement(_deltatime, _canvasLayout);
            }
        }
    }

    public static void RenderGhostedChildElements(ICanvasElement _element, TimeSpan _deltatime, GUILayout _canvasLayout)
    {
        if (_element?.ChildElements != null)
        {
            foreach (ICanvasElement child in _element.ChildElements)
            {
                child.RenderGhostedElement(_deltatime, _canvasLayout);
            }
        }
    }

    public static void RenderGizmosChildElements(ICanvasElement _element, TimeSpan _deltatime, GUILayout _canvasLayout)
    {
        if (_element?.ChildElements != null)
        {
            foreach (ICanvasElement child in _element.ChildElements)
            {
                child.RenderGizmos(_deltatime, _canvasLayout);
            }
        }
    }

    public static void RenderOverlaysChildElements(ICanvasElement _element, TimeSpan _deltatime, GUILayout _canvasLayout)
    {
        if (_element?.ChildElements != null)
        {
            foreach (ICanvasElement child in _element.ChildElements)
            {
                child.RenderOverlays(_deltatime, _canvasLayout);
            }
        }
    }
}
