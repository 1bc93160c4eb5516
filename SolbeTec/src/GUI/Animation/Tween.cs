using System;

namespace SolbeTec.GUI.Animation
{
	/// <summary>
	/// Easing curves over a 0 to 1 progress.
	/// </summary>
	public static class Tween
	{
		/// <summary>
		/// Quarter-circle ease out: fast at the start, flat at the end; 0 gives 0 and 1 gives 1.
		/// </summary>
		public static float EaseOutCircular(float _t)
		{
			float t = _t - 1.0f;
			return (float)Math.Sqrt(Math.Max(0.0f, 1.0f - t * t));
		}
	}
}
