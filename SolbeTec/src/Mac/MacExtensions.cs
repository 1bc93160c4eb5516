/*
 * Bridges native menu open and close callbacks to the app's menu state, and turns hotkey combos
 * into key-equivalent strings for menus. Both delegates set IsOpen on a RootNSMenu when it is
 * about to open and clear it on close. The context-menu delegate also raises the wrapped
 * ContextMenu's active-state event with true, then false. The extension checks a symbol table
 * before falling back to the key's own display string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using Core.CoreOS.System.MacOS;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using Scancode = Core.CoreOS.Input.Scancode;

namespace SolbeTec.Mac;

public sealed class NSMenuDelegate_ContextMenu : NSMenuDelegate
{
	/// <summary>
	/// The context menu whose active-state event is raised; it is set once in the constructor.
	/// </summary>
	private ContextMenu Menu;

	public NSMenuDelegate_ContextMenu(ContextMenu _menu)
	{
		Menu = _menu;
	}

	public override void MenuWillOpen(NSMenu menu)
	{
		if (menu is RootNSMenu rootMenu)
		{
			rootMenu.IsOpen = true;
		}

		// The event is raised only when listeners exist, so with no subscribers an open just sets
		// the flag.
		if (Menu.OnActiveStateChange.HasListeners)
		{
			Menu.OnActiveStateChange.Throw(true);
		}
	}

	public override void MenuDidClose(NSMenu menu)
	{
		if (menu is RootNSMenu rootMenu)
		{
			rootMenu.IsOpen = false;
		}

		if (Menu.OnActiveStateChange.HasListeners)
		{
			Menu.OnActiveStateChange.Throw(false);
		}
	}
}

/// <summary>
/// Does the same open and close flagging as the context-menu delegate, but raises no event.
/// </summary>
public sealed class NSMenuDelegate_ApplicationMenu : NSMenuDelegate
{
	public override void MenuWillOpen(NSMenu menu)
	{
		if (menu is RootNSMenu rootMenu)
		{
			rootMenu.IsOpen = true;
		}
	}

	public override void MenuDidClose(NSMenu menu)
	{
		if (menu is RootNSMenu rootMenu)
		{
			rootMenu.IsOpen = false;
		}
	}
}

internal static class HotkeyToMenuDisplayExtension
{
	/// <summary>
	/// Keys listed here get a fixed symbol string instead of their display string.
	/// </summary>
	private static Dictionary<Key, string> KeyEquivalenceSymbolOverrides = new()
	{
		// 12 F keys
		{ (Key)1073741882, "\uF704" },
		{ (Key)1073741883, "\uF705" },
		{ (Key)1073741884, "\uF706" },
		{ (Key)1073741885, "\uF707" },
		{ (Key)1073741886, "\uF708" },
		{ (Key)1073741887, "\uF709" },
		{ (Key)1073741888, "\uF70A" },
		{ (Key)1073741889, "\uF70B" },
		{ (Key)1073741890, "\uF70C" },
		{ (Key)1073741891, "\uF70D" },
		{ (Key)1073741892, "\uF70E" },
		{ (Key)1073741893, "\uF70F" },

		// F13 to F24
		{ (Key)1073741928, "\uF710" },
		{ (Key)1073741929, "\uF711" },
		{ (Key)1073741930, "\uF712" },
		{ (Key)1073741931, "\uF713" },
		{ (Key)1073741932, "\uF714" },
		{ (Key)1073741933, "\uF715" },
		{ (Key)1073741934, "\uF716" },
		{ (Key)1073741935, "\uF717" },
		{ (Key)1073741936, "\uF718" },
		{ (Key)1073741937, "\uF719" },
		{ (Key)1073741938, "\uF71A" },
		{ (Key)1073741939, "\uF71B" }
	};

	// Single key combos only. Mac menu system only supports single key as matching key
	public static string? HotkeyKeyToMenuDisplay(this HotkeyCombo _combo)
	{
		// Zero or several keys give an empty string rather than null, so such combos show no key
		// equivalent.
		if (_combo.Keys.Count != 1)
		{
			return string.Empty;
		}

		Key keyCode = _combo.Keys.First();

		if (KeyEquivalenceSymbolOverrides.TryGetValue(keyCode, out string keySymbol))
		{
			return keySymbol;
		}

		// Keys missing from the table use the key's display string.
		return keyCode.ToDisplayString();
	}
}
