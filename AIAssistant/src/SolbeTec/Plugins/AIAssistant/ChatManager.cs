/*
 * Keeps AI chats in two places: a private per-user chat project stored under the user directory,
 * and the currently open main project, whose chats count as shared. Initialise wires IDE events
 * once and loads the private project, either now or when a project next loads. ChatsLoaded turns
 * true when that load ends or is not needed, and raises the loaded and list-changed events.
 * Queries go to an IAIChatService, and each reply is applied to its entry from
 * WindowManager.OnPostInput before OnChatUpdated is raised. Only the latest request is held, and
 * sending another cancels it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.User;

namespace SolbeTec.Plugins.AIAssistant
{
    /// <summary>
    /// _entry is null when the whole chat changed, as after a content load or an entry deletion;
    /// _scrollToEnd is true for new queries and loads, and false for regenerations and deletions.
    /// </summary>
    public delegate void ChatUpdated(GMAIChat _chat, GMAIChatEntry _entry, bool _scrollToEnd);

    public delegate void ChatRenamed(GMAIChat _chat);

    internal static class ChatManager
    {
        #region ---- FIELDS ----

        /// <summary>
        /// The first flag guards the once-per-session service and event setup; the second is reset
        /// when the main project closes so a later Initialise loads the private project again.
        /// </summary>
        private static bool m_bDoneFirstTimeInit = false;
        private static bool m_bLocalProjectLoaded = false;

        public static WeakEvent<ChatUpdated> OnChatUpdated = new WeakEvent<ChatUpdated>();
        public static WeakEvent<Action> OnChatsLoaded = new WeakEvent<Action>();
        public static WeakEvent<Action> OnChatListChanged = new WeakEvent<Action>();

        public static WeakEvent<ChatRenamed> OnChatRenamed = new WeakEvent<ChatRenamed>();

        public static IList<IAIChatService> ChatServices { get; private set; } = new List<IAIChatService>();

        private static bool _chatsLoaded = false;

        /// <summary>
        /// Set while an asynchronous save of the private project runs, so SaveLocalProject does not
        /// start an overlapping save; both save callbacks clear it.
        /// </summary>
        private static bool mbLocalProjSaving = false;

        /// <summary>
        /// The user's private chat project; null until it is loaded from disk or built by
        /// CreateProject, and null again after the main project closes, the user changes, or a save
        /// finds it empty.
        /// </summary>
        static GMProject mLocalProject;

        const string kUserChatDir = "AIChat";

        #endregion FIELDS

        #region ---- PROPERTIES ----

        /// <summary>
        /// The setter raises events only on a change to true; setting false is silent and setting
        /// the same value does nothing.
        /// </summary>
        public static bool ChatsLoaded
        {
            get
            {
                return _chatsLoaded;
            }
            private set
            {
                if (value != _chatsLoaded)
                {
                    _chatsLoaded = value;
                    if (_chatsLoaded)
                    {
                        OnChatsLoaded.Throw();
                        OnChatListChanged.Throw();
                    }
                }
            }
        }

        static string LocalChatProjectPath
        {
            // For example, a user directory of D/users/u1 and a project named Game give
            // D/users/u1/AIChat/Game/Game.yyp.
            get { return RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), kUserChatDir, ProjectInfo.Current.name, ProjectInfo.Current.name + ".yyp"); }
        }

        static string AuthorId
        {
            // Uses the last segment of the expanded user directory, so D/users/u1 gives u1; it is
            // stamped as the author on new chats and entries.
            get { return RalvoVel.GetFileName(MacroExpansion.Expand("${user_directory}")); }
        }

        static IEnumerable<GMAIChat> LocalChats
        {
            // Empty when there is no private project; each resource of that type is cast to
            // GMAIChat.
            get { return mLocalProject?.GetResourcesByType<GMAIChat>()?.Select(_x => (GMAIChat)_x) ?? Enumerable.Empty<GMAIChat>(); }
        }

        static IEnumerable<GMAIChat> PublicChats
        {
            get { return ProjectInfo.Current?.GetResourcesByType<GMAIChat>()?.Select(_x => (GMAIChat)_x) ?? Enumerable.Empty<GMAIChat>(); }
        }

        #endregion PROPERTIES

        #region ---- INITIALISATION ----

        /// <summary>
        /// Safe to call repeatedly: the first block runs once per session, and the second runs
        /// again only after OnMainProjectClosed clears its flag.
        /// </summary>
        public static void Initialise()
        {
            if (!m_bDoneFirstTimeInit)
            {
                m_bDoneFirstTimeInit = true;

                ChatServices = AIChatServiceProvider.GetChatServices();
                ChatServices.Insert(0, new TestChatService());

                IDE.OnProjectClosed.DoEveryTime(OnMainProjectClosed);
                IDE.OnUserChanged.DoEveryTime(OnUserChanged);
            }

            if (!m_bLocalProjectLoaded)
            {
                m_bLocalProjectLoaded = true;

                if (ProjectInfo.Current != null)
                {
                    LoadLocalChatProject();
                }
                else
                {
                    // With no project open yet, the load waits for the next project load and runs
                    // once.
                    IDE.OnProjectLoaded.DoOnce(() => LoadLocalChatProject());
                }
            }
        }

        #endregion INITALISATION

        #region ---- KEEPING IN SYNC ----

        /// <summary>
        /// Drops the in-memory private project and clears both flags; setting ChatsLoaded to false
        /// raises no event, so waiters queue until the next load.
        /// </summary>
        static void OnMainProjectClosed()
        {
            if (mLocalProject != null)
            {
                mLocalProject.Delete();
                mLocalProject = null;
            }

            m_bLocalProjectLoaded = false;
            ChatsLoaded = false;
        }

        static void OnUserChanged()
        {
            // The IDE is set up and working within the context of a project. A local project will always be
            // loaded correctly by default and setup against the current user.
            if (ProjectInfo.Current == null)
            {
                return;
            }

            // The local project holds the user's content ("AIChat") and must be cleared when the user changes.
            if (mLocalProject != null)
            {
                mLocalProject.Delete();
                mLocalProject = null;
            }

            // Raised before any reload so views drop the old user's private chats; only a
            // logged-in user gets a reload, which clears ChatsLoaded first so queued actions wait
            // for the new project.
            OnChatListChanged.Throw();

            if (IDE.CurrentUser.IsLoggedIn)
            {
                ChatsLoaded = false;
                LoadLocalChatProject();
            }
        }

        #endregion KEEPING IN SYNC

        #region ---- LOCAL PROJECT ----

        /// <summary>
        /// Marks chats as loaded even with no private project: when the user is not logged in, when
        /// the file is missing, or when loading fails, so queued actions are never left waiting. It
        /// returns without marking only when no main project is open.
        /// </summary>
        static void LoadLocalChatProject()
        {
            //"${user_directory}/AIChat/${project_name}/${project_name}.yyp"

            if (ProjectInfo.Current == null)
            {
                return;
            }

            if (!IDE.CurrentUser.IsLoggedIn)
            {
                ChatsLoaded = true;
                return;
            }

            string projectFile = LocalChatProjectPath;
            if (FileIO.CheckFileExists(projectFile))
            {
                // Both callbacks set state and raise events from WindowManager.OnPostInput rather
                // than directly inside the load callback.
                ProjectInfo.LoadProject(projectFile,
                    false,
                    _project => WindowManager.OnPostInput.DoOnce(() =>
                    {
                        mLocalProject = _project as GMProject;
                        ChatsLoaded = true;
                    }),
                    null,
                    _project => { 
                        Log.WriteLine(eLog.Critical, "Error loading chat project: '{0}'", projectFile);
                        WindowManager.OnPostInput.DoOnce(() => ChatsLoaded = true); 
                    });
            }
            else
            {
                ChatsLoaded = true;
            }
        }

        /// <summary>
        /// Runs the action immediately if chats are loaded; otherwise runs it once on the next
        /// OnChatsLoaded.
        /// </summary>
        public static void WhenChatsLoadedDo(Action _action)
        {
            if (ChatsLoaded)
            {
                _action();
            }
            else
            {
                OnChatsLoaded.DoOnce(() => _action());
            }
        }

        public static IEnumerable<GMAIChat> GetAllChats()
        {
            // Private chats come first, then shared ones.
            return LocalChats.Concat(PublicChats);
        }

        #endregion LOCAL PROJECT

        #region ---- EDIT CHATS ----

        /// <summary>
        /// A logged-in user's new chat goes into the private project, which is built in memory if
        /// needed; otherwise it goes into the main project. Returns null when there is no target
        /// project or adding fails.
        /// </summary>
        public static GMAIChat CreateNewChat(string _displayName = null)
        {
            GMProject targetProj;
            if (IDE.CurrentUser.IsLoggedIn)
            {
                CreateProject();
                targetProj = mLocalProject;
            }
            else
            {
                targetProj = ProjectInfo.Current;
            }

            if (targetProj == null)
            {
                return null;
            }

            string chatResName;
            ResourceBase foundChatRes = null; // Ensure unique name
            do
            {
                // Uses the first 8 hex characters of a GUID, for example chat_3f2a9c1b, and
                // retries until no chat of that name exists in the target project.
                string guid = Guid.NewGuid().ToString().Substring(0, 8);
                chatResName = "chat_" + guid;
                foundChatRes = targetProj.FindResourceByName(chatResName, typeof(GMAIChat));
            } while (foundChatRes != null);

            string displayName = _displayName ?? Language.GetString("AIAsst_DefaultNewChatName");
            GMAIChat chat = GMAIChat.CreateNew(chatResName, displayName, AuthorId, DateTime.UtcNow);

            if (!targetProj.AddResourceToProject(chat, targetProj, true))
            {
                return null;
            }

            OnChatListChanged.Throw();

            return chat;
        }

        public static string MakeInitialChatName(string _text)
        {
            const int maxCharsPerKeyWord = 32;

            // Remove control characters (new lines)
            string displayText = new string(_text.Where(_c => !char.IsControl(_c)).ToArray());

            string[] split = displayText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            string result = string.Empty;
            foreach (string word in split)
            {
                //Just make sure this word could fit...
                if (result.Length + word.Length < maxCharsPerKeyWord)
                {
                    if (result != string.Empty)
                    {
                        result += " ";
                    }
                    result += word;
                }
                else
                {
                    if (result != string.Empty)
                    {
                        result += "...";
                    }
                    break;
                }
            }

            // When even the first word is too long, the title becomes the first 29 characters of
            // the cleaned text plus "...", which is 32 characters in all; empty text gives an
            // empty string.
            if (result.Length == 0 && displayText.Length > maxCharsPerKeyWord - 3)
            {
                result = displayText.Substring(0, maxCharsPerKeyWord - 3) + "...";
            }

            return result;
        }

        /// <summary>
        /// Ignores empty or unchanged names and raises OnChatRenamed only on a real change; nothing
        /// is saved here.
        /// </summary>
        public static void RenameChat(GMAIChat chat, string newName)
        {
            if (!string.IsNullOrEmpty(newName) && newName != chat.displayName)
            {
                chat.displayName = newName;
                OnChatRenamed.Throw(chat);
            }
        }

        public static void DeleteChat(GMAIChat chat)
        {
            DeleteChats(new[] { chat });
        }

        /// <summary>
        /// Null chats are skipped; the list-changed event and the analytic count fire once per
        /// call, even when nothing was deleted.
        /// </summary>
        public static void DeleteChats(IEnumerable<GMAIChat> chats)
        {
            foreach (GMAIChat chat in chats)
            {
                if (chat != null)
                {
                    chat.RemoveResourceFromProject();
                    chat.Delete();
                }
            }

            OnChatListChanged.Throw();
            IDE.LogUsageCountAnalytic("aiasst_chats_deleted");
        }

        /// <summary>
        /// Does nothing if a private project already exists or no main project is open.
        /// </summary>
        static void CreateProject()
        {
            if (mLocalProject != null)
            {
                return;
            }

            if (ProjectInfo.Current == null)
            {
                return;
            }


            // Only the in-memory project is built here, at the path loads read; it gets files when saved.
            GMProject proj = new GMProject
            {
                name = ProjectInfo.Current.name
            };

            string path = LocalChatProjectPath;
            ProjectInfo.AddProjectPath(proj, path);
            mLocalProject = proj;
        }

        /// <summary>
        /// An empty private project is discarded and its folder deleted from disk, but only when it
        /// has a yyp path; a private project with no path and no chats stays in memory.
        /// </summary>
        public static void SaveLocalProject()
        {
            if (mLocalProject == null)
            {
                return;
            }

            if (mbLocalProjSaving)
            {
                return;
            }

            // If no chats in a project, delete it
            if (!LocalChats.Any())
            {
                string projectPath = mLocalProject.pathToYYP;
                if (!string.IsNullOrEmpty(projectPath))
                {
                    string folderPath = FileIO.FolderName(projectPath);
                    mLocalProject.Delete();
                    mLocalProject = null;
                    FileAPI.FileSystem.DeleteDirectory(folderPath, null, null, 0, null);
                }
                return;
            }

            mbLocalProjSaving = true;
            // The flag is cleared on both success and failure; progress reports are ignored.
            mLocalProject.Save(_sender => mbLocalProjSaving = false, 
                                (_sender, _progress) => { }, 
                                _sender => mbLocalProjSaving = false);
        }

        /// <summary>
        /// Loads only chats that still need it; once content arrives, OnChatUpdated fires from
        /// OnPostInput with a null entry and scroll-to-end set.
        /// </summary>
        public static void LoadChatContent(GMAIChat chat)
        {
            if (chat.NeedsLoad)
            {
                chat.LoadContent(() => WindowManager.OnPostInput.DoOnce(() => OnChatUpdated.Throw(chat, null, true)));
            }
        }

        /// <summary>
        /// A null chat gives an empty list; entries are sorted by dateTime, ascending for NewLast
        /// and descending otherwise.
        /// </summary>
        public static IEnumerable<GMAIChatEntry> GetChatEntries(GMAIChat _chat, eChatSort sort, eChatFilter filter)
        {
            if (_chat == null)
            {
                return new List<GMAIChatEntry>(); 
            }
            var entries = _chat.GetChatEntries();
            return sort == eChatSort.NewLast ? entries.OrderBy(_entry => _entry.dateTime) : entries.OrderByDescending(_entry => _entry.dateTime);
        }

        public static bool IsValidQuery(string query)
        {
            // The query is trimmed before the length check, so " a " is rejected and "hi" is
            // accepted.
            return query != null && query.Trim().Length >= 2;
        }

        /// <summary>
        /// Sends a query to the AI service
        /// </summary>
        public static void SendQuery(string _query, GMAIChat chat, IAIChatService _ai)
        {
            if ((chat == null) || (_ai == null) || !IsValidQuery(_query))
            {
                return;
            }

            // The entry is added with a null response and shown at once; the reply fills it in
            // later.
            GMAIChatEntry chatEntry = chat.AddChatEntry(_query, null, AuthorId, DateTime.UtcNow, _ai.FriendlyName, _ai.IsPremium);

            OnChatUpdated.Throw(chat, chatEntry, true);

            // If a cancelled request's callback arrives in the Cancelled state,
            // ProcessQueryResponse returns null and that request's entry keeps a null response.
            CancelCurrentRequest();

            // The callback captures this chatEntry, so the reply goes to the entry it belongs to
            // even if the user has since switched chats.
            mCurrentRequest = _ai.SendQuery(_query, (_response, _authSuccess) =>
            {
                WindowManager.OnPostInput.DoOnce(() =>
                {
                    string response = ProcessQueryResponse(_response, _authSuccess);

                    if (response != null)
                    {
                        chatEntry.response = response;
                        OnChatUpdated.Throw(chat, chatEntry, true);
                    }
                });
            });

            IDE.LogUsageCountAnalytic(_ai.IsPremium ? "aiasst_premium_queries" : "aiasst_free_queries");
        }

        public static void CancelCurrentRequest()
        {
            if (mCurrentRequest != null)
            {
                mCurrentRequest.Cancel();
                mCurrentRequest = null;
            }
        }

        static AIResponse mCurrentRequest;

        /// <summary>
        /// Returns null for a cancelled response, so callers leave the entry unchanged; an
        /// authorization failure or any other non-success state is written to the studio console
        /// and the log, and is replaced by the localized undelivered text.
        /// </summary>
        static string ProcessQueryResponse(AIResponse _response, bool _authSuccess)
        {
            string responseText = null;
            string logError = null;

            if (_response.State == AIResponseState.Cancelled)
            {
                return null;
            }

            if (!_authSuccess)
            {
                logError = "AIAssistant: Authorization failed";
            }
            else if (_response.State != AIResponseState.Success)
            {
                logError = $"AIAssistant Error: {_response.State} : {_response.GetResultString()}";
            }
            else
            {
                responseText = _response.Answer;
            }

            if (logError != null)
            {
                StudioConsole.WriteLine(logError);
                Log.WriteLine(eLog.Critical, logError);
                responseText = Language.GetString("AIAsst_Undelivered");
            }

            return responseText;
        }

        /// <summary>
        /// Re-sends the entry's original query; on a reply it overwrites the response, resets the
        /// rating flag to neutral, and records the service name and a level of 1 for premium or 0
        /// otherwise, without scrolling to the end.
        /// </summary>
        public static void RegenerateResponse(GMAIChat chat, GMAIChatEntry chatEntry, IAIChatService _ai)
        {
            if (chat == null || chatEntry == null || _ai == null)
            {
                return;
            }

            CancelCurrentRequest();
            mCurrentRequest = _ai.SendQuery(chatEntry.query, (_response, _authSuccess) =>
            {
                WindowManager.OnPostInput.DoOnce(() =>
                {
                    string response = ProcessQueryResponse(_response, _authSuccess);
                    if (response != null)
                    {
                        chatEntry.response = response;
                        chatEntry.responseFlag = GMAIChatEntry.eResponseFlag.neutral;
                        chatEntry.assistant = _ai.FriendlyName;
                        chatEntry.aiLevel = _ai.IsPremium ? 1 : 0;
                        OnChatUpdated.Throw(chat, chatEntry, false);
                    }
                });
            });

            IDE.LogUsageCountAnalytic("aiasst_regen");
        }

        public static void DeleteChatResponse(GMAIChat chat, GMAIChatEntry chatEntry)
        {
            // The update is raised only when the chat reports that the entry was removed.
            if (chat.DeleteChatEntry(chatEntry))
            {
                OnChatUpdated.Throw(chat, null, false);
            }
        }

        /// <summary>
        /// Anything outside the private project counts as shared, including every chat when no
        /// private project exists.
        /// </summary>
        public static bool IsChatShared(GMAIChat _chat)
        {
            if (mLocalProject != null && _chat.project == mLocalProject)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Toggles where a chat lives: a shared chat moves into the private project, which is
        /// created if needed, and a private chat moves into the main project. Only logged-in users
        /// can do this, and failures are logged with the chat left where it was.
        /// </summary>
        public static void ChangeChatSharing(GMAIChat chat)
        {
            if (!IDE.CurrentUser.IsLoggedIn || chat == null)
            {
                return;
            }

            GMProject fromProj = chat.project;
            if (fromProj == null)
            {
                Log.WriteLine(eLog.Critical, "ChatManager:ChangeChatSharing: null chat.project for " + chat.name + ":" + chat.displayName);
                return;
            }

            bool bSharing = IsChatShared(chat);
            GMProject ipProj = ProjectInfo.Current;
            string localProjectDir = RalvoVel.GetDirectoryName(LocalChatProjectPath);
            string sharedProjDir = RalvoVel.GetDirectoryName(ProjectInfo.Current.pathToYYP);
            string src;
            string dst;
            GMProject toProj;
            if (bSharing)
            {
                if (mLocalProject == null)
                {
                    CreateProject();
                }
                toProj = mLocalProject;
                src = sharedProjDir;
                dst = localProjectDir;
            }
            else
            {
                toProj = ipProj;
                src = localProjectDir;
                dst = sharedProjDir;
            }
            // Names the destination: a chat that is shared now becomes PRIVATE.
            string privOrPub = bSharing ? "PRIVATE" : "PUBLIC";
            string msg = $"Changing visiblilty for chat: {chat.name}:{chat.displayName} to {privOrPub}";
            try
            {
                // check if chatname already exists
                var res = toProj.FindResourceByName(chat.name);
                // A name clash in the destination stops the move before any files or resources are
                // touched.
                if (res != null)
                {
                    Log.WriteLine(eLog.Critical, msg);
                    Log.WriteLine(eLog.Critical, "FAILED - chat name already exists on destination project");
                    return;
                }

                // move chat files to new project folder
                string srcFolder = RalvoVel.Combine(src, chat.GetDirectory());
                string dstFolder = RalvoVel.Combine(dst, chat.GetDirectory());
                // Files are copied before the resource is moved, so a failed copy returns with the
                // chat still whole in its source project; the source folder is deleted only after
                // a successful copy.
                if (FileIO.CheckFolderExists(srcFolder))
                {
                    if (!FileIO.CopyFolder(srcFolder, dstFolder, null))
                    {
                        Log.WriteLine(eLog.Critical, msg);
                        Log.WriteLine(eLog.Critical, $"FAILED - copying files from '{srcFolder}' to '{dstFolder}'");
                        return; // FAIL
                    }
                    else
                    {
                        FileAPI.FileSystem.DeleteDirectory(srcFolder, null, null, 0, null);
                    }
                }

                fromProj.RemoveResourceFromStorage(chat);
                fromProj.RemoveResource(chat);
                chat.project = null;
                toProj.AddResourceToProject(chat, toProj, true);
                // Both sides are saved: the main project through a save request and the private
                // project directly, which also deletes the private project and its folder if this
                // move emptied it.
                FileIO.RequestProjectSave();

                SaveLocalProject();
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, $"ChatManager:Exception changing visiblilty for chat: {chat.name}:{chat.displayName} to {privOrPub}");
                Log.WriteLine(eLog.Critical, e.ToString());
            }
        }


        #endregion EDIT CHATS
    }
}
