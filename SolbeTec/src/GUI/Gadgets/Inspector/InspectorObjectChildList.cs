/*
 * Shows the child objects of a single inspected GMObject and lets the user add children, either by
 * picking from an asset explorer or by dropping resources onto a drop panel. Adding a child sets
 * that resource's parentObjectId to the inspected object, unless the cyclic parent check rejects
 * it. Each binding or target change runs SetChildList, which sets Object, enables or deactivates
 * the add button and repopulates the tree. Changes to the object's "references" are batched, so a
 * burst of them triggers one refresh after input is handled. Destroy clears Object, which removes
 * the watch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector;

public class InspectorObjectChildList : CollapsibleInspectorPanel
{
    private ScrollPanel m_scrollPanel;

    private ObjectChildrenTreeView m_childTree;

    private Button m_addButton;

    private bool m_bRefresh;

    private GMObject m_object;

    private ResourceDropPanel m_childDropPanel;

    private GUIBase m_dragChildLabel;

    /// <summary>
    /// The setter stops watching the previous object's "references" before watching the new one, so
    /// at most one watch is held; assigning the current value does nothing.
    /// </summary>
    public GMObject Object
    {
        get
        {
            return m_object;
        }
        private set
        {
            if (value == m_object)
            {
                return;
            }
            if (m_object != null)
            {
                m_object.StopWatchingForChange(OnObjectRefsChanged, "references");
            }
            m_object = value;
            if (m_object != null)
            {
                m_object.StartWatchingForChange(OnObjectRefsChanged, "references");
            }
        }
    }

    public InspectorObjectChildList()
    {
        AllowInspectableBinding = true;
        // Gadget lookups need the created layout, so the drop panel and tree are wired here once
        // rather than in the constructor.
        OnLayoutCreated.DoOnce(ThisLayoutCreated);
        m_addButton = new Button
        {
            StyleName = "ins_header_add_button"
        };
        AddGadget(m_addButton, 0, 0, 1, 1, -1);
        // The panel is expanded first so that children added through the explorer are visible.
        m_addButton.OnButtonClick.DoEveryTime(delegate
        {
            IsExpanded = true;
            ShowChildAssetExplorer();
        });
    }

    private void ThisLayoutCreated()
    {
        m_childDropPanel = FindGadget<ResourceDropPanel>("child_drop_panel", true);
        // Without a drop panel, drag-and-drop is never wired and m_dragChildLabel stays null.
        if (m_childDropPanel != null)
        {
            m_childDropPanel.ResourceFilter = new Type[1]
            {
                typeof(GMObject)
            };
            m_childDropPanel.OnActivatedChange.DoEveryTime(DropPanel_ActivatedChange_Child);
            m_childDropPanel.ProvideIgnoreList = GetChildIgnoreList;
            m_childDropPanel.OnSetResource.DoEveryTime(AddChildObjects);
            m_dragChildLabel = m_childDropPanel.FindGadget("child_drag_message", true);
            // The drag message starts disabled and is enabled only while a drag is active.
            m_dragChildLabel.RequestDisabled = true;
        }
        m_childTree = FindGadget<ObjectChildrenTreeView>("children_listbox", true);
    }

    /// <summary>
    /// While _active is true the panel turns white, the drag message is enabled and the panel's
    /// direct child gadgets are disabled; false reverses each of these.
    /// </summary>
    private void DropPanel_ActivatedChange_Child(bool _active)
    {
        if (m_childDropPanel == null || m_childDropPanel.Destroyed)
        {
            return;
        }
        m_childDropPanel.ContentColour = (_active ? Colour.White : Colour.NOALPHA_Black);
        m_dragChildLabel.RequestDisabled = !_active;
        foreach (GUIBase childGadget in m_childDropPanel.ChildGadgets)
        {
            childGadget.RequestDisabled = _active;
        }
    }

    /// <summary>
    /// The explorer lists only GMObjects, leaves out the same ignore list the drop panel uses and
    /// offers no "none" entry; a selection goes through AddChildObject.
    /// </summary>
    private void ShowChildAssetExplorer()
    {
        ResourceListViewParams obj = new ResourceListViewParams(base.Owner as SolbeTec.Plugins.IProvideIDE, new Type[1]
        {
            typeof(GMObject)
        })
        {
            FocusParent = this,
            AddNone = false,
            IgnoreList = GetChildIgnoreList().ToArray()
        };
        IDEAssetData data = IDEAssetData.GetData<GMObject>();
        // The caption names the singular asset type only when the IDE asset data provides one;
        // otherwise the explorer keeps its default caption.
        if (data?.singularName != null)
        {
            obj.LocalisationCaption = "AssetExplorer_SelectResourceType";
            obj.LocalisationArgs = new string[1] { Language.GetString(data.singularName) };
        }
        ResourcesHelper.ShowResourceAssetExplorer(obj, AddChildObject);
    }

    /// <summary>
    /// The inspected object and its current parent are excluded so that neither can be offered as a
    /// child; with nothing inspected the list is empty.
    /// </summary>
    private List<ResourceBase> GetChildIgnoreList()
    {
        if (Object == null)
        {
            return new List<ResourceBase>();
        }
        List<ResourceBase> ignoreList = new List<ResourceBase> { Object };
        if (Object.parentObjectId != null)
        {
            ignoreList.Add(Object.parentObjectId);
        }
        return ignoreList;
    }

    private void AddChildObjects(List<ResourceBase> _resources)
    {
        foreach (ResourceBase _resource in _resources)
        {
            AddChildObject(_resource);
        }
    }

    private void AddChildObject(ResourceBase _resource)
    {
        // Resources that are not GMObjects are skipped, as is any call made while nothing is
        // inspected; the parent is not assigned when CyclicParentCheck returns true for the
        // candidate and the inspected object.
        if (_resource is GMObject gMObject && !(Object == null) && !Object.adapter<GMObjectAdapter>().CyclicParentCheck(gMObject, Object))
        {
            gMObject.parentObjectId = Object;
        }
    }

    public override void Destroy()
    {
        Object = null;
        base.Destroy();
    }

    private void OnObjectRefsChanged(object _sender, string _property)
    {
        // m_bRefresh batches notifications: for example, three reference changes in one input pass
        // schedule a single SetChildList, and the flag is cleared only after it runs.
        if (_sender is GMObject && !m_bRefresh)
        {
            m_bRefresh = true;
            WindowManager.OnPostInput.DoOnce(delegate
            {
                SetChildList();
                m_bRefresh = false;
            });
        }
    }

    public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
    {
        base.BindInspectable(_inspectable, _recurse);
        SetChildList();
    }

    public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
    {
        base.SetInspectableTargets(_objects, _recurse);
        SetChildList();
    }

    public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
    {
        base.CoalesceInspectables(_objects, false);
        SetChildList();
    }

    private void SetChildList()
    {
        GMObject gMObject = null;
        // Only a single target can supply the object; zero or several targets give null, which
        // deactivates the add button and populates the tree with null.
        if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
        {
            gMObject = InspectableInvocationTargets.First() as GMObject;
        }
        Object = gMObject;
        m_addButton.Deactivated = gMObject == null;
        m_childTree?.Populate(gMObject);
    }
}
