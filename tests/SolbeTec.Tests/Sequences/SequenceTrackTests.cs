using System.Collections.Generic;
using System.Linq;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;
using MvcSequences = SolbeTec.MVC.Sequences;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.Sequences
{
	// A real track added to a sequence the way the dope sheet's "add track" picker does, keyed
	// through its adapter (as the dope sheet and canvas do) and read back between and beyond its keys.
	public class SequenceTrackTests
	{
		public SequenceTrackTests() => SequenceEditing.Load();

		static (GMSequence seq, GMRealTrack track) NewTrack(string _name)
		{
			var seq = new GMSequence { name = "seq_test", length = 60 };
			var track = (GMRealTrack)seq.adapter<GMSequenceAdapter>().createTrack(typeof(float));
			track.name = _name;
			// the picker appends the new track and gives the list back to the sequence
			var tracks = seq.tracks;
			tracks.Add(track);
			seq.tracks = tracks;
			return (seq, track);
		}

		[Fact]
		public void KeysAreInterpolatedBetweenAndHeldBeyond()
		{
			var (seq, track) = NewTrack("x");
			var adapter = track.adapter<GMRealTrackAdapter>();
			adapter.setKeyframe(10, 0, 0f, false);
			adapter.setKeyframe(20, 0, 40f, false);

			Assert.Same(track, seq.tracks.Single());
			Assert.Equal(new[] { 10f, 20f }, track.keyframes.GetKeyframes().Select(k => k.Key));
			Assert.Equal(10f, adapter.evalValue<float>(0, 12.5f, seq.length, -1f));
			Assert.Equal(0f, adapter.evalValue<float>(0, 2f, seq.length, -1f));
			Assert.Equal(40f, adapter.evalValue<float>(0, 50f, seq.length, -1f));

			// stepped tracks hold each key's value until the next
			track.interpolation = eInterpolationMode.None;
			Assert.Equal(0f, adapter.evalValue<float>(0, 19f, seq.length, -1f));
			// a key set again at the same place replaces its value
			adapter.setKeyframe(20, 0, 8f, false);
			Assert.Equal(8f, adapter.evalValue<float>(0, 25f, seq.length, -1f));
			Assert.Equal(2, track.keyframes.GetKeyframes().Count);

			// a disabled track gives the caller's default; enabled again, its keys
			Assert.True(adapter.addModifier(new DisableModifier()));
			Assert.Equal(-1f, adapter.evalValue<float>(0, 25f, seq.length, -1f));
			Assert.True(adapter.removeModifier<DisableModifier>());
			Assert.Equal(8f, adapter.evalValue<float>(0, 25f, seq.length, -1f));
		}

		[Fact]
		public void RenamedTrackIsFoundUnderItsNewNameAndTheChangeIsRaised()
		{
			var (seq, track) = NewTrack("x");
			var sequence = seq.adapter<GMSequenceAdapter>();
			Assert.Same(track, sequence.getRootTrackByName("x"));
			var changes = new List<string>();
			track.adapter<GMTrackAdapter>().StartWatchingForChange((_s, _p) => changes.Add(_p));

			track.name = "y";

			Assert.Contains("name", changes);
			Assert.Same(track, sequence.getRootTrackByName("y"));
			Assert.Null(sequence.getRootTrackByName("x"));

			// a track named after a built-in one takes its kind
			track.name = TrackNames.falloff;
			Assert.Equal(eBuiltinTrack.Falloff, track.builtinName);
		}

		[Fact]
		public void MovedKeyKeepsItsValueAndLength()
		{
			var (seq, track) = NewTrack("x");
			var adapter = track.adapter<GMRealTrackAdapter>();
			adapter.setKeyframe(10, 0, 5f, false, 3f);
			adapter.setKeyframe(30, 0, 7f, false);

			adapter.moveKeyframe(track.keyframes.GetThisOrNull(10), 40);

			var keys = track.keyframes.Keyframes;
			Assert.Equal(new[] { 30f, 40f }, keys.Select(k => k.Key));
			Assert.Equal((5f, 3f), (keys[1].Channels[0].RealValue, keys[1].Length));
			Assert.Equal(6f, adapter.evalValue<float>(0, 35f, seq.length, -1f));
		}

		[Fact]
		public void StretchedKeyTrimmedAtTheHeadKeepsTheRestOfItsSpan()
		{
			var (seq, track) = NewTrack("x");
			var adapter = track.adapter<GMRealTrackAdapter>();
			adapter.setKeyframe(30, 0, 7f, false);
			adapter.setKeyframe(10, 0, 5f, true);

			// trimmed at the head (20), keeping the part after it, as the dope sheet does when it splits a key
			adapter.trimKeyframe(20, false, seq.length);

			var keys = track.keyframes.Keyframes;
			Assert.Equal(new[] { 20f, 30f }, keys.Select(k => k.Key));
			Assert.Equal((10f, false), (keys[0].Length, keys[0].Stretch));
		}

		[Fact]
		public void CreationKeyStaysACreationKeyWhenAnotherKeyIsAdded()
		{
			var (seq, track) = NewTrack("x");
			var adapter = track.adapter<GMRealTrackAdapter>();
			track.isCreationTrack = true;
			adapter.setKeyframe(10, 0, 5f, false);
			Assert.True(adapter.hasCreationKeys());

			adapter.addKeyframe(30, 0, 7f, false, 1f);

			Assert.True(track.keyframes.GetThisOrNull(10).IsCreationKey);
		}

		[Fact]
		public void BuiltinTrackKeepsItsTypeThroughTheYy()
		{
			var (seq, track) = NewTrack("rotation");
			track.builtinName = eBuiltinTrack.Rotation;

			var loaded = (GMSequence)seq.Deserialise(seq.Serialise());

			Assert.Equal(eBuiltinTrack.Rotation, Assert.Single(loaded.tracks).builtinName);
		}

		[Fact]
		public void DeletingAReplacedEventScriptKeepsTheNewOne()
		{
			var seq = new GMSequence { name = "seq_test", length = 60 };
			seq.adapter<GMSequenceAdapter>();
			var old = new GMScript { name = "scr_old" };
			var current = new GMScript { name = "scr_new" };
			seq.eventStubScript = old;
			seq.eventStubScript = current;

			old.Delete();

			Assert.Same(current, seq.eventStubScript);
		}

		[Fact]
		public void CopiedMomentKeysStayMomentKeysWithTheirEvents()
		{
			var seq = new GMSequence { name = "seq_test", length = 60 };
			var moment = new MomentsEventKeyframe { Events = new ResourceList<string> { "ev_start" } };
			seq.moments.Set(2f, 0, moment, false, 1f);

			var copy = (KeyframeStore<MomentsEventKeyframe>)seq.moments.Copy();

			var copied = Assert.IsType<MomentsEventKeyframe>(Assert.Single(copy.Keyframes).Channels[0]);
			Assert.Equal(new[] { "ev_start" }, copied.Events);
			Assert.NotSame(moment.Events, copied.Events);
		}

		// A model track's store asked for the key at a time, as getThisOrPreviousKeyframe does:
		// the stretch key ends where the next key starts, so a time inside that key finds it.
		[Fact]
		public void ModelTrackLookupPastAStretchKeyFindsTheNextKey()
		{
			var store = new MvcSequences.KeyframeStore<MvcSequences.RealKeyframe>();
			store.Add(0f, 0, new MvcSequences.RealKeyframe(1f), false, 2f);
			store.Add(10f, 0, new MvcSequences.RealKeyframe(2f), true);
			store.Add(20f, 0, new MvcSequences.RealKeyframe(3f), false, 5f);

			var found = ((MvcSequences.IKeyframeStore)store).GetThisOrPrevious(22f);

			Assert.Equal(20f, found.Key);
		}
	}
}
