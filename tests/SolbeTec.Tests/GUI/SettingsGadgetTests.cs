using System.Reflection;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Layout;
using Xunit;

namespace SolbeTec.Tests.GUI
{
	/// <summary>The settings gadgets the IDE registers, each found for a preference of its own type.</summary>
	[Collection("CoreOS SDL")]
	public class SettingsGadgetTests
	{
		[Fact]
		public void EachPreferenceTypeGetsItsOwnGadget()
		{
			// the window manager's Initialise registers the IDE's gadgets (two claiming one type would throw)
			using var desk = new GuiDesk();
			int found = 0;
			LayoutManager.ForEachGadgetInAssemblyDo(typeof(SettingsGadgetFactory).Assembly, _ => { }, _type =>
			{
				ePrefType type = _type.GetCustomAttribute<SettingsGadgetAttribute>()?.GadgetType ?? ePrefType.children;
				if (type == ePrefType.children)
					return;
				var pref = new Preference("tests." + type, "", null, ePrefZone.eDefaults, new Prefs("tests." + type, "", "", "", type));
				Assert.Equal(_type.AsType(), SettingsGadgetFactory.FindGadgetType(pref));
				found++;
			}, _ => { });
			Assert.True(found > 20);
		}
	}
}
