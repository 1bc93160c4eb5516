/*
 * Collapsible panel contract; OnExpanded is returned by ref, so subscriptions change the stored
 * struct rather than a copy.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Inspector
{
    public interface ICollapsiblePanel
    {
        ref WeakEventStruct<ExpandedEvent> OnExpanded { get; }
        bool IsExpanded { get; set; }
        bool PanelDeactivated { get; set; }
    }
}
