/*
 * Enables, disables and relabels the sync-related settings gadgets for a game or a mod. Add is
 * called once per preference gadget; it stores those whose option name starts with the prefix
 * chosen in the constructor into typed fields and wires change handlers for the game id, name and
 * group selectors. Once Initialize supplies the option accessor, SetupUi queues a single
 * post-layout pass. That pass runs the strategies in switchUiStrategies in order until one returns
 * true, then reselects the game id. uiSetupIsOn is set during the pass so the handlers ignore
 * selection changes it causes, and OnSyncBegin and OnSyncEnd toggle the state the first strategy
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins.Build;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    public sealed class TormeViaSettingsUiSwitcher
    {
        private IdAndNameDropdownList gameId;
        private TextBox gameName;
        private BuildVersionGadget version;
        private BuildVersionGadget nextVersion;
        private TormeViaSyncGadget syncButton;
        private IdAndNameDropdownList groupSelector;
        private Label groupTip;
        private Label validCharactersTip;
        private GUIBase updateDataGadget;
        public WeakEventStruct<Action> GameSelectionChanged = new WeakEventStruct<Action>();
	    
        private IGXOptionAccessor m_adapter;
        private List<URLButonGadget> urlButtons = new List<URLButonGadget>();
        private readonly List<Func<bool>> switchUiStrategies;
        /// <summary>
        /// Rebuilt on every access, so URL buttons added later are included; because it reads
        /// syncButton.button, the sync button must already be set.
        /// </summary>
        private GUIBase[] gadgetsInactiveOnSynchronization => new GUIBase[] { gameId, gameName, version, nextVersion, syncButton.button, groupSelector, groupTip, updateDataGadget }
                                                             .Concat(urlButtons.Select(x => x.button))
                                                             .ToArray();

        
        private bool syncIsOn;
        private string lastGuidText;
        private TormeViaValidNamesChecker gameNameChecker = new TormeViaValidNamesChecker();
        private GUIBase newGui;
        private string m_optionPathRoot;
        private GxEntityInformationManager m_gamesInformation;
        private GroupsInforamitonManager m_groupsInformation;
        private bool uiSetupIsOn;
        private bool setupIsScheduled;

        /// <summary>
        /// _mod picks the option prefix and the singleton managers for mods or games; everything
        /// else is shared.
        /// </summary>
        public TormeViaSettingsUiSwitcher(bool _mod)
        {
            if (_mod)
            {
                m_optionPathRoot = "game.TormeVia.Mod.";
                m_gamesInformation = ModsInformationManager.Instance;
                m_groupsInformation = ModGroupsInformationManager.Instance;
            }
            else
            {
                m_optionPathRoot = "game.TormeVia.Game.";
                m_gamesInformation = GamesInformationManager.Instance;
                m_groupsInformation = GameGroupsInformationManager.Instance;
            }

            // Order matters: the in-progress check must win over the others. The last entry always
            // returns true, so every pass applies exactly one state.
            switchUiStrategies = new List<Func<bool>>
            {
                SynchronizationIsInProcess,
                EmptyGUID,
                HasGUIDAndUserNotLoggedIn,
                HasGUIDAndUserIsLoggedIn
            }; 
        }

        public void Add(GUIBase gui, Preference pref)
        {
            if (!pref.name.StartsWith(m_optionPathRoot))
            {
                return;
            }

            // For example "game.TormeVia.Game.project_id" becomes "project_id".
            string name = pref.name.Substring(m_optionPathRoot.Length);
            // Stored before the switch because SetNewGadgetTo reads it. The cast uses as, so a
            // gadget of another type leaves the field null.
            newGui = gui;

            // URL buttons are collected whatever their option name.
            if (gui is URLButonGadget)
            {
                urlButtons.Add(gui as URLButonGadget);
            }
            else
            {
                switch (name)
                {
                    case "project_id":
                        SetNewGadgetTo(ref gameId);
                        UpdateGameIdGadget();
                        // The handler is attached after UpdateGameIdGadget has restored the
                        // earlier selection.
                        gameId.OnValueChanged.DoEveryTime(OnGameSelectionChanged);
                        break;
                    case "Product Information.valid_characters_tip":
                        SetNewGadgetTo(ref validCharactersTip);
                        SetupValidCharacterTip();
                        break;
                    case "Product Information.game_name":
                        SetNewGadgetTo(ref gameName);
                        gameName.OnTextChanged.DoEveryTime(_ => SetupUi());
                        break;
                    case "Product Information.version":
                        SetNewGadgetTo(ref version);
                        break;
                    case "Product Information.nextversion":
                        SetNewGadgetTo(ref nextVersion);
                        break;
                    case "Product Information.podfile_lock":
                        SetNewGadgetTo(ref syncButton);
                        break;
                    case "Product Information.team_name":
                        // This gadget is never stored; it is deactivated here and no strategy
                        // touches it again.
                        gui.Deactivated = true;
                        break;
                    case "Product Information.team_id":
                        SetNewGadgetTo(ref groupSelector);
                        SelectPreviouslySelectedGroup();
                        groupSelector.OnValueChanged.DoEveryTime(OnGroupSelectionChanged);
                        break;
                    case "Product Information.team_tip":
                        SetNewGadgetTo(ref groupTip);
                        break;
                    case "sso_update_data_from_gxc":
                        SetNewGadgetTo(ref updateDataGadget);
                        // Profile info is requested as soon as the update-data gadget exists.
                        ProfileRequestManager.Instance.RequestProfileInfo();
                        break;
                }
            }
        }

        private void SetupValidCharacterTip()
        {
            validCharactersTip.ContentColour = Colour.Red;
            validCharactersTip.RequestDisabled = true;
        }

        private void OnGameSelectionChanged(string newText)
        {
            // Ignores changes made by the scheduled setup pass itself, which reselects the game
            // id.
            if (uiSetupIsOn)
            {
                return;
            }

            GameSelectionChanged.Throw();
            string newSelectedItemId = m_gamesInformation.SelectedItemId;
            // Kept for SetTipLabelForEnteredGuid, which falls back to the adapter guid while this
            // is empty.
            lastGuidText = newText;

            SetupUi();
        }

        private void OnGroupSelectionChanged(string newText)
        {
            if (uiSetupIsOn)
            {
                return;
            }
            UpdateGroupOnGxcTip();
        }

        private void SetNewGadgetTo<T>(ref T gadget) where T : GUIBase
        {
            gadget = newGui as T;
        }

        public void Clear()
        {
            // Called while gameId is still set, because OnSyncEnd does nothing once IsInitialized
            // is false.
            OnSyncEnd();
            gameId = null;
            gameName = null;
            version = null;
            nextVersion = null;
            syncButton = null;
            m_adapter = null;
            groupSelector = null;
            urlButtons.Clear();
            // The managers are shared singletons, so their selection is reset for the next set of
            // gadgets.
            m_gamesInformation.SelectedItem = null;
            m_groupsInformation.SelectedItem = null;
        }

        public void Initialize(IGXOptionAccessor adapter)
        {
            m_adapter = adapter;
            SetupUi();
        }

        public void SetupUi()
        {
            if (m_adapter == null)
            {
                return;
            }

            if (!IsInitialized())
            {
                return;
            }

            // setupIsScheduled coalesces calls. For example, three text changes before the next
            // layout produce one strategy pass, and the flag is cleared at the end of that pass.
            if (setupIsScheduled)
            {
                return;
            }

            if (gameId.Destroyed)
            {
                return; 
            }

            setupIsScheduled = true;
            IDE.WindowManager.ScheduleSingleCallOnPostLayout(() =>
            {
                // uiSetupIsOn wraps the whole pass, so selection handlers triggered by it return
                // early.
                uiSetupIsOn = true;
                ApplyUiStrategies();
                UpdateGameIdGadget();
                uiSetupIsOn = false;
                setupIsScheduled = false;
            });
        }

        private void ApplyUiStrategies()
        {
            foreach (var eachStrategy in switchUiStrategies)
            {
                // The first strategy that returns true has already configured the gadgets, so
                // later strategies are not run.
                if (eachStrategy())
                {
                    break;
                }
            }
        }

        public void OnSyncBegin()
        {
            if (!IsInitialized())
            {
                return;
            }
            // Only the start of a sync refreshes the UI. OnSyncEnd just clears the flag and leaves
            // the refresh to the next SetupUi call.
            syncIsOn = true;
            SetupUi();
        }

        public void OnSyncEnd()
        {
            if (!IsInitialized())
            {
                return;
            }
            syncIsOn = false;
        }

        /// <summary>
        /// No selected game id means a new entry is about to be registered. The name, group and
        /// next version stay editable, while the version and URL buttons are switched off.
        /// </summary>
        private bool EmptyGUID()
        {
            if (!string.IsNullOrEmpty(m_gamesInformation.SelectedItemId))
            {
                return false;
            }

            Activate(gameId, gameName, nextVersion, groupSelector, groupTip, updateDataGadget);
            Deactivate(urlButtons);
            // The tip is enabled first; UpdateGroupOnGxcTip then disables it again unless the
            // selected group is missing on the server.
            groupTip.RequestDisabled = false;
            Deactivate(version);
            UpdateGroupOnGxcTip();
            SelectPreviouslySelectedGroup();
            // The sync button is not in the Activate list above, so its state here comes only from
            // the name check.
            SetGadgetsDependingOnValidCharacters();
            syncButton.button.LocalisedLabel = "opera_sync_register_new_game";
            return true;
        }

        private bool SynchronizationIsInProcess()
        {
            if (!syncIsOn)
            {
                return false;
            }

            // All editable gadgets and URL buttons are deactivated while a sync runs.
            Deactivate(gadgetsInactiveOnSynchronization);
            Hide(groupTip, validCharactersTip);
            syncButton.button.LocalisedLabel = "opera_sync_syncronization_on";
            SetTipLabelForEnteredGuid();
            SelectPreviouslySelectedGroup();
            return true;
        }

        /// <summary>
        /// Sets the same gadget states as HasGUIDAndUserIsLoggedIn; the only difference is that it
        /// returns false when a user is logged in.
        /// </summary>
        private bool HasGUIDAndUserNotLoggedIn()
        {
            if (OperaAuthorization.UserIsLogged())
            {
                return false;
            }

            Activate(gameId, nextVersion, updateDataGadget);
            Activate(urlButtons);
            Deactivate(gameName, version, groupSelector, syncButton.button);
            Hide(groupTip, validCharactersTip);
            syncButton.button.LocalisedLabel = "opera_sync_register_new_game";
            SetTipLabelForEnteredGuid();
            SelectGroupFromOptions();
            return true;
        }

        /// <summary>
        /// Has no condition, so it is the fallback once the earlier strategies have declined.
        /// </summary>
        private bool HasGUIDAndUserIsLoggedIn()
        {
            Activate(gameId, nextVersion, updateDataGadget);
            Activate(urlButtons);
            Deactivate(gameName, version, groupSelector, syncButton.button);
            Hide(groupTip, validCharactersTip);
            syncButton.button.LocalisedLabel = "opera_sync_register_new_game";
            SetTipLabelForEnteredGuid();
            SelectGroupFromOptions();
            return true;
        }

        private void Activate(IEnumerable<GUIBase> guis)
        {
            Activate(guis.ToArray());
        }

        private void Activate(params GUIBase[] guis)
        {
            SetDeactivated(false, guis);
        }

        private void Deactivate(IEnumerable<GUIBase> guis)
        {
            Deactivate(guis.ToArray());
        }

        private void Deactivate(params GUIBase[] guis)
        {
            SetDeactivated(true, guis);
        }

        /// <summary>
        /// Sets RequestDisabled rather than Deactivated; the tip methods below toggle the same
        /// property.
        /// </summary>
        private void Hide(params GUIBase[] guis)
        {
            foreach (var each in guis)
            {
                each.RequestDisabled = true;
            }
        }

        private void SetDeactivated(bool value, GUIBase[] guis)
        {
            foreach (var each in guis)
            {
                each.Deactivated = value;
            }
        }

        /// <summary>
        /// Uses Guid.TryParse to check whether the typed game id text is a well-formed guid, or the
        /// adapter's guid when nothing was typed.
        /// </summary>
        private void SetTipLabelForEnteredGuid()
        {
            bool guidsMatch = Guid.TryParse(string.IsNullOrEmpty(lastGuidText)
                    ? m_adapter.guid
                    : lastGuidText,
                out _);
        }

        private bool IsInitialized()
        {
            // gameId is the marker: until the project_id gadget is added, setup and sync callbacks
            // do nothing.
            return gameId != null;
        }

        private void UpdateGameIdGadget()
        {
            gameId.SelectPreviouslySelectedItem();
        }

        private void SelectPreviouslySelectedGroup()
        {
            groupSelector.SelectPreviouslySelectedItem();
        }

        private void SelectGroupFromOptions()
        {
            // Items are refreshed before selecting, so the group stored in the game options can be
            // found.
            groupSelector.UpdateItems();
            groupSelector.Select(m_groupsInformation.CurrentItemInGameOptions, false);
        }

        public void SelectGameFromOptions()
        {
            if (!IsInitialized())
            {
                return;
            }

            if (gameId.Destroyed)
            {
                return; 
            }

            gameId.UpdateItems(); 
            gameId.Select(m_gamesInformation.CurrentItemInGameOptions, false);
        }

        /// <summary>
        /// The tip is shown only when the selected group is not found on the server.
        /// </summary>
        private void UpdateGroupOnGxcTip()
        {
            groupTip.RequestDisabled = !m_groupsInformation.SelectedItemIsNotFoundOnGxc;
        }

        private void SetGadgetsDependingOnValidCharacters()
        {
            // A name the checker rejects shows the red tip and deactivates the sync button; a
            // valid name hides the tip and reactivates the button.
            bool validGameName = gameNameChecker.IsValid(gameName.Text);
            validCharactersTip.RequestDisabled = validGameName;
            SetDeactivated(!validGameName, new GUIBase[] { syncButton.button });
        }
    }
}
