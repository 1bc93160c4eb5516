using System.Collections.Generic;
using System.Linq;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.Sequences
{
	// The inspector's analysis of a sequence (a resource with its adapter): what it lists, in
	// which order, and an edit made through the listed element reaching the sequence.
	public class SequenceInspectorTests
	{
		public SequenceInspectorTests() => SequenceEditing.Load();

		[Fact]
		public void InspectorListsTheSequencesPropertiesAndEditsThem()
		{
			var seq = new GMSequence { name = "seq_test", playbackSpeed = 30 };
			Assert.NotNull(seq.adapter<GMSequenceAdapter>());

			InspectableElement root = InspectorLayout.AnalyseObject(seq, null, seq.GetInspectableEditKind());

			var names = root.Children.Where(e => e.IsPropertyOrField).Select(e => e.Attribute.AttachedProperty?.Name).ToList();
			Assert.True(names.IndexOf("name") < names.IndexOf("timeUnits"));
			Assert.True(names.IndexOf("timeUnits") < names.IndexOf("playbackSpeed"));
			Assert.DoesNotContain("resourceVersion", names);
			Assert.DoesNotContain("playback", names);

			var changes = new List<string>();
			seq.StartWatchingForChange((_s, _p) => changes.Add(_p));
			InspectableAttribute speed = root.Children.First(e => e.Attribute.AttachedProperty?.Name == "playbackSpeed").Attribute;
			speed.SetValue(24f, speed.InvocationTarget);

			Assert.Equal(24f, seq.playbackSpeed);
			Assert.Equal(24f, speed.GetValue(seq));
			Assert.Contains("playbackSpeed", changes);
		}
	}
}
