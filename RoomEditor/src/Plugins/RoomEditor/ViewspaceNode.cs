/*
 * Holds a node's child resources in one list that callers can replace.
 */
using SolbeTec;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    class ViewspaceNode
    {
        /// <summary>
        /// Starts null until assigned, because nothing here creates the list.
        /// </summary>
        public ResourceList<ResourceBase> children { get; set; }
    }
}
