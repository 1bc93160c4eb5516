/*
 * Shows the variable properties of an object, of one room instance, or of several instances of the
 * same object as a stack of per-property panels in the inspector. SetObject reads the inspectable
 * targets, picks object-editor or instance mode, swaps the watched resources and rebuilds. Change
 * notifications from those resources and from preferences lead into UpdatePropertyGadgets, either
 * directly or batched through RequestUpdate into one run per pre-process pass.
 * UpdatePropertyGadgets walks the parent chain root first and gathers declarations and overrides.
 * It then reuses matching panels from m_propPanels or creates new ones, and destroys the
 * leftovers. Drag-drop state is held in DropTargetNode and DropLocationAbove and drawn as a line
 * in PostClientRender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class InspectorObjVarList : StackPanel
    {
        /// <summary>
        /// Gathers one property declaration with the object-level and instance-level overrides that
        /// apply to it while the panel list is built. isInherited is true when an ancestor declares
        /// the property, and in single-instance mode it is forced true for every entry.
        /// </summary>
        private class PropInfo
        {
            public GMObjectProperty baseProperty;
            public GMOverriddenProperty objectOverride;
            public GMOverriddenProperty instanceOverride;
            public bool isInherited;

            /// <summary>
            /// instanceOverride stays null here and is filled in later only in single-instance
            /// mode.
            /// </summary>
            public PropInfo(GMObjectProperty _baseProp, GMOverriddenProperty _orProp, bool _inherited)
            {
                baseProperty = _baseProp;
                objectOverride = _orProp;
                isInherited = _inherited;
            }
        };

        /// <summary>
        /// Panels in display order. UpdatePropertyGadgets replaces this list each run and reuses
        /// entries from it, so GetPanelIndex returns -1 for a panel from an older build.
        /// </summary>
        List<ObjPropPanelBase> m_propPanels = new List<ObjPropPanelBase>();
        IWindowInterface m_wm;

        internal int GetPanelIndex(ObjPropPanelBase _panel)
        {
            return m_propPanels.IndexOf(_panel);
        }

        GMObject m_object;
        /// <summary>
        /// The setter moves the change subscription from the old object to the new one, so only the
        /// current object feeds OnObjectChanged. Setting null, as Destroy does, only unsubscribes.
        /// </summary>
        public GMObject ObjectRes
        {
            get => m_object;
            private set
            {
                if (value != m_object)
                {
                    if (m_object != null)
                        m_object.StopWatchingForChange(OnObjectChanged);

                    m_object = value;

                    if (m_object != null)
                        m_object.StartWatchingForChange(OnObjectChanged);
                }
            }
        }
        /// <summary>
        /// While true, OnObjectChanged drops every notification, so object edits made during that
        /// time trigger no rebuild.
        /// </summary>
        public bool IgnoreObjectEvent;

        GMRInstance m_instance;
        public GMRInstance InstanceRes
        {
            get => m_instance;
            private set
            {
                if (value != m_instance)
                {
                    if (m_instance != null)
                        m_instance.StopWatchingForChange(OnInstanceChanged);

                    m_instance = value;

                    if (m_instance != null)
                        m_instance.StartWatchingForChange(OnInstanceChanged);
                }
            }
        }

        List<GMRInstance> m_instanceList;

        /// <summary>
        /// Unsubscribes every instance of the old list before subscribing the new list, so an
        /// instance in both lists is unsubscribed and then subscribed again. InstanceRes uses the
        /// same OnInstanceChanged handler.
        /// </summary>
        private List<GMRInstance> InstanceList
        {
            get => m_instanceList;
            set
            {
                // Un-track current instances
                if (m_instanceList != null)
                {
                    foreach (var inst in m_instanceList)
                    {
                        inst.StopWatchingForChange(OnInstanceChanged);
                    }
                }

                // Track new instances
                m_instanceList = value;
                if (m_instanceList != null)
                {
                    foreach (var inst in m_instanceList)
                    {
                        inst.StartWatchingForChange(OnInstanceChanged);
                    }
                }
            }
        }

        /// <summary>
        /// SetObject assigns a list only when more than one selected instance shares one object, so
        /// a null list means single-instance or object mode.
        /// </summary>
        bool IsMultiInstance => m_instanceList != null;

        ObjPropPanel m_dropTargetNode;
        /// <summary>
        /// The render flag is raised only on a real change, which lets PostClientRender move or
        /// clear the insertion line.
        /// </summary>
        internal ObjPropPanel DropTargetNode
        {
            get => m_dropTargetNode;
            set
            {
                if (value != m_dropTargetNode)
                {
                    m_dropTargetNode = value;
                    RequireRender = true;
                }
            }
        }
        internal bool DropLocationAbove { get; set; }

        internal bool ShowFriendlyNames { get; private set; }

        [CSS("drop_target_colour", "drag insertion highlight colour")]
        public Colour DropTargetColour { get; set; } = new Colour(0x4000FF00);

        Button m_addButton;
        GUIBase m_tableHeader;
        Label m_defaultLabel;
        Label m_mixedObjLabel;

        bool m_bObjectEditor;
        GMObjectProperty m_focusProp;

        /// <summary>
        /// Child order matters: the add button goes first and the table header second.
        /// UpdatePropertyGadgets later re-inserts the header at index 1 or 0, depending on whether
        /// the button still exists.
        /// </summary>
        public InspectorObjVarList()
        {
            StyleName = "ins_objvarlist";

            AllowInspectableBinding = true;
            StackOrder = eStackOrder.TopDown;
            ResizeMode = eStackPanelResizeMode.AlignWidth | eStackPanelResizeMode.ContentHeightFixed;
            StackFlags = eStackFlags.RemoveGaps;

            Left = GUIMeasurement.DpiPixels(6);
            Right = GUIMeasurement.DpiPixels(6);

            m_addButton = new Button
            {
                StyleName = "ins_objprop_addbtn"
            };
            AddChildGadget(m_addButton);
            // m_focusProp is consumed by the next UpdatePropertyGadgets run, which scrolls to the
            // panel for the new property and selects its name box.
            m_addButton.OnButtonClick.DoEveryTime(() =>
            {
                if (m_object != null)
                {
                    var newEntry = m_object.adapter<GMObjectAdapter>().AddNewProperty();
                    m_focusProp = newEntry;
                }
            });

            var layout = LayoutManager.CreateLayout("Inspector_ObjVarTableHeader");
            m_tableHeader = layout[0] as GUIBase;
            m_defaultLabel = m_tableHeader.FindGadget<Label>("default_label");
            AddChildGadget(m_tableHeader);

            // Attached only when the selected instances belong to different objects. In that case
            // it replaces the table header.
            m_mixedObjLabel = new Label() { LocalisationCaption = "Inspector_InstVarMixedObjects", WordWrap = true };
            m_mixedObjLabel.MarginTop = GUIMeasurement.DpiPixels(10);

            OnPostClientRender.DoEveryTime(PostClientRender);

            // Respond to preference changes
            ShowFriendlyNames = PreferencesManager.Get("cloud.Inspector.ObjvarDisplayName", false);
            PreferencesManager.OnChange.DoEveryTime(OnPrefsChanged);
        }

        private void OnPrefsChanged(List<string> changes)
        {
            // Only the friendly-name preference is handled. The purge rebuild recreates every
            // panel, so each name label reads VariableNameCaption again.
            if (changes.Contains("cloud.Inspector.ObjvarDisplayName"))
            {
                ShowFriendlyNames = PreferencesManager.Get("cloud.Inspector.ObjvarDisplayName", false);
                UpdatePropertyGadgets(true);
            }
        }

        /// <summary>
        /// Clearing the three resource properties drops every change subscription. The header is
        /// destroyed explicitly because it may be detached from the tree at this point and would
        /// not go with the children.
        /// </summary>
        public override void Destroy()
        {
            PreferencesManager.OnChange.Remove(OnPrefsChanged);

            ObjectRes = null;
            InstanceRes = null;
            InstanceList = null;

            m_tableHeader?.Destroy();
            base.Destroy();
        }

        public override bool Deactivated
        {
            get => base.Deactivated;
            // Deactivation is one-way: false is ignored. Once set, the add button is detached and
            // every current panel is deactivated, and UpdatePropertyGadgets deactivates panels it
            // adds later.
            set
            {
                if (value && !m_deactivated)
                {
                    m_deactivated = value;
                    m_addButton?.RemoveFromParent();
                    foreach (var propPanel in m_propPanels)
                    {
                        propPanel.Deactivated = true;
                    }
                }
            }
        }
        /// <summary>
        /// Draws a line lineWidth thick centred on the target panel's top or bottom edge, clamped
        /// inside the content area. For example, with a conversion factor of 1 and a bottom edge at
        /// 100, the quad spans 97 to 103; with an edge at the content top of 0, y clamps to 0.
        /// </summary>
        void PostClientRender(TimeSpan _deltatime, rect _contentArea)
        {
            if (DropTargetNode != null)
            {
                float lineWidth = 6 * DPIPixelToScreenConversion;
                float y;
                if (DropLocationAbove)
                    y = DropTargetNode.RelativeContentRect.y;
                else y = DropTargetNode.RelativeContentRect.bottom;

                y = Core.Utils.MathHelper.Clamp(y - lineWidth / 2, _contentArea.top, _contentArea.bottom - lineWidth);

                Graphics.Scene.DrawQuad(_contentArea.x, y, _contentArea.w, lineWidth, DropTargetColour);
            }
        }

        void FocusVariableEntry(GMObjectProperty _prop)
        {
            // Matches on the declaration, so this only finds the panel after m_propPanels has been
            // replaced with the new build.
            var panel = m_propPanels.Find(_panel => _panel.BaseProperty == _prop);
            
            if (panel != null)
            {
                InspectorManager.ScrollToGadget(panel);

                // Focus the text box for editing
                var textBox = panel.FindGadget<DnDExpressionInput>("expr_name")?.TextBox;
                // The name box is found through the DnDExpressionInput named "expr_name". When
                // there is none, the panel is scrolled to but not focused.
                if (textBox != null)
                {
                    textBox.SelectAll();
                    m_wm.SetFocus(textBox, true);
                }
            }
        }

        void OnObjectChanged(object _sender, string _property)
        {
            if (IgnoreObjectEvent) return;

            var obj = _sender as GMObject;
            if (obj != null)
            {
                // Only changes to declarations, overrides or the parent affect which panels exist.
                // "overriddenProperties" needs its own check because its capital P does not match
                // the suffix "properties".
                if (_property.EndsWith("properties") || _property.EndsWith("overriddenProperties") || _property.EndsWith("parentObjectId"))
                    RequestUpdate();
            }
        }

        void OnInstanceChanged(object _sender, string _property)
        {
            var inst = _sender as GMRInstance;
            if (inst != null)
            {
                if (_property.EndsWith("properties"))
                {
                    RequestUpdate();
                }

                else if (_property == "objectId")
                {
                    // A new objectId means the instance now uses a different declaration set, so
                    // the whole mode and resource choice is redone, not just a panel refresh.
                    SetObject();
                }
            }
        }
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            base.BindInspectable(_inspectable, _recurse);
            var handle = FindOwnerModule();
            // m_wm must exist before SetObject, because UpdatePropertyGadgets passes it to every
            // panel it creates.
            m_wm = new WindowInterface(IDE.WindowManager, handle);
            SetObject();
        }

        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            if (IsMultiInstance)
            {
                // Multi-instance panels are bound to the old instance list, so they are destroyed
                // outright before the new targets are applied.
                RemovePropertyGadgets(true);
            }

            base.SetInspectableTargets(_objects, _recurse);
            SetObject();
        }
        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            // Child gadgets are not coalesced, since false is passed whatever _recurse is;
            // SetObject then rebuilds the panels from the new targets.
            base.CoalesceInspectables(_objects, false);
            SetObject();
        }

        /// <summary>
        /// Mode examples: one instance gives InstanceRes set and no list. Two instances of one
        /// object give InstanceRes null and InstanceList set. Instances of different objects keep
        /// the first instance's object but no instance or list, so no panels are built and the
        /// mixed-objects label is shown. One object target gives object-editor mode, and several
        /// objects give ObjectRes null.
        /// </summary>
        void SetObject()
        {
            GMRInstance inst;
            var obj = InspectableInvocationTargets?.FirstOrDefault() as GMObject;

            inst = InspectableInvocationTargets?.FirstOrDefault() as GMRInstance;

            List<GMRInstance> instanceList = null;
            bool haveMultiple = false;
            bool multiObjects = false;

            if (inst != null)
            {
                m_bObjectEditor = false;
                obj = inst.objectId;

                //We have an instance 
                var instances = InspectableInvocationTargets
                    .Select(_obj => _obj as GMRInstance)
                    .Where(_inst => _inst != null).ToList();
                if (instances.Count > 1)
                {
                    // Multiple instances were selected
                    inst = null;
                    haveMultiple = true;
                    // Each instance is compared with the first instance's object.
                    if (instances.All(_inst => _inst.objectId == obj))
                    {
                        instanceList = instances;
                    }
                    else
                    {
                        // Instances don't have the same object ID!
                        // We can't support multi-select editing in this case, but we will just display a prompt
                        multiObjects = true;
                    }
                }

                // Disable, can't create new variables at the moment.
                m_addButton?.Destroy();
                // From here on every use of m_addButton is null-checked, and the table header goes
                // to index 0.
                m_addButton = null;

                if (m_defaultLabel != null)
                    m_defaultLabel.LocalisationCaption = "InstanceEditor_PropValue";
            }
            else
            {
                m_bObjectEditor = true;

                // ObjectRes becomes null, so UpdatePropertyGadgets exits with no panels and the
                // add button is deactivated below.
                if (InspectableInvocationTargets.Count() > 1)
                {
                    // Can't create a new variable when multiple objects are selected.
                    obj = null;
                }
            }

            // Selections of several instances always rebuild, because list contents are not
            // compared. IsMultiInstance still reads the old list here, so leaving multi-instance
            // mode also forces a rebuild.
            if (obj != ObjectRes || inst != InstanceRes || haveMultiple || IsMultiInstance)
            {
                ObjectRes = obj;
                InstanceRes = inst;
                InstanceList = instanceList;

                if (m_bObjectEditor && m_addButton != null)
                    m_addButton.Deactivated = ObjectRes == null;

                // Make sure inherited vars are up to date, just in case a property is deleted, or a new
                // property override added that wasn't inheriting.
                ObjectRes?.adapter<GMObjectAdapter>()?.ValidateOverriddenProps();

                UpdatePropertyGadgets(true);

                if (multiObjects)
                {
                    m_tableHeader.RemoveFromParent();
                    AddChildGadget(m_mixedObjLabel);
                }
                else
                {
                    m_mixedObjLabel.RemoveFromParent();
                }
            }


            // Disable the enclosing collapsible panel when a single instance is selected but it has no variables.
            bool disablePanel = inst != null && !m_propPanels.Any();

            // Only the nearest CollapsibleInspectorPanel ancestor is changed. Further ones are
            // left alone.
            for (var p = parent; p != null; p = p.parent)
            {
                if (p is CollapsibleInspectorPanel)
                {
                    p.RequestDisabled = disablePanel;
                    break;
                }
            }
        }

        bool m_bUpdate = false;
        /// <summary>
        /// Collapses any number of change notifications before the next pre-process pass into one
        /// non-purging rebuild. The flag is cleared after that rebuild runs.
        /// </summary>
        void RequestUpdate()
        {
            if (!m_bUpdate)
            {
                m_bUpdate = true;
                WindowManager.OnPreProcess.DoOnce(_delta =>
                {
                    UpdatePropertyGadgets();
                    m_bUpdate = false;
                });
            }
        }

        /// <summary>
        /// Without _destroy, panels are only detached and stay in m_propPanels so
        /// UpdatePropertyGadgets can reuse them.
        /// </summary>
        void RemovePropertyGadgets(bool _destroy)
        {
            foreach (var propPanel in m_propPanels)
            {
                propPanel.RemoveFromParent();
                if (_destroy)
                    propPanel.Destroy();
            }

            if (_destroy)
            {
                m_propPanels.Clear();
            }
        }
        /// <param name="_purge">Destroy the existing panels instead of reusing them</param>
        void UpdatePropertyGadgets(bool _purge = false)
        {
            // Every panel is detached first, and reused ones are re-added in the new order, which
            // is how reordering takes effect.
            RemovePropertyGadgets(_purge);

            List<ObjPropPanelBase> newList = new List<ObjPropPanelBase>();

            // Both early exits follow the detach, so no property panels stay on screen.
            if (m_bObjectEditor && ObjectRes == null) return;
            if (!m_bObjectEditor && InstanceRes == null && InstanceList == null) return;

            // In order to present the overriden properties in the same order as the base object, we look
            // up the chain of parents, to build an ordered list of properties. We maintain the references
            // to the overrides along the way.

            var objectChain = new List<GMObject>();
            // Builds the chain root first. For example, Child with parent Parent with parent Root
            // gives [Root, Parent, Child], so ancestor declarations are listed before the object's
            // own.
            for (GMObject obj = ObjectRes; obj != null; obj = obj.parentObjectId)
            {
                objectChain.Insert(0, obj);
            }

            var propInfoList = new List<PropInfo>();
            var basePropertyMap = new Dictionary<GMObjectProperty, PropInfo>();


            // Var properties
            foreach (var obj in objectChain)
            {
                bool inherited = obj != ObjectRes;
                foreach (var prop in obj.properties)
                {
                    var pi = new PropInfo(prop, null, inherited);
                    propInfoList.Add(pi);
                    // Keyed by declaration so overrides can find their entry by propertyId.
                    basePropertyMap[prop] = pi;
                }
            }

            // Apply overrides in order of parenting
            foreach (var obj in objectChain)
            {
                // Applying root first means a later assignment wins. For example, if Parent
                // overrides hp to 5 and Child overrides it to 7, the entry keeps Child's override.
                var overriddenProperties = obj.overriddenProperties;
                if (overriddenProperties != null)
                {
                    foreach (var orProp in overriddenProperties)
                    {
                        PropInfo pi;
                        var baseProp = orProp.propertyId;
                        // Overrides without a declaration, or whose declaration is outside the
                        // chain, are skipped.
                        if (baseProp != null && basePropertyMap.TryGetValue(baseProp, out pi))
                            pi.objectOverride = orProp;
                    }
                }
            }

            // Instance
            if (!m_bObjectEditor && !IsMultiInstance)
            {
                foreach (var pi in propInfoList)
                {
                    // An instance declares nothing itself, so every entry is shown as inherited.
                    // FindInstancePropertyInfo fills the instance override and may replace the
                    // object override through ref.
                    pi.isInherited = true;

                    GMObjectAdapter.FindInstancePropertyInfo(InstanceRes, pi.baseProperty, out pi.instanceOverride, ref pi.objectOverride);
                }
            }

            // Create/reuse property panels
            foreach (var propInfo in propInfoList)
            {

                ObjPropPanelBase newPropPanel = null;

                // Find existing property panel in this position of the list, if there is one
                int propIndex = -1;
                if (!IsMultiInstance)
                {
                    // The inherited flag must match too, so a panel of the wrong kind
                    // (ObjPropPanel or InheritedPropPanel) is not reused for a property whose
                    // status changed.
                    propIndex = m_propPanels.FindIndex(_panel =>
                        _panel.Inherited == propInfo.isInherited &&
                        _panel.BaseProperty == propInfo.baseProperty);
                }
                else
                {
                    // In multi-instance mode only InstancePropPanel entries qualify.
                    propIndex = m_propPanels.FindIndex(_panel => _panel is InstancePropPanel && _panel.BaseProperty == propInfo.baseProperty);
                }

                if (propIndex >= 0)
                {
                    // Reuse existing 
                    newPropPanel = m_propPanels[propIndex];
                    // Taking the panel out of the old list means each panel is reused at most
                    // once. Whatever remains after the loop is the unused set destroyed below.
                    m_propPanels.RemoveAt(propIndex);
                }

                // Create a new panel for the property entry
                else if (m_bObjectEditor)
                {
                    // Properties declared on the object itself get the editable ObjPropPanel, and
                    // ancestors' properties get InheritedPropPanel bound to the object.
                    if (!propInfo.isInherited)
                    {
                        newPropPanel = new ObjPropPanel(propInfo.baseProperty, ObjectRes, m_wm, this);
                    }
                    else
                    {
                        newPropPanel = new InheritedPropPanel(propInfo.baseProperty, ObjectRes, null, m_wm, this);
                    }
                }
                else
                {
                    // Not object editor, show instance variable panels

                    if (!IsMultiInstance)
                    {
                        // Single instance - one variable per entry
                        newPropPanel = new InheritedPropPanel(propInfo.baseProperty, null, InstanceRes, m_wm, this);
                    }
                    else
                    {
                        // Multiple instances - gang up each entry to an instance
                        newPropPanel = new InstancePropPanel(propInfo.baseProperty, InstanceList, m_wm, this);
                    }
                }

                // Set property variable overrides
                if (newPropPanel != null)
                {
                    if (!IsMultiInstance)
                    {
                        newPropPanel.Setup(propInfo.objectOverride, propInfo.instanceOverride);
                    }
                    else
                    {
                        // Build list of corresponding override objects from propInfo to map to the list of instances
                        var o2 = newPropPanel as InstancePropPanel;
                        var instPropInfoList = new List<InstPropInfo>();
                        // obp starts as a copy of the object-level override for each instance, so
                        // the per-instance lookup can replace it without changing propInfo or the
                        // other instances.
                        foreach (var inst in m_instanceList)
                        {
                            GMOverriddenProperty ipo = null;
                            var obp = propInfo.objectOverride;
                            GMObjectAdapter.FindInstancePropertyInfo(inst, propInfo.baseProperty, out ipo, ref obp);

                            var ipi = new InstPropInfo(o2, inst, ipo, obp, propInfo.baseProperty);
                            instPropInfoList.Add(ipi);
                        }

                        o2.Setup(instPropInfoList);

                    }

                    // Appended after the button and header, so panels appear in propInfoList
                    // order.
                    AddChildGadget(newPropPanel);

                    // Maintain deactivation state of the parent
                    if (Deactivated)
                    {
                        newPropPanel.Deactivated = true;
                    }

                    newList.Add(newPropPanel);
                }
            }

            // Any remaining property panels are no longer used.
            // No need to remove from parent because they'll already have been removed at the start of this method
            foreach (var propPanel in m_propPanels)
            {
                propPanel.Destroy();
            }

            m_propPanels = newList;
            // Runs after m_propPanels is replaced because FocusVariableEntry searches that list.
            // The request is cleared whether or not a panel matched.
            if (m_focusProp != null)
            {
                FocusVariableEntry(m_focusProp);
                m_focusProp = null;
            }

            if (m_propPanels.Any())
            {
                // The header goes right after the add button when the button exists, otherwise
                // first.
                int position = m_addButton != null ? 1 : 0;
                AddChildGadget(m_tableHeader, position);
            }
            else
            {
                m_tableHeader.RemoveFromParent();
            }
        }

        InspectorObjVarOptionsWin m_optionsWin;
        internal void ShowOptionsWindow(ObjPropPanelBase _propPanel)
        {
            // Only one options window exists at a time. The OnDestroyed handler clears the field
            // only when the destroyed window is still the current one.
            m_optionsWin?.Destroy();
            m_optionsWin = new InspectorObjVarOptionsWin(_propPanel.BaseProperty, m_wm);
            m_optionsWin.FocusParent = this;
            m_optionsWin.ActivateAtMouse(null, true);
            m_optionsWin.OnDestroyed.DoEveryTime(_g =>
            {
                if (_g == m_optionsWin)
                    m_optionsWin = null;
            });
        }
    }
}
