using System.Linq;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using Xunit;

namespace SolbeTec.Tests.AssetBrowser
{
	[Collection("CoreOS SDL")]
	public class DuplicateResourceTests
	{
		// The asset browser's "duplicate": a copy under a new name, in the project beside the original.
		[Fact]
		public void A_duplicated_resource_is_in_the_project_beside_the_original()
		{
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			var script = (GMScript)project.Project.FindResourceByName("scr_player_move", typeof(GMScript));

			Assert.True(script.DuplicateResource(out ResourceBase copy));

			Assert.NotEqual(script.name, copy.name);
			Assert.Same(copy, project.Project.FindResourceByName(copy.name, typeof(GMScript)));
			Assert.Same(script.parent, copy.parent);
			Assert.Contains(copy, project.Project.GetResources(ContainerSorting.None, false));
		}
	}
}
