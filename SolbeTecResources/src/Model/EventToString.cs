namespace SolbeTec.Resources
{
	/// <summary>
	/// An object event's file name without its extension, as the event's code file and the asset
	/// compiler name it: its kind, an underscore, then its number (or, for a collision, the other
	/// object's name), e.g. "Step_0" or "Collision_obj_wall".
	/// </summary>
	public static class EventToString
	{
		private static readonly string[] ms_typeNames = { "Create", "Destroy", "Alarm", "Step", "Collision", "Keyboard", "Mouse", "Other", "Draw", "KeyPress", "KeyRelease", "Trigger", "CleanUp", "Gesture", "PreCreate" };

		public static string GetEventName_Simple(int _type, int _num, string _collisionObject)
		{
			string type = _type >= 0 && _type < ms_typeNames.Length ? ms_typeNames[_type] : "Event" + _type;
			string num = _type == (int)eventtype_t.ev_collision ? (_collisionObject ?? _num.ToString()) : _num.ToString();
			return type + "_" + num;
		}

		/// <summary>The event kind a name gives ("Step" is 3), or -1 when it names none.</summary>
		public static int GetEventNumFromString(string _name)
		{
			return System.Array.IndexOf(ms_typeNames, _name);
		}
	}
}
