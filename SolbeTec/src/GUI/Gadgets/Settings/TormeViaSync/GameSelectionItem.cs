/*
 * A game or mod entry in a selection list. Without an Id it shows the localised new-game or
 * new-mod label instead of Name; IsEmpty holds only when both Id and Name are empty.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    public sealed record GameSelectionItem(string Name, string Id, bool IsGame) : ISelectionItem
    {
        public string DisplayedName
        {
            get
            {
                if (string.IsNullOrEmpty(Id))
                {
                    return IsGame ? Language.GetString("sso_new_game") : Language.GetString("sso_new_mod");
                }

                return Name;
            }
        }

        public bool IsEmpty => string.IsNullOrEmpty(Id) && string.IsNullOrEmpty(Name);
    }
}
