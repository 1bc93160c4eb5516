/*
 * Abstract base for managers that keep a list of id-and-name selection items and the user's
 * current choice. Subclasses supply the list, the item stored in the project's options, and the
 * conversion from id-name pairs. Initialize subscribes Reset to project closing; Reset empties the
 * list, clears the choice and runs the subclass hook.
 */
using System.Linq;
using System.Collections.Generic;
using SolbeTec.Plugins.Build;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    public abstract class IdAndNameInformationManager : IIdAndNameInforamitonManager
    {
        public abstract ISelectionItem CurrentItemInGameOptions { get; }
        protected List<ISelectionItem> items { get; set; } = new();
        public ISelectionItem SelectedItem { get; set; }

        /// <summary>
        /// Null when nothing is selected.
        /// </summary>
        public string SelectedItemId => SelectedItem?.Id;
        public string SelectedItemName => SelectedItem?.Name;

        public void Initialize()
        {
            IDE.OnProjectClosed.DoEveryTime(Reset);
        }

        public abstract IReadOnlyList<ISelectionItem> GetItems();

        protected GMTormeViaOptions GetOptions()
        {
            return ProjectInfo.Current.GetOptions<GMTormeViaOptions>();
        }

        protected bool CurrentItemIsInList()
        {
            // False for an empty list; the match uses only the Id of the item in the options.
            return items.Any(group => group.Id == CurrentItemInGameOptions.Id);
        }

        protected void Reset()
        {
            items.Clear();
            SelectedItem = null;
            AdditionalReset();
        }

        protected List<ISelectionItem> ToSelectionItems(List<IdNamePair> itemsDataCollection)
        {
            return itemsDataCollection.Select(ToSelectionItem).ToList();
        }

        protected abstract ISelectionItem ToSelectionItem(IdNamePair data);
        
        protected virtual void AdditionalReset()
        {
        }
    }
}
