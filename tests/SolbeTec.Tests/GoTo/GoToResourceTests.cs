using System;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GoTo;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.GoTo
{
	[Collection("CoreOS SDL")]
	public class GoToResourceTests
	{
		/// <summary>What the go-to window does for a query: every driver starts a new search and gives its results.</summary>
		private static string[] Search(string _query) =>
			GoToManager.GetDrivers().SelectMany(d => { d.OnNewSearch(); return d.FindResults(_query) ?? Enumerable.Empty<GoToResult>(); })
				.OrderByDescending(r => r.SimilarityScore).Select(r => r.Name).ToArray();

		[Fact]
		public void Go_to_finds_a_resource_by_part_of_its_name()
		{
			string prefs = Path.Combine(Path.GetTempPath(), "goto-prefs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(prefs);
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			PreferencesManager.Initialise(prefs);
			// the asset types the IDE's resource plugin describes (undescribed again after, for the tests that follow)
			var described = new System.Collections.Generic.List<ResourceMetaData>();
			foreach (Type type in new[] { typeof(GMScript), typeof(GMObject), typeof(GMSprite) })
			{
				var meta = (ResourceMetaData)SerialiseInfo.GetMetaData(type.Name);
				if (meta.GetUserData<IDEAssetData>() == null)
				{
					meta.SetUserData(new IDEAssetData(meta, "ResourceTree_" + type.Name, null, null));
					described.Add(meta);
				}
			}
			// the drivers made anew, as IDE.Initialise makes them (a driver reads the asset types' names at its first search)
			GoToManager.Free();
			GoToManager.Initialise();
			GoToManager.InitialisePreferences();
			try
			{
				// only resources are searched (the other drivers' switches off)
				foreach (string pref in new[] { GoToPreferences.PrefDriverUserFunctions, GoToPreferences.PrefDriverPreferences,
					GoToPreferences.PrefDriverRedefineKeys, GoToPreferences.PrefDriverGameOptions, GoToPreferences.PrefDriverResources })
					PreferencesManager.Set(pref, false);
				Assert.Empty(Search("player"));
				PreferencesManager.Set(GoToPreferences.PrefDriverResources, true);

				Assert.Equal(new[] { "obj_player", "scr_player_move" }, Search("player").OrderBy(n => n));
				Assert.Equal("scr_player_move", Search("move pl").First());
				Assert.Equal(new[] { "spr_enemy" }, Search("ENEM"));
				// a query shorter than the minimum finds nothing while nothing was picked before
				Assert.Empty(Search("p"));
			}
			finally
			{
				PreferencesManager.Set(GoToPreferences.PrefDriverResources, false);
				described.ForEach(meta => meta.SetUserData(null));
				Directory.Delete(prefs, true);
			}
		}
	}
}
