using SolbeTec.Core.Utils;
using SolbeTec.Plugins;
using SolbeTec.GUI;
using System.Collections.Generic;
using global::CorePlugins.Attributes;

namespace SolbeTec.Plugins.ExamplePlugin
{
    //This tells Project Zeus that we are a plugin to load
    public class TestPlugin : global::CorePlugins.IPlugin
    {
        public string Name { get { return "TestPackage"; } }

        public string FeatureFlag { get { return ""; } }

        //This is the first function called to setup the plugin
        public void Initialise(out List<PluginFunction> pluginCommands)
        {
            pluginCommands = new List<PluginFunction>();

            //We need to add the functions and modules we are going to create to the system
            pluginCommands.Add(new PluginFunction("yy_47_tile_generation", "47_tile_generator", "Tool to help generate the 47 tile autotile set", "create", typeof(TestModule)));
        }

        public void Unload()
        {
        }
    }
}
