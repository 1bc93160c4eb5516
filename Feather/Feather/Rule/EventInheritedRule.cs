/*
 * Flags event_inherited and action_inherited calls made in an object event that has nothing to
 * inherit. The call visitor records a matching call in Source as the tree is walked. LintResult
 * then raises GM2040 at that call unless an ancestor of the event's object defines the same event
 * type and number. The script visitor skips the whole walk when the rule is set to Ignore.
 */
using System.Linq;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule
{
    /// <remarks>
    /// GM2040 | Suspicious use of <c>event_inherited();</c> or <c>action_inherited();</c>.
    /// </remarks>
    [GmlVisitor]
    public sealed class EventInheritedRule : SemanticContextualVisitor
    {
        public EventInheritedRule(ResourceContext context)
            : base(context)
        {
        }

        protected override void LintResult()
        {
            if (Source is null)
                return;

            // Source holds the latest matching call, so each run reports at most one call.
            if (!IsContextInheritedEvent())
                Context.RaiseLintMessage(Source.StartToken, "GM2040");
        }

        public override int Visit(CallExpression expression)
        {
            if (expression.Function == "event_inherited" || expression.Function == "action_inherited")
                Source = expression;

            return base.Visit(expression);
        }

        public override int Visit(ScriptExpression expression)
        {
            if (FeatherRuntime.Settings.LintRule.GM2040 == LintType.Ignore)
                return default;

            return base.Visit(expression);
        }

        private bool IsContextInheritedEvent()
        {
            // For GMObjects, check if the `GMEvent` exists in the parent `GMObject`
            // For undefined event numbers, the event is considered non-inherited

            if (Context.Container is not GMEvent event_)
                return false;

            if (Context.Container.parent is not GMObject this_)
                return false;

            // Early catch, the default Draw event always has something to inherit.
            if (event_.eventType is (int)SolbeTec.eEventType.Draw && event_.eventNum == 0)
                return true;

            // The loop starts at the parent of the event's own object and climbs parentObjectId,
            // so a matching event on any ancestor counts, while the object's own events are never
            // checked.
            for (var parent = this_.parentObjectId; parent is not null; parent = parent.parentObjectId)
            {
                if (parent.eventList.Any(x => x.eventNum == event_.eventNum && x.eventType == event_.eventType))
                    return true;
            }

            return false;
        }
    }
}
