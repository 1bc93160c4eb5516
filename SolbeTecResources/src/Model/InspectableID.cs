namespace SolbeTec.Core.Undo
{
	/// <summary>
	/// Fixed inspector order numbers of the project's own inspectables (the values the controllers note beside them).
	/// </summary>
	public static class InspectableID
	{
		public const int GMProjectParent = 463;
		public const int GMProjectParent__projectPath = 473;
		public const int GMProjectParent__hiddenResources = 483;
		public const int GMProjectParent__alteredResources = 493;

		public const int GMProject = 932;
		public const int GMProject__parentProject = 942;
		public const int GMProject__configs = 952;
		public const int GMProject__script_order = 962;
		public const int GMProject__resources = 972;
		public const int GMProject__allresources = 982;
		public const int GMProject__IsDnDProject = 992;
		public const int GMProject__option_ecma = 1002;
		public const int GMProject__tutorial = 1012;
	}
}
