/*
 * Delegate type for reporting a selection of layers and their contents, along with an item to
 * scroll into view.
 */
using System.Collections.Generic;
using Core;
using SolbeTec.Localisation;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layouts;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public delegate void SelectContentsNodes(ResourceList<GMRLayer> _selectedLayers, List<ResourceBase> _selectedContents, ResourceBase _scrollToSelection);
}
