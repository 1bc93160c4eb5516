using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.MiscPlugins.Marketplace;
using SolbeTec.Plugins.MiscPlugins.MarketplacePackage;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.User.Packaging;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>
	/// The marketplace package module as the program makes it, with a project open and the user's
	/// signing certificate set: its store and publisher calls go to the account stand-in, which
	/// refuses.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class MarketplaceTests
	{
		/// <summary>
		/// The IDE's desktop with its skin, language and hotkey bundles, an open project, and the
		/// signed-in user's preferences in its folder with a signing certificate made by the
		/// certificate preferences' own generator.
		/// </summary>
		internal static void WithProject(Action<IdeBundles, IdeProject> _test)
		{
			using var ide = new IdeBundles();
			using var project = new IdeProject();
			string prefs = Path.Combine(project.Dir, "prefs");
			Directory.CreateDirectory(prefs);
			// the signed-in user's preferences (their salt opens the stored password)
			PreferencesManager.InitialiseUser(prefs, "someone@example.invalid");
			PreferencesManager.Register(typeof(CertificatePreferences));
			string cert = Path.Combine(prefs, "author.pem");
			Assert.True(PackageSigning.Generate_Certificate_PEM(cert, "Author", "secret"));
			PreferencesManager.Set("cloud.Certificate.CertificateFile", cert);
			_test(ide, project);
		}

		/// <summary>Frames of the main loop (main-thread work, finished file requests, layout, post-layout, process) until _done, for at most 20 seconds.</summary>
		internal static void Pump(IdeBundles _ide, Func<bool> _done)
		{
			for (int i = 0; i < 1000 && !_done(); i++)
			{
				_ide.Layout();
				// the work handed to the main thread (a project save's answer) and the finished file requests, as the IDE's loop runs them
				_ide.Desk.Manager.Tick();
				SolbeTec.FileAPI.FileSystem.Tick(false);
				_ide.Desk.Manager.Process(TimeSpan.FromMilliseconds(20));
				Thread.Sleep(20);
			}
			Assert.True(_done(), "did not happen");
		}

		/// <summary>
		/// The plugin's gadgets, as the plugin manager registers them when it loads the plugin (its
		/// settings gadgets left out: the settings gadget factory takes each preference type once). Disposing takes
		/// them out again, for a later test whose plugin manager loads the plugin's own.
		/// </summary>
		internal static IDisposable RegisterPluginGadgets()
		{
			var factory = (System.Collections.IDictionary)typeof(SolbeTec.GUI.Layout.LayoutManager).GetField("ms_gadgetFactory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
			var added = new System.Collections.Generic.List<string>();
			SolbeTec.GUI.Layout.LayoutManager.ForEachGadgetInAssemblyDo(typeof(MarketplaceModule).Assembly, _t => { if (!factory.Contains(_t.Name)) { factory.Add(_t.Name, _t); added.Add(_t.Name); } }, _ => { }, _ => { });
			return new SolbeTec.Tests.IDE.IdeSetUp.Undo(() => added.ForEach(factory.Remove));
		}

		internal static T Module<T>() where T : SolbeTec.Plugins.IProvideIDE, new()
		{
			var module = new T();
			module.Initialise(new SolbeTec.Plugins.ModulePackage(new WindowInterface(SolbeTec.IDE.WindowManager, module), null));
			return module;
		}

		// Updating a store package asks for the user's publisher accounts; the stand-in refuses, and
		// the exporter offers the publisher registration instead.
		[Fact]
		public async Task UpdatingAStorePackageAsksTheStandInAndShowsNoPublisher()
		{
			await using var server = new Stubs.AccountServer.AccountServer();
			await server.StartAsync();
			WithProject((ide, project) =>
			{
				MacroExpansion.Add("marketplaceAPIURI", server.BaseUrl);
				MarketplacePackageModule.PluginInitialised();
				var module = Module<MarketplacePackageModule>();

				module.UpdateMarketplacePackage();
				Pump(ide, () => ide.Desk.Manager.ActiveWindow is ConfirmDialog);

				Assert.Contains("/publisher/v1/accounts", server.Requests);
				var dialog = (ConfirmDialog)ide.Desk.Manager.ActiveWindow;
				Assert.Equal("Marketplace_NoPublisherMessage", dialog.MessageLabel.LocalisationCaption);
				Assert.Null(SolbeTec.IDE.CurrentUser.Publisher);
				dialog.Close(eWindowCloseReason.Cancel);
			});
		}
		// The library ("assets") lists the assets of the user's manifest that were downloaded, each
		// in a row from the skin's item layout.
		[Fact]
		public void TheLibraryListsTheManifestsAssetsInItsRows()
		{
			WithProject((ide, project) =>
			{
				// the manifest a store answer would give (the stand-in refuses it), set by the test
				var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
				var field = typeof(SolbeTec.User.CurrentUser).GetField("m_manifest", flags);
				dynamic manifest = Activator.CreateInstance(field.FieldType, true);
				var ext = new SolbeTec.User.MarketplaceExtension { Name = "Tools", PackageName = "com.example.tools", PublisherName = "Author", Category = "Scripts", Version = "1.0.0", Screenshots = new string[0] };
				manifest.Extensions = new System.Collections.Generic.Dictionary<string, SolbeTec.User.MarketplaceExtension> { [ext.PackageName] = ext };
				field.SetValue(SolbeTec.IDE.CurrentUser, (object)manifest);
				// downloaded before with its icon (offline, the library lists only what has a local file)
				string assets = MacroExpansion.Expand("${user_directory}/Marketplace/Assets.json");
				Directory.CreateDirectory(Path.GetDirectoryName(assets));
				string icon = MacroExpansion.Expand("${user_cache_directory}/Marketplace/com.example.tools_ICON.png");
				Directory.CreateDirectory(Path.GetDirectoryName(icon));
				File.WriteAllBytes(icon, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
				File.WriteAllText(assets, "[{\"package\":\"com.example.tools\",\"version\":\"1.0.0\",\"filename\":\"tools.yymps\",\"downloaded\":true}]");
				try
				{
					var module = new MarketplaceModule();
					module.Initialise(new SolbeTec.Plugins.ModulePackage(new WindowInterface(SolbeTec.IDE.WindowManager, module), new object[] { "assets" }));
					var list = (TableListBox)typeof(MarketplaceLibrary).GetField("m_assetsContainer", flags).GetValue(MarketplaceModule.Library);
					Pump(ide, () => list.ItemCount == 1);

					var node = (AssetListNode)list.GetRow(0).GetGadget(0);
					Assert.Equal("Tools", node.Title.Caption);
					Assert.Equal("Author", node.Author.Caption);

					// the list comes with its first row picked, highlighted; a click on the list below the row clears the pick, and with it the highlight
					Assert.True(node.Highlight);
					ide.Layout();
					ide.Layout();
					rect all = list.AbsoluteContentRect;
					foreach (eMouseButtons buttons in new[] { eMouseButtons.Left, eMouseButtons.None })
						ide.Desk.Manager.HandleMouse((int)(all.x + all.w / 2), (int)(all.y + all.h - 2), buttons);
					Assert.False(node.Highlight);
					Assert.Equal("link_label", node.Author.LinkStyle);
				}
				finally
				{
					field.SetValue(SolbeTec.IDE.CurrentUser, null);
					File.Delete(assets);
					File.Delete(icon);
					typeof(MarketplaceModule).GetField("ms_purchasedLibrary", flags).SetValue(null, null);
				}
			});
		}

		// An asset with no screenshots picked after one with two (the overview's arrows clicked): the overview drops
		// both screenshot gadgets and shows none.
		[Fact]
		public void PickingAnAssetWithoutScreenshotsAfterOneWithThemClearsTheOverviewsScreenshots()
		{
			WithProject((ide, project) =>
			{
				var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
				var field = typeof(SolbeTec.User.CurrentUser).GetField("m_manifest", flags);
				dynamic manifest = Activator.CreateInstance(field.FieldType, true);
				var shots = new SolbeTec.User.MarketplaceExtension { Name = "Shots", PackageName = "com.example.shots", PublisherName = "Author", Category = "Scripts", Version = "1.0.0", Screenshots = new[] { "https://example.invalid/a.png", "https://example.invalid/b.png" } };
				var plain = new SolbeTec.User.MarketplaceExtension { Name = "Plain", PackageName = "com.example.plain", PublisherName = "Author", Category = "Scripts", Version = "1.0.0", Screenshots = new string[0] };
				manifest.Extensions = new System.Collections.Generic.Dictionary<string, SolbeTec.User.MarketplaceExtension> { [shots.PackageName] = shots, [plain.PackageName] = plain };
				field.SetValue(SolbeTec.IDE.CurrentUser, (object)manifest);
				// both downloaded before with their icons, the first's screenshots in the cache (no download is asked for)
				string assets = MacroExpansion.Expand("${user_directory}/Marketplace/Assets.json");
				Directory.CreateDirectory(Path.GetDirectoryName(assets));
				string cache = MarketplaceModule.GetMarketplaceIconCache();
				var files = new System.Collections.Generic.List<string> { assets };
				byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
				foreach (string name in new[] { "com.example.shots_ICON.png", "com.example.plain_ICON.png", "com.example.shots_SCREENSHOT_0..png", "com.example.shots_SCREENSHOT_1..png" })
				{
					files.Add(Path.Combine(cache, name));
					File.WriteAllBytes(files[^1], png);
				}
				File.WriteAllText(assets, "[{\"package\":\"com.example.shots\",\"version\":\"1.0.0\",\"filename\":\"shots.yymps\",\"downloaded\":true},"
					+ "{\"package\":\"com.example.plain\",\"version\":\"1.0.0\",\"filename\":\"plain.yymps\",\"downloaded\":true}]");
				try
				{
					var module = new MarketplaceModule();
					module.Initialise(new SolbeTec.Plugins.ModulePackage(new WindowInterface(SolbeTec.IDE.WindowManager, module), new object[] { "assets" }));
					var library = MarketplaceModule.Library;
					var list = (TableListBox)typeof(MarketplaceLibrary).GetField("m_assetsContainer", flags).GetValue(library);
					Pump(ide, () => list.ItemCount == 2);
					ide.Layout();
					ide.Layout();
					var window = (Window)typeof(MarketplaceLibrary).GetField("m_assetsWindow", flags).GetValue(library);
					var screenshots = window.FindGadget<StackPanel>("overview_screenshots");
					AssetListNode Row(string _name) => Enumerable.Range(0, 2).Select(_i => (AssetListNode)list.GetRow(_i).GetGadget(0)).Single(_n => _n.Title.Caption == _name);
					// the overview's arrows, clicked, step to the next and back to the previous asset in the list
					void Click(string _arrow)
					{
						rect r = window.FindGadget<Button>(_arrow).AbsoluteContentRect;
						foreach (eMouseButtons buttons in new[] { eMouseButtons.Left, eMouseButtons.None })
							ide.Desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
						ide.Layout();
					}

					Assert.True(Row("Plain").Highlight);
					Click("overview_next_asset");
					Assert.True(Row("Shots").Highlight);
					Assert.Equal(2, screenshots.StackedGadgets.Count);
					Click("overview_prev_asset");
					Assert.True(Row("Plain").Highlight);
					Assert.Empty(screenshots.StackedGadgets);
				}
				finally
				{
					field.SetValue(SolbeTec.IDE.CurrentUser, null);
					files.ForEach(File.Delete);
					typeof(MarketplaceModule).GetField("ms_purchasedLibrary", flags).SetValue(null, null);
				}
			});
		}
	}
}
