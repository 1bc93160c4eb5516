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

		[Fact]
		public void AVectorShapeWithASpikeIntoItIsStillFilled()
		{
			// a 20-sided outline (closed, as the shape's points are) with a zero-area spike from its
			// sixth corner in towards the middle, triangulated as the shape renderer has it done
			var contour = new List<Point>();
			for (int i = 0; i < 20; i++)
			{
				double a = i * System.Math.PI / 10;
				contour.Add(new Point((float)(100 * System.Math.Cos(a)), (float)(100 * System.Math.Sin(a))));
				if (i == 5)
					contour.AddRange(new[] { new Point(10, 7), new Point(contour[5].x, contour[5].y) });
			}
			contour.Add(new Point(contour[0].x, contour[0].y));

			Assert.True(SolbeTec.Sequences.Render.TriangulatorFactory.Create().Process(contour, true, out List<int> tris));

			// every corner but the spike's tip and its first corner, in 18 triangles
			Assert.Equal(18 * 3, tris.Count);
			Assert.DoesNotContain(6, tris);
		}
	}
}
