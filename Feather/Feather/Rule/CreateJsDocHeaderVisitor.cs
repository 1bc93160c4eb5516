/*
 * Offers a Create JSDoc Header quick fix on each nested function definition whose generated name
 * matches a function context in the project. While walking, two fields hold the token and name of
 * the declaration that encloses a function. Assignment, var and struct-literal visits set them, so
 * the fix anchors on the declaring statement or key rather than on the function keyword. The
 * nested Rewriter later finds that same token and replaces its leading whitespace with a header.
 * The header is built from the target context's metadata, merged with existing documentation for
 * descriptions, vague types and the ignore, deprecated and context tags.
 */
using SolbeTec.GUI.Gadgets;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Utility;
using DalroMex.Feather.Rule.Compiler;
using System;
using System.Diagnostics.CodeAnalysis;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule
{
    [GmlVisitor]
    public sealed class CreateJsDocHeaderVisitor : ContextualVisitor
    {
        /// <summary>
        /// Anchor for the function being declared; null when the function is not directly a
        /// declaration's value.
        /// </summary>
        private Token currentVarDeclToken;
        /// <summary>
        /// Name taken from a single var declaration; when null, the function's own name is used for
        /// the lookup.
        /// </summary>
        private string currentVarDeclIdent;

        public CreateJsDocHeaderVisitor(ResourceContext context) : base(context)
        {
            this.currentVarDeclToken = null;
            this.currentVarDeclIdent = null;
        }

        public override int Visit(FunctionExpression expression)
        {
            // The context's own root function is walked but never offered the fix.
            if (Context.RootExpression == expression)
            {
                return base.Visit(expression);
            }

            string functionName;
            // The lookup name joins the enclosing context to the function name with $$. In a
            // function context scr_a, var f = function() {} gives scr_a$$f. In an event, the
            // object name and short event name are joined by an underscore first. Anywhere else
            // the bare name is used.
            if (Context.Type == ContextType.Function)
            {
                functionName = Context.Name + $"$${currentVarDeclIdent ?? expression.FunctionName}";
            }
            else if (Context.Type == ContextType.Event &&
                     Context.Project.Contexts.TryGetObjectFromEvent(Context, out var obj))
            {
                functionName = obj.Name + '_' + EventNames.GetShortName((GMEvent)Context.Container, out _, out _) + $"$${currentVarDeclIdent ?? expression.FunctionName}";
            }
            else
            {
                functionName = currentVarDeclIdent ?? expression.FunctionName;
            }

            if (Context.Project.Contexts.TryGetFunction(functionName, out var targetContext))
            {
                // The span starts at the declaration anchor when set, and ends at the constructor
                // token if present, otherwise at the closing parameter parenthesis.
                Token startToken = currentVarDeclToken ?? expression.FunctionToken;
                Token endToken = expression.ConstructorToken ?? expression.RightParametersParenToken;
                // The found context supplies the metadata; this visitor's context is used only if
                // the lookup returned null.
                Mark(startToken, endToken, targetContext ?? Context);
            }

            return base.Visit(expression);
        }

        public override int Visit(BinaryOperatorExpression expression)
        {
            // Only a plain assignment of a function sets the anchor, here to the statement's start
            // token. The name is not set, so the lookup uses the function's own name. The left
            // side is walked before the anchor is set so that it is unaffected.
            if (expression.Operator == TokenType.Assign &&
                expression.Right is FunctionExpression)
            {
                expression.Left?.Accept(this);

                currentVarDeclToken = expression.StartToken;
                expression.Right?.Accept(this);
                currentVarDeclToken = null;
            }
            else
            {
                expression.Left.Accept(this);
                expression.Right.Accept(this);
            }

            return 0;
        }

        public override int Visit(VarExpression expression)
        {
            // Statements that declare several variables get no anchor and are walked normally.
            if (expression.Declarations.Count != 1)
            {
                return base.Visit(expression);
            }
            VarExpression.Declaration decl = expression.Declarations[0];
            if (decl == null)
            {
                return base.Visit(expression);
            }

            // Both fields are set only for a function initializer and are cleared after the
            // initializer is walked, so later functions do not inherit them.
            if (decl.Initializer is FunctionExpression)
            {
                currentVarDeclToken = expression.Token;
                currentVarDeclIdent = decl.Name;
            }

            decl.Initializer?.Accept(this);
            currentVarDeclToken = null;
            currentVarDeclIdent = null;
            return 0;
        }

        public override int Visit(StructLiteralExpression expression)
        {
            // The outer anchor and name are saved and restored afterwards, so a struct inside a
            // declaration leaves that declaration's state intact.
            Token defToken = currentVarDeclToken;
            string defIden = currentVarDeclIdent;

            currentVarDeclIdent = null; // Only once you can set the parent struct's var name for the first function.

            for (int i = 0; i < expression.Definitions.Count; i++)
            {
                StructLiteralExpression.Definition e = expression.Definitions[i];
                // Each key becomes the anchor for its own value, so a function stored under key f
                // gets its header above f; the anchor is cleared again after each value.
                currentVarDeclToken = e.KeyToken;
                e.Value?.Accept(this);
                currentVarDeclToken = null;
            }

            currentVarDeclIdent = defIden;
            currentVarDeclToken = defToken;

            return 0;
        }

        private void Mark(Token startToken, Token endToken, ResourceContext context)
        {
            if (startToken == null) throw new ArgumentNullException(nameof(startToken));
            if (endToken == null) throw new ArgumentNullException(nameof(endToken));

            // The callback captures the anchor and target context, then rewrites this visitor's
            // context, where the Rewriter searches for the anchor.
            Context.RaiseQuickFix(startToken, endToken, "Create JSDoc Header", new ButtonClick(() =>
            {
                FeatherRuntime.Rewriter.ApplyTo(Context, new Rewriter(startToken, context));
            }));
        }

        /// <summary>
        /// Writes a header into the leading whitespace of one token, found by equality in whichever
        /// node kind the visitor chose as the anchor.
        /// </summary>
        public sealed class Rewriter : RewriteVisitor
        {
            private readonly ResourceContext targetContext;
            private readonly Token targetToken;

            public Rewriter(Token targetToken, ResourceContext targetContext)
            {
                this.targetToken = targetToken ?? throw new ArgumentNullException(nameof(targetToken));
                // May be null; BuildJsDocFromContext throws when it is.
                this.targetContext = targetContext;
            }

            /// <param name="preferMultiline">The style of a new header, in place of the setting.</param>
            public Rewriter(Token targetToken, ResourceContext targetContext, bool preferMultiline) : this(targetToken, targetContext)
            {
                this.preferMultiline = preferMultiline;
            }

            /// <summary>
            /// Null means the comment style comes from the settings.
            /// </summary>
            private readonly bool? preferMultiline;

            public override Expression Visit(FunctionExpression expression)
            {
                if (object.Equals(expression.FunctionToken, targetToken))
                {
                    ApplyJsDocTo(expression.FunctionToken);
                }
                return base.Visit(expression);
            }

            public override Expression Visit(BinaryOperatorExpression expression)
            {
                if (object.Equals(expression.StartToken, targetToken))
                {
                    ApplyJsDocTo(expression.StartToken);
                }
                return base.Visit(expression);
            }

            public override Expression Visit(VarExpression expression)
            {
                if (object.Equals(expression.Token, targetToken))
                {
                    ApplyJsDocTo(expression.Token);
                }
                return base.Visit(expression);
            }

            public override Expression Visit(StructLiteralExpression expression)
            {
                // Every key is compared, so the anchor may be any definition's key.
                for (int i = 0; i < expression.Definitions.Count; i++)
                {
                    StructLiteralExpression.Definition e = expression.Definitions[i];
                    if (object.Equals(e.KeyToken, targetToken))
                    {
                        ApplyJsDocTo(e.KeyToken);
                    }
                }

                return base.Visit(expression);
            }

            private void ApplyJsDocTo(Token token)
            {
                // When the context has no prior comment style, the style comes from the override
                // or the setting and the preamble from WhitespaceSource. Otherwise the existing
                // style and its Preamble are kept.
                JsDoc jsDoc = BuildJsDocFromContext(targetContext);
                bool preferReplaceWhitespace = jsDoc.CommentStyle == JsDocCommentStyle.None;
                UpdateJsDocWithExisting(jsDoc, targetContext);

                JsDocCommentStyle commentStyleToUse;
                if (preferReplaceWhitespace)
                {
                    commentStyleToUse = (preferMultiline ?? FeatherRuntime.Settings.JsDocStylePreferMultiline) ?
                                        JsDocCommentStyle.MultiLine :
                                        JsDocCommentStyle.SingleLine;
                }
                else
                {
                    commentStyleToUse = jsDoc.CommentStyle;
                }

                // Generate!
                string currentTab = DalroMex.Feather.Utility.JsDocParser.DetectTabString(token.Whitespace);

                string headerComment = BuildHeaderComment(jsDoc, currentTab, commentStyleToUse);
                System.Text.StringBuilder newWhitespace = new System.Text.StringBuilder(headerComment.Length + 32);

                // The closest metadata we have to the original file is the token's whitespace.
                // We know the style of comment, that won't change when using the original documentation, as well as
                // the content and the remainder content, extract it.

                string preamble = TrimTabSpaceEnd(preferReplaceWhitespace ? jsDoc.WhitespaceSource : jsDoc.Preamble);
                string postamble = TrimTabSpaceStart(jsDoc.Postamble);

                newWhitespace.Append(preamble);
                newWhitespace.Append(headerComment);

                if (postamble != string.Empty)
                {
                    newWhitespace.Append(currentTab + postamble); // add postamble
                }
                else
                {
                    // Without a postamble, a line break and the indentation are added so the
                    // anchor token starts on its own line below the header.
                    newWhitespace.AppendLine();
                    newWhitespace.Append(currentTab);
                }

                token.Whitespace = newWhitespace.ToString();
            }

            private static string TrimTabSpaceEnd(string whitespace)
            {
                // Scans backwards over spaces and tabs only, so newlines stop it: "\n\t  " gives
                // "\n", and an empty string gives an empty string.
                int stop = whitespace.Length - 1;
                for (; stop >= 0; stop--)
                {
                    char c = whitespace[stop];
                    if (c != ' ' && c != '\t') break;
                }
                return whitespace[..(stop + 1)];
            }
            private static string TrimTabSpaceStart(string whitespace)
            {
                // Same scan from the front: "  \tfoo" gives "foo", and all-blank input gives an
                // empty string.
                int start = 0;
                for (; start < whitespace.Length; start++)
                {
                    char c = whitespace[start];
                    if (c != ' ' && c != '\t') break;
                }
                return whitespace[start..];
            }

            private static JsDoc BuildJsDocFromContext(ResourceContext targetContext)
            {
                if (targetContext == null) throw new ArgumentNullException(nameof(targetContext));

                // turning the metadata into a JsDoc object, that does not store the deducted/determined data hence workarounds
                ContextMetadata meta = targetContext.Meta;

                // Only layout fields come from the stored documentation here; descriptions are
                // filled in later by UpdateJsDocWithExisting.
                JsDoc jsDoc = new JsDoc
                {
                    WhitespaceSource = meta.Documentation.WhitespaceSource,
                    Preamble = meta.Documentation.Preamble,
                    Postamble = meta.Documentation.Postamble,
                    CommentStyle = meta.Documentation.CommentStyle,
                };

                foreach (ContextMetadata.NamedParameter param in meta.Parameters)
                {
                    // A parameter named argument with no index stands for variable arguments and
                    // is written as ... of type Any.
                    if (param.Name == "argument" && param.Index == null)
                    {
                        jsDoc.Parameters.Add(new JsDocType
                        {
                            Name = "...",
                            Type = eGmlType.Any,
                        });
                        continue;
                    }

                    string paramName = param.DisplayName;
                    // An index is appended and an initializer wraps the name in brackets, so
                    // DisplayName x with Index 2 and an initializer becomes [x[2]].
                    if (param.Index != null)
                    {
                        paramName += $"[{param.Index}]";
                    }
                    if (param.Initializer != null)
                    {
                        paramName = '[' + paramName + ']';
                    }

                    string paramInit = null;
                    if (param.Initializer != null)
                    {
                        // A default of undefined is left out; any other initializer is reprinted
                        // as text, so an initializer of 5 gives Default 5.
                        if (!(param.Initializer is IdentifierExpression paramValIdent &&
                            paramValIdent.Value == "undefined"))
                        {
                            paramInit = GetExpressonString(param.Initializer);
                        }
                    }

                    jsDoc.Parameters.Add(new JsDocType
                    {
                        Name = paramName,
                        Type = param.Type,
                        Default = paramInit,
                    });
                }

                // Only the return type comes from metadata; its description is filled in later.
                jsDoc.ReturnType = new JsDocType
                {
                    Type = meta.ReturnType.Type
                };

                return jsDoc;
            }

            private static void UpdateJsDocWithExisting(JsDoc jsDoc, ResourceContext targetContext)
            {
                if (jsDoc == null) throw new ArgumentNullException(nameof(jsDoc));
                if (targetContext == null) throw new ArgumentNullException(nameof(targetContext));


                // Each description takes the first non-blank value among the new one, the existing
                // one and a placeholder.
                JsDoc existingDoc = targetContext.Meta.Documentation;

                // Main description
                jsDoc.Description = StringFallback(
                    jsDoc.Description,
                    existingDoc.Description,
                    "Function Description"
                );

                // Per parameter
                if (existingDoc.Parameters != null && jsDoc.Parameters != null)
                {
                    // Parameters are paired by position, not by name; those beyond the existing
                    // list only get the placeholder Description.
                    for (int i = 0; i < jsDoc.Parameters.Count; i++)
                    {
                        JsDocType jsDocParam = jsDoc.Parameters[i];
                        JsDocType existingDocParam;
                        if (i < existingDoc.Parameters.Count)
                        {
                            existingDocParam = existingDoc.Parameters[i];
                        }
                        else
                        {
                            jsDocParam.Description = StringFallback(
                                jsDocParam.Description,
                                "Description"
                            );
                            continue;
                        }

                        jsDocParam.Description = StringFallback(
                            jsDocParam.Description,
                            existingDocParam.Description,
                            "Description"
                        );

                        // "overwrite" type defaults
                        if (jsDocParam.Type.IsOnly(eGmlType.ArgumentIdentity) ||
                            jsDocParam.Type.IsOnly(eGmlType.Undefined) ||
                            jsDocParam.Type.IsOnly(eGmlType.Any) ||
                            jsDocParam.Type.IsOnly(eGmlType.Unset))
                        {
                            // An inferred type that is only ArgumentIdentity, Undefined, Any or
                            // Unset gives way to the documented type, so a written type survives
                            // regeneration; a more specific inferred type wins.
                            jsDocParam.Type = existingDocParam.Type;
                        }
                    }
                }

                // Return type
                if (existingDoc.ReturnType != null && jsDoc.ReturnType != null)
                {
                    jsDoc.ReturnType.Description = StringFallback(
                        jsDoc.ReturnType.Description,
                        existingDoc.ReturnType.Description,
                        "Description"
                    );

                    // "overwrite" type defaults
                    if (jsDoc.ReturnType.Type.IsOnly(eGmlType.ArgumentIdentity) ||
                        jsDoc.ReturnType.Type.IsOnly(eGmlType.Undefined) ||
                        jsDoc.ReturnType.Type.IsOnly(eGmlType.Any) ||
                        jsDoc.ReturnType.Type.IsOnly(eGmlType.Unset))
                    {
                        // The return type follows the same rule as the parameters.
                        jsDoc.ReturnType.Type = existingDoc.ReturnType.Type;
                    }
                }

                // 'Other' bits
                jsDoc.Ignore = existingDoc.Ignore;
                // The deprecated flag and the context are carried over unchanged, like ignore
                // above.
                jsDoc.Deprecated = existingDoc.Deprecated;
                jsDoc.Context = existingDoc.Context;
            }

            private static string BuildHeaderComment(JsDoc jsDoc, string tabString, JsDocCommentStyle commentStyle)
            {
                if (jsDoc == null) throw new ArgumentNullException(nameof(jsDoc));

                var builder = new System.Text.StringBuilder(256);

                string toolPrefix = tabString;
                if (commentStyle == JsDocCommentStyle.MultiLine)
                {
                    toolPrefix += " * ";

                    builder.Append(tabString);
                    builder.Append("/**");
                    builder.AppendLine();
                }
                else
                {
                    toolPrefix += "/// ";
                }

                if (!string.IsNullOrWhiteSpace(jsDoc.Description))
                {
                    // Descriptions are split on \n with \r trimmed, so CRLF text gives one
                    // prefixed line per line; single-line style tags every line with @desc.
                    foreach (string line in jsDoc.Description.Split('\n'))
                    {
                        builder.Append(toolPrefix);
                        if (commentStyle == JsDocCommentStyle.SingleLine)
                        {
                            builder.Append("@desc ");
                        }
                        builder.Append(line.TrimEnd('\r'));
                        builder.AppendLine();
                    }
                }

                if (jsDoc.Parameters != null)
                {
                    foreach (JsDocType param in jsDoc.Parameters)
                    {
                        if (string.IsNullOrWhiteSpace(param.Name)) continue;

                        builder.Append(toolPrefix);
                        // The type's ToString is lowercased inside braces, followed by the name
                        // with optional brackets, the default and the description, so an optional
                        // x defaulting to 5 gives [x=5].
                        builder.Append($"@param {{{param.Type.ToString().ToLowerInvariant()}}}");
                        builder.Append(' ');
                        // NAME EQUAL BLOCK
                        if (param.IsOptional)
                        {
                            builder.Append('[');
                        }
                        builder.Append(param.Name);
                        if (!string.IsNullOrEmpty(param.Default))
                        {
                            builder.Append('=');
                            builder.Append(param.Default);
                        }
                        if (param.IsOptional)
                        {
                            builder.Append(']');
                        }
                        // DESCRIPTION BLOCK
                        if (!string.IsNullOrWhiteSpace(param.Description))
                        {
                            builder.Append(' ');
                            builder.Append(param.Description);
                        }

                        builder.AppendLine();
                    }
                }

                // A return line is written unless the type is only Unset.
                if (jsDoc.ReturnType != null && !jsDoc.ReturnType.Type.IsOnly(eGmlType.Unset))
                {
                    builder.Append(toolPrefix);
                    builder.Append($"@returns {{{jsDoc.ReturnType.Type.ToString().ToLowerInvariant()}}}");
                    if (!string.IsNullOrWhiteSpace(jsDoc.ReturnType.Description))
                    {
                        builder.Append(' ');
                        builder.Append(jsDoc.ReturnType.Description);
                    }
                    builder.AppendLine();
                }

                if (!string.IsNullOrEmpty(jsDoc.Context))
                {
                    builder.Append(toolPrefix);
                    builder.Append("@context ");
                    builder.Append(jsDoc.Context);
                    builder.AppendLine();
                }

                if (jsDoc.Deprecated)
                {
                    builder.Append(toolPrefix);
                    builder.Append("@deprecated");
                    builder.AppendLine();
                }

                if (jsDoc.Ignore)
                {
                    builder.Append(toolPrefix);
                    builder.Append("@ignore");
                    builder.AppendLine();
                }

                if (commentStyle == JsDocCommentStyle.MultiLine)
                {
                    builder.Append(tabString);
                    builder.Append(" */");
                    builder.AppendLine();
                }

                // Trailing line breaks and tabs are trimmed so ApplyJsDocTo decides what follows
                // the last header line.
                return builder.ToString().TrimEnd('\r', '\n', '\t');
            }

            private static string GetExpressonString(Expression expr)
            {
                // Initializers are reprinted from the tree and trimmed; null gives null.
                return expr == null ? null : ReprintBuilder.Build(expr).Trim();
            }

            private static string StringFallback(params string[] values)
            {
                // Returns the first value that is not null, empty or whitespace, or null when none
                // qualifies.
                if (values == null) throw new ArgumentNullException(nameof(values));

                for (int i = 0; i < values.Length; i++)
                {
                    string value = values[i];

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }

                return null;
            }
        }
    }
}
