using System.Reflection;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.PlatformImages;

/// <summary>
/// A struct that contains all the information that is needed to save a platform's generated image
/// </summary>
public struct OptionInfo
{
	/// <summary>
	/// The resource that contains the option, and can have its resource modified (an Option or OptionGroup probably)
	/// </summary>
	public ResourceAdapter Adapter;
	/// <summary>
	/// The property in the resource that will be modified to accept it's platform image
	/// </summary>
	public MethodInfo Property;
	/// <summary>
	/// The location relative to the Resource Tree
	/// </summary>
	public string Location;
	/// <summary>
	/// The location relative to the Resource (for looking up in the Resource Tree)
	/// </summary>
	public string LocationForResource;
}
