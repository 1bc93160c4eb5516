using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins.Inspector;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The inspector module as the program makes it, with a project open.</summary>
	[Collection("CoreOS SDL")]
	public class InspectorTests
	{
		// A path selected for inspection shows its members as rows (its "closed" flag a check box
		// bound to it); ticking the box closes the path.
		[Fact]
		public void TheInspectorShowsTheSelectedPathAndAnEditChangesIt()
		{
			MarketplaceTests.WithProject((ide, project) =>
			{
				MarketplaceTests.RegisterPluginGadgets();
				// the inspector's layout framework, as the IDE's start-up readies it
				InspectorLayout.Initialise();
				var path = new GMPath { name = "pth_route" };
				project.Project.AddResource(path);
				var module = new InspectorModule();
				var dropSelection = typeof(InspectorManager).GetMethod("OnProjectClosed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
				try
				{
					// the selection an earlier project left is dropped, as the IDE drops it when a project closes
					dropSelection.Invoke(null, null);
					module.Initialise(new ModulePackage(new WindowInterface(SolbeTec.IDE.WindowManager, module), null));
					InspectorManager.InspectSingle(path);
					ide.Layout();

					var rows = new List<GUIBase>();
					module.m_inspectorPanel.FindGadgets(typeof(InspectorCheckbox), rows);
					var closed = (InspectorCheckbox)rows.Single();
					Assert.False(closed.Checked);
					closed.Checked = true;

					Assert.True(path.closed);
				}
				finally
				{
					module.Dispose();
					dropSelection.Invoke(null, null);
				}
			});
		}
	}
}
