/*
 * Contract for keeping a list of resource editors, with register and unregister calls. Each
 * ResourceEditor ties a plugin's metadata to its IPlugin entry point, its loose commands, and its
 * commands grouped by module. A PluginCommand pairs a reflected method with its PluginFunction
 * attribute. A PluginCommandContainer groups such commands under one Module attribute and its
 * declaring type, and starts with an empty command list.
 */
using CorePlugins.Attributes;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CorePlugins.PluginManagerInterfaces
{
    public interface IResourceEditorPluginManager
    {
        public List<ResourceEditor> ResourceEditors { get; set; }

        public void RegisterResourceEditor(ResourceEditor resourceEditor);
        public void UnregisterResourceEditor(ResourceEditor resourceEditor);

        public class ResourceEditor : IEquatable<ResourceEditor>
        {
			public GMPlugin Plugin { get; init; }
			/// <summary>
			/// Falls back to the plugin's Name when LocalisedName is null.
			/// </summary>
			public string Name => Plugin.LocalisedName ?? Plugin.Name;

			public IPlugin PluginInterface { get; set; }
            public List<PluginCommand> PluginCommands { get; set; }
            public List<PluginCommandContainer> PluginCommandContainers { get; set; }

            public ResourceEditor(GMPlugin resourcePlugin, IPlugin entryPoint, List<PluginCommand> pluginCommands, List<PluginCommandContainer> pluginCommandContainers)
            {
                Plugin = resourcePlugin;
                PluginInterface = entryPoint;
                PluginCommands = pluginCommands;
                PluginCommandContainers = pluginCommandContainers;
            }

			#region Operators
			public bool Equals(ResourceEditor other)
			{
				if (other == null)
					return false;

				// Two editors are equal when their GMPlugin values are equal, whatever their
				// commands or entry point.
				return Plugin.Equals(other.Plugin);
			}

			public override bool Equals(object obj)
			{
				if (!(obj is ResourceEditor plugin))
					return false;

				return Equals(plugin);
			}

			/// <summary>
			/// Derived from the plugin, matching Equals, so editors behave consistently as
			/// dictionary keys or in sets.
			/// </summary>
			public override int GetHashCode() => Plugin.GetHashCode();
			#endregion
		}

        public class PluginCommandContainer : IEquatable<PluginCommandContainer>
        {
            /// <summary>
            /// The internal init accessors mean only code in this assembly can set the module
            /// attribute and type.
            /// </summary>
            public Attributes.Module ModuleAttribute { get; internal init; }
            public Type ModuleType { get; internal init; }
            public List<PluginCommand> Commands { get; set; } = new List<PluginCommand>();

            public bool Equals(PluginCommandContainer other)
            {
                // Containers match on the module type's full name. A null other gives false, but a
                // null ModuleType on this container would throw.
                return other != null && ModuleType.FullName == other.ModuleType.FullName;
			}

            public override bool Equals(object obj)
            {
                if (!(obj is PluginCommandContainer plugin))
                    return false;

                return Equals(plugin);
            }

            public override int GetHashCode() => ModuleType.GetHashCode();
		}

        public class PluginCommand
        {
            public MethodInfo Method { get; set; }
            public PluginFunction Function { get; set; }
        }
    }
}
