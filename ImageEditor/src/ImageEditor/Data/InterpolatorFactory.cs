/*
 * Maps an eImageInterp value to a new interpolator instance, falling back to linear interpolation
 * for any value not listed.
 */
namespace SolbeTec.Plugins.ImageEditor.Data
{
	enum eImageInterp
	{
		Nearest = 0,
		Linear = 1
	};

	internal static class InterpolatorFactory
	{
		public static IInterpolator GetInterpolator(eImageInterp _eInterp)
		{
			switch(_eInterp)
			{
				case eImageInterp.Nearest: return new NearestInterpolator();
				case eImageInterp.Linear: return new LinearInterpolater();
			}
			// Didn't match the list - SHOULDN'T BE HERE
			return new LinearInterpolater();
		}
	}
}
