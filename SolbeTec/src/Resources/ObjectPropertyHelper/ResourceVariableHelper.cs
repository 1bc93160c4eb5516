/*
 * Binds an object property to a resource selection gadget whose allowed resource types follow the
 * property's filter names. The filter is computed in Setup and recomputed whenever a watched
 * property reports a change to filters. Both the base property and, while overridden, the override
 * are watched, but the names are always read from the base property. Override and Revoke enable or
 * disable the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;

namespace SolbeTec.Resources.ObjectPropertyHelper;

class ResourceVariableHelper : IVariableHelper
{
    GMObjectProperty m_baseProperty = null!;
    GMOverriddenProperty? m_actualProperty = null;
    DnDResourceSelection m_resource = null;
    GUIBase m_root = null;

    public GUIBase ValueGadget => m_resource;

    public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _baseProperty)
    {
        m_root = _root;
        m_baseProperty = _baseProperty;
        m_baseProperty.StartWatchingForChange(PropertyChanged);
        // Destroy runs each time the root reports destruction and unsubscribes both watched
        // properties.
        m_root.OnDestroyed.DoEveryTime((_) => Destroy());

        m_resource = _root as DnDResourceSelection ?? _root.FindGadget<DnDResourceSelection>("input");

        {
            // Keeps only primary resource types whose Name appears in filters, so an empty filters
            // list yields an empty filter array.
            IEnumerable<Type> filters = ResourcesHelper.GetPrimaryResourceTypes()
                .Select(x => x.type)
                .Where(x => m_baseProperty.filters.Contains(x.Name));

            m_resource.ResourceFilter = filters.ToArray();
        }
    }

    public void Destroy()
    {
        m_baseProperty?.StopWatchingForChange(PropertyChanged);
        m_baseProperty = null!;

        m_actualProperty?.StopWatchingForChange(PropertyChanged);
        m_actualProperty = null;
    }

    private void PropertyChanged(object? _sender, string _propertyname)
    {
        // Destroy nulls the base property, so notifications arriving after it are ignored.
        if (m_baseProperty is null)
        {
            return;
        }

        if (_propertyname == "filters")
        {
            IEnumerable<Type> filters = ResourcesHelper.GetPrimaryResourceTypes()
                .Select(x => x.type)
                .Where(x => m_baseProperty.filters.Contains(x.Name));

            m_resource.ResourceFilter = filters.ToArray();
        }
    }

    public void Override(GMOverriddenProperty _override)
    {
        m_actualProperty?.StopWatchingForChange(PropertyChanged);
        m_actualProperty = _override;
        m_actualProperty?.StartWatchingForChange(PropertyChanged);

        List<GUIBase> gads = new();
        m_root.FindGadgets(typeof(GUIBase), gads, true, true, true);
        gads.Add(m_root);

        foreach (GUIBase gadget in gads)
        {
            gadget.Deactivated = false;
        }
    }

    /// <summary>
    /// Unsubscribes the override before deactivating the editor, so later changes to it no longer
    /// reach PropertyChanged.
    /// </summary>
    public void Revoke()
    {
        if (m_actualProperty is not null)
        {
            m_actualProperty.StopWatchingForChange(PropertyChanged);
            m_actualProperty = null;
        }

        List<GUIBase> gads = new();
        m_root.FindGadgets(typeof(GUIBase), gads, true, true, true);
        gads.Add(m_root);

        foreach (GUIBase gadget in gads)
        {
            gadget.Deactivated = true;
        }
    }
}
