using System.Collections.Generic;

namespace SolbeTec.Resources
{
	/// <summary>The kinds of object event, numbered as the event files and the runtime number them.</summary>
	public enum eventtype_t
	{
		ev_create,
		ev_destroy,
		ev_alarm,
		ev_step,
		ev_collision,
		ev_keyboard,
		ev_mouse,
		ev_other,
		ev_draw,
		ev_keypress,
		ev_keyrelease,
		ev_trigger,
		ev_cleanup,
		ev_gesture,
		ev_pre_create,
	}

	/// <summary>
	/// The names the editors show for object events: a localisation key for the event (with the
	/// argument its {0} takes, e.g. the alarm number or the collision object), the key of its
	/// group for events that belong to one, and the event's icon.
	/// </summary>
	public static class EventNames
	{
		public const int EV_COLLISION = (int)eventtype_t.ev_collision;

		private static readonly string[] ms_typeNames = { "Create", "Destroy", "Alarm", "Step", "Collision", "Keyboard", "Mouse", "Other", "Draw", "KeyPress", "KeyRelease", "Trigger", "CleanUp", "Gesture", "PreCreate" };

		public static string GetShortName(GMEvent _event, out string _group, out string _argument)
			=> GetShortName(_event.eventType, _event.eventNum, _event.collisionObjectId?.name, out _group, out _argument);

		public static string GetShortName(int _type, int _num, string _collisionObject, out string _group, out string _argument)
		{
			_group = null;
			_argument = null;
			string type = _type >= 0 && _type < ms_typeNames.Length ? ms_typeNames[_type] : "Unknown";
			switch ((eventtype_t)_type)
			{
				case eventtype_t.ev_alarm:
				case eventtype_t.ev_trigger:
					_argument = _num.ToString();
					return "Event_" + type;
				case eventtype_t.ev_step:
					return _num == 1 ? "Event_StepBegin" : _num == 2 ? "Event_StepEnd" : "Event_Step";
				case eventtype_t.ev_collision:
					_argument = _collisionObject ?? string.Empty;
					return "Event_Collision";
				case eventtype_t.ev_keyboard:
				case eventtype_t.ev_keypress:
				case eventtype_t.ev_keyrelease:
					_argument = KeyName(_num);
					return "Event_" + type;
				case eventtype_t.ev_other:
					_group = "Event_Other";
					if (_num >= 10 && _num <= 25) { _argument = (_num - 10).ToString(); return "Event_Other_User"; }
					if (_num >= 40 && _num <= 47) { _argument = (_num - 40).ToString(); return "Event_Other_OutsideView"; }
					if (_num >= 50 && _num <= 57) { _argument = (_num - 50).ToString(); return "Event_Other_IntersectView"; }
					if (_num >= 60) { _group = "Event_Async_Event"; return "Event_Async_" + _num; }
					return "Event_Other_" + _num;
				case eventtype_t.ev_mouse:
				case eventtype_t.ev_draw:
				case eventtype_t.ev_gesture:
					_group = "Event_" + type;
					return _num == 0 && _type == (int)eventtype_t.ev_draw ? "Event_Draw" : "Event_" + type + "_" + _num;
				default:
					return "Event_" + type;
			}
		}

		/// <summary>A key's name for keyboard events: letters and digits as themselves, other keys by code.</summary>
		private static string KeyName(int _key)
		{
			if ((_key >= '0' && _key <= '9') || (_key >= 'A' && _key <= 'Z'))
				return ((char)_key).ToString();
			return "Key" + _key;
		}

		public static string GetEventIconPath(int _type, int _num)
		{
			string type = _type >= 0 && _type < ms_typeNames.Length ? ms_typeNames[_type].ToLowerInvariant() : "other";
			return "ResourceIcons\\EventIcons\\icon_event_" + type + ".png";
		}

		/// <summary>Orders events by kind, then number; collision events by the object's name.</summary>
		public static void SortEventList(List<GMEvent> _events)
		{
			_events.Sort((_a, _b) =>
			{
				if (_a.eventType != _b.eventType) return _a.eventType.CompareTo(_b.eventType);
				if (_a.eventType == EV_COLLISION)
					return string.Compare(_a.collisionObjectId?.name, _b.collisionObjectId?.name, System.StringComparison.OrdinalIgnoreCase);
				return _a.eventNum.CompareTo(_b.eventNum);
			});
		}
	}
}
