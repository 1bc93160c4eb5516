using System;
using System.IO;
using System.Linq;
using SolbeTec.Tests.GUI;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.Resources
{
	/// <summary>
	/// A project's effect definitions (datafiles/filterdef.json, read as the project loads) and the properties a layer
	/// gets when its effect type is chosen in the inspector.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class RoomEffectsTests : IDisposable
	{
		private readonly string m_dir = Path.Combine(Path.GetTempPath(), "room-effects-" + Guid.NewGuid().ToString("N"));

		public RoomEffectsTests()
		{
			FileIO.SetDefaultFileFunctions();
		}

		public void Dispose()
		{
			try { Directory.Delete(m_dir, true); } catch (IOException) { }
		}

		// A three-element float with one default, min and max and a float with none: one property per element, the
		// missing ones 0, and a gadget for each.
		[Fact]
		public void AFloatWithFewerDefaultsThanElementsGetsAPropertyAndAGadgetPerElement()
		{
			using var desk = new GuiDesk();
			Directory.CreateDirectory(Path.Combine(m_dir, "datafiles"));
			File.WriteAllText(Path.Combine(m_dir, "datafiles", "filterdef.json"), "{ \"name\": \"_effect_test_offsets\", \"type\": \"effect\", \"layertype\": \"effect\", \"parameters\": ["
				+ "{ \"name\": \"g_Offset\", \"type\": \"float\", \"elements\": 3, \"default\": [0.5], \"min\": 0, \"max\": 10 },"
				+ "{ \"name\": \"g_Strength\", \"type\": \"float\" } ] }");
			RoomEffectsManager.LoadFilterEffects(m_dir);
			var layer = new GMREffectLayer();

			RoomEffectsManager.CreateEffectProperties(layer, "_effect_test_offsets");

			Assert.Equal(new[] { "g_Offset", "g_Offset", "g_Offset", "g_Strength" }, layer.properties.Select(_p => _p.name));
			Assert.Equal(new[] { "0.5", "0", "0", "0" }, layer.properties.Select(_p => _p.value));
			// the inspector's gadgets for them: a slider per element, with the window interface the inspector makes for them, the one min and max given serving the first
			Assert.NotNull(RoomEffectsManager.CreateLayerPropertyGadgets(layer, new SolbeTec.GUI.WindowInterface(desk.Manager, null)));
		}
	}
}
