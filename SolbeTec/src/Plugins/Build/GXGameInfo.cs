/*
 * Holds a game's name, id and project id; they are set only in the constructor and read publicly.
 */
using SolbeTec.Resources;

namespace SolbeTec.Plugins.Build
{
	public class GXGameInfo
	{
		public string name { get; private set; }

		public string id { get; private set; }

		public string projectId { get; private set; }

		public GXGameInfo( string _name, string _id, string _projectId )
		{
			name = _name;
			id = _id;
			projectId = _projectId;
		}
	}
}
