using System;
using System.IO;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// The macros every run starts from, before defaults/default_macros.json and the signed
	/// configuration add to them. Values stay unexpanded, so ${program_dir_name} or a folder the
	/// OS reports later is resolved when a path is expanded.
	/// </summary>
	public static class DefaultMacros
	{
		// #############################################################################################
		/// <summary>
		///		Register the IDE's folders (MacroExpansion.Initialise has registered the OS ones).
		/// </summary>
		// #############################################################################################
		public static void RegisterDefaultMacros()
		{
			if (!MacroExpansion.IsReady())
				MacroExpansion.Initialise();

			MacroExpansion.Add("program_dir_name", "SolbeTec");

			MacroExpansion.Add("system_directory", "${CommonApplicationData}/${program_dir_name}");
			MacroExpansion.Add("system_cache_directory", "${system_directory}/Cache");
			MacroExpansion.Add("local_directory", "${LocalApplicationData}/${program_dir_name}");
			MacroExpansion.Add("user_directory", "${local_directory}/User");
			MacroExpansion.Add("user_override_directory", "${user_directory}");
			MacroExpansion.Add("user_cache_directory", "${system_cache_directory}/User");
			MacroExpansion.Add("ide_cache_directory", "${system_cache_directory}/IDE");
			MacroExpansion.Add("asset_compiler_cache_directory", "${system_cache_directory}/AssetCompiler");
			MacroExpansion.Add("temp_directory", "${TempPath}/${program_dir_name}");

			MacroExpansion.Add("my_projects_directory", "${MyDocuments}/${program_dir_name}Projects");
			MacroExpansion.Add("my_template_projects_directory", "${my_projects_directory}/Templates");

			MacroExpansion.Add("skin_path", "${exe_path}/GUI/Skins");
			MacroExpansion.Add("user_skin_path", "${local_directory}/Skins");
			MacroExpansion.Add("default_skin", "${skin_path}/Default");
			MacroExpansion.Add("current_skin", "${default_skin}");

			MacroExpansion.Add("base_project", "${exe_path}/BaseProject");
			MacroExpansion.Add("base_options_dir", "${base_project}/options");
		}

		// #############################################################################################
		/// <summary>
		///		Make the folders the IDE writes to; an UnauthorizedAccessException goes to the caller.
		/// </summary>
		// #############################################################################################
		public static void CreateDefaultDirectories()
		{
			foreach (string macro in new[] { "system_directory", "system_cache_directory", "local_directory", "user_directory",
											 "user_cache_directory", "ide_cache_directory", "asset_compiler_cache_directory", "temp_directory" })
			{
				Directory.CreateDirectory(MacroExpansion.Expand("${" + macro + "}"));
			}
		}

		// #############################################################################################
		/// <summary>
		///		The macros naming the open project's file, folder, options and cache folder.
		/// </summary>
		// #############################################################################################
		public static void SetProjectFileNameMacros(string _projectFilePath)
		{
			string fullPath = Path.GetFullPath(_projectFilePath);
			string name = Path.GetFileNameWithoutExtension(fullPath);

			MacroExpansion.Add("project_full_filename", fullPath);
			MacroExpansion.Add("project_dir", Path.GetDirectoryName(fullPath));
			MacroExpansion.Add("project_name", name);
			MacroExpansion.Add("options_dir", "${project_dir}/options");

			// two projects of one name keep separate caches: the name carries a hash of the path
			uint hash = 2166136261;
			foreach (char c in fullPath.ToLowerInvariant())
				hash = (hash ^ c) * 16777619;
			MacroExpansion.Add("project_cache_directory_name", name + "_" + hash.ToString("X8"));
		}

		public static void UpdateSkinPath(string _skinPath)
		{
			MacroExpansion.Add("current_skin", _skinPath);
		}

		public static void UpdateHtml5RunnerPath(string _path)
		{
			MacroExpansion.Add("html5_runner_path", _path);
		}

		public static void UpdateProjectToolPath(string _path)
		{
			MacroExpansion.Add("project_tool_path", _path);
		}
	}
}
