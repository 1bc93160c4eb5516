/*
 * Fetches the user's groups and either their games or their mods, chosen by a constructor flag,
 * within a synchronization round of the base class. MakeRequest runs on the background side and
 * keeps the results in fields. OnRequestSucceeded then passes them to the shared information
 * managers. The setup and apply steps do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Plugins.Build;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync;

public sealed class UserDataRequestManager : SettingsRequestManager
{
    private List<IdNamePair> groups;
    private Dictionary<string, GXGameInfo> games;

    /// <summary>
    /// Set once in the constructor; it decides whether mods or games are listed and which manager
    /// receives them.
    /// </summary>
    private bool HandlesMods;

    private readonly OperaGroupsManagerFacade operaGroupsManager;

    public UserDataRequestManager(OperaAuthorization operaAuthorization, ITormeViaSettingsContext context,
        OperaGroupsManagerFacade operaGroupsManager, bool _handleMods) : base(operaAuthorization, context)
    {
        this.operaGroupsManager = operaGroupsManager;
        HandlesMods = _handleMods;
    }

    protected override void SetupBeforeSynchronization()
    {
    }

    protected override bool MakeRequest()
    {
        groups = operaGroupsManager.GXC_GetGroups();
        bool listSucceeded;
        if (HandlesMods)
        {
            games = operaAuthorization.GXC_ListMods(
                out string _,
                out listSucceeded);
        }
        else
        {
            games = operaAuthorization.GXC_ListGames(
                out string _,
                out listSucceeded);
        }

        // Success needs at least one group and a successful list call; the non-short-circuit &
        // evaluates both operands.
        return groups.Count > 0 & listSucceeded;
    }

    protected override void OnRequestNotSucceeded()
    {
        // Raised with two null arguments, filling IncorrectDataEvent's message and argument slots.
        IncorrectDataReceived.Throw(args: new object[2]);
    }

    protected override void OnRequestSucceeded()
    {
        // The groups go to both the game and the mod group managers, whatever HandlesMods says.
        GameGroupsInformationManager.Instance.SetItems(groups);
        ModGroupsInformationManager.Instance.SetItems(groups);
        // Each entry becomes an IdNamePair made of the item's id and its dictionary key.
        if (!HandlesMods)
            GamesInformationManager.Instance.SetGroups(games.Select(selector: x =>
                                                                   new IdNamePair(x.Value.id, x.Key))
                                                               .ToList());
        else
            ModsInformationManager.Instance.SetGroups(
                games.Select(selector: x => new IdNamePair(x.Value.id, x.Key)).ToList());
    }

    protected override void ApplyDataFromGxcInMainThread()
    {
    }
}
