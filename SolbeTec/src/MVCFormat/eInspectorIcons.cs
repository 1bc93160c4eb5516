namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Inspector ids (the third argument of Inspectable) of the sprite bitmap's entries.
	/// </summary>
	public enum eInspectorIcons
	{
		GMSpriteBitmap = 5100,
		SpriteImage,
		GMSpriteType,
	}
}
