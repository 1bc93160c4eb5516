/*
 * Static helpers that pass one rendering stage (normal, ghosted, gizmos or overlays) on to an
 * element's direct children, in list order. Each helper returns without doing anything when the
 * element or its child list is null. None of them renders the element itself; rendering deeper
 * levels is left to each child's own render method.
 */
using System;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;

namespace SolbeTec.GUI.Gadgets.Sequences;

public static class ICanvasElementHelper
{
  public static void RenderChildElements(ICanvasElement _element, TimeSpan _deltatime, GUILayout _canvasLayout)
  {
    if (_element?.ChildElements == null)
      return;
    foreach (ICanvasElement childElement in _element.ChildElements)
      childElement.RenderElement(_deltatime, _canvasLayout);
  }

  public static void RenderGhostedChildElements(
    ICanvasElement _element,
    TimeSpan _deltatime,
    GUILayout _canvasLayout)
  {
    if (_element?.ChildElements == null)
      return;
    foreach (ICanvasElement childElement in _element.ChildElements)
      childElement.RenderGhostedElement(_deltatime, _canvasLayout);
  }

  /// <summary>
  /// The DPI conversion factor is passed unchanged to each child's gizmo rendering.
  /// </summary>
  public static void RenderGizmosChildElements(
    ICanvasElement _element,
    TimeSpan _deltatime,
    GUILayout _canvasLayout,
    float dpiPixelToScreenConversion)
  {
    if (_element?.ChildElements == null)
      return;
    foreach (ICanvasElement childElement in _element.ChildElements)
      childElement.RenderGizmos(_deltatime, _canvasLayout, dpiPixelToScreenConversion);
  }

  public static void RenderOverlaysChildElements(
    ICanvasElement _element,
    TimeSpan _deltatime,
    GUILayout _canvasLayout)
  {
    if (_element?.ChildElements == null)
      return;
    foreach (ICanvasElement childElement in _element.ChildElements)
      childElement.RenderOverlays(_deltatime, _canvasLayout);
  }
}
