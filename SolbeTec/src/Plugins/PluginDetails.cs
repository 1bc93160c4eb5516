/*
 * Records a plugin's DLL, path, description and name, along with its active and required flags.
 */
namespace SolbeTec.Plugins
{	
	/// <summary>
	/// Contains the details regarding the active status of a Plugin
	/// </summary>
	public class PluginDetails
	{
		public string DLL { get; private set; }
		
		public string Path { get; private set; }
		
		public string Description { get; private set; }

		public string Name { get; internal set; }
		
		public bool active { get; internal set; }
		
  		public bool @required { get; internal set; }
		
		/// <summary>
		/// New details always start inactive and not required. Afterwards only Name and the two
		/// flags can change, through internal setters or the public SetActive.
		/// </summary>
		public PluginDetails(string _dll, string _path, string _description, string _name)
		{
			DLL = _dll;
			Path = _path;
			Description = _description;
			Name = _name;
		
			active = false;
			@required = false;
		}
		
		public void SetActive(bool _active)
		{
			active = _active;
		}
	}
}
