/*
 * Walks a parsed GML syntax tree depth-first, visiting each child node roughly in the order it
 * would execute and returning 0 from every method, so the int result carries no information.
 * Derived visitors override the Visit methods they care about and call back through Accept, which
 * dispatches to the matching overload. Nodes with no children, such as literals, identifiers,
 * break and exit, end the walk, and optional children are skipped when null. Only the body of the
 * context's root function is walked; other function literals are not entered.
 */
using System;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Visitors
{
    /// <summary>
    /// Base class holding the ResourceContext used during a visit; subclasses get traversal of
    /// every node kind and override only the kinds they inspect.
    /// </summary>
    public abstract class ContextualVisitor : IExpressionVisitor<int>
    {
        /// <summary>
        /// Set once in the constructor and non-null afterwards; it supplies RootExpression for the
        /// function check.
        /// </summary>
        public ResourceContext Context { get; }

        protected ContextualVisitor(ResourceContext context)
        {
            // A null context is rejected here so the Visit methods can read Context.RootExpression
            // without checking for null.
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public virtual int Visit(FunctionExpression expression)
        {
            // The cast to object makes this a reference comparison, bypassing any == overload.
            // Function literals other than the root fail it, so statements inside nested functions
            // are not visited from here.
            if ((object)Context.RootExpression == expression)
            {
                expression.Body.Accept(this);
            }

            return 0;
        }

        public virtual int Visit(NewExpression expression)
        {
            expression.FunctionExpression.Accept(this);
            return 0;
        }

        public virtual int Visit(DeleteExpression expression)
        {
            expression.Expression.Accept(this);
            return 0;
        }

        public virtual int Visit(TryCatchFinallyExpression expression)
        {
            expression.Try.Accept(this);
            // Try is always visited; Catch and Finally are optional and skipped when null.
            expression.Catch?.Accept(this);
            expression.Finally?.Accept(this);
            return 0;
        }

        public virtual int Visit(ThrowExpression expression)
        {
            expression.Expression.Accept(this);
            return 0;
        }

        public virtual int Visit(StructLiteralExpression expression)
        {
            // Only the definition values are visited; the keys are not walked.
            for (int i = 0; i < expression.Definitions.Count; i++)
            {
                expression.Definitions[i].Value.Accept(this);
            }
            return 0;
        }

        /// <summary>
        /// Break, continue and exit carry no child to visit, so they end the walk.
        /// </summary>
        public virtual int Visit(BreakExpression expression)
        {
            return 0;
        }

        public virtual int Visit(ContinueExpression expression)
        {
            return 0;
        }

        public virtual int Visit(DoUntilExpression expression)
        {
            // Body is visited before Conditional, matching a loop whose body runs before its test.
            expression.Body.Accept(this);
            expression.Conditional.Accept(this);
            return 0;
        }

        public virtual int Visit(ExitExpression expression)
        {
            return 0;
        }

        public virtual int Visit(ForExpression expression)
        {
            // Initializer, Conditional and Statement are all optional; Statement is visited after
            // Body because it runs after each iteration.
            expression.Initializer?.Accept(this);
            expression.Conditional?.Accept(this);
            expression.Body.Accept(this);
            expression.Statement?.Accept(this);
            return 0;
        }

        public virtual int Visit(IfExpression expression)
        {
            expression.Conditional.Accept(this);
            expression.Then.Accept(this);
            expression.Else?.Accept(this);
            return 0;
        }

        public virtual int Visit(RepeatExpression expression)
        {
            expression.Conditional.Accept(this);
            expression.Body.Accept(this);
            return 0;
        }

        public virtual int Visit(ReturnExpression expression)
        {
            expression.Body?.Accept(this);
            return 0;
        }

        public virtual int Visit(SwitchExpression expression)
        {
            expression.Conditional.Accept(this);
            for (int i = 0; i < expression.Branches.Count; i++)
            {
                var branch = expression.Branches[i];
                for (int j = 0; j < branch.Conditionals.Count; j++)
                {
                    var conditional = branch.Conditionals[j];
                    // A default label has no case expression to visit, so only the other labels
                    // are walked; each branch body is visited once, after all its labels.
                    if (conditional.CaseToken.Type != Lexer.TokenType.Default)
                    {
                        conditional.Expression.Accept(this);
                    }
                }
                branch.Body.Accept(this);
            }
            return 0;
        }

        public virtual int Visit(VarExpression expression)
        {
            for (int i = 0; i < expression.Declarations.Count; i++)
            {
                // Declarations without an initializer contribute nothing to the walk.
                expression.Declarations[i].Initializer?.Accept(this);
            }
            return 0;
        }

        public virtual int Visit(WhileExpression expression)
        {
            expression.Conditional.Accept(this);
            expression.Body.Accept(this);
            return 0;
        }

        public virtual int Visit(WithExpression expression)
        {
            expression.Capture.Accept(this);
            expression.Body.Accept(this);
            return 0;
        }

        /// <summary>
        /// Enum members are not walked.
        /// </summary>
        public virtual int Visit(EnumExpression expression)
        {
            return 0;
        }

        public virtual int Visit(EmptyExpression expression)
        {
            return 0;
        }

        public virtual int Visit(AccessorExpression expression)
        {
            expression.Left.Accept(this);
            // IndexX is required here while IndexY is optional; in ArrayExpression both indices
            // may be null.
            expression.IndexX.Accept(this);
            expression.IndexY?.Accept(this);
            return 0;
        }

        public virtual int Visit(ArrayExpression expression)
        {
            expression.Left.Accept(this);
            expression.IndexX?.Accept(this);
            expression.IndexY?.Accept(this);
            return 0;
        }

        public virtual int Visit(ArrayLiteralExpression expression)
        {
            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                expression.Expressions[i].Accept(this);
            }
            return 0;
        }

        public virtual int Visit(BinaryOperatorExpression expression)
        {
            // Left is visited before Right, whatever the operator.
            expression.Left.Accept(this);
            expression.Right.Accept(this);
            return 0;
        }

        public virtual int Visit(BlockExpression expression)
        {
            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                expression.Expressions[i].Accept(this);
            }
            return 0;
        }

        public virtual int Visit(BooleanExpression expression)
        {
            return 0;
        }

        public virtual int Visit(CallExpression expression)
        {
            // The callee is visited before the arguments, which are walked in order.
            expression.FunctionExpression.Accept(this);
            for (int i = 0; i < expression.Arguments.Count; i++)
            {
                expression.Arguments[i].Accept(this);
            }
            return 0;
        }

        public virtual int Visit(IdentifierExpression expression)
        {
            return 0;
        }

        public virtual int Visit(MacroExpression expression)
        {
            return 0;
        }

        public virtual int Visit(NumberExpression expression)
        {
            return 0;
        }

        public virtual int Visit(PostfixOperatorExpression expression)
        {
            expression.Left.Accept(this);
            return 0;
        }

        public virtual int Visit(PrefixOperatorExpression expression)
        {
            expression.Right.Accept(this);
            return 0;
        }

        /// <summary>
        /// Top-level expressions are walked in order; unlike Visit(FunctionExpression), there is no
        /// root check here.
        /// </summary>
        public virtual int Visit(ScriptExpression expression)
        {
            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                expression.Expressions[i].Accept(this);
            }
            return 0;
        }

        public virtual int Visit(StringExpression expression)
        {
            return 0;
        }

        public virtual int Visit(TernaryExpression expression)
        {
            // All three parts are null-checked here, unlike IfExpression, where only Else may be
            // null.
            expression.Conditional?.Accept(this);
            expression.Then?.Accept(this);
            expression.Else?.Accept(this);
            return 0;
        }

        public virtual int Visit(EndOfScriptExpression expression)
        {
            return 0;
        }
    }
}
