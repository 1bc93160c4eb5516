/*
 * Declares an accessor for a game's URLs, names, team, guid and current and next build versions,
 * with a Throw_Change method. It also declares the modes for resizing a track background.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources;

public interface IGXOptionAccessor
{
	string editUrl { get; set; }

	string internalShareUrl { get; set; }

	string publicShareUrl { get; set; }

	string game_name { get; set; }

	string team_name { get; set; }

	string team_id { get; set; }

	string guid { get; set; }

	BuildVersion version { get; set; }

	BuildVersion next_version { get; set; }

	void Throw_Change();
}

public enum eTrackBackgroundResize
{
	Disabled = 0,
	Keys = 1,
	ChildKeys = 2,
	ParentKeys = 3,
}
