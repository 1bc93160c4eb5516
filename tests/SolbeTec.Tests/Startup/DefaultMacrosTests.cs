/*
 * Checks the default macros: folder macros derived from overridable OS-folder macros and created
 * on disk, and project macros derived from a .yyp path.
 */
using System.IO;
using SolbeTec.Core.Utils;
using Xunit;

namespace SolbeTec.Tests.Startup
{
	public class DefaultMacrosTests
	{
		[Fact]
		public void DefaultFoldersFollowTheOSFoldersAndAreCreated()
		{
			string root = Path.Combine(Path.GetTempPath(), "startup-macros-" + Path.GetRandomFileName());
			DefaultMacros.RegisterDefaultMacros();
			// Overriding the OS-folder macros after the defaults are registered sends every
			// derived folder into the temp root, so the created directories can be checked and
			// deleted there.
			MacroExpansion.Add("CommonApplicationData", Path.Combine(root, "common"));
			MacroExpansion.Add("LocalApplicationData", Path.Combine(root, "local"));
			MacroExpansion.Add("TempPath", Path.Combine(root, "tmp"));

			DefaultMacros.CreateDefaultDirectories();

			// The system directory is the common data folder with a fixed subfolder joined by a
			// forward slash.
			Assert.Equal(Path.Combine(root, "common") + "/SolbeTec", MacroExpansion.Expand("${system_directory}"));
			Assert.True(Directory.Exists(MacroExpansion.Expand("${system_cache_directory}")));
			Assert.True(Directory.Exists(MacroExpansion.Expand("${user_directory}")));
			Assert.True(Directory.Exists(MacroExpansion.Expand("${temp_directory}")));
			Directory.Delete(root, true);
		}

		[Fact]
		public void ProjectMacrosNameTheProjectAndKeepCachesOfSameNamedProjectsApart()
		{
			DefaultMacros.RegisterDefaultMacros();

			DefaultMacros.SetProjectFileNameMacros("/work/a/Game/Game.yyp");
			string firstCache = MacroExpansion.Expand("${project_cache_directory_name}");
			Assert.Equal("/work/a/Game", MacroExpansion.Expand("${project_dir}"));
			Assert.Equal("Game", MacroExpansion.Expand("${project_name}"));
			Assert.Equal("/work/a/Game/options", MacroExpansion.Expand("${options_dir}"));

			DefaultMacros.SetProjectFileNameMacros("/work/b/Game/Game.yyp");
			// Both paths end in Game/Game.yyp, yet the cache names differ while both start with
			// "Game_", so two projects with the same name get separate caches.
			Assert.StartsWith("Game_", firstCache);
			Assert.NotEqual(firstCache, MacroExpansion.Expand("${project_cache_directory_name}"));
		}
	}
}
