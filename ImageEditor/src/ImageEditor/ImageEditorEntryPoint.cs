using System.Collections.Generic;
using CorePlugins;
using CorePlugins.Attributes;

namespace SolbeTec.Plugins.ImageEditor
{
    public sealed class ImageEditorEntryPoint : global::CorePlugins.IPlugin
    {
		#region IPlugin implementation

		public string Name
		{
			get
			{
				return "ImageEditor";
			}
		}

		public string FeatureFlag
		{
			get
			{
				// An empty flag means this plugin is not tied to a feature flag.
				return "";
			}
		}

		/// <summary>
		/// Function called when this plugin is enabled
		/// </summary>
		/// <param name="pluginCommands">A list of entry point commands that can be used to add new functions
		///  for other plugins to call</param>
		public void Initialise( out List< PluginFunction > pluginCommands )
		{
			// We don't want to define any plugin commands for scripts.
			pluginCommands = new List< PluginFunction >();

			// Though do add one which will allow the editor to be opened via plugin commands or
			// event commands.
			pluginCommands.Add( new PluginFunction( "open_yy_image_editor", "open_image_editor", "Open the image editor", "create",typeof(ImageEditorModule) ));

			ImageEditorModule.PluginInitialised();
		}


		/// <summary>
		/// Called when this plugin is uninstalled
		/// </summary>
		public void Unload()
		{
			ImageEditorModule.Unload();
		}

		#endregion
	}
}
