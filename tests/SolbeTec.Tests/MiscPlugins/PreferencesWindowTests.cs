using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The preferences window, opened by its command as the IDE's shortcut and the "open the setting" links open it.</summary>
	[Collection("CoreOS SDL")]
	public class PreferencesWindowTests
	{
		// the power-saving page shown by its setting's name; its slider dragged to the left end and OK sets the preference
		[Fact]
		public void ASliderDraggedOnAPreferencesPageSetsThePreference()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				const string key = "machine.General Settings.Power Saving.ACPower";
				// IDE.Initialise's registration
				PreferencesManager.Register(typeof(SolbeTec.User.UserPrefs.GeneralSettings));
				PreferencesManager.Set(key, 100);
				Command.execute("open_prefs_tree", key);
				misc.Pump(() => misc.Find<Slider>("setting_value") is Slider s && s.AbsoluteContentRect.w > 0);
				var slider = misc.Find<Slider>("setting_value");
				rect r = slider.AbsoluteContentRect;
				foreach ((float x, eMouseButtons buttons) in new[] { (r.x + r.w - 4, eMouseButtons.None), (r.x + r.w - 4, eMouseButtons.Left), (r.x + 1, eMouseButtons.Left), (r.x + 1, eMouseButtons.None) })
				{
					misc.Desk.Manager.HandleMouse((int)x, (int)(r.y + r.h / 2), buttons);
					misc.Frame();
				}
				misc.Click(misc.Find<Button>("pref_ok_button"));
				Assert.Equal(1, PreferencesManager.Get<int>(key));
			});
		}
	}
}
