namespace SolbeTec.Resources
{
	/// <summary>
	/// The events a sequence can call a function on, by the id GMSequence.eventToFunction keys
	/// them with: the name goes into the stub function made for the event.
	/// </summary>
	public static class SequenceEventConstants
	{
		public static readonly string[] EventNames =
		{
			"create",
			"destroy",
			"clean_up",
			"step",
			"step_begin",
			"step_end",
			"async_event",
		};
	}
}
