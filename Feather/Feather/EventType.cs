namespace DalroMex.Feather
{
	/// <summary>
	/// Event numbers of an object's events (GMEvent.eventType) that the linter's rules name.
	/// User events are Other events whose number is 10 + the user event's index.
	/// </summary>
	public enum EventType
	{
		Create = 0,
		Alarm = 2,
		Collision = 4,
		OtherUser = 7,
		Draw = 8,
	}

	/// <summary>
	/// The highest alarm event's number (alarms are 0 to 11).
	/// </summary>
	public enum AlarmEventSubType
	{
		Alarm11 = 11,
	}

	/// <summary>
	/// The highest user event's number among the Other events (user events are 10 to 25).
	/// </summary>
	public enum OtherEventSubType
	{
		User15 = 25,
	}
}
