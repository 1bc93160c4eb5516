/*
 * Flags event_user, alarm_set and alarm[n] references with a literal number whose target event is
 * out of range, or is missing from the object in scope and its ancestors. Each match goes through
 * MarkIfInvalidEvent, which checks the number against its range. When the number is in range, it
 * asks ObjectHasEvent whether SelfContext's object or an ancestor defines the event. SelfContext
 * starts as the rule's own context and is swapped while a with body is visited, so references
 * inside the body are checked against the captured object. A missing in-range event gets a quick
 * fix that creates it.
 */
using System.Linq;
using SolbeTec.Resources;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;
using static SolbeTec.Resources.GMEvent;

namespace DalroMex.Feather.Rule
{
    /// <remarks>
    /// GM2025 | Invalid referencing of event (or step) at
    /// any state. The exceptions being Async, User Event
    /// and Alarm.
    /// </remarks>
    [GmlVisitor]
    public sealed class EventReferenceRule : ContextualVisitor
    {
        /// <summary>
        /// User events are checked as Other-User event numbers offset by this value, so
        /// event_user(3) is checked as number 13.
        /// </summary>
        private const int EventUserBaseIndex = 10;

        /// <summary>
        /// The context whose object owns the events being checked; it is replaced inside with
        /// bodies and restored afterward.
        /// </summary>
        private ResourceContext SelfContext;

        public EventReferenceRule(ResourceContext context)
            : base(context)
        {
            SelfContext = Context;
        }

        public override int Visit(FunctionExpression expression)
        {
            // Lint current Event as the `self` context
            if (Context.RootExpression == expression)
            {
                // Only the body of a script that belongs to an event is linted; every other
                // function expression returns without visiting its children.
                if (Context.ParentContext.Type == ContextType.Event)
                    expression.Body.Accept(this);
            }
            return default; // No need to lint the whole script or function
        }

        public override int Visit(CallExpression expression)
        {
            // Only a literal number as first argument is checked; the cast truncates, so 2.7 is
            // treated as 2.
            if (expression.Arguments.FirstOrDefault() is NumberExpression n)
            {
                int index = (int)n.Value;

                switch (expression.Function)
                {
                    case "event_user":
                        int offsetIndex = EventUserBaseIndex + index;
                        MarkIfInvalidEvent(
                            expression.FunctionToken, 
                            expression.EndToken,
                            (int)EventType.OtherUser, 
                            offsetIndex,
                            EventUserBaseIndex,
                            (int)OtherEventSubType.User15);
                        break;

                    case "alarm_set":
                        MarkIfInvalidEvent(
                            expression.FunctionToken, 
                            expression.EndToken,
                            (int)EventType.Alarm, 
                            index,
                            0,
                            (int)AlarmEventSubType.Alarm11);
                        break;
                }
            }

            return base.Visit(expression);
        }

        public override int Visit(ArrayExpression expression)
        {
            // Only a plain alarm[n] with one literal index is checked; alarm[i] or a two-index
            // access falls through to the normal walk.
            if (expression.Left is not IdentifierExpression identifierExpression || identifierExpression.Value != "alarm")
                return base.Visit(expression);

            if (expression.IndexX is not NumberExpression n || expression.IndexY != null)
                return base.Visit(expression);

            int index = (int)n.Value;

            MarkIfInvalidEvent(
                identifierExpression.Token,
                expression.EndToken,
                (int)EventType.Alarm,
                index,
                0,
                (int)AlarmEventSubType.Alarm11);

            return base.Visit(expression);
        }

        public override int Visit(ScriptExpression expression)
        {
            if (FeatherRuntime.Settings.LintRule.GM2025 == LintType.Ignore)
                return default;

            return base.Visit(expression);
        }

        public override int Visit(WithExpression expression)
        {
            ResourceContext prevContext = SelfContext;
            // baseSelfContext is the object resolved from SelfContext when it is an event; it
            // serves as a fallback when looking up instance variables.
            SelfContext.Project.Contexts.TryGetObjectFromEvent(SelfContext, out ResourceContext baseSelfContext);

            if (expression.Capture is ArrayExpression arrayExpression)
            {
                // Try resolving an array instance variable to the object of its elements
                if (arrayExpression.Left is IdentifierExpression arrayIdentifier
                    && (SelfContext.Meta.InstanceVariables.TryGetValue(arrayIdentifier.Value, out GmlVariable arrayVariable)
                    || baseSelfContext?.Meta.InstanceVariables.TryGetValue(arrayIdentifier.Value, out arrayVariable) == true)
                    && arrayVariable.Type.ElementType != null)
                {
                    SelfContext = arrayVariable.Type.ElementType.Context;
                }
            }
            else if (expression.Capture is IdentifierExpression identifierExpression)
            {
                // Try resolving instance or local variable to object
                if ((SelfContext.Meta.InstanceVariables.TryGetValue(identifierExpression.Value, out GmlVariable variable)
                    || SelfContext.Meta.LocalVariables.TryGetValue(identifierExpression.Value, out variable)
                    || baseSelfContext?.Meta.InstanceVariables.TryGetValue(identifierExpression.Value, out variable) == true)
                    && variable.Type.Context is not null)
                {
                    SelfContext = variable.Type.Context;
                }
                // Try resolving name of object
                else if (Context.Project.Contexts.TryGetObject(identifierExpression.Value, out ResourceContext objectContext))
                {
                    SelfContext = objectContext;
                }
            }
            else
            {
                // Lint the captured expression itself
                expression.Capture.Accept(this);
            }

            // A resolved variable type may carry no context; restoring the previous one keeps
            // ObjectHasEvent from reading Type on null.
            if (SelfContext is null)
                SelfContext = prevContext;

            // The body is visited here and default is returned, so the base walk does not revisit
            // it under the outer context; restoring SelfContext lets following code see the outer
            // object again.
            expression.Body.Accept(this);
            SelfContext = prevContext;
            return default;
        }

        private void MarkIfInvalidEvent(Token startToken, Token endToken, int eventtype, int enumb, int emin, int emax)
        {
            // In range with the event missing gives a fixable message; out of range the event
            // cannot exist, so the message gets no fix. For alarm_set(3) the range is 0 to
            // Alarm11, and the object chain is searched for Alarm 3.
            if (enumb >= emin && enumb <= emax)
            {
                if (!ObjectHasEvent(eventtype, enumb))
                    Mark(startToken, endToken, eventtype, enumb, true);
            }
            else
            {
                Mark(startToken, endToken, eventtype, enumb, false);
            }
        }

        private void Mark(Token startToken, Token endToken, int eventtype, int enumb, bool fixable)
        {
            string eventName = "Unknown";

            // User event numbers are shifted back for display, so 13 is shown as Event User 3.
            if (eventtype == (int)EventType.OtherUser)
                eventName = $"Event User {enumb - EventUserBaseIndex}";
            else if (eventtype == (int)EventType.Alarm)
                eventName = $"Alarm {enumb}";

            Context.RaiseLintMessage(startToken, endToken, "GM2025", eventName);

            if (fixable)
            {
                ResourceContext targetContext = SelfContext;
                Context.RaiseQuickFix(startToken, endToken, $"Add event '{eventName}'", delegate
                {
                    // Runs when the fix is applied, using the self context captured at lint time;
                    // the event goes to the object that was linted, including inside a with.
                    GMEvent @event = ObjectUtility.CreateEvent(targetContext, eventtype, enumb);

                    // The search result is opened on the parent of the event being linted, which
                    // inside a with can differ from targetContext's object.
                    FeatherRuntime.HACK_OpenSearchResult(Context.Container.parent, @event);
                });
            }
        }

        private bool ObjectHasEvent(int eventtype, int enumb)
        {
            GMObject connectedObject = null;

            if (SelfContext.Type == ContextType.Object)
                connectedObject = SelfContext.Container as GMObject;
            else if (SelfContext.Type == ContextType.Event)
            {
                if (SelfContext.Project.Contexts.TryGetObjectFromEvent(SelfContext, out ResourceContext objectContext))
                    connectedObject = objectContext.Container as GMObject;
            }

            // When no object can be resolved, the event is treated as present, so nothing is
            // reported.
            if (connectedObject is null)
                return true;

            // This starts at the object itself and climbs parentObjectId, so an event inherited
            // from any ancestor counts.
            for (var obj = connectedObject; obj is not null; obj = obj.parentObjectId)
            {
                if (obj.eventList.Any(x => x.eventType == eventtype && x.eventNum == enumb))
                    return true;
            }

            return false;
        }
    }
}
