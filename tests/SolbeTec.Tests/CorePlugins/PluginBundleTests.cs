/*
 * Drives plugin bundles through CorePlugins the way a plugin manager would. Each test writes a
 * bundle with TestBundle.Write and reads its metadata with LoadPluginMetadata. It then either
 * builds the dependency order and loads the bundle, or checks the errors that a bad bundle leaves
 * in PluginWarningHandler. Editors arrive only through the editor loader's event, and finished
 * bundles only through OnBundleLoaded. The framework's lists and handlers are static, so the
 * assertions look for their own bundle instead of counting everything.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Threading.Tasks;
using CorePlugins;
using CorePlugins.LoadingErrors;
using CorePlugins.LoadingErrors.PluginDependencyWarnings;
using SystemAndResourceEditorPluginLoader;
using Xunit;
using static CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager;
using CoreApi = CorePlugins.CorePlugins;
using LoadWarnings = CorePlugins.PluginWarningHandler;

namespace SolbeTec.Tests.CorePluginsTests
{
	/// <summary>
	/// Bundles go through the framework as the IDE's plugin manager drives it: metadata, dependency
	/// order, then one bundle at a time, with editors arriving through the loader's events.
	/// </summary>
	[Xunit.Collection("CoreOS SDL")]
	public class PluginBundleTests
	{
		/// <summary>
		/// Single throws unless exactly one ResourceEditorPluginLoader is registered.
		/// </summary>
		private static ResourceEditorPluginLoader EditorLoader =>
			global::CorePlugins.Loading.PluginLoaderManager.PluginLoaders.OfType<ResourceEditorPluginLoader>().Single();

		/// <summary>
		/// Single also fails the test when the bundle is rejected, because the list is then empty.
		/// </summary>
		private static GMPluginBundle ReadBundle(string path) => CoreApi.LoadPluginMetadata(new List<string> { path }).Single();

		/// <summary>
		/// Null when the load succeeds, otherwise the list of warnings that stopped it.
		/// </summary>
		private static IReadOnlyList<BaseLoadWarning> LoadFailure(GMPluginBundle bundle) =>
			CoreApi.LoadPluginBundle(bundle, false).Match(none => null, failure => failure);

		[Fact]
		public void ReadsASignedBundleCheckedWithItsOwnKey()
		{
			string path = TestBundle.Write("ReadBundle");

			var bundle = ReadBundle(path);

			Assert.Equal("ReadBundle", bundle.Name);
			Assert.Equal(ePluginType.Editor, bundle.Plugins.Single().PluginType);
			Assert.Equal(Path.Combine(Path.GetDirectoryName(path), "TestPlugin.dll"), bundle.Plugins.Single().RequiredAssemblies.Single().Path);
			Assert.Contains(bundle, CoreApi.AllPluginBundles);
		}

		[Fact]
		public void RejectsABundleWhoseSignatureDoesNotMatchOrThatIsMissing()
		{
			string tampered = TestBundle.Write("TamperedBundle", tamperAfterSigning: json => json["bundle_description"] = "changed");
			string missing = Path.Combine(Path.GetTempPath(), "coreplugins-tests", "missing.gmplugin");

			// Both files are rejected, so no bundle is returned, and each one leaves its own error
			// that names its file.
			Assert.Empty(CoreApi.LoadPluginMetadata(new List<string> { tampered, missing }));

			Assert.Contains(LoadWarnings.Errors, e => e is PluginInvalidMetadataLoadError m && m.File == tampered);
			Assert.Contains(LoadWarnings.Errors, e => e is PluginMissingMetadataLoadError m && m.File == missing);
		}

		[Fact]
		public void LoadsTheAssemblyIntoItsOwnContextAndInitialisesThePlugin()
		{
			var bundle = ReadBundle(TestBundle.Write("LoadBundle"));
			// A graph of one bundle gives a load order with one entry; the order is null if the
			// graph has errors.
			var order = PluginDependencyGraph.TryFromBundles(new[] { bundle }).Match(graph => graph.BundleLoadOrder, errors => null);
			var editors = new List<ResourceEditor>();
			var loaded = new List<GMPluginBundle>();
			void OnEditor(ResourceEditor editor) => editors.Add(editor);
			void OnBundle(GMPluginBundle b) => loaded.Add(b);

			// The handlers go on before the load, since editors and loaded bundles are reported
			// only through these events, and they come off in finally.
			EditorLoader.OnResourceEditorLoaded += OnEditor;
			CoreApi.OnBundleLoaded += OnBundle;
			try
			{
				Assert.Null(LoadFailure(order.Single()));
			}
			finally
			{
				EditorLoader.OnResourceEditorLoaded -= OnEditor;
				CoreApi.OnBundleLoaded -= OnBundle;
			}

			var editor = editors.Single(e => e.Plugin.ParentBundle == bundle);
			var assembly = bundle.Plugins.Single().RequiredAssemblies.Single().Assembly;
			Assert.True(bundle.IsLoaded);
			Assert.Contains(bundle, loaded);
			Assert.Equal(TestBundle.PluginName, AssemblyLoadContext.GetLoadContext(assembly).Name);
			// Names are compared, not types: the plugin type comes from the copied assembly in its
			// own load context, so its Type differs from the one this test sees.
			Assert.Equal(typeof(CorePluginsTestPlugin).FullName, editor.PluginInterface.GetType().FullName);
			Assert.Equal("test_command", editor.PluginCommands.Single().Function.command);
		}

		[Fact]
		public void RejectsAnAssemblyWhoseChecksumDoesNotMatch()
		{
			// A checksum that cannot match the copied file; the mismatch is reported as
			// AssemblyNotSignedError.
			var bundle = ReadBundle(TestBundle.Write("BadChecksum", checksum: "AAAA"));

			var failure = LoadFailure(bundle);

			Assert.IsType<AssemblyNotSignedError>(Assert.Single(failure));
			Assert.Equal(GMPluginBundle.eLoadState.Failed, bundle.LoadState);
		}

		[Fact]
		public void ATruncatedAssemblyIsReportedAsABadAssembly()
		{
			// the first bytes of a real assembly (a copy cut short), listed with its own checksum
			byte[] truncated = File.ReadAllBytes(typeof(CorePluginsTestPlugin).Assembly.Location).Take(0x80).ToArray();
			// The checksum is computed over the truncated bytes, so the checksum check passes and
			// the failure comes from reading the file as an assembly.
			string path = TestBundle.Write("TruncatedAssembly", checksum: System.Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(truncated)));
			// Replaces the full copy that Write placed there.
			File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path), "TestPlugin.dll"), truncated);
			var bundle = ReadBundle(path);

			var failure = LoadFailure(bundle);

			Assert.IsType<BadPortableExecutableFormatError>(Assert.Single(failure));
			Assert.Equal(GMPluginBundle.eLoadState.Failed, bundle.LoadState);
		}

		[Fact]
		public void AMissingAssemblyShowsUpInTheErrors()
		{
			// No assembly is copied, and the checksum becomes "none".
			var bundle = ReadBundle(TestBundle.Write("MissingAssembly", copyAssembly: false));

			var failure = LoadFailure(bundle);

			var error = Assert.IsType<AssemblyNotFoundError>(Assert.Single(failure));
			// The same error object is also recorded in the global error list.
			Assert.Contains(error, LoadWarnings.Errors);
			Assert.Equal(bundle.Plugins.Single().RequiredAssemblies.Single(), error.Metadata);
		}

		[Fact]
		public void AMissingDependencyFailsTheLoadOrder()
		{
			var bundle = ReadBundle(TestBundle.Write("MissingDependency", dependsOn: "NoSuchPlugin"));

			var errors = PluginDependencyGraph.TryFromBundles(new[] { bundle }).Match(graph => null, failure => failure);

			var error = Assert.IsType<PluginDependencyNotFoundError>(Assert.Single(errors));
			Assert.Equal("NoSuchPlugin", error.PluginDependency.Name);
		}

		[Fact]
		public async Task OfTwoQueuedBundlesWithTheSameNameTheNewerVersionLoads()
		{
			var older = ReadBundle(TestBundle.Write("QueuedBundle", version: "1.2.0"));
			// Versions compare by number, so 1.10.0 is newer than 1.2.0, although "1.10.0" sorts
			// first as text.
			var newer = ReadBundle(TestBundle.Write("QueuedBundle", version: "1.10.0"));

			CoreApi.AddPluginBundlesToLoadQueue(new List<GMPluginBundle> { older, newer });

			// Both bundles are named QueuedBundle, so resolving has to choose between them before
			// LoadPluginBundles runs.
			Assert.True(await CoreApi.ResolvePluginBundlesToLoad());
			Assert.True(CoreApi.LoadPluginBundles());
			Assert.True(newer.IsLoaded);
			Assert.False(older.IsLoaded);
		}
	}
}
