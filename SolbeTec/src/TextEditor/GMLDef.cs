/*
 * Parses GameMaker Language source files in the background and answers the code editor's questions
 * about them: completion lists, symbol colouring, go-to-definition, regions, function signatures
 * and syntax warnings. Listen subscribes to code, preference and rename events, and
 * AddCodeCallback or ParseSyntax pass files to SpawnTask, which queues one ParseGMLOperation per
 * collapsed file name in m_asyncQueue and records it in m_processingRequests. Execute parses on a
 * worker; when Tick dispatches the completed request, ResultOperation calls ScriptFileProcessed,
 * which stores the result in m_parsedScripts and its indexes, refreshes the user function
 * signatures and marks references dirty. On a later Tick with nothing pending,
 * UpdateReferencesList rebuilds a project-wide reference map and re-reports errors and warnings.
 * The editor queries read only these shared dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Linq;
using SolbeTec.FileAPI;
using SolbeTec.Core;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.GMLParserLibrary;
using System.Text;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins;
using SolbeTec.GUI.Gadgets.Documents;
using FendaRen;
using FendaRen.Text;
using FendaRen.Config;
using SolbeTec.DnD;
using SolbeTec.Utils;
using Core.CoreOS.FileAPI;

namespace SolbeTec.TextEditor
{
    /// <summary>
    /// GameMaker Language definition class.
    /// Extends the basic code definition by parsing the loaded code and providing specific GML syntax, language definitions and checking.
    /// </summary>
    internal class GMLDef : CodeDefinition, IDisposable
    {
        /// <summary>
        /// Callback signature for a finished parse; ScriptFileProcessed matches it and is passed to
        /// every ParseGMLOperation created by SpawnTask. When root is null, ScriptFileProcessed
        /// keeps any earlier parse of the file but flags it as not compiling.
        /// </summary>
        public delegate void GenerationComplete(ParseGMLOperation _op, GMLInfo root);

        /// <summary>
        /// Static map from a document's source file to another key in m_parsedScripts;
        /// GetSymbolType uses the mapped value in place of the document's own path when it looks up
        /// scope-aware symbols, and falls back to the path when the map has no entry.
        /// </summary>
        internal static readonly IDictionary<string, string> DndParseFileMap = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Parse results keyed by the file name as collapsed with the "project_dir" macro, because
        /// SpawnTask collapses the name before creating the operation whose Filename becomes the
        /// key.
        /// </summary>
        private ConcurrentDictionary<string, ParsedScript> m_parsedScripts;
        /// <summary>
        /// Same ParsedScript objects as m_parsedScripts, but only for GMScript resources and keyed
        /// by the file name without its extension; renames and deletions keep both maps in step.
        /// </summary>
        private ConcurrentDictionary<string, ParsedScript> m_parsedScriptResources;
        /// <summary>
        /// Every named function GMLInfo found below the top level of any parsed file, keyed by
        /// function name, so GetInfoForScript can find a function without knowing its file. When
        /// two files define the same name, the one stored last wins.
        /// </summary>
        private ConcurrentDictionary<string, GMLInfo> m_parsedScriptGMLInfo;
        /// <summary>
        /// Name-to-positions map from the most recent reference build; BuildReferences replaces it
        /// with a new empty dictionary before any work, so readers see an empty map rather than a
        /// half-merged old one while a build runs.
        /// </summary>
        private ConcurrentDictionary<string, List<YYLexPos>> m_referencesGlobal;
        /// <summary>
        /// Background parse queue created with the argument 4; completed requests are only handed
        /// back when Tick calls DispatchCompletedRequests.
        /// </summary>
        private IAsyncQueue m_asyncQueue;
        /// <summary>
        /// Parses that are queued or running, keyed by collapsed file name. It stops a file from
        /// being queued twice and lets ScriptFileProcessed discard results that no longer have an
        /// entry; every access is under a lock on the dictionary itself.
        /// </summary>
        private Dictionary<string, IAsyncRequest> m_processingRequests;
        /// <summary>
        /// Static GML preference snapshot; it is re-read when preferences load and whenever a
        /// setting containing "Languages.GML" changes.
        /// </summary>
        public static GMLPreferences ms_pref;
        /// <summary>
        /// Names of every macro, enum and enum entry across the parsed files, with each key mapped
        /// to itself so it works as a thread-safe set; rebuilt lazily when m_macroEnumNamesRebuild
        /// is 1.
        /// </summary>
        public ConcurrentDictionary<string, string> m_macroEnumNames;
        /// <summary>
        /// Macro name to definition across all parsed files, rebuilt together with
        /// m_macroEnumNames; BuildReferences reports entries here that no code referenced.
        /// </summary>
        private ConcurrentDictionary<string, GMLMacro> m_macros;
        /// <summary>
        /// 1 means the macro and enum name sets are stale. IsMacro and IsMacroOrEnumOrEnumField
        /// swap it atomically to 0 and rebuild, so only the first caller after it is set does the
        /// work.
        /// </summary>
        private int m_macroEnumNamesRebuild;
        /// <summary>
        /// True while a reference build is in flight; UpdateReferencesList returns early while it
        /// is set and the completion callback clears it.
        /// </summary>
        private bool m_bUpdatingReferencesList;
        /// <summary>
        /// Dirty flag for references; set after each parse, preference change or
        /// RequestBuildReferences, and consumed by Tick through UpdateReferencesList.
        /// </summary>
        private bool m_bRequireUpdateReferences;
        private bool disposed;

        /// <summary>
        /// Pairs a parse operation, which keeps the file name, contents and resource, with its
        /// parse tree. Info has a public setter because BuildReferences reparses the stored
        /// contents and swaps in the new tree while the operation stays the same.
        /// </summary>
        public class ParsedScript
        {
            public ParseGMLOperation ParseOp { get; private set; }
            public GMLInfo Info { get; set; }

            public ParsedScript(ParseGMLOperation _op, GMLInfo _info)
            {
                ParseOp = _op;
                Info = _info;
            }
        }

        /// <summary>
        /// Returns the first JSDescription doc entry of the file's top-level parse tree, or an
        /// empty string when the file has not been parsed or has no such entry; nested function
        /// docs are not searched.
        /// </summary>
        public override string GetCodeDescription(string _filename)
        {
            _filename = MacroExpansion.Collapse("project_dir", _filename);
            if (m_parsedScripts.TryGetValue(_filename, out var existing))
            {
                foreach (var entry in existing.Info.m_docEntries)
                {
                    if (entry.Type == GMLLexer.EDocTypes.JSDescription)
                    {
                        return entry.Value;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Feeds the symbol and keyword strings into the base definition and builds its lookup
        /// lists before creating the empty caches. The rebuild flag starts at 1 so the first macro
        /// or enum query builds the name sets.
        /// </summary>
        public GMLDef(string _symbols, string _keywords)
        {
            AddSymbols(_symbols);
            AddKeywords(_keywords);

            BuildSymbolLists();
            this.m_extension = "gml";

            m_asyncQueue = new AsyncQueue(4);
            m_parsedScripts = new ConcurrentDictionary<string, ParsedScript>();
            m_parsedScriptResources = new ConcurrentDictionary<string, ParsedScript>();
            m_parsedScriptGMLInfo = new ConcurrentDictionary<string, GMLInfo>();
            m_processingRequests = new Dictionary<string, IAsyncRequest>();
            m_functionsUser = new Dictionary<string, FunctionSet>();
            m_macroEnumNames = new ConcurrentDictionary<string, string>();
            m_macros = new ConcurrentDictionary<string, GMLMacro>();
            m_macroEnumNamesRebuild = 1;
            ms_pref = PreferencesManager.Get<GMLPreferences>();
            m_USSpelling = ms_pref.USSpelling;
        }

        /// <summary>
        /// Adds further symbol definitions after construction; BuildSymbolLists must run again so
        /// the lookup lists include them.
        /// </summary>
        public void AppendFNames(string _symbols)
        {
            AddSymbols(_symbols);
            BuildSymbolLists();
        }

        /// <summary>
        /// Wires the definition to the rest of the editor; until this runs nothing is parsed
        /// automatically and Tick is never registered. Both new code and explicit file parse events
        /// go through AddCodeCallback.
        /// </summary>
        public void Listen()
        {
            CodePublisher.OnAdd.DoEveryTime(new CodePublisher.AddCodeCallback(AddCodeCallback));
            CodePublisher.OnParseFile.DoEveryTime(new CodePublisher.AddCodeCallback(AddCodeCallback));
            CodePublisher.OnDelete.DoEveryTime(new CodePublisher.DeleteCodeCallback(DeleteCodeCallback));

            // Preference changes are ignored while CodePublisher is inactive, and only settings
            // whose name contains "Languages.GML" trigger work.
            PreferencesManager.OnChange.DoEveryTime((List<string> _settings) =>
            {
                if (!CodePublisher.IsActive)
                {
                    return;
                }

                if (_settings.Any(_s => _s.Contains("Languages.GML")))
                {
                    // Argument type and description display and the spelling choice feed the
                    // signature strings, so every stored script's doc entries are rebuilt, the
                    // function list refreshed and a reference rebuild requested.
                    ms_pref = PreferencesManager.Get<GMLPreferences>();
                    m_USSpelling = ms_pref.USSpelling;
                    foreach (var item in m_parsedScripts)
                    {
                        UpdateJSDocEntries(item.Value.ParseOp, item.Value.Info);
                    }

                    UpdateFunctionList();
                    m_bRequireUpdateReferences = true;
                }
            });

            PreferencesManager.OnLoaded.DoOnce(() =>
            {
                ms_pref = PreferencesManager.Get<GMLPreferences>();
                m_USSpelling = ms_pref.USSpelling;
            });

            // Moves a renamed file's parse results to the new key instead of reparsing it. Both
            // names are collapsed first so they match the keys that SpawnTask used.
            DocumentRef.OnDocumentRenamed.DoEveryTime((_old, _new) =>
            {
                if (!CodePublisher.IsActive)
                {
                    return;
                }

                _old = MacroExpansion.Collapse("project_dir", _old);
                if (m_parsedScripts.ContainsKey(_old))
                {
                    _new = MacroExpansion.Collapse("project_dir", _new);
                    // The resource is read before any entry moves; a GMScript also has an entry in
                    // the name index, keyed by file name without extension, that must move too.
                    ResourceBase res = m_parsedScripts[_old].ParseOp.Resource;
                    if (typeof(GMScript) == res?.GetType())
                    {
                        string srcName = RalvoVel.GetFileNameWithoutExtension(_old);
                        string destName = RalvoVel.GetFileNameWithoutExtension(_new);
                        m_parsedScriptResources[destName] = m_parsedScriptResources[srcName];
                        m_parsedScriptResources.TryRemove(srcName, out var _);
                    }

                    // The new key is added before the old one is removed, so the entry is
                    // reachable under one name or the other throughout.
                    m_parsedScripts[_new] = m_parsedScripts[_old];
                    m_parsedScripts[_new].Info.m_compiles = m_parsedScripts[_old].Info.m_compiles;
                    // Updates the operation's stored file name and the real path it parsed from,
                    // keeping later reparses and positions in line with the new name.
                    m_parsedScripts[_new].ParseOp.UpdateFileName(_new, res?.name);
                    m_parsedScripts.TryRemove(_old, out var existing);
                }
            });

            // Registers Tick as the command "gml_intellisense_tick" under "ide_tick", which is the
            // only place Tick is hooked up in this class.
            Command.add(new Function("gml_intellisense_tick", "ide_tick", "Tick GMLDef", "command") { method = new MethodContainer(new Action(Tick).Method) }, this);
        }

        /// <summary>
        /// Runs each post-load delegate stored on an info, then does the same for its nested
        /// functions depth first. All levels share the same two lists, so whatever the delegates
        /// append ends up in the caller's error and warning lists.
        /// </summary>
        private void CallPostScriptLoadingDelegatesOnGMLInfo(GMLInfo _info, IList<YYLexError> _errors, IList<YYLexError> _warnings)
        {
            foreach (var f in _info.m_postLoadAllScripts)
            {
                f(_info, _errors, _warnings);
            }

            foreach (GMLInfo child in _info.m_subFuncs)
            {
                CallPostScriptLoadingDelegatesOnGMLInfo(child, _errors, _warnings);
            }
        }

        /// <summary>
        /// Builds the project-wide reference map in stages: gather "name = value" expressions from
        /// object and room instance properties, reparse every stored script on a worker task, merge
        /// each tree's references in parallel, then finish on the next WindowManager.OnProcess
        /// callback by adding sequence references, filling the three report lists and calling
        /// _onComplete. If reference warnings are disabled it calls _onComplete at once and leaves
        /// an empty map. The caller must not read the lists until _onComplete runs.
        /// </summary>
        private async void BuildReferences(List<Tuple<string, YYLexPos>> macrosToReport, List<Tuple<string, YYLexPos>> errorsToReport, List<Tuple<string, YYLexPos>> errorsUnassignedToReport, Action _onComplete)
        {
            ConcurrentDictionary<string, List<YYLexPos>> references = new ConcurrentDictionary<string, List<YYLexPos>>();
            m_referencesGlobal = references;
            if (!ms_pref.EnableRefWarnings)
            {
                _onComplete();
                return;
            }

            int maxErrors = ms_pref.MaxNumSyntaxErrors;
            // Forces the macro and enum name sets to be rebuilt, so IsMacro calls during this
            // build see the current scripts.
            m_macroEnumNamesRebuild = 1;

            ConcurrentDictionary<string, List<YYLexPos>> macros = new ConcurrentDictionary<string, List<YYLexPos>>();

            ConcurrentDictionary<string, List<YYLexPos>> referencesLVars = new ConcurrentDictionary<string, List<YYLexPos>>();

            // ConcurrentBag because the two Parallel.ForEach loops below add to it from several
            // threads at once.
            var expressionsList = new ConcurrentBag<string>();
            Parallel.ForEach(ResourcesHelper.RetrieveResourceListByType<GMObject>().ToArray(), (GMObject obj, ParallelLoopState state) =>
            {
                if (obj.properties != null)
                {
                    var tmp = new StringBuilder();
                    foreach (var property in obj.properties)
                    {
                        tmp.Clear();
                        // A property with varName "hp" and value "100" becomes "hp = 100", which
                        // is later parsed as an expression so the names it uses count as
                        // references.
                        tmp.AppendFormat("{0} = {1}", property.varName, property.value);
                        expressionsList.Add(tmp.ToString());
                    }
                }
            });
            Parallel.ForEach(ResourcesHelper.RetrieveResourceListByType<GMRoom>().ToArray(), (room, state) =>
            {
                var tmp = new StringBuilder();
                foreach (var instance in room.AllInstances())
                {
                    if (instance.properties != null)
                    {
                        foreach (var property in instance.properties)
                        {
                            // Instance properties count only when propertyId is set.
                            if (property.propertyId != null)
                            {
                                tmp.Clear();
                                tmp.AppendFormat("{0} = {1}", property.varName, property.value);
                                expressionsList.Add(tmp.ToString());
                            }
                        }
                    }
                }
            });
            await Task.Run(() =>
            {
                foreach (var item in m_parsedScripts)
                {
                    var script = item.Value;
                    // Reparses from the contents saved when the file was loaded, skipping
                    // suppressed files and files with no contents or no root, and replaces Info so
                    // the merge below sees the fresh tree. This loop runs one file at a time
                    // before the parallel merge starts.
                    if (!script.ParseOp.SuppressSyntaxError && script.ParseOp.Contents != null && script.Info.m_root != null)
                    {
                        GMLParser psr = GMLParserFactory.New();
                        script.Info = psr.Parse(script.ParseOp.Contents, script.ParseOp.RealFilenameRef, script.Info.m_root.m_pos.m_pName, false, script.Info.m_isScript, true);
                    }
                }

                // Files whose parse was requested with syntax errors suppressed add no references,
                // so names used only in them are not counted.
                Parallel.ForEach(m_parsedScripts, (KeyValuePair<string, ParsedScript> script, ParallelLoopState state) =>
                {
                    if (script.Value.ParseOp.SuppressSyntaxError)
                    {
                        return;
                    }

                    var info = script.Value.Info;
                    AddReferencesFromGMLInfo(state, errorsToReport, errorsUnassignedToReport, maxErrors, references, macros, referencesLVars, info);
                });

                
                // Each property expression is parsed on its own and merged into the same
                // dictionaries as the scripts.
                Parallel.ForEach(expressionsList, (script, state) =>
                {
                    GMLInfo info = GMLParserFactory.New().ParseExpression(script, true, false);
                    AddReferencesFromGMLInfo(state, errorsToReport, errorsUnassignedToReport, maxErrors, references, macros, referencesLVars, info);
                });
            }).ConfigureAwait(false);

            // The await uses ConfigureAwait(false), so the code after it may run on a pool thread;
            // the rest is deferred to one WindowManager.OnProcess callback, and the reports and
            // _onComplete run there.
            WindowManager.OnProcess.DoOnce((_deltaTime) =>
            {
                // sequence events
                List<ResourceBase> sequences = ProjectManager.Current?.GetResourcesByType<GMSequence>();
                if (sequences != null)
                {
                    foreach (var s in sequences)
                    {
                        if (s is GMSequence seq)
                        {
                            foreach (var par in seq.eventToFunction)
                            {
                                if (!string.IsNullOrEmpty(par.Value))
                                {
                                    // Each function named by a sequence event gets an extra empty
                                    // position, so a function that scripts call only once is not
                                    // treated as referenced just once.
                                    List<YYLexPos> funcRefList = references.GetOrAdd(par.Value, key => new());
                                    lock (funcRefList)
                                    {
                                        funcRefList.Add(new YYLexPos());
                                    }
                                }
                            }

                            // Moment keyframe events are counted the same way, one empty position
                            // for each event entry on each channel.
                            foreach (var keyframe in seq.moments.Keyframes)
                            {
                                foreach (var channel in keyframe.Channels)
                                {
                                    if (channel.Value.Events != null)
                                    {
                                        foreach (var momentEvent in channel.Value.Events)
                                        {
                                            var funcRefList = references.GetOrAdd(momentEvent, key => new());
                                            lock (funcRefList)
                                            {
                                                funcRefList.Add(new YYLexPos());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                m_referencesGlobal = references;

                // Checks each referenced name; once either report list passes maxErrors the loop
                // stops scheduling more names.
                Parallel.ForEach(m_referencesGlobal, (r, state) =>
                {
                    if (errorsToReport.Count > maxErrors)
                    {
                        state.Break();
                    }

                    if (errorsUnassignedToReport.Count > maxErrors)
                    {
                        state.Break();
                    }

                    // Due to the issue of forward declarations in script resources.  You can reference a script resource, before it's created.  Which is why we can't flag syntax errors for these references, but have to check again when all the resource types are loaded.
                    if (ValidReference(r.Key) && !IsBuiltinObsoleteFunction(r.Key) && !IsBuiltinConstant(r.Key))
                    {
                        // Only names that match no project resource are checked; a name that is
                        // also a resource, such as a script, counts as valid.
                        if (ProjectManager.Current?.FindResourceByName(r.Key) == null)
                        {
                            YYLexPos pos;
                            // A name seen exactly once at a position with a source name becomes a
                            // "referenced once" warning and is not checked for assignment.
                            if(r.Value.Count == 1)
                            {
                                pos = r.Value[0];
                                if (!string.IsNullOrWhiteSpace(pos.m_pName))
                                {
                                    lock(errorsToReport)
                                    {
                                        errorsToReport.Add(new Tuple<string, YYLexPos>(r.Key, r.Value[0]));
                                    }

                                    return;
                                }
                            }

                            // Otherwise a name that never appears in referencesLVars gets one
                            // "unassigned" warning for each position with a source name; for
                            // example two positions for "spd" give two warnings.
                            if(!referencesLVars.ContainsKey(r.Key))
                            {
                                foreach (var v in r.Value)
                                {
                                    if (!string.IsNullOrWhiteSpace(v.m_pName))
                                    {
                                        lock (errorsUnassignedToReport)
                                        {
                                            errorsUnassignedToReport.Add(new Tuple<string, YYLexPos>(r.Key, v));
                                        }
                                    }
                                }
                            }
                        }
                    }
                });

                // Every known macro whose name never entered the macros reference map is reported
                // as unused, at the position of its definition.
                Parallel.ForEach(m_macros, (r, state) =>
                {
                    if (errorsToReport.Count > maxErrors)
                    {
                        state.Break();
                    }

                    if (errorsUnassignedToReport.Count > maxErrors)
                    {
                        state.Break();
                    }

                    if (!macros.ContainsKey(r.Key))
                    {
                        lock (macrosToReport)
                        {
                            macrosToReport.Add(new Tuple<string, YYLexPos>(r.Key, r.Value.Macro.m_pos));
                        }
                    }
                });

                _onComplete();

                return;
            });
        }

        /// <summary>
        /// Starts a reference build unless the project is still loading or a build is already
        /// running. The dirty flag is cleared before the build starts, so any parse that finishes
        /// while the build runs sets it again and Tick schedules another pass.
        /// </summary>
        protected void UpdateReferencesList()
        {
            if (!IDE.IsProjectLoadingComplete)
            {
                return;
            }

            if (m_bUpdatingReferencesList)
            {
                return;
            }

            m_bRequireUpdateReferences = false;
            m_bUpdatingReferencesList = true;

            var macrosToReport = new List<Tuple<string, YYLexPos>>();
            var errorsToReport = new List<Tuple<string, YYLexPos>>();
            var errorsUnassignedToReport = new List<Tuple<string, YYLexPos>>();
            // This cap limits the total of all errors and warnings that the completion callback
            // sends to the syntax output.
            int maxErrors = ms_pref.MaxNumSyntaxErrors;

            // The callback clears the busy flag and raises OnReferencesBuilt before anything is
            // reported, then clears all syntax errors and re-sends every script's errors and
            // warnings followed by the reference warnings.
            BuildReferences(macrosToReport, errorsToReport, errorsUnassignedToReport, () =>
            {
                m_bUpdatingReferencesList = false;
                OnReferencesBuilt.Throw();

                int errors = 0;
                // The syntax pane is opened at most once per pass, before the first message is
                // sent, and only when that setting is on.
                bool bShowErrorPane = PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowSyntaxWindow", false);
                Command.execute("clear_all_syntax_errors");

                foreach (var item in m_parsedScripts)
                {
                    var script = item.Value;
                    var info = script.Info;
                    var f = script.ParseOp.Filename;
                    var fname = script.ParseOp.Resource?.name;
                    var errList = script.Info.m_errors;
                    var list = new List<YYLexError>();
                    // Post-load delegates may append to the script's own error list and to the
                    // fresh warning list, so both are counted only after they have run.
                    CallPostScriptLoadingDelegatesOnGMLInfo(info, errList, list);
                    // The cap is checked before each script, not before each message, so one
                    // script with many errors can take the total past maxErrors; suppressed
                    // scripts report nothing.
                    if (errors < maxErrors && (errList.Count + list.Count) > 0 && !script.ParseOp.SuppressSyntaxError)
                    {
                        if (bShowErrorPane)
                        {
                            Command.execute("show_syntax_errors");
                            bShowErrorPane = false;
                        }

                        // When a script has any error that is not a region error, its region
                        // errors are hidden. For example, three messages with one region error
                        // give limitCount 1 and 3 > 1, so the region error is hidden; two messages
                        // that are both region errors give 2 > 2 false, so both are shown.
                        int limitCount = errList.Count(_err => _err.mRegionError) + list.Count(_err => _err.mRegionError);
                        bool bLimitRegions = (errList.Count + list.Count) > limitCount;

                        foreach (var err in errList)
                        {
                            if (!bLimitRegions || !err.mRegionError)
                            {
                                Command.execute("syntax_error", f, fname, err.mPos.m_line, err.mPos.m_column, err.mMessage, err.mArgs, err.DnDHash, err.DnDName);
                                ++errors;
                            }
                        }

                        foreach (var warning in list)
                        {
                            if (!bLimitRegions || !warning.mRegionError)
                            {
                                Command.execute("syntax_warning", f, fname, warning.mPos.m_line, warning.mPos.m_column, warning.mMessage, warning.mArgs, warning.DnDHash, warning.DnDName);
                                ++errors;
                            }
                        }
                    }
                }

                // Reference warnings come after the per-script messages and share the same
                // counter, in the order single use, unassigned, unused macro. Each loop stops once
                // the counter passes maxErrors.
                if (ms_pref.EnableRefWarnings)
                {
                    foreach (var r in errorsToReport)
                    {
                        if (errors > maxErrors)
                        {
                            break;
                        }

                        var pos = r.Item2;
                        var name = r.Item1;
                        var resName = r.Item2.m_pName;
                        var dnd = r.Item2.m_pName2;
                        // The position's m_pName and m_pName2 are passed as the resource and DnD
                        // arguments, and the variable name is the only message argument.
                        Command.execute("syntax_warning", resName, dnd, pos.m_line, pos.m_column, "SyntaxError_VariableReferenceOnce", new string[] { name }, string.Empty, string.Empty);
                        ++errors;
                    }

                    foreach (var r in errorsUnassignedToReport)
                    {
                        if (errors > maxErrors)
                        {
                            break;
                        }

                        var pos = r.Item2;
                        var name = r.Item1;
                        var resName = r.Item2.m_pName;
                        var dnd = r.Item2.m_pName2;
                        Command.execute("syntax_warning", resName, dnd, pos.m_line, pos.m_column, "SyntaxError_VariableUnassigned", new string[] { name }, string.Empty, string.Empty);
                        ++errors;
                    }

                    // Unused macros
                    foreach (var r in macrosToReport)
                    {
                        // We don't want to clutter up the syntax output with the warnings
                        if (errors > maxErrors)
                        {
                            // Returning here ends the whole callback; no reports follow the macro
                            // loop.
                            return;
                        }

                        var pos = r.Item2;
                        var name = r.Item1;
                        var resName = r.Item2.m_pName;
                        var dnd = r.Item2.m_pName2;
                        Command.execute("syntax_warning", resName, dnd, pos.m_line, pos.m_column, "SyntaxError_MacroReferenceOnce", new string[] { name }, string.Empty, string.Empty);
                        ++errors;
                    }
                }
            });
        }

        /// <summary>
        /// Merges one parse tree, and then each of its nested functions, into the shared maps.
        /// Local names are checked for single or unassigned use within this tree and only their
        /// non-lone positions go into the global map; non-local macro names go into _macros;
        /// everything else goes into _references. Lists taken from the concurrent dictionaries are
        /// locked while being extended, because many trees are merged in parallel.
        /// </summary>
        private void AddReferencesFromGMLInfo(ParallelLoopState _state, List<Tuple<string, YYLexPos>> _errorsToReport, List<Tuple<string, YYLexPos>> _errorsUnassignedToReport, int _maxErrors, ConcurrentDictionary<string, List<YYLexPos>> _references, ConcurrentDictionary<string, List<YYLexPos>> _macros, ConcurrentDictionary<string, List<YYLexPos>> _referencesLVars, GMLInfo _info)
        {
            foreach (var item in _info.m_references)
            {
                // Stops the parallel loop from scheduling further items once either report list
                // passes the cap; this item still finishes.
                if (_errorsToReport.Count > _maxErrors)
                {
                    _state.Break();
                }

                if (_errorsUnassignedToReport.Count > _maxErrors)
                {
                    _state.Break();
                }

                IEnumerable<YYLexPos> list = item.Value;
                ConcurrentDictionary<string, List<YYLexPos>> outerDict = _references;
                if (_info.m_locals.ContainsKey(item.Key))
                {
                    // arr holds the non-lone positions; the difference between the full count and
                    // arr's length is the number of lone positions.
                    YYLexPos[] arr = item.Value.Select(v => v).Where(v => !v.m_lone).ToArray();
                    bool reportedOnce = false;
                    // When exactly one position is lone, the first stored position is reported as
                    // referenced once, provided it has a source name.
                    if ((item.Value.Count - arr.Length) == 1)
                    {
                        var pos = item.Value[0];
                        if (!string.IsNullOrWhiteSpace(pos.m_pName))
                        {
                            lock (_errorsToReport)
                            {
                                _errorsToReport.Add(new Tuple<string, YYLexPos>(item.Key, item.Value[0]));
                            }

                            reportedOnce = true;
                        }
                    }

                    // Otherwise, when this tree has no LVars entry for the local, every lone
                    // position with a source name is reported as unassigned.
                    if (!reportedOnce && !_info.m_referencesLVars.ContainsKey(item.Key))
                    {
                        foreach (var v in item.Value)
                        {
                            if (v.m_lone && !string.IsNullOrWhiteSpace(v.m_pName))
                            {
                                lock (_errorsUnassignedToReport)
                                {
                                    _errorsUnassignedToReport.Add(new Tuple<string, YYLexPos>(item.Key, v));
                                }
                            }
                        }
                    }

                    // Only the non-lone positions of a local are passed to the shared map.
                    list = arr;
                }
                else if (IsMacro(item.Key))
                {
                    outerDict = _macros;
                }

                // A local whose positions are all lone adds nothing, so the name gets no entry at
                // all.
                if (list.Count() > 0)
                {
                    var refList = outerDict.GetOrAdd(item.Key, key => new());
                    lock (refList)
                    {
                        refList.AddRange(list);
                    }
                }
            }

            // Adds this tree's LVars positions to the shared LVars map, with locals filtered the
            // same way; BuildReferences uses that map to decide whether a name was ever assigned.
            foreach (var item in _info.m_referencesLVars)
            {
                IEnumerable<YYLexPos> referenceList = item.Value;
                if (_info.m_locals.ContainsKey(item.Key))
                {
                    referenceList = item.Value.Select(v => v).Where(v => !v.m_lone).ToArray();
                }
                else
                {
                    IsMacro(item.Key);
                }

                if (referenceList.Count() > 0)
                {
                    var refList = _referencesLVars.GetOrAdd(item.Key, key => new());
                    lock (refList)
                    {
                        refList.AddRange(referenceList);
                    }
                }
            }
            
            // Nested functions share the loop state, caps and maps, so the limits apply across the
            // whole file.
            foreach (var child in _info.m_subFuncs)
            {
                AddReferencesFromGMLInfo(_state, _errorsToReport, _errorsUnassignedToReport, _maxErrors, _references, _macros, _referencesLVars, child);
            }
        }

        /// <summary>
        /// Event handler for added or parsed code; it does nothing while CodePublisher is inactive,
        /// for an empty name, or for a file that does not end with the "gml" extension.
        /// </summary>
        public void AddCodeCallback(ResourceBase _resource, string filename)
        {
            if (CodePublisher.IsActive)
            {
                if (filename.Length == 0)
                {
                    return;
                }

                //Break out if this code file is not meant for us.
                if (!filename.EndsWith(m_extension))
                {
                    return;
                }

                SpawnTask(_resource, filename);
            }
        }

        /// <summary>
        /// Removes a deleted file's parse results. For a GMScript, it also drops the name index
        /// entry and, when that entry was present, every named function info the script registered.
        /// The main entry is removed last.
        /// </summary>
        public void DeleteCodeCallback(string filename)
        {
            if (CodePublisher.IsActive)
            {
                filename = MacroExpansion.Collapse("project_dir", filename);
                if (m_parsedScripts.TryGetValue(filename, out var existing))
                {
                    if (typeof(GMScript) == existing.ParseOp.Resource?.GetType())
                    {
                        string resname = RalvoVel.GetFileNameWithoutExtension(filename);
                        // The out variable is reused, so if the name index had no entry it becomes
                        // null and the function infos are left alone.
                        m_parsedScriptResources.TryRemove(resname, out existing);
                        if (existing != null)
                        {
                            DeleteScriptGMLInfo(existing.Info);
                        }
                    }

                    m_parsedScripts.TryRemove(filename, out existing);
                }
            }
        }

        /// <summary>
        /// Runs on each IDE tick once registered. Dispatching completed requests is what runs
        /// ScriptFileProcessed for finished parses.
        /// </summary>
        public void Tick()
        {
            if (!CodePublisher.IsActive)
            {
                return;
            }

            // clear out the GML async queue
            bool hasDone = m_asyncQueue.DispatchCompletedRequests();
            // A rebuild starts only after project loading, when references are dirty,
            // DispatchCompletedRequests returned true on this tick and no parse is still pending.
            // During a burst of parses it therefore waits for the tick that hands back the last
            // result.
            if (IDE.IsProjectLoadingComplete && m_bRequireUpdateReferences & hasDone && m_processingRequests.Count == 0)
            {
                UpdateReferencesList();
            }
        }

        /// <summary>
        /// Asks the queue to move an already pending parse of the file to the front; returns false
        /// when nothing is pending for that collapsed name or the queue declines.
        /// </summary>
        private bool FastTrackProcess(string _script)
        {
            _script = MacroExpansion.Collapse("project_dir", _script);
            return m_processingRequests.TryGetValue(_script, out IAsyncRequest req) && m_asyncQueue.PrioritiseRequest(req);
        }

        /// <summary>
        /// Undoes SetScriptGMLInfo: removes the info's name, and recursively its nested functions'
        /// names, from the function index. Unnamed infos are skipped.
        /// </summary>
        private void DeleteScriptGMLInfo(GMLInfo _info)
        {
            if (!string.IsNullOrEmpty(_info.m_name))
            {
                m_parsedScriptGMLInfo.TryRemove(_info.m_name, out var existing3);
            }

            foreach (GMLInfo subChild in _info.m_subFuncs)
            {
                DeleteScriptGMLInfo(subChild);
            }
        }

        /// <summary>
        /// Registers an info and all of its nested functions in the function index by name,
        /// overwriting any earlier entry with the same name; unnamed infos are skipped but their
        /// children are still visited.
        /// </summary>
        private void SetScriptGMLInfo(GMLInfo _info)
        {
            if (!string.IsNullOrEmpty(_info.m_name))
            {
                m_parsedScriptGMLInfo[_info.m_name] = _info;
            }

            foreach (GMLInfo subChild in _info.m_subFuncs)
            {
                SetScriptGMLInfo(subChild);
            }
        }

        /// <summary>
        /// Completion handler for a parse, called from ResultOperation. It only acts when the file
        /// is still pending, so results for requests cleared by CloseProject are dropped. A tree
        /// replaces the stored entry, is indexed and marked as compiling; a null tree leaves the
        /// old entry in place and marks it as not compiling. References are marked dirty either
        /// way.
        /// </summary>
        private void ScriptFileProcessed(ParseGMLOperation _op, GMLInfo _node)
        {
            string filename = _op.Filename;

            lock (m_processingRequests)
            {
                // Already removed due to a repeated request??
                if (!m_processingRequests.ContainsKey(filename))
                {
                    return;
                }

                m_processingRequests.Remove(filename);
            }

            if (_node != null)
            {
                var item = new ParsedScript(_op, _node);
                m_parsedScripts[filename] = item;
                string resname = RalvoVel.GetFileNameWithoutExtension(filename);

                // store the GMLInfo's for easy building of scripts elsewhere
                foreach (GMLInfo subChild in _node.m_subFuncs)
                {
                    SetScriptGMLInfo(subChild);
                }

                if (_op.Resource is GMScript)
                {
                    m_parsedScriptResources[resname] = item;
                }

                m_parsedScripts[filename].Info.m_compiles = true;
                // OnDocumentParsed is raised only when it has listeners, and only for successful
                // parses.
                if (OnDocumentParsed.HasListeners)
                {
                    OnDocumentParsed.Throw(filename);
                }
            }
            else if (m_parsedScripts.ContainsKey(filename))
            {
                m_parsedScripts[filename].Info.m_compiles = false;
            }

            // The function list is rebuilt only when the doc pass produced at least one signature.
            if (_node != null && UpdateJSDocEntries(_op, _node))
            {
                UpdateFunctionList();
            }

            m_bRequireUpdateReferences = true;
        }

        /// <summary>
        /// Rebuilds the signature set for one file in m_functionsUser, keyed by the operation's
        /// collapsed file name, from every function below the top level. The set's entries are
        /// cleared first, so functions deleted from the file disappear. Returns true when any
        /// signature was added.
        /// </summary>
        private bool UpdateJSDocEntries(ParseGMLOperation _op, GMLInfo _node)
        {
            if (!m_functionsUser.TryGetValue(_op.Filename, out FunctionSet functions))
            {
                functions = new FunctionSet();
                m_functionsUser.Add(_op.Filename, functions);
            }

            functions.m_functions?.Clear();

            bool fAnythingUpdated = false;
            foreach (GMLInfo subChild in _node.m_subFuncs)
            {
                ProcessGMLInfoJSDocEntry(subChild, functions, ref fAnythingUpdated, subChild.m_name);
            }

            return fAnythingUpdated;
        }

        /// <summary>
        /// Builds one function's signature text, such as "( {Real} speed - The speed, [dir] )",
        /// from its JSDoc entries and parsed arguments, adds it under funcName, and then does the
        /// same for each nested function. Argument types and descriptions are included only when
        /// the matching preferences are on. Optional arguments, shown in brackets, are either
        /// marked that way in the doc or have a default value in the code.
        /// </summary>
        private static void ProcessGMLInfoJSDocEntry(GMLInfo _node, FunctionSet functions, ref bool fAnythingUpdated, string funcName)
        {
            int paramIdx = 0;
            StringBuilder fullFuncDef = new StringBuilder();
            fullFuncDef.Append("( ");
            bool fVariableArgs = false;
            string defaultArgs = string.Empty;

            foreach (GMLLexer.YYDocEntry entry in _node.m_docEntries)
            {
                switch (entry.Type)
                {
                    // A JSFunction entry overrides the name. For "foo(a, b)", "(" is at 3 and ")"
                    // at 8, so len is 5, defaultArgs becomes "a, b" and the name becomes "foo";
                    // for "foo()" len is 1, so defaultArgs stays empty.
                    case GMLLexer.EDocTypes.JSFunction:
                        funcName = entry.Value;
                        int paramStart = funcName.IndexOf("(");
                        if (paramStart != -1)
                        {
                            int paramEnd = funcName.LastIndexOf(")");
                            if (paramEnd != -1)
                            {
                                // If the last ")" comes before the first "(", the two indices are
                                // swapped so Substring still gets a valid range.
                                if (paramEnd < paramStart)
                                {
                                    int tmp = paramEnd;
                                    paramEnd = paramStart;
                                    paramStart = tmp;
                                }

                                int len = paramEnd - paramStart;
                                if (len != 1)
                                {
                                    defaultArgs = funcName.Substring(paramStart + 1, paramEnd - (paramStart + 1));
                                }
                            }

                            funcName = funcName.Substring(0, paramStart);
                        }

                        break;
                    case GMLLexer.EDocTypes.JSParam:
                        {
                            // Each JSParam entry adds one argument; a comma goes before every
                            // argument except the first.
                            if (paramIdx > 0)
                            {
                                fullFuncDef.AppendFormat(", ");
                            }

                            // Get the type info and the cut of the argument
                            string[] splitTypeInfoArgName = entry.Value.Split((string[])null, StringSplitOptions.RemoveEmptyEntries);
                            if (splitTypeInfoArgName.Length != 0)
                            {
                                string typeInfoArg = splitTypeInfoArgName[0].Trim();
                                // desc is the entry text after the first whitespace-separated
                                // token.
                                string desc = entry.Value.Substring(typeInfoArg.Length).Trim();
                                string type = string.Empty;

                                // If the type information is in the correct location then split it from the parameter name
                                if (typeInfoArg.StartsWith("{"))
                                {
                                    type = typeInfoArg;

                                    // Remove {} pair
                                    splitTypeInfoArgName = desc.Split((string[])null, StringSplitOptions.RemoveEmptyEntries);
                                    if (splitTypeInfoArgName.Length != 0)
                                    {
                                        typeInfoArg = splitTypeInfoArgName[0].Trim();
                                        desc = desc.Substring(typeInfoArg.Length).Trim();
                                    }
                                }

                                if (ms_pref.DisplayArgumentTypes && !string.IsNullOrEmpty(type))
                                {
                                    fullFuncDef.Append(type);
                                    fullFuncDef.Append(' ');
                                }

                                // An argument is optional when its doc name is already written in
                                // brackets, or when the parsed argument at the same index has
                                // child nodes, that is, a default value; any optional argument
                                // turns off the "..." suffix added later.
                                bool fArgArray = typeInfoArg.StartsWith("[") && typeInfoArg.EndsWith("]") || (paramIdx < _node.m_args.Count && _node.m_args[paramIdx].m_node.m_numChildren > 0);
                                fVariableArgs |= fArgArray;

                                // Code defaults without doc brackets are wrapped in brackets here,
                                // while names already bracketed in the doc are copied as written.
                                if (!(typeInfoArg.StartsWith("[") && typeInfoArg.EndsWith("]")) && (paramIdx < _node.m_args.Count && _node.m_args[paramIdx].m_node.m_numChildren > 0))
                                {
                                    fullFuncDef.AppendFormat("[{0}]", typeInfoArg);
                                }
                                else
                                {
                                    fullFuncDef.Append(typeInfoArg);
                                }

                                // Needs a default arg setting on the boundary nodes to stop IDE from crashing on code replacement in MultiEdit
                                if (fArgArray && paramIdx < _node.m_args.Count && paramIdx < _node.m_args.Count && _node.m_args[paramIdx].m_node.m_numChildren == 0)
                                {
                                    // The literal takes the argument node's position; the tree is
                                    // changed in place, so the same node stays on the argument for
                                    // later passes.
                                    YYGMLAstNode lit = new YYGMLAstNode(256, "undefined", new YYLexPos(_node.m_args[paramIdx].m_node.m_pos));
                                    _node.m_args[paramIdx].m_node.AddChild(lit);
                                }

                                if (ms_pref.DisplayArgumentDescription && !string.IsNullOrEmpty(desc))
                                {
                                    fullFuncDef.AppendFormat(" - {0}", desc);
                                }
                            }

                            ++paramIdx;
                            break;
                        }
                }
            }

            // With no JSParam entries, the argument text from the JSFunction entry is used as it
            // stands, giving "( a, b)" for the example above.
            if (paramIdx == 0 && !string.IsNullOrEmpty(defaultArgs))
            {
                fullFuncDef.Append(defaultArgs);
                fullFuncDef.Append(")");
                functions.Add(funcName, fullFuncDef.ToString());
                fAnythingUpdated = true;
            }
            else if (!string.IsNullOrEmpty(funcName) && fullFuncDef.Length > 0)
            {
                // Parsed arguments beyond the documented ones are appended by name, in brackets
                // when they have a default. For example, one documented parameter of three gives
                // "( a, b, [c])".
                for (int i = paramIdx; i < _node.m_args.Count; i++)
                {
                    if (i != 0)
                    {
                        fullFuncDef.AppendFormat(", ");
                    }

                    if (_node.m_args[i].m_node.m_numChildren > 0)
                    {
                        fullFuncDef.AppendFormat("[{0}]", _node.m_args[i].m_name);
                    }
                    else
                    {
                        fullFuncDef.Append(_node.m_args[i].m_name);
                    }

                    ++paramIdx;
                }

                // When GetNumArgumentsForScript returns -1 and no argument is optional, "... " is
                // appended to show that the function takes a variable number of arguments.
                if (_node.GetNumArgumentsForScript() == -1 && !fVariableArgs)
                {
                    if (paramIdx > 0)
                    {
                        fullFuncDef.AppendFormat(", ");
                    }

                    fullFuncDef.Append("... ");
                }

                fullFuncDef.Append(")");
                functions.Add(funcName, fullFuncDef.ToString());
                fAnythingUpdated = true;
            }
            
            // Check for any sub funcs
            foreach (GMLInfo subChild in _node.m_subFuncs)
            {
                ProcessGMLInfoJSDocEntry(subChild, functions, ref fAnythingUpdated, subChild.m_name);
            }
        }

        /// <summary>
        /// Queues a background parse of a ".gml" file unless one is already pending under its
        /// collapsed name. A repeated request is only logged, so its suppress flag and resource are
        /// ignored until the pending parse finishes.
        /// </summary>
        public override void SpawnTask(ResourceBase _resource, string filename, bool _suppressSyntaxError = false)
        {
            if (!CodePublisher.IsActive)
            {
                return;
            }

            if (filename.Length == 0)
            {
                return;
            }

            // Break out if this code file is not meant for us.
            if (!filename.EndsWith(".gml"))
            {
                return;
            }

            filename = MacroExpansion.Collapse("project_dir", filename);
            lock (m_processingRequests)
            {
                if (!m_processingRequests.ContainsKey(filename))
                {
                    IAsyncRequest req = new ParseGMLOperation(_resource, filename, ScriptFileProcessed, _suppressSyntaxError);
                    m_asyncQueue.QueueRequest(req);
                    m_processingRequests.Add(filename, req);
                }
                else
                {
                    Log.WriteLine(eLog.Default, "Not repeating a GML parse request for '{0}'", filename);
                }                
            }
        }

        /// <summary>
        /// Builds the completion list for the word being typed. The text before it, such as
        /// "obj.var1.", decides whether to list everything or only members of a given name. Seven
        /// branches fill the shared list in parallel, taking locks through AddToCCList or directly;
        /// variable references are collected separately and merged at the end without duplicates.
        /// </summary>
        public override List<CodeCompItem> GetCodeCompletionList(Document _doc, string _candidate, string _context, TextPos _wordPos, bool _bShowObsoletes = false)
        {
            List<CodeCompItem> cclist = new List<CodeCompItem>();
            Dictionary<string, CodeCompItem> cclistRefs = new Dictionary<string, CodeCompItem>();

            string idContext = string.Empty;
            if (_context.EndsWith("."))
            {
                // something like gml_obj.var1.
                int idxEnd = _context.Length - 2;
                // For "obj.var1." idxEnd points at the final "1" and the scan runs back to the
                // start, so idxStart is -1 and idContext becomes "obj.var1". For "x = ." idxEnd is
                // on a space, so idxStart equals idxEnd, idContext stays empty and an empty list
                // is returned.
                int idxStart = idxEnd;
                for (; idxStart >= 0 && !GMLLexer.isWhitespace(_context[idxStart]); --idxStart)
                {
                }

                // If we have found a end context .
                if (idxEnd != idxStart)
                {
                    idContext = _context.Substring(idxStart + 1, idxEnd - idxStart);
                }

                if (idContext.Replace(".", "").Length == 0)
                {
                    // No context found. So return the default list.
                    return cclist;
                }
            }
            
            // A context that starts with a digit produces no suggestions.
            if (idContext.Length > 0 && char.IsDigit(idContext[0]))
            {
                // No numeric literal should provide code completion suggestions.
                // E.g. `-24.`
                return cclist;
            }

            // Should we get a global completion list?
            bool bGlobalContext = idContext == "global";

            Parallel.Invoke(() =>
            {
                // Locals and statics come only from the current document's own parse, and only
                // when there is no member context.
                if (m_parsedScripts.TryGetValue(_doc.SourceFile, out var refObj))
                {
                    if (string.IsNullOrEmpty(idContext))
                    {
                        // Get common list of locals from all entries of that file's contents
                        GMLInfo theScript = refObj.Info;
                        LocalReferencesFromGMLInfo(_candidate, cclist, theScript);
                    }
                }
            }, () =>
            {
                // use a tmp hash list to prevent duplicates between globals and enums.
                HashSet<string> enumFields = new HashSet<string>();
                // Globals, enums, enum entries and macros come from every parsed file; ToList
                // takes a snapshot so parses finishing meanwhile do not disturb the loop.
                foreach (var item in m_parsedScripts.Values.ToList())
                {
                    GMLInfo theScript = item.Info;

                    GlobalsAndEnumReferencesFromGMLInfo(_candidate, cclist, idContext, bGlobalContext, enumFields, theScript);
                }
            }, () =>
            {
                // Built-in functions are offered only without a context; only one of the American
                // and British spelling lists is added, chosen by m_USSpelling.
                if (m_functionList != null && string.IsNullOrEmpty(idContext))
                {
                    CheckListAndAddToCandidateList(_candidate, cclist, m_functionList, t => t.Name, func => new(eSymbolType.eFunction, func.Name, func.Args, null));
                }

                if (m_USSpelling && m_functionAmericanList != null && string.IsNullOrEmpty(idContext))
                {
                    CheckListAndAddToCandidateList(_candidate, cclist, m_functionAmericanList, t => t.Name, func => new(eSymbolType.eFunction, func.Name, func.Args, null));
                }

                if (!m_USSpelling && m_functionUKList != null && string.IsNullOrEmpty(idContext))
                {
                    CheckListAndAddToCandidateList(_candidate, cclist, m_functionUKList, t => t.Name, func => new(eSymbolType.eFunction, func.Name, func.Args, null));
                }
            }, () =>
            {
                // Without a context: keywords, constants and built-in variables, plus obsolete
                // names when asked. In a dotted context other than "global": instance variables
                // and the members of every built-in struct, labelled with the struct's name.
                if (string.IsNullOrEmpty(idContext))
                {
                    AddMatchingSymbols(cclist, eSymbolType.eKeyword, m_keywordList, _candidate);
                    AddMatchingSymbols(cclist, eSymbolType.eConstant, m_constantList, _candidate);
                    AddMatchingSymbols(cclist, eSymbolType.eBuiltInVariable, m_varList, _candidate);
                    AddMatchingSymbols(cclist, eSymbolType.eBuiltInVariable, m_varInstanceList, _candidate);
                    if (m_USSpelling)
                    {
                        AddMatchingSymbols(cclist, eSymbolType.eConstant, m_constantAmericanList, _candidate);
                        AddMatchingSymbols(cclist, eSymbolType.eBuiltInVariable, m_varAmericanList, _candidate);
                    }
                    else
                    {
                        AddMatchingSymbols(cclist, eSymbolType.eConstant, m_constantUKList, _candidate);
                        AddMatchingSymbols(cclist, eSymbolType.eBuiltInVariable, m_varUKList, _candidate);
                    }

                    if (_bShowObsoletes)
                    {
                        AddMatchingSymbols(cclist, eSymbolType.eObsolete, m_obsoleteList, _candidate);
                        if (m_USSpelling)
                        {
                            AddMatchingSymbols(cclist, eSymbolType.eObsolete, m_obsoleteAmericanList, _candidate);
                        }
                        else
                        {
                            AddMatchingSymbols(cclist, eSymbolType.eObsolete, m_obsoleteUKList, _candidate);
                        }
                    }
                }
                else if (!bGlobalContext)
                {
                    AddMatchingSymbols(cclist, eSymbolType.eBuiltInVariable, m_varInstanceList, _candidate);
                    string field = Language.GetString("code_completion_builtin_struct");
                    foreach (var item in m_structs)
                    {
                        foreach (KeyValuePair<string, string> inner_item in item.Value.Members.m_functions)
                        {
                            if (inner_item.Key.IndexOf(_candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                if (!CheckCCList(cclist, inner_item.Key))
                                {
                                    lock (cclist)
                                    {
                                        cclist.Add(new(eSymbolType.eStructMember, inner_item.Key, "", string.Format(field, item.Key)));
                                    }
                                }
                            }
                        }

                        foreach (KeyValuePair<string, string> inner_item in m_USSpelling ? item.Value.MembersAmerican.m_functions : item.Value.MembersBritish.m_functions)
                        {
                            if (inner_item.Key.IndexOf(_candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                if (!CheckCCList(cclist, inner_item.Key))
                                {
                                    lock (cclist)
                                    {
                                        cclist.Add(new(eSymbolType.eStructMember, inner_item.Key, "", string.Format(field, item.Key)));
                                    }
                                }
                            }
                        }
                    }
                }
            }, () =>
            {
                // Object property names are offered in every context, including after "global.".
                foreach (var obj in ResourcesHelper.RetrieveResourceListByType<GMObject>())
                {
                    if (obj.properties != null)
                    {
                        CheckListAndAddToCandidateList(_candidate, cclist, obj.properties, t => t.varName, prop => new(eSymbolType.eVariable, prop.varName));
                    }
                }
            }, () =>
            {
                // Extension functions, with their argument text, and extension constants are
                // offered only without a context.
                if (string.IsNullOrEmpty(idContext))
                {
                    // Check the extension functions
                    var extensionList = ResourcesHelper.RetrieveResourceListByType<GMExtension>();
                    foreach (var ext in extensionList)
                    {
                        foreach (var file in ext.files)
                        {
                            CheckListAndAddToCandidateList(_candidate, cclist, file.functions, t => t.name, func =>
                            {
                                string val = func.name;
                                string args = func.adapter<GMExtensionFunctionAdapter>().GetArgsString();
                                return new(eSymbolType.eFunction, val, args);
                            });

                            CheckListAndAddToCandidateList(_candidate, cclist, file.constants, t => t.name, macro => new(eSymbolType.eConstant, macro.name));
                        }
                    }
                }
            }, () =>
            {
                // Variable references are gathered only when at least two characters have been
                // typed and the context is not "global"; they go to cclistRefs so the merge below
                // can skip duplicates.
                if (_candidate.Length > 1 && !bGlobalContext)
                {
                    // Get common list of references from all entries of that file's contents
                    foreach (var item in m_parsedScripts.Values.ToList())
                    {
                        GMLInfo theScript = item.Info;
                        string filename = item.ParseOp.Filename;

                        GatherReferencesFromGMLInfo(_doc, _candidate, _wordPos, cclistRefs, theScript, filename);
                    }
                }
            });

            // Merge the referenced list with the main list, skipping duplicates
            StringBuilder tmpStr = new StringBuilder();
            // A reference is merged only when neither its name nor "global." plus its name is
            // already listed; for example a reference "score" is dropped when "global.score" came
            // from the globals branch.
            HashSet<string> cclistNames = new HashSet<string>(cclist.Select(_item => _item.Name));
            foreach (CodeCompItem item in cclistRefs.Values)
            {
                if (!cclistNames.Contains(item.Name))
                {
                    tmpStr.Clear();
                    tmpStr.AppendFormat("global.{0}", item.Name);
                    if (!cclistNames.Contains(tmpStr.ToString()))
                    {
                        cclist.Add(item);
                    }
                }
            }

            // Flags the macro and enum name sets for rebuilding, so the next IsMacro or
            // ValidReference call rebuilds them from the current scripts.
            m_macroEnumNamesRebuild = 1;

            return cclist;
        }

        /// <summary>
        /// Adds matching globals, enums, enum entries and macros from one parse tree and its nested
        /// functions. In a dotted context only the entries of the enum named by that context are
        /// listed. _enumFields holds the "Enum.Entry" labels already added, so an entry seen in
        /// several files is listed once.
        /// </summary>
        private static void GlobalsAndEnumReferencesFromGMLInfo(string _candidate, List<CodeCompItem> _cclist, string _idContext, bool _bGlobalContext, HashSet<string> _enumFields, GMLInfo _info)
        {
            // Globals declared on global are listed with a "global." prefix, and the other global
            // variables without it.
            if (string.IsNullOrEmpty(_idContext) | _bGlobalContext)
            {
                CheckDictionaryAndAddToCandidateList(_candidate, _cclist, _info.m_globals, eSymbolType.eGlobal, true);
                CheckDictionaryAndAddToCandidateList(_candidate, _cclist, _info.m_globalVars, eSymbolType.eGlobal);
            }

            if (string.IsNullOrEmpty(_idContext))
            {
                foreach (var en in _info.m_enums)
                {
                    if (en.Key.IndexOf(_candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (!CheckCCList(_cclist, en.Key))
                        {
                            AddToCCList(_cclist, new(eSymbolType.eEnum, en.Key));
                        }
                    }

                    foreach (var en2 in en.Value.m_entries)
                    {
                        if (en2.Key.IndexOf(_candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Entries are labelled with their enum, indented, for example "
                            // Colour.Red", and that label is the key used to drop duplicates.
                            string val = string.Format("     {0}.{1}", en.Key, en2.Key);
                            if (!_enumFields.Contains(val))
                            {
                                _enumFields.Add(val);
                                AddToCCList(_cclist, new(eSymbolType.eEnumEntry, en2.Key, val));
                            }
                        }
                    }
                }

                foreach (var macro in _info.m_macros)
                {
                    // Each group in m_macros is filtered on its own, so a macro name in several
                    // groups is added once.
                    CheckDictionaryAndAddToCandidateList(_candidate, _cclist, macro.Value, eSymbolType.eMacro);
                }
            }
            else
            {
                if (_info.m_enums.TryGetValue(_idContext, out var enumObj))
                {
                    foreach (var item in enumObj.m_entries)
                    {
                        string val = string.Format("     {0}.{1}", _idContext, item.Key);
                        if (!_enumFields.Contains(val))
                        {
                            _enumFields.Add(val);
                            AddToCCList(_cclist, new(eSymbolType.eEnumEntry, item.Key, val));
                        }
                    }
                }
            }

            // recurse
            foreach (GMLInfo subChild in _info.m_subFuncs)
            {
                GlobalsAndEnumReferencesFromGMLInfo(_candidate, _cclist, _idContext, _bGlobalContext, _enumFields, subChild);
            }
        }

        /// <summary>
        /// Adds matching locals and statics from an info and, recursively, from all its nested
        /// functions, so locals from every function in the file are offered.
        /// </summary>
        private static void LocalReferencesFromGMLInfo(string _candidate, List<CodeCompItem> _cclist, GMLInfo _info)
        {
            CheckDictionaryAndAddToCandidateList(_candidate, _cclist, _info.m_locals, eSymbolType.eLocal);
            CheckDictionaryAndAddToCandidateList(_candidate, _cclist, _info.m_statics, eSymbolType.eStatic);

            foreach (GMLInfo subChild in _info.m_subFuncs)
            {
                LocalReferencesFromGMLInfo(_candidate, _cclist, subChild);
            }
        }

        /// <summary>
        /// Collects completion candidates from one file: names of nested functions as functions and
        /// non-local references as variables, both filtered by ValidReference so built-ins,
        /// extensions, macros and enums are excluded. The first entry added for a name is kept.
        /// </summary>
        private void GatherReferencesFromGMLInfo(Document _doc, string _candidate, TextPos _wordPos, Dictionary<string, CodeCompItem> _cclistRefs, GMLInfo info, string _filename)
        {
            foreach (GMLInfo subChild in info.m_subFuncs)
            {
                if (subChild.m_name.IndexOf(_candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (!_cclistRefs.ContainsKey(subChild.m_name) && ValidReference(subChild.m_name))
                    {
                        _cclistRefs[subChild.m_name] = new(eSymbolType.eFunction, subChild.m_name);
                    }
                }
            }

            foreach (KeyValuePair<string, List<YYLexPos>> item in info.m_references)
            {
                if (!info.m_locals.ContainsKey(item.Key) && !string.IsNullOrEmpty(item.Key))
                {
                    if (item.Value.Count == 1 && _filename == _doc.SourceFile)
                    {
                        var lexp = item.Value[0];
                        if (lexp.m_line == _wordPos.Line + 1 && lexp.m_column == _wordPos.Column + 1)
                        {
                            continue;
                        }
                    }
                    if (item.Key.IndexOf(_candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (!_cclistRefs.ContainsKey(item.Key) && ValidReference(item.Key))
                        {
                            _cclistRefs[item.Key] = new(eSymbolType.eVariable, item.Key);
                        }
                    }
                }
            }

            // recurse
            foreach (GMLInfo subChild in info.m_subFuncs)
            {
                GatherReferencesFromGMLInfo(_doc, _candidate, _wordPos, _cclistRefs, subChild, _filename);
            }
        }

        /// <summary>
        /// Locks around every add because the completion branches run in parallel on the same list.
        /// </summary>
        private static void AddToCCList(List<CodeCompItem> cclist, CodeCompItem _item)
        {
            lock (cclist)
            {
                cclist.Add(_item);
            }
        }

        /// <summary>
        /// Adds each key that contains the candidate, case-insensitively, unless CheckCCList
        /// reports the same name already present; with _fAddGlobal the name is "global." plus the
        /// key. Where is evaluated lazily inside the foreach, so each check sees the items already
        /// added earlier in the same loop.
        /// </summary>
        private static void CheckDictionaryAndAddToCandidateList<T>(string _candidate, List<CodeCompItem> cclist, IEnumerable<KeyValuePair<string, T>> _list, eSymbolType _type, bool _fAddGlobal = false)
        {
            foreach (var item in _list.Where(kvp =>
                     {
                         if (kvp.Key.IndexOf(_candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                         {
                             return !CheckCCList(cclist, _fAddGlobal ? string.Format("global.{0}", kvp.Key) : kvp.Key);
                         }

                         return false;
                     }))
            {
                AddToCCList(cclist, new(_type, _fAddGlobal ? string.Format("global.{0}", item.Key) : item.Key));
            }
        }

        /// <summary>
        /// Same filtering as CheckDictionaryAndAddToCandidateList for any list, using _getString to
        /// take the name and _factory to build the completion entry.
        /// </summary>
        private static void CheckListAndAddToCandidateList<T>(string _candidate, List<CodeCompItem> cclist, IEnumerable<T> _list, Func<T, string> _getString, Func<T, CodeCompItem> _factory)
        {
            foreach (var kvp in _list.Where(kvp =>
                     {
                         string str = _getString(kvp);
                         if (str.IndexOf(_candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                         {
                             return !CheckCCList(cclist, str);
                         }

                         return false;
                     }))
            {
                _getString(kvp);
                AddToCCList(cclist, _factory(kvp));
            }
        }

        /// <summary>
        /// Exact, case-sensitive search of every extension file's functions and constants; the flag
        /// breaks out of all three loops at the first match.
        /// </summary>
        private bool IsExtensionFunction(string _ref)
        {
            bool found = false;

            var extensionList = ResourcesHelper.RetrieveResourceListByType<GMExtension>();
            foreach (var ext in extensionList)
            {
                foreach (var file in ext.files)
                {
                    foreach (var func in file.functions)
                    {
                        if (_ref == func.name)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (found)
                    {
                        break;
                    }

                    foreach (var macro in file.constants)
                    {
                        if (_ref == macro.name)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (found)
                    {
                        break;
                    }
                }

                if (found)
                {
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// The lock allows only one thread to rebuild at a time; CompareExchange sets the flag from
        /// 1 to 0 and returns the old value, so only the caller that saw 1 rebuilds. The lookup
        /// itself runs outside the lock.
        /// </summary>
        private bool IsMacroOrEnumOrEnumField(string _ref)
        {
            lock (m_macroEnumNames)
            {
                if (Interlocked.CompareExchange(ref m_macroEnumNamesRebuild, 0, 1) > 0)
                {
                    ConstructMacroEnumOrENumNamesStructure();
                }
            }

            return m_macroEnumNames.ContainsKey(_ref);
        }

        /// <summary>
        /// Same lazy rebuild as IsMacroOrEnumOrEnumField, but looks only in the macro map, so enum
        /// names return false.
        /// </summary>
        private bool IsMacro(string _ref)
        {
            lock (m_macroEnumNames)
            {
                if (Interlocked.CompareExchange(ref m_macroEnumNamesRebuild, 0, 1) > 0)
                {
                    ConstructMacroEnumOrENumNamesStructure();
                }
            }

            return m_macros.ContainsKey(_ref);
        }

        /// <summary>
        /// Clears both name sets and refills them from a snapshot of every parsed script tree.
        /// </summary>
        private void ConstructMacroEnumOrENumNamesStructure()
        {
            m_macroEnumNames.Clear();
            m_macros.Clear();
            foreach (var item in m_parsedScripts.Values.ToList())
            {
                GMLInfo theScript = item.Info;
                GatherMacrosFromGMLInfo(theScript);
            }
        }

        /// <summary>
        /// Adds enum names, entry names and macro names from one info and its nested functions;
        /// GetOrAdd keeps the first macro definition seen for a name.
        /// </summary>
        private void GatherMacrosFromGMLInfo(GMLInfo _info)
        {
            foreach (var en in _info.m_enums)
            {
                m_macroEnumNames.GetOrAdd(en.Key, en.Key);
                foreach (var en2 in en.Value.m_entries.Keys)
                {
                    m_macroEnumNames.GetOrAdd(en2, en2);
                }
            }

            foreach (var macro in _info.m_macros)
            {
                foreach (var en2 in macro.Value)
                {
                    m_macroEnumNames.GetOrAdd(en2.Key, en2.Key);
                    m_macros.GetOrAdd(en2.Key, en2.Value);
                }
            }

            foreach (GMLInfo subChild in _info.m_subFuncs)
            {
                GatherMacrosFromGMLInfo(subChild);
            }
        }

        /// <summary>
        /// True when any built-in struct has a member with this name in its common, American or
        /// British member list.
        /// </summary>
        private bool IsBuiltinStructReference(string _ref)
        {
            bool found = false;
            foreach (var item in m_structs)
            {
                if (item.Value.Members.Find(_ref) ||
                    item.Value.MembersAmerican.Find(_ref) ||
                    item.Value.MembersBritish.Find(_ref))
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// True only for names that are not built-in functions or variables, extension functions or
        /// constants, macros, enums or enum entries, or built-in struct members. Built-in constants
        /// are not excluded here; BuildReferences checks for them separately.
        /// </summary>
        private bool ValidReference(string _ref)
        {
            return !IsBuiltinFunction(_ref) && !IsExtensionFunction(_ref) && !IsBuiltinVariable(_ref) && !IsMacroOrEnumOrEnumField(_ref) && !IsBuiltinStructReference(_ref);
        }

        /// <summary>
        /// Resources are offered only when there is no member context.
        /// </summary>
        public override bool ShouldCodeCompleteOfferResources(string _context)
        {
            if (string.IsNullOrEmpty(_context))
            {
                return true;
            }

            return false;
        }

        public override bool ShouldCodeCompleteOfferScripts(string _context)
        {
            if (string.IsNullOrEmpty(_context))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when the document's source file has a stored parse whose top-level error list is
        /// empty; the path is used as given, without collapsing.
        /// </summary>
        public override bool CurrentlyCompiles(Document doc)
        {
            return m_parsedScripts.ContainsKey(doc.SourceFile) && !(m_parsedScripts[doc.SourceFile].Info.m_errors.Count > 0);
        }

        /// <summary>
        /// Called when the editor wants a fresh parse of a document. A parsed file whose resource
        /// is active is left alone; an unparsed document with a resource only has its pending parse
        /// moved up the queue; otherwise a new parse is requested with the document's
        /// DisableSyntaxError setting and the previously parsed resource, if any.
        /// </summary>
        public override void ParseSyntax(Document _doc)
        {
            if (!CodePublisher.IsActive)
            {
                return;
            }

            if (m_parsedScripts.TryGetValue(_doc.SourceFile, out var val))
            {
                ResourceBase parsedRes = val.ParseOp.Resource;
                if (parsedRes != null)
                {
                    if (parsedRes.State == ResourceState.Active)
                    {
                        return;
                    }
                }
            }
            else if (_doc.Resource != null)
            {
                FastTrackProcess(_doc.SourceFile);
                return;
            }

            SpawnTask(val?.ParseOp.Resource, _doc.SourceFile, _doc.DisableSyntaxError);
        }

        /// <summary>
        /// Looks up a function's parse tree by function name in the index filled by
        /// SetScriptGMLInfo; returns null when unknown.
        /// </summary>
        public override object GetInfoForScript(string _name)
        {
            GMLInfo info = null;
            m_parsedScriptGMLInfo.TryGetValue(_name, out info);
            return info;
        }

        /// <summary>
        /// Looks up a GMScript's ParsedScript by resource file name without extension; returns null
        /// when unknown.
        /// </summary>
        public override object GetParsedScriptResource(string _name)
        {
            ParsedScript info = null;
            m_parsedScriptResources.TryGetValue(_name, out info);
            return info;
        }

        /// <summary>
        /// Collapses the path first, so both the expanded and collapsed forms of a file name find
        /// the same entry.
        /// </summary>
        public override object GetParsedCodeInfo(string _filename)
        {
            ParsedScript info = null;
            string file = MacroExpansion.Collapse("project_dir", _filename);
            m_parsedScripts.TryGetValue(file, out info);
            return info;
        }

        /// <summary>
        /// Goes through TextEditorManager.CodeDef rather than this instance and returns -1 when no
        /// function of that name is known.
        /// </summary>
        public override int GetNumArgsForScript(string _name)
        {
            GMLInfo gmlInfo = TextEditorManager.CodeDef.GetInfoForScript(_name) as GMLInfo;
            if (gmlInfo != null)
            {
                return gmlInfo.GetNumArgumentsForScript();
            }

            return -1;
        }

        public override bool IsParsed(string _scriptFile)
        {
            return m_parsedScripts.ContainsKey(_scriptFile);
        }

        /// <summary>
        /// Returns null when the file has no parse, otherwise the regions from its tree and all
        /// nested functions, with error counts taken from their error lists.
        /// </summary>
        public override List<RegionDef> GetRegionsForScript(string _name, out int _numErrors, out int _numRegionErrors)
        {
            List<RegionDef> regions = null;
            _numErrors = 0;
            _numRegionErrors = 0;
            if (m_parsedScripts.TryGetValue(_name, out ParsedScript entry))
            {
                regions = new List<RegionDef>();
                GMLInfo gmlInfo = entry.Info;
                GetRegionsFromGMLInfo(ref _numErrors, ref _numRegionErrors, regions, gmlInfo);
            }

            return regions;
        }

        /// <summary>
        /// Only sets the dirty flag; the rebuild itself waits for Tick's conditions.
        /// </summary>
        public override void RequestBuildReferences()
        {
            m_bRequireUpdateReferences = true;
        }

        private static void GetRegionsFromGMLInfo(ref int _numErrors, ref int _numRegionErrors, List<RegionDef> _regions, GMLInfo _info)
        {
            var regions = _info.m_regions;
            if (regions != null)
            {
                foreach (GMLRegion region in regions)
                {
                    _regions.Add(new(region.Description, region.Start.m_pos.m_line - 1, region.End.m_pos.m_line - 1));
                }
            }
            
            var entries = _info.m_errors;
            if (entries != null)
            {
                _numErrors = entries.Count;
                _numRegionErrors = entries.Count(_error => _error.mRegionError);
            }

            foreach (GMLInfo subChild in _info.m_subFuncs)
            {
                GetRegionsFromGMLInfo(ref _numErrors, ref _numRegionErrors, _regions, subChild);
            }
        }
       
        /// <summary>
        /// Searches the common list first, then the American and British ones, whatever the current
        /// spelling setting, and returns the argument text or an empty string.
        /// </summary>
        public override string GetFunctionArgs(string _name)
        {
            bool found = false;
            if (m_functions.Find(_name, out var result))
            {
                found = true;
            }
            else if (m_functionsAmerican.Find(_name, out result))
            {
                found = true;
            }
            else if (m_functionsUK.Find(_name, out result))
            {
                found = true;
            }

            if (!found)
            {
                return string.Empty;
            }

            return result;
        }

        /// <summary>
        /// True when the name is in any of the three obsolete lists, whichever spelling is
        /// selected.
        /// </summary>
        public bool IsBuiltinObsoleteFunction(string _name)
        {
            bool found = false;
            if (m_obsoletes.Find(_name, out var result))
            {
                found = true;
            }
            else if (m_obsoletesAmerican.Find(_name, out result))
            {
                found = true;
            }
            else if (m_obsoletesUK.Find(_name, out result))
            {
                found = true;
            }

            return found;
        }

        public override bool IsBuiltinFunction(string _name)
        {
            bool found = false;
            if (m_functions.Find(_name, out var result))
            {
                found = true;
            }
            else if (m_functionsAmerican.Find(_name, out result))
            {
                found = true;
            }
            else if (m_functionsUK.Find(_name, out result))
            {
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Checks all three constant lists, whatever the current spelling preference.
        /// </summary>
        public override bool IsBuiltinConstant(string _name)
        {
            bool found = false;
            if (m_constants.Find(_name))
            {
                found = true;
            }
            else if (m_constantsAmerican.Find(_name))
            {
                found = true;
            }
            else if (m_constantsUK.Find(_name))
            {
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Instance variables count as built-in here, as do both spelling lists.
        /// </summary>
        public override bool IsBuiltinVariable(string _name)
        {
            bool found = false;
            if (m_variables.Find(_name) || m_variableInstance.Find(_name))
            {
                found = true;
            }
            else if (m_variablesAmerican.Find(_name))
            {
                found = true;
            }
            else if (m_variablesUK.Find(_name))
            {
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Finds where a user function is defined. Without a file name, the first file in
        /// m_functionsUser whose signatures contain the name and whose resource matches
        /// _contextRes, when given, wins; with a file name, that collapsed key is used directly.
        /// Only direct children of the file's top level are searched for the position, so the
        /// resource can be returned with line and column still -1. Returns null when the name is
        /// empty or nothing matches.
        /// </summary>
        public override ResourceBase FindUserFunction(string fnName, ref string _filename, out int line, out int column, out string dndHash, ResourceBase _contextRes = null)
        {
            line = column = -1;
            dndHash = null;
            if (!string.IsNullOrEmpty(fnName))
            {
                if (string.IsNullOrEmpty(_filename))
                {
                    foreach (var item in m_functionsUser)
                    {
                        // Get common list of references from all entries of that file's contents
                        if (item.Value.Find(fnName))
                        {
                            string filename = item.Key;
                            //NOTE: A file track (and hence m_functions) can find a function referenced in a text edit track,
                            //which is not exposed to our container and thus we can't navigate to it from the code outline.
                            if (m_parsedScripts.TryGetValue(filename, out var val))
                            {
                                List<GMLInfo> subs = val.Info.m_subFuncs;
                                if (_contextRes == null || val.ParseOp.Resource == _contextRes)
                                {
                                    var func = subs.Find(_info => _info.m_name == fnName);
                                    if (func != null)
                                    {
                                        line = func.m_root.m_pos.m_line;
                                        column = func.m_root.m_pos.m_column;
                                        dndHash = SolbeTec.DnD.DnDManager.FindFunctionDndHash(fnName, val.Info);
                                    }

                                    // The file name is written back only when the caller passed an
                                    // empty string rather than null.
                                    if (_filename != null)
                                    {
                                        _filename = val.ParseOp.Filename;
                                    }

                                    return val.ParseOp.Resource;
                                }
                            }
                        }
                    }
                }
                else if (m_parsedScripts.TryGetValue(_filename, out var val))
                {
                    List<GMLInfo> subs = val.Info.m_subFuncs;
                    var func = subs.Find(_info => _info.m_name == fnName);
                    if (func != null)
                    {
                        line = func.m_root.m_pos.m_line;
                        column = func.m_root.m_pos.m_column;
                        dndHash = SolbeTec.DnD.DnDManager.FindFunctionDndHash(fnName, val.Info);
                    }

                    return val.ParseOp.Resource;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the live dictionary, so callers see later updates.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, FunctionSet>> GetUserFunctions()
        {
            return m_functionsUser;
        }

        /// <summary>
        /// Appends one line for every built-in function, constant or variable defined in _new but
        /// unknown to _old, across all three spelling lists. Functions and variables are written as
        /// name followed directly by their stored text, for example "function foo(a)"; constants as
        /// "constant NAME".
        /// </summary>
        public static void GetDifferences(StringBuilder _sb, GMLDef _new, GMLDef _old)
        {
            foreach (KeyValuePair<string, string> func in _new.m_functions.m_functions)
            {
                if (!_old.IsBuiltinFunction(func.Key))
                {
                    _sb.AppendFormat("function {0}{1}", func.Key, func.Value);
                    _sb.AppendLine();
                }
            }

            foreach (KeyValuePair<string, string> func in _new.m_functionsAmerican.m_functions)
            {
                if (!_old.IsBuiltinFunction(func.Key))
                {
                    _sb.AppendFormat("function {0}{1}", func.Key, func.Value);
                    _sb.AppendLine();
                }
            }

            foreach (KeyValuePair<string, string> func in _new.m_functionsUK.m_functions)
            {
                if (!_old.IsBuiltinFunction(func.Key))
                {
                    _sb.AppendFormat("function {0}{1}", func.Key, func.Value);
                    _sb.AppendLine();
                }
            }

            foreach (string func in _new.m_constants.m_symbols)
            {
                if (!_old.IsBuiltinConstant(func))
                {
                    _sb.AppendFormat("constant {0}", func);
                    _sb.AppendLine();
                }
            }

            foreach (string func in _new.m_constantsAmerican.m_symbols)
            {
                if (!_old.IsBuiltinConstant(func))
                {
                    _sb.AppendFormat("constant {0}", func);
                    _sb.AppendLine();
                }
            }

            foreach (string func in _new.m_constantsUK.m_symbols)
            {
                if (!_old.IsBuiltinConstant(func))
                {
                    _sb.AppendFormat("constant {0}", func);
                    _sb.AppendLine();
                }
            }

            foreach (KeyValuePair<string, string> func in _new.m_variables.m_functions)
            {
                if (!_old.IsBuiltinVariable(func.Key))
                {
                    _sb.AppendFormat("var {0}{1}", func.Key, func.Value);
                    _sb.AppendLine();
                }
            }

            foreach (KeyValuePair<string, string> func in _new.m_variablesAmerican.m_functions)
            {
                if (!_old.IsBuiltinVariable(func.Key))
                {
                    _sb.AppendFormat("var {0}{1}", func.Key, func.Value);
                    _sb.AppendLine();
                }
            }

            foreach (KeyValuePair<string, string> func in _new.m_variablesUK.m_functions)
            {
                if (!_old.IsBuiltinVariable(func.Key))
                {
                    _sb.AppendFormat("var {0}{1}", func.Key, func.Value);
                    _sb.AppendLine();
                }
            }
        }

        /// <summary>
        /// Decides how a word is coloured. Without a context, built-in keywords, constants,
        /// functions, user and extension functions, extension constants (as macros) and built-in
        /// variables are tried in that order, then scope-aware locals in this document's own parse.
        /// Every parsed file is then checked for macros, globals and enums; in a dotted context,
        /// built-in instance variables, "global." and struct members come next. Obsolete and hidden
        /// functions follow, and anything left is a variable when some file references it, else
        /// eNone.
        /// </summary>
        public override eSymbolType GetSymbolType(string _name, string _context, Document _doc, int _indexStart, int _lineNum)
        {
            if (string.IsNullOrEmpty(_context))
            {
                string sourceFile = _doc.SourceFile;
                if (!DndParseFileMap.TryGetValue(sourceFile, out string dndpath))
                {
                    dndpath = _doc.SourceFile;
                }

                if (m_keywords.Find(_name))
                {
                    return eSymbolType.eKeyword;
                }

                if (m_constants.Find(_name))
                {
                    return eSymbolType.eConstant;
                }

                if (m_constantsAmerican.Find(_name))
                {
                    return eSymbolType.eConstant;
                }

                if (m_constantsUK.Find(_name))
                {
                    return eSymbolType.eConstant;
                }

                if (m_functions.Find(_name, out _))
                {
                    return eSymbolType.eFunction;
                }

                if (m_functionsAmerican.Find(_name, out _))
                {
                    return eSymbolType.eFunction;
                }

                if (m_functionsUK.Find(_name, out _))
                {
                    return eSymbolType.eFunction;
                }

                foreach (FunctionSet fnSet in m_functionsUser.Values)
                {
                    if (fnSet.Find(_name, out _))
                    {
                        return eSymbolType.eFunction;
                    }
                }

                var extensionList = ResourcesHelper.RetrieveResourceListByType<GMExtension>().ToList();
                for (int exts = 0; exts < extensionList.Count; exts++)
                {
                    var ext = extensionList[exts];
                    for (int files = 0; files < ext.files.Count; files++)
                    {
                        var file = ext.files[files];
                        for (int funcs = 0; funcs < file.functions.Count; funcs++)
                        {
                            if (file.functions[funcs].name == _name)
                            {
                                return eSymbolType.eFunction;
                            }
                        }

                        for (int consts = 0; consts < file.constants.Count; consts++)
                        {
                            if (file.constants[consts].name == _name)
                            {
                                return eSymbolType.eMacro;
                            }
                        }
                    }
                }

                if (m_variables.Find(_name) || m_variableInstance.Find(_name))
                {
                    return eSymbolType.eBuiltInVariable;
                }

                if (m_variablesAmerican.Find(_name))
                {
                    return eSymbolType.eBuiltInVariable;
                }

                if (m_variablesUK.Find(_name))
                {
                    return eSymbolType.eBuiltInVariable;
                }

                // eMaxTypes is the "not found" value from the helper functions.
                if (m_parsedScripts.ContainsKey(dndpath))
                {
                    var info = m_parsedScripts[dndpath].Info;
                    var symType = SymbolTypeFromGMLInfo(_name, _lineNum, info);
                    if (symType != eSymbolType.eMaxTypes)
                    {
                        return symType;
                    }
                }
            }

            bool found = false;
            string contextNoDot = _context.Replace(".", "");
            var pso = m_parsedScripts.Values.ToList();
            for (int i = 0; i < pso.Count; ++i)
            {
                var item = pso[i];
                GMLInfo gmlInfo = item.Info;
                eSymbolType symType = SymbolTypeCheckEnumsFromGMLInfo(_name, _context, contextNoDot, gmlInfo);
                if (symType != eSymbolType.eMaxTypes)
                {
                    return symType;
                }

                // Records whether any file references the name, which decides between eVariable
                // and eNone at the end.
                if (!found && gmlInfo.IsReference(_name))
                {
                    found = true;
                }
            }

            if (!string.IsNullOrEmpty(_context))
            {
                if (m_variableInstance.Find(_name))
                {
                    return eSymbolType.eBuiltInVariable;
                }

                if (_context == "global.")
                {
                    return eSymbolType.eGlobal;
                }

                foreach (StructDef structDef in m_structs.Values)
                {
                    if (structDef.Members.Find(_name))
                    {
                        return eSymbolType.eStructMember;
                    }

                    if (structDef.MembersAmerican.Find(_name))
                    {
                        return eSymbolType.eStructMember;
                    }

                    if (structDef.MembersBritish.Find(_name))
                    {
                        return eSymbolType.eStructMember;
                    }
                }
            }

            if (string.IsNullOrEmpty(_context))
            {
                if (m_obsoletes.Find(_name) || m_obsoletesUK.Find(_name) || m_obsoletesAmerican.Find(_name))
                {
                    return eSymbolType.eObsolete;
                }
            }

            if (string.IsNullOrEmpty(_context) && m_hiddenFunctions.Find(_name))
            {
                return eSymbolType.eFunction;
            }

            if (!found)
            {
                return eSymbolType.eNone;
            }

            return eSymbolType.eVariable;
        }

        /// <summary>
        /// Checks one info and then, depth first, its nested functions for the word as a macro in
        /// the group keyed by the context string, a global variable or enum name without context, a
        /// global after "global.", or an entry of the enum named by the context without dots.
        /// Returns eMaxTypes when nothing matches.
        /// </summary>
        private static eSymbolType SymbolTypeCheckEnumsFromGMLInfo(string _name, string _context, string contextNoDot, GMLInfo gli)
        {
            eSymbolType ret = eSymbolType.eMaxTypes;
            var macroDict = (Dictionary<string, GMLMacro>)null;
            GMLEnum val;

            if (gli.m_macros.TryGetValue(_context, out macroDict) && macroDict.ContainsKey(_name))
            {
                ret = eSymbolType.eMacro;
            }
            else if (string.IsNullOrEmpty(_context) && gli.m_globalVars.ContainsKey(_name))
            {
                ret = eSymbolType.eGlobal;
            }
            else if (string.IsNullOrEmpty(_context) && gli.m_enums.ContainsKey(_name))
            {
                ret = eSymbolType.eEnum;
            }
            else if (_context == "global." && gli.m_globals.ContainsKey(_name))
            {
                ret = eSymbolType.eGlobal;
            }
            else if (gli.m_enums.TryGetValue(contextNoDot, out val) && val.m_entries.ContainsKey(_name))
            {
                ret = eSymbolType.eEnumEntry;
            }

            if (ret == eSymbolType.eMaxTypes)
            {
                // recurse
                foreach (GMLInfo subChild in gli.m_subFuncs)
                {
                    ret = SymbolTypeCheckEnumsFromGMLInfo(_name, _context, contextNoDot, subChild);
                    if (ret != eSymbolType.eMaxTypes)
                    {
                        break;
                    }
                }
            }

            return ret;
        }

        private static eSymbolType SymbolTypeFromGMLInfo(string _name, int _lineNum, GMLInfo _info)
        {
            int line = _lineNum + 1;
            GMLLexer.RangeInfo rng = _info.m_rootRangeInfo;
            // On an info's first line its own name is a function, so the header of a function call
            // is coloured as one.
            if (line == rng.start.m_line) // special just for function call highlighting - usual check is below
            {
                if (_name == _info.m_name)
                {
                    return eSymbolType.eFunction;
                }
            }

            // check in the script this function is in.
            if (line >= rng.start.m_line && line <= rng.end.m_line)
            {
                // check subfuncs
                bool fFound = true;
                for (int i = 0; i < _info.m_subFuncs.Count; ++i)
                {
                    GMLInfo subFunc = _info.m_subFuncs[i];
                    rng = subFunc.m_rootRangeInfo;
                    // The check uses "greater than" for the start line, so a nested function's
                    // header line still counts as part of the enclosing scope.
                    if (line > rng.start.m_line && line <= rng.end.m_line)
                    {
                        fFound = false;
                        break;
                    }
                }

                // only check locals in an actual function or script, not a subscript, as the symbol definitions go against the string of the overall parsed code section...
                if (fFound)
                {
                    // need to check for local symbol definition reference / params too.  
                    if (_info.m_locals.ContainsKey(_name))
                    {
                        return eSymbolType.eLocal;
                    }

                    for (int i = 0; i < _info.m_args.Count; ++i)
                    {
                        if (_info.m_args[i].m_name == _name)
                        {
                            return eSymbolType.eLocal;
                        }
                    }

                    if (_info.m_statics.ContainsKey(_name))
                    {
                        return eSymbolType.eStatic;
                    }
                }
            }

            // recurse, to use the first script and all subs
            for (int i = 0; i < _info.m_subFuncs.Count; ++i)
            {
                GMLInfo subFunc = _info.m_subFuncs[i];
                rng = subFunc.m_rootRangeInfo;
                if (line >= rng.start.m_line && line <= rng.end.m_line)
                {
                    eSymbolType testRef = SymbolTypeFromGMLInfo(_name, _lineNum, subFunc);
                    if (testRef != eSymbolType.eMaxTypes)
                    {
                        return testRef;
                    }
                }
            }

            if (_name == _info.m_name)
            {
                return eSymbolType.eFunction;
            }

            // An enum entry is visible only when the enum is declared on or before this line and
            // the line lies inside the range of the enum node's parent.
            foreach (var item in _info.m_enums.Values)
            {
                if (item.m_node.m_pos.m_line <= line)
                {
                    if (item.m_node.m_pParent != null)
                    {
                        var range = item.m_node.m_pParent.GetRangeIncChildren();
                        if (range.start.m_line <= line && line <= range.end.m_line)
                        {
                            if (item.m_entries.ContainsKey(_name))
                            {
                                return eSymbolType.eEnumEntry;
                            }
                        }
                    }
                }
            }

            return eSymbolType.eMaxTypes;
        }

        public override object GetResourceForSymbol(eSymbolType _type, string _word, string _context, out string _script, out int _line, out int _column)
        {
            object ret = null;
            _line = 0;
            _column = 0;
            _script = "";
            switch (_type)
            {
                case eSymbolType.eMacro:
                    foreach (KeyValuePair<string, ParsedScript> item in m_parsedScripts)
                    {
                        ParsedScript parsed = item.Value;
                        GMLInfo gli = parsed.Info;
                        string name = item.Key;
                        if (GetResourceForMacroFromGMLInfo(_word, _context, ref _script, ref _line, ref _column, ref ret, parsed, gli, name))
                        {
                            break;
                        }
                    }

                    break;
                case eSymbolType.eEnum:
                    foreach (KeyValuePair<string, ParsedScript> item in m_parsedScripts)
                    {
                        ParsedScript parsed = item.Value;
                        GMLInfo gli = parsed.Info;
                        string name = item.Key;
                        if (GetResourceForEnumFromGMLInfo(_word, _context, ref _script, ref _line, ref _column, ref ret, name, parsed, gli))
                        {
                            break;
                        }
                    }

                    break;
                case eSymbolType.eEnumEntry:
                    string contextNoDot = _context.Replace(".", "");
                    foreach (KeyValuePair<string, ParsedScript> item in m_parsedScripts)
                    {
                        ParsedScript parsed = item.Value;
                        GMLInfo gli = parsed.Info;
                        string name = item.Key;
                        if (GetResourceForEnumEntryFromGMLInfo(_word, ref _script, ref _line, ref _column, ref ret, contextNoDot, parsed, gli, name))
                        {
                            break;
                        }
                    }

                    break;
            }

            return ret;
        }

        /// <summary>
        /// Matches the word as an entry of the enum named by the context without dots, in this info
        /// or the first nested function that has it.
        /// </summary>
        private static bool GetResourceForEnumEntryFromGMLInfo(string _word, ref string _script, ref int _line, ref int _column, ref object _ret,
                                                               string _contextNoDot, ParsedScript _parsedScript, GMLInfo _gli, string _name)
        {
            bool foundSomething = false;
            if (_gli.m_enums.TryGetValue(_contextNoDot, out var val) && val.m_entries.TryGetValue(_word, out var node))
            {
                _line = node.m_pos.m_line;
                _column = node.m_pos.m_column;
                _ret = _parsedScript.ParseOp.Resource;
                _script = _name;
                foundSomething = true;
            }

            if (!foundSomething)
            {
                // recurse
                foreach (GMLInfo subChild in _gli.m_subFuncs)
                {
                    foundSomething = GetResourceForEnumEntryFromGMLInfo(_word, ref _script, ref _line, ref _column, ref _ret, _contextNoDot, _parsedScript, subChild, _name);
                    if (foundSomething)
                    {
                        break;
                    }
                }
            }

            return foundSomething;
        }

        /// <summary>
        /// Matches an enum name only when there is no context; the position is that of the enum's
        /// node.
        /// </summary>
        private static bool GetResourceForEnumFromGMLInfo(string _word, string _context, ref string _script, ref int _line, ref int _column, ref object _ret, string _name,
                                                          ParsedScript _parsedScript, GMLInfo _gli)
        {
            bool foundSomething = false;
            if (string.IsNullOrEmpty(_context) && _gli.m_enums.TryGetValue(_word, out GMLEnum val))
            {
                YYGMLAstNode node = val.m_node;
                _line = node.m_pos.m_line;
                _column = node.m_pos.m_column;
                _ret = _parsedScript.ParseOp.Resource;
                _script = _name;
                foundSomething = true;
            }

            if (!foundSomething)
            {
                // recurse
                foreach (GMLInfo subChild in _gli.m_subFuncs)
                {
                    foundSomething = GetResourceForEnumFromGMLInfo(_word, _context, ref _script, ref _line, ref _column, ref _ret, _name, _parsedScript, subChild);
                    if (foundSomething)
                    {
                        break;
                    }
                }
            }

            return foundSomething;
        }

        /// <summary>
        /// Matches the word in the macro group keyed by the context; the position reported is that
        /// of the macro node's first child.
        /// </summary>
        private static bool GetResourceForMacroFromGMLInfo(string _word, string _context, ref string _script, ref int _line, ref int _column, ref object _ret,
                                                           ParsedScript _parsedScript, GMLInfo _gli, string _name)
        {
            GMLMacro val = null;
            Dictionary<string, GMLMacro> outerVal = null;
            bool foundSomething = false;
            if (_gli.m_macros.TryGetValue(_context, out outerVal) && outerVal.TryGetValue(_word, out val))
            {
                YYGMLAstNode node = val.Macro.m_pChild;
                _line = node.m_pos.m_line;
                _column = node.m_pos.m_column;
                _ret = _parsedScript.ParseOp.Resource;
                _script = _name;
                foundSomething = true;
            }

            if (!foundSomething)
            {
                // recurse
                foreach (GMLInfo subChild in _gli.m_subFuncs)
                {
                    foundSomething = GetResourceForMacroFromGMLInfo(_word, _context, ref _script, ref _line, ref _column, ref _ret, _parsedScript, subChild, _name);
                    if (foundSomething)
                    {
                        break;
                    }
                }
            }

            return foundSomething;
        }

        /// <summary>
        /// Drops all queued work and parse results. Pending requests are cleared after the queue,
        /// so a parse that still completes is discarded by ScriptFileProcessed. UpdateFunctionList
        /// runs after user functions are cleared so project functions stop being offered.
        /// </summary>
        public override void CloseProject()
        {
            if (m_asyncQueue != null)
            {
                m_asyncQueue.Clear();
            }

            lock (m_processingRequests)
            {
                m_processingRequests.Clear();
            }

            if (m_parsedScripts != null)
            {
                m_parsedScripts.Clear();
            }

            if (m_parsedScriptResources != null)
            {
                m_parsedScriptResources.Clear();
            }

            if (m_parsedScriptGMLInfo != null)
            {
                m_parsedScriptGMLInfo.Clear();
            }

            if (m_functionsUser != null)
            {
                m_functionsUser.Clear();
            }

            UpdateFunctionList();
            // The reference map exists only after a build has run, hence the null check.
            m_referencesGlobal?.Clear();
            m_macroEnumNames.Clear();
            m_macros.Clear();
        } //CloseProject

        /// <summary>
        /// One queued parse of one file. Execute reads and parses on a worker thread and keeps the
        /// contents and tree, and ResultOperation passes them to the callback once the queue
        /// dispatches the request. Requests compare by Priority.
        /// </summary>
        public class ParseGMLOperation : IAsyncRequest, IComparable<IAsyncRequest>, IDisposable
        {
            public int Priority { get; set; }

            private readonly ResourceBase m_resource;
            private string m_filename;
            /// <summary>
            /// Created in Execute, so RealFilename is empty until the parse has run.
            /// </summary>
            private StringRef m_realFileNameRef;
            private string m_contents;
            private GenerationComplete m_callback;
            private GMLInfo m_root;
            public string Filename
            {
                get
                {
                    return m_filename;
                }
            }

            public string RealFilename
            {
                get
                {
                    return m_realFileNameRef?.m_string ?? string.Empty;
                }
            }

            public StringRef RealFilenameRef
            {
                get
                {
                    return m_realFileNameRef;
                }
            }

            public string Contents
            {
                get
                {
                    return m_contents;
                }
            }

            public ResourceBase Resource
            {
                get
                {
                    return m_resource;
                }
            }

            public bool SuppressSyntaxError { get; private set; }

            /// <summary>
            /// Stores the new collapsed name and writes the expanded path, and the resource name
            /// when given, into the existing StringRef object, so anything holding that same object
            /// sees the new names.
            /// </summary>
            public void UpdateFileName(string _filename, string _resname)
            {
                string realname = MacroExpansion.Expand(_filename);
                m_filename = _filename;
                m_realFileNameRef.m_string = realname;
                if (_resname != null)
                {
                    m_realFileNameRef.m_string2 = _resname;
                }
            }

            public ParseGMLOperation(ResourceBase _resource, string filename, GenerationComplete _callback, bool _suppressSyntaxError = false)
            {
                m_resource = _resource;
                m_filename = filename;
                m_callback = _callback;
                SuppressSyntaxError = _suppressSyntaxError;
            }

            /// <summary>
            /// Prefers the text of an open document, so unsaved edits are parsed; only when none is
            /// available and FileExists does not return -1 is the file read from disk, with wait()
            /// blocking the worker until each call finishes. A missing file is parsed as an empty
            /// string, and CodePublisher.CodeParsed is notified from the worker thread.
            /// </summary>
            public Task Execute()
            {
                var task = Task.Run(() =>
                {
                    string realname = MacroExpansion.Expand(m_filename);
                    string filecontents = DocumentHelper.GetDocumentText(m_filename);
                    if (filecontents == null && (int)FileSystem.FileExists(realname).wait() != -1)
                    {
                        FileSystem.ReadText(m_filename, (object _result, object _userData) =>
                        {
                            filecontents = (string)_result;
                        }).wait();
                    }

                    GMLParser psr = GMLParserFactory.New();
                    m_contents = filecontents;
                    m_realFileNameRef = new(realname, m_resource?.name);
                    m_root = psr.Parse(filecontents ?? string.Empty, m_realFileNameRef, "__@@YYfunc@@__", false, true, false);
                    CodePublisher.CodeParsed(m_resource, m_filename, m_root);
                });
                task.ConfigureAwait(false);
                return task;
            } //Execute

            public void ResultOperation()
            {
                // and back on the main thread
                m_callback(this, m_root);
            } //ResultOperation

            /// <summary>
            /// Orders requests by ascending Priority; any request is greater than null.
            /// </summary>
            public int CompareTo(IAsyncRequest other)
            {
                if (other == null)
                {
                    return 1;
                }

                return this.Priority.CompareTo(other.Priority);
            }

            #region IDisposable

            private bool disposed = false;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Only records that disposal happened; there is nothing else to release.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    disposed = true;
                }
            }

            ~ParseGMLOperation()
            {
                Dispose();
            }
            #endregion
        } //ParseGMLOperation

        //**********************************************************************************************************************

        #region IDisposable

        public void Dispose()
        {
            // Suppressing finalization after an explicit Dispose keeps the finalizer from running
            // it again.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the parse queue when called with disposing true; the flag makes repeated calls
        /// do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // clear managed resources
                    ((IDisposable)m_asyncQueue).Dispose();
                }

                disposed = true;
            }
        }

        ~GMLDef()
        {
            Dispose();
        }

        #endregion IDisposable
    }
}
