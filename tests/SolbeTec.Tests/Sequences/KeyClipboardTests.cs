using System.Linq;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.Sequences
{
	// The dope sheet copies selected keys into its SequenceKeyClipboard, which shifts them so
	// the earliest copied key lands at zero before they are pasted at the play head.
	public class KeyClipboardTests
	{
		static GMRealTrack Track(string _name, params (float key, float length, float value)[] _keys)
		{
			var track = new GMRealTrack { name = _name };
			foreach (var k in _keys)
				track.keyframes.Set(k.key, 0, new RealKeyframe(k.value), false, k.length);
			return track;
		}

		[Fact]
		public void CopiedKeysKeepTheirSpacingAcrossTracksAndLeaveTheSequenceAlone()
		{
			var x = Track("x", (5f, 1f, 10f), (9f, 2f, 20f));
			var y = Track("y", (8f, 1f, 30f));
			var clipboard = new SequenceKeyClipboard();
			foreach (var track in new[] { x, y })
				foreach (var key in track.keyframes.GetKeyframes())
					clipboard.AddKey(track, key);

			clipboard.ProcessCopiedKeys();

			Assert.Equal(2, clipboard.Entries.Count);
			var cx = clipboard.Entries[0];
			Assert.Same(x, cx.TrackId);
			Assert.Equal(new[] { 0f, 4f }, cx.Keyframes.Select(k => k.Key));
			Assert.Equal((0f, 6f), (cx.BoundsMin, cx.BoundsMax));
			Assert.Equal(new[] { 3f }, clipboard.Entries[1].Keyframes.Select(k => k.Key));
			Assert.Equal(typeof(RealKeyframe), cx.KeyframeType);
			Assert.False(cx.HasAnimCurve);
			// the keys in the sequence itself did not move
			Assert.Equal(new[] { 5f, 9f }, x.keyframes.GetKeyframes().Select(k => k.Key));
		}
	}
}
