/*
 * Builds macOS menu entries, each backed by a new NSMenuItem with its own hotkey adapter. The
 * item's label is either the title passed through Language.GetString or the title as given.
 * Overloads taking an Action wrap it in an EventHandler and record the optional hotkey name on the
 * entry. The other overloads create an item with no click handler.
 */
using System;
using Core.CoreOS.System.MacOS;

namespace SolbeTec.Mac
{
	/// <summary>
	/// Simplifies building localised and unlocalised Menu Entries.
	/// </summary>
	public class MacMenuItemFactory
	{
		public MacMenuEntryItem CreateLocalisedEntry(string localisedTitle, Action onClick, string hotkeyName = null)
		{
			EventHandler actionCallback = CreateEventHandler(onClick);
			// The native item shows the translated text, while the entry keeps the untranslated
			// key localisedTitle.
			IMacMenuItemProvider provider = CreateProvider(Core.Utils.Language.GetString(localisedTitle), actionCallback);
			
			MacMenuEntryItem entry = MacMenuEntryItem.CreateLocalisedEntry(localisedTitle, provider);
			// Left null when no hotkey name is given.
			entry.HotkeyName = hotkeyName;

			return entry;
		}

		public MacMenuEntryItem CreateLocalisedEntry(string localisedTitle)
		{
			IMacMenuItemProvider provider = CreateProvider(Core.Utils.Language.GetString(localisedTitle));
			return MacMenuEntryItem.CreateLocalisedEntry(localisedTitle, provider);
		}

		public MacMenuEntryItem CreateUnlocalisedEntry(string title, Action onClick, string hotkeyName = null)
		{
			EventHandler actionCallback = CreateEventHandler(onClick);
			IMacMenuItemProvider provider = CreateProvider(title, actionCallback);

			MacMenuEntryItem entry = MacMenuEntryItem.CreateUnlocalisedEntry(title, provider);
			entry.HotkeyName = hotkeyName;

			return entry;
		}

		public MacMenuEntryItem CreateUnlocalisedEntry(string title)
		{

			IMacMenuItemProvider provider = CreateProvider(title);
			return MacMenuEntryItem.CreateUnlocalisedEntry(title, provider);
		}

		private static EventHandler CreateEventHandler(Action onClick)
		{
			// Sender and event arguments are discarded, and the captured onClick runs on every
			// click.
			return (object _, EventArgs _) => { onClick(); };
		}

		private static IMacMenuItemProvider CreateProvider(string label, EventHandler onClick = null)
		{
			// Each item gets its own adapter instance.
			NsMenuItemHotkeyAdapter hotkeyAdapter = new NsMenuItemHotkeyAdapter();
			return new NSMenuItem(label, onClick, hotkeyAdapter);
		}
	}
}
