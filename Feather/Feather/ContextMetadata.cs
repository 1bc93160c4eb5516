/*
 * Keeps the per-context results of analysing one GML script, function or similar resource: its
 * variable tables, ordered parameter list, return type and JSDoc. It also records every name it
 * has pushed into project-wide tables (enums, macros, nested function contexts, globals), so the
 * work of one pass can be undone before the next. Reset clears variables, parameters, enums and
 * globals, while ResetDiscoverables drops Intellisense data, functions and macros. During a pass,
 * AddParameter builds the parameter list as argument references are met. ValidateParameterList,
 * ValidateMacros and ApplyJsDoc then reconcile that list and the macros with lint rules and
 * documentation. GmlMacro stores a macro's raw body tokens and parses them on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DalroMex.Feather.Utility;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GUI.Intellisense;
using SolbeTec.Resources;

namespace DalroMex.Feather
{
    /// <summary>
    /// Besides its own tables, each instance changes shared project state, so removing an instance
    /// without calling Reset and ResetDiscoverables leaves its enums, macros, functions and globals
    /// registered in the project.
    /// </summary>
    public sealed class ContextMetadata
    {
        /// <summary>
        /// Names of enums this context has put into Project.Enums. It stays null until the first
        /// AddEnum and is used by Reset to remove them again.
        /// </summary>
        private HashSet<string> enums;
        /// <summary>
        /// Names of macros this context wrote into Project.Macros, removed again in
        /// ResetDiscoverables.
        /// </summary>
        private HashSet<string> macros;

        /// <summary>
        /// Nested function contexts added to Project.Contexts by this context. functionsHash holds
        /// their names so a name is registered once per pass.
        /// </summary>
        private readonly List<ResourceContext> functions = default;
        private readonly HashSet<string> functionsHash = default;
        /// <summary>
        /// Global names noted through AddGlobal, removed from the global context's variable tables
        /// on Reset.
        /// </summary>
        private HashSet<string> globals;

        public ResourceContext Context { get; }

        public JsDoc Documentation { get; set; }
        /// <summary>
        /// The position in this list is the argument position. NamedParameter.Create appends here,
        /// so filler and real parameters keep their slots in order.
        /// </summary>
        public List<NamedParameter> Parameters { get; }

        public GmlType ReturnType { get; set; }

        public bool IsAnonymous { get; set; }
        public bool IsConstructor { get; set; }

        public Dictionary<string, GmlVariable> InstanceVariables { get; }
        public Dictionary<string, GmlVariable> LocalVariables { get; }
        public Dictionary<string, GmlVariable> StaticVariables { get; }

        public IntellisenseContext Intellisense { get; }

        public IReadOnlyList<ResourceContext> Functions => functions;

        public ContextMetadata(ResourceContext context)
        {
            Context = context;

            InstanceVariables = new Dictionary<string, GmlVariable>();
            LocalVariables = new Dictionary<string, GmlVariable>();
            StaticVariables = new Dictionary<string, GmlVariable>();

            Parameters = new List<NamedParameter>();
            Documentation = new JsDoc();

            Intellisense = new IntellisenseContext();

            // Reset runs before the function collections are assigned, which works because it
            // never touches them. At this point enums and globals are still null, so only the
            // fresh tables are cleared.
            this.Reset();

            this.functions = new List<ResourceContext>();
            this.functionsHash = new HashSet<string>();
        }

        /// <summary>
        /// Resolves an identifier to a parameter without creating one. A numbered literal such as
        /// argument2 is read from its suffix, and a plain name only matches parameters that have no
        /// explicit Index.
        /// </summary>
        public NamedParameter GetParameterViaIdentifier(string ident)
        {
            if (GML.LanguageSpec.Spec.IsArgumentLiteral(ident))
            {
                // Removing the eight characters of "argument" leaves the number, so "argument3"
                // gives 3. That resolves only when at least four parameters exist, and otherwise
                // returns null.
                if (int.TryParse(ident.Substring(8, ident.Length - 8), out int index) && index < Parameters.Count)
                {
                    return Parameters[index];
                }

                return null;
            }

            return Parameters.FirstOrDefault(x => x.Name == ident && !x.Index.HasValue);
        }

        /// <summary>
        /// Finds or creates the parameter that a reference stands for, then records the kind of
        /// reference in its ReferenceType bits. It returns null for a null token value and for
        /// contexts that cannot take parameters.
        /// </summary>
        public NamedParameter AddParameter(Token ident, int? index = null)
        {
            bool isOptional = true;

            if (ident?.Value == null)
                return null;

            if (Context.Type != ContextType.Script && Context.Type != ContextType.Function)
            {
                Context.RaiseLintMessage(ident, "GM1034");
                return null;
            }

            int genIndex = -1;
            NamedParameter param;

            // Numbered literal: if the slot already exists, that parameter is reused. Otherwise
            // genIndex marks the slot so the missing earlier slots get filled in first.
            if (GML.LanguageSpec.Spec.IsArgumentLiteral(ident.Value))
            {
                if (int.TryParse(ident.Value.Substring(8, ident.Value.Length - 8), out int argIndex) && argIndex < Parameters.Count)
                {
                    param = Parameters[argIndex];
                }
                else
                {
                    param = null;
                    genIndex = argIndex;
                }
            }
            else if (ident.Value == "argument")
            {
                // Bare "argument" with no index reuses the last parameter that is already optional
                // and marked with bit 4, so repeated var-arg uses share one entry.
                if (!index.HasValue)
                {
                    param = null;

                    for (int i = Parameters.Count - 1; i >= 0; --i)
                    {
                        var item = Parameters[i];

                        if (item.IsOptional && (item.ReferenceType & 4) != 0)
                        {
                            param = item;
                            break;
                        }
                    }
                }
                else if (index < Parameters.Count)
                {
                    param = Parameters[index.Value];
                }
                else
                {
                    param = null;
                    genIndex = index.Value;
                }
            }
            else
            {
                param = Parameters.FirstOrDefault(x => x.Name == ident.Value);
            }

            // Example: with two parameters and a reference to argument5, the loop creates
            // argument2 to argument4, and the block below creates argument5 itself in slot 5. For
            // indexed "argument" every filler keeps the name "argument" and the caller's index.
            if (genIndex != -1)
            {
                for (int i = Parameters.Count; i < genIndex; ++i)
                {
                    // implicitly add argument literals to the function context

                    if (ident.Value == "argument" && index.HasValue)
                    {
                        // The returned object is ignored because Create already appends the filler
                        // to Parameters and LocalVariables.
                        NamedParameter.Create(new Token(ident) { Value = $"argument" }, null, eGmlType.ArgumentIdentity, index, this);
                    }
                    else
                    {
                        NamedParameter.Create(new Token(ident) { Value = $"argument{i}" }, null, eGmlType.ArgumentIdentity, null, this);
                    }
                }
            }

            if (param == null)
            {
                string displayString = ident.Value;
                GmlCompositeType type;

                // The JSDoc entry is taken at the slot the new parameter is about to fill, which
                // is Parameters.Count after the fillers were added.
                var jsdocParameter = Parameters.Count < Documentation.Parameters.Count ? Documentation.Parameters[Parameters.Count] : null;

                if (jsdocParameter != null && !string.IsNullOrEmpty(jsdocParameter.Name))
                {
                    // GM1042 applies only to plain named parameters whose name differs from the
                    // documented one. Argument literals take the documented name without a
                    // message.
                    if (!GML.LanguageSpec.Spec.IsArgumentLiteral(ident.Value) && ident.Value != "argument" && jsdocParameter.Name != ident.Value)
                    {
                        Context.RaiseLintMessage(ident, "GM1042", ident.Value, jsdocParameter.Name);
                    }

                    displayString = jsdocParameter.Name;
                    type = jsdocParameter.Type;
                }
                else
                {
                    // ArgumentIdentity is a placeholder type, and ValidateParameterList later
                    // replaces it with the type inferred for the parameter's local variable.
                    type = eGmlType.ArgumentIdentity;
                }

                param = NamedParameter.Create(ident, displayString, type, index, this);
            }

            // Bits accumulate over all references: 4 for bare "argument" (which also makes the
            // parameter optional, and var-arg when unindexed), 2 for numbered literals, and 1 for
            // plain names.
            if (ident.Value == "argument")
            {
                param.IsVarArg |= !index.HasValue;
                param.IsOptional |= isOptional;
                param.ReferenceType |= 4;
            }
            else if (GML.LanguageSpec.Spec.IsArgumentLiteral(ident.Value))
            {
                param.ReferenceType |= 2;
            }
            else if (ident.Value != "argument")
            {
                param.ReferenceType |= 1;
            }

            return param;
        }

        /// <summary>
        /// Runs after the body has been analysed. It settles parameter types and optional flags,
        /// then raises lint messages for how the parameters were referenced.
        /// </summary>
        public void ValidateParameterList()
        {
            bool setOptional = false;

            Token argumentV = null;
            Token argumentI = null;

            Token argumentFuncId = null;

            for (int i = 0; i < Parameters.Count; ++i)
            {
                var param = Parameters[i];

                if (param.Type.IsOnly(eGmlType.ArgumentIdentity))
                {
                    param.Type = param.Local.Type;
                }
            }

            bool isOptional = true;

            // Only an unbroken run of MaybeOptional parameters at the end becomes optional. For
            // [a?, b, c?] only c does, because b ends the run. MaybeOptional is cleared on every
            // parameter either way.
            for (int i = Parameters.Count - 1; i >= 0; --i)
            {
                NamedParameter param = Parameters[i];

                if (param.MaybeOptional && isOptional)
                {
                    param.IsOptional = true;
                }
                else
                {
                    isOptional = false;
                }

                param.MaybeOptional = false;
            }

            for (int i = 0; i < Parameters.Count; ++i)
            {
                NamedParameter param = Parameters[i];

                // Once any parameter is optional, each later one that is not raises GM1056.
                setOptional |= param.IsOptional;

                if (setOptional && !param.IsOptional)
                {
                    Context.RaiseLintMessage(param.NameToken, "GM1056");
                }

                // The first token of each reference kind is kept, so each message below points at
                // the earliest occurrence.
                if ((param.ReferenceType & 1) != 0 && argumentV == null)
                {
                    argumentV = param.NameToken;
                }
                if ((param.ReferenceType & 2) != 0 && argumentI == null)
                {
                    argumentI = param.NameToken;
                }
                if ((param.ReferenceType & 4) != 0 && argumentFuncId == null)
                {
                    argumentFuncId = param.NameToken;
                }
            }

            // These messages apply only when numbered argument literals were used. Mixing them
            // with bare "argument" gives GM1040, and mixing them with named parameters gives
            // GM1055.
            if (argumentI != null)
            {
                if (argumentFuncId != null)
                {
                    Context.RaiseLintMessage(argumentI, "GM1040");
                }

                if (argumentV != null)
                {
                    Context.RaiseLintMessage(argumentI, "GM1055");
                }

                var unreferenced = default(List<int>);

                for (int i = 0; i < Parameters.Count; ++i)
                {
                    if ((Parameters[i].ReferenceType & 2) == 0)
                    {
                        unreferenced ??= new List<int>();
                        unreferenced.Add(i);
                    }
                }

                if (unreferenced != null)
                {
                    // Example: with three parameters and only argument1 referenced by literal, the
                    // message gets "0, 2" and the last index 2, and it is attached to the last
                    // parameter.
                    Context.RaiseLintMessage(Parameters[Parameters.Count - 1].NameToken, "GM1032", string.Join(", ", unreferenced), Parameters.Count - 1);
                }
            }
        }

        /// <summary>
        /// Checks only the macros this context declared and that are still in the project table.
        /// More than one declaration gives GM1038, and a body ending in a semicolon gives GM1051
        /// over the span from the first to the last body token.
        /// </summary>
        public void ValidateMacros()
        {
            if (this.macros == null)
                return;

            foreach (var el in this.macros)
            {
                if (Context.Project.Macros.TryGetValue(el, out GmlMacro macro))
                {
                    if (macro.DeclarationCount > 1)
                    {
                        Context.RaiseLintMessage(macro.NameToken, "GM1038");
                    }

                    var last = macro.BodyTokens.LastOrDefault();

                    if (last?.Type == TokenType.Semicolon)
                    {
                        var first = macro.BodyTokens.FirstOrDefault();

                        Context.RaiseLintMessage(first, last, "GM1051");
                    }
                }
            }
        }

        /// <summary>
        /// Clears what a new pass rebuilds and takes back the enums and globals this context
        /// registered. Documentation, Intellisense, functions and macros are left untouched here.
        /// </summary>
        public void Reset()
        {
            this.InstanceVariables.Clear();
            this.StaticVariables.Clear();
            this.LocalVariables.Clear();

            this.Parameters.Clear();
            this.ReturnType = eGmlType.Undefined;

            this.IsAnonymous = false;
            this.IsConstructor = false;

            if (this.enums != null)
            {
                foreach (var el in this.enums)
                {
                    Context.Project.Enums.Remove(el);
                }

                this.enums = null;
            }

            if (this.globals != null)
            {
                foreach (var el in this.globals)
                {
                    // A recorded global is removed from both the local and instance tables of the
                    // project's global context, whichever of them holds it.
                    Context.Project.Global.Meta.LocalVariables.Remove(el);
                    Context.Project.Global.Meta.InstanceVariables.Remove(el);
                }

                this.globals = null;
            }
        }

        /// <summary>
        /// Undoes the discovery state: Intellisense data, the nested function contexts added to the
        /// project, and the macros this context declared.
        /// </summary>
        internal void ResetDiscoverables()
        {
            this.Intellisense.Reset();

            if (this.functions != null)
            {
                for (int i = 0; i < this.functions.Count; ++i)
                {
                    Context.Project.Contexts.Remove(functions[i]);
                }

                this.functions.Clear();
                this.functionsHash.Clear();
            }

            if (this.macros != null)
            {
                foreach (var el in this.macros)
                {
                    Context.Project.Macros.Remove(el);
                }

                this.macros = null;
            }
        }

        /// <summary>
        /// Takes the return type from JSDoc when it resolves to something other than Unset. The
        /// optional flags are copied for each position present in both lists, overwriting what
        /// analysis inferred.
        /// </summary>
        public void ApplyJsDoc()
        {
            var returnType = this.Documentation.ReturnType.Type.AsSingleOrDefault(eGmlType.ArgumentIdentity);

            if (returnType != eGmlType.Unset)
            {
                // special case when a description directly refers an enum by name rather than by context
                if (returnType.Type == eGmlType.Struct && returnType.Context?.Type == ContextType.Enum)
                {
                    // A return type that names an enum directly is stored as Real.
                    ReturnType = eGmlType.Real;
                }
                else
                {
                    ReturnType = returnType;
                }
            }

            for (int i = 0; i < Parameters.Count && i < Documentation.Parameters.Count; ++i)
            {
                var @param = this.Parameters[i];
                var doc = this.Documentation.Parameters[i];
                param.IsOptional = doc.IsOptional;
            }
        }

        /// <summary>
        /// Does nothing for unnamed macros or for macros bound to a configuration other than the
        /// current one. Otherwise the project entry is replaced, and its declaration count
        /// continues from any existing entry, whichever context declared it.
        /// </summary>
        internal void AddMacro(MacroExpression macro)
        {
            if (macro == null)
                throw new ArgumentNullException(nameof(macro));

            if (string.IsNullOrEmpty(macro.Name))
            {
                return;
            }

            if (macro.Config != null && macro.Config != ProjectInfo.Current.config)
            {
                return;
            }

            if (!Context.Project.Macros.TryGetValue(macro.Name, out GmlMacro gmlMacro))
            {
                gmlMacro = new GmlMacro(macro.NameToken, macro.BodyTokens, this.Context, 1);
            }
            else
            {
                gmlMacro = new GmlMacro(macro.NameToken, macro.BodyTokens, this.Context, gmlMacro.DeclarationCount + 1);
            }

            Context.Project.Macros[macro.Name] = gmlMacro;

            if (this.macros == null)
                this.macros = new HashSet<string>(4);

            this.macros.Add(macro.Name);

            // The version rises on every macro added here.
            Context.Project.MacrosVersion++;
        }

        /// <summary>
        /// Returns null for an empty name or a name this context already added, so callers get a
        /// context only for the first declaration. A new entry overwrites any same-named enum in
        /// the project table.
        /// </summary>
        internal ResourceContext AddEnum(string ident)
        {
            if (string.IsNullOrEmpty(ident))
            {
                return null;
            }

            if (this.enums == null)
                this.enums = new HashSet<string>(4);

            if (!this.enums.Add(ident))
                return null;

            var context = new ResourceContext(ContextType.Enum, Context.Container, Context.Project, ident);
            Context.Project.Enums[ident] = context;

            return context;
        }

        /// <summary>
        /// A repeated name is ignored for the rest of the pass, so only the first expression with
        /// that name gets a context.
        /// </summary>
        internal void AddFunction(string functionName, FunctionExpression expression)
        {
            if (functionName == null)
            {
                throw new ArgumentNullException(nameof(functionName));
            }

            if (expression == null)
            {
                throw new ArgumentNullException(nameof(expression));
            }

            if (!functionsHash.Add(functionName))
            {
                return;
            }

            var context = new ResourceContext(expression, this.Context, Context.Container, Context.Project, functionName);

            Context.Project.Contexts.Add(context);
            functions.Add(context);
        }

        /// <summary>
        /// Only records the name for later cleanup in Reset, and does not add it to any global
        /// table itself.
        /// </summary>
        internal void AddGlobal(string ident)
        {
            if (string.IsNullOrEmpty(ident))
            {
                return;
            }

            if (this.globals == null)
                this.globals = new HashSet<string>(4);

            this.globals.Add(ident);
        }

        internal void RemoveGlobal(string ident)
        {
            if (this.globals == null || string.IsNullOrEmpty(ident))
                return;

            this.globals.Remove(ident);
        }

        public sealed class NamedParameter
        {
            public Token NameToken { get; private init; }
            public int? Index { get; private init; }
            public GmlVariable Local { get; private init; }

            public Expression Initializer { get; set; }

            public bool IsOptional { get; set; }
            public bool MaybeOptional { get; set; }
            /// <summary>
            /// The values are bit flags that can combine, set by AddParameter and read by
            /// ValidateParameterList.
            /// </summary>
            public int ReferenceType { get; set; } /* 0 = Unknown; 1 = ArgumentV; 2 = ArgumentI; 4 = ArgumentN */

            public string DisplayName { get; private init; }

            public string Name => NameToken.Value;

            public bool IsVarArg { get; set; }
            public GmlCompositeType Type { get; set; }

            private NamedParameter() { }

            /// <summary>
            /// Each parameter also gets a local variable of the same name, overwriting any local
            /// with that identifier. Its type is the single base type, or Any when the type is not
            /// a single one. DisplayName falls back to the token text.
            /// </summary>
            public static NamedParameter Create(Token nameToken, string displayName, GmlCompositeType type, int? index, ContextMetadata meta)
            {
                var baseType = type.AsSingleOrDefault(eGmlType.Any);
                var local = new GmlVariable(nameToken.Value, baseType, meta.Context) { Token = nameToken };
                meta.LocalVariables[local.Identifier] = local;

                var param = new NamedParameter()
                {
                    NameToken = nameToken,
                    DisplayName = displayName ?? nameToken.Value,
                    Index = index,
                    Local = local,
                    Type = type
                };

                meta.Parameters.Add(param);

                return param;
            }
        }
    }

    public sealed class GmlMacro
    {
        public ResourceContext Context { get; }

        public Token NameToken { get; }

        public IReadOnlyList<Token> BodyTokens { get; }

        public int DeclarationCount { get; set; }

        public GmlMacro(Token nameToken, IReadOnlyList<Token> bodyTokens, ResourceContext context, int declarationCount)
        {
            this.Context = context;

            this.NameToken = nameToken ?? throw new ArgumentNullException(nameof(nameToken));
            this.BodyTokens = bodyTokens ?? throw new ArgumentNullException(nameof(bodyTokens));
            this.DeclarationCount = declarationCount;
        }

        /// <summary>
        /// Visits the macro's body, parsed as the code it stands for where the macro is used.
        /// </summary>
        public T Accept<T>(DalroMex.Feather.GML.Parser.Visitors.IExpressionVisitor<T> visitor)
        {
            // The body is parsed again on every call, and no parsed tree is kept.
            return ParseBody(this.BodyTokens, this.NameToken).Accept(visitor);
        }

        /// <summary>
        /// Parses a macro's body tokens as one statement (an expression stands as one); the body ends at an end of stream.
        /// </summary>
        public static DalroMex.Feather.GML.Parser.Expressions.Expression ParseBody(IReadOnlyList<Token> bodyTokens, Token nameToken)
        {
            // The end-of-stream token sits just past the last body token, or past the name when
            // the body is empty. A last token "10" at column 20 puts it at column 22.
            Token last = bodyTokens.Count > 0 ? bodyTokens[bodyTokens.Count - 1] : nameToken;
            var tokens = new List<Token>(bodyTokens)
            {
                new Token(TokenType.EndOfStream, "", "", last.Resource, last.Line, last.Column + (last.Value?.Length ?? 0), last.Position + (last.Value?.Length ?? 0))
            };
            // Messages from parsing the body go into a new collection that is not returned, so
            // they never reach the project's lint results.
            var parser = new DalroMex.Feather.GML.Parser.Parser(tokens, new LintMessageCollection());
            return parser.ParseStatement(false);
        }
    }
}
