using System.Linq;
using SolbeTec.DnD.Definitions;
using SolbeTec.Plugins.CorePlugins.DnD.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.DnD.Utils
{
    /// <summary>
    /// This class handles checks against syntax validity when moving nodes in the DnD GUI
    /// </summary>
    public class DnDSyntaxHelper
    {
        /// <summary>
        /// Returns true when _moving, of type _actionType, may be dropped at _dropZone relative to
        /// _dropTarget; a null target is a drop with no node to anchor to.
        /// </summary>
        public static bool IsValidInsertion(DnDNodeWindow _moving, eActionType _actionType, DnDNodeWindow _dropTarget, eDropZone _dropZone)
        {
            // Invalid to insert something into a target if it's not a Chain container
            if (_dropZone == eDropZone.Inside && (_dropTarget == null || !_dropTarget.HasChain))
                return false;

            // Make sure we're not re-inserting the owner into its own chain
            if (_moving != null && _dropTarget != null)
            {
                // Dropping a node inside itself would put it in its own chain.
                if (_dropZone == eDropZone.Inside && _dropTarget == _moving)
                    return false;

                // Walks up from the target through each enclosing chain's owner until a chain has
                // no owner, so any ancestor is found, not just the direct parent.
                for (DnDNodeChain _parent = _dropTarget.ParentChain ; _parent != null ; _parent = _parent.OwnerWindow?.ParentChain)
                {
                    // Dropping a node anywhere inside its own nested chains would make it contain
                    // itself.
                    if (_parent.OwnerWindow == _moving)
                        return false;
                }
            }

            // Nestable nodes may only be added directly within a brackets node, and nothing else may be
            if (_actionType.HasFlag(eActionType.NESTABLE))
                return ParentHasFlag(_dropTarget, _dropZone, false, eActionType.BRACKETS);

            // The reverse rule: a brackets chain accepts nestable nodes only, so anything else is
            // refused there.
            if (_dropTarget != null && ParentHasFlag(_dropTarget, _dropZone, false, eActionType.BRACKETS))
                return false;

            // Check conditional pieces. These are easy: just look at the node's type flags
            if (_actionType.HasFlag(eActionType.Else))
            {
                // ELSE is only valid if its parent chain has a preceding IF node.
                if (_dropTarget == null)
                    return false;

                // Dropped inside, an ELSE is appended to the target's chain, so the current last
                // node must be an IF; an empty chain fails.
                if (_dropZone == eDropZone.Inside)
                {
                    DnDNodeWindow _last = _dropTarget.NodeChain.Nodes.LastOrDefault();
                    if (_last == null || !_last.Node.ActionType.HasFlag(eActionType.If))
                        return false;
                }
                else
                {
                    // Dropping around the drop target
                    if (_dropZone == eDropZone.Above && _dropTarget.ChainIndex == 0)
                        return false;

                    // Above means the ELSE follows the node before the target, below means it
                    // follows the target itself; index 0 was refused just before, so ChainIndex -
                    // 1 is never negative.
                    DnDNodeWindow _target = (_dropZone == eDropZone.Above ? _dropTarget.ParentChain.Nodes[_dropTarget.ChainIndex - 1] : _dropTarget);
                    if ((_target.ParentChain != _dropTarget.ParentChain) || !_target.Node.ActionType.HasFlag(eActionType.If))
                        return false;
                }
            }

            // Check parameters
            if (_actionType.HasFlag(eActionType.PARAMETER))
            {
                // This is only allowed to be inserted into some kind of declaration chain. i.e. something with the FUNCTION flag,
                // or a nestable node.
                return _dropTarget != null && ParentHasFlag(_dropTarget, _dropZone, true, eActionType.FUNCTION, eActionType.NESTABLE);
            }
            else if (_dropTarget != null)
            {
                // Anything can have something DROPPED above it, unless the node the user is dropping above has the ELSE flag and the
                // user's about to drop something that isn't an IF
                if (_dropZone == eDropZone.Above)
                {
                    // Putting a non-IF above an ELSE would split it from the IF it follows.
                    if (_dropTarget.Node.ActionType.HasFlag(eActionType.Else) && !_actionType.HasFlag(eActionType.If))
                        return false;
                }
                else if (_dropZone == eDropZone.Below)
                {
                    // Similar to above, anything can have things inserted below it, unless the node following it is an ELSE
                    // and what they're dropping isn't an IF
                    int _idx = _dropTarget.ChainIndex + 1;
                    // Dropping below the last node in a chain has no following node to check.
                    if (_idx < _dropTarget.ParentChain.Nodes.Count)
                    {
                        // Inserting a non-IF between an IF and its ELSE would leave the ELSE
                        // orphaned.
                        if (_dropTarget.ParentChain.Nodes[_idx].Node.ActionType.HasFlag(eActionType.Else) && !_actionType.HasFlag(eActionType.If))
                            return false;
                    }
                }
            }

            // Anything not refused by a rule above is allowed.
            return true;
        }

        /// <summary>
        /// Tests the context node that a drop lands in against any of _flags; without _recurse only
        /// that one node is tested, with it every ancestor up to the outermost is tested too.
        /// </summary>
        private static bool ParentHasFlag(DnDNodeWindow _target, eDropZone _dropZone, bool _recurse, params eActionType[] _flags)
        {
            // We can only find a parent with an invalid flag if we have a target
            if (_target == null || _target.ParentChain == null)
                return false;

            // Flags will have to be checked against either the target's chain owner (if the node is being dropped into the target) or the target's
            // parent (if it's being dropped above/below the target).
            DnDNodeWindow chainParent = (_dropZone == eDropZone.Inside ? _target : _target.ParentChain.OwnerWindow);
            // A target in a chain with no owner has no context node, so no flag can match.
            if (chainParent == null)
                return false;

            // Stops at a node whose chain has no owner; that node is then tested after the loop.
            while (chainParent.ParentChain != null && chainParent.ParentChain.OwnerWindow != null)
            {
                // A match on any one of the flags is enough.
                if (_flags.Any(_type => chainParent.Node.ActionType.HasFlag(_type)))
                    return true;

                // The node is tested again after the loop, which repeats the same check and
                // changes nothing.
                if (!_recurse)
                    break;

                chainParent = chainParent.ParentChain.OwnerWindow;
            }

            // The bottommost node is always the one that defines the context
            return _flags.Any(_type => chainParent.Node.ActionType.HasFlag(_type));
        }
    }
}
