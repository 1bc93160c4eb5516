/*
 * Holds the options for a resource list view: owning module, resource types, excluded IDs, an
 * optional filter and whether to add None/New entries.
 */
using System;
using SolbeTec.MVCFormat;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.Plugins;

namespace SolbeTec.MVC
{
    public struct ResourceListViewParams
    {
        public IModule Owner;
        public SolbeTec.GUI.GUIBase FocusParent;
        public bool AddNone;
        public bool AddNew;
        public Guid[] IgnoreList;
        public Resources.eResource Types;
        public string LocalisationCaption;
        public Func<GMResource_Controller, bool> FilterFunction;

        public ResourceListViewParams(IModule _owner,eResource _types,params Guid[] _ignoreList)
        {
            // Assigning a fresh instance leaves every field not set here at its default, so
            // AddNone and AddNew start false and the filter starts null.
            this = new ResourceListViewParams()
            {
                Owner = _owner,
                Types = _types,
                IgnoreList = _ignoreList ?? Array.Empty<Guid>()
            };
        }
    }
}
