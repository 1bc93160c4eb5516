/*
 * Keeps a managed model of the macOS menu tree in step with platform menu providers. MacMenu holds
 * its entries in the same order as its provider, so an index means the same item in both. Each
 * menu and item works out the title it shows from a localised key, looked up through Language, or
 * from a plain title, and pushes the result to its provider. MacMenuEntryItem also passes its
 * enabled state, submenu and hotkey on to its provider, and its constructor subscribes it to
 * hotkey remaps, which Dispose undoes. MacMenuBar is one static menu built on an NSMenu, and a
 * separator wraps the shared NSMenuItem separator.
 */
using Core.CoreOS.System.MacOS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Mac
{
    public class MacMenu
    {
        protected MacMenu(IMacMenuProvider provider)
        {
            this.provider = provider;
        }

        public string LocalisedTitle
        {
            get
            {
                return localisedTitle;
            }
            set
            {
                localisedTitle = value;
                // Either title setter recomputes the shown title at once, so the provider never
                // keeps a stale title.
                UpdateTitle();
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
                UpdateTitle();
            }
        }

        private string InternalTitle
        {
            get
            {
                return internalTitle;
            }
            set
            {
                internalTitle = value;
                // The provider's title is written only here, so what it shows always comes from
                // UpdateTitle.
                provider.Title = value;
            }
        }

        /// <summary>
        /// Returns a new list, so callers cannot add or remove entries without also updating the
        /// provider.
        /// </summary>
        public IReadOnlyList<MacMenuEntry> Entries => new List<MacMenuEntry>(EntriesInternal);
        public int Count => EntriesInternal.Count;

        public virtual void AddItem(MacMenuEntry item)
        {
            EntriesInternal.Add(item);
            // The managed list and the provider's items must stay index-aligned, because
            // RemoveItemAt and ItemAt use one index for both.
            provider.AddItem(item.provider);
        }

        public virtual void RemoveItemAt(int index)
        {
            EntriesInternal.RemoveAt(index);
            provider.RemoveItemAt(index);
        }

        public MacMenuEntry ItemAt(int index)
        {
            return EntriesInternal[index];
        }

        public void Clear()
        {
            // Removes items from the last one down, so the indices still to visit stay valid. It
            // goes through the virtual RemoveItemAt, so derived menus see each removal.
            for (int i = Count - 1; i >= 0; i--)
            {
                RemoveItemAt(i);
            }
        }

        public MacMenuEntryItem Parent { get; set; }

        public bool IsOpen => provider.IsOpen;

        internal IMacMenuProvider provider { get; }

        public static MacMenu CreateUnlocalisedMenu(
            string title, 
            IMacMenuProvider provider
        ) {
            return new MacMenu(provider) {
                Title = title
            };
        }

        public static MacMenu CreateLocalisedMenu(
            string localisedTitle,
            IMacMenuProvider provider
        ) {
            return new MacMenu(provider) {
                LocalisedTitle = localisedTitle
            };
        }

        public void UpdateTitle()
        {
            // A non-empty localised key wins over Title. For example, with LocalisedTitle "A" and
            // Title "B" the menu shows Language.GetString("A"). An empty or null key falls back to
            // Title.
            if (!string.IsNullOrEmpty(LocalisedTitle))
            {
                InternalTitle = Language.GetString(LocalisedTitle);
            }
            else
            {
                InternalTitle = Title;
            }
        }

        List<MacMenuEntry> EntriesInternal { get; } = new List<MacMenuEntry>();

        string localisedTitle;
        string title;
        string internalTitle;
    }

    public class MacMenuBar : MacMenu
    {
        public static MacMenuBar Instance { get; }

        static MacMenuBar()
        {
            // Built once, with an empty title, over a new NSMenu, and shared through Instance.
            Instance = new MacMenuBar("", new NSMenu(""));
        }

        MacMenuBar(string title, IMacMenuProvider provider) : base(provider)
        {
            Title = title;
        }
    }

    public abstract class MacMenuEntry
    {
        /// <summary>
        /// Init-only, so each concrete entry type must set its provider while it is being
        /// constructed.
        /// </summary>
        internal IMacMenuItemProvider provider { get; init; }
    }
    
    public class MacMenuEntryItem : MacMenuEntry, IDisposable
    {
        public string LocalisedTitle
        {
            get
            {
                return localisedTitle;
            }
            set
            {
                localisedTitle = value;
                UpdateTitle();
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
                UpdateTitle();
            }
        }

        private string HotkeyChordTitleComponent {
            get {
                return hotkeyChordTitleComponent;
            }
            set {
                hotkeyChordTitleComponent = value;
                UpdateTitle();
            }
        }

        private string InternalTitle
        {
            get
            {
                return internalTitle;
            }
            set
            {
                internalTitle = value;
                provider.Title = internalTitle;
            }
        }

        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
                provider.Enabled = enabled;
            }
        }

        public MacMenu Submenu
        {
            get
            {
                return submenu;
            }
            set
            {
                if (value == null)
                {
                    if (submenu != null)
                    {
                        submenu.Parent = null;
                    }
                    submenu = null;
                    provider.Submenu = null;
                }
                else
                {
                    // A menu hangs under only one item. If it already sits under another item,
                    // that item's submenu is cleared first. This resets value.Parent, which is
                    // then set to this item below.
                    if (value.Parent != null && value.Parent != this)
                    {
                        value.Parent.Submenu = null;
                    }
                    if (submenu != null && submenu != value)
                    {
                        submenu.Parent = null;
                    }
                    submenu = value;
                    submenu.Parent = this;
                    provider.Submenu = submenu.provider;
                }
            }
        }

        public string HotkeyName {
            get {
                return hotkeyName;
            }
            set {
                hotkeyName = value;
                var hotkey = KeyboardShortcutManager.GetHotkeyByName(hotkeyName);
                // If the name is unknown, the item's shortcut is cleared. Otherwise it takes the
                // first chord of the hotkey. If there is no chord, FirstOrDefault gives null,
                // which the setter ignores.
                if (hotkey == null) {
                    HotkeyCombo = HotkeyCombo.Empty;
                } else {
                    HotkeyCombo = hotkey.Chords.FirstOrDefault();
                }
            }
        }

        // Currently only one hotkey combo per entry is supported - this can be changed in the future if MacOS
        // allows it this is quite hard especially with chord support right now.
        HotkeyCombo HotkeyCombo {
            get {
                return hotkeyCombo;
            }
            set {
                // A null combo is ignored, and the previous shortcut stays in place.
                if (value == null) {
                    return;
                }

                // A chord cannot be a native key equivalent. The provider's key is cleared
                // instead, and the chord's text is shown in the title.
                if (value.IsChord) {
                    provider.Key = 0;
                    provider.Modifiers = 0;
                    HotkeyChordTitleComponent = value.ToString();
                } else {
                    HotkeyChordTitleComponent = "";
                    if (value.IsEmpty) {
                        provider.Key = 0;
                        provider.Modifiers = 0;
                    } else {
                        // Only one combo is available, this is a limitation of MacMenu
                        // which doesn't read keyboard events.
                        provider.Key = value.Keys[0];
                        provider.Modifiers = value.Modifiers;
                    }
                    hotkeyCombo = value;
                }
            }
        }

        private HotkeyCombo hotkeyCombo = HotkeyCombo.Empty;

        internal List<System.Action> OnDisposeActions { get; } = new List<Action>();

        MacMenuEntryItem(IMacMenuItemProvider provider) {
            this.provider = provider;
            // Hotkey remaps reach this item through OnHotkeyRemapped until Dispose removes the
            // handler.
            KeyboardShortcutManager.OnHotkeyRemapped.DoEveryTime(OnHotkeyRemapped);
        }

        public static MacMenuEntryItem CreateLocalisedEntry(
            string localisedTitle, 
            IMacMenuItemProvider provider
        ) {
            return new MacMenuEntryItem(provider) {
                LocalisedTitle = localisedTitle
            };
        }

        public static MacMenuEntryItem CreateUnlocalisedEntry(
            string unlocalisedTitle, 
            IMacMenuItemProvider provider
        ) {
            return new MacMenuEntryItem(provider) {
                Title = unlocalisedTitle
            };
        }

        public void UpdateTitle()
        {
            if (!string.IsNullOrEmpty(LocalisedTitle))
            {
                // Every title change, whether localised, plain or from the chord text, rebuilds
                // the shown title with the chord suffix.
                InternalTitle = FormatInternalTitle(Language.GetString(LocalisedTitle), HotkeyChordTitleComponent);
            }
            else
            {
                InternalTitle = FormatInternalTitle(Title, HotkeyChordTitleComponent);
            }
        }

        string FormatInternalTitle(string title, string hotkeyChordComponent) {
            // For example, title "Save" with chord text "C" becomes "Save [C]". Null or empty
            // chord text adds nothing.
            string suffix = String.IsNullOrEmpty(hotkeyChordComponent) ? "" : " [" + hotkeyChordComponent + "]";
            return title + suffix;
        }

        void OnHotkeyRemapped(string hotkeyName) {
            // Only a remap of this item's own hotkey name is handled. If that hotkey no longer
            // exists, the current shortcut is kept, unlike the HotkeyName setter, which clears it.
            if (hotkeyName != HotkeyName) {
                return;
            }

            var hotkey = KeyboardShortcutManager.GetHotkeyByName(hotkeyName);
            if (hotkey == null) {
                return;
            }

            HotkeyCombo = hotkey.Chords.FirstOrDefault();
        }

        public void Dispose()
        {
            // The registered dispose actions run first. Then the remap handler is removed, and the
            // submenu is detached so that its Parent is cleared.
            foreach (var onDispose in OnDisposeActions)
            {
                onDispose?.Invoke();
            }
            KeyboardShortcutManager.OnHotkeyRemapped.Remove(OnHotkeyRemapped);
            Submenu = null;
        }
        
        string localisedTitle;
        string title;
        string hotkeyChordTitleComponent;
        string internalTitle;
        bool enabled;
        MacMenu submenu;

        string hotkeyName;
    }

    public class MacMenuEntrySeparator : MacMenuEntry
    {
        public MacMenuEntrySeparator()
        {
            // Every separator shares the one NSMenuItem.SeparatorItem provider, and it has no
            // title or hotkey state.
            provider = NSMenuItem.SeparatorItem;
        }
    }
}
