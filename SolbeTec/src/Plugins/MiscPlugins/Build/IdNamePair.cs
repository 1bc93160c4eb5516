/*
 * Plain data holders for an id/name pair and for a game's name, id and project id.
 */
#nullable disable

namespace SolbeTec.Plugins.MiscPlugins.Build
{
	public record IdNamePair(string id, string name);

	#region Sets

	public class GXGameInfo
	{
		public GXGameInfo(string _name, string _id, string _projectId)
		{
			name = _name;
			id = _id;
			projectId = _projectId;
		}

		/// <summary>
		/// These properties are set only by the constructor.
		/// </summary>
		public string name { get; private set; }
		public string id { get; private set; }
		public string projectId { get; private set; }
	}

	#endregion
}
