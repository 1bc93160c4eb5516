/*
 * Callback type that receives the collapsible panel and a bool expanded flag.
 */
namespace SolbeTec.Inspector
{
    public delegate void ExpandedEvent(ICollapsiblePanel _panel, bool _expanded);
}
