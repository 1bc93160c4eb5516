/*
 * Runs a project-wide text search, and optionally a replace, over the code of scripts, object
 * events, timeline moments, shaders, rooms, room instances and notes. Search turns the chosen
 * categories into Result items, saves the project, then searches open non-DnD buffers at once
 * through the Driver and queues every other item for a file read. Tick, called on each window
 * process pass, drains that queue under request caps and returns the state to Idle once nothing is
 * queued or in flight. Each read is routed to a plain GML scan or to a DnD node scan, and replace
 * writes the rewritten text back to disk. All of this state is static, so only one search runs at
 * a time.
 */
using Core.CoreOS.FileAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GMLParserLibrary;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;

namespace SolbeTec.Utils
{
    public static class SearchReplace
    {
        /// <summary>
        /// Idle is the only state in which Search accepts a new request and Ready returns true.
        /// Stopping lasts until every in-flight file request has reported back, and then Tick moves
        /// the state to Idle.
        /// </summary>
        public enum eSearchState
        {
            Idle,
            Searching,
            Stopping,
        }
        /// <summary>
        /// Each value is a single bit so callers can OR them together, and SearchCategories tests
        /// every bit with a mask. NONE is the bit 1 rather than zero, so Search rejects only the
        /// exact value NONE; combined with other bits it is simply ignored.
        /// </summary>
        public enum Category
        {
            NONE = 1,
            SCRIPT = 2,
            OBJECT = 4,
            SHADER = 8,
            TIMELINE = 16,
            ROOM = 32,
            NOTES = 64,
            EXTENSION = 128,
            SEQUENCE = 256,
            // the search dialog's own category; no resource type is searched for it yet
            CONSTANTS_AND_MACROS = 512,
        }
        /// <summary>
        /// Tags the kind of code unit a Result came from. GetSearchItems sets SCRIPT, OBJECT,
        /// TIMELINE, SHADER_VERT, SHADER_FRAG, ROOM_CODE, ROOM_INST and NOTES.
        /// </summary>
        public enum ResultType
        {
            NONE = 1,
            SCRIPT = 2,
            OBJECT = 4,
            SHADER_FRAG = 8,
            SHADER_VERT = 16,
            TIMELINE = 32,
            ROOM_CODE = 64,
            ROOM_INST = 128,
            NOTES = 256,
            EXTENSION = 512,
            EXTENSION_FUNCTION = 1024,
            ROOM_INST_VAR = 2048,
        }
        /// <summary>
        /// Receives the paths written during the run. Tick clears that same list instance right
        /// after the callback returns, so a receiver that keeps it must copy it.
        /// </summary>
        public delegate void SearchResultComplete(List<string> _modifiedFiles);

        /// <summary>
        /// Can be called many times in one search, once for each file or buffer that produced hits,
        /// each time with that unit's batch.
        /// </summary>
        public delegate void SearchResultHit(List<Result> _results);

        public delegate void SearchStateChanged(eSearchState _newState);

        /// <summary>
        /// Supplies open-editor state: document text for in-memory searching, buffer searches and
        /// selection cancelling. Every use is null-checked. With no driver, open documents are read
        /// from disk and non-DnD buffers are not searched.
        /// </summary>
        public static ISearchReplaceDriver Driver { get; set; }
        private const int kSearchHistoryMax = 10;
        /// <summary>
        /// Character budget for context strings; GetSensibleContext cuts lines longer than this.
        /// The value is public and mutable, so a change affects every later result.
        /// </summary>
        public static int SENSIBLE_SEARCH_LENGTH = 500;
        private static List<string> ms_searchHistoryList = new List<string>();
        private static List<string> ms_replaceHistoryList = new List<string>();
        /// <summary>
        /// Raised with true when the replace history changed and with false when the search history
        /// changed.
        /// </summary>
        public static WeakEventStruct<Action<bool>> OnSearchHistoryUpdated = new WeakEventStruct<Action<bool>>();
        public static WeakEventStruct<SearchStateChanged> OnSearchStateChanged = new WeakEventStruct<SearchStateChanged>();
        private static eSearchState m_searchState;
        public static eSearchState SearchState
        {
            get => m_searchState;
            // Raises OnSearchStateChanged on every assignment, even when the value is unchanged,
            // but only when there are listeners.
            private set
            {
                m_searchState = value;
                if (OnSearchStateChanged.HasListeners)
                {
                    OnSearchStateChanged.Throw(m_searchState);
                }
            }
        }

        /// <summary>
        /// Copy of the caller's parameters taken when a search starts, so edits the caller makes
        /// afterwards do not change a running search.
        /// </summary>
        public static SearchParams m_params = null;
        /// <summary>
        /// Items still waiting for a file read. QueueFileRequests takes them from the end, and each
        /// Search replaces the list.
        /// </summary>
        private static List<Result> m_searchList;
        /// <summary>
        /// Items whose read, parse or write is still outstanding; a run ends only when both this
        /// set and m_searchList are empty. Result does not override equality, so entries are
        /// matched by reference.
        /// </summary>
        private static HashSet<Result> m_activeRequests;
        /// <summary>
        /// Counts only DnD items that have to be parsed from disk. DnD items that already hold
        /// in-memory nodes are not counted.
        /// </summary>
        private static int m_activeDndRequests = 0;
        private static SearchResultHit m_resultCallback;
        private static SearchResultComplete m_completionCallback;
        private static bool inBlockComment = false;
        /// <summary>
        /// Paths rewritten by replace during the current run. They are handed to the completion
        /// callback and the list is then cleared.
        /// </summary>
        public static List<string> m_modifiedFiles = new List<string>();
        /// <summary>
        /// Set by ReplaceAll when it paused the project file watcher, so that Tick knows to resume
        /// the watcher when the run ends.
        /// </summary>
        private static bool m_bResumeFileWatcher = false;
        /// <summary>
        /// At most 200 requests are started before they complete. A DnD item is started only while
        /// fewer than 2 counted DnD requests are outstanding.
        /// </summary>
        private const int kMaxRequests = 200;
        private const int kMaxDnDRequests = 2;

        /// <summary>
        /// A null ReplaceString means a plain search; any other value, including an empty string,
        /// means replace.
        /// </summary>
        public class SearchParams
        {
            // Properties also reflected in project.settings.cfg
            public string SearchString;
            public bool CaseSensitive;
            public bool WholeWord;
            public bool IgnoreComments;

            // Not reflected in project.settings.cfg
            public string ReplaceString;

            public SearchParams(string _searchString, bool _bCaseSensitive, bool _bWholeWord, bool _bIgnoreComments, string _replaceString = null)
            {
                SearchString = _searchString;
                CaseSensitive = _bCaseSensitive;
                WholeWord = _bWholeWord;
                IgnoreComments = _bIgnoreComments;
                ReplaceString = _replaceString;
            }

            /// <summary>
            /// A shallow clone. Every field is a string or a bool, so the copy can be changed
            /// without affecting the original.
            /// </summary>
            public SearchParams Copy()
            {
                return (SearchParams)MemberwiseClone();
            }
        }

        /// <summary>
        /// Line and column are relative to the text given to FindOccurrences, plus any offsets
        /// passed to it, and context holds the whole line that contains the match.
        /// </summary>
        public class Occurrence
        {
            public int lineNum = -1;
            public int charNum = -1;
            public string context = "";
            public string matched = "";

            // substring start pos relative into whole buffer, used for batch replace operations
            public int bufferPos;

            // Only valid for DnD match
            public string DndHash;
            public string DndName;
            public int DndArgIndex = -1;
        }

        /// <summary>
        /// Plays two roles. As a search item it describes one code unit: the resource, the
        /// subresource, the file path in script, and open-editor text in context when isBuffer is
        /// set. As a hit it is a copy of that item with line, column, context and matched filled
        /// in.
        /// </summary>
        public class Result
        {
            public ResultType type = ResultType.NONE;
            public ResourceBase resource;
            public ResourceBase subresource;
            public string[] args;

            public string name = "";
            public int lineNum = -1;
            public int charNum = -1;
            public string context = "";
            public string matched = "";
            public string script = ""; // for seeking to a line in the document editor

            public bool isBuffer = false;
            public GUIBase parentChain = null; // optimization, store the found parent in the chain for replace to use when opening the result
            public string ObjectVariableName = null;

            public List<SolbeTec.DnD.DnDNode> m_dndNodes = null;
            public bool isDnd = false;
            public int DnDArgIndex;
            public string DnDHash = "";
            public string DnDName = "";

            public object DocView = null; // if its in the document editor we can cache it here for focus
            public bool isDndGeneratedGml = false;
            public bool isReadOnly => isDndGeneratedGml; // for now only do replace all

            public int m_seqEventId = -1;
            public float m_seqMomentKeyframe = -1;

            /// <summary>
            /// A shallow clone: resource, subresource, args and m_dndNodes stay shared. Every hit
            /// copied from one search item therefore points at the same objects.
            /// </summary>
            public Result Copy()
            {
                return (Result)MemberwiseClone();
            }

            /// <summary>
            /// Fills in position, matched text and context only; bufferPos and the DnD fields keep
            /// their defaults.
            /// </summary>
            public Occurrence NewOccurrence(int _line = -1, int _char = -1, string _word = "", string _context = "")
            {
                return new Occurrence()
                {
                    lineNum = _line,
                    charNum = _char,
                    context = _context,
                    matched = _word
                };
            }
        }

        /// <summary>
        /// Pairs the result before a replacement with the result after it.
        /// </summary>
        public class Replace
        {
            public Result from;
            public Result to;
        }

        // Track changes through this state machine
        // Idle -> Start() -> Searching -> StopSearch() -> Stopping -----> Idle
        //                              -> (nothing to search) -> Idle -> Idle
        //                              -> (when search completes) -> Idle

        private static SystemWeakEventRegistration<ProcessEvent> sm_registration_Tick;

        /// <summary>
        /// Started in the save callback and stopped when Tick detects the end of the run, giving
        /// the elapsed time written to the console.
        /// </summary>
        private static Stopwatch m_stopwatch;

        private static readonly Regex RegexIgnoreDnD = new Regex(@"^\s*/// @DnD(Version|ApplyTo|SaveInfo|Action|Hash|Group|Argument|Parent)+",
             RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant,
             TimeSpan.FromMilliseconds(1000));

        #region Project Search and Replace interface
        /// <summary>
        /// Registered in the save callback and runs on every process pass. While Searching it
        /// starts more requests; in Searching or Stopping it ends the run once the queue and the
        /// in-flight set are both empty.
        /// </summary>
        private static void Tick(TimeSpan _delta)
        {
            if (SearchState != eSearchState.Idle)
            {
                if (SearchState == eSearchState.Searching)
                {
                    QueueFileRequests();
                }

                // Both checks are needed: an empty queue can still leave reads or writes in flight
                // whose callbacks update m_activeRequests, the DnD counter and m_modifiedFiles.
                if (!m_searchList.Any() && m_activeRequests.Count == 0)
                {
                    m_stopwatch.Stop();
                    Console.WriteLine("Search complete: {0} ms", m_stopwatch.ElapsedMilliseconds);

                    // The state becomes Idle before the completion callback runs, so Ready already
                    // returns true inside that callback.
                    SearchState = eSearchState.Idle;
                    if (sm_registration_Tick is not null)
                        sm_registration_Tick.Remove();
                    if (m_completionCallback != null)
                    {
                        m_completionCallback(m_modifiedFiles);
                    }

                    // Empties the same list instance the completion callback has just received.
                    m_modifiedFiles.Clear();

                    // Resumes the file watcher only when ReplaceAll paused it, so a watcher the
                    // user had disabled stays off.
                    if (m_bResumeFileWatcher)
                    {
                        ProjectInfo.PauseFileWatcher(false);
                        m_bResumeFileWatcher = false;
                    }
                }
            }
        }

        public static bool Ready() => SearchState == eSearchState.Idle;

        // Stop search
        // Actually files that have cached content do not have a stop operation, but content callbacks are checked against the search complete boolean
        public static void StopSearch()
        {
            // Only a running search can be stopped; in Idle or Stopping this call does nothing.
            // Clearing the queue prevents new reads. Reads already started see Stopping in
            // SearchFile and only release their request, so Tick reaches Idle once they drain.
            if (SearchState == eSearchState.Searching)
            {
                SearchState = eSearchState.Stopping;
                m_searchList.Clear();
            }
        }

        /// <summary>
        /// Walks the queue from its end, so RemoveAt never shifts an entry that is still to be
        /// visited, and stops at 200 outstanding requests. A DnD item met while two counted DnD
        /// requests are active stays in place for a later Tick, and non-DnD items before it are
        /// still taken.
        /// </summary>
        private static void QueueFileRequests()
        {
            int numSearched = 0;
            var index = m_searchList.Count;
            while (index > 0 && m_activeRequests.Count < kMaxRequests)
            {
                index--;
                Result searchResult = m_searchList[index];
                if (!searchResult.isDnd || m_activeDndRequests < kMaxDnDRequests)
                {
                    m_searchList.RemoveAt(index);
                    m_activeRequests.Add(searchResult);
                    // The counter goes up under exactly the condition that OnRequestCompleted uses
                    // to bring it down, so DnD items with in-memory nodes never affect it.
                    if (searchResult.isDnd && !searchResult.isBuffer)
                        m_activeDndRequests++;
                    SearchFile(searchResult, m_params, m_resultCallback);
                    numSearched++;
                }
            }
        }

        /// <summary>
        /// Every started request has to reach this exactly once: after its search, from its write
        /// callback, on a read failure or while stopping. Otherwise m_activeRequests never empties
        /// and Tick never ends the run.
        /// </summary>
        private static void OnRequestCompleted(Result _result)
        {
            m_activeRequests.Remove(_result);
            if (_result.isDnd && !_result.isBuffer)
                m_activeDndRequests--;
        }

        /// <summary>
        /// Returns false and changes nothing when a search is already running, the parameters are
        /// null, the search string is empty or the categories are exactly NONE. Otherwise it
        /// returns true at once, before any file is read. The work starts in the save callback, and
        /// results arrive only through the callbacks.
        /// </summary>
        public static bool Search(Category _categories, SearchParams _params, SearchResultHit _onSearchHit, SearchResultComplete _onComplete)
        {
            if (SearchState != eSearchState.Idle) return false;
            if (_params == null) return false;
            if (string.IsNullOrEmpty(_params.SearchString)) return false;
            if (_categories == Category.NONE) return false;

            // Items are gathered before the save. Buffer items therefore hold the open-editor text
            // as it is at this moment.
            var searchItems = SearchCategories(_categories);
            m_searchList = new List<Result>();
            m_activeRequests = new HashSet<Result>();

            m_params = _params.Copy();
            m_resultCallback = _onSearchHit;
            m_completionCallback = _onComplete;
            SearchState = eSearchState.Searching;
            m_modifiedFiles = new List<string>();

            // The save runs first so the files on disk include unsaved editor content before they
            // are read. The callback ignores the save's success flag. If StopSearch ran in the
            // meantime, nothing is queued and the first Tick returns the state to Idle.
            IDE.SaveProjectIncremental((_success, _serialiseException) =>
            {
                m_stopwatch = Stopwatch.StartNew();
                foreach (var searchResult in SearchState == eSearchState.Stopping ? new List<Result>() : searchItems)
                {
                    // Non-DnD buffers are searched at once through the Driver and never enter
                    // m_activeRequests. DnD buffers still need the file text for their GML pass,
                    // so they are queued for a read like disk files.
                    if (searchResult.isBuffer)
                    {
                        if (searchResult.isDnd) // go somewhere else where this check is deferred til after the save operation is complete
                        {
                            m_searchList.Add(searchResult);
                        }
                        else
                        {
                            SearchBuffer(searchResult, m_params, _onSearchHit);
                        }
                    }
                    else
                    {
                        m_searchList.Add(searchResult);
                    }
                }

                // The buffer figure is the total minus the queued items, so it counts only the
                // non-DnD buffers searched above.
                Console.WriteLine("Searching files:{0} buffers:{1}", m_searchList.Count(), (searchItems.Count() - m_searchList.Count()));

                QueueFileRequests();
                // The first batch of requests is started before Tick is registered; after that,
                // Tick drives the rest of the queue.
                sm_registration_Tick = WindowManager.OnProcess.DoEveryTime(Tick);
            });

            return true;
        }

        /// <summary>
        /// A replace is a search whose parameters carry a non-null ReplaceString; an empty string
        /// is accepted and deletes the matches. When the project file watcher is enabled it stays
        /// paused for the whole run, and Tick resumes it afterwards.
        /// </summary>
        public static bool ReplaceAll(Category _categories, SearchParams _params, SearchResultHit _onSearchHit, SearchResultComplete _onComplete)
        {
            if (_params == null || _params.ReplaceString == null)
            {
                return false;
            }

            if (ProjectInfo.EnableFileWatcher)
            {
                ProjectInfo.PauseFileWatcher(true);
                m_bResumeFileWatcher = true;
            }
            return Search(_categories, _params, _onSearchHit, _onComplete);
        }

        /// <summary>
        /// Returns the live list, most recent first, not a snapshot, so callers see every later
        /// change.
        /// </summary>
        public static List<string> GetSearchHistoryItems()
        {
            return ms_searchHistoryList;
        }
        public static List<string> GetReplaceHistoryItems()
        {
            return ms_replaceHistoryList;
        }

        public static void AddSearchHistoryItem(string _item)
        {
            AddHistoryItem(ms_searchHistoryList, _item);
        }

        public static void AddReplaceHistoryItem(string _item)
        {
            AddHistoryItem(ms_replaceHistoryList, _item);
        }

        /// <summary>
        /// Keeps a most-recent-first list of at most 10 entries. Adding c to [a,b,c] moves it to
        /// give [c,a,b]. Adding a new item to a full list drops the last entry, then inserts the
        /// item at the front. Empty or null items and an item already at the front cause no change
        /// and raise no event.
        /// </summary>
        private static void AddHistoryItem(List<string> list, string _item)
        {
            if (string.IsNullOrEmpty(_item)) return;

            int index = list.IndexOf(_item);
            if (index != -1)
            {
                // If its at the front of the queue there is nothing to do
                if (index == 0) return;
                list.RemoveAt(index);
            }
            else if (list.Count >= kSearchHistoryMax)
            {
                list.RemoveAt(list.Count - 1);
            }

            list.Insert(0, _item);

            if (OnSearchHistoryUpdated.HasListeners)
            {
                // Tells the two lists apart by reference, so listeners get true for the replace
                // history.
                var isReplace = list == ms_replaceHistoryList;

                OnSearchHistoryUpdated.Throw(isReplace);
            }
        }

        /// <summary>
        /// Used only to decide whether the first and last characters of a search string are word
        /// characters.
        /// </summary>
        static Regex s_RegexWordChar = new Regex("\\w", RegexOptions.Compiled);

        /// <summary>
        /// Escapes the search text literally and, for whole-word searches, adds \b only on the
        /// sides that end in a word character. For example, foo( becomes \bfoo\( because a boundary
        /// after ( would demand a word character next to punctuation. An empty search returns an
        /// empty pattern, which matches everywhere.
        /// </summary>
        public static string GetRegexPattern(string _search, bool _wholeWord)
        {
            var e = Regex.Escape(_search);
            var pattern = e;
            if (_search.Length > 0)
            {
                if (_wholeWord)
                {
                    // Each end character is escaped before the test, so ( becomes \( and still
                    // contains no word character.
                    bool wordAtLeft = !(s_RegexWordChar.Match(Regex.Escape(_search[0].ToString())) == Match.Empty);
                    bool wordAtRight = !(s_RegexWordChar.Match(Regex.Escape(_search[_search.Length - 1].ToString())) == Match.Empty);

                    pattern = (wordAtLeft ? "\\b" : "") + e + (wordAtRight ? "\\b" : "");
                }
            }

            return pattern;
        }

        /// <summary>
        /// Matches the escaped pattern line by line and records, for each match, its line, column,
        /// line text and absolute position in the buffer. DnD metadata lines are skipped, and later
        /// matches are tagged with the hash of the DnD block above them. _ignoreComments is not
        /// used here; callers filter comments afterwards.
        /// </summary>
        public static List<Occurrence> FindOccurrences(string _buffer, string _search, bool _caseSensitive = false, bool _wholeWord = false, bool _ignoreComments = false, int _lineOffset = 0, int _charOffset = 0)
        {
            // Splitting on \n alone keeps a trailing \r inside each line, where it counts toward
            // the line length, so buffer positions stay exact for CRLF text.
            var lines = _buffer.Split('\n');

            var bufferPositions = new int[lines.Length];

            bufferPositions[0] = 0;
            RegexOptions options = _caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;

            string pattern = GetRegexPattern(_search, _wholeWord);
            int dndSectFirstLineNum = -1;

            var list = new List<Occurrence>();
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    // Each line starts one character after the end of the previous line, to
                    // account for the \n. For ab\r\ncd the lines start at 0 and 4, so cd found at
                    // column 0 gets bufferPos 4.
                    bufferPositions[i] = bufferPositions[i - 1] + lines[i - 1].Length + 1;
                }

                if (RegexIgnoreDnD.IsMatch(lines[i]))
                {
                    // Only the latest marker line is kept, and it is never cleared. Every later
                    // match in the buffer, even in plain code after the block, is tagged with the
                    // hash of the nearest marker block above it.
                    dndSectFirstLineNum = i;
                    continue;
                }

                // Lines are matched one at a time, so a search string containing a newline cannot
                // match. Matches come left to right and line by line, giving ascending bufferPos
                // order, which ReplaceOccurrences depends on.
                for (Match m = Regex.Match(lines[i], pattern, options); Match.Empty != m; m = m.NextMatch())
                {
                    var ch = m.Index;// should be utf32 index and valid for timeline text which has double byte characters in it
                    var r = new Occurrence()
                    {
                        lineNum = i + _lineOffset,
                        charNum = ch + (i == 0 ? _charOffset : 0),// ignore char offset for subsequent lines
                        matched = m.Value,
                        context = lines[i].Replace('\r', ' '),
                        bufferPos = bufferPositions[i] + m.Index
                    };

                    if (dndSectFirstLineNum != -1)
                    {
                        r.DndHash = FindDndHash(lines, dndSectFirstLineNum);
                    }

                    list.Add(r);
                }
            }

            return list;
        }

        private const string DndHashIdentifier = "/// @DnDHash :";

        private static string FindDndHash(string[] lines, int _line)
        {
            for (; _line >= 0; _line--)
            {
                string str = lines[_line].TrimStart();
                if (!str.StartsWith("/// @DnD"))
                {
                    break;
                }

                if (str.StartsWith(DndHashIdentifier))
                {
                    return str.Substring(DndHashIdentifier.Length).Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps context strings near SENSIBLE_SEARCH_LENGTH and updates _start to the match's
        /// column inside the returned string. Lines of 500 characters or fewer come back unchanged
        /// with _start untouched.
        /// </summary>
        public static string GetSensibleContext(string _line, ref int _start, int _size)
        {
            if (_line.Length <= SENSIBLE_SEARCH_LENGTH)
            {
                return _line;
            }

            string _pre = "";

            // When the match ends past the budget, the context starts at the match. For example,
            // an 800-character line with a 5-character match at 600 becomes "... " plus the 200
            // characters from 600, and _start becomes 4, the length of the prefix.
            if (_start + _size > SENSIBLE_SEARCH_LENGTH)
            {
                _pre += "... ";
                int len = Math.Min(SENSIBLE_SEARCH_LENGTH, _line.Length - _start);
                _pre += _line.Substring(_start, len);
                _start = 4;
            }
            else
            {
                _pre = _line;
            }
            // Anything still over budget is cut to 500 characters plus " ...". A match at column
            // 10 of an 800-character line keeps column 10, and the text after character 500 is
            // dropped.
            if (_pre.Length > SENSIBLE_SEARCH_LENGTH)
            {
                int len = Math.Min(SENSIBLE_SEARCH_LENGTH, _pre.Length - SENSIBLE_SEARCH_LENGTH);
                if (0 > len) len = 0; // bail if less than 0 to avoid excepting out of range
                _pre = _pre.Substring(0, SENSIBLE_SEARCH_LENGTH);
                _pre += " ...";
            }

            return _pre;
        }

        /// <summary>
        /// For example, SCRIPT|ROOM (34) collects GMScript, GMRoom and GMRoomUI resources. SEQUENCE
        /// and EXTENSION add their types, but GetSearchItems has no branch for those types, so they
        /// yield no items.
        /// </summary>
        public static List<Result> SearchCategories(Category _categories)
        {
            var categories = new HashSet<Type>();

            if ((_categories & Category.SCRIPT) != 0)
                categories.Add(typeof(GMScript));
            if ((_categories & Category.OBJECT) != 0)
                categories.Add(typeof(GMObject));
            if ((_categories & Category.SHADER) != 0)
                categories.Add(typeof(GMShader));
            if ((_categories & Category.TIMELINE) != 0)
                categories.Add(typeof(GMTimeline));
            if ((_categories & Category.ROOM) != 0)
            {
                categories.Add(typeof(GMRoom));
                categories.Add(typeof(GMRoomUI));
            }
            if ((_categories & Category.NOTES) != 0)
                categories.Add(typeof(GMNotes));
            if ((_categories & Category.SEQUENCE) != 0)
                categories.Add(typeof(GMSequence));
            if ((_categories & Category.EXTENSION) != 0)
                categories.Add(typeof(GMExtension));

            // Compares the exact runtime type, so a subclass of a listed type is not included.
            ContainerSortDelegate filterTypes = delegate (IEnumerable<ResourceBase> _resources)
            {
                return _resources.Where((_res) => { return categories.Contains(_res.GetType()); });
            };

            var searchItems = GetSearchItems(ProjectManager.Current.GetProjectResources(filterTypes, true));

            return searchItems;
        }

        /// <summary>
        /// Marks an item as a buffer when an in-memory copy exists, and the search then prefers
        /// that copy to the disk file. A DnD item gets the nodes of its loaded module. Any other
        /// item gets the Driver's document text in context. Nothing is marked when neither source
        /// exists.
        /// </summary>
        private static void SetInMemoryResult(Result result, bool _isDnd)
        {
            if (_isDnd)
            {
                result.isDnd = true;
                var nodes = DnDManager.FindModule(result.script)?.GetDndNodes();
                if (nodes != null)
                {
                    result.isBuffer = true;
                    result.m_dndNodes = nodes;
                }
            }
            else if (Driver != null)
            {
                var lines = Driver.GetDocumentLines(result);
                if (lines != null)
                {
                    result.context = lines;
                    result.isBuffer = true;
                }
            }
        }

        /// <summary>
        /// Produces one item for each searchable code unit: each script, each object event, each
        /// timeline moment, both stages of a shader, room creation code, each non-ignored room or
        /// UI-room instance that has creation code, and each notes resource. Returns null for a
        /// null list.
        /// </summary>
        public static List<Result> GetSearchItems(IEnumerable<ResourceBase> list)
        {
            if (list == null) return null;
            var results = new List<Result>();

            foreach (var res in list)
            {
                GMScript resScript = res as GMScript;
                GMShader resShader = res as GMShader;
                GMObject resObject = res as GMObject;
                GMTimeline resTimeline = res as GMTimeline;
                GMRoom resRoom = res as GMRoom;
                GMNotes resNotes = res as GMNotes;

                if (resScript != null)
                {
                    var result = new Result()
                    {
                        name = resScript.name,
                        type = ResultType.SCRIPT,
                        resource = resScript
                    };
                    result.script = resScript.GetFullScriptPath();
                    SetInMemoryResult(result, resScript.isDnD);

                    // Items with no code path are dropped, because SearchFile needs the path to
                    // read the file.
                    if (!string.IsNullOrEmpty(result.script))
                    {
                        results.Add(result);
                    }
                }

                if (resObject is not null)
                {
                    var resObjectEvents = resObject.eventList;
                    if (resObjectEvents != null)
                    {
                        foreach (var resObjectEvent in resObjectEvents)
                        {
                            var result = new Result()
                            {
                                name = resObject.name + "-" + ResourcesHelper.GetLocalisedShortName(resObjectEvent),
                                type = ResultType.OBJECT,
                                resource = resObject,
                                subresource = resObjectEvent
                            };
                            result.script = resObjectEvent.GetFullCodePath();

                            SetInMemoryResult(result, resObjectEvent.isDnD);

                            if (!string.IsNullOrEmpty(result.script))
                            {
                                results.Add(result);
                            }
                        }
                    }
                }

                if (resTimeline != null)
                {
                    foreach (var resMoment in resTimeline.momentList)
                    {
                        var result = new Result()
                        {
                            name = resTimeline.name + "-moment(" + resMoment.evnt.eventNum.ToString() + ")",
                            type = ResultType.TIMELINE,
                            resource = resTimeline,
                            subresource = resMoment.evnt,
                        };
                        result.script = resMoment.evnt.GetFullCodePath();

                        SetInMemoryResult(result, resMoment.evnt.isDnD);

                        if (!string.IsNullOrEmpty(result.script))
                        {
                            results.Add(result);
                        }
                    }
                }

                if (resShader != null)
                {
                    // Link 0 is taken as the vertex document and link 1 as the fragment document.
                    // With no links, both subresources stay null.
                    var links = resShader?.DocumentLinks;
                    var result = new Result()
                    {
                        name = resShader.name + "-vertex",
                        type = ResultType.SHADER_VERT,
                        resource = resShader,
                        subresource = links?[0]?.Resource
                    };
                    result.script = resShader.GetFullVertexPath();
                    SetInMemoryResult(result, false);

                    if (!string.IsNullOrEmpty(result.script))
                    {
                        results.Add(result);
                    }

                    result = new Result()
                    {
                        name = resShader.name + "-fragment",
                        type = ResultType.SHADER_FRAG,
                        resource = resShader,
                        subresource = links?[1]?.Resource
                    };
                    result.script = resShader.GetFullFragmentPath();
                    SetInMemoryResult(result, false);

                    if (!string.IsNullOrEmpty(result.script))
                    {
                        results.Add(result);
                    }
                }

                if (resRoom != null)
                {
                    // room creation code
                    Result result = new Result()
                    {
                        name = resRoom.name,
                        type = ResultType.ROOM_CODE,
                        resource = resRoom
                    };

                    // Room creation code is included only when the room names a creation code
                    // file; instance items below are added without a path check.
                    if (!string.IsNullOrEmpty(resRoom.creationCodeFile))
                    {
                        result.script = resRoom.GetFullCreationCodePath("${project_dir}");
                        SetInMemoryResult(result, resRoom.isDnd);
                        results.Add(result);
                    }

                    foreach (var inst in resRoom.AllInstances())
                    {
                        if (inst.hasCreationCode && !inst.ignore)
                        {
                            result = new Result()
                            {
                                name = resRoom.name + "-" + inst.name,
                                type = ResultType.ROOM_INST,
                                resource = resRoom,
                                subresource = inst
                            };
                            result.script = inst.GetFullCreationCodePath("${project_dir}");
                            SetInMemoryResult(result, inst.isDnd);
                            results.Add(result);
                        }
                    }
                }

                // UI rooms contribute only their instances' creation code, with the same
                // hasCreationCode and ignore rules as ordinary rooms.
                if (res is GMRoomUI resRoomUI)
                {
                    foreach (var inst in resRoomUI.allInstances)
                    {
                        if (inst.hasCreationCode && !inst.ignore)
                        {
                            Result result = new Result()
                            {
                                name = resRoomUI.name + "-" + inst.name,
                                type = ResultType.ROOM_INST,
                                resource = resRoomUI,
                                subresource = inst
                            };
                            result.script = inst.GetFullCreationCodePath("${project_dir}");
                            SetInMemoryResult(result, inst.isDnd);
                            results.Add(result);
                        }
                    }
                }

                // Notes are never treated as DnD. The Driver is asked for their open text directly
                // instead of through SetInMemoryResult.
                if (resNotes != null)
                {
                    Result result = new Result()
                    {
                        name = resNotes.name,
                        type = ResultType.NOTES,
                        resource = resNotes,
                    };

                    var notesPath = resNotes.GetFullNotesPath();
                    var fileContents = Driver?.GetDocumentLines(result);
                    result.script = notesPath;
                    if (fileContents != null)
                    {
                        result.isBuffer = true;
                        result.context = fileContents;
                    }

                    if (!string.IsNullOrEmpty(result.script))
                    {
                        results.Add(result);
                    }
                }
            }

            return results;
        }

        // For DND Search/Replace - search the in-memory DnD nodes for occurrences and return search results,
        // then run a plain GML pass over the file text for occurrences that do not belong to a found DnD hash

        public static void SearchBufferDnD(Result _fileResult, SearchParams _p, string fileText, SearchResultHit _onHit)
        {
            // SearchFile calls this only for items that have in-memory DnD nodes, so this guard
            // does not trigger on that path.
            if (!_fileResult.isBuffer) return;

            // These hits come from the in-memory nodes, so they include unsaved DnD edits, while
            // the GML pass below scans the fileText read from disk.
            var dndOccurrences = FindDndOccurrences(_fileResult.m_dndNodes, _p);

            var results = new List<Result>();

            if (dndOccurrences.Any())
            {
                int diff = 0;
                string replace = _p.ReplaceString;
                foreach (var oc in dndOccurrences)
                {
                    var res = _fileResult.Copy();
                    res.lineNum = oc.lineNum;
                    res.charNum = oc.charNum + diff;

                    // For a replace, the context shows the line with ordinal string.Replace
                    // applied, and matched holds the replacement text.
                    if (replace != null)
                    {
                        res.context = GetSensibleContext(oc.context.Replace(_p.SearchString, _p.ReplaceString), ref res.charNum, oc.matched.Length);
                        res.matched = _p.ReplaceString;
                    }
                    else
                    {
                        res.context = GetSensibleContext(oc.context, ref res.charNum, oc.matched.Length);
                        res.matched = oc.matched;
                    }
                    res.DnDHash = oc.DndHash;
                    res.DnDArgIndex = oc.DndArgIndex;
                    res.DnDName = oc.DndName;
                    results.Add(res);
                }
            }

            // we now need to scan the regular GML in this file

            // set up an array of faux results to give back to CE for gml occurrences inside files
            var gmlResults = new List<Result>();

            // Passing false keeps SearchFileOccurrences from completing the request, because this
            // method completes it below. The item is DnD, so that pass treats the run as a plain
            // search, writes nothing and marks its hits isDndGeneratedGml.
            SearchFileOccurrences(_fileResult, fileText, _p, _results => {
                // exclusive set of items to outer results and put in here
                foreach (var res in _results)
                {
                    // A GML hit is kept only when no DnD hit has the same DnDHash, so code already
                    // reported through its node is not listed twice. A hit outside any block has a
                    // null hash and is dropped only if some DnD hit also has a null hash.
                    if (results.Find(_res => _res.DnDHash == res.DnDHash) == null)
                    {
                        gmlResults.Add(res);
                    }
                }
            }, false);

            results.AddRange(gmlResults);

            // Send results to CE
            if (results.Count > 0 && _onHit != null)
            {
                _onHit(results);
            }

            // Completes the request after the hits are reported, because a DnD buffer entered
            // m_activeRequests when it was queued.
            OnRequestCompleted(_fileResult);
        }

        // Iterate the nodes and let each node find its own occurrences.
        public static List<Occurrence> FindDndOccurrences(IList<DnDNode> _nodes, SearchParams _p)
        {
            // Go through the nodes outputting search result
            var results = new List<Occurrence>();

            if (_nodes != null && _nodes.Any())
            {
                RegexOptions options = _p.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
                // One regex, built with the same pattern rules as FindOccurrences, is shared by
                // every node, and each node appends its own occurrences to the shared list. A null
                // or empty node list gives an empty result.
                var dndRegex = new Regex(GetRegexPattern(_p.SearchString, _p.WholeWord), options);

                foreach (var node in _nodes)
                {
                    // Tell the node to find its own occurrences and report back to us the results
                    node.FindOccurrences(dndRegex, results, _p);
                }
            }

            return results;
        }

        /// <summary>
        /// With no Driver this does nothing and the buffer gives no hits. Buffer items searched
        /// this way are not in m_activeRequests, so nothing waits on them.
        /// </summary>
        public static void SearchBuffer(Result _fileResult, SearchParams _p, SearchResultHit _onHit)
        {
            Driver?.SearchBuffer(_fileResult, _p, _onHit);
        }

        /// <summary>
        /// Treats an occurrence as commented when it lies wholly inside a comment range's start and
        /// end positions and that comment's text contains the search string under the same case
        /// rule. Substring extraction uses start_index and end_index, while containment uses
        /// start.m_index and end.m_index.
        /// </summary>
        public static bool IsComment(string _searchString, List<GMLLexer.RangeInfo> _comments, Occurrence _occurrence, string _fileText, bool _caseSensitive)
        {
            bool isInComment = false;

            var comparison = _caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            if (_comments != null)
            {
                foreach (var r in _comments)
                {
                    var rangeInfo = r;
                    try
                    {
                        string s = "";
                        // When the range runs to the end of the text, everything from the start
                        // index onward is taken.
                        if (rangeInfo.end_index - 1 == _fileText.Length)
                        {
                            // Strange edge case where comment extends to end of file. Will throw a String.Substring of range exception when computing length end_index - start_index
                            s = _fileText.Substring(rangeInfo.start_index);
                        }
                        else
                        {
                            var len = (rangeInfo.end_index - rangeInfo.start_index);

                            // Hot fix for strange loop case where the range passed to substring is out of range but the character indices make sense with the comment start, end and occurrence position
                            if (rangeInfo.start_index + len > _fileText.Length)
                            {
                                // A range that runs past the text is clamped to the text's end
                                // rather than thrown out.
                                len = _fileText.Length - rangeInfo.start_index;
                            }

                            s = _fileText.Substring(rangeInfo.start_index, len);
                        }

                        // comment, buffer position greater or equal, buffer position plus size less or equal, match for the search string
                        if (_occurrence.bufferPos >= rangeInfo.start.m_index &&
                            _occurrence.bufferPos + _occurrence.matched.Length <= rangeInfo.end.m_index &&
                            s.IndexOf(_searchString, comparison) >= 0)
                        {
                            // For example, a comment spanning 10 to 30 and a three-character match
                            // at bufferPos 12 give 12 ≥ 10 and 15 ≤ 30. If the comment text
                            // contains the search string, the occurrence counts as commented and
                            // the loop stops.
                            isInComment = true;
                            break;
                        }
                    }
                    catch (ArgumentOutOfRangeException e)
                    {
                        // A failing range is logged and skipped and the loop continues, so a bad
                        // range simply excludes nothing.
                        Console.WriteLine("Scanning comments failed due to out of range exception: {0}", e.ToString());
                    }
                }
            }

            return isInComment;
        }

        // Only the filename is used to query the parser state; _content is parsed when no parser state exists
        public static List<GMLLexer.RangeInfo> GetComments(string _filename, string _content)
        {
            List<GMLLexer.RangeInfo> comments = null;
            // Parser state is looked up by file name only. When the editor has parsed the file,
            // its comments are used even if they differ from _content.
            var script = TextEditorManager.CodeDef.GetParsedCodeInfo(_filename) as GMLDef.ParsedScript;

            // Attempt to fetch from existing parser instance
            if (script != null)
            {
                comments = script.Info.m_comments;
            }
            // Parse content from scratch
            else if (!string.IsNullOrEmpty(_content))
            {
                // Returns null when there is neither parser state nor content, and callers treat
                // that as having no comments.
                comments = GMLParserFactory.New().Parse(_content, _filename, "func", false).m_comments;
            }

            return comments;
        }

        // Seeker requests are processed as each one comes in from the background file i/o queue
        private static void SearchFileOccurrences(Result _fileResult, string fileText, SearchParams _p, SearchResultHit _onHit, bool _throwCompleted = true)
        {
            string fileName = _fileResult.script;
            bool throwComplete = _throwCompleted;

            var occurrences = FindOccurrences(fileText, _p.SearchString, _p.CaseSensitive, _p.WholeWord, _p.IgnoreComments);
            if (occurrences.Any())
            {
                // comment filtering is not done above in the FindOccurences call, only here
                if (_p.IgnoreComments)
                {
                    // Comments are parsed only when there is at least one match, so files with no
                    // match skip the parse.
                    var comments = GetComments(_fileResult.script, fileText);
                    if (comments?.Any() == true)
                    {
                        // Filter out occurences that are in comments
                        occurrences = occurrences.Where(_oc => !IsComment(_p.SearchString, comments, _oc, fileText, _p.CaseSensitive)).ToList();
                    }
                }

                if (occurrences.Any())
                {
                    var results = new List<Result>();

                    int prevLineNum = -1;
                    int diff = 0;

                    // replacing results should report the replaced context
                    bool isReplace = _p.ReplaceString != null && !_fileResult.isDnd;

                    foreach (var oc in occurrences)
                    {
                        var context = oc.context;
                        if (isReplace)
                        {
                            // Each earlier replacement on the same line moves later columns by the
                            // replacement length minus the search length. Replacing ab with xyz at
                            // columns 0 and 5 reports the second hit at column 6. A new line
                            // resets the shift to 0.
                            if (oc.lineNum == prevLineNum)
                            {
                                diff += _p.ReplaceString.Length - _p.SearchString.Length;
                            }
                            else
                            {
                                diff = 0;
                            }
                            prevLineNum = oc.lineNum;
                        }

                        var res = _fileResult.Copy();
                        res.lineNum = oc.lineNum;
                        res.charNum = oc.charNum + diff;
                        res.context = fileText;

                        // GML inside a DnD file is marked read-only through isReadOnly, so hits
                        // found there are reported but not edited individually.
                        if (_fileResult.isDnd) res.isDndGeneratedGml = true;
                        if (isReplace)
                        {
                            res.context = GetSensibleContext(oc.context.Replace(_p.SearchString, _p.ReplaceString), ref res.charNum, oc.matched.Length);
                            res.matched = _p.ReplaceString;
                        }
                        else
                        {
                            res.context = GetSensibleContext(context, ref res.charNum, oc.matched.Length);
                            res.matched = oc.matched;
                        }
                        res.DnDHash = oc.DndHash;
                        results.Add(res);
                    }

                    // Perform search/replace operation
                    if (isReplace)
                    {
                        var replaceOp = new KeyValuePair<string, string>(_p.SearchString, _p.ReplaceString);
                        string newText = ReplaceOccurrences(fileText, occurrences, replaceOp, _fileResult.script);
                        // From here the request completes in the write callbacks, on success or
                        // failure, so it stays active until the write has finished.
                        throwComplete = false;

                        FileSystem.WriteText(_fileResult.script, newText, (_res, _ud) =>
                        {
                            OnRequestCompleted(_fileResult);
                        }, (_res, _msg, _ud) =>
                        {
                            OnRequestCompleted(_fileResult);
                        }, eFileMode.Create);

                        // The path is recorded and the editor notified as soon as the write
                        // starts, before it completes.
                        m_modifiedFiles.Add(_fileResult.script);
                        Command.execute("ce_notify_filesystem_changed", _fileResult.script, newText, false);
                    }

                    // Callback with search results
                    if (_onHit != null)
                    {
                        // Hits are reported after the write has started, with contexts showing the
                        // replaced text.
                        _onHit(results);
                    }
                }
            }

            if (throwComplete)
            {
                // Remove this request
                OnRequestCompleted(_fileResult);
            }
        }

        /// <summary>
        /// Used for DnD items without in-memory nodes. It parses the file text into nodes, reports
        /// the node hits, and on replace writes the serialised nodes back to disk. It then runs a
        /// GML pass over the original text for hits outside the found blocks.
        /// </summary>
        private static void SearchFileOccurrencesDnd(Result _fileResult, string fileText, SearchParams _p, SearchResultHit _onHit)
        {
            // Parsing reports back through a callback, and all reporting and completion happen
            // inside it.
            DnDManager.ParseFromText(fileText, _fileResult.script, (_nodes) =>
            {
                bool doThrowComplete = true;

                var results = new List<Result>();
                var dndOccurrences = FindDndOccurrences(_nodes, _p);
                if (dndOccurrences.Any())
                {
                    bool isReplace = _p.ReplaceString != null;
                    foreach (var oc in dndOccurrences)
                    {
                        var res = _fileResult.Copy();
                        res.lineNum = oc.lineNum;
                        res.charNum = oc.charNum;

                        res.context = fileText;
                        res.DnDHash = oc.DndHash;
                        res.DnDArgIndex = oc.DndArgIndex;
                        res.DnDName = oc.DndName;

                        var context = oc.context;
                        if (isReplace)
                        {
                            res.context = GetSensibleContext(oc.context.Replace(_p.SearchString, _p.ReplaceString), ref res.charNum, oc.matched.Length);
                            res.matched = _p.ReplaceString;
                        }
                        else
                        {
                            res.context = GetSensibleContext(context, ref res.charNum, oc.matched.Length);
                            res.matched = oc.matched;
                        }

                        results.Add(res);
                    }

                    // Perform search/replace operation
                    if (isReplace)
                    {
                        doThrowComplete = false;

                        // The file is rewritten from the parsed nodes, so this serialisation has
                        // to run before the nodes are disposed below.
                        var newText = DnDManager.SaveToString(_nodes);

                        FileSystem.WriteText(_fileResult.script, newText, (_res, _ud) =>
                        {
                            OnRequestCompleted(_fileResult);
                        }, (_res, _msg, _ud) =>
                        {
                            OnRequestCompleted(_fileResult);
                        }, eFileMode.Create);

                        m_modifiedFiles.Add(_fileResult.script);
                    }
                }

                // Run dispose on all nodes after searching is done
                foreach (var node in _nodes)
                    node.Dispose();

                // run a second search pass for GML
                // Does 2 things:
                // 1. its not DnD wrapped and may contain valid content not inside the blocks
                // 2. also, DnD generated blocks that are inside other code/merged section seem to block the next DnD scan
                {
                    // set up an array of faux results to give back to CE for gml occurrences inside files
                    var gmlResults = new List<Result>();

                    // The GML pass scans the original fileText, not the rewritten text, and with
                    // false it leaves completion to this method.
                    SearchFileOccurrences(_fileResult, fileText, _p, _results => {
                        // exclusive set of items to outer results and put in here
                        foreach (var res in _results)
                        {
                            if (results.Find(_res => _res.DnDHash == res.DnDHash) == null)
                            {
                                gmlResults.Add(res);
                            }
                        }
                    }, false);

                    results.AddRange(gmlResults);
                }

                if (_onHit != null && results.Any())
                {
                    _onHit(results);
                }

                // When a write was started, its callbacks complete the request instead.
                if (doThrowComplete)
                {
                    // Remove this request
                    OnRequestCompleted(_fileResult);
                }
            });
        }

        /// <summary>
        /// Reads the item's file without blocking and routes the text by kind: plain GML scan, DnD
        /// scan with in-memory nodes, or DnD parse from text. Both the read callbacks release the
        /// request when nothing further is started.
        /// </summary>
        private static void SearchFile(Result _fileResult, SearchParams _p, SearchResultHit _onHit)
        { 
            if (string.IsNullOrEmpty(_fileResult.script)) return;

            FileSystem.ReadText(_fileResult.script, (_result, _userData) =>
            {
                // A read that finishes after StopSearch discards its text and only releases the
                // request.
                if (SearchState != eSearchState.Stopping)
                {
                    string fileName = _fileResult.script; // for debug output
                    string fileText = _result as string;
                    
                    if (!_fileResult.isDnd)
                    {
                        SearchFileOccurrences(_fileResult, fileText, _p, _onHit);
                    }
                    else
                    {
                        if (_fileResult.isBuffer)
                        {
                            SearchBufferDnD(_fileResult, _p, fileText, _onHit);
                        }
                        else
                        {
                            SearchFileOccurrencesDnd(_fileResult, fileText, _p, _onHit);                            
                        }
                    }
                }
                else
                {
                    // message cancellation, remove if reads are actually aborted and a second callback is not going to happen
                    OnRequestCompleted(_fileResult);
                }
            }, (_result, _message, _userData) =>
            {
                // A failed read releases the request, so the run can still finish.
                OnRequestCompleted(_fileResult);
            });
        }

        /// <summary>
        /// Applies the replacement at each recorded bufferPos. It works from the last occurrence to
        /// the first so earlier positions stay valid. For example, a foo b foo with foo at 2 and 8
        /// and replacement x becomes a foo b x and then a x b x. The occurrences must be in
        /// ascending bufferPos order.
        /// </summary>
        public static string ReplaceOccurrences(string _text, List<Occurrence> _occurrences, KeyValuePair<string, string> fromTo, string _scriptFile)
        {
            var sb = new StringBuilder();
            sb.Append(_text);

            // beware stale results replacing, can cause array index out of bounds
            try
            {
                int searchStringLength = fromTo.Key.Length;

                // should work backwards for best char offsetting
                for (int i = _occurrences.Count - 1; i >= 0; i--)
                {
                    // We don't even have to use row and col offsets, as we recorded the buffer position beforehand
                    var oc = _occurrences[i];

                    // Removes as many characters as the search string has. The pattern matches the
                    // escaped search text, so each match has that same length.
                    sb.Remove(oc.bufferPos, searchStringLength);

                    sb.Insert(oc.bufferPos, fromTo.Value);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // On an out-of-range position, the occurrences not yet processed are skipped, but
                // the replacements already made remain in the returned text.
                Log.WriteLine(eLog.Developer, "SearchReplace: replace error occurred in {0}", _scriptFile);
            }

            return sb.ToString();
        }

#endregion

        /// <summary>
        /// The result whose selection Open last set up, kept so that the next Open or
        /// ClearSearchHighlight can cancel it.
        /// </summary>
        public static Result m_highlightedResult = null;

        /// <summary>
        /// Asks the Driver to cancel the selection of the stored result and forgets it. With no
        /// stored result, nothing happens.
        /// </summary>
        public static void ClearSearchHighlight()
        {
            if (m_highlightedResult == null) return;

            Driver?.CancelSelection(m_highlightedResult);

            m_highlightedResult = null;
        }

        /// <summary>
        /// Navigates to a hit. With the older code editor, an open tab is reused: for a DnD hit the
        /// content tab is focused and the node highlighted, and for an open text tab the editor is
        /// moved to the hit. In every other case, the asset's default editor command is run with
        /// the resource and the result.
        /// </summary>
        public static void Open(Result _result)
        {
            if (_result == null) return;
            ClearSearchHighlight();

            m_highlightedResult = _result;

            if (!IDE.IsCodeEditor2Enabled)
            {
                var doc = DocumentTabItem.FindDocumentTab(_result.script);

                // A DnD hit opened in a content tab focuses and pans to its window, activates the
                // tab, and asks the highlight command to find the node.
                if (!string.IsNullOrEmpty(_result.DnDHash) && doc is ContentDocumentTabItem)
                {
                    // Do DND specific command to lock focus onto DND node that result was found on
                    var window = doc.TabControlGadget.GetParentWindow() as DocumentWindow;
                    if (window != null)
                    {
                        IDE.WindowManager.SetFocus(window, true);

                        IDE.WindowManager.PanToGadget(window);
                    }
                    doc.ActivateTab();
                    Command.execute("highlight_dnd_search_result", _result);

                    return; 
                }
                else if (doc != null)
                {
                    var window = doc.TabControlGadget.GetParentWindow() as DocumentWindow;

                    // Already open so navigate to it
                    if (doc is TextDocumentTabItem tb) {

                        // Goes to the matched text at the stored line and column.
                        tb.GetDocument().GotoPositionInEditor(_result.matched, _result.lineNum, _result.charNum);

                        IDE.WindowManager.SetFocus(window, true);
                        IDE.WindowManager.PanToGadget(window);

                        tb.ActivateTab();
                        IDE.WindowManager.SetFocus(doc.TabPanel, true);
                        return;
                    }
                }
            }

            // Open existing state resource
            var resource = _result.resource;
            // Reached when the code editor 2 is enabled, when no tab is open, or when the open tab
            // is not a text tab. Only active resources whose asset data names a default editor
            // command are opened.
            if (resource != null && resource.State == ResourceState.Active)
            {
                string defaultCommand = IDEAssetData.GetData(resource.GetType().Name)?.defaultEditorCommand;
                if (!string.IsNullOrEmpty(defaultCommand))
                {
                    List<ResourceBase> resourcesList = new List<ResourceBase> { _result.resource };
                    Command.execute(defaultCommand, resourcesList, _result);
                }
            }
        }
    }
}
