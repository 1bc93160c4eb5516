/*
 * Keeps one process-wide language spec in LanguageSpec, loading it from the active runtime on
 * Initialize and reloading it when runtime feed preferences change. Each replacement raises
 * OnSpecChanged. A GameMakerLanguageSpec is built by reading GmlSpec.xml from each platform
 * subfolder and then from the install folder, merging entries by name. It then indexes each
 * category by name, computes function argument bounds and shortens descriptions. Its queries
 * answer lookups, identifier legality, visibility of built-in variables in a context, and display
 * strings. Empty stands in whenever nothing has been loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.Rule.Compiler;
using SolbeTec;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Runtime;

namespace DalroMex.Feather.GML
{
    public static class LanguageSpec
    {
        /// <summary>
        /// Raised by the Spec setter after each replacement, with the new spec as sender, so
        /// handlers that read Spec already see the new value.
        /// </summary>
        public static event EventHandler OnSpecChanged;

        public static GameMakerLanguageSpec Spec
        {
            // Never returns null: before any load, the shared Empty spec is returned, with
            // IsValidSpec false and version 0.0.
            get => spec ?? GameMakerLanguageSpec.Empty;
            private set
            {
                spec = value;
                OnSpecChanged?.Invoke(spec, EventArgs.Empty);
            }
        }

        private static GameMakerLanguageSpec spec;
        
        /// <summary>
        /// Throws if a spec is already stored, including one set through the public
        /// SyncLanguageSpecWithRuntime overload. The preference subscription is made here so that
        /// later feed changes trigger reloads.
        /// </summary>
        internal static void Initialize()
        {
            if (spec != null)
            {
                throw new InvalidOperationException("Language Specification has already been loaded");
            }

            PreferencesManager.OnChange += PreferencesManager_OnChange;
            SyncLanguageSpecWithRuntime();
        }

        private static void SyncLanguageSpecWithRuntime()
        {
            // Skips the reload when the stored spec already has the active runtime's version.
            // Empty reports 0.0, so the first call loads unless the active runtime also reports
            // 0.0.
            if (Spec is {RuntimeVersion: var version} && version == RuntimeEntry.Active.Version)
            {
                return;
            }

            Spec = GameMakerLanguageSpec.FromRuntime(RuntimeEntry.Active);
        }

        /// <summary>
        /// Loads the spec of the runtime in the given folder (the language server's client names it); with no
        /// folder the spec is the empty one.
        /// </summary>
        public static void SyncLanguageSpecWithRuntime(string runtimeDirectory, Version runtimeVersion, IReadOnlyList<string> platforms)
        {
            // Unlike the private overload, this one has no version check: every call replaces the
            // spec and raises OnSpecChanged.
            Spec = runtimeDirectory == null ? GameMakerLanguageSpec.Empty : GameMakerLanguageSpec.FromRuntime(runtimeDirectory, runtimeVersion, platforms);
        }

        private static void PreferencesManager_OnChange(List<string> changed)
        {
            // Check if any assigned Runtime path changed, update spec if so
            if (!changed.Any(x => x.StartsWith("machine.Runtime Feeds")))
            {
                return;
            }
            
            // The reload still returns early if the active runtime's version has not changed.
            SyncLanguageSpecWithRuntime();
        }
    }
    
    public sealed class GameMakerLanguageSpec
    {
        /// <summary>
        /// Root object for XmlSerializer; each list is filled from an array element whose children
        /// carry the XmlArrayItem name.
        /// </summary>
        [XmlRoot(ElementName = "GameMakerLanguageSpec")]
        public sealed class GameMakerLanguageSpecXml
        {
            [XmlArrayItem("Function")]
            public List<GMLSpecFunction> Functions { get; set; }
            
            [XmlArrayItem("Variable")]
            public List<GMLSpecVariable> Variables { get; set; }
            
            [XmlArrayItem("Constant")]
            public List<GMLSpecConstant> Constants { get; set; }
            
            [XmlArrayItem("Structure")]
            public List<GMLSpecStructure> Structures { get; set; }
            
            [XmlArrayItem("Enumeration")]
            public List<GMLSpecEnumeration> Enumerations { get; set; }

            /// <summary>
            /// The lists start empty so that Merge can run on a fresh instance, and a file without
            /// a section still leaves a usable list.
            /// </summary>
            public GameMakerLanguageSpecXml()
            {
                this.Functions = new List<GMLSpecFunction>();
                this.Variables = new List<GMLSpecVariable>();
                this.Constants = new List<GMLSpecConstant>();
                this.Structures = new List<GMLSpecStructure>();
                this.Enumerations = new List<GMLSpecEnumeration>();
            }
            
            /// <summary>
            /// Per category, adds each source entry whose name is not already present, so on a name
            /// clash the entry merged earlier wins. Each check scans the whole target list.
            /// </summary>
            public void Merge(GameMakerLanguageSpecXml source)
            {
                this.Functions.AddRange(source.Functions.Where(x => this.Functions.All(y => y.Name != x.Name)));
                this.Variables.AddRange(source.Variables.Where(x => this.Variables.All(y => y.Name != x.Name)));
                this.Constants.AddRange(source.Constants.Where(x => this.Constants.All(y => y.Name != x.Name)));
                this.Structures.AddRange(source.Structures.Where(x => this.Structures.All(y => y.Name != x.Name)));
                this.Enumerations.AddRange(source.Enumerations.Where(x => this.Enumerations.All(y => y.Name != x.Name)));
            }
        }

        /// <summary>
        /// Shared fallback with empty collections and lookups; every query on it answers as for a
        /// spec that defines nothing.
        /// </summary>
        public static readonly GameMakerLanguageSpec Empty = new GameMakerLanguageSpec();
        
        public Version RuntimeVersion { get; }
        
        public bool IsValidSpec { get; }

        public IReadOnlyCollection<GMLSpecFunction> Functions { get; }
        
        private readonly Dictionary<string, GMLSpecFunction> functions;

        public IReadOnlyCollection<GMLSpecVariable> Variables { get; }
        
        private readonly Dictionary<string, GMLSpecVariable> variables;

        public IReadOnlyCollection<GMLSpecConstant> Constants { get; }
        
        private readonly Dictionary<string, GMLSpecConstant> constants;

        public IReadOnlyCollection<GMLSpecStructure> Structures { get; }
        
        private readonly Dictionary<string, GMLSpecStructure> structures;

        public IReadOnlyCollection<GMLSpecEnumeration> Enumerations { get; }

        private readonly Dictionary<string, GMLSpecEnumeration> enumerations;

        /// <summary>
        /// Names of variables flagged Instance; IsVariableVisibleIn hides these inside constructor
        /// functions.
        /// </summary>
        private readonly HashSet<string> instanceVariables;
        
        private GameMakerLanguageSpec()
        {
            this.RuntimeVersion = new Version();
            this.IsValidSpec = false;
            this.Functions = Array.Empty<GMLSpecFunction>();
            this.Variables = Array.Empty<GMLSpecVariable>();
            this.Constants = Array.Empty<GMLSpecConstant>();
            this.Structures = Array.Empty<GMLSpecStructure>();
            this.Enumerations = Array.Empty<GMLSpecEnumeration>();
            
            this.functions = new Dictionary<string, GMLSpecFunction>();
            this.variables = new Dictionary<string, GMLSpecVariable>();
            this.constants = new Dictionary<string, GMLSpecConstant>();
            this.structures = new Dictionary<string, GMLSpecStructure>();
            this.enumerations = new Dictionary<string, GMLSpecEnumeration>();
            this.instanceVariables = new HashSet<string>();
        }

        /// <summary>
        /// The public collections are the deserialized lists themselves, and the dictionaries index
        /// them by Name. ToDictionary throws if two entries in one category share a name or a name
        /// is null, so the merged input must be unique per category.
        /// </summary>
        private GameMakerLanguageSpec(GameMakerLanguageSpecXml xml, Version version)
        {
            if (xml == null)
            {
                throw new ArgumentNullException(nameof(xml));
            }
            
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            this.RuntimeVersion = version;
            this.IsValidSpec = true;
            this.Functions = xml.Functions;
            this.Variables = xml.Variables;
            this.Constants = xml.Constants;
            this.Structures = xml.Structures;
            this.Enumerations = xml.Enumerations;
            this.functions = this.Functions.ToDictionary(x => x.Name, x => x);
            this.variables = this.Variables.ToDictionary(x => x.Name, x => x);
            this.constants = this.Constants.ToDictionary(x => x.Name, x => x);
            this.structures = this.Structures.ToDictionary(x => x.Name, x => x);
            this.enumerations = this.Enumerations.ToDictionary(x => x.Name, x => x);

            // Argument bounds are computed here, once per function, before any lookup can hand the
            // function out.
            for (int i = 0, count = xml.Functions.Count; i < count; i++)
            {
                xml.Functions[i].FinalizeSpec();
            }
            
            this.instanceVariables = new HashSet<string>(
                xml.Variables.Where(x => x.Instance).Select(x => x.Name)
            );

            // A description is cut after the first ". " found past position 0, keeping the dot, so
            // "Returns x. Use y." becomes "Returns x.". Text with no such break, or with one at
            // index 0, stays whole. The objects are edited in place, so the XML lists hold the
            // shortened text too. The loops for variables and constants do the same.
            foreach (var function in this.functions.Values)
            {
                if (function.Description == null)
                {
                    continue;
                }
                
                // Only ever show the first sentence
                int firstDotIndex = function.Description.IndexOf(". ", StringComparison.InvariantCulture);
            
                if (firstDotIndex > 0)
                {
                    function.Description = function.Description.Substring(0, firstDotIndex + 1);
                }
            }

            foreach (var variable in this.variables.Values)
            {
                if (variable.Description == null)
                {
                    continue;
                }
                
                // Only ever show the first sentence
                int firstDotIndex = variable.Description.IndexOf(". ", StringComparison.InvariantCulture);
            
                if (firstDotIndex > 0)
                {
                    variable.Description = variable.Description.Substring(0, firstDotIndex + 1);
                }
            }
            
            foreach (var constant in this.constants.Values)
            {
                if (constant.Description == null)
                {
                    continue;
                }
                
                // Only ever show the first sentence
                int firstDotIndex = constant.Description.IndexOf(". ", StringComparison.InvariantCulture);
            
                if (firstDotIndex > 0)
                {
                    constant.Description = constant.Description.Substring(0, firstDotIndex + 1);
                }
            }
        }

        /// <summary>
        /// A null ident returns false here. The other TryGet methods pass null on to
        /// Dictionary.TryGetValue, which throws ArgumentNullException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetFunction(string ident, out GMLSpecFunction value)
        {
            if (ident == null)
            {
                value = null;
                return false;
            }

            return this.functions.TryGetValue(ident, out value);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetVariable(string ident, out GMLSpecVariable value)
        {
            return this.variables.TryGetValue(ident, out value);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetConstant(string ident, out GMLSpecConstant value)
        {
            return this.constants.TryGetValue(ident, out value);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetStructure(string ident, out GMLSpecStructure value)
        {
            return this.structures.TryGetValue(ident, out value);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetEnumeration(string ident, out GMLSpecEnumeration value)
        {
            return this.enumerations.TryGetValue(ident, out value);
        }

        /// <summary>
        /// Counts constants, variables and language keywords as built-in; function names are not
        /// checked here.
        /// </summary>
        public bool IsBuiltInIdentifier(string ident)
        {
            if (ident == null)
            {
                throw new ArgumentNullException(nameof(ident));
            }

            return this.constants.ContainsKey(ident) ||
                   this.variables.ContainsKey(ident) ||
                   Tokenizer.IsKeyword(ident);
        }

        /// <summary>
        /// Null is never legal. ProjectInfo.Current is read on every call, so the answer follows
        /// the resources of the currently open project.
        /// </summary>
        public bool IsLegalVariableName(string ident)
        {
            if (ident == null)
            {
                return false;
            }
            
            // Is this name used by a built-in Engine function/variable?
            if (IsBuiltInIdentifier(ident))
            {
                return false;
            }

            // Is this name already taken by a project resource?
            var projectInfo = ProjectInfo.Current;

            return projectInfo.FindResourceByName(ident) == null;
        }
        
        public bool IsConstant(string ident)
        {
            return this.constants.ContainsKey(ident);
        }

        /// <summary>
        /// Matches only argument0 through argument15, case-sensitively; argument16 or Argument0
        /// returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsArgumentLiteral(string ident)
        {
            return ident == "argument0" ||
                   ident == "argument1" ||
                   ident == "argument2" ||
                   ident == "argument3" ||
                   ident == "argument4" ||
                   ident == "argument5" ||
                   ident == "argument6" ||
                   ident == "argument7" ||
                   ident == "argument8" ||
                   ident == "argument9" ||
                   ident == "argument10" ||
                   ident == "argument11" ||
                   ident == "argument12" ||
                   ident == "argument13" ||
                   ident == "argument14" ||
                   ident == "argument15";
        }
        
        /// <summary>
        /// With a null selfContext every name is visible. A local of the enclosing function hides
        /// the name, and a struct self-context hides every name. Inside a constructor, or a
        /// function nested in one, names in instanceVariables are hidden. Any other context sees
        /// the name.
        /// </summary>
        public bool IsVariableVisibleIn(string ident, ResourceContext selfContext, ResourceContext localContext = null)
        {
            if (selfContext == null)
            {
                return true;
            }

            // Is it shadowed by a local variable?
            if (localContext?.Type == ContextType.Function && localContext.Meta.LocalVariables.ContainsKey(ident))
            {
                return false;
            }
            
            if (selfContext.Type == ContextType.Struct)
            {
                return false;
            }
            
            // Hide instance-only variables in a constructor function's body
            if (selfContext.Type == ContextType.Function)
            {
                bool isConstructorFunction = false;
                
                // Crawl upward, in case we're in an anonymous function defined in a constructor
                for (var context = selfContext;
                     context != null && context.Type == ContextType.Function && !isConstructorFunction;
                     isConstructorFunction = context.Meta.IsConstructor, context = context.ParentContext) ;

                if (isConstructorFunction)
                {
                    return !this.instanceVariables.Contains(ident);
                }
            }

            return true;
        }
        
        /// <summary>
        /// Compares Class with ordinal equality and keeps the spec's order.
        /// </summary>
        public IReadOnlyList<string> GetConstantClassIdentifiers(string className)
        {
            return Constants
                .Where(x => x.Class == className)
                .Select(x => x.Name)
                .ToList();
        }
        
        /// <summary>
        /// Joins names with ", " while the text so far plus the next name stays under 80
        /// characters; the separator is not counted. It then adds ", ..." if names remain. The
        /// first name is always included. Example: at length 75, a 6-character name gives 81, so
        /// the output ends there with ", ...". No members gives an empty string.
        /// </summary>
        public string GetConstantClassMembersDisplayString(string className)
        {
            var members = GetConstantClassIdentifiers(className);

            if (members.Count <= 0)
            {
                return string.Empty;
            }

            int memberIndex = 0;
            var displayString = new StringBuilder(80);

            while (true)
            {
                displayString.Append(members[memberIndex++]);

                if (memberIndex < members.Count && displayString.Length + members[memberIndex].Length < 80)
                {
                    displayString.Append(", ");
                    continue;
                }
                
                break;
            }

            if (memberIndex < members.Count)
            {
                displayString.Append(", ...");
            }

            return displayString.ToString();
        }

        /// <summary>
        /// Unknown names are not read-only; a known variable is read-only when it can be read but
        /// not set.
        /// </summary>
        public bool IsReadOnlyVariable(string ident)
        {
            if (!TryGetVariable(ident, out var variable))
            {
                return false;
            }

            return variable.Get && !variable.Set;
        }
        
        #region
        /// <summary>
        /// Uses the runtime's install folder and version, together with the platforms the current
        /// user can run.
        /// </summary>
        internal static GameMakerLanguageSpec FromRuntime(RuntimeEntry runtime)
        {
            if (runtime == null)
            {
                throw new ArgumentNullException(nameof(runtime));
            }

            return FromRuntime(runtime.InstallFolder, runtime.Version, IDE.CurrentUser.GetAllRunnablePlatforms());
        }

        /// <summary>
        /// Reads GmlSpec.xml from each platform subfolder, then from the install folder itself
        /// through the appended empty name, skipping missing files. Merge keeps the first entry per
        /// name, so platform files take precedence over the shared one. With no files at all, the
        /// result is still marked valid, with empty collections.
        /// </summary>
        internal static GameMakerLanguageSpec FromRuntime(string installFolder, Version version, IReadOnlyList<string> platforms)
        {
            var xml = new GameMakerLanguageSpecXml();
            var platformFeeds = new List<string>(platforms ?? Array.Empty<string>());

            platformFeeds.Add("");
            
            foreach (string platformFeed in platformFeeds)
            {
                string xmlPath = Path.Combine(installFolder, platformFeed, "GmlSpec.xml");

                if (!File.Exists(xmlPath))
                {
                    continue;
                }
                
                var res = ReadXmlObject<GameMakerLanguageSpecXml>(xmlPath);
                xml.Merge(res);
            }
            
            return new GameMakerLanguageSpec(xml, version);
        }
        
        /// <summary>
        /// Creates a new XmlSerializer on each call. The reader is closed even if deserialization
        /// throws, and the exception reaches the caller.
        /// </summary>
        private static T ReadXmlObject<T>(string path)
        {
            var serializer = new XmlSerializer(typeof(T));
            
            using (var reader = new StreamReader(path))
            {
                return (T) serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Calls to this are removed outside DEBUG builds. Functions, constants and variables share
        /// one name set, so a constant named like a function is also reported. All problems are
        /// collected and thrown together as one InvalidDataException. The argument check relies on
        /// FinalizeSpec having run.
        /// </summary>
        [Conditional("DEBUG")]
        private static void ValidateSpec(GameMakerLanguageSpecXml xml)
        {
            var builder = new StringBuilder();
            var usedNames = new HashSet<string>();

            foreach (var function in xml.Functions)
            {
                if (function.MaxArguments != -1 && function.MinArguments > function.MaxArguments)
                {
                    builder.AppendLine($"The function '{function.Name}' has invalid min/max arguments");
                }

                if (!usedNames.Add(function.Name))
                {
                    builder.AppendLine($"The function '{function.Name}' has duplicate entries");
                }
            }

            foreach (var constant in xml.Constants)
            {
                if (!usedNames.Add(constant.Name))
                {
                    builder.AppendLine($"The constant '{constant.Name}' has duplicate entries");
                }
            }

            foreach (var variable in xml.Variables)
            {
                if (!usedNames.Add(variable.Name))
                {
                    builder.AppendLine($"The variable '{variable.Name}' has duplicate entries");
                }
            }

            string error = builder.ToString();

            if (error.Length > 0)
            {
                throw new InvalidDataException(error);
            }
        }
        #endregion
    }
}
