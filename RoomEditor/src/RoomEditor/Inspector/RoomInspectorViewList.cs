/*
 * Inspector panel that shows a room's views as collapsible panels stacked top to bottom. Setting
 * RoomRes rebuilds the panels through PopulateViews only when the room actually changes. A
 * multi-selection or coalesced selection clears the room. PopulateViews reuses existing panels by
 * index, destroys any extras and creates missing ones from the "RoomProperties_ViewNode" layout,
 * then binds each panel to its view. The name and expand members of IInspectorRootGadget have
 * fixed results.
 */
using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;


namespace RoomEditor.Inspector
{
    public class RoomInspectorViewList : StackPanel, IInspectorRootGadget
    {
        private SolbeTec.Plugins.IProvideIDE m_moduleOwner;
        private GMRoom m_room;

        /// <summary>
        /// Stays null until BindInspectable finds the owner module. Without it, PopulateViews can
        /// remove panels but cannot create any.
        /// </summary>
        private IWindowInterface IWin => m_moduleOwner?.Package?.WindowManager;
        private GMRoom RoomRes
        {
            get
            {
                return m_room;
            }
            // The reference check means assigning the same room again does not rebuild the panels.
            set
            {
                if (value != m_room)
                {
                    m_room = value;
                    PopulateViews();
                }
            }
        }

        public RoomInspectorViewList()
        {
            AllowInspectableBinding = true;
            StackOrder = eStackOrder.TopToBottom;
            StackFlags = eStackFlags.None;
            ResizeMode = eStackPanelResizeMode.ResizeHeight;
            Top = GUIMeasurement.NativePixels(0f);
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // The owner module is resolved before the room is set, because PopulateViews needs its
            // window manager to create layouts.
            m_moduleOwner = FindOwnerModule();
            this.RoomRes = _inspectable.InvocationTarget as GMRoom;
        }
        public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
        {
            // Exactly one target is needed. Zero targets, several targets or a target that is not
            // a room gives null, which destroys every view panel.
            if (_objects != null && _objects.Count() == 1)
            {
                RoomRes = _objects.FirstOrDefault() as GMRoom;
            }
            else
            {
                RoomRes = null;
            }
        }
        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            RoomRes = null;
        }

        /// <summary>
        /// Brings the panels in line with the room's views. For example, with 4 panels and 2 views,
        /// panels 2 and 3 are destroyed and panels 0 and 1 are rebound. With 1 panel and 3 views,
        /// panel 0 is rebound and panels for views 1 and 2 are created.
        /// </summary>
        private void PopulateViews()
        {
            ResourceList<GMRView> gmrviews = RoomRes?.views;

            // The indices below refer to the panels that existed before this call.
            var currentViewPanels = new System.Collections.Generic.List<GUIBase>(StackedGadgets);
            int currentCount = currentViewPanels.Count;

            int newViewCount = gmrviews?.Count ?? 0;
            // Extra panels are removed before the early return, so a null room still clears every
            // panel.
            for (int i = newViewCount; i < currentCount; i++)
            {
                currentViewPanels[i].Destroy();
            }

            if (gmrviews == null || IWin == null)
            {
                return;
            }

            for (int i = 0; i < newViewCount; i++)
            {
                GMRView gmrview = gmrviews[i];

                GUIBase viewCheckbox = null;

                if (i >= currentCount)
                {
                    GUIBase template = (IWin.CreateLayout("RoomProperties_ViewNode").FirstOrDefault() as GUIBase);
                    // If the layout yields no gadget, that view gets no panel.
                    if (template != null)
                    {
                        template.MarginTop = GUIMeasurement.DpiPixels(8.0f);

                        CollapsibleInspectorPanel viewPanel = new CollapsibleInspectorPanel();
                        // The view's index is passed as the argument to the localised title.
                        viewPanel.SetLocalisedNameAndTooltip("RoomProperties_View", null, i.ToString());
                        viewPanel.IsExpanded = false;

                        viewPanel.AddChildGadget(template, -1);
                        AddChildGadget(viewPanel, -1);

                        viewCheckbox = viewPanel;
                    }
                }
                else
                {
                    viewCheckbox = currentViewPanels[i];
                }

                viewCheckbox?.BindModelObject(gmrview);
            }
        }

        /// <summary>
        /// IInspectorRootGadget members with fixed results. The panel is never reported as
        /// expanded, no gadget is a name gadget, and the name setters do nothing.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return false;
            }
            set
            {
            }
        }
        public bool IsNameGadget(GUIBase _gadget)
        {
            return false;
        }
        public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
        {
        }
        public void SetNameAndTooltip(string _name, string _tooltip)
        {
        }
    }
}
