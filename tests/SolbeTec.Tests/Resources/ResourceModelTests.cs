/*
 * Checks three model helpers on objects built in memory: turning dropped file names into valid
 * resource names, collecting the resources an object refers to, and sorting and naming an object's
 * events. The collection attribute runs these tests one at a time with the project load tests.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;
using Xunit;

namespace SolbeTec.Tests.Resources
{
	/// <summary>
	/// Names made from dropped files, the resources an asset pulls in when it is imported, and the
	/// order and names of an object's events.
	/// </summary>
	[Collection("Resources")]
	public class ResourceModelTests
	{
		[Theory]
		[InlineData("spr_player", "spr_player")]
		[InlineData("3d walk-cycle", "_3d_walk_cycle")]
		[InlineData("", "_")]
		public void DroppedFileNamesBecomeValidResourceNames(string _file, string _expected)
		{
			string name = CoreValidation.MakeValidVariableName(_file);
			Assert.Equal(_expected, name);
			Assert.True(CoreValidation.IsValidVariableName(name));
		}

		[Fact]
		public void ImportingAnObjectPullsInWhatItLinksTo()
		{
			var sprite = new GMSprite { name = "spr_a" };
			var parent = new GMObject { name = "obj_parent" };
			var wall = new GMObject { name = "obj_wall" };
			var obj = new GMObject { name = "obj_a", spriteId = sprite, parentObjectId = parent };
			// The collision event's target counts as a dependency alongside the sprite and the
			// parent object; the object itself is left out.
			obj.eventList.Add(new GMEvent { eventType = EventNames.EV_COLLISION, collisionObjectId = wall });

			List<ResourceBase> deps = obj.GetDependentResources().ToList();

			Assert.Contains(sprite, deps);
			Assert.Contains(parent, deps);
			Assert.Contains(wall, deps);
			Assert.DoesNotContain(obj, deps);
		}

		[Fact]
		public void EventsSortByKindThenNumberAndNameTheirKeys()
		{
			var events = new List<GMEvent>
			{
				new GMEvent { eventType = (int)eventtype_t.ev_step, eventNum = 2 },
				new GMEvent { eventType = (int)eventtype_t.ev_alarm, eventNum = 3 },
				new GMEvent { eventType = (int)eventtype_t.ev_create },
				new GMEvent { eventType = (int)eventtype_t.ev_step, eventNum = 1 },
			};
			// The sort orders events by kind and then by number: create, then alarm, then the two
			// step events, with eventNum 1 named StepBegin ahead of eventNum 2 named StepEnd.
			EventNames.SortEventList(events);
			Assert.Equal(new[] { "Event_Create", "Event_Alarm", "Event_StepBegin", "Event_StepEnd" },
				events.Select(_e => EventNames.GetShortName(_e, out _, out _)));

			// An alarm gives no group and returns its number as the argument; Other event 12 gives
			// the name Event_Other_User, the group Event_Other and the argument "2".
			EventNames.GetShortName((int)eventtype_t.ev_alarm, 3, null, out string group, out string arg);
			Assert.Null(group);
			Assert.Equal("3", arg);
			Assert.Equal("Event_Other_User", EventNames.GetShortName((int)eventtype_t.ev_other, 12, null, out group, out arg));
			Assert.Equal(("Event_Other", "2"), (group, arg));
		}
	}
}
