using System.Collections.Generic;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    /// <summary>
    /// A minimal interface implemented by SimpleInspectorBindingGroup, so the can hook into
    /// the reason why the inspector group was created (such as recorded field contents) and
    /// reuse it in another situation to save overhead.
    /// </summary>
    public interface IInspectorBindingGroup
    {
        /// <summary>
        /// If this is set to false, ExecuteLateBindings() will be called once for each binding
        /// added but once for the last one, if they're "compatible" with that. This can save
        /// a lot of call overhead, but it does require some per-type tuning inside of individual
        /// gadgets.
        /// </summary>
        bool AllowLateBindOptimization { get; set; }

        /// <summary>
        /// Returns the attribute used to create the ISimpleInspectorBinding for us, so it can be
        /// reused if there's no need to regenerate it.
        /// </summary>
        InspectableAttribute LastBinding { get; set; }


        /// <summary>
        /// If set, all other coalesced binding gadget list elements will be put here
        /// </summary>
        List<object> CoalescedElements { get; set; }

        /// <summary>
        /// True if the enable state wants to forcibly disable the field, regardless of
        /// the user state picked for that field.
        /// </summary>
        /// <value><c>true</c> if force read only; otherwise, <c>false</c>.</value>
        bool ForceReadOnly { get; set; }
    }
}
