/*
 * Pairs two measurements as an x/y position and resolves each through the same DPI gadget against
 * its own parent size: width for x and height for y.
 */
namespace SolbeTec.GUI
{
	using SolbeTec.Core.Utils;

	public sealed class GUIMeasurementPoint
	{
		public readonly GUIMeasurement x;
		public readonly GUIMeasurement y;

		public GUIMeasurementPoint(GUIMeasurement x, GUIMeasurement y)
		{
			this.x = x;
			this.y = y;
		}

		public point ToPoint(float oneHundredPercentDimWidth, float oneHundredPercentDimHeight, GUIBase dpiReferenceGadget)
		{
			return new point(x.ToPixels(oneHundredPercentDimWidth, dpiReferenceGadget), y.ToPixels(oneHundredPercentDimHeight, dpiReferenceGadget));
		}
	}
}
