/*
 * Writes debugger profile packets into memory and reads them into ProfileManager, checking that
 * repeated frames add up in one call tree and that the filtered and bottom-up views are built from
 * that tree.
 */
using System.IO;
using System.Linq;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Utils;
using Xunit;

namespace SolbeTec.Tests.IDE
{
	/// <summary>
	/// The profile block of a debugger ping reply, read into the call tree and its derived views.
	/// </summary>
	public class ProfileTreeTests
	{
		/// <summary>
		/// An engine node's id carries ENGINE_FLAG; the Name assertion below expects this one to
		/// read as DrawRoom.
		/// </summary>
		const uint DrawRoom = ProfileNode.ENGINE_FLAG | 12;

		// One frame: root -> script 3 (2 calls, 3 ms) -> engine DrawRoom (1 ms); root -> script 5.
		static DataBuffer Packet(uint _frames = 1)
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			w.Write(_frames);
			if (_frames > 0)
			{
				// The first float is the frame time: two packets of 16 make the FrameTimeTotal of
				// 32 asserted below.
				w.Write(16.0f); w.Write(4.0f); w.Write(0.0f);
				w.Write(4);
				void Node(uint _id, uint _calls, uint _time, int _child, int _sibling)
				{
					w.Write(_id); w.Write(_calls); w.Write(_time); w.Write(_child); w.Write(_sibling);
				}
				// Each node gives the index of its first child and of its next sibling, -1 for
				// none: node 0 is the root, and node 1 (script 3) has child 2 and sibling 3.
				Node(0, 0, 0, 1, -1);
				Node(3, 2, 3000, 2, 3);
				Node(DrawRoom, 2, 1000, -1, -1);
				Node(5, 1, 500, -1, -1);
				w.Write(0u);
			}
			return new DataBuffer(ms.ToArray());
		}

		[Fact]
		public void ProfileMessageBuildsTheCallTree()
		{
			var man = new ProfileManager();
			Assert.True(man.ReadProfileData(Packet()));
			// The second packet merges into the same nodes: calls 2 + 2 = 4, and times 3000 + 3000
			// come out as 6.0 ms.
			Assert.True(man.ReadProfileData(Packet()));

			Assert.Equal(new uint[] { 3, 5 }, man.TreeNodes.Select(_n => _n.typeId));
			ProfileNode script = man.TreeNodes[0];
			Assert.Equal(4u, script.CallCount);
			Assert.Equal(6.0f, script.TimeMilliseconds);
			ProfileNode engine = Assert.Single(script.children);
			Assert.Equal("3.8000000c", engine.key);
			Assert.Equal("DrawRoom", engine.Name);
			Assert.Equal(2u, man.FrameCount);
			Assert.Equal(32.0f, man.FrameTimeTotal);
		}

		[Fact]
		public void EmptyProfileReadsNothing()
		{
			var man = new ProfileManager();
			Assert.False(man.ReadProfileData(Packet(0)));
			Assert.Empty(man.TreeNodes);
		}

		[Fact]
		public void FilteredAndBottomUpViews()
		{
			var man = new ProfileManager();
			man.ReadProfileData(Packet());

			man.FilterType = eProfileFilterType.eGameMaker;
			var gml = man.BuildView();
			Assert.Equal(2, gml.Count);
			Assert.Null(gml[0].children);

			man.FilterType = eProfileFilterType.eEngine;
			Assert.Equal(DrawRoom, Assert.Single(man.BuildView()).typeId);

			man.FilterType = eProfileFilterType.eCombined;
			man.ViewType = eProfileViewType.eBottomUp;
			var up = man.BuildView();
			Assert.Equal(new uint[] { 3, DrawRoom, 5 }, up.Select(_n => _n.typeId));
			ProfileNode caller = Assert.Single(up[1].children);
			Assert.Equal(3u, caller.typeId);
			Assert.Equal(1000u, caller.Time);
		}
	}
}
