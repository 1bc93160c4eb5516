/*
 * An expandable category that groups the hotkey rows (MenuEntry) for one location. Entries keeps
 * every row added, while the rows on screen are those inside the first child of ClientPanel.
 * HideEntry and ShowEntry move rows out of and into that panel without touching Entries.
 * SortEntries reorders the visible rows by name or by first key chord and then repaints their
 * alternating colours. It reruns whenever the language changes, and that subscription is removed
 * when the category is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Settings.RedefineKeys
{
    internal class LocationEntry : ExpandableCategory
    {
        [CSS("odd_cell_colour")]
        public Colour OddCellColour { get; set; } = new Colour(4280558628u);
        [CSS("even_cell_colour")]
        public Colour EvenCellColour { get; set; } = new Colour(4280032284u);

        public enum eSortType { Name, Key }

        public eSortType SortType { get; set; } = eSortType.Name;
        public bool SortReverse { get; set; } = false;

        /// <summary>
        /// Every row added to this category, shown or hidden, in insertion order.
        /// </summary>
        public List<MenuEntry> Entries { get; } = new List<MenuEntry>();
        public string Location { get; }
        /// <summary>
        /// Recomputed on each enumeration from the panel's current contents, so it changes as rows
        /// are hidden or shown. It is empty when there is no panel.
        /// </summary>
        public IEnumerable<MenuEntry> DisplayedEntries => Entries.Where(entry =>
        {
            var panel = ClientPanel.ChildGadgets.FirstOrDefault();
            return panel != null && panel.Gadgets.Contains(entry);
        });

        public IReadOnlyList<MenuEntry> SortedDisplayedEntries
        {
            get
            {
                if (SortType == eSortType.Name)
                {
                    System.Func<MenuEntry, string> nameSelector = entry => entry.Name;
                    // For the global location, in any letter case, rows whose hotkey appears in
                    // InitialGlobalHotkeyOrder sort by that position. For example, a hotkey at
                    // index 3 named Save gets the key 03Save, which sorts before 12Undo and before
                    // names that begin with a letter.
                    if (Location.ToLowerInvariant() == "global")
                    {
                        nameSelector = (_entry) =>
                        {
                            int index = RedefineKeys.InitialGlobalHotkeyOrder.ToList().FindIndex(_hotkey => _entry.Hotkey == _hotkey);
                            if (index >= 0)
                            {
                                return $"{index:D2}{_entry.Name}";
                            }
                            return _entry.Name;
                        };
                    }

                    if (!SortReverse)
                    {
                        return DisplayedEntries.OrderBy(nameSelector).ToList();
                    }

                    return DisplayedEntries.OrderByDescending(nameSelector).ToList();
                }
                else if (SortType == eSortType.Key)
                {
                    if (!SortReverse)
                    {
                        // Sorts by the search string of the first chord. A hotkey with no chords
                        // yields null, which the default string comparer places first.
                        return DisplayedEntries.OrderBy(entry => entry.Hotkey.Chords.FirstOrDefault()?.ToSearchString()).ToList();
                    }

                    return DisplayedEntries.OrderByDescending(entry => entry.Hotkey.Chords.FirstOrDefault()?.ToSearchString()).ToList();
                }

                return DisplayedEntries.ToList();
            }
        }

        /// <summary>
        /// Yields the translated caption when a translation exists, otherwise the raw location
        /// name.
        /// </summary>
        public IEnumerable<string> SearchTerms
        {
            get
            {
                if (!string.IsNullOrEmpty(LocalisationCaption) && Language.HasString(LocalisationCaption))
                {
                    yield return Language.GetString(LocalisationCaption);
                }
                else
                {
                    yield return Location;
                }
            }
        }
        public LocationEntry(string unlocalisedName)
        {
            StyleManager.Set(this, "redefine_keys_style");
            Location = unlocalisedName;
            Caption = unlocalisedName;
            AllowExpand = true;
            // Re-sorts on a language change, since Name, the sort key, is localised.
            Language.OnLanguageChanged.DoEveryTime(OnLanguageChanged);
            OnDestroyed.DoOnce(_ => 
            {
                OnDestroy();
            });
        }

        /// <summary>
        /// Returns null for a null hotkey or one already held. Otherwise the new row takes the even
        /// colour when the count before adding is even, so the first row is even and the second
        /// odd.
        /// </summary>
        public MenuEntry AddHotkey(KeyboardShortcuts.Hotkey hotkey)
        {
            if (hotkey == null)
            {
                return null;
            }

            if (Entries.Any(entry => entry.Hotkey == hotkey))
            {
                return null;
            }

            var newEntry = new MenuEntry(hotkey, (Entries.Count % 2 == 0) ? EvenCellColour : OddCellColour);
            Entries.Add(newEntry);
            AddChildGadget(newEntry);

            return newEntry;
        }

        /// <summary>
        /// Drops the row from Entries and from the display panel; a row not held is ignored.
        /// </summary>
        public void RemoveEntry(MenuEntry entry)
        {
            var actualEntry = Entries.FirstOrDefault(x => x == entry);
            if (actualEntry == null)
            {
                return;
            }

            Entries.Remove(actualEntry);

            var panel = ClientPanel.ChildGadgets.FirstOrDefault();
            panel?.RemoveGadget(actualEntry);
        }

        /// <summary>
        /// Returns false and changes nothing when the row is not held or is already hidden.
        /// </summary>
        public bool HideEntry(MenuEntry entry)
        {
            if (!Entries.Contains(entry))
            {
                return false;
            }

            if (!DisplayedEntries.Contains(entry))
            {
                return false;
            }

            var panel = ClientPanel.ChildGadgets.FirstOrDefault();
            panel?.RemoveGadget(entry);

            return true;
        }

        /// <summary>
        /// Returns false when the row is not held or is already shown. The index goes to the
        /// panel's AddGadget and is -1 unless the caller gives one.
        /// </summary>
        public bool ShowEntry(MenuEntry entry, int index = -1)
        {
            if (!Entries.Contains(entry))
            {
                return false;
            }

            if (DisplayedEntries.Contains(entry))
            {
                return false;
            }

            var panel = ClientPanel.ChildGadgets.FirstOrDefault();
            panel?.AddGadget(entry, index);

            return true;
        }

        /// <summary>
        /// The sorted list is taken first because hiding empties DisplayedEntries. The rows are
        /// then hidden and re-added in sorted order, and the colours are redone because positions
        /// changed.
        /// </summary>
        public void SortEntries()
        {
            var entries = SortedDisplayedEntries.ToList();
            foreach (var entry in DisplayedEntries.ToList())
            {
                HideEntry(entry);
            }

            foreach (var entry in entries)
            {
                ShowEntry(entry);
            }

            RefreshEntryColours();
        }

        /// <summary>
        /// Walks the panel's gadgets in order and alternates even and odd colours over MenuEntry
        /// rows only, starting with even, so other gadgets between rows don't break the stripe.
        /// </summary>
        public void RefreshEntryColours()
        {
            GUIBase panel = ClientPanel.ChildGadgets.FirstOrDefault();
            if (panel == null)
            {
                return;
            }

            bool isEvenColour = true;
            foreach (var gadget in panel.Gadgets)
            {
                if (gadget is MenuEntry entry)
                {
                    entry.ContentColour = isEvenColour ? EvenCellColour : OddCellColour;
                    isEvenColour = !isEvenColour;
                }
            }
        }

        private void OnLanguageChanged(string a)
        {
            SortEntries();
        }

        private void OnDestroy()
        {
            Language.OnLanguageChanged.Remove(OnLanguageChanged);
        }
    }
}
