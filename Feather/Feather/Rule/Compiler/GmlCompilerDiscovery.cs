/*
 * Walks a GML syntax tree for one resource context and records what it declares. Every macro
 * reached by the walk is added to the context's metadata, and when function discovery is on, each
 * nested function is registered under a qualified name. The field currentVarDeclIdent holds the
 * name being assigned while a right-hand side is walked, so `x = function() {}` is registered as x
 * rather than under the function's own name. Struct literals and calls save and clear that name so
 * functions inside them keep their own names.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule.Compiler
{
    /// <summary>
    /// Provides an implementation of an <see cref="IExpressionVisitor{T}"/>
    /// that discovers nested functions and macros.
    /// </summary>
    public sealed class GmlCompilerDiscovery : ContextualVisitor
    {
        /// <summary>
        /// Identifier whose assigned value is being walked, or null. Set by plain-identifier
        /// assignments and by var declarations with a function initializer, and read when a nested
        /// function is named.
        /// </summary>
        private string? currentVarDeclIdent;

        /// <summary>
        /// Gets a value representing whether to discover functions in the
        /// syntax tree.
        /// </summary>
        private readonly bool discoverFunctions;

        /// <summary>
        /// Initializes a new instance of the <see cref="GmlCompilerDiscovery"/>
        /// class, using the specified <see cref="ResourceContext"/> and flag.
        /// </summary>
        /// <param name="context">The resource context the visitor operates within.</param>
        /// <param name="discoverFunctions">
        /// Whether functions and their nested functions should be discovered
        /// and added to the parent <see cref="ResourceContext"/>.
        /// </param>
        public GmlCompilerDiscovery(ResourceContext context, bool discoverFunctions)
            : base(context)
        {
            this.discoverFunctions = discoverFunctions;
        }

        /// <inheritdoc/>
        public override int Visit(ScriptExpression expression)
        {
            // The reset comes before the base traversal, so every macro or function this walk adds
            // follows it.
            this.Context.Meta.ResetDiscoverables();
            return base.Visit(expression);
        }

        /// <inheritdoc/>
        public override int Visit(FunctionExpression expression)
        {
            // A function that is the context's own root is being analysed, not declared, so it is
            // never registered. Only its parameter defaults and body are walked, to find what is
            // nested inside.
            if (this.Context.RootExpression == expression)
            {
                Context.Meta.ResetDiscoverables();

                // Default values can hold functions or macros; parameters without one are skipped.
                for (int i = 0; i < expression.Parameters.Count; i++)
                {
                    expression.Parameters[i].Initializer?.Accept(this);
                }

                expression.Body.Accept(this);
            }
            else if (this.discoverFunctions)
            {
                string qualifiedName;
                // Example: in a function context named scr_a, `var step = function() {}` gives
                // scr_a$$step, and an unassigned `function step() {}` gives the same through
                // FunctionName.
                if (Context.Type == ContextType.Function)
                {
                    // Within a function, declared functions are qualified by the function's name.
                    qualifiedName = this.Context.Name + "$$";
                    qualifiedName += currentVarDeclIdent ?? expression.FunctionName;
                }
                else
                {
                    // For an event whose owning object is found, the prefix is the object name, an
                    // underscore, the event's short name and $$. An event with no owning object
                    // falls through to the bare name.
                    if (Context.Type == ContextType.Event
                     && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var obj))
                    {
                        // Within an event, declared functions are qualified by the object and the event.
                        qualifiedName = obj!.Name
                                      + "_"
                                      + EventNames.GetShortName((GMEvent)this.Context.Container!,
                                          out _,
                                          out _)
                                      + "$$";
                        qualifiedName += currentVarDeclIdent ?? expression.FunctionName;
                    }
                    else
                    {
                        qualifiedName = currentVarDeclIdent ?? expression.FunctionName;
                    }
                }

                // An existing function context under this name is kept and pointed at the newly
                // parsed expression. Only unknown names are added to the metadata.
                if (!Context.Project.Contexts.TryGetFunction(qualifiedName, out ResourceContext? funcContext))
                {
                    this.Context.Meta.AddFunction(qualifiedName, expression);
                }
                else
                {
                    funcContext!.RootExpression = expression;
                }
            }
            return 0;
        }

        /// <inheritdoc/>
        public override int Visit(BinaryOperatorExpression expression)
        {
            // Only a plain identifier on the left gives a name. `a = function() {}` names the
            // function a, while `a.b = function() {}` leaves the name unchanged.
            if (expression.Operator == TokenType.Assign)
            {
                string? assignedIdent = null;

                if (expression.Left is IdentifierExpression identifier)
                {
                    assignedIdent = identifier.Value;
                }

                // The left side is walked before the name is set, so the name covers only the
                // right side. Afterwards it is cleared to null rather than restored.
                expression.Left?.Accept(this);
                if (assignedIdent != null)
                {
                    currentVarDeclIdent = assignedIdent;
                }

                expression.Right?.Accept(this);
                if (assignedIdent != null)
                {
                    currentVarDeclIdent = null;
                }
            }
            else
            {
                expression.Left.Accept(this);
                expression.Right.Accept(this);
            }

            return 0;
        }

        /// <inheritdoc/>
        public override int Visit(VarExpression expression)
        {
            // Only an initializer that is itself a function takes the declared name, and the name
            // is cleared after each initializer. In `var f = function() {}, n = 1;` only f is
            // used.
            for (int i = 0; i < expression.Declarations.Count; i++)
            {
                VarExpression.Declaration declaration = expression.Declarations[i];
                if (declaration.Name != null && declaration.Initializer != null)
                {
                    if (declaration.Initializer is FunctionExpression)
                    {
                        currentVarDeclIdent = declaration.Name;
                    }
                    declaration.Initializer.Accept(this);
                    currentVarDeclIdent = null;
                }
            }

            return 0;
        }

        /// <inheritdoc/>
        public override int Visit(MacroExpression expression)
        {
            // Macros are recorded whether or not function discovery is on.
            this.Context.Meta.AddMacro(expression);
            return 0;
        }

        /// <inheritdoc/>
        public override int Visit(StructLiteralExpression expression)
        {
            // The outer name is saved and cleared while member values are walked, then restored.
            // In `s = { m: function() {} }` the function keeps its own name rather than s.
            var bkp = currentVarDeclIdent;

            currentVarDeclIdent = null;
            for (int i = 0; i < expression.Definitions.Count; i++)
            {
                expression.Definitions[i].Value.Accept(this);
            }
            currentVarDeclIdent = bkp;

            return 0;
        }

        /// <inheritdoc/>
        public override int Visit(CallExpression expression)
        {
            // Same save-and-clear as struct literals: in `r = f(function() {})` the argument
            // function is not named r.
            var bkp = currentVarDeclIdent;

            currentVarDeclIdent = null;
            base.Visit(expression);
            currentVarDeclIdent = bkp;
            
            return 0;
        }
    }
}
