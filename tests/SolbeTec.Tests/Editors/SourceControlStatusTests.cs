using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The source-control status plugin beside the git plugin, both loaded by the plugin manager, on
	/// a project opened in a git work tree.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class SourceControlStatusTests
	{
		private static void Git(string _dir, string _args)
		{
			using var git = Process.Start(new ProcessStartInfo("git", _args) { WorkingDirectory = _dir, RedirectStandardOutput = true, RedirectStandardError = true });
			git.WaitForExit();
			Assert.True(git.ExitCode == 0, git.StandardError.ReadToEnd());
		}

		// A file edited in the work tree shows as changed; restored there (git checkout), the next status shows it unchanged
		// (it runs once the IDE's frames have handed the first one its end).
		[Fact]
		public void AFileEditedInTheWorkTreeShowsAsChangedAndRestoredAsUnchanged()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			// as IDE.Initialise starts it
			SolbeTec.Core.Utils.SourceControl.SourceControl.Initialise();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				Git(project.Dir, "init -q");
				Git(project.Dir, "add -A");
				Git(project.Dir, "-c user.name=test -c user.email=test@localhost commit -q -m first");
				// what the project's main options give a project under source control
				GMMainOptions main = project.Project.GetOptions<GMMainOptions>();
				if (main == null)
					project.Project.Options.Add(main = new GMMainOptions());
				main.option_sci_usesci = true;
				var player = project.Project.FindResourceByName("obj_player", null);
				var enemy = project.Project.FindResourceByName("spr_enemy", null);

				// the git plugin starts with the start screen, the status module by its command
				Command.execute("start_screen_ready");
				Command.execute("source_control_git_status");
				var module = PluginManager.ResourceEditorManager.ActiveModules.Keys.Single(_m => _m.GetType().Name == "SourceControlStatus");
				try
				{
					File.AppendAllText(Path.Combine(project.Dir, "objects", "obj_player", "obj_player.yy"), "\n");
					Command.execute("source_control_status_all");
					Assert.True(SpinWait.SpinUntil(() => player.SCMState == ResourceSCMState.changed, TimeSpan.FromSeconds(30)), "no status came back");
					Assert.Equal(ResourceSCMState.none, enemy.SCMState);

					Git(project.Dir, "checkout -q -- objects/obj_player/obj_player.yy");
					Command.execute("source_control_status_all");
					SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.Pump(() => player.SCMState == ResourceSCMState.none);
				}
				finally
				{
					PluginManager.ResourceEditorManager.DeactivateModule(module.GetType(), module);
				}
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("SourceControlGit", "SourceControlGit"), ("SourceControlStatus", "SourceControlStatus"));
		}

		// A project under source control opened (its load's check, which starts the status module) shows a file edited
		// while it was closed as changed; so does the next project opened (the module went with the one closed).
		[Fact]
		public void AProjectOpenedRunsTheSourceControlCheck()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			SolbeTec.Core.Utils.SourceControl.SourceControl.Initialise();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				// the project's main options (the ones its load made: a second set would save to the same file), saved, say it is under source control
				project.Project.GetOptions<GMMainOptions>().option_sci_usesci = true;
				var done = new ManualResetEventSlim();
				project.Project.FullSave(_r => done.Set(), (_r, _p) => { }, _r => done.Set());
				Assert.True(done.Wait(30000));
				Git(project.Dir, "init -q");
				Git(project.Dir, "add -A");
				Git(project.Dir, "-c user.name=test -c user.email=test@localhost commit -q -m first");
				Command.execute("start_screen_ready");
				try
				{
					foreach ((string folder, string edited) in new[] { ("objects", "obj_player"), ("sprites", "spr_enemy") })
					{
						SolbeTec.IDE.CloseProject();
						File.AppendAllText(Path.Combine(project.Dir, folder, edited, edited + ".yy"), "\n");
						SolbeTec.IDE.OpenProject(Path.Combine(project.Dir, "Game.yyp"), false);
						SolbeTec.Tests.MiscPlugins.ProjectLifeCycleTests.Pump(() => ProjectInfo.Current?.FindResourceByName(edited, null)?.SCMState == ResourceSCMState.changed);
					}
					Assert.Equal(ResourceSCMState.none, ProjectInfo.Current.FindResourceByName("scr_player_move", null).SCMState);
				}
				finally
				{
					foreach (var module in PluginManager.ResourceEditorManager.ActiveModules.Keys.Where(_m => _m.GetType().Name == "SourceControlStatus").ToList())
						PluginManager.ResourceEditorManager.DeactivateModule(module.GetType(), module);
				}
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("SourceControlGit", "SourceControlGit"), ("SourceControlStatus", "SourceControlStatus"));
		}
	}
}
