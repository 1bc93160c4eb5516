/*
 * Coordinates syncing of project settings with a remote service, with one static instance for
 * games and one for mods, chosen by preference-name prefix. The constructor passes a shared
 * context into authorization, a settings synchronizer and two request managers: one for game
 * settings and one for user data. It then subscribes the UI switcher and local handlers to their
 * events, so the UI follows sync start, end, received data and failures. InitializeDependencies
 * must run before window-dependent work, because it sets the context's saver and window. Chained
 * operations start a background task that polls a request manager until it finishes, and they go
 * on only if it did not fail.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using SolbeTec.Plugins.Build;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    public sealed class TormeViaSettingsMediator : ILayoutMediator, IOperaAuthorizedModule
    {
        /// <summary>
        /// The argument is true only when creation is cancelled; incorrect data, a missing game and
        /// a missing group all pass false.
        /// </summary>
        public WeakEventStruct<Action<bool>> SynchronizationFailed = new WeakEventStruct<Action<bool>>();
        
        private OperaAuthorization operaAuthorization;
        private TormeViaSynchronizer synchronizer;
        private TormeViaSettingsRequestManager gameSettingsRequestManager;
        private UserDataRequestManager userDataRequestManager;
        private BuildVersionsSynchronizer buildVersionsSynchronizer;
        private IOptionsSaver optionsSaver;
        private GxEntityInformationManager gamesInformationManager;
        private TormeViaSettingsUiSwitcher uiSwitcher;
        private TormeViaSettingsContext context;
        private eMediatorType m_mediatorType;
        public static TormeViaSettingsMediator Game { get; private set; }
        public static TormeViaSettingsMediator Mod { get; private set; }

        /// <summary>
        /// Both instances are built once, when the class is first used.
        /// </summary>
        static TormeViaSettingsMediator()
        {
            Game = new TormeViaSettingsMediator(eMediatorType.Game);
            Mod = new TormeViaSettingsMediator(eMediatorType.Mod);
        }

        /// <summary>
        /// For example, "game.TormeVia.Mod.x" gives Mod; any other name, including one without
        /// either prefix, gives Game. A null name throws.
        /// </summary>
        public static TormeViaSettingsMediator GetInstance(string _prefName)
        {
            if (_prefName.StartsWith("game.TormeVia.Game."))
            {
                return Game;
            }
            if (_prefName.StartsWith("game.TormeVia.Mod."))
            {
                return Mod;
            }
            return Game;
        }

        public CancellationTokenSource CancelToken => context.CancelToken;
        public bool SettingsSyncIsOn => gameSettingsRequestManager.SettingsSyncIsOn;
        private ProfileRequestManager profileRequestManager => ProfileRequestManager.Instance;
        public Window Window => context.Window;
        public enum eMediatorType
        {
            Game,
            Mod
        }
        
        public TormeViaSettingsMediator(eMediatorType _type)
        {
            m_mediatorType = _type;
            // The mod mediator tracks mods; the game mediator tracks games.
            gamesInformationManager = _type == eMediatorType.Mod 
                ? ModsInformationManager.Instance
                : GamesInformationManager.Instance;
            uiSwitcher = new TormeViaSettingsUiSwitcher(m_mediatorType == eMediatorType.Mod);
            context = new TormeViaSettingsContext();
            
            operaAuthorization = new OperaAuthorization(this, new ErrorMessageHandler(this, Language.GetString));
            buildVersionsSynchronizer = new BuildVersionsSynchronizer(context);
            synchronizer = new TormeViaSynchronizer(context,buildVersionsSynchronizer, m_mediatorType == eMediatorType.Mod);
            // A game missing on the server raises SynchronizationFailed and shows a warning.
            synchronizer.GameNotFound.DoEveryTime(OnGameNotFoundOnGxc);
            var operaGroupsManager = new OperaGroupsManagerFacade(this);
            
            gameSettingsRequestManager = new TormeViaSettingsRequestManager(synchronizer, operaAuthorization, context, operaGroupsManager, m_mediatorType == eMediatorType.Mod);
            SubscribeObserver(gameSettingsRequestManager);
            // Once game settings are applied, the switcher selects the game named in the options.
            gameSettingsRequestManager.DataApplied.DoEveryTime(() => uiSwitcher.SelectGameFromOptions());
            gameSettingsRequestManager.GroupNotFound.DoEveryTime(OnGroupNotFound);
            
            userDataRequestManager = new UserDataRequestManager(operaAuthorization, context, operaGroupsManager, m_mediatorType == eMediatorType.Mod);
            SubscribeObserver(userDataRequestManager);
            userDataRequestManager.DataApplied.DoEveryTime(uiSwitcher.SetupUi);
            
            // Changing the game in the UI starts a sync for that game, or resets the versions if
            // none is selected.
            uiSwitcher.GameSelectionChanged.DoEveryTime(SynchronizeExistingGameWithGxc);
        }

        public void UploadCancelled()
        {
            gameSettingsRequestManager?.UploadCancelled();
        }

        public bool ValidateUniqueProjectIdAndWait()
        {
            // True when no request manager exists; otherwise the result comes from the request
            // manager's own check.
            return gameSettingsRequestManager == null || gameSettingsRequestManager.ValidateUniqueProjectIdAndWait();
        }
        
        /// <summary>
        /// Wires the events that both request managers share, so login, sync progress, closing and
        /// failures reach the UI and console the same way.
        /// </summary>
        private void SubscribeObserver(SettingsRequestManager requestManager)
        {
            requestManager.LoginStarted.DoEveryTime(() => Output("tormevia_out_start_login"));
            requestManager.SynchronizationStarted.DoEveryTime(uiSwitcher.OnSyncBegin);
            // Received data both ends the sync display and rebuilds the UI.
            requestManager.SettingsDataReceivedFromServer.DoEveryTime(uiSwitcher.OnSyncEnd);
            requestManager.SettingsDataReceivedFromServer.DoEveryTime(uiSwitcher.SetupUi);
            requestManager.WindowClosedDuringRequest.DoEveryTime(uiSwitcher.Clear);
            requestManager.IncorrectDataReceived.DoEveryTime(OnIncorrectDataReceived);
            requestManager.CreationCancelled.DoEveryTime(OnCreationCancelled);
        }

        public void Add(GUIBase gui, Preference pref)
        {
            uiSwitcher.Add(gui, pref);
        }

        public void InitializeDependencies(IGXOptionAccessor adapter, IOptionsSaver optionsSaver)
        {
            this.optionsSaver = optionsSaver;
            context.OptionsSaver = optionsSaver;
            context.Adapter = adapter;
            // The window comes from the saver, so a null saver throws here. Closing the window
            // clears the switcher's UI.
            context.Window = optionsSaver.Window;
            context.Window.OnCloseBegin.DoEveryTime(new SolbeTec.GUI.Gadgets.Window.OnCloseDelegate(uiSwitcher.Clear));
            if (this.optionsSaver == null)
            {
                this.optionsSaver = optionsSaver;
            }
        }
        
        public void SetInitialState(IGXOptionAccessor adapter)
        {
            context.Adapter = adapter;
            // The adapter is set first because InitializeGadgets passes it to the switcher.
            InitializeGadgets();
        }

        public void InitializeGadgets()
        {
            uiSwitcher.Initialize(context.Adapter);
        }

        public void UpdateDataFromGXC()
        {
            OnUpdateUserDataStarted();
            userDataRequestManager.RequestDataFromGxc();
            // The follow-up settings sync is queued only when a game is selected, and it waits for
            // the user-data request to finish.
            if (!string.IsNullOrEmpty(gamesInformationManager.SelectedItemId))
            {
                SynchronizeWithGxcAfterUpdatingUserData();
            }
        }

        public void SynchronizeWithGxcAndUpdate()
        {
            SynchronizeWithGxc();
            // The user-data refresh runs on a background task only after this sync stops and did
            // not fail.
            UpdateUserDataAfterSynchronization();
        }

        public void SynchronizeWithGxc(bool useUserNextVersionForNewGame = false)
        {
            // The flag is set on the versions synchronizer before the request that reads it
            // starts.
            buildVersionsSynchronizer.UseUserNextVersionForNewGame = useUserNextVersionForNewGame;
            gameSettingsRequestManager.RequestDataFromGxc();
        }

        public void UpdateOptions(Dictionary<string, object> gameData)
        {
            synchronizer.UpdateOptions(gameData);
        }

        public void SynchronizeExistingGameWithGxc()
        {
            if (!string.IsNullOrEmpty(gamesInformationManager.SelectedItemId))
            {
                UpdateDataFromGXC();
            }
            else
            {
                // With no game selected, version becomes "0" and next_version is rebuilt, using 3
                // for a mod and 4 for a game; the options are then force-saved.
                var gameToBuildVersion = m_mediatorType == eMediatorType.Mod ? 3 : 4;
                context.Adapter.version = new BuildVersion("0", gameToBuildVersion);
                context.Adapter.next_version = new BuildVersion(gameToBuildVersion);
                gameSettingsRequestManager?.OptionsSaver?.ForceSave();
            }
        }

        public void Output(string _format, params object[] _parameters)
        {
            // Both the format and its parameters go through localisation before formatting, and
            // the result is written to the output console.
            var formatString = Language.GetLocalisedFormat(_format);
            var localisedParameters = Language.GetLocalisedParameters(_parameters);
            var lStringBuilder = new StringBuilder();
            lStringBuilder.AppendFormat(formatString, localisedParameters);
            StudioConsole.WriteLine(eOutputStream.Output, lStringBuilder.ToString());
        }

        private void SynchronizeWithGxcAfterUpdatingUserData()
        {
            // Runs on a thread-pool thread and checks every millisecond until the user-data
            // request reports it is no longer syncing.
            Task.Run(() =>
            {
                while (userDataRequestManager.SettingsSyncIsOn)
                {
                    System.Threading.Thread.Sleep(1);
                }
                // A failed user-data request stops the chain, so no settings sync follows.
                if (userDataRequestManager.Result == RequestResult.Failed)
                {
                    return;
                }
                SynchronizeWithGxc();
            });
        }

        private void UpdateUserDataAfterSynchronization()
        {
            Task.Run(() =>
            {
                // Waits in the same way for the settings request to end.
                while (gameSettingsRequestManager.SettingsSyncIsOn)
                {
                    System.Threading.Thread.Sleep(1);
                }
                if (gameSettingsRequestManager.Result == RequestResult.Failed)
                {
                    return;
                }
                OnUpdateUserDataStarted();
                userDataRequestManager.RequestDataFromGxc(false);
                // Subscribed after the request starts; UpdateSelection removes itself, so it runs
                // once per chain.
                userDataRequestManager.DataApplied.DoEveryTime(UpdateSelection);
            });
        }

        private void UpdateSelection()
        {
            userDataRequestManager.DataApplied.Remove(UpdateSelection);
            // Clearing the choice lets the switcher pick the game from the refreshed options.
            gamesInformationManager.SelectedItem = null;
            uiSwitcher.SelectGameFromOptions();
        }
        
        private void OnCreationCancelled()
        {
            SynchronizationFailed.Throw(true);
        }
        
        private void OnIncorrectDataReceived(string _locMsg, params string[] _args)
        {
            SynchronizationFailed.Throw(false);
            uiSwitcher.SetupUi();
            Output("Incorrect game data received from GXC.");
            // An empty message key falls back to the generic incorrect-data text.
            var message = !string.IsNullOrEmpty(_locMsg) ? _locMsg : "opera_sync_incorrect_data";
            // The dialog is deferred until after the next layout pass, not shown from within the
            // event.
            IDE.WindowManager.ScheduleSingleCallOnPostLayout(() =>
            {
                MessageDialog.ShowError(message, null, _args);
            });
        }

        private void OnGameNotFoundOnGxc()
        {
            SynchronizationFailed.Throw(false);
            Output("opera_sync_game_not_found");
            IDE.WindowManager.ScheduleSingleCallOnPostLayout(() =>
            {
                MessageDialog.ShowWarning("opera_sync_incorrect_data", "opera_sync_game_forced_new");
            });
        }

        private void OnGroupNotFound()
        {
            // Like a missing game, a missing group counts as a failure rather than a cancellation.
            SynchronizationFailed.Throw(false);
            Output("opera_sync_group_not_found");
            IDE.WindowManager.ScheduleSingleCallOnPostLayout(() =>
            {
                MessageDialog.ShowWarning("opera_sync_incorrect_data", "opera_sync_group_not_found");
            });
        }

        private void OnUpdateUserDataStarted()
        {
            Output("opera_sync_update_user_data_started");
        }
    }
}
