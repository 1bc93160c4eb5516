using System;
using System.Collections.Generic;
using Core.CoreOS.System.MacOS;
using SolbeTec.Core.Utils;

namespace SolbeTec.Mac
{
	/// <summary>
	/// Simplifies build a menu and entries.
	/// </summary>
	public class MacMenuFactory
	{
		// The factory pools menus for reuse and clears entries, it does not create new menus when the given title matches that of a menu already created. 
		private Dictionary<string, MacMenu> menuPool = new Dictionary<string, MacMenu>();

		/// <summary>
		/// Menus are pooled by title; a reused menu has its disposable entries disposed and is
		/// cleared before being handed back.
		/// </summary>
		public MacMenu CreateUnlocalisedMenu(string title)
		{
			// Attempt to find an existing menu.
			if (menuPool.TryGetValue(title, out MacMenu menu))
			{
				// Clear previous entries.
				foreach (MacMenuEntry entry in menu.Entries)
				{
					if (entry is IDisposable disposable)
					{
						disposable.Dispose();
					}
				}
				menu.Clear();

				// Reuse the existing menu.
				return menu;
			}

			// Build a new menu.
			NSMenu nativeMenu = new NSMenu(title);
			// The pool key is the raw title, so a duplicate title returns the same menu rather
			// than a second one.
			menu = MacMenu.CreateUnlocalisedMenu(title, nativeMenu);
			menuPool.Add(title, menu);

			return menu;
		}

		/// <summary>
		/// The pool key is the localisation key, not the translated text, so a language change does
		/// not create a second menu.
		/// </summary>
		public MacMenu CreateLocalisedMenu(string localisedTitle)
		{
			// Attempt to find an existing menu.
			if (menuPool.TryGetValue(localisedTitle, out MacMenu menu))
			{
				// Clear previous entries.
				foreach (MacMenuEntry entry in menu.Entries)
				{
					if (entry is IDisposable disposable)
					{
						disposable.Dispose();
					}
				}
				menu.Clear();

				// Reuse the existing menu.
				return menu;
			}

			// Build a new menu.
			NSMenu nativeMenu = new NSMenu(Language.GetString(localisedTitle));
			menu = MacMenu.CreateLocalisedMenu(localisedTitle, nativeMenu);
			menuPool.Add(localisedTitle, menu);

			return menu;
		}
	}
}
