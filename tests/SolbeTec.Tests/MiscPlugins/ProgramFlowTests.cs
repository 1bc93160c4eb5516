using System.Linq;
using System.Reflection;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins;
using SolbeTec.Tests.GoTo;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The program-flow module's exit path, from its request_exit_ide handler.</summary>
	[Collection("CoreOS SDL")]
	public class ProgramFlowTests
	{
		// A restart's exit request with nothing unsaved asks nothing and ends the main loop
		// (IDE.Exiting, which the run loop checks before tearing down).
		[Fact]
		public void RestartRequestWithNothingUnsavedEndsTheMainLoop()
		{
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			string prefs = System.IO.Path.Combine(project.Dir, "prefs");
			System.IO.Directory.CreateDirectory(prefs);
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Initialise(prefs);
			// the file dialogs Program.Main registers for Linux
			global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog ??= new global::Core.CoreOS.FileAPI.OpenFileDialog_Linux();
			global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog ??= new global::Core.CoreOS.FileAPI.SaveFileDialog_Linux();
			PropertyInfo exiting = typeof(SolbeTec.IDE).GetProperty("Exiting");
			FieldInfo startArgs = typeof(SolbeTec.IDE).GetField("ms_StartArgs", BindingFlags.NonPublic | BindingFlags.Static);
			object args = startArgs.GetValue(null);
			// the session timer Initialise starts (the exit sends the session's length)
			PropertyInfo timers = typeof(SolbeTec.IDE).GetProperty("RunTimers");
			timers.SetValue(null, timers.GetValue(null) ?? new RunTimer());
			try
			{
				var flow = new ProgramFlowDialogs();
				flow.Initialise(new ModulePackage(null, new object[0]));
				project.Project.isDirty = false;
				Assert.False(SolbeTec.IDE.Exiting);

				flow.CheckSourceControlConflictsBeforeExit(true);

				Assert.True(SolbeTec.IDE.Exiting);
			}
			finally
			{
				exiting.SetValue(null, false);
				startArgs.SetValue(null, args);
			}
		}
	}
}

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The exit confirmation, shown from the skin's OK/Cancel layout.</summary>
	[Collection("CoreOS SDL")]
	public class ExitConfirmTests : IClassFixture<SolbeTec.Tests.GUI.IdeBundles>
	{
		private readonly SolbeTec.Tests.GUI.IdeBundles m_ide;

		public ExitConfirmTests(SolbeTec.Tests.GUI.IdeBundles _ide) => m_ide = _ide;

		// An exit request (not a restart) with nothing unsaved asks first; its OK button (which
		// answers OK) ends the main loop.
		[Fact]
		public void ExitRequestAsksAndOKEndsTheMainLoop()
		{
			using var project = new IdeProject();
			global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog ??= new global::Core.CoreOS.FileAPI.OpenFileDialog_Linux();
			global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog ??= new global::Core.CoreOS.FileAPI.SaveFileDialog_Linux();
			PropertyInfo exiting = typeof(SolbeTec.IDE).GetProperty("Exiting");
			FieldInfo startArgs = typeof(SolbeTec.IDE).GetField("ms_StartArgs", BindingFlags.NonPublic | BindingFlags.Static);
			object args = startArgs.GetValue(null);
			PropertyInfo timers = typeof(SolbeTec.IDE).GetProperty("RunTimers");
			timers.SetValue(null, timers.GetValue(null) ?? new RunTimer());
			try
			{
				var flow = new ProgramFlowDialogs();
				flow.Initialise(new ModulePackage(new SolbeTec.GUI.WindowInterface(m_ide.Desk.Manager, flow), new object[0]));
				project.Project.isDirty = false;

				flow.CheckSourceControlConflictsBeforeExit(false);
				m_ide.Layout();
				Assert.False(SolbeTec.IDE.Exiting);
				var confirm = m_ide.Details.OnTopWindowList.Concat(m_ide.Details.WindowList).OfType<SolbeTec.GUI.Gadgets.ConfirmDialog>().Single(_d => !_d.Closing);
				m_ide.Click(confirm.Button_Yes);

				Assert.True(SolbeTec.IDE.Exiting);
			}
			finally
			{
				exiting.SetValue(null, false);
				startArgs.SetValue(null, args);
			}
		}
	}
}
