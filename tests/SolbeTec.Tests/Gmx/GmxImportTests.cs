/*
 * Imports a small project from Data/Tiny into a temp folder and checks the resources and code
 * files that the import produces. The IDE state the import needs is set up first, through
 * IdeSetUp, the resource kinds' asset data, the creation callbacks, styles and preferences.
 * Loading finishes asynchronously, so the test pumps the file system tick until the completion
 * event fires and the code files appear. A second test checks how object names resolve to indices.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using SolbeTec.GMX;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using Xunit;

namespace SolbeTec.Tests.Gmx
{
	public class GmxImportTests
	{
		/// <summary>
		/// CallerFilePath gives this source file's path at build time, so the data is read from the
		/// source tree and not from the output folder.
		/// </summary>
		private static string DataDir([CallerFilePath] string _here = "") => Path.Combine(Path.GetDirectoryName(_here), "Data", "Tiny");

		/// <summary>What the misc plugin's "ide_loaded" set-up gives the resource kinds a new project uses.</summary>
		private static void SetUpAssetData()
		{
			// Each pair names a resource type and the asset name used for its folder in the
			// resource tree.
			foreach ((string type, string name) in new[] { ("GMFolder", "RT_Unknown"), ("GMRoom", "ResourceTree_Rooms"), ("GMScript", "ResourceTree_Scripts"), ("GMObject", "ResourceTree_Objects") })
			{
				var meta = SolbeTec.Resources.SerialiseInfo.GetMetaData(type) as SolbeTec.Resources.ResourceMetaData;
				var data = new SolbeTec.Resources.IDEAssetData(meta, name, null, null);
				data.singularName = name + "_Singular";
				meta.SetUserData(data);
			}
			SolbeTec.Resources.ResourceCreation.SetCreationCallbacks();
			// Reads the private static Styles field and initialises styles only when it is still
			// null, so repeated runs in one process initialise them once.
			if (typeof(SolbeTec.GUI.Styles.StyleManager).GetField("Styles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null) == null)
				SolbeTec.GUI.Styles.StyleManager.Initialise();
		}

		[Fact]
		public void ImportsTheScriptAndObjectOfAnOlderProject()
		{
			string dir = SolbeTec.Tests.IDE.IdeSetUp.Start("solbetec-gmx-");
			SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
			SetUpAssetData();
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.Resources.ResourceSettings));
			try
			{
				Directory.CreateDirectory(Path.Combine(dir, "Tiny"));
				var gmx = new GMXFile();
				var done = new ManualResetEventSlim();
				GMXFile.LoadCompleteArgs result = null;
				// The handler stores the result before setting the event, so result is filled in
				// once done is set.
				gmx.OnLoadComplete += (s, a) => { result = a; done.Set(); };
				gmx.LoadGMX(Path.Combine(DataDir(), "Tiny.project.gmx"), Path.Combine(dir, "Tiny", "Tiny.yyp"), null);
				// the main loop's file system tick hands the reads' results on
				Assert.True(SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return done.IsSet; }, 10000), "import did not finish");
				Assert.True(result.Success);
				var script = ResourceManager.RetrieveResourceByName("scr_hello") as GMScript_Controller;
				Assert.NotNull(script);
				var obj = ResourceManager.RetrieveResourceByName("obj_player") as GMObject_Controller;
				Assert.NotNull(obj);
				// the object's Create event comes along, its code action written to the event's code file
				GMEvent_View ev = Assert.Single(obj.view.eventList);
				Assert.Equal(0, ev.eventtype);
				string evCode = ResourceManager.GetObjectCodePath(obj.id, ev);
				// Event code is written asynchronously too, so the tick is pumped again, for up to
				// 5000 ms.
				Assert.True(SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return File.Exists(evCode); }, 5000), "event code not written");
				Assert.Contains("hp = 100;", File.ReadAllText(evCode));
				// the script's code is written into the new project beside its resource
				string code = ResourceManager.GetScriptPath(script.id);
				Assert.True(SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return File.Exists(code); }, 5000), "script code not written");
				Assert.Contains("return 42;", File.ReadAllText(code));
			}
			finally
			{
				// Closing the project and clearing ResourceManager's project leaves no imported
				// resources behind for later tests.
				SolbeTec.IDE.CloseProjectImmediate();
				ResourceManager.SetProject(null, null);
				try { Directory.Delete(dir, true); } catch (IOException) { }
			}
		}

		[Fact]
		public void ObjectReferencesKeepSelfAndOtherApartFromUnknownNames()
		{
			var gmx = new GMXFile();
			// No project is loaded: self and other map to their fixed values -1 and -2 regardless.
			Assert.Equal(-1, gmx.FindObject("self"));
			Assert.Equal(-2, gmx.FindObject("other"));
			// an object the project does not hold never reads as self
			Assert.Equal(-100, gmx.FindObject("<undefined>"));
			// Any unknown name gives -100, the same value as <undefined>.
			Assert.Equal(-100, gmx.FindObject("obj_missing"));
		}
	}
}
