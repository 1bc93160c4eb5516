using System.Collections.Generic;
using SolbeTec.Resources;


namespace SolbeTec.Plugins
{
    /// <summary>
    /// Resource Editors can optionally have this interface to allow for collections of items/paths to
    /// be assigned to the resource editor
    /// </summary>
    public interface IResourceEditor
    {
        /// <summary>
        /// Return a collection of resources for this editor
        /// </summary>
        IReadOnlyList<ResourceBase> GetResourceIds();

        /// <summary>
        /// The open command to use for opening this editor, assuming that that plugin doesn't have a BuildProcessOpenProjectCommand()
        /// </summary>
        string OpenCommand { get; }
    }
}
