using System;
using System.Collections.Generic;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Settings.RedefineKeys;
using SolbeTec.KeyboardShortcuts;
using Xunit;

namespace SolbeTec.Tests.GUI
{
	/// <summary>The rows of the keyboard shortcuts page, as the page builds them for its hotkeys.</summary>
	[Collection("CoreOS SDL")]
	public class RedefineKeysTests
	{
		/// <summary>A row taken off the list (as the page does when its hotkeys' collection goes) no longer follows keymap changes.</summary>
		[Fact]
		public void A_row_taken_off_the_list_no_longer_follows_keymap_changes()
		{
			using var desk = new GuiDesk();
			var hotkey = new Hotkey("Tests.OpenThing", "Tests.OpenThing", new[] { new HotkeyCombo(Key.J, KeyModifiers.LeftControl) });
			var entry = new MenuEntry(hotkey, new Colour(0xFF202020));
			desk.Window(entry);
			var labels = new List<GUIBase>();
			entry.FindGadgets(ref labels, _g => _g is KeyLabel);
			Assert.NotEmpty(labels);

			entry.RemoveFromParent();
			entry.Destroy();
			Delegate[] handlers = SystemPlatform.OnKeymapChanged?.GetInvocationList() ?? Array.Empty<Delegate>();
			Assert.DoesNotContain(handlers, _d => labels.Contains(_d.Target as GUIBase));
		}
	}
}
