/*
 * Raw plugin entry read by GMPlugin. The lists start empty, so if they are left at their defaults
 * the constructor creates no assemblies or dependencies. plugin_data passes through as an untyped
 * object.
 */
using System.Collections.Generic;

namespace SolbeTec.Plugins;

public class GMPluginJSON
{
    public object plugin_data;
    public string plugin_name = "";
    public string localised_name = "";
    public string plugin_version = "";
    public string type = "";
    public string description = "";
    public List<GMPluginAssemblyJSON> required_assemblies = new();
    public List<GMPluginDependencyJSON> dependencies = new();
}
