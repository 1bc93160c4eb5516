using System.Linq;
using System.Reflection;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The program-flow module's exit path, from its request_exit_ide command once the IDE has loaded.</summary>
	[Collection("CoreOS SDL")]
	public class ProgramFlowTests
	{
		/// <summary>The one confirmation shown and still open, after a frame.</summary>
		private static ConfirmDialog Shown()
		{
			var manager = SolbeTec.IDE.WindowManager;
			manager.UpdateLayout(1920, 1080);
			manager.PostLayout();
			return manager.Desktops.Select(manager.GetDesktopDetails).SelectMany(_d => _d.OnTopWindowList.Concat(_d.WindowList)).OfType<ConfirmDialog>().Distinct().Single(_d => !_d.Closing && !_d.Destroyed);
		}

		// An exit request with unsaved changes asks to exit, then whether to save; the main loop
		// ends (IDE.Exiting, which the run loop checks) only after the answers.
		[Fact]
		public void AnExitRequestWithUnsavedChangesAsksAndEndsTheMainLoopAfterTheAnswer()
		{
			PropertyInfo exiting = typeof(SolbeTec.IDE).GetProperty("Exiting");
			// the session timer Initialise starts (the exit sends the session's length)
			PropertyInfo timers = typeof(SolbeTec.IDE).GetProperty("RunTimers");
			timers.SetValue(null, timers.GetValue(null) ?? new RunTimer());
			StartScreenTests.IdeLoaded(() =>
			{
				using var project = new IdeProject();
				try
				{
					project.Project.isDirty = true;

					Command.execute("request_exit_ide", false);
					var sure = Shown();
					Assert.Equal("Are you sure you want to exit?", sure.MessageLabel.Caption);
					sure.Button_Yes.ClickButton();
					Assert.False(SolbeTec.IDE.Exiting);
					var save = Shown();
					Assert.Equal("Do you want to save the changes to the project?", save.MessageLabel.Caption);
					save.Button_No.ClickButton();

					Assert.True(SolbeTec.IDE.Exiting);
				}
				finally
				{
					exiting.SetValue(null, false);
					project.Project.isDirty = false;
				}
			});
		}

		// Closing the open project asks through its dialog (the big OK/Cancel one, the big
		// Yes/No/Cancel one with unsaved changes); the answer runs on: OK saves and closes it,
		// No closes it without saving.
		[Fact]
		public void ClosingTheOpenProjectAsksAndTheAnswerClosesIt()
		{
			StartScreenTests.IdeLoaded(() =>
			{
				using (var project = new IdeProject())
				{
					project.Project.isDirty = false;
					Command.execute("close_project_ss");
					var ask = Shown();
					Assert.Equal("Are you sure you want to close the project?", ask.MessageLabel.Caption);
					Assert.Equal("Close Project", ask.Button_Yes.Label);
					ask.Button_Yes.ClickButton();
					for (int i = 0; i < 500 && ProjectManager.Current != null; i++)
					{
						SolbeTec.IDE.WindowManager.Tick();
						SolbeTec.FileAPI.FileSystem.Tick(false);
						System.Threading.Thread.Sleep(10);
					}
					Assert.Null(ProjectManager.Current);
				}
				using (var project = new IdeProject())
				{
					project.Project.isDirty = true;
					Command.execute("close_project_ss");
					var save = Shown();
					Assert.Equal("The project has unsaved changes. Save them before it is closed?", save.MessageLabel.Caption);
					save.Button_No.ClickButton();
					Assert.Null(ProjectManager.Current);
				}
			});
		}
	}
}
