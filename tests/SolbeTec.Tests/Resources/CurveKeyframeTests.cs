using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.Resources
{
	/// <summary>
	/// Real and colour keys driven by a curve are recognised the way the sequence editors ask:
	/// keyframe.First() as AnimCurveKeyframe.
	/// </summary>
	public class CurveKeyframeTests
	{
		[Fact]
		public void CurveKeysAreRecognisedAndClonedWithTheirValue()
		{
			var curve = new GMAnimCurve();
			IKeyframe real = new Keyframe<RealKeyframe>(0, 1, false, new ChannelValueCollection<RealKeyframe>(0, new RealKeyframe(curve, false, null) { RealValue = 2.5f }));
			IKeyframe colour = new Keyframe<ColourKeyframe>(0, 1, false, new ChannelValueCollection<ColourKeyframe>(0, new ColourKeyframe(curve, false, null)));

			Assert.True((real.First() as AnimCurveKeyframe)?.IsCurveKey);
			Assert.True((colour.First() as AnimCurveKeyframe)?.IsCurveKey);
			Assert.False(new RealKeyframe(1f).IsCurveKey);

			var copy = (RealKeyframe)real.Clone().First();
			Assert.Equal(2.5f, copy.RealValue);
			Assert.Same(curve, copy.AnimCurveId);
		}
	}
}
