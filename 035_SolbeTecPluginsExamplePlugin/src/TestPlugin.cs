using SolbeTec.Core.Utils;
using SolbeTec.Plugins;
using SolbeTec.GUI;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.ExamplePlugin
{
    //This tells Project Zeus that we are a plugin to load
    public class TestPlugin : IPlugin
    {
        //This is the first function called to setup the plugin
        public PluginConfig Initialise()
        {
            //We need to create a Plugin configuration object with the standard settings. These settings affect the tooltips
            PluginConfig config = new PluginConfig("TestPackage", "Standard Project Zeus Example package", false);

            //We need to add the functions and modules we are going to create to the system
            config.AddCommand("yy_47_tile_generation", "47_tile_generator", "Tool to help generate the 47 tile autotile set", "create", typeof(TestModule));

            //We need to return the configuration object to let the system know what happened
            return config;
        }
    }
}
