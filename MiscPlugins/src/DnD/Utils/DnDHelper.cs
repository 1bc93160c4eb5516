/*
 * Holds static geometry and placement rules for the node editor. GetSqrDistanceToNode gives the
 * squared distance from a point to the nearest edge midpoint of a node. IsValidInsertion decides
 * whether an action may be dropped Above, Below or Inside a target node, running its checks in a
 * fixed order where the first rule that applies returns. ParentHasFlag supports it by testing the
 * action flags of the window that owns the chain a drop lands in, and optionally of every owner
 * above it.
 */
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.DnD.Definitions;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.Plugins.MiscPlugins.DnD.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Utils;

public class DnDHelper
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static double GetSqrDistanceToNode(point from, DnDNodeWindow node)
    {
        // Measures to the midpoints of the four edges and keeps the smallest; squared values rank
        // the same as real distances without a square root. From (0,0) to a rect with left 10,
        // right 30, top 0 and bottom 20: right (30,10) gives 1000, left (10,10) 200, top (20,0)
        // 400, bottom (20,20) 800, so the result is 200.
        var rect = node.RelativeContentRect;
        var right = from.DistanceSquared(new point(rect.right, rect.Centre().y));
        var left = from.DistanceSquared(new point(rect.left, rect.Centre().y));
        var top = from.DistanceSquared(new point(rect.Centre().x, rect.top));
        var bottom = from.DistanceSquared(new point(rect.Centre().x, rect.bottom));
        return Math.Min(right, Math.Min(left, Math.Min(top, bottom)));
    }

    /// <summary>
    /// A null _moving skips the self-insert checks; a null _dropTarget fails an Inside drop and an
    /// elseif.
    /// </summary>
    public static bool IsValidInsertion(DnDNodeWindow? _moving, eActionType _actionType, DnDNodeWindow? _dropTarget, eDropZone _dropZone)
    {
        // to be valid, the target has to be able to house chains
        if (_dropZone == eDropZone.Inside)
        {
            if (_dropTarget == null || _dropTarget.HasChain == false)
            {
                return false;
            }
        }

        // prevent self insert
        if (_moving != null && _dropTarget != null)
        {
            // Dropping a node inside itself would put it in its own chain.
            if (_dropZone == eDropZone.Inside && _dropTarget == _moving)
            {
                return false;
            }

            // Walks outward through every chain that encloses the target; if the moving node owns
            // one of them, the target sits inside the moving node and the drop would nest the node
            // within itself.
            for (var chain = _dropTarget.ParentChain; chain != null; chain = chain.OwnerWindow?.ParentChain)
            {
                if (chain.OwnerWindow == _moving)
                {
                    return false;
                }
            }
        }

        // disallow the else to be inserted on its own
        if (_actionType.HasFlag(eActionType.Else))
        {
            // An Else is valid only when the chain it lands in is owned directly by a start block,
            // and it returns here without the later checks.
            return ParentHasFlag(_dropTarget, _dropZone, _recurse: false, eActionType.eT_StartBlock);
        }

        // disallow any other action directly under a start block
        if (_dropTarget != null && ParentHasFlag(_dropTarget, _dropZone, _recurse: false, eActionType.eT_StartBlock))
        {
            // Any other action is barred from the chain owned directly by a start block.
            return false;
        }

        // disallow else to be under an action
        if (_actionType.HasFlag(eActionType.e_elseif))
        {
            // An elseif must follow an else-block node: for Inside, the last node of the target's
            // chain; for Above, the node before the target; for Below, the target itself.
            if (_dropTarget == null)
            {
                return false;
            }

            if (_dropZone == eDropZone.Inside)
            {
                var last = _dropTarget.NodeChain.Nodes.LastOrDefault();
                if (last == null || last.Node.ActionType.HasFlag(eActionType.eT_ElseBlock) == false)
                {
                    return false;
                }
            }
            else
            {
                // Above the first node of a chain there is no preceding node to check.
                if (_dropZone == eDropZone.Above && _dropTarget.ChainIndex == 0)
                {
                    return false;
                }

                var sibling = _dropZone == eDropZone.Above ? _dropTarget.ParentChain.Nodes[_dropTarget.ChainIndex - 1] : _dropTarget;
                if (sibling.ParentChain != _dropTarget.ParentChain || sibling.Node.ActionType.HasFlag(eActionType.eT_ElseBlock) == false)
                {
                    return false;
                }
            }
        }

        // disallow end action anywere except inside a block
        if (_actionType.HasFlag(eActionType.e_end))
        {
            // An end needs a control-flow or Else owner at any depth above the landing point, so
            // _recurse is true.
            return _dropTarget != null && ParentHasFlag(_dropTarget, _dropZone, _recurse: true, eActionType.eT_ControlFlowBlock, eActionType.Else);
        }

        if (_dropTarget != null)
        {
            if (_dropZone == eDropZone.Above)
            {
                // prevent an above position targeting if and any non else element,
                if (_dropTarget.Node.ActionType.HasFlag(eActionType.e_elseif) == true
                    && _actionType.HasFlag(eActionType.eT_ElseBlock) == false)
                {
                    return false;
                }
            }
            else if (_dropZone == eDropZone.Below)
            {
                // prevent a below position targeting if and index + 1 elseif element
                var validIndex = _dropTarget.ChainIndex + 1;

                // ensure validIndex is valid
                if (validIndex < _dropTarget.ParentChain.Nodes.Count
                    && _dropTarget.ParentChain.Nodes[validIndex].Node.ActionType.HasFlag(eActionType.e_elseif) == true
                    && _actionType.HasFlag(eActionType.eT_ElseBlock) == false)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns false for a null target or one with no parent chain; with _recurse false, only the
    /// first owner is tested.
    /// </summary>
    private static bool ParentHasFlag(DnDNodeWindow? _target, eDropZone _dropZone, bool _recurse, params eActionType[] _flags)
    {
        if (_target == null || _target.ParentChain == null)
        {
            return false;
        }

        // An Inside drop lands in the target's own chain, so the target is the owner; otherwise
        // the owner is that of the target's chain.
        var chainParent = _dropZone == eDropZone.Inside ? _target : _target.ParentChain.OwnerWindow;
        if (chainParent == null)
        {
            return false;
        }

        // The loop stops at the outermost window, whose chain has no owner, before testing it.
        while (chainParent.ParentChain != null && chainParent.ParentChain.OwnerWindow != null)
        {
            if (_flags.Any(_type => chainParent.Node.ActionType.HasFlag(_type) == true))
            {
                return true;
            }

            if (_recurse == false)
            {
                return false;
            }

            chainParent = chainParent.ParentChain.OwnerWindow;
        }

        // Tests the outermost window left by the loop, or the first owner when the loop never ran.
        return _flags.Any(_type => chainParent.Node.ActionType.HasFlag(_type) == true);
    }
}
