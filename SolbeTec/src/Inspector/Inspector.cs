namespace SolbeTec.Inspector
{
	/// <summary>
	/// Names of the inspector categories that inspectable attributes file their properties under.
	/// </summary>
	public static class Inspector
	{
		public const string CATEGORY_TRANSFORM	= "Inspector_Category_Transform";
		public const string CATEGORY_SOUND_INFO	= "Inspector_Category_SoundInfo";
	}
}
