namespace SolbeTec.Resources
{
	/// <summary>
	/// The events a sequence can call a function for, by the number GMSequence.eventToFunction
	/// keys them with (the sequence editor's event rows: create 0 … async 6). The names are the
	/// rows' own, without the "Event_" of their captions; the event stubs are named after them and
	/// compile errors name a sequence event by them.
	/// </summary>
	public static class SequenceEventConstants
	{
		public static readonly string[] EventNames =
		{
			"Create",
			"Destroy",
			"CleanUp",
			"Step",
			"StepBegin",
			"StepEnd",
			"Async_Event",
		};
	}
}
