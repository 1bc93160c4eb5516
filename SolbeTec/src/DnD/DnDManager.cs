/*
 * Keeps the registry behind the visual action editor: action libraries loaded from JSON folders,
 * gadget types found by reflection in assemblies, open modules, and cached layout XML per
 * document. Loading a document runs text through the GML parser, then LoadFromParseInfo walks the
 * parser's doc entries and builds DnDNode trees, resolving each action name with
 * FindActionDefinition. Saving goes the other way: SaveToString exports the nodes back to text,
 * and SaveDocumentAsync writes that into the DocumentRef and re-applies breakpoints. The
 * asynchronous paths parse or serialize on a worker task, then hand the rest to WindowManager
 * events so that documents and nodes are only touched from those callbacks. Layouts live in
 * m_layoutMap, which the project-closed handler resets, and are stored next to each document in a
 * file with ".dnd" appended to its path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD.Arguments;
using SolbeTec.DnD.Definitions;
using SolbeTec.DnD.Definitions.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GMLParserLibrary;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using GMLInfo = SolbeTec.GMLParserLibrary.GMLInfo;
using GMLLexer = SolbeTec.GMLParserLibrary.GMLLexer;

namespace SolbeTec.DnD
{
    /// <summary>
    /// Drag'n'Drop manager.
    /// </summary>
    public static class DnDManager
    {
        /// <summary>
        /// Default organization.
        /// </summary>
        public const string ORGANIZATION = "EvdaRen Games";
        /// <summary>
        /// Macro key that LoadLibraries points at each library subfolder while that folder's files
        /// load, so paths expanded during the load resolve against that folder; it is removed once
        /// the scan ends.
        /// </summary>
        internal const string MACRO_LIBRARY_PATH = "dnd_manager_library_relative_path_resolver";

        /// <summary>
        /// Layout XML cached per open document; lookups compare DocumentFile, and
        /// UpdateDocumentLayout keeps at most one entry per file path.
        /// </summary>
        private static IDictionary<DocumentRef, XmlDocument> m_layoutMap = new Dictionary<DocumentRef, XmlDocument>();
        /// <summary>
        /// Per-mode library views built lazily by GetLibraries; once a mode has an entry it is
        /// returned as is.
        /// </summary>
        private static readonly IDictionary<eDnDMode, IReadOnlyCollection<DnDLibrary>> LibCache = new Dictionary<eDnDMode, IReadOnlyCollection<DnDLibrary>>();
        /// <summary>
        /// Argument gadget types keyed by "Organization.Name", filled by InstallDnD, which refuses
        /// a second type with the same key.
        /// </summary>
        internal static readonly Dictionary<string, Type> GadgetTable = new();
        private static readonly IList<DndGadgetInfo> DnDArgumentInfo = new List<DndGadgetInfo>();
        private static readonly IList<DndGadgetInfo> DnDGadgetInfo = new List<DndGadgetInfo>();

        /// <summary>
        /// Dnd library list
        /// </summary>
        private static readonly IList<DnDActionLibrary> Libraries = new List<DnDActionLibrary>();

        /// <summary>
        /// Seeded from a fresh Guid's hash so the hex hashes given to new actions vary between
        /// runs.
        /// </summary>
        private static readonly Random m_rand = new Random(Guid.NewGuid().GetHashCode());

        private static DnDFeatureFlagUi featureFlagUi = new DnDFeatureFlagUi();

        /// <summary>
        /// Modules currently registered; FindModule searches it by document path.
        /// </summary>
        private static List<IDndModule> ms_openModules = new List<IDndModule>();

        /// <summary>
        /// Initialisation function for module.
        /// </summary>
        internal static void Initialise()
        {
            // Paired with Free, which removes the same handler; calling Initialise twice would
            // register it twice.
            IDE.OnProjectClosed.DoEveryTime(IDE_OnProjectClosed);
        }

        internal static void Free()
        {
            IDE.OnProjectClosed.Remove(IDE_OnProjectClosed);
        }

        internal static void Load()
        {
            // GetCallingAssembly is the assembly of the method that called Load, so gadgets come
            // from the caller's assembly, not this one.
            InstallDnD(Assembly.GetCallingAssembly());
        }
        
        internal static string GetLibraryLayoutFolder(string _name)
        {
            // Returns the first loaded library with a matching name; null if there is none, so
            // callers must handle a missing folder.
            foreach (DnDActionLibrary library in Libraries)
                if (library.Name == _name)
                    return RalvoVel.Combine(library.Directory, "Layouts");

            return null;
        }

        public static void RegisterModule(IDndModule _module)
        {
            // Registering the same module twice is a no-op, so one UnRegisterModule call always
            // removes it.
            if (ms_openModules.Contains(_module))
                return;
            ms_openModules.Add(_module);
        }
        
        public static void UnRegisterModule(IDndModule _module)
        {
            ms_openModules.Remove(_module);
        }
        
        public static IDndModule FindModule(string _scriptPath)
        {
            IDndModule result = null;
            // Comparison ignores case, and modules with no document never match because Equals on
            // a null string returns false.
            if (!string.IsNullOrEmpty(_scriptPath))
                result = ms_openModules.FirstOrDefault(_mod => _scriptPath.Equals(_mod.Document?.DocumentFile, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        public static string GetLocalisedDisplayName(string _qualifiedName)
        {
            DnDActionDefinition _action = FindActionDefinition(_qualifiedName);
            // Unknown names fall back to a localized "unknown action" text; the lookup itself also
            // reports the failed category to the feature-flag UI.
            return _action == null ? Language.GetString("GMLVisualManager_UnknownAction") : Language.GetString(_action.DisplayName);
        }

        private static void IDE_OnProjectClosed()
        {
            // Replaced rather than cleared, so the old layouts are simply dropped when the project
            // closes.
            m_layoutMap = new Dictionary<DocumentRef, XmlDocument>();
        }

        /// <summary>
        /// Retrieve the dnd action libraries available.
        /// </summary>
        /// <returns>Available dnd action libraries.</returns>
        public static IEnumerable<DnDLibrary> GetLibraries(eDnDMode _mode)
        {
            // The read-only wrapper is cached before the loop fills ret; it is a view over ret, so
            // the cached collection ends up with every library added below.
            IList<DnDLibrary> ret = new List<DnDLibrary>();
            // A mode is built once; libraries added by a later LoadLibraries call do not show up
            // for a mode already cached.
            if (!LibCache.ContainsKey(_mode))
                LibCache[_mode] = new ReadOnlyCollection<DnDLibrary>(ret);
            else
                return LibCache[_mode];
            foreach (DnDActionLibrary library in Libraries)
            {
                if (library.Mode == _mode)
                {
                    DnDLibrary libGadget = new DnDLibrary
                    {
                        Name = library.Name
                    };
                    IList<DnDSection> retActions = new List<DnDSection>();
                    foreach (DnDActionSection cat in library.Sections.Values)
                    {
                        DnDSection section = new DnDSection
                        {
                            Name = cat.Name,
                            Library = libGadget,
                            DisplayName = cat.DisplayName,
                        };

                        IList<DnDAction> tempActions = new List<DnDAction>();
                        foreach (DnDActionDefinition action in cat.Actions.Values)
                        {
                            // Each definition is wrapped in a new DnDAction with a null second
                            // argument; these are palette entries, not actions read from a
                            // document.
                            tempActions.Add(new DnDAction(action, null));
                        }
                        section.Actions = new ReadOnlyCollection<DnDAction>(tempActions);

                        retActions.Add(section);
                    }
                    libGadget.Sections = new ReadOnlyCollection<DnDSection>(retActions);
                    ret.Add(libGadget);
                }
            }
            return LibCache[_mode];
        }
        
        public static IEnumerable<DndGadgetInfo> GetInstalledArguments()
        {
            // Read-only views over the live lists, so gadgets installed later appear in a view
            // already handed out.
            return new ReadOnlyCollection<DndGadgetInfo>(DnDArgumentInfo);
        }
        
        public static IEnumerable<DndGadgetInfo> GetInstalledGadgets()
        {
            return new ReadOnlyCollection<DndGadgetInfo>(DnDGadgetInfo);
        }
        
        public static void LoadLibraries(string _directory)
        {
            if (Directory.Exists(_directory))
            {
                // Layouts come from the root folder itself; libraries come only from its direct
                // subfolders.
                LayoutManager.LoadLayoutFolder(_directory);

                string[] virtualFolders = Directory.GetDirectories(_directory);
                foreach (string f in virtualFolders)
                {
                    // Set before any file in this subfolder loads, so macro expansion during
                    // DnDActionLibrary.Load and the patch file load can refer to this folder.
                    MacroExpansion.Add(MACRO_LIBRARY_PATH, f);

                    string[] sourceFiles = Directory.GetFiles(f, "*.json");
                    foreach (string file in sourceFiles)
                    {
                        DnDActionLibrary library = DnDActionLibrary.Load(file);
                        if (library != null)
                        {
                            // Actions hidden by feature flags are removed before the library joins
                            // the shared list, so lookups and palettes never see them.
                            library.FilterByFeatureFlags();
                            Libraries.Add(library);

                            // This is not ideal to have it hard-coded, but there's no other way right now
                            // to load the lookup language resources as far all libraries as concerned.
                            DnDLanguage.LoadLanguageLookups(RalvoVel.Combine(f, "Languages/lookup.json"));
                        }
                    }
                    // One patch file per library folder, loaded after all JSON files in it;
                    // DnDPatcher later uses it to rewrite action names, arguments and save info
                    // from documents.
                    DnDPatcher.LoadPatchFile(RalvoVel.Combine(f, "lib.patch"));
                }
            }
            // Runs even when the directory does not exist, so the key never outlives the call.
            MacroExpansion.Remove(MACRO_LIBRARY_PATH);
        }

        /// <summary>
        /// Resolves a dotted name of the form Library.Section[.SubSection...].Action. For
        /// "Lib.Sec.Act", sections is [Lib, Sec, Act]; the loop finds Sec in Lib's sections, takes
        /// Sec's actions, then looks up "Act". Several loaded libraries may share a name, and they
        /// are tried in load order.
        /// </summary>
        internal static DnDActionDefinition FindActionDefinition(string _fullyQualifiedDnDActionName)
        {
            string[] sections = _fullyQualifiedDnDActionName.Split('.');

            // Find overall library match first
            if (sections.Length < 2)
                return null;

            IList<DnDActionLibrary> matchingLibs = Libraries.Where(_l => _l.Name == sections[0]).ToList();

            if (!matchingLibs.Any())
                return null;

            DnDActionDefinition ret = null;
            
            // Holds the last section name tried, which is what gets reported to the feature-flag
            // UI when no action is found.
            string categoryFailed = "";
            
            for (int j = 0; j < matchingLibs.Count; j++)
            {
                int i = 1;
                IDictionary<string, DnDActionSection> dict = matchingLibs[j].Sections;
                DnDActionSection cat;
                categoryFailed = sections[i];
                Dictionary<string, DnDActionDefinition> actions = null;
                // Walks one section level per dotted part, stopping before the last part, which is
                // the action name. With "Lib.A.B.Act", it visits A then B, and actions ends as B's
                // actions. The assignment inside the condition records each name as it is tried.
                for (; i < sections.Length - 1 && dict.TryGetValue(categoryFailed = sections[i], out cat); i++)
                {
                    // A section without subsections gets an empty dictionary, so the next
                    // TryGetValue simply fails instead of dereferencing null.
                    dict = cat.Sections ?? new Dictionary<string, DnDActionSection>();
                    actions = cat.Actions;
                }
                // actions stays null only when the first section was not found in this library, so
                // the next library with the same name is tried; once any section matched, the
                // search stops even if the action is missing.
                if (actions != null)
                {
                    actions.TryGetValue(sections[i], out ret);
                    break;
                }
            }

            if (ret == null)
            {
                // Every failed lookup past the library check reaches the feature-flag UI,
                // including lookups made while parsing documents.
                featureFlagUi.OnFailedToLoadCategory(categoryFailed);
            }

            return ret;
        }

        public static void LoadFromDocument(DocumentRef _document, DnDLoadComplete _complete, bool _bSync = false)
        {
            // Content already in memory takes priority over the file on disk.
            if (_document.DocumentContent != null)
            {
                LoadFromMemory(_document, _complete, _bSync);
            }
            else
                LoadFromFile(_document, _complete, _bSync);
        }
        
        private static void LoadFromFile(DocumentRef _document, DnDLoadComplete _complete, bool _bSync = false)
        {
            // A script whose file does not exist yet starts from the boilerplate template; any
            // other missing document loads as an empty node list.
            if (!FileIO.CheckFileExists(_document.DocumentFile))
            {
                if (_document.Resource is GMScript script)
                {
                    _document.Update(GetBoilerPlate(script.name));
                    LoadFromMemory(_document, _complete, _bSync);
                }
                else
                {
                    _complete(new List<DnDNode>());
                }
                return;
            }

            IFileRequest ret = FileSystem.ReadText(_document.DocumentFile, (_a, _b) =>
            {
                // Forcibly disable syntax check because
                // calling Update will trigger editor reload
                bool checkback = _document.AllowSyntaxCheck;
                // Update would otherwise trigger a syntax check and editor reload on the freshly
                // read text; the previous setting is restored right after.
                _document.AllowSyntaxCheck = false;
                _document.Update(Convert.ToString(_a));
                _document.AllowSyntaxCheck = checkback;
                // Text just read from disk matches the file, so the document must not be marked as
                // edited.
                _document.ClearModified();

                LoadFromMemory(_document, _complete, _bSync);
            }, (_a, _c, _d) =>
            {
                // A failed read still completes with an empty list so callers waiting on _complete
                // are not left hanging, and the failure is logged as critical.
                _complete(new List<DnDNode>());
                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Critical, "Failed to load library " + _document.DocumentFile);
            });

            // In sync mode the call blocks until the read finishes, so _complete has run by the
            // time this method returns unless it was deferred elsewhere.
            if (_bSync)
                ret.wait();
        }

        public static string GetBoilerPlate(string _funcName)
        {
            MacroExpansion macroExpansion = new MacroExpansion();
            macroExpansion.add("funcName", _funcName);
            // Eight uppercase hex digits, zero-padded; for example Next() returning 255 gives
            // "000000FF".
            string hash = string.Format("{0:X8}", m_rand.Next());
            macroExpansion.add("hash", hash);

            // add comments now to keep the comments in script file after compiling.
            string commentStr = string.Empty;
            // The default comment is only added when the machine preference enables it; otherwise
            // the comment macro expands to an empty string.
            bool showComment = PreferencesManager.Get<bool>("machine.Script Editor.showdefaultcomment", false);
            if (showComment)
            {
                string strEditorCmt = PreferencesManager.Get<string>("machine.Script Editor.defaultcomment", false);
                if (strEditorCmt != null)
                {
                    // replace "\r\n", "\r", or "\n" with "\\r\\n"
                    string[] commentsSplit = strEditorCmt.Split(new[] { "\r\n","\r","\n" }, StringSplitOptions.RemoveEmptyEntries);
                    // Empty lines are dropped by RemoveEmptyEntries, so "a\r\n\r\nb" becomes
                    // "a$(13_10)b"; LoadFromParseInfo turns the same token back into "\n" when
                    // reading a comment.
                    commentStr = string.Join("$(13_10)", commentsSplit); // \\r\\n
                }
            }
            macroExpansion.add("comment", commentStr);

            string template = Language.GetString("GMScript_DnDBoilerPlate");
            // The template text comes from the language resources, so what a new script contains
            // depends on the active language pack's "GMScript_DnDBoilerPlate" string.
            return macroExpansion.expand(template, false);
        }
        
        /// <summary>
        /// The DnD text of a new inherited event: the language pack's template for the action that
        /// calls the parent event, given a hash of its own (as GetBoilerPlate does for scripts).
        /// </summary>
        public static string GetInheritEventDnd()
        {
            MacroExpansion macroExpansion = new MacroExpansion();
            macroExpansion.add("hash", string.Format("{0:X8}", m_rand.Next()));
            return macroExpansion.expand(Language.GetString("GMObject_DnDInheritEvent"), false);
        }

        public static string GetFuncDecl(string funcName)
        {
            // Same macro scheme as GetBoilerPlate without the comment: the function name and a
            // fresh random hash are filled into the language pack's declaration template.
            MacroExpansion macroExpansion = new MacroExpansion();
            macroExpansion.add("funcName", funcName);
            macroExpansion.add("hash", string.Format("{0:X8}", m_rand.Next()));
            string template = Language.GetString("GMScript_DnDFuncDecl");
            return macroExpansion.expand(template, false);
        }

        public static void RenameFuncDecl(GMScript script, string oldName)
        {
            if (script == null)
                return;

            // The script is renamed by now, so script.name is the new name and oldName identifies
            // the declaration to rewrite.
            string filename = script.GetFullScriptPath(null);
            string newName = script.name;

            DocumentRef docRef = DocumentRef.Get(filename);
            string fileText = docRef?.DocumentContent;
            if (string.IsNullOrEmpty(fileText))
                return;

            GMLInfo gmlInfo = GMLParserFactory.New().Parse(fileText, MacroExpansion.Expand(docRef.DocumentFile), null);
            // Only rewrites files holding exactly one function whose name is oldName; anything
            // else is left untouched.
            if (gmlInfo.m_subFuncs.Count == 1 && gmlInfo.m_subFuncs[0].m_name == oldName)
            {
                // LoadFromParseInfo calls its callback before returning, so the rewrite below
                // happens within this call.
                LoadFromParseInfo(docRef, gmlInfo, (IList<DnDNode> nodes) =>
                {
                    DnDNode node = nodes?.FirstOrDefault();
                    // Only rewritten when the first node is the library's Function action and its
                    // first argument still equals oldName.
                    if (node != null && node.QualifiedName == "EvdaRen Games.Common.Function")
                    {
                        IList<string> args = node.GetArguments();
                        string name = args?.FirstOrDefault();
                        if (!string.IsNullOrEmpty(name) && name == oldName)
                        {
                            args[0] = newName;
                            node.SetArguments(args);
                            string str = SaveToString(nodes);
                            docRef.Update(str);
                            // After the document text is replaced, this command is sent with the
                            // script so other parts of the IDE can react to the new DnD text.
                            Command.execute("update_dnd_document", script, null);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Scans doc entries as a small state machine: each DnDAction entry starts a new block, and
        /// only blocks for the Function action are examined. Within a block the hash and the
        /// funcName argument may come in either order; whichever comes second triggers the return.
        /// Returns null if no Function block names _fnName.
        /// </summary>
        internal static string FindFunctionDndHash(string _fnName, GMLInfo _gmlInfo)
        {
            bool actionBlockNowWeAreFoundIt = false;
            bool funcNameAlreadyBeenDetected = false;
            string hashFollowingOurAction = null;
            foreach (GMLLexer.YYDocEntry entry in _gmlInfo.m_docEntries)
            {
                if (entry.Type == GMLLexer.EDocTypes.DnDAction)
                {
                    // Every action entry resets both the hash and the name match, so values never
                    // carry over from one action block to the next.
                    actionBlockNowWeAreFoundIt = entry.Value == "EvdaRen Games.Common.Function";
                    hashFollowingOurAction = null;
                    funcNameAlreadyBeenDetected = false;
                }
                else if (actionBlockNowWeAreFoundIt)
                {
                    if (entry.Type == GMLLexer.EDocTypes.DnDHash)
                    {
                        hashFollowingOurAction = entry.Value;
                        if (funcNameAlreadyBeenDetected)
                            return hashFollowingOurAction;
                    }
                    else if (entry.Type == GMLLexer.EDocTypes.DnDArgument)
                    {
                        string argumentValue = RemoveQuotation(entry.Value);
                        // Arguments are stored as name and value in quotes separated by a
                        // quote-space-quote. For the entry "funcName" "foo", RemoveQuotation gives
                        // funcName" "foo, the separator is at index 8, the name is funcName and
                        // the data is foo.
                        int indexOfInnerQuotationMarks = argumentValue.IndexOf("\" \"", StringComparison.Ordinal);
                        if (-1 < indexOfInnerQuotationMarks)
                        {
                            string argumentName = argumentValue.Substring(0, indexOfInnerQuotationMarks);
                            // The +3 skips the separator's three characters along with the name.
                            string argumentData = argumentValue.Remove(0, argumentName.Length+3);
                            if (argumentName == "funcName" && argumentData == _fnName)
                            {
                                funcNameAlreadyBeenDetected = true;
                                if (hashFollowingOurAction != null)
                                    return hashFollowingOurAction;
                            }
                        }
                    }
                }
            }

            return null;
        }

        public static void ParseFromText(string _fileText, string _filename, DnDLoadComplete _complete)
        {
            // Empty text completes at once with an empty list, without using the worker task or
            // the window manager.
            if (string.IsNullOrEmpty(_fileText))
            {
                _complete(new List<DnDNode>());
                return;
            }

            // Parsing runs on a thread-pool task; building nodes is deferred to the window
            // manager's next pre-process pass.
            Task.Run(() =>
            {
                GMLParser parser = GMLParserFactory.New();
                GMLInfo info = parser.Parse(_fileText, MacroExpansion.Expand(_filename), null);

                WindowManager.OnPreProcess.DoOnce((TimeSpan _dt) =>
                {
                    // Node events are suppressed while these detached nodes are built.
                    // LoadFromParseInfo calls back synchronously, so the flag is restored before
                    // _complete runs.
                    DnDNode.SuppressNodeEvents = true;
                    // No document is passed, so FinishLoadNode creates every node as read-only.
                    LoadFromParseInfo(null, info, delegate(IList<DnDNode> nodes)
                    {
                        DnDNode.SuppressNodeEvents = false;
                        _complete(nodes);
                    });
                });
            });
        }

        private static void LoadFromMemory(DocumentRef _document, DnDLoadComplete _complete, bool _bSync)
        {
            if (string.IsNullOrEmpty(_document.DocumentContent))
            {
                // Empty script documents are filled with the boilerplate and parsed; other empty
                // documents complete with no nodes.
                if (_document.Resource is GMScript script)
                    _document.Update(GetBoilerPlate(script.name));
                else
                {
                    _complete(new List<DnDNode>());
                    return;
                }
            }

            if (!_bSync)
            {
                // Asynchronous path spans three steps: parse on a worker task, build nodes on the
                // next pre-process pass, then call _complete after the next layout pass.
                Task.Run(() =>
                {
                    GMLParser parser = GMLParserFactory.New();
                    GMLInfo info = parser.Parse(_document.DocumentContent, MacroExpansion.Expand(_document.DocumentFile), null);

                    WindowManager.OnPreProcess.DoOnce((TimeSpan _dt) =>
                    {
                        LoadFromParseInfo(_document, info, delegate(IList<DnDNode> nodes)
                        {
                            WindowManager.OnPostLayout.DoOnce(() =>
                            {
                                _complete(nodes);
                            });
                        });
                    });
                });
            }
            else
            {
                // Sync path runs parsing, node building and the callback on the calling thread
                // before returning.
                GMLParser parser = GMLParserFactory.New();
                GMLInfo info = parser.Parse(_document.DocumentContent, MacroExpansion.Expand(_document.DocumentFile), null);
                LoadFromParseInfo(_document, info, (nodes) =>
                {
                    _complete(nodes);
                });
            }
        }

        /// <summary>
        /// Collects entries depth first: a function's own entries come before those of its
        /// sub-functions, which LoadFromParseInfo relies on to see actions in file order.
        /// </summary>
        private static void GetAllDocEntriesRecursive(GMLInfo _info, ref List<GMLLexer.YYDocEntry> _entries)
        {
            _entries.AddRange(_info.m_docEntries);
            foreach (GMLInfo subInfo in _info.m_subFuncs)
                GetAllDocEntriesRecursive(subInfo, ref _entries);
        }

        /// <summary>
        /// Rebuilds the node list from parsed doc entries. current is the action being filled in;
        /// entries of other types apply to it until the next DnDAction entry. Hashes map to actions
        /// read so far, so a DnDParent entry can attach the current action as a child of an earlier
        /// one; such child actions never become top-level nodes. currentSave gathers save-info
        /// pairs for the current action.
        /// </summary>
        private static void LoadFromParseInfo(DocumentRef _document, GMLInfo _info, DnDLoadComplete _complete)
        {
            DnDAction current = null;
            bool bisSubAction = false;
            IDictionary<string, string> currentSave = null;
            IDictionary<string, DnDAction> actionHashTable = new Dictionary<string, DnDAction>();

            IList<DnDNode> ret = new List<DnDNode>();
            
            // Traverse all docentries depth first
            List<GMLLexer.YYDocEntry> _entries = new List<GMLLexer.YYDocEntry>();
            GetAllDocEntriesRecursive(_info, ref _entries);

            foreach (GMLLexer.YYDocEntry entry in _entries)
            {
                if (entry == null)
                {
                    SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Default, "Drag and Drop parser entry null");
                    // A null entry is logged, breaks into an attached debugger, then is skipped so
                    // the rest of the file still loads.
                    YYDebug.BreakDebugger();
                    continue;
                }
                
                switch (entry.Type)
                {
                    case GMLLexer.EDocTypes.DnDAction:
                    {
                        // add current to ret and create new current
                        if (null != current && !bisSubAction)
                        {
                            FinishLoadNode(_document, ret, current, currentSave);
                            // The line number recorded is where the next action begins, set after
                            // the node is created from this action.
                            current.LineNumber = entry.RI.start.m_line;
                            current = null;
                        }
                        bisSubAction = false;

                        // Names are patched first so renamed or moved actions from older files
                        // still resolve.
                        string patchedActionName = DnDPatcher.PatchActionName(entry.Value);
                        DnDActionDefinition act = FindActionDefinition(patchedActionName);
                        // When no definition matches, no new action is started and the action's
                        // following entries are not read into a new node.
                        if (null == act)
                            break;
                        current = new DnDAction(act);
                        currentSave = new Dictionary<string, string>();
                    }
                        break;
                    case GMLLexer.EDocTypes.DnDInput:
                    {
                        int inputCount;
                        if (null != current && int.TryParse(entry.Value, out inputCount))
                        {
                            current.VariableInputCount = inputCount;
                        }
                    }
                        break;
                    case GMLLexer.EDocTypes.DnDVersion:
                    {
                        double version = 0;
                        // Parsed with the invariant culture so a version such as "1.1" reads the
                        // same whatever the machine's locale.
                        if (null != current && double.TryParse(entry.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out version))
                        {
                            current.Version = version;
                        }
                    }
                        break;
                    case GMLLexer.EDocTypes.DnDHash:
                    {
                        if (null != current)
                        {
                            current.Hash = entry.Value;
                            // A duplicate hash is logged and breaks into the debugger; the first
                            // action keeps the hash, so DnDParent entries resolve to it.
                            if (actionHashTable.ContainsKey(current.Hash))
                            {
                                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Default, "Encountered DnD action with same hash");
                                YYDebug.BreakDebugger();
                            }
                            else
                                actionHashTable[current.Hash] = current;
                        }
                    }
                        break;
                    case GMLLexer.EDocTypes.DnDBreakpoint:
                    {
                        if (null != current)
                        {
                            // Only the exact value "1" enables the flag; any other value clears
                            // it.
                            current.HasBreakpoint = (entry.Value == "1");
                        }
                    }
                        break;
                    case GMLLexer.EDocTypes.DnDDisabled:
                    {
                        if (null != current)
                        {
                            current.DisableOutput = (entry.Value == "1");
                        }
                    }
                        break;
                    case GMLLexer.EDocTypes.DnDArgument:
                    {
                        if (current != null)
                        {
                            Tuple<string, string> kv = DnDPatcher.PatchArgument(current, entry.Value);
                            // A patched argument with a name goes into the named arguments;
                            // without one, the value is kept in the deprecated positional list.
                            if (null != kv.Item1)
                                current.Arguments.Add(kv.Item1, kv.Item2);
                            else
                                current.Arguments_Deprecated.Add(kv.Item2);
                        }
                    }
                        break;
                    case GMLLexer.EDocTypes.DnDSaveInfo:
                    {
                        if (null != current)
                        {
                            Tuple<string, string> kv = DnDPatcher.PatchSaveInfo(current, entry.Value);
                            // With a nonzero version, save info is keyed by its name; with version
                            // 0 it is keyed by position instead, "0", "1", "2" and so on.
                            if (current.Version != 0)
                                currentSave.Add(kv.Item1, kv.Item2);
                            else
                                currentSave.Add(currentSave.Count.ToString(), kv.Item2);
                        }
                    }
                        break;
                    case GMLLexer.EDocTypes.DnDParent:
                    {
                        if (null != current)
                        {
                            string hash = entry.Value;
                            DnDAction parentAct;
                            // The parent must have appeared earlier with its hash already read; an
                            // unknown hash leaves the action top-level.
                            if (actionHashTable.TryGetValue(hash, out parentAct) && null != parentAct)
                            {
                                parentAct.ChildActions.Add(current);
                                bisSubAction = true;
                            }
                        }
                    }
                        break;
                    // Both apply-to and group entries set the same ApplyTo target.
                    case GMLLexer.EDocTypes.DnDApplyTo:
                    case GMLLexer.EDocTypes.DnDGroup:
                    {
                        if (null != current)
                        {
                            string expr = RemoveQuotation(entry.Value);

                            // Attempt to resolve to a resource if possible
                            string resLookup = null;
                            // A value in braces such as {obj_player} names a resource: obj_player
                            // is looked up and kept as the resource if found, otherwise as an
                            // expression; any other value is stored as an expression with its
                            // quotes removed.
                            if (entry.Value.StartsWith("{") && entry.Value.EndsWith("}"))
                                resLookup = entry.Value.Substring(1, entry.Value.Length - 2);

                            if (!string.IsNullOrEmpty(resLookup))
                            {
                                ResourceBase target = ResourcesHelper.RetrieveResourceByName(resLookup);
                                if (null != target)
                                    current.ApplyTo.Resource = target;
                                else
                                    current.ApplyTo.Expression = resLookup;
                            }
                            else
                                current.ApplyTo.Expression = expr;
                                
                        }
                    }
                        break;

                    case GMLLexer.EDocTypes.DnDComment:
                        if (current != null)
                            current.Comment = entry.Value.Replace("$(13_10)", "\n");
                        break;
                    default:
                        break;
                }
            }

            // The last top-level action has no following action entry to finish it, so it is
            // finished here with the end line of the parsed range.
            if (null != current && !bisSubAction)
            {
                current.LineNumber = _info.m_rootRangeInfo.end.m_line;
                FinishLoadNode(_document, ret, current, currentSave);
            }

            // Perform any post node patching now

            foreach (DnDNode node in ret)
                node.PostLoadPatch();

            // The feature-flag UI is only told about loads tied to a document with a file path.
            if (_document?.DocumentFile != null)
                featureFlagUi.OnTabOpeningCompleted(_document.DocumentFile);

            // Called synchronously from this method, which LoadFromMemory and ParseFromText both
            // depend on.
            _complete(ret);
        }

        /// <summary>
        /// Strips one leading and one trailing double quote when present: "abc" becomes abc, and an
        /// unquoted abc stays abc.
        /// </summary>
        internal static string RemoveQuotation(string _value)
        {
            int beginQuot = _value.StartsWith("\"") ? 1 : 0;
            if (_value.EndsWith("\""))
                return _value.Substring(beginQuot, _value.Length - beginQuot - 1);
            else
                return _value.Substring(beginQuot, _value.Length - beginQuot);

        }

        private static void FinishLoadNode(DocumentRef _document, ICollection<DnDNode> _ret, DnDAction _current, IDictionary<string, string> _saveInfo)
        {
            // A node without a document is always created read-only.
            DnDNode node = new DnDNode(_current, _document, _document?.IsReadOnly ?? true);
            foreach (KeyValuePair<string, string> arg in _current.Arguments)
            {
                // Save info that duplicates a named argument is dropped, so only extra data
                // reaches LoadSupplementarySaveInfo.
                if (_saveInfo.ContainsKey(arg.Key))
                    _saveInfo.Remove(arg.Key);
            }

            node.LoadSupplementarySaveInfo(_saveInfo);

            _ret.Add(node);
        }
        
        public static void SaveDocumentAsync(IEnumerable<DnDNode> _nodes, DocumentRef _document, Action<string> _onComplete, eDnDConversionFlags _flag = eDnDConversionFlags.None, bool _bSync = false)
        {
            // The nodes are copied into a list on the calling thread, so the worker task never
            // enumerates the caller's sequence.
            IList<DnDNode> nodesList = _nodes.ToList();
            if (!_bSync)
            {
                Task.Run(() =>
                {
                    // Serialization runs on a worker task; the document work is deferred to the
                    // next post-input pass of the window manager.
                    string save = SaveToString(nodesList, _flag);
                    WindowManager.OnPostInput.DoOnce(() =>
                    {
                        if (_document != null)
                        {
                            // Breakpoints for the document are cleared first, then re-set from the
                            // nodes, so removed nodes lose their breakpoints.
                            Command.execute("delete_breakpoints_file", _document.Resource, _document.Subresource);

                            string filename = _document.DocumentFile;
                            ResourceBase resource = _document.Resource;
                            ResourceBase fork = _document.Subresource;
                            foreach (DnDNode node in nodesList)
                            {
                                SetDocumentBreakpoints(node, filename, resource, fork);
                            }

                            _document.Update(save);
                            // The async path also tells the code editor the file changed, passing
                            // the new content.
                            Command.execute("ce_notify_filesystem_changed", _document.DocumentFile, _document.DocumentContent, true);
                        }

                        // _onComplete receives the saved text even when no document was given,
                        // which ConvertDocument relies on.
                        _onComplete?.Invoke(save);
                    });
                });
            }
            else
            {
                // Same steps as the async branch, run on the calling thread with no file-system
                // notification.
                string save = SaveToString(nodesList, _flag);
                if (_document != null)
                {
                    Command.execute("delete_breakpoints_file", _document.Resource, _document.Subresource);

                    string filename = _document.DocumentFile;
                    ResourceBase resource = _document.Resource;
                    ResourceBase fork = _document.Subresource;
                    foreach (DnDNode node in nodesList)
                    {
                        SetDocumentBreakpoints(node, filename, resource, fork);
                    }

                    _document.Update(save);
                }

                _onComplete?.Invoke(save);
            }
        }

        public static string SaveToString(IEnumerable<DnDNode> _nodes, eDnDConversionFlags _flag = eDnDConversionFlags.None)
        {
            DnDNode[] nodeArray = _nodes.ToArray();
            // Starts the builder with a capacity of 200; it is expected to grow with larger
            // documents.
            LineStringBuilder _sb = new LineStringBuilder(200);

            // Preview output gets a localized header line and a blank line before the code.
            if (_flag == eDnDConversionFlags.ToPreview)
            {
                _sb.AppendLine("// GameMaker Language " + Language.GetString("GMLVisualModule_LivePreview_Text"));
                _sb.AppendLine(null);
            }

            // Whether disabled nodes are exported as comments depends on a preference chosen by
            // the flag; for any other flag they are not.
            bool bConvertDisabledNode = false;
            if (_flag == eDnDConversionFlags.ToCleanScript)
                bConvertDisabledNode = PreferencesManager.Get<bool>("cloud.Languages.GMLVisual.ConvertCommentDisabledNode", false);
            else if (_flag == eDnDConversionFlags.ToPreview)
                bConvertDisabledNode = PreferencesManager.Get<bool>("cloud.Languages.GMLVisual.PreviewCommentDisabledNode", false);

            for (int i = 0; i < nodeArray.Length; ++i)
            {
                DnDNode node = nodeArray[i];
                // Set before export so each action can refer back to the node that owns it.
                node.Action.OwnerNode = node;
                node.Action.Export(_sb, _flag, false, "gml", null, node.Comment, bConvertDisabledNode);
            }
            // Trailing whitespace is trimmed so the text does not end with blank lines.
            return _sb.ToString().TrimEnd();
        }

        private static IFileRequest SaveToFile(string _filename, string _content)
        {
            return FileSystem.WriteText(_filename, _content, null, null);
        }

        private static void SetDocumentBreakpoints(DnDNode _node, string _filename, ResourceBase _resource, ResourceBase _subresource)
        {
            // Uses the line number stored on the action when the document was loaded.
            if (_node.HasBreakpoint)
            {
                Command.execute("set_breakpoint", _filename, _resource, _subresource, _node.Action.LineNumber);
            }

            // Recurses through child nodes so nested actions keep their breakpoints too.
            foreach (DnDNode childNode in _node.Children)
            {
                SetDocumentBreakpoints(childNode, _filename, _resource, _subresource);
            }
        }

        /// <summary>
        /// Converts a DnD document to text for the given flag. With _deleteFiles, the cached layout
        /// and the .dnd layout file are dropped and the result is written back to _filename. With
        /// _dontSave, the text only goes to _onComplete.
        /// </summary>
        public static void ConvertDocument(string _filename, eDnDConversionFlags _flag, Action<String> _onComplete = null, bool _deleteFiles = true, bool _dontSave = false, bool _bSync = false)
        {
            if (_deleteFiles)
            {
                DocumentRef doc = m_layoutMap.Keys.FirstOrDefault(_d => _d.DocumentFile == _filename);
                if (doc != null)
                    InvalidateDocumentLayout(doc);

                // Associated layout files are deleted through a source-control action so the
                // deletions are recorded as one operation.
                if (GetAssociatedFiles(_filename, null).Any())
                {
                    SourceControlAction deleteAction = new SourceControlAction("DnDManager - Convert Document", null);
                    foreach (KeyValuePair<string, string> file in GetAssociatedFiles(_filename, null))
                        deleteAction.DeleteFile(file.Key);
                    deleteAction.End();
                }
            }

            bool destroy = false;
            // A reference created here is only for this conversion and is removed in each
            // completion path.
            DocumentRef docRef = DocumentRef.Get(_filename);
            if (docRef == null)
            {
                docRef = DocumentRef.Create(_filename, null, null);
                destroy = true;
            }

            LoadFromDocument(docRef, delegate(IList<DnDNode> nodes)
            {
                if (_dontSave)
                {
                    string str = SaveToString(nodes, _flag);
                    if (destroy) docRef.RemoveThisReference();
                    if (_onComplete != null)
                        _onComplete.Invoke(str);
                }
                else
                {
                    // A null document means SaveDocumentAsync only produces the text; it does not
                    // update a document or set breakpoints.
                    SaveDocumentAsync(nodes, null, delegate(string _text)
                    {
                        if (destroy) docRef.RemoveThisReference();

                        if (_deleteFiles)
                        {
                            IFileRequest req = SaveToFile(_filename, _text);
                            if (req != null)
                            {
                                // _onComplete gets the text whether the write succeeds or fails.
                                req.done((FileOpCompleteCallback)((_a, _b) => _onComplete?.Invoke(_text)), (FileOpErrorCallback)((_a, _b, _c) =>_onComplete?.Invoke(_text)));

                                if (_bSync)
                                    req.wait();
                            }
                        }
                        else
                        {
                            if (_onComplete != null)
                                _onComplete.Invoke(_text);
                        }
                    }, _flag, _bSync);
                }
            }, _bSync);
        }

        public static void InstallDnD(Assembly _assembly)
        {
            if (_assembly == null)
            {
                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Critical, "DnD: Cannot install gadgets from null assembly.");
                return;
            }
            
            SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Critical, "DnD: Installing gadgets from " + _assembly.GetName().Name);

            // Only concrete gadget classes are wanted, so the open generic DnDGadget<> is
            // excluded; a type without a usable public parameterless constructor throws in
            // CreateInstance and is logged by the catch.
            IEnumerable<TypeInfo> typeInfoEnum = _assembly.DefinedTypes.Where(_typeInfo => _typeInfo.IsClass && typeof(IDnDGadgetBase).IsAssignableFrom(_typeInfo) && _typeInfo != typeof(DnDGadget<>));

            foreach (var typeInfo in typeInfoEnum)
            {
                try
                {
                    // Each gadget is created once to read its localized name; the instance is
                    // destroyed after registration.
                    IDnDGadgetBase gadget = (IDnDGadgetBase)Activator.CreateInstance(typeInfo);
                    // Full gadgets are recorded by full type name; argument gadgets are checked
                    // next, and a type that is neither is created and destroyed without being
                    // recorded.
                    if (typeof(IDnDGadget).IsAssignableFrom(typeInfo))
                    {
                        DnDGadgetInfo.Add(new DndGadgetInfo
                        {
                            GadgetName = typeInfo.FullName,
                            Type = typeInfo,
                            LocalisedName = gadget.LocalisedGadgetName
                        });
                    }
                    else if (typeof(IDnDArgumentGadget).IsAssignableFrom(typeInfo))
                    {
                        IDnDArgumentGadget argGadget = (IDnDArgumentGadget)gadget;
                        // Argument gadgets are keyed as Organization.Name; with organization Foo
                        // and name Bar the key is "Foo.Bar".
                        string gadgetName = String.Format("{0}.{1}", argGadget.Organization, argGadget.Name);

                        if (GadgetTable.ContainsKey(gadgetName))
                        {
                            SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Critical, "DnD: Gadget name conflict on " + gadgetName + ", change gadget name.");
                            // A later type with a key already in use is logged and not registered,
                            // so the first installed type keeps the name.
                            continue;
                        }
                        else
                        {
                            GadgetTable.Add(gadgetName, typeInfo);
                            DnDArgumentInfo.Add(new DndGadgetInfo
                            {
                                GadgetName = gadgetName,
                                Type = typeInfo,
                                LocalisedName = gadget.LocalisedGadgetName
                            });
                        }
                    }
                    gadget.Destroy();
                }
                catch (Exception e)
                {
                    SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Critical, "DnD: Installing gadget failed: {0}\n{1}", typeInfo.Name, e.ToString());
                }
            }
        }

        private static string GetLayoutSavePath(string _document)
        {
            if (_document == null)
                return null;
            // The layout lives next to the document: "scripts/foo.gml" maps to
            // "scripts/foo.gml.dnd".
            return _document + ".dnd";
        }

        public static void UpdateDocumentLayout(DocumentRef _document, XmlDocument _layout)
        {
            // The close hook is only added for a document not yet in the map, so each DocumentRef
            // gets one subscription that drops its layout when it closes.
            if (!m_layoutMap.ContainsKey(_document))
                _document.DocumentClosed.DoOnce(_doc => InvalidateDocumentLayout(_doc));

            // Invalidate other cached layouts
            foreach (DocumentRef doc in m_layoutMap.Keys.Where(_d => _d.DocumentFile == _document.DocumentFile).ToList())
                InvalidateDocumentLayout(doc);

            m_layoutMap[_document] = _layout;
        }

        public static void LoadDocumentLayout(DocumentRef _document, Action<XmlDocument> _onComplete)
        {
            if (_onComplete == null)
                return;

            // On a cache miss, the layout is read from the .dnd file and cached; a missing file or
            // any error calls _onComplete with null.
            if (m_layoutMap.Count == 0 || m_layoutMap.All(_d => _d.Key.DocumentFile != _document.DocumentFile))
            {
                string _layoutPath = GetLayoutSavePath(_document.DocumentFile);
                FileSystem.FileExists(_layoutPath, delegate(object _fileResult, object _data)
                {
                    if ((FileError)_fileResult != FileError.OK)
                    {
                        _onComplete(null);
                        return;
                    }

                    FileSystem.ReadXML(_layoutPath, (_result, _userdata) =>
                    {
                        XmlDocument _dndLayout = _result as XmlDocument;
                        UpdateDocumentLayout(_document, _dndLayout);
                        _onComplete(_dndLayout);
                    }, (_a,_b,_c) => _onComplete(null));
                }, (_a, _b, _c) => _onComplete(null));
                return;
            }

            KeyValuePair<DocumentRef, XmlDocument> cacheMatch = m_layoutMap.FirstOrDefault(_d => _d.Key.DocumentFile == _document.DocumentFile);
            // On a cache hit the stored XML is returned, which can be null if null was stored.
            _onComplete(cacheMatch.Value);
        }

        public static IFileRequest LoadDocumentLayoutAsText(string _document, out string _inMemory)
        {
            _inMemory = null;
            // When nothing is cached, the caller gets a read request for the .dnd file and
            // _inMemory stays null; otherwise the cached XML text is returned and the request is
            // null.
            if (m_layoutMap.All(_d => _d.Key.DocumentFile != _document))
                return FileSystem.ReadText(GetLayoutSavePath(_document));

            _inMemory = m_layoutMap[m_layoutMap.FirstOrDefault(_d => _d.Key.DocumentFile == _document).Key].InnerXml;
            return null;
        }

        public static void InvalidateDocumentLayout(DocumentRef _document)
        {
            m_layoutMap.Remove(_document);
        }

        public static IDictionary<string, string> GetAssociatedFiles(string _currentFile, string _newFile)
        {
            // Maps each existing layout file, with macros expanded, to its layout path under
            // _newFile, or to null when there is no new name.
            IDictionary<string, string> files = new Dictionary<string, string>(1);
            if (_currentFile == null)
                return files;

            string layoutFile = GetLayoutSavePath(_currentFile);
            FileSystem.FileExists(layoutFile, delegate(object _result, object _data)
            {
                if ((FileError)_result != FileError.OK)
                    return;
                files.Add(MacroExpansion.Expand(layoutFile), string.IsNullOrEmpty(_newFile) ? null : GetLayoutSavePath(_newFile));
            }, null).wait();

            return files;
        }

        internal static IDictionary<string, object> GetSaveRequests(string _filename)
        {
            IDictionary<string, object> channelData = new Dictionary<string, object>();
            // Only cached layouts produce a save request; a cached null layout is saved as null
            // content.
            KeyValuePair<DocumentRef, XmlDocument> lastKvpWithThisFilename = m_layoutMap.FirstOrDefault(_kvp => _kvp.Key.DocumentFile == _filename);
            if (lastKvpWithThisFilename.Key != null)
            {
                string dnd_filename = GetLayoutSavePath(_filename);
                channelData.Add(dnd_filename, lastKvpWithThisFilename.Value==null ? null : lastKvpWithThisFilename.Value.OuterXml);
            }
            return channelData;
        }

        public static string GetFallbackAction(eDnDMode _mode)
        {
            // Only Default mode has a fallback action; Shading throws NotSupportedException and
            // any other mode throws ArgumentException.
            switch (_mode)
            {
                case eDnDMode.Default:
                    return "EvdaRen Games.Common.Execute_Code";
                case eDnDMode.Shading:
                    throw new NotSupportedException();
                default:
                    throw new ArgumentException("_mode");
            }
        }
    }
}
