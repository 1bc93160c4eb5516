using System;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Resource kinds as bit flags, for filters that accept several kinds (object properties of
	/// resource type, a sequence's supported resources). Each single flag's name is the model name
	/// without its "GM" prefix (ProjectConversion builds "GM" + name filters from them); Mixed is
	/// not a kind of its own.
	/// </summary>
	[Flags]
	public enum eResource
	{
		None = 0,
		Sprite = 1 << 0,
		Sound = 1 << 1,
		TileSet = 1 << 2,
		Path = 1 << 3,
		Script = 1 << 4,
		Shader = 1 << 5,
		Font = 1 << 6,
		Timeline = 1 << 7,
		Object = 1 << 8,
		Room = 1 << 9,
		Sequence = 1 << 10,
		Animcurve = 1 << 11,
		Particle = 1 << 12,
		Game = 1 << 13,
		Mixed = 1 << 30,
	}
}
