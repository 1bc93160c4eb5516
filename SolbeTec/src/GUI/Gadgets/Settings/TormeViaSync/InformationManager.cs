/*
 * Supplies the games, mods and groups offered for selection, each kind through a static Instance.
 * The game and mod managers build their current item from the game options and always put a
 * new-game or new-mod entry first. The group managers keep the list loaded by SetItems, add the
 * current and selected items when they are missing, and show ids where names clash. Lists are
 * built from IdNamePair data through ToSelectionItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using SolbeTec.Plugins.Build;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    public class GamesInformationManager : GxEntityInformationManager
    {
        public static GamesInformationManager Instance { get; } = new GamesInformationManager();

        public override bool IsGame => true;
        public override ISelectionItem CurrentItemInGameOptions
        {
            get
            {
                var options = GetOptions();
                return new GameSelectionItem(options.option_tormevia_game_name, options.option_tormevia_guid, IsGame);
            }
        }
    }

    public class ModsInformationManager : GxEntityInformationManager
    {
        public static ModsInformationManager Instance { get; } = new ModsInformationManager();

        public override bool IsGame => false;
        public override ISelectionItem CurrentItemInGameOptions
        {
            get
            {
                var options = GetOptions();
                return new GameSelectionItem(options.option_tormevia_mod_game_name, options.option_tormevia_mod_guid, IsGame);
            }
        }
    }

    public abstract class GxEntityInformationManager : IdAndNameInformationManager
    {
        public abstract bool IsGame { get; }

        public override IReadOnlyList<ISelectionItem> GetItems()
        {
            // Works on a copy, so the entries added here never change the stored items.
            var result = new List<ISelectionItem>(items);
            if (!CurrentItemIsInList())
            {
                result.Add(CurrentItemInGameOptions);
            }

            // An entry with an empty Id stands for a game or mod not yet registered; one is added
            // when none is present.
            if (!result.Any(IsUnregisteredGame))
            {
                var unregisteredGame = new GameSelectionItem(Language.GetString(IsGame ? "sso_new_game" : "sso_new_mod"), "", IsGame);
                result.Insert(0, unregisteredGame);
            }

            MoveUnregisteredGameToStartOf(result);

            return result;
        }

        private void MoveUnregisteredGameToStartOf(List<ISelectionItem> items)
        {
            // Find never returns null here, because GetItems has already made sure an entry with
            // an empty Id exists.
            var foundGames = items.Find(IsUnregisteredGame);
            if (items.IndexOf(foundGames) != 0)
            {
                items.Remove(foundGames);
                items.Insert(0, foundGames);
            }
        }

        private bool IsUnregisteredGame(ISelectionItem item)
        {
            return item.Id == "";
        }

        public void SetGroups(List<IdNamePair> itemsDataCollection)
        {
            // Replaces the stored items; GetItems still adds the current item and the unregistered
            // entry on each call.
            items = ToSelectionItems(itemsDataCollection);
        }

        protected override ISelectionItem ToSelectionItem(IdNamePair data)
        {
            return new GameSelectionItem(data.name, data.id, IsGame);
        }
    }

    public class GameGroupsInformationManager : GroupsInforamitonManager
    {
        public static GameGroupsInformationManager Instance { get; } = new GameGroupsInformationManager();

        public override ISelectionItem CurrentItemInGameOptions
        {
            get
            {
                var options = GetOptions();
                return new GroupSelectionItem(options.option_tormevia_team_name, options.option_tormevia_team_id);
            }
        }
    }

    public class ModGroupsInformationManager : GroupsInforamitonManager
    {
        public static ModGroupsInformationManager Instance { get; } = new ModGroupsInformationManager();

        public override ISelectionItem CurrentItemInGameOptions
        {
            get
            {
                var options = GetOptions();
                return new GroupSelectionItem(options.option_tormevia_mod_team_name, options.option_tormevia_mod_team_id);
            }
        }
    }

    public abstract class GroupsInforamitonManager : IdAndNameInformationManager
    {
        private bool itemsHaveBeenInitialized = false;

        /// <summary>
        /// Stays false until SetItems has run, so a selection is not reported missing before the
        /// group list arrives.
        /// </summary>
        public bool SelectedItemIsNotFoundOnGxc => itemsHaveBeenInitialized && SelectionIsNotIn(itemsFromGxc);

        private List<ISelectionItem> itemsFromGxc = new List<ISelectionItem>();

        /// <summary>
        /// Unlike the game version, this adds entries to the stored list itself, so they remain
        /// there for later calls.
        /// </summary>
        public override IReadOnlyList<ISelectionItem> GetItems()
        {
            // The current item from the options is added only when it is not already listed and
            // has an Id or a name.
            if (!CurrentItemIsInList() && !CurrentItemInGameOptions.IsEmpty)
            {
                items.Add(CurrentItemInGameOptions);
            }

            if (SelectionIsNotIn(items))
            {
                items.Add(SelectedItem);
            }

            ApplyDistinctiveDisplayedNames();

            return items;
        }

        private void ApplyDistinctiveDisplayedNames()
        {
            foreach (GroupSelectionItem item in items)
            {
                // When two items share a name, both get ShowGuid set so the list can tell them
                // apart; nothing here clears the flag.
                if (items.Any(x => x.Name == item.Name && x != item))
                {
                    item.ShowGuid = true;
                }
            }
        }

        public void SetItems(List<IdNamePair> itemsDataCollection)
        {
            // The loaded list is kept apart so SelectedItemIsNotFoundOnGxc checks against it and
            // not against the entries GetItems adds.
            itemsFromGxc = ToSelectionItems(itemsDataCollection);
            items = new List<ISelectionItem>(itemsFromGxc);

            itemsHaveBeenInitialized = true;
        }

        private bool SelectionIsNotIn(List<ISelectionItem> itemsCollection)
        {
            // Compares by Id; with no selection the result is false.
            return SelectedItem != null && !itemsCollection.Any(item => item.Id == SelectedItem.Id);
        }

        protected override void AdditionalReset()
        {
            // Clears the loaded list and marks it unloaded, so SelectedItemIsNotFoundOnGxc reports
            // false until SetItems runs again.
            itemsFromGxc.Clear();
            itemsHaveBeenInitialized = false;
        }

        protected override ISelectionItem ToSelectionItem(IdNamePair data)
        {
            return new GroupSelectionItem(data.name, data.id);
        }
    }
}
