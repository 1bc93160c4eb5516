/*
 * Shows the child objects of a single inspected GMObject and lets the user add children, either
 * through an asset explorer opened by the header add button or by dropping resources on a drop
 * panel. Both routes use the same filter (GMObjects in the current project) and the same ignore
 * list (the object and its parent), and both end in AddChildObject, which re-parents the chosen
 * object. The inspected object is resolved again whenever inspectable targets are bound, set or
 * coalesced. A watch on its references property queues one tree rebuild per burst of changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Serialisation;
using SolbeTec.XML;

namespace SolbeTec.GUI.Gadgets.Inspector {

    /// <summary>
    /// Inspectable Gadget for browsing objects owned/parented by another object
    /// </summary>

    public class InspectorObjectChildList : CollapsibleInspectorPanel
    {
        ScrollPanel m_scrollPanel;
        ObjectChildrenTreeView m_childTree;
        Button m_addButton;
        /// <summary>
        /// True while a rebuild is queued on post-input, so that repeated change notifications
        /// collapse into a single SetChildList call.
        /// </summary>
        bool m_bRefresh;
        GMObject m_object;
        ResourceDropPanel m_childDropPanel;
        GUIBase m_dragChildLabel;

        /// <summary>
        /// The setter moves the references watch from the old object to the new one, so only the
        /// current target triggers refreshes; assigning null just detaches it.
        /// </summary>
        public GMObject Object
        {
            get { return m_object; }
            private set
            {
                if (value != m_object)
                {
                    if (m_object != null)
                    {
                        m_object.StopWatchingForChange(this.OnObjectRefsChanged, nameof(GMObject.references));
                    }
                    m_object = value;
                    if (m_object != null)
                    {
                        m_object.StartWatchingForChange(this.OnObjectRefsChanged, nameof(GMObject.references));
                    }
                }
            }
        }

        public InspectorObjectChildList()
        {
            AllowInspectableBinding = true;

            // Lookups of named gadgets are deferred until the layout exists, and DoOnce wires them
            // a single time.
            this.OnLayoutCreated.DoOnce(ThisLayoutCreated);

            m_addButton = new Button()
            {
                StyleName = "ins_header_add_button"
            };
            this.AddGadget(m_addButton, 0, 0, 1, 1, -1);
            // The panel is expanded before the picker opens, so the list is shown while children
            // are being added.
            m_addButton.OnButtonClick.DoEveryTime(() =>
            {
                IsExpanded = true;
                ShowChildAssetExplorer();
            });
        }

        /// <summary>
        /// The drop panel is given the same type filter, filter function and ignore list as the
        /// explorer picker, and dropped resources go through AddChildObjects, so both routes
        /// enforce the same rules.
        /// </summary>
        void ThisLayoutCreated()
        {
            m_childDropPanel = FindGadget<ResourceDropPanel>("child_drop_panel");
            if (m_childDropPanel != null)
            {
                m_childDropPanel.ResourceFilter = new Type[] { typeof(GMObject) };
                m_childDropPanel.OnActivatedChange.DoEveryTime(DropPanel_ActivatedChange_Child);
                m_childDropPanel.ProvideIgnoreList = GetChildIgnoreList;
                m_childDropPanel.FilterFunction = ChildFilterFunc;
                m_childDropPanel.OnSetResource.DoEveryTime(AddChildObjects);
                m_dragChildLabel = m_childDropPanel.FindGadget("child_drag_message");
                m_dragChildLabel.RequestDisabled = true;
            }

            m_childTree = FindGadget<ObjectChildrenTreeView>("children_listbox");
        }

        /// <summary>
        /// While the drop panel is active, its content turns white, the drag message is enabled and
        /// the panel's child gadgets are disabled; deactivation reverses all three.
        /// </summary>
        void DropPanel_ActivatedChange_Child(bool _active)
        {
            if (m_childDropPanel == null || m_childDropPanel.Destroyed) return;

            m_childDropPanel.ContentColour = _active ? Core.Utils.Colour.White : Core.Utils.Colour.NOALPHA_Black;
            m_dragChildLabel.RequestDisabled = !_active;
            foreach (var child in m_childDropPanel.ChildGadgets)
            {
                child.RequestDisabled = _active;
            }
        }

        void ShowChildAssetExplorer()
        {
            // The picker offers only GMObjects with no "none" entry; the ignore list is copied to
            // an array at the moment the picker opens.
            ResourceListViewParams paramsIn = new ResourceListViewParams(this.Owner as Plugins.IProvideIDE,
                            new System.Type[] { typeof(GMObject) })
            {
                FocusParent = this,
                AddNone = false,
                IgnoreList = GetChildIgnoreList().ToArray(),
                FilterFunction = ChildFilterFunc
            };
            IDEAssetData ida = IDEAssetData.GetData<GMObject>();
            // A localised caption naming the type is used only when asset data with a singular
            // name exists; otherwise the default caption stays.
            if (ida?.singularName != null)
            {
                paramsIn.LocalisationCaption = "AssetExplorer_SelectResourceType";
                paramsIn.LocalisationArgs = new string[] { Core.Utils.Language.GetString(ida.singularName) };
            }
            ResourcesHelper.ShowResourceAssetExplorer(paramsIn, AddChildObject);
        }

        /// <summary>
        /// Passes only GMObjects from the current project; null or any other resource type fails
        /// the `as` cast and is rejected.
        /// </summary>
        static bool ChildFilterFunc(ResourceBase _in)
        {
            GMObject o = _in as GMObject;
            return o != null && o.project == ProjectInfo.Current;
        }

        /// <summary>
        /// Excludes the object itself and its direct parent. For example, inspecting B whose parent
        /// is A gives [B, A], and with no inspected object the list is empty.
        /// </summary>
        List<ResourceBase> GetChildIgnoreList()
        {
            if (Object == null) return new List<ResourceBase>();
            List<ResourceBase> ignoredObjs = new List<ResourceBase>();
            ignoredObjs.Add(Object);
            if (Object.parentObjectId != null) ignoredObjs.Add(Object.parentObjectId);
            return ignoredObjs;
        }

        void AddChildObjects(List<ResourceBase> _resources)
        {
            foreach (ResourceBase rb in _resources)
            {
                AddChildObject(rb);
            }
        }

        /// <summary>
        /// Makes the inspected object the chosen object's parent unless CyclicParentCheck returns
        /// true. Non-GMObject input, or having no inspected object, does nothing.
        /// </summary>
        void AddChildObject(ResourceBase _resource)
        {
            GMObject o = _resource as GMObject;
            if (o == null || Object == null) return;

            if (!Object.adapter<GMObjectAdapter>().CyclicParentCheck(o, Object))
            {
                o.parentObjectId = Object;
            }
        }

        public override void Destroy()
        {
            // Clearing Object first removes the change watch before the base teardown runs.
            Object = null;
            base.Destroy();
        }

        /// <summary>
        /// Only GMObject senders are handled. The first one schedules SetChildList after input, and
        /// later notifications are ignored until that rebuild resets the flag.
        /// </summary>
        void OnObjectRefsChanged(object _sender, string _property)
        {
            if (_sender is GMObject && !m_bRefresh)
            {
                m_bRefresh = true;
                WindowManager.OnPostInput.DoOnce(() =>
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

        /// <summary>
        /// Resolves the target only when exactly one inspectable target exists. With zero or
        /// several targets, Object becomes null, the add button is deactivated and the tree is
        /// populated with null.
        /// </summary>
        void SetChildList()
        {
            GMObject o = null;
            if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
            {
                o = InspectableInvocationTargets.First() as GMObject;
            }
            Object = o;

            m_addButton.Deactivated = o == null;

            m_childTree?.Populate(o);
        }
    }
}
