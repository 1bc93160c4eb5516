/*
 * Runs the server side of a settings sync for a game or a mod. MakeRequest fetches the list of
 * existing entries. OnRequestSucceeded then either extracts data for the entry whose guid is
 * already in the options, or creates a new entry on the server. The result is kept in gameData,
 * which ApplyDataFromGxcInMainThread hands to the synchronizer. Before a mod is created,
 * ValidateUniqueProjectIdAndWait may show a confirm dialog on the post-layout pass and block the
 * caller until the dialog closes. Failures are reported through IncorrectDataReceived,
 * GroupNotFound or CreationCancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Plugins.Build;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    public sealed class TormeViaSettingsRequestManager : SettingsRequestManager
    {
        /// <summary>
        /// Raw list response, kept so ExtractGameData can read the selected entry from it without a
        /// second request.
        /// </summary>
        private string allGamesResponse;
        /// <summary>
        /// Null until MakeRequest assigns it; while it is null, ValidateUniqueProjectIdAndWait
        /// returns true without checking anything.
        /// </summary>
        private Dictionary<string, GXGameInfo> gamesList;
        private Dictionary<string, object> gameData;
        public bool SaveSettingsFromGadgetsBeforeSync { get; set; } = true;

        private TormeViaSynchronizer synchronizer;
        
        private bool fCreatedGame;

        private IGXOptionAccessor Adapter => context.Adapter;

        public WeakEventStruct<Action> GroupNotFound = new WeakEventStruct<Action>();
        private readonly OperaGroupsManagerFacade groupsManager;
        /// <summary>
        /// Set once in the constructor; it picks the mod or game variant of each server call and of
        /// the dialog text.
        /// </summary>
        private bool HandlesMods;

        public TormeViaSettingsRequestManager(TormeViaSynchronizer synchronizer, OperaAuthorization operaAuthorization, ITormeViaSettingsContext context, OperaGroupsManagerFacade groupsManager, bool _handleMods) : base(operaAuthorization, context)
        {
            this.synchronizer = synchronizer;
            this.groupsManager = groupsManager;
            HandlesMods = _handleMods;
        }

        protected override void SetupBeforeSynchronization()
        {
            // Cleared first so data from an earlier run is not applied if this run fails before
            // assigning new data.
            gameData = null;
            synchronizer.SetupBeforeSynchronization();
        }

        protected override bool MakeRequest()
        {
            bool success;
            if (HandlesMods == true)
            {
                gamesList = operaAuthorization.GXC_ListMods(out allGamesResponse, out success);

            }
            else
            {
                gamesList = operaAuthorization.GXC_ListGames(out allGamesResponse, out success);
            }
            return success;
        }

        protected override void OnRequestNotSucceeded()
        {
            gameData = null;
            IncorrectDataReceived.Throw(null, null);
        }

        public void UploadCancelled()
        {
            // Destroying the dialog lets the OnDestroyed handler registered in
            // ValidateUniqueProjectIdAndWait clear the wait flag.
            m_confirmDialog?.Destroy();
        }

        object m_dialogLock = new object();
        /// <summary>
        /// Returns true when there is no conflict or the user confirms. It returns false when the
        /// user declines or the dialog closes any other way.
        /// </summary>
        public bool ValidateUniqueProjectIdAndWait()
        {
            if(gamesList == null)
            {
                return true;
            }

            GMMainOptions mainOptions = ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions();
            string projectId = mainOptions.option_gameguid;
            string gameId = Adapter.guid;
            bool isUniqueProjectId = false;
            if (HandlesMods == true)
            {
                // For mods, any listed entry with the same project id counts as a conflict.
                isUniqueProjectId = gamesList.Any(_item => _item.Value.projectId == projectId);
            }
            else
            {
                // FirstOrDefault on a dictionary yields a default pair with a null Value when no
                // entry has this id, so ?. gives null and the game counts as not on the server; an
                // entry with an empty project id counts the same way.
                bool Current_guid_not_on_server = string.IsNullOrEmpty(gamesList.FirstOrDefault(_item => _item.Value.id == gameId).Value?.projectId);
                if (Current_guid_not_on_server)
                {
                    // Only in that case is another entry, with a different id but the same project
                    // id, a conflict.
                    isUniqueProjectId = gamesList.Any(_item => _item.Value.id != gameId && _item.Value.projectId == projectId);
                } 
            }

            if (isUniqueProjectId)
            {
                // Set before the callback is queued, so the wait loop below starts even though the
                // dialog appears later.
                m_waitForDialog = true;
                m_dialogConfirmed = false;
                WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
                {
                    if (m_confirmDialog != null)
                    {
                        // Listeners are cleared before an older dialog is destroyed, so its
                        // handler cannot reset m_waitForDialog and m_confirmDialog, which the new
                        // dialog now uses.
                        var eventHandler = m_confirmDialog.OnDestroyed;
                        eventHandler.ClearListeners();
                        m_confirmDialog.Destroy();
                    }

                    string _mainText = (HandlesMods == true) ? "gxc_newmod_guid_message" : "gxc_newgame_guid_message";
                    m_confirmDialog = ConfirmDialog.ShowDialog(
                        "OKCancelDialog",
                        (ConfirmDialog.eResult _result) =>
                        {
                            m_dialogConfirmed = _result == ConfirmDialog.eResult.Yes;

                            if (_result == ConfirmDialog.eResult.No)
                            {
                                // Declining gives the project a fresh guid, and the method still
                                // returns false.
                                ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions().option_gameguid = Guid.NewGuid().ToString();
                            }
                        },
                        _mainText,
                        "Dialog_Warning",
                        null,
                        true
                    );

                    var destroyEventHandler = m_confirmDialog.OnDestroyed;
                    destroyEventHandler.DoEveryTime(
                        (GUIBase _g) =>
                        {
                            m_confirmDialog = null;
                            m_waitForDialog = false;
                        }
                    );

                }));
                
                if (m_waitForDialog)
                {
                    // Blocks the calling thread, polling every millisecond, until the OnDestroyed
                    // handler clears the flag.
                    while (m_waitForDialog)
                    {
                        Thread.Sleep(1);
                    }

                    // Only an explicit Yes returns true.
                    if (m_dialogConfirmed == true)
                    {
                        return true;
                    }
                    return false;
                }
            }

            return true;
        }
        private ConfirmDialog m_confirmDialog;

        private bool m_waitForDialog;

        private bool m_dialogConfirmed;

        protected override void OnRequestSucceeded()
        {
            string gameName = MacroExpansion.Expand(Adapter.game_name);
            string gameId = Adapter.guid;
            string groupId = Adapter.team_id;
            // True when the options already hold a guid; in that case no entry is created.
            fCreatedGame = !string.IsNullOrEmpty(gameId);

            if (fCreatedGame)
            {
                gameData = synchronizer.ExtractGameData(allGamesResponse, Adapter.guid);
            }
            else
            {
                // The project id check runs here only for mods, and only when a list was received.
                bool CheckForConflictingGUIDNotCompleted = (gamesList != null) && (HandlesMods == true);
                if (CheckForConflictingGUIDNotCompleted)
                {
                    if(ValidateUniqueProjectIdAndWait() == false)
                    {
                        //cancel creation
                        CreationCancelled.Throw();
                        return;
                    }
                }

                (bool success, string newSelectedItemId)  result = groupsManager.UpdateGroupId(groupId);
                // A group that can't be resolved stops creation before any create request is sent.
                if (result.success == false)
                {
                    GroupNotFound.Throw();
                    return;
                }

                groupId = result.newSelectedItemId;
                
                string responseBody;
                bool success = HandlesMods ? operaAuthorization.GXC_Create_MOD(MacroExpansion.Expand("${gxc_server}"), gamesList, gameName, groupId, out responseBody)
                                           : operaAuthorization.GXC_Create_GAME(MacroExpansion.Expand("${gxc_server}"), gamesList, gameName, groupId, out responseBody);
                if (success == false)
                {
                    string gxcMessageGameNameTaken = null;
                    string[] gxcMessageArguments = null;

                    List<string> errorLogCodes = ErrorMessageHandler.ExtractErrorCodesFromResponse(responseBody);
                    // Only a response whose single error code is game_name_taken gets the specific
                    // message, with the game name as its argument. Any other failure passes a null
                    // message and null arguments.
                    if ((errorLogCodes != null) && (errorLogCodes.Count == 1) && (errorLogCodes[0] == "game_name_taken"))
                    {
                        gxcMessageGameNameTaken = "gxc_msg_game_name_taken";
                        gxcMessageArguments = new string[] { gameName };
                    }

                    IncorrectDataReceived.Throw(gxcMessageGameNameTaken, gxcMessageArguments);
                    return;
                }

                // Reads the new entry from the create response rather than from the list fetched
                // earlier.
                gameData = synchronizer.ExtractCreatedGameData(responseBody);
            }

        }

        protected override void ApplyDataFromGxcInMainThread()
        {
            // gameData may be null here when the request failed or creation stopped early.
            synchronizer.UpdateOptions(gameData);
        }

    }
}
