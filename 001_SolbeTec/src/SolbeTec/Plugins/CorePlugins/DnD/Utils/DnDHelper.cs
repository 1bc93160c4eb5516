using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Definitions;
using SolbeTec.GUI.Gadgets.GMLVisual;
using SolbeTec.Plugins.CorePlugins.DnD.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.DnD.Utils
{
  public class DnDHelper
  {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double GetSqrDistanceToNode (point from, DnDNodeWindow node)
    {
      // Square Distance to center of node sides.
      rect bounds = node.RelativeContentRect;
      double sqrOffsetR = from.DistanceSquared(new point(bounds.right, bounds.Centre().y));
      double sqrOffsetL = from.DistanceSquared(new point(bounds.left, bounds.Centre().y));
      double sqrOffsetU = from.DistanceSquared(new point(bounds.Centre().x, bounds.top));
      double sqrOffsetB = from.DistanceSquared(new point(bounds.Centre().x, bounds.bottom));

      return System.Math.Min(sqrOffsetR, System.Math.Min(sqrOffsetL, System.Math.Min(sqrOffsetU, sqrOffsetB)));
    }

    public static bool IsValidInsertion(
      DnDNodeWindow _moving,
      eActionType _actionType,
      DnDNodeWindow _dropTarget,
      eDropZone _dropZone)
    {
      // Inserting inside a node requires a target that has a chain.
      if (_dropZone == eDropZone.Inside)
      {
        // Inside drops need a target with a chain; a null target is allowed for Above and Below.
        if (_dropTarget == null || !_dropTarget.HasChain)
          return false;
      }

      // Can't drop a node inside it's own chain. i.e. a node chain can't be one of its own parents.
      if (_moving != null && _dropTarget != null)
      {
        if (_dropZone == eDropZone.Inside && _dropTarget == _moving)
          return false;

        DnDNodeChain targetChain = _dropTarget.ParentChain;

        while (targetChain != null)
        {
          // Walks up the owners of the chains; if the moving node owns any of them, the drop would
          // make it its own ancestor.
          if (targetChain.OwnerWindow == _moving)
            return false;

          targetChain = targetChain.OwnerWindow?.ParentChain;
        }
      }

      // Not valid to insert an explicit empty inside anything but a possible block parent.
      if (_actionType.HasFlag(eActionType.Empty))
        return ParentHasFlag(_dropTarget, _dropZone, false, eActionType.Possible);

      // Not valid to insert something beside an empty.
      if (_dropTarget != null && ParentHasFlag(_dropTarget, _dropZone, false, eActionType.Possible))
        return false;

      // An 'Else' must directly follow an 'If' in the same chain.
      if (_actionType.HasFlag(eActionType.Else))
      {
        if (_dropTarget == null)
          return false;

        if (_dropZone == eDropZone.Inside)
        {
          // If dropping inside a parent, the last node must be an if.
          DnDNodeWindow last = _dropTarget.NodeChain.Nodes.LastOrDefault();

          if (last == null || !last.Node.ActionType.HasFlag(eActionType.If))
            return false;
        }
        else
        {
          // Can't drop at the top of a chain.
          if (_dropZone == eDropZone.Above && _dropTarget.ChainIndex == 0)
            return false;

          // Dropping above index i makes node i-1 the predecessor; dropping below makes the target
          // itself the predecessor. Index 0 is rejected above, so i-1 is never negative.
          DnDNodeWindow last = _dropZone == eDropZone.Above ? _dropTarget.ParentChain.Nodes[_dropTarget.ChainIndex - 1] : _dropTarget;

          if (last.ParentChain != _dropTarget.ParentChain || !last.Node.ActionType.HasFlag(eActionType.If))
            return false;
        }
      }

      // Validate parents for a case node.
      if (_actionType.HasFlag(eActionType.Case))
        return _dropTarget != null && ParentHasFlag(_dropTarget, _dropZone, true, eActionType.Switch, eActionType.Empty);

      // Anything can be inserted past this point if it doesn't have a parent.
      if (_dropTarget == null)
        return true;

      // An else must stay directly after an if, so only an if may be placed right before it.
      if (_dropZone == eDropZone.Above)
      {
        if (_dropTarget.Node.ActionType.HasFlag(eActionType.Else) && !_actionType.HasFlag(eActionType.If))
          return false;
      }
      else if (_dropZone == eDropZone.Below)
      {
        // Bottom index doesn't include target index
        int index = _dropTarget.ChainIndex + 1;

        if (index < _dropTarget.ParentChain.Nodes.Count)
        {
          if (_dropTarget.ParentChain.Nodes[index].Node.ActionType.HasFlag(eActionType.Else) && !_actionType.HasFlag(eActionType.If))
            return false;
        }
      }

      return true;
    }

    private static bool ParentHasFlag (DnDNodeWindow _target, eDropZone _dropZone, bool _recurse, params eActionType[] _flags)
    {
      if (_target == null || _target.ParentChain == null)
        return false;

      // Inside drops use the target as the parent; Above and Below use the owner of the target's
      // chain.
      DnDNodeWindow chainParent = _dropZone == eDropZone.Inside ? _target : _target.ParentChain.OwnerWindow;

      if (chainParent == null)
        return false;

      while (chainParent.ParentChain != null && chainParent.ParentChain.OwnerWindow != null)
      {
        // Non-recursive lookups check only the nearest owning node; recursive ones climb until
        // reaching a node whose chain has no owner, which is checked last.
        if (_flags.Any((eActionType _type) => chainParent.Node.ActionType.HasFlag(_type)))
          return true;

        if (!_recurse)
          return false;

        chainParent = chainParent.ParentChain.OwnerWindow;
      }

      return _flags.Any((eActionType _type) => chainParent.Node.ActionType.HasFlag(_type));
    }
  }
}
