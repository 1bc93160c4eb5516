/*
 * Keeps track of registered resource editors and of the IDE modules activated from their command
 * containers. Registering an editor adds its plugin commands to the global Command table and
 * registers layout gadgets from any of its assemblies that no earlier editor brought in.
 * ResourceEditorLookup records each editor's assemblies and containers so that check can be made.
 * Activating a module type creates an instance, registers its container's commands against that
 * instance, and keeps it in ActiveModules until DeactivateModule disposes it and removes those
 * commands. Plugin types can be disabled by short type name, which deactivates running instances
 * and blocks later activation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CorePlugins;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Utils;
using static CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager;
using Log = SolbeTec.Core.Utils.Log;

namespace SolbeTec.Plugins
{
    /// <summary>
    /// Maps each editor to its assemblies and command containers. Assemblies is copied into a new
    /// list when the entry is added, while the containers list is the editor's own list.
    /// </summary>
    internal class ResourceEditorLookup
    {
        internal class LookupEntry
        {
            public required ResourceEditor ResourceEditor { get; init; }
            public required List<Assembly> Assemblies { get; init; }
            public required List<PluginCommandContainer> IModuleContainers { get; init; }
        }

        Dictionary<ResourceEditor, LookupEntry> LookupEntries { get; init; } = [];

        public void Add(ResourceEditor resourceEditor)
        {
            // Adding an editor twice keeps the first entry.
            if (LookupEntries.ContainsKey(resourceEditor)) return;

            LookupEntries.Add(
                resourceEditor,
                new()
                {
                    ResourceEditor = resourceEditor,
                    Assemblies = resourceEditor.Plugin.RequiredAssemblies.Select(pa => pa.Assembly).ToList(),
                    IModuleContainers = resourceEditor.PluginCommandContainers,
                }
            );
        }

        public void Remove(ResourceEditor resourceEditor)
        {
            if (!LookupEntries.ContainsKey(resourceEditor)) return;
            LookupEntries.Remove(resourceEditor);
        }

        /// <summary>
        /// Scans every entry; an empty result means no editor in the lookup uses the assembly.
        /// </summary>
        public List<ResourceEditor> GetResourceEditorsContainingAssembly(Assembly assembly) => LookupEntries
            .Where(entry => entry.Value.Assemblies.Contains(assembly))
            .Select(kvp => kvp.Key)
            .ToList();

        public List<ResourceEditor> GetResourceEditorsContainingIModuleContainer(PluginCommandContainer moduleContainer) => LookupEntries
            .Where(entry => entry.Value.IModuleContainers.Contains(moduleContainer))
            .Select(kvp => kvp.Key)
            .ToList();
    }

    public class ResourceEditorManager
    {
        internal delegate void DeactivatePluginEvent(IProvideIDE _module);

        #region Resource Editor Handling

        public List<ResourceEditor> ResourceEditors { get; set; } = [];
        private ResourceEditorLookup ResourceEditorLookup { get; } = new();


        /// <summary>
        /// Throws on null or on an editor already in ResourceEditors.
        /// </summary>
        public void RegisterResourceEditor(ResourceEditor resourceEditor)
        {
            if (resourceEditor == null)
            {
                throw new ArgumentNullException(nameof(resourceEditor));
            }

            if (ResourceEditors.Contains(resourceEditor))
            {
                throw new Exception("resourceEditor has already been registered");
            }

            ResourceEditors.Add(resourceEditor);

            foreach (var pluginCommand in resourceEditor.PluginCommands)
            {
                AddPluginCommand(pluginCommand);
            }

            foreach (var assembly in resourceEditor.Plugin.RequiredAssemblies.Select(pa => pa.Assembly))
            {
                if (ResourceEditorLookup.GetResourceEditorsContainingAssembly(assembly).Count == 0)
                {
                    // We only want to register assemblies that were not previously registered
                    RegisterLayoutGadgetsInAssembly(assembly);
                }
            }

            // Added to the lookup only after the assembly loop. Adding it first would make its own
            // assemblies count as already registered, and their gadgets would be skipped.
            ResourceEditorLookup.Add(resourceEditor);
        }

        /// <summary>
        /// Removes the editor's plugin commands by their stored IDs, then drops the editor from the
        /// list and the lookup. Modules already activated from its containers stay in
        /// ActiveModules.
        /// </summary>
        public void UnregisterResourceEditor(ResourceEditor resourceEditor)
        {
            if (resourceEditor == null)
            {
                throw new ArgumentNullException(nameof(resourceEditor));
            }

            foreach (var pluginCommand in resourceEditor.PluginCommands)
            {
                RemovePluginCommand(pluginCommand);
            }

            ResourceEditors.Remove(resourceEditor);
            ResourceEditorLookup.Remove(resourceEditor);
        }

        /// <summary>
        /// Uses the first container with a matching module type across all editors. The command is
        /// added to that container, so later activations bind it to each new module. It is also
        /// registered at once as an unbound plugin command.
        /// </summary>
        public void AddPluginCommandToModule(Type moduleType, PluginCommand command)
        {
            var pluginCommandContainer = ResourceEditors
                .SelectMany(r => r.PluginCommandContainers)
                .FirstOrDefault(mc => mc.ModuleType == moduleType);

            if (pluginCommandContainer == null)
            {
                YYDebug.Assert(false, $"Could not find module container of type {moduleType}");
                return;
            }
            pluginCommandContainer.Commands.Add(command);
            AddPluginCommand(command);
        }

        #endregion

        internal List<Type> AllModules = [];

        /// <summary>
        /// Keyed by module instance; the value holds the module type and the command IDs registered
        /// for that instance.
        /// </summary>
        internal Dictionary<IProvideIDE, ModuleContainer> ActiveModules = [];

        /// <summary>
        /// Raised with the module just before it is disposed.
        /// </summary>
        internal WeakEventStruct<DeactivatePluginEvent> OnPluginDeactivated = new WeakEventStruct<DeactivatePluginEvent>();

        /// <summary>
        /// Holds Type.Name values, so types with the same short name in different namespaces are
        /// disabled together.
        /// </summary>
        private HashSet<string> ms_disabledPluginTypes = new();

        /// <summary>
        /// Disabling collects the matching active instances into a list first, because
        /// DeactivateModule removes entries from ActiveModules. Enabling only removes the name and
        /// reactivates nothing.
        /// </summary>
        internal void DisablePlugin(string _typeName, bool _disable = true)
        {
            if (_disable)
            {
                // make sure we remove any already active plugins
                List<KeyValuePair<IProvideIDE, ModuleContainer>> kvList = ActiveModules.Where(_kvp => (_kvp.Key.GetType().Name == _typeName)).ToList();
                foreach (var kvp in kvList)
                {
                    DeactivateModule(kvp.Key.GetType(), kvp.Key);
                }

                ms_disabledPluginTypes.Add(_typeName);
            }
            else
            {
                ms_disabledPluginTypes.Remove(_typeName);
            }
        }



        /// <summary>
        /// Returns null when the type name is disabled or when no editor has a container for the
        /// type. Otherwise it creates the instance through Activator, and throws if that yields
        /// null.
        /// </summary>
        internal IProvideIDE? ActivateModule(Type _type, object?[] _parameters)
        {
            if (ms_disabledPluginTypes.Contains(_type.Name)) return null;

            var moduleContainer = ResourceEditors
                .SelectMany(r => r.PluginCommandContainers)
                .FirstOrDefault(mc => mc.ModuleType == _type);

            if (moduleContainer == null)
            {
                YYDebug.Assert(false, $"Could not find module container of type {_type}");
                return null;
            }

            var module = (IProvideIDE?)Activator.CreateInstance(_type);
            if (module == null) throw new Exception("Failed to create IProvideIDE from type _type");

            var container = new ModuleContainer()
            {
                ModuleType = _type,
                IDEProvider = module
            };

            moduleContainer.Commands.ForEach(pc => AddModuleCommand(pc, container));
            // The module is already in ActiveModules, with its commands registered, before
            // Initialise runs.
            ActiveModules.Add(module, container);

            module.Initialise(CreateModulePackage(module, _parameters));

            // A module implementing one of these interfaces replaces the IDE's current service.
            // DeactivateModule clears the service only while it is still this instance.
            if (module is IBookmarkManager) IDE.BookmarkManager = module as IBookmarkManager;
            if (module is IIconCache) IDE.IconCache = module as IIconCache;
            return module;
        }

        /// <summary>
        /// Logs and returns without disposing when the instance is not active or was activated as a
        /// different type.
        /// </summary>
        public void DeactivateModule(Type _type, IProvideIDE _module)
        {
            ModuleContainer? container;

            if (!ActiveModules.TryGetValue(_module, out container))
            {
                Log.WriteLine(eLog.Critical, "Error: trying to deactivate an unregistered module.(type of {0})", _type.ToString());
                return;
            }

            // check the type is allright
            if (container.ModuleType != _type)
            {
                Log.WriteLine(eLog.Critical, "Error: trying to deactivate a module of the wrong type.(type of {0})", _type.ToString());
                return;
            }

            // Listeners are notified before Dispose, so they still see a live module.
            if (OnPluginDeactivated.HasListeners) OnPluginDeactivated.Throw(_module);

            _module.Dispose();
            if (container != null)
            {
                container.Commands.ForEach(c => Command.remove(c));
            }
            else
            {
                YYDebug.Assert(false);
            }

            ActiveModules.Remove(_module);

            if (_module == IDE.BookmarkManager) IDE.BookmarkManager = null;
            if (_module == IDE.IconCache) IDE.IconCache = null;
        }

        internal void Quit()
        {
            // Each module is disposed inside DeactivateModule, which also removes the entry from
            // ActiveModules, so the entries are copied to a list before enumerating.
            foreach (var (key, value) in ActiveModules.ToList())
            {
                DeactivateModule(value.ModuleType, key);
            }
            // Clearing afterwards leaves the dictionary empty even for an entry that
            // DeactivateModule declined to remove.
            ActiveModules.Clear();
        }

        /// <summary>
        /// Gives the module a window interface bound to the IDE window manager and to itself, along
        /// with the caller's parameters.
        /// </summary>
        private static ModulePackage CreateModulePackage(IProvideIDE _module, object?[] _parameters)
        {
            return new ModulePackage(new GUI.WindowInterface(IDE.WindowManager, _module), _parameters);
        }

        #region Commands

        // used when unloading
        private void AddModuleCommand(PluginCommand command, ModuleContainer moduleContainer)
        {
            // Marks the function "command" when the method takes no parameters and "function"
            // otherwise; a method taking one string, for example, becomes "function".
            PluginFunction pluginFunctionAttribute = command.Function;
            if (command.Method != null)
            {
                pluginFunctionAttribute.operation = command.Method.GetParameters().Length == 0 ? "command" : "function";
            }

            Function collectionPluginFunction = new Function(pluginFunctionAttribute.name,
                                                             pluginFunctionAttribute.command,
                                                             pluginFunctionAttribute.description,
                                                             pluginFunctionAttribute.operation,
                                                             pluginFunctionAttribute.payload);

            // Only functions that have a method are registered, bound to the module instance. The
            // returned ID is written to the PluginFunction and kept in the container, so
            // DeactivateModule can remove it.
            if (command.Method != null && moduleContainer != null)
            {
                collectionPluginFunction.method = new MethodContainer(command.Method);
                pluginFunctionAttribute.CommandID = Command.add(collectionPluginFunction, moduleContainer.IDEProvider);
                moduleContainer.Commands.Add(pluginFunctionAttribute.CommandID);
            }
        }

        /// <summary>
        /// Registers the command with no target instance and keeps its ID on the PluginFunction,
        /// which RemovePluginCommand later uses. Unlike AddModuleCommand, it registers even when
        /// Method is null.
        /// </summary>
        private void AddPluginCommand(PluginCommand command)
        {
            PluginFunction pluginFunctionAttribute = command.Function;
            if (command.Method != null)
            {
                pluginFunctionAttribute.operation = command.Method.GetParameters().Length == 0 ? "command" : "function";
            }

            CorePlugins.Attributes.PluginFunction p = pluginFunctionAttribute;

            Function collectionPluginFunction = new Function(p.name,
                                                             p.command,
                                                             p.description,
                                                             p.operation,
                                                             p.payload);

            pluginFunctionAttribute.CommandID = Command.add(collectionPluginFunction, null);
        }

        private void RemovePluginCommand(PluginCommand command)
        {
            Command.remove(command.Function.CommandID);
        }

        #endregion

        #region GUI

        /// <summary>
        /// Called only for assemblies that no editor in the lookup uses yet.
        /// </summary>
        private void RegisterLayoutGadgetsInAssembly(Assembly assembly)
        {
            LayoutManager.RegisterGadgets(assembly);
        }

        #endregion
    }
}
