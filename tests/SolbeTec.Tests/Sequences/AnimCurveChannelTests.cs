using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.Sequences
{
	// The curve editor adds a channel, sets a point on it and the channel is read at a time in
	// [0,1], the way sequence tracks driven by the curve read it.
	public class AnimCurveChannelTests
	{
		public AnimCurveChannelTests() => SequenceEditing.Load();

		[Fact]
		public void ChannelEvaluatesBetweenItsPointsAfterAnEdit()
		{
			var curve = new GMAnimCurve { name = "curve_test", function = eAnimCurveType.Linear };
			var editor = curve.adapter<GMAnimCurveAdapter>();
			// new channels are named from the language pack
			Language.Initialise();
			var pack = new LanguagePack("Channels", "Channels", "xc", new Dictionary<string, string> { ["AnimCurve_DefaultChannelName"] = "c{0}" });
			Language.AddLanguagePack(pack);
			Language.Select("Channels");
			GMAnimCurveChannel channel;
			try { channel = editor.AddNewChannel(); }
			finally { Language.RemoveLanguagePack(pack); Language.Select("English"); }
			Assert.Equal("c1", channel.name);
			var values = channel.adapter<GMAnimCurveChannelAdapter>();
			Assert.Equal(0f, values.GetGraphValue(0.5f));

			editor.setOrUpdateChannelPoint(0.5f, 10f, 0);

			Assert.Equal(3, channel.points.Count);
			Assert.Equal(5f, values.GetGraphValue(0.25f), 3);
			Assert.Equal(10f, values.GetGraphValue(0.5f), 3);

			// a point set next to an existing one moves that one instead of adding another
			editor.setOrUpdateChannelPoint(0.5004f, 20f, 0);
			Assert.Equal(3, channel.points.Count);
			Assert.Equal(10f, values.GetGraphValue(0.75f), 3);
			// a time before the curve holds its first value
			Assert.Equal(0f, values.GetGraphValue(-0.5f));
		}
	}
}
