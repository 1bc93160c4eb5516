namespace DalroMex.Feather.GUI.Intellisense
{
	/// <summary>
	/// How a batch of completion items ranks (the scale RankedCodeCompItemCollection.AddRange takes):
	/// members of the value before the dot rank above the project-wide names.
	/// </summary>
	public enum eResourceCompletionFlags : short
	{
		IgnoreSpecial = 1,
		RequireKeywordMatch = 2,
	}
}
