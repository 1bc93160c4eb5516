/*
 * Raw assembly entry whose fields GMPluginAssembly copies; its strings default to empty.
 */
namespace SolbeTec.Plugins;

public class GMPluginAssemblyJSON
{
    public GMPlugin parentPlugin;
    public string assembly_name = "";
    public string version = "";
    public string path = "";
}
