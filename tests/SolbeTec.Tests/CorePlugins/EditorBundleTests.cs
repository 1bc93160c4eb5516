using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorePlugins;
using SystemAndResourceEditorPluginLoader;
using Xunit;
using static CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager;
using CoreApi = CorePlugins.CorePlugins;

namespace SolbeTec.Tests.CorePluginsTests
{
	[Collection("CoreOS SDL")]
	public class EditorBundleTests
	{
		private static string Bundle(string _name) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
			"../../../../../008_SolbeTec/bin/Debug/net10.0/Plugins", _name, _name + ".gmplugin"));

		// The bundles the build writes into the IDE's Plugins folder: the image and sprite editors
		// are two plugins of one DLL in one bundle, the asset browser a bundle of its own. Each
		// plugin's entry point is found by its name, initialised, and gives its editor's command.
		[Fact]
		public void The_image_sprite_and_asset_browser_bundles_load_with_their_commands()
		{
			using var desk = new SolbeTec.Tests.GUI.GuiDesk();
			string dir = SolbeTec.Tests.IDE.IdeSetUp.Start("solbetec-editor-bundles-");
			var bundles = CoreApi.LoadPluginMetadata(new List<string> { Bundle("ImageEditor"), Bundle("AssetBrowser") });
			var loader = global::CorePlugins.Loading.PluginLoaderManager.PluginLoaders.OfType<SystemPluginLoader>().Single();
			var editors = new List<ResourceEditor>();
			void OnSystem(ResourceEditor _editor) => editors.Add(_editor);
			loader.OnSystemLoaded += OnSystem;
			try
			{
				foreach (var bundle in bundles)
					Assert.Null(CoreApi.LoadPluginBundle(bundle, false).Match(none => null, failure => failure));
			}
			finally
			{
				loader.OnSystemLoaded -= OnSystem;
				Directory.Delete(dir, true);
			}

			Assert.Equal(new[] { "open_asset_browser", "open_image_editor", "open_sprite_editor" },
				editors.SelectMany(_e => _e.PluginCommands.Select(_c => _c.Function.command)).OrderBy(_c => _c));
			var imageDll = editors.Where(_e => _e.Plugin.ParentBundle.Name == "ImageEditor").Select(_e => _e.Plugin.RequiredAssemblies.Single().Assembly).Distinct();
			Assert.Single(imageDll);
		}
	}
}
