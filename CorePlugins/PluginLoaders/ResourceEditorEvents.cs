using CorePlugins.PluginManagerInterfaces;
using static CorePlugins.PluginManagerInterfaces.IResourceEditorPluginManager;

namespace SystemAndResourceEditorPluginLoader
{
    /// <summary>
    /// The manager a resource editor or system loader registers through while the host has set none:
    /// it keeps the registered editors and passes each change on to the loader's events, which the
    /// IDE's plugin manager hooks.
    /// </summary>
    internal class ResourceEditorEvents : IResourceEditorPluginManager
    {
        private readonly Action<ResourceEditor> m_onRegistered;
        private readonly Action<ResourceEditor> m_onUnregistered;

        public List<ResourceEditor> ResourceEditors { get; set; } = new List<ResourceEditor>();

        internal ResourceEditorEvents(Action<ResourceEditor> onRegistered, Action<ResourceEditor> onUnregistered)
        {
            m_onRegistered = onRegistered;
            m_onUnregistered = onUnregistered;
        }

        public void RegisterResourceEditor(ResourceEditor resourceEditor)
        {
            ResourceEditors.Add(resourceEditor);
            m_onRegistered(resourceEditor);
        }

        public void UnregisterResourceEditor(ResourceEditor resourceEditor)
        {
            ResourceEditors.Remove(resourceEditor);
            m_onUnregistered(resourceEditor);
        }
    }
}
