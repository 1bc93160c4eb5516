/*
 * Turns the children of a flex layout container into a spatial model for drag-and-drop, then maps
 * a pointer position to a child insert index and a thin marker rectangle. BuildInfo must run
 * first. It resolves the effective flex and text direction, sets the four orientation flags and
 * groups the child rectangles into wrap lines. CalculateInsertLocation then calls
 * FindWrappedLineAtPos to pick a line across the cross axis, and FindDragInsertIndex to pick a
 * slot along the main axis. Both read the state that BuildInfo left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.RoomEditor;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
  class DragInsertInfo
  {
    /// <summary>
    /// One list per wrap line, each holding the laid-out children in child order; BuildInfo always
    /// creates at least one line, which may be empty.
    /// </summary>
    public List<List<RectIndex>> wrapLines;
    public GMRUIContainer targetContainer;
    public rect parentRect;

    /// <summary>
    /// vertical means a column main axis; reverse means items flow right-to-left or bottom-to-top
    /// once RTL is applied; wrapReverse means lines stack from the far cross edge.
    /// </summary>
    public bool wrapped;
    public bool vertical;
    public bool reverse;
    public bool wrapReverse;

    /// <summary>
    /// Returns null for an out-of-range index, and FindDragInsertIndex turns a null line into -1.
    /// </summary>
    public List<RectIndex> GetWrapLine(int ix)
    {
      if (ix >= 0 && ix < wrapLines.Count)
      {
        return wrapLines[ix];
      }
      return null;
    }

    /// <summary>
    /// _moveTarget and _moveTargetRect let the caller substitute a rectangle for one child, which
    /// is used in place of that child's layout result.
    /// </summary>
    public void BuildInfo(GMRUIContainer targetCon, int _desktopId, GMRUIContainer _moveTarget = null, rect _moveTargetRect = null)
    {
      targetContainer = targetCon;

      // get the target layer's container;
      IFlexCommon flexC = targetCon as IFlexCommon;

      // cache the rectangles of the children
      GMRUILayer parentLayer = YogaNodeManager.GetOwnerUILayer(targetCon);
      YogaNodeManager.YogaLayoutResults results = YogaNodeManager.Instance.GetLayoutResults(parentLayer, _desktopId);

      parentRect = new rect(results.GetNodeRect(targetCon));

      Yoga.YGFlexDirection flexDirection = flexC.flexDirection;
      Yoga.YGDirection layoutDirection = flexC.layoutDirection;

      // find the nearest layout direction on the chain in case we have inherited
      GMRUIContainer theParent = targetCon;
      // Walks up the parents while the direction is Inherit, stopping at the first explicit
      // direction or when a parent is not a GMRUIContainer; in that last case the direction stays
      // Inherit.
      while (theParent != null)
      {
        if (layoutDirection != Yoga.YGDirection.YGDirectionInherit)
          break;
        theParent = theParent.parent as GMRUIContainer;
        IFlexCommon pFlexC = theParent as IFlexCommon;
        if (pFlexC != null)
          layoutDirection = pFlexC.layoutDirection;
      }

      // if we're RTL then invert the row layout direction, as layout will just reverse the order of the children
      if (layoutDirection == Yoga.YGDirection.YGDirectionRTL)
      {
        if (flexDirection == Yoga.YGFlexDirection.YGFlexDirectionRow)
          flexDirection = Yoga.YGFlexDirection.YGFlexDirectionRowReverse;
        else if (flexDirection == Yoga.YGFlexDirection.YGFlexDirectionRowReverse)
          flexDirection = Yoga.YGFlexDirection.YGFlexDirectionRow;
      }

      // calculate direction
      int primeDir;
      // primeDir is the signed row direction and secondDir the signed column direction; exactly
      // one is non-zero, and its sign gives the flow direction.
      int secondDir;
      switch (flexDirection)
      {
        case Yoga.YGFlexDirection.YGFlexDirectionColumn:
          primeDir = 0;
          secondDir = 1;
          break;
        case Yoga.YGFlexDirection.YGFlexDirectionColumnReverse:
          primeDir = 0;
          secondDir = -1;
          break;
        case Yoga.YGFlexDirection.YGFlexDirectionRow:
          primeDir = 1;
          secondDir = 0;
          break;
        default:
        case Yoga.YGFlexDirection.YGFlexDirectionRowReverse:
          primeDir = -1;
          secondDir = 0;
          break;
      }

      wrapped = (flexC.flexWrap != Yoga.YGWrap.YGWrapNoWrap);
      vertical = secondDir != 0;
      reverse = (primeDir < 0 || secondDir < 0);
      wrapReverse = (flexC.flexWrap == Yoga.YGWrap.YGWrapWrapReverse);

      // For columns the cross axis is horizontal, so RTL also flips the side the lines stack from.
      if (secondDir != 0 && layoutDirection == Yoga.YGDirection.YGDirectionRTL)
        wrapReverse = !wrapReverse;

      // build the lines out of the children
      List<RectIndex> currentLine = new List<RectIndex>();
      wrapLines = new List<List<RectIndex>>();
      wrapLines.Add(currentLine);

      // prev trails curr by one included child, so the break test compares each child with the
      // last child actually placed, skipping filtered ones.
      RectIndex prev = null;
      RectIndex curr = null;
      for (int i = 0; i < targetCon.children.Count; i++)
      {
        GMRFlexPanel childContainer = targetCon.children[i] as GMRFlexPanel;
        if (childContainer == null)
          continue;

        // don't allow absolutely positioned children to impact drag-drop layout
        if (childContainer.positionType == Yoga.YGPositionType.YGPositionTypeAbsolute)
          continue;

        rect r;
        if (childContainer == _moveTarget && _moveTargetRect != null)
          r = _moveTargetRect;
        else
          r = results.GetNodeRect(childContainer);

        prev = curr;
        // Index is the position in targetCon.children and counts skipped non-panel and absolute
        // children, so the indices within a line can have gaps.
        curr = new RectIndex(new rect(r), i, childContainer);

        // A new line starts when a child jumps back against the flow. For example, in a
        // left-to-right row, a child whose left is less than the previous child's right has
        // wrapped.
        if (wrapped && currentLine.Any())
        {
          rect lastRect = prev.Rect;
          bool nextLine = false;

          // check for a spatial break if wrapping
          if (vertical)
          {
            nextLine = reverse ? (r.bottom > lastRect.top) : (r.top < lastRect.bottom);
          }
          else
          {
            nextLine = reverse ? (r.right > lastRect.left) : (r.left < lastRect.right);
          }

          // if we're on a new line, start a new list
          if (nextLine)
          {
            currentLine = new List<RectIndex>();
            wrapLines.Add(currentLine);
          }
        }

        // add the index
        currentLine.Add(curr);
      }
    }

    public int FindWrappedLineAtPos(float mx, float my, out point lineExtents)
    {
      int bestLine = -1;
      lineExtents = null;

      // Without wrapping, the single line spans the whole parent across the cross axis.
      if (!wrapped)
      {
        bestLine = 0;
        lineExtents = vertical ? new point(parentRect.left, parentRect.right) : new point(parentRect.top, parentRect.bottom);
      }
      else
      {
        // set the initial extents start to be the boundary of the parent
        float extent;
        if (vertical)
        {
          extent = wrapReverse ? parentRect.right : parentRect.left;
        }
        else
        {
          extent = wrapReverse ? parentRect.bottom : parentRect.top;
        }

        // prevExtent holds the previous line's far edge, which becomes the near edge of the
        // returned extents.
        float prevExtent = extent;

        // iterate through the lines
        for (int i = 0; i < wrapLines.Count; i++)
        {
          List<RectIndex> wrapLine = wrapLines[i];

          // calculate the extent of this line
          foreach (RectIndex item in wrapLine)
          {
            if (vertical)
            {
              // extent is never reset between lines, so a line narrower than an earlier one keeps
              // the earlier far edge.
              extent = wrapReverse ? Math.Min(extent, item.Rect.left) : Math.Max(extent, item.Rect.right);
            }
            else
            {
              extent = wrapReverse ? Math.Min(extent, item.Rect.top) : Math.Max(extent, item.Rect.bottom);
            }
          }

          //if we're at the last wrap line we extend to the area edge
          bool isLast = wrapLine == wrapLines.Last();
          if (isLast)
          {
            if (vertical)
            {
              extent = wrapReverse ? parentRect.left : parentRect.right;
            }
            else
            {
              extent = wrapReverse ? parentRect.top : parentRect.bottom;
            }
          }

          // check for line match
          bool match = false;
          if (vertical)
          {
            match = wrapReverse ? mx >= extent : mx <= extent;
          }
          else
          {
            match = wrapReverse ? my >= extent : my <= extent;
          }

          if (match || isLast)
          {
            bestLine = i;
            lineExtents = new point(prevExtent, extent);
            break;
          }

          prevExtent = extent;
        }
      }

      return bestLine;
    }

    /// <summary>
    /// Picks the first item in the line whose main-axis midpoint lies at or beyond the pointer in
    /// the flow direction. It returns that item's child index, with insertPos centred in the gap
    /// before it. Example, a left-to-right row: items at 10..50 (index 0) and 60..100 (index 2); mx
    /// 70 passes the first midpoint 30, matches the midpoint 80, and returns 2 with insertPos (50 +
    /// 60) / 2 = 55.
    /// </summary>
    public int FindDragInsertIndex(List<RectIndex> wrapLine, float mx, float my, out float insertPos)
    {
      int result = -1;
      insertPos = 0;
      RectIndex r = null;
      RectIndex finalRect = null;
      if (wrapLine == null || !wrapLine.Any())
        return -1;

      for (int i = 0; i < wrapLine.Count; i++)
      {
        r = wrapLine[i];
        finalRect = r;
        rect rect = r.Rect;

        // find mid point for testing
        float testPos;
        float posAxis;
        if (vertical)
        {
          testPos = rect.y + rect.h * 0.5f;
          posAxis = my;
        }
        else
        {
          testPos = rect.x + rect.w * 0.5f;
          posAxis = mx;
        }

        // if we need to insert here
        if (reverse ? posAxis >= testPos : posAxis <= testPos)
        {
          result = r.Index;
          float endPos;
          if (vertical)
          {
            endPos = reverse ? rect.bottom : rect.top;
          }
          else
          {
            endPos = reverse ? rect.right : rect.left;
          }

          float startPos;

          // The first item has no predecessor, so its gap starts at the parent's leading edge.
          if (i == 0)
          {
            if (vertical)
            {
              startPos = reverse ? parentRect.bottom : parentRect.top;
            }
            else
            {
              startPos = reverse ? parentRect.right : parentRect.left;
            }
          }
          else
          {
            rect otherItem = wrapLine[i - 1].Rect;
            if (vertical)
            {
              startPos = reverse ? otherItem.top : otherItem.bottom;
            }
            else
            {
              startPos = reverse ? otherItem.left : otherItem.right;
            }
          }

          insertPos = (startPos + endPos) * 0.5f;
          break;
        }
      }

      // The pointer is past every midpoint, so the insert goes after the last item, with the
      // marker halfway between that item's trailing edge and the parent's far edge.
      if (result < 0)
      {
        var rect = finalRect.Rect;
        result = finalRect.Index + 1;

        float endPos;
        float startPos;
        if (vertical)
        {
          endPos = reverse ? rect.top : rect.bottom;
          startPos = reverse ? parentRect.top : parentRect.bottom;
        }
        else
        {
          endPos = reverse ? rect.left : rect.right;
          startPos = reverse ? parentRect.left : parentRect.right;
        }

        insertPos = (endPos + startPos) * 0.5f;
      }

      return result;
    }

    /// <summary>
    /// Returns the insert index or -1. On success mDragInsertRect is a zero-thickness line across
    /// the chosen wrap line at insertPos: horizontal for column layouts and vertical for rows.
    /// </summary>
    public int CalculateInsertLocation(float mx, float my, float DPIPixelToScreen, out rect mDragInsertRect)
    {
      point lineExtents;
      float insertPos;
      int result = -1;
      mDragInsertRect = null;

      var wrapLineIx = FindWrappedLineAtPos(mx, my, out lineExtents);
      var line = GetWrapLine(wrapLineIx);
      var insertIx = FindDragInsertIndex(line, mx, my, out insertPos);
      if (insertIx != -1)
      {
        result = insertIx;

        // The marker is inset by 4 DPI-scaled pixels from each end of the line extents; Min and
        // Max order the extents, which run backwards when wrapReverse is set.
        float border = 4 * DPIPixelToScreen; // leave space for the items
        float left = Math.Min(lineExtents.x, lineExtents.y) + border;
        float right = Math.Max(lineExtents.x, lineExtents.y) - border;

        // create an insert rect
        if (vertical)
          mDragInsertRect = new rect(left, insertPos, right, insertPos, false);
        else
          mDragInsertRect = new rect(insertPos, left, insertPos, right, false);
      }

      return result;
    }
  }

}
