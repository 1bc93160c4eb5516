using System.Collections.Generic;
using System.ComponentModel;
using SolbeTec.Resources;
using SolbeTec.Utils;
using Xunit;

namespace SolbeTec.Tests.Sequences
{
	// Pieces the sequence editor's canvas items and event windows rest on: event script names,
	// the audio track's change notice (its emitter item rebuilds its effect list on "tracks"),
	// and the sprite editor's nine-slice cell numbering.
	public class SequenceSupportTests
	{
		[Fact]
		public void EventNamesUseTheCollisionObjectOrTheNumber()
		{
			Assert.Equal("Step_2", EventToString.GetEventName_Simple(3, 2, null));
			Assert.Equal("Collision_obj_wall", EventToString.GetEventName_Simple(4, 0, "obj_wall"));
			Assert.Equal(3, EventToString.GetEventNumFromString("Step"));
			Assert.Equal(-1, EventToString.GetEventNumFromString("obj"));
		}

		[Fact]
		public void AudioTrackReportsItsOwnTrackListChange()
		{
			var track = new GMAudioTrack();
			var seen = new List<(object sender, string name)>();
			track.PropertyChanged += (object _s, PropertyChangedEventArgs _e) => seen.Add((_s, _e.PropertyName));

			track.tracks = new ResourceList<GMBaseTrack> { new GMRealTrack { name = "gain" } };

			Assert.Contains((track, "tracks"), seen);
		}

		[Fact]
		public void NineSliceCellsMapToSlicesAndCornersToNone()
		{
			Assert.Equal(GMNineSliceData.eSlice.None, NineSliceHelper.SliceIndexToEnum(0));
			Assert.Equal(GMNineSliceData.eSlice.Bottom, NineSliceHelper.SliceIndexToEnum(7));
			Assert.Equal(GMNineSliceData.eSlice.None, NineSliceHelper.SliceIndexToEnum(9));
			for (var slice = GMNineSliceData.eSlice.Left; slice < GMNineSliceData.eSlice.NumSlice; ++slice)
				Assert.Equal(slice, NineSliceHelper.SliceIndexToEnum(NineSliceHelper.SliceEnumToIndex(slice)));
			Assert.Equal(-1, NineSliceHelper.SliceEnumToIndex(GMNineSliceData.eSlice.None));
		}
	}
}
