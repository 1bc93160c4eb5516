/*
 * Supplies code completion and selection tracking for a GML text editor. The editor-facing
 * provider passes each request to a CodeCompletionDriver, handing it the document's subresource if
 * present, otherwise its resource. The driver finds that resource's parsed context in the current
 * project and sorts the typed text into a `new` request, a member access or a plain identifier. It
 * then fills a RankedCodeCompItemCollection from project contexts, cached language-spec lists and
 * project resources. Picked items are kept per resource as a most-recent-first list of up to ten
 * names, which later requests pass to the ranked collection.
 */
using Core.CoreOS.FileAPI;
using DalroMex.Feather.GML;
using DalroMex.Feather.Rule.Compiler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolbeTec;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Plugins.MiscPlugins.Feather.Utility;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using FendaRen;
using FendaRen.Config;
using FendaRen.Text;

namespace DalroMex.Feather.GUI.Intellisense
{
    /// <summary>
    /// An implementation of the <see cref="FendaRen.IIntellisenseProvider"/>, which provides
    /// intellisense for many YYC codebase-specific constructs; the editor-free work is the
    /// <see cref="CodeCompletionDriver"/>'s.
    /// </summary>
    internal sealed class FeatherIntellisenseProvider : FendaRen.IIntellisenseProvider
    {
        /// <summary>
        /// Built with true, so the locale comes from the IDE preferences and the cached spec lists
        /// are rebuilt when the spec or the GML preferences change.
        /// </summary>
        private readonly CodeCompletionDriver driver = new CodeCompletionDriver(true);

        public void RequestCodeCompletions(Document doc, string candidate, string context, TextPos wordPos,
                                           CompletionResultsCB callback)
        {
            // Preferring Subresource over Resource here and in InformSelectedItem means
            // completions and the selection history are keyed by the same object.
            var codeCompItems = this.driver.RequestCodeCompletions(doc.Subresource ?? doc.Resource, candidate, context, wordPos.Line, wordPos.Column);
            // A null result, from a missing context or a swallowed exception, leaves the callback
            // uncalled, so the editor gets no answer rather than an empty list.
            if (codeCompItems != null)
                callback(codeCompItems);
        }

        public void InformSelectedItem(Document doc, CodeCompItem item)
        {
            if (item == null)
                return;

            // Only the item's name is recorded; the history is a list of plain strings.
            this.driver.InformSelectedItem(doc.Subresource ?? doc.Resource, item.Name);
        }
    }

    /// <summary>
    /// Code completion over the project's contexts and the language spec, for a resource and a
    /// position in it.
    /// </summary>
    public sealed class CodeCompletionDriver
    {
        /// <summary>
        /// Shared by both RenderFunctionContext overloads. Each overload clears it first, so a
        /// result never carries text from an earlier call.
        /// </summary>
        private readonly StringBuilder argBuilder = new StringBuilder();
        /// <summary>
        /// Replaced as whole lists by RefreshLanguageSpecCache, never edited in place.
        /// </summary>
        private IReadOnlyList<FendaRen.CodeCompItem> languageDefinition;
        private IReadOnlyList<FendaRen.CodeCompItem> instanceVariablesDefinition;
        private GmlLocale currentLocale;

        /// <summary>
        /// Setting this does not rebuild the cache. The spec lists use the locale that was current
        /// at the last RefreshLanguageSpecCache.
        /// </summary>
        public GmlLocale CurrentLocale
        {
            get => this.currentLocale;
            set => this.currentLocale = value;
        }

        /// <param name="followPreferences">Whether the spelling locale comes from the IDE's preferences and the
        /// cache follows the spec and preference changes.</param>
        public CodeCompletionDriver(bool followPreferences)
        {
            this.identifierHistory = new Dictionary<ResourceBase, List<string>>();

            // The locale is read before the first cache build so that build is filtered by the
            // preferred spelling.
            if (followPreferences)
                this.RefreshPreferences();
            this.RefreshLanguageSpecCache();
            // Without preferences, no events are subscribed and the cache is built only once.
            if (!followPreferences)
                return;

            LanguageSpec.OnSpecChanged += (_, __) => { this.RefreshLanguageSpecCache(); };
            PreferencesManager.OnChange += (List<string> _settings) =>
            {
                // Only changed settings whose names contain "Languages.GML" trigger a rebuild. The
                // locale is refreshed first because the cache filter reads it.
                if (_settings.Any(_s => _s.Contains("Languages.GML")))
                {
                    this.RefreshPreferences();
                    this.RefreshLanguageSpecCache();
                }
            };
            // Rereads the locale once preferences finish loading. Unlike the change handler, this
            // does not rebuild the cache.
            PreferencesManager.OnLoaded += () =>
            {
                this.RefreshPreferences();
                PreferencesManager.OnLoaded.RemoveThis();
            };
        }

        public List<CodeCompItem> RequestCodeCompletions(ResourceBase resource, string candidate, string context, int line, int column)
        {
            try
            {
                // Completion needs a parsed context for the subresource or resource being edited.
                // With no project or context, there are no results.
                var localContext = FeatherRuntime.Project?.Contexts[resource];
                if (localContext == null)
                    return null;

                // Creates the per-resource history on first use. The ranked collection is given
                // the list itself.
                var previouslySelectedIdentifiers = this.GetIdentifierHistoryForDocument(resource);
                var collection = new RankedCodeCompItemCollection(candidate, previouslySelectedIdentifiers);

                bool isDot;
                string fullPath;
                // Three cases. Candidate "new " with empty context lists every constructor with an
                // empty filter. Context "new " with candidate "Vec" resolves "Vec" in constructor
                // mode. Context "player." with candidate "x" resolves "player.x" normally. isDot
                // is passed as ResolveStatic's isNewKeyword.
                if ((context == "") && (candidate == "new "))
                {
                    fullPath = "";
                    candidate = "";
                    isDot = true;
                }
                else if (context == "new ")
                {
                    fullPath = candidate;
                    isDot = true;
                }
                else
                {
                    fullPath = context + candidate;
                    isDot = false;
                }

                this.ResolveStatic(fullPath, line, column, collection, localContext, isDot);
                return collection.ToCodeCompList();
            }
            catch
            {
                // This function is called by the UI thread. An uncaught exception would thus crash the whole
                // thing. So. yeah.
                return null;
            }
        }

        /// <summary>
        /// Moves the name to the front and removes any earlier copy of it, then trims to ten.
        /// Example: [a, b, c] with c selected becomes [c, a, b].
        /// </summary>
        public void InformSelectedItem(ResourceBase resource, string name)
        {
            var previouslySelectedIdentifiers = this.GetIdentifierHistoryForDocument(resource);
            // Only a null resource gives a null history; nothing is recorded then.
            if (previouslySelectedIdentifiers == null)
                return;

            var existing = previouslySelectedIdentifiers.FindIndex(x => x == name);
            if (existing != -1)
                previouslySelectedIdentifiers.RemoveAt(existing);

            previouslySelectedIdentifiers.Insert(0, name);
            if (previouslySelectedIdentifiers.Count > MaxIdentifierHistory)
                previouslySelectedIdentifiers.RemoveRange(10, previouslySelectedIdentifiers.Count - 10);
        }

        private const int MaxIdentifierHistory = 10;
        /// <summary>
        /// Only resources of these exact runtime types are offered, as the match uses GetType().
        /// </summary>
        private static readonly HashSet<Type> ResourceWhitelist = new HashSet<Type>()
        {
            typeof(GMSprite),
            typeof(GMSound),
            typeof(GMTileSet),
            typeof(GMAnimCurve),
            typeof(GMFont),
            typeof(GMObject),
            typeof(GMPath),
            typeof(GMRoom),
            typeof(GMSequence),
            typeof(GMShader),
            typeof(GMTimeline),
        };

        private readonly Dictionary<ResourceBase, List<string>> identifierHistory;

        /// <summary>
        /// Attempts to locate all dynamic code candidates for the specified candidate list.
        /// </summary>
        private bool ResolveDynamic(Document doc, RankedCodeCompItemCollection items, ResourceContext localContext)
        {
            try
            {
                // Bang yourself at it and see what sticks
                var visitor = new ContextualIntellisenseVisitor(localContext, doc, items, this.languageDefinition);
                localContext.Visit(visitor);
                
                return visitor.SuppressStatic;
            }
            catch
            {
                // This function is called by the UI thread. An uncaught exception would thus crash the whole
                // thing. So. yeah.
                return false;
            }
        }

        /// <summary>
        /// Attempts to locate all static code candidates for the specified candidate list.
        /// </summary>
        private void ResolveStatic(
            string fullPath, int line, int wordColumn, RankedCodeCompItemCollection items,
            ResourceContext localContext, bool isNewKeyword)
        {
            var cursorPos = new CursorPos { Line = line, Column = wordColumn };

            var lastDotIndex = fullPath.LastIndexOf('.');
            // The column moves one to the right only when the path has no dot, and is then kept at
            // 1 or more. Example: "foo" at column 0 becomes 1, while "a.b" at column 0 stays 0 and
            // is raised to 1.
            var column = wordColumn + (lastDotIndex == -1 ? 1 : 0);

            if (column < 1)
                column = 1;

            cursorPos.Column = column;
            // Replaces localContext with the context found at the cursor, and also yields the
            // enclosing global and object contexts used below.
            ContextUtility.ResolveContextAtPosition(
                localContext, cursorPos, out localContext, out var realGlobal, out var realObj
            );

            var realCalling = localContext.CallingContext;
            // The resolved variable's type context decides whether this is a member access. When
            // glob is set and no type context is found, nothing is added at all.
            var (lvar, str, glob) = ContextUtility.ResolveVariableFromPath(
                fullPath, localContext, realGlobal, realObj, true
            );

            var contextualType = lvar?.Type.Context;
            // In constructor mode, only named, non-ignored constructors not nested in a function
            // are listed, each rendered with a "new " prefix.
            if (isNewKeyword)
            {
                // Limit candidates to valid constructors
                items.AddRange(FeatherRuntime.Project.Contexts
                    .Where(x => x.Type == ContextType.Function)
                    .Where(x => !x.Meta.Documentation.Ignore)
                    .Where(x => !x.Meta.IsAnonymous)
                    .Where(x => x.Meta.IsConstructor)
                    .Where(x => x.ParentContext?.Type != ContextType.Function)
                    .Select(x => this.RenderFunctionContext(x, true)),
                    (short)eResourceCompletionFlags.IgnoreSpecial
                );

                return;
            }

            // Member access on a typed variable returns early, so no locals, globals or spec items
            // are mixed into the member list.
            if (contextualType != null)
            {
                items.AddRange(
                    contextualType.Meta.InstanceVariables.Values
                        .Where(IsVariableDisplayed)
                        .Select(x => x.ToCodeCompItem()),
                    (short)eResourceCompletionFlags.RequireKeywordMatch
                );

                // Struct-typed values also expose their type's static variables.
                if (lvar.Type.Type == eGmlType.Struct)
                {
                    items.AddRange(
                        contextualType.Meta.StaticVariables.Values
                            .Where(IsVariableDisplayed)
                            .Select(x => x.ToCodeCompItem()),
                        (short)eResourceCompletionFlags.RequireKeywordMatch
                    );
                }

                // For "self", the instance variables of the calling context are offered as well.
                if (realCalling != null && lvar.Identifier == "self")
                {
                    items.AddRange(
                        realCalling.Meta.InstanceVariables.Values
                            .Where(IsVariableDisplayed)
                            .Select(x => x.ToCodeCompItem()),
                        (short)eResourceCompletionFlags.RequireKeywordMatch
                    );
                }

                // An event context offers the instance variables of the object that owns the
                // event.
                if (contextualType.Type == ContextType.Event &&
                    localContext.Project.Contexts.TryGetObjectFromEvent(contextualType, out var obj))
                {
                    items.AddRange(
                        obj.Meta.InstanceVariables.Values
                            .Where(IsVariableDisplayed)
                            .Select(x => x.ToCodeCompItem()),
                        (short)eResourceCompletionFlags.RequireKeywordMatch
                    );
                }

                // We cannot have the following instance variables when in the context of a struct or function
                if (contextualType.Type != ContextType.Struct &&
                    contextualType.Type != ContextType.Function &&
                    contextualType.Type != ContextType.Enum &&
                    contextualType.Type != ContextType.Script)
                {
                    // Built-in instance variables from the spec apply only outside struct,
                    // function, enum and script contexts.
                    items.AddRange(instanceVariablesDefinition, (short)eResourceCompletionFlags.IgnoreSpecial);
                }

                return;
            }

            // If we're within any sort of function, add its locals
            if (!glob)
            {
                // Plain identifiers get locals and statics of the current context first, then the
                // enclosing global and calling contexts, then project-wide and spec entries.
                items.AddRange(
                    localContext.Meta.LocalVariables.Values
                        .Where(IsVariableDisplayed)
                        .Select(x => x.ToCodeCompItem()),
                        (short)eResourceCompletionFlags.RequireKeywordMatch
                );

                // Static variables are a thing too!
                items.AddRange(
                    localContext.Meta.StaticVariables.Values
                        .Where(IsVariableDisplayed)
                        .Select(x => x.ToCodeCompItem()),
                        (short)eResourceCompletionFlags.RequireKeywordMatch
                );

                if (realGlobal != null)
                {
                    // Instance variables and functions, yes!
                    items.AddRange(realGlobal.Meta.InstanceVariables.Values
                        .Where(IsVariableDisplayed)
                        .Select(x => x.ToCodeCompItem()),
                        (short)eResourceCompletionFlags.RequireKeywordMatch
                    );

                    // Functions declared in a script's global context are not listed here.
                    // Top-level functions are added from the project list further down.
                    if (realGlobal.Type != ContextType.Script)
                    {
                        items.AddRange(realGlobal.Meta.Functions
                            .Where(x => !x.Meta.Documentation.Ignore)
                            .Where(x => !x.Meta.IsAnonymous)
                            .Select(x => this.RenderFunctionContext(x, false)),
                            (short)eResourceCompletionFlags.IgnoreSpecial
                        );
                    }
                }

                // And now the statics relating to the function itself
                if (realCalling != null)
                {
                    items.AddRange(
                        realCalling.Meta.InstanceVariables.Values
                            .Select(x => x.ToCodeCompItem()),
                            (short)eResourceCompletionFlags.RequireKeywordMatch
                    );
                }

                // Add global stuff
                // Ideally this would only be used for top-level contexts, not user-defined functions,
                // which infer the global context anyway
                items.AddRange(
                    localContext.Project.Global.Meta.LocalVariables.Values
                        .Where(IsVariableDisplayed)
                        .Select(x => x.ToCodeCompItem()),
                        (short)eResourceCompletionFlags.RequireKeywordMatch
                );

                // Here's a dump of Language.def
                items.AddRange(
                    this.languageDefinition,
                    (short)eResourceCompletionFlags.IgnoreSpecial
                );

                // The non-constructor counterpart of the constructor filter above. Constructors
                // appear only after "new".
                items.AddRange(FeatherRuntime.Project.Contexts
                    .Where(x => x.Type == ContextType.Function)
                    .Where(x => !x.Meta.Documentation.Ignore)
                    .Where(x => !x.Meta.IsAnonymous)
                    .Where(x => !x.Meta.IsConstructor)
                    .Where(x => x.ParentContext?.Type != ContextType.Function) // implementation limitation
                    .Select(x => this.RenderFunctionContext(x, false)),
                    (short)eResourceCompletionFlags.IgnoreSpecial
                );

                // Extension functions go through the overload that names parameters from their
                // documentation.
                items.AddRange(FeatherRuntime.Project.ExtensionFunctions.Values
                    .Where(x => !x.Function.hidden)
                    .Select(x => this.RenderFunctionContext(x, fullPath)),
                    (short)eResourceCompletionFlags.IgnoreSpecial
                );

                items.AddRange(
                    FeatherRuntime.Project.ExtensionConstants.Values
                        .Where(x => !x.hidden)
                        .Select(x => new CodeCompItem(eSymbolType.eConstant, x.name)),
                    (short)eResourceCompletionFlags.IgnoreSpecial
                );

                items.AddRange(ProjectInfo.Current
                    .GetProjectResources(ContainerSorting.None, true)
                    .Where((def) => ResourceWhitelist.Contains(def.GetType()))
                    .Select((def) => new CodeCompItem(eSymbolType.eResource, def.name,
                        _typename: def.resourceType)),
                    (short)eResourceCompletionFlags.IgnoreSpecial
                );

                items.AddRange(
                    localContext.Project.Enums.Keys
                        .Select(x => new CodeCompItem(eSymbolType.eEnum, x, _typename: "enum")),
                    (short)eResourceCompletionFlags.IgnoreSpecial
                );

                items.AddRange(
                    localContext.Project.Macros.Keys
                        .Select(x => new CodeCompItem(eSymbolType.eMacro, x, _typename: "macro")),
                    (short)eResourceCompletionFlags.IgnoreSpecial
                );

                // Each build configuration except "Default" is offered as a macro.
                items.AddRange(ProjectInfo.Current.configs.children
                    .Where(x => x.name != "Default")
                    .Select(x => new CodeCompItem(eSymbolType.eMacro, x.name, _typename: "macro")),
                    (short)eResourceCompletionFlags.IgnoreSpecial
                );
            }
        }

        /// <summary>
        /// A function variable is hidden only when its context is marked ignored in the
        /// documentation, and one with no context is always shown. Any other variable is hidden
        /// when its identifier is in its context's IgnoredVariables.
        /// </summary>
        private static bool IsVariableDisplayed(GmlVariable variable)
        {
            if (variable.Type.Type == eGmlType.Function)
            {
                return variable.Type.Context == null ||
                      !variable.Type.Context.Meta.Documentation.Ignore;
            }

            return !variable.Context.Meta.Documentation.IgnoredVariables.Contains(variable.Identifier);
        }

        /// <summary>
        /// Builds the argument text. Optional parameters and those with an initializer are
        /// bracketed, and indexed parameters are named arg plus their 1-based position. Example: x,
        /// optional y, and an indexed third parameter give "(x, [y], arg3)". The type label is
        /// "constructor" for constructors, otherwise the lower-cased return type.
        /// </summary>
        private CodeCompItem RenderFunctionContext(ResourceContext def, bool isNewKeyword)
        {
            this.argBuilder.Clear();
            this.argBuilder.Append('(');

            for (var i = 0; i < def.Meta.Parameters.Count; i++)
            {
                var arg = def.Meta.Parameters[i];
                var multiArg = arg.IsOptional || arg.Initializer != null;

                if (multiArg)
                    this.argBuilder.Append('[');

                if (arg.Index == null)
                    this.argBuilder.Append(arg.Name);
                else
                    this.argBuilder.Append("arg" + (i + 1));
                if (multiArg)
                    this.argBuilder.Append(']');

                if (i < def.Meta.Parameters.Count - 1)
                    this.argBuilder.Append(", ");
            }

            this.argBuilder.Append(')');

            string nameRepresentation = def.Name;
            if (isNewKeyword && def.Meta.IsConstructor)
                nameRepresentation = "new " + nameRepresentation;

            return new CodeCompItem(eSymbolType.eFunction, nameRepresentation, this.argBuilder.ToString(),
                def.Meta.IsConstructor ? "constructor" : string.Join(",", new[] { def.Meta.ReturnType.ToString() }).ToLowerInvariant()
            );
        }

        /// <summary>
        /// Names each parameter from the documentation when it has an entry, otherwise arg plus its
        /// 1-based position. Example: three parameters with two documented names a and b, plus
        /// varargs, give "(a, b, arg3, ...)".
        /// </summary>
        private CodeCompItem RenderFunctionContext(GMExtensionFunctionContext def, string candidate)
        {
            this.argBuilder.Clear();
            this.argBuilder.Append('(');

            for (var i = 0; i < def.Parameters.Count; i++)
            {
                if (def.Documentation != null && i < def.Documentation.Parameters.Count)
                {
                    var arg = def.Documentation.Parameters[i];
                    this.argBuilder.Append(arg.Name);
                }
                else
                    this.argBuilder.Append("arg" + (i + 1));

                if (i < def.Parameters.Count - 1)
                    this.argBuilder.Append(", ");
            }

            if (def.IsVarArg)
                this.argBuilder.Append(", ...");

            this.argBuilder.Append(')');
            return new CodeCompItem(eSymbolType.eFunction, def.Function.name, this.argBuilder.ToString(), def.ReturnType.ToString());
        }

        /// <summary>
        /// Rebuilds both spec lists. Keywords come from keywords_gml.txt, one per line, read
        /// synchronously through wait(). A failed read is ignored and only leaves the keywords out.
        /// </summary>
        public void RefreshLanguageSpecCache()
        {
            // We need these two memory-stored lists for func completion
            var languageDefinition = new List<CodeCompItem>();
            {
                // Manually add the keywords
                string gmlKeywords = null;
                FileSystem.ReadText("TextEditor\\keywords_gml.txt", (a, b) =>
                {
                    gmlKeywords = (string)a;
                }, (a, b, c) => { }).wait();
                if(gmlKeywords != null)
                {
                    using (var reader = new StringReader(gmlKeywords))
                    {
                        while (reader.ReadLine() is string line)
                        {
                            languageDefinition.Add(new CodeCompItem(eSymbolType.eKeyword, line));
                        }
                    }
                }

                // Spec entries must be non-deprecated and feature-enabled, and either
                // locale-neutral or in the current spelling locale.
                languageDefinition.AddRange(
                    LanguageSpec.Spec.Functions
                        .Where(IsAllowedForCodeCompletion)
                        .Where((x) => x.Locale == GmlLocale.None || x.Locale == this.currentLocale)
                        .Select(GMLSpecFunction.ToCodeCompItem));

                languageDefinition.AddRange(
                    LanguageSpec.Spec.Variables
                        .Where(IsAllowedForCodeCompletion)
                        .Where((x) => x.Locale == GmlLocale.None || x.Locale == this.currentLocale)
                        .Select(GMLSpecVariable.ToCodeCompItem));

                languageDefinition.AddRange(LanguageSpec.Spec.Constants
                    .Where(IsAllowedForCodeCompletion)
                    .Where((x) => x.Locale == GmlLocale.None || x.Locale == this.currentLocale)
                    .Where((x) => !x.Name.StartsWith('$'))
                    .Select(GMLSpecConstant.ToCodeCompItem));
            }
            // Each list is built locally and then assigned in one step, so readers see either the
            // old list or the complete new one.
            this.languageDefinition = languageDefinition;

            // Instance variables here skip the deprecation, feature and locale filters used for
            // the language list.
            var instanceVariablesDefinition = LanguageSpec.Spec.Variables
                .Where((x) => x.Instance)
                .Select(GMLSpecVariable.ToCodeCompItem)
                .ToList();

            this.instanceVariablesDefinition = instanceVariablesDefinition;
        }

        private void RefreshPreferences()
        {
            var gmlPrefs = PreferencesManager.Get<GMLPreferences>();
            // GB spelling is used whenever USSpelling is off.
            this.currentLocale = gmlPrefs.USSpelling ? GmlLocale.US : GmlLocale.GB;
        }

        /// <summary>
        /// Returns null for a null resource. Otherwise it creates an empty list on first use, sized
        /// for the history cap.
        /// </summary>
        private List<string> GetIdentifierHistoryForDocument(ResourceBase res)
        {
            if (res == null)
                return null;

            if (!this.identifierHistory.TryGetValue(res, out var result))
            {
                result = new List<string>(MaxIdentifierHistory);
                this.identifierHistory.Add(res, result);
            }

            return result;
        }

        private static bool IsAllowedForCodeCompletion(IGMLHideableItem member)
        {
            return !member.Deprecated && IDE.IsFeatureEnabled(member.FeatureFlag, true);
        }
    }
}
