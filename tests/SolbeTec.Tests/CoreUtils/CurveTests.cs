using System.Linq;
using SolbeTec.Core.Utils;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	public class CurveTests
	{
		// A Bezier hump from (0,0) to (1,0) whose controls pull up to y=1 peaks at y=0.75 (t=0.5);
		// with two steps per segment the samples miss it unless the extrema are added.
		[Fact]
		public void ComputePoints_IncludeExtrema_AddsTheBezierPeak()
		{
			Curve curve = new Curve();
			curve.SetType(CurveType.Bezier);
			foreach (var p in new[] { new point(0, 0), new point(0.2f, 1), new point(0.7f, 1), new point(1, 0) })
				curve.ControlPoints.Add(p);

			float plainMax = curve.ComputePoints(3, false).Max(p => p.y);
			float extremaMax = curve.ComputePoints(3, includeExtrema: true).Max(p => p.y);

			Assert.True(plainMax < 0.75f - 1e-3f);
			Assert.Equal(0.75f, extremaMax, 3);
		}
	}
}
