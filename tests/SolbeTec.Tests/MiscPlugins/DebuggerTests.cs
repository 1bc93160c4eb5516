using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Networking;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Runtime;
using SolbeTec.Tests.CorePluginsTests;
using SolbeTec.Tests.GUI;
using SolbeTec.Tests.RuntimeStandIn;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The debugger, armed by the start, on a debug run through the runtime stand-in.</summary>
	[Collection("CoreOS SDL")]
	public class DebuggerTests
	{
		private static readonly Assembly Misc = typeof(SolbeTec.Plugins.MiscPlugins.ProgramFlowDialogs).Assembly;

		private static object CallCommon(string _method, params object[] _args) =>
			Misc.GetType("SolbeTec.Plugins.MiscPlugins.Build.Common").GetMethod(_method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, _args);

		// The run prints the runner's launch line; the debugger opens its tab with its views and, the
		// game never answering, stays unconnected until the run is stopped.
		[Fact]
		public void ADebugRunOpensTheDebuggerWithItsViewsWhichWaitsForTheGame()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				// the desktops earlier tests closed are gone before the debugger takes its snapshot of them
				for (int i = 0; i < 5; i++) misc.Frame();
				// the start (IDE.Initialise) and the skin's debugger layouts
				DebuggerManager.Initialise();
				string layouts = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "Debugger.xml");
				LayoutManager.RegisterLayoutFile(layouts);
				StandInRuntimeTests.ActivateStandIn();
				MacroExpansion.Add("igor_path", "${runtimeLocation}/bin/Igor");
				foreach (string folder in new[] { "temp_directory", "asset_compiler_cache_directory" })
					MacroExpansion.Add(folder, Path.Combine(misc.Dir, folder));
				try
				{
					// what the run module does for a debug run on this machine (RunProgram: run_start, RunLinux)
					string output = (string)CallCommon("DestFolder", "VM");
					Command.execute("run_start", output, true);
					var env = (Dictionary<string, string>)CallCommon("CreateDefaultEnvironment", "VM");
					env["compile_output_file_name"] = Path.Combine(output, "Game.win");
					env["debug"] = "True";
					int exit = int.MinValue;
					CmdProcess.OnCmdCompletion completed = _code => exit = _code;
					CallCommon("WriteToBuildFile", env, "Linux Run", completed, true);
					misc.Pump(() => exit != int.MinValue && DebuggerManager.IsDebuggerOpen);
					Assert.Equal(0, exit);

					// the debugger's tab, its source view in it and its other views in the docks
					var views = Views(misc);
					Assert.Contains(views, _v => _v.GetType().Name == "Debugger_SourceView");
					Assert.Contains(views, _v => _v.GetType().Name == "Debugger_LocalsView");

					// no game answers: frames go on and the debugger is still not connected
					for (int i = 0; i < 20; i++) misc.Frame();
					Assert.NotEqual(eConnectionState.Connected, DebuggerManager.Connection);
				}
				finally
				{
					Command.execute("stop_program");
					DebuggerManager.StopSession();
					Command.execute("close_debugger");
					misc.Frame();
					LayoutManager.UnregisterLayoutFile(layouts);
					RuntimeEntry.Active = null;
				}
			});
		}

		// The ping the debugger puts in its batch while the game runs goes out as a ping, not as a restart.
		[Fact]
		public void ThePingInTheBatchGoesOutUnderThePingCommand()
		{
			var debugger = new GMDebugger();
			debugger.m_cmdBuilder.AddPingCommand(++debugger.PingSentId, 0);
			var packet = debugger.m_cmdBuilder.EndBatchCommand();
			// header: signature, header size, total size, batch command, command count; then the first command's ID
			Assert.Equal(1u, packet.ReadU32(16));
			Assert.Equal((uint)SolbeTec.GMDebug.Debugger.eNetworkCommand.ePing, packet.ReadU32(20));
		}

		// The profiler panel opened (as the debugger module makes it) while connected to a game that is being profiled:
		// its start/stop button shows profiling running, so a click on it stops profiling.
		[Fact]
		public void TheProfilerOpenedWhileProfilingShowsItRunning()
		{
			using var ide = new IdeBundles();
			string layouts = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "Debugger.xml");
			LayoutManager.RegisterLayoutFile(layouts);
			// the session's state: the game answered and profiling was started
			MethodInfo connection = typeof(DebuggerManager).GetProperty(nameof(DebuggerManager.Connection)).GetSetMethod(true);
			MethodInfo profiling = typeof(DebuggerManager).GetProperty(nameof(DebuggerManager.IsProfiling)).GetSetMethod(true);
			connection.Invoke(null, new object[] { eConnectionState.Connected });
			profiling.Invoke(null, new object[] { true });
			GUIBase view = null;
			try
			{
				view = (GUIBase)Activator.CreateInstance(typeof(SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets.Debugger_ProfileView));
				var button = view.FindGadget<Button>("btn_startstop");
				Assert.True(button.Pressed);
				Assert.Equal("Debugger_Profiler_Running", button.LocalisedLabel);
				Assert.False(button.Deactivated);
			}
			finally
			{
				view?.Destroy();
				profiling.Invoke(null, new object[] { false });
				connection.Invoke(null, new object[] { eConnectionState.Disconnected });
				LayoutManager.UnregisterLayoutFile(layouts);
			}
		}

		/// <summary>The debugger's views in the desktops' windows and the current workspace.</summary>
		private static List<GUIBase> Views(ProjectJobsTests.Misc _misc)
		{
			var views = new List<GUIBase>();
			foreach (var details in SolbeTec.Graphics.DesktopManager.DesktopDepthOrder.Select(_misc.Desk.Manager.GetDesktopDetails).Where(_d => _d != null))
				foreach (var window in details.WindowList)
					window.FindGadgets(ref views, _g => _g.GetType().Name.StartsWith("Debugger_") && _g.GetType().Name.EndsWith("View"));
			_misc.Desk.Manager.GetWorkspaceArea(_misc.Desk.Manager.CurrentWorkspace)?.FindGadgets(ref views, _g => _g.GetType().Name.StartsWith("Debugger_") && _g.GetType().Name.EndsWith("View"));
			return views;
		}

		// The Developer menu's Attach to Process (an internal developer's licence): its file and host boxes
		// typed into, its button that reads Connect clicked. With no host it is refused with the host
		// warning; with one (the port box holds the default) the debugger opens its views as a debug run
		// does, and no game answers.
		[Fact]
		public void AttachToProcessRefusesAnEmptyHostAndGivenOneOpensTheDebuggersViews()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				for (int i = 0; i < 5; i++) misc.Frame();
				DebuggerManager.Initialise();
				ProjectJobsTests.LoadSkinStyles();
				string layouts = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "Debugger.xml");
				LayoutManager.RegisterLayoutFile(layouts);
				string yydebug = Path.Combine(misc.Dir, "game.yydebug");
				File.WriteAllText(yydebug, "");
				void Attach(string _host)
				{
					Command.execute("debugger_attach_to_program");
					misc.Click(misc.Find<FileInputGadget>("tb_yydebugfile").TextBox);
					SdlKeys.Type(yydebug);
					misc.Click(misc.Find<TextBox>("tb_hostname"));
					SdlKeys.Type(_host);
					var connect = new List<GUIBase>();
					misc.Details.WindowList.Single(_w => _w.FindGadget<TextBox>("tb_hostname") != null).FindGadgets(ref connect, _g => _g is Label l && l.Caption == "Connect");
					misc.Click(connect.Single());
				}
				try
				{
					Attach("");
					var warning = misc.Details.WindowList.OfType<MessageDialog>().Single();
					Assert.Equal("Debugger_AttachToProgram_Error_Host", warning.MessageLabel.LocalisationCaption);
					Assert.Null(misc.Find<TextBox>("tb_hostname"));
					misc.Click(warning.Button_OK);

					Attach("127.0.0.1");
					misc.Pump(() => DebuggerManager.IsDebuggerOpen);
					Assert.Contains(Views(misc), _v => _v.GetType().Name == "Debugger_SourceView");
					Assert.Contains(Views(misc), _v => _v.GetType().Name == "Debugger_LocalsView");
					for (int i = 0; i < 20; i++) misc.Frame();
					Assert.NotEqual(eConnectionState.Connected, DebuggerManager.Connection);
				}
				finally
				{
					DebuggerManager.StopSession();
					Command.execute("close_debugger");
					misc.Frame();
					LayoutManager.UnregisterLayoutFile(layouts);
				}
			}, _beforeLoad: () => typeof(SolbeTec.User.User).GetProperty("License", BindingFlags.NonPublic | BindingFlags.Instance)
				.SetValue(SolbeTec.IDE.UserManager.LoggedInUser, new Licensing.UserLicense(new Dictionary<string, string> { ["components"] = "debug.internal" }, true)));
		}

		// An extension whose file defines its second function but not its first (a constant): after a second attach
		// (the session restarted, the views reset) the resource view still lists the second function under it.
		[Fact]
		public void AfterASecondAttachTheResourceViewStillListsAnExtensionsFunctionAfterAConstant()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				for (int i = 0; i < 5; i++) misc.Frame();
				DebuggerManager.Initialise();
				ProjectJobsTests.LoadSkinStyles();
				string layouts = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "Debugger.xml");
				LayoutManager.RegisterLayoutFile(layouts);
				string yydebug = Path.Combine(misc.Dir, "game.yydebug");
				File.WriteAllText(yydebug, "");
				var ext = new SolbeTec.Resources.GMExtension { name = "ext_tools" };
				var file = new SolbeTec.Resources.GMExtensionFile { filename = "tools.gml", kind = 2 };
				foreach (string name in new[] { "tools_max", "tools_run" })
					file.functions.Add(new SolbeTec.Resources.GMExtensionFunction { name = name, externalName = name, kind = 2, parent = file });
				ext.files.Add(file);
				file.parent = ext;
				SolbeTec.Resources.GMProjectExtensions.AddResourceToProject(misc.Project.Project, ext, misc.Project.Project);
				string code = SolbeTec.Resources.ResourcesHelper.GetResourceCodePath(ext, file.functions[0]);
				Directory.CreateDirectory(Path.GetDirectoryName(code));
				File.WriteAllText(code, "#define tools_run\nreturn 1;\n");
				void Attach()
				{
					Command.execute("debugger_attach_to_program");
					misc.Click(misc.Find<FileInputGadget>("tb_yydebugfile").TextBox);
					SdlKeys.Type(yydebug);
					misc.Click(misc.Find<TextBox>("tb_hostname"));
					SdlKeys.Type("127.0.0.1");
					var connect = new List<GUIBase>();
					misc.Details.WindowList.Single(_w => _w.FindGadget<TextBox>("tb_hostname") != null).FindGadgets(ref connect, _g => _g is Label l && l.Caption == "Connect");
					misc.Click(connect.Single());
				}
				// the view's nodes opened, as the user opens them, and the captions shown
				bool Listed(string _caption)
				{
					var view = (LazyTreeView)Views(misc).First(_v => _v.GetType().Name == "Debugger_ResourceView");
					foreach (var node in view.RootDataNode.Nodes ?? new List<TreeDataNode>())
						node.GuiNode?.Expand();
					var labels = new List<GUIBase>();
					view.FindGadgets(ref labels, _g => _g is Label l && l.Caption == _caption);
					return labels.Any();
				}
				try
				{
					Attach();
					misc.Pump(() => DebuggerManager.IsDebuggerOpen && Listed("tools_run"));
					Attach();
					for (int i = 0; i < 20; i++) misc.Frame();
					Assert.True(Listed("tools_run"));
				}
				finally
				{
					DebuggerManager.StopSession();
					Command.execute("close_debugger");
					misc.Frame();
					LayoutManager.UnregisterLayoutFile(layouts);
				}
			}, _beforeLoad: () => typeof(SolbeTec.User.User).GetProperty("License", BindingFlags.NonPublic | BindingFlags.Instance)
				.SetValue(SolbeTec.IDE.UserManager.LoggedInUser, new Licensing.UserLicense(new Dictionary<string, string> { ["components"] = "debug.internal" }, true)));
		}
	}
}
