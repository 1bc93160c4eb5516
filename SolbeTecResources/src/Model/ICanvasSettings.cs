namespace SolbeTec.GUI.Gadgets.Sequences
{
	/// <summary>
	/// The canvas settings a resource shown on a sequence canvas carries: the backdrop (size,
	/// offset, image and its opacity) and the origin. The sequence canvas reads them from its
	/// bound resource.
	/// </summary>
	public interface ICanvasSettings
	{
		bool showBackdrop { get; }
		bool showBackdropImage { get; }
		string backdropImagePath { get; }
		float backdropImageOpacity { get; }
		int backdropWidth { get; }
		int backdropHeight { get; }
		float backdropXOffset { get; set; }
		float backdropYOffset { get; set; }
		int xorigin { get; set; }
		int yorigin { get; set; }
	}
}
