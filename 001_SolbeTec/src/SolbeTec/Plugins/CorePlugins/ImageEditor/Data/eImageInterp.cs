/*
 * Interpolation modes for image resampling: Nearest is 0 and Linear is 1.
 */
namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Data
{
	internal enum eImageInterp
	{
		Nearest = 0,
		Linear
	}
}
