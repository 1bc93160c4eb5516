/*
 * Builds the inspector rows for an object's variables and the popup that edits a variable's type.
 * ObjPropPanel edits a variable the object defines itself: it keeps the name valid and unique,
 * reorders variables by drag and drop, deletes them and opens the options popup.
 * InheritedPropPanel shows a variable from an ancestor. It binds to the nearest override (own,
 * then parent's, then the base definition) and toggles an override for the object or for one room
 * instance. InstancePropPanel applies that toggle to several selected instances at once, with one
 * InstPropInfo adapter per instance behind a shared value gadget. All model edits run inside
 * UndoManager.DoUndoableAction.
 */
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;
using SolbeTec.DnD.Validators;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Resources.ObjectPropertyHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    /// <summary>
    /// Row for a variable the object defines itself. Setup must run after construction to build the
    /// value input gadget.
    /// </summary>
    internal class ObjPropPanel : ObjPropPanelBase
    {
        private Button m_trashButton = null;
        private DnDExpressionInput m_nameGadget = null;

        protected Button m_labelButton = null;

        public override bool Inherited { get { return false; } }

        protected override void UpdateLabelButtonTooltip()
        {
            ObjectVariablesWindow.UpdateLabelTooltip(m_labelButton, BaseProperty);
        }

        public ObjPropPanel(GMObjectProperty _prop, GMObject _obj, IWindowInterface _wi, InspectorObjVarList _container) : base(_obj, _wi, _container)
        {
            Init("Inspector_ObjVarPanelContent2");

            m_options = FindGadget<Button>("options_button", true);
            m_trashButton = FindGadget<Button>("trash_button", true);

            m_nameGadget = FindGadget<DnDExpressionInput>("expr_name", true);
            if (m_nameGadget != null)
            {
                // Each text change is normalised and written straight to varName, so the model
                // never holds an empty or invalid name.
                m_nameGadget.TextBox.OnTextUpdated.DoEveryTime(EnsureUniqueAndValidName);
            }

            if (m_options != null) m_options.OnButtonClick.DoEveryTime(OpenOptions);
            if (m_trashButton != null) m_trashButton.OnButtonClick.DoEveryTime(TrashButtonClicked);
            m_labelButton = FindGadget<Button>("label_button", true);
            if (m_labelButton != null)
                m_labelButton.OnButtonClick.DoEveryTime(() => { ObjectPropertyHelper.ShowVariableLabelEditor(BaseProperty); });

            BaseProperty = _prop;

            BindModelObject(m_baseProperty);

            HandleMouseEvents = true;
            AllowDrag = true;

            // The drag handlers share the container's DropTargetNode and DropLocationAbove, which
            // DragOver sets and Drop or DragLeave consumes and clears.
            OnWillAcceptDragGadget.DoEveryTime(NodeWillAcceptDragGadget);
            OnGadgetDropped.DoEveryTime((List<GUIBase> _g, float _mx, float _my) => { NodeReceiveDroppedGadgets(_g); });
            OnDragOver.DoEveryTime(NodeDragGadgetOver);
            OnDragLeave.DoEveryTime((List<GUIBase> _dragGadgets, float _mousex, float _mousey) => { m_container.DropTargetNode = null; });
            // Offers this panel as the drop target when any dragged gadget is a property panel,
            // and offers none when the list is null.
            OnPreviewDropTarget.DoEveryTime(
                (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
                (_dragGadgets?.Any((GUIBase _g) => _g is ObjPropPanelBase) ?? false)
                    ? this
                    : null
            );
        }

        /// <summary>
        /// A null or empty name falls back to "variable_name". Any other text goes through
        /// MakeValidVariableName, then the adapter picks a unique name, with this property passed
        /// along.
        /// </summary>
        private void EnsureUniqueAndValidName(string _name)
        {
            string name = !string.IsNullOrEmpty(_name) ? CoreValidation.MakeValidVariableName(_name) : "variable_name";
            m_baseProperty.varName = Object.adapter<GMObjectAdapter>().GetUniquePropertyName(name, m_baseProperty);
        }

        /// <summary>
        /// Only the first dragged gadget is checked, and only panels of the same container are
        /// accepted, so a variable cannot move between lists.
        /// </summary>
        private bool NodeWillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            if (_dragGadgets[0] is ObjPropPanel draggedNode && draggedNode.m_container == m_container)
                return true;

            return false;
        }

        /// <summary>
        /// Moves the dragged variable to sit above or below this one. Example: with [A,B,C,D],
        /// dropping A below D gives insertIx 3+1=4, minus 1 for the removal ahead of it, so 3, and
        /// the result is [B,C,D,A].
        /// </summary>
        private void NodeReceiveDroppedGadgets(List<GUIBase> _gadgets)
        {
            ObjPropPanel draggedNode = _gadgets[0] as ObjPropPanel;

            // Cleared before the early returns so the highlight goes away on every drop.
            m_container.DropTargetNode = null;

            if (draggedNode == null || draggedNode == this)
                return;

            ResourceList<GMObjectProperty> props = Object.properties;
            int insertIx = props.IndexOf(BaseProperty);
            // If this panel's property is no longer in the object's list, the drop does nothing.
            if (insertIx < 0)
                return;

            if (!m_container.DropLocationAbove)
                insertIx++;

            int currIndex = props.IndexOf(draggedNode.BaseProperty);
            // When the computed slot equals the current index the order would not change, so no
            // undo step is recorded. This happens, for example, when B is dropped below A.
            if (currIndex != -1 && insertIx != currIndex)
            {
                if (currIndex < insertIx)
                    insertIx--;

                UndoManager.DoUndoableAction("Moved variable", Object,
                    () =>
                    {
                        props.RemoveAt(currIndex);
                        props.Insert(insertIx, draggedNode.BaseProperty);
                        // The list was edited in place, so it is assigned back through
                        // Object.properties.
                        Object.properties = props;
                    }
                );
            }
        }

        /// <summary>
        /// Marks this panel as the drop target and picks the half of the row the mouse is in.
        /// </summary>
        private void NodeDragGadgetOver(List<GUIBase> _gadgets, float _mx, float _my)
        {
            if (!(_gadgets[0] is ObjPropPanel draggedNode) || draggedNode == this)
            {
                m_container.DropTargetNode = null;
                return;
            }

            m_container.DropTargetNode = this;

            // Vertical mouse position as a fraction of the row height. For a row at y=100 with
            // height 20 and the mouse at 105, the value is 0.25, so the drop goes above.
            float my = (WindowManager.MouseY - AbsoluteClipRect.y) / AbsoluteClipRect.h;

            m_container.DropLocationAbove = my < 0.5f;

            int currIndex = m_container.GetPanelIndex(this);
            int dragIndex = m_container.GetPanelIndex(draggedNode);

            // Next to the dragged row, the side that would leave the order unchanged is
            // overridden. The row just above the dragged one always drops above it, and the row
            // just below always drops below it.
            if (currIndex == (dragIndex - 1))
            {
                m_container.DropLocationAbove = true;
            }
            else if (currIndex == (dragIndex + 1))
            {
                m_container.DropLocationAbove = false;
            }
        }

        /// <summary>
        /// Offers only the value for searching, and returns null when there is no value element.
        /// </summary>
        public override IEnumerable<InspectorSearchElement> SearchElements
        {
            get
            {
                var elem = ValueSearchElement;

                if (elem != null)
                    return new InspectorSearchElement[] { elem };

                return null;
            }
        }

        /// <summary>
        /// The new input gadget is rebound to the variable only when the base class reports that it
        /// replaced the gadget.
        /// </summary>
        protected override bool UpdateInputGadget()
        {
            bool doneUpdate = base.UpdateInputGadget();

            if (doneUpdate)
            {
                m_inputgadget.BindModelObject(BaseProperty);
            }

            return doneUpdate;
        }

        /// <summary>
        /// The override arguments are ignored, because a variable the object defines itself has no
        /// inherited override.
        /// </summary>
        public override void Setup(GMOverriddenProperty _overriddenProp, GMOverriddenProperty _instanceOverride)
        {
            UpdateInputGadget();
        }

        private void TrashButtonClicked()
        {
            // The undo snapshot covers both the object and its references, since deleting a
            // variable can touch both.
            UndoManager.DoUndoableAction("Remove variable", new List<object>() { Object, Object.references },
                () =>
                {
                    m_baseProperty.Delete();
                    // Reassigned only when the property was actually in the list, so nothing is
                    // written back otherwise.
                    if (Object.properties.Remove(m_baseProperty))
                    {
                        Object.properties = Object.properties;
                    }
                }
                );
        }

        private void OpenOptions()
        {
            m_container.ShowOptionsWindow(this);
        }
    }

    /// <summary>
    /// Row for a variable inherited from an ancestor object. When Object is null, the overrides
    /// belong to the room instance in Instance instead.
    /// </summary>
    internal class InheritedPropPanel : ObjPropPanelBase
    {
        protected Button m_overrideButton = null;

        private GMOverriddenProperty m_ORProperty = null;
        private GMOverriddenProperty m_parentOverride = null;
        /// <summary>
        /// Mirrors whether Overridden or NotOverridden was applied last. InstancePropPanel reads it
        /// to decide whether to override or revoke.
        /// </summary>
        protected bool m_bOverridden = false;

        public override bool Inherited { get { return true; } }
        protected override void UpdateLabelButtonTooltip()
        {
            ObjectVariablesWindow.UpdateLabelTooltip(m_nameLabel, BaseProperty);
        }

        public GMRInstance Instance { get; private set; } = null;

        /// <summary>
        /// Assigning through this setter rebinds the gadgets and refreshes the overridden styling.
        /// Setup writes the field directly and does both steps itself afterwards.
        /// </summary>
        private GMOverriddenProperty ORProperty
        {
            get { return m_ORProperty; }
            set
            {
                m_ORProperty = value;

                UpdateBinding();

                if (m_ORProperty != null)
                    Overridden();
                else
                    NotOverridden();
            }
        }

        /// <summary>
        /// Rebinds only on a real change of the parent's override.
        /// </summary>
        private GMOverriddenProperty ParentOverride
        {
            get { return m_parentOverride; }
            set
            {
                if (m_parentOverride == value)
                    return;

                m_parentOverride = value;

                UpdateBinding();
            }
        }

        /// <summary>
        /// The name label is always searchable here, unlike ObjPropPanel, because the name is shown
        /// as a label rather than an input.
        /// </summary>
        public override IEnumerable<InspectorSearchElement> SearchElements
        {
            get
            {
                var labelElem = new InspectorSearchElement(m_nameLabel, m_nameLabel.Caption, null);
                var valueElem = ValueSearchElement;

                if (valueElem != null)
                    return new InspectorSearchElement[] { labelElem, valueElem };

                return new InspectorSearchElement[] { labelElem };
            }
        }

        public InheritedPropPanel(GMObjectProperty _prop, GMObject _obj, GMRInstance _inst, IWindowInterface _wi, InspectorObjVarList _container) : base(_obj, _wi, _container)
        {
            Instance = _inst;

            Init("Inspector_ObjVarInheritedPanelContent2");

            m_overrideButton = FindGadget<Button>("override_button", true);
            m_nameLabel = FindGadget<Label>("label_name", true);

            if (m_overrideButton != null)
                m_overrideButton.OnButtonClick.DoEveryTime(OverrideRevokeVariable);

            BaseProperty = _prop;
        }

        /// <summary>
        /// Sorts the supplied overrides into the panel's own override and the parent's override.
        /// For an instance (Object null), the instance override is its own and the object-level
        /// override is the parent's.
        /// </summary>
        public override void Setup(GMOverriddenProperty _overriddenProp, GMOverriddenProperty _instanceOverride)
        {
            if (Object == null)
            {
                m_ORProperty = _instanceOverride;
                m_parentOverride = _overriddenProp;
            }
            else
            {
                // An object-level override owned by a different object belongs to an ancestor
                // between the defining object and this one. Example: if C inherits from B, and B
                // overrides A's variable, the panel on C treats B's override as the parent value
                // and starts with no override of its own.
                if (_overriddenProp != null && _overriddenProp.parent as GMObject != Object)
                {
                    m_parentOverride = _overriddenProp;
                    _overriddenProp = null;
                }
                else
                {
                    m_parentOverride = null;
                }
                m_ORProperty = _overriddenProp;
            }

            UpdateInputGadget();

            if (m_ORProperty != null)
                Overridden();
            else
                NotOverridden();
        }

        /// <summary>
        /// Rebinds after the base rebuild and sets the input helper's state, so the value shown
        /// matches the override state.
        /// </summary>
        protected override bool UpdateInputGadget()
        {
            bool doneUpdate = base.UpdateInputGadget();

            UpdateBinding();

            if (ORProperty != null)
                m_inputHelper.Override(ORProperty);
            else
                m_inputHelper.Revoke();

            return doneUpdate;
        }

        private void UpdateBinding()
        {
            // Precedence for what the row shows and edits: own override, then the parent's
            // override, then the inherited definition.
            BindModelObject(ORProperty ?? ParentOverride ?? m_baseProperty);
        }

        /// <summary>
        /// Switches to the remove-override look and activates the name label.
        /// </summary>
        protected void Overridden()
        {
            m_bOverridden = true;

            m_overrideButton.StyleName = "instance_property_remove_button";
            m_nameLabel.Deactivated = false;
            m_nameLabel.StyleName = "object_properties_label_overridden";

            if (m_inputHelper != null)
            {
                m_inputHelper.Override(ORProperty);
            }
        }

        /// <summary>
        /// Switches to the add-override look and greys out the name label.
        /// </summary>
        protected void NotOverridden()
        {
            m_bOverridden = false;

            m_overrideButton.StyleName = "instance_property_override_button";
            m_nameLabel.Deactivated = true;
            m_nameLabel.StyleName = "object_properties_label_not_overridden";

            if (m_inputHelper != null)
            {
                m_inputHelper.Revoke();
            }
        }

        protected virtual void OverrideRevokeVariable()
        {
            if (ORProperty == null)
                OverrideInheritedVariable();
            else
                RevokeInheritedVariable();
        }

        /// <summary>
        /// Creates an override on the object, or on the instance when Object is null. It seeds the
        /// value and resource from the parent's override if there is one, otherwise from the base
        /// variable, so the value shown does not jump.
        /// </summary>
        private void OverrideInheritedVariable()
        {
            // Read outside the undo action so the override call receives the value from before the
            // change.
            var baseObj = BasePropertyObject;

            // The undo snapshot covers the object when there is one, and otherwise the instance.
            UndoManager.DoUndoableAction("Override inherited variable", Object ?? (object)Instance,
                () =>
                {
                    GMOverriddenProperty prop = (Object != null) ?
                        Object.adapter<GMObjectAdapter>().OverrideProperty(BaseProperty, baseObj)
                        : GMObjectAdapter.OverrideInstanceVariableProperty(Instance, BaseProperty, BaseProperty.parent as GMObject);

                    if (prop != null)
                    {
                        if (ParentOverride != null)
                        {
                            prop.value = ParentOverride.value;
                            prop.resource = ParentOverride.resource;
                        }
                        else
                        {
                            prop.value = BaseProperty.value;
                            prop.resource = BaseProperty.resource;
                        }

                        // Assigned through the setter so the panel rebinds to the new override and
                        // shows the overridden state.
                        ORProperty = prop;
                    }
                }
                );
        }

        /// <summary>
        /// Removes the own override from the object's or the instance's override list, writes the
        /// list back, then deletes the override. The property is deleted only if it was found in
        /// the list.
        /// </summary>
        private void RevokeInheritedVariable()
        {
            UndoManager.DoUndoableAction("Revoke inherited variable", Object ?? (object)Instance,
                () =>
                {
                    if (Object != null)
                    {
                        ResourceList<GMOverriddenProperty> newList = Object.overriddenProperties;
                        if (newList.Remove(ORProperty))
                        {
                            Object.overriddenProperties = newList;

                            ORProperty.Delete();
                        }
                    }
                    else
                    {
                        ResourceList<GMOverriddenProperty> newList = Instance.properties;
                        if (newList.Remove(ORProperty))
                        {
                            Instance.properties = newList;

                            ORProperty.Delete();
                        }
                    }
                }
                );

            // Cleared through the setter outside the undo action, which rebinds the row to the
            // parent's override or the base variable and restores the not-overridden look.
            ORProperty = null;
        }
    }

    /// <summary>
    /// Adapter for one selected instance. It exposes a single PropValue through an
    /// InspectableAttribute, so one shared value gadget can read and write many instances.
    /// </summary>
    internal class InstPropInfo
    {
        public InspectableAttribute m_attr;
        public GMRInstance m_inst;
        public InstancePropPanel m_owner;
        public GMOverriddenProperty m_ORProperty;
        public GMOverriddenProperty m_parentOverride;
        public GMObjectProperty m_baseProp;

        public InstPropInfo(InstancePropPanel _owner, GMRInstance _inst, GMOverriddenProperty _orProp, GMOverriddenProperty _parentProp, GMObjectProperty _baseProp)
        {
            m_owner = _owner;
            m_inst = _inst;
            m_ORProperty = _orProp;
            m_parentOverride = _parentProp;
            m_baseProp = _baseProp;

            m_attr = new InspectableAttribute();
            m_attr.InvocationTarget = this;
            // The property is looked up by name through reflection, so renaming PropValue would
            // break the binding.
            PropertyInfo pinfo = typeof(InstPropInfo).GetProperty("PropValue");
            m_attr.AttachedProperty = pinfo;
        }

        public string PropValue
        {
            get
            {
                // Same precedence as the row binding: own override, then the parent's override,
                // then the base variable.
                return (m_ORProperty != null) ?
                    m_ORProperty.value : ((m_parentOverride != null) ?
                    m_parentOverride.value : m_baseProp.value);
            }
            // Writing a value to an instance without an override first asks the owning panel to
            // override every instance that lacks one. The value is kept only if an override now
            // exists.
            set
            {
                if (m_ORProperty == null)
                    m_owner.OverrideVariable();

                if (m_ORProperty != null)
                {
                    m_ORProperty.value = value;
                }
            }
        }
    }

    /// <summary>
    /// Row for a variable shared by several selected room instances. It overrides or revokes the
    /// variable on all of them together.
    /// </summary>
    internal class InstancePropPanel : InheritedPropPanel
    {
        private List<GMRInstance> m_instances;
        private List<InstPropInfo> m_propInfos;

        /// <summary>
        /// Passes no object and no instance to the base class. Per-instance data comes only from
        /// the InstPropInfo list.
        /// </summary>
        public InstancePropPanel(GMObjectProperty _baseprop, List<GMRInstance> _instances, IWindowInterface _wi, InspectorObjVarList _container) :
            base(_baseprop, null, null, _wi, _container)
        {
            m_instances = _instances;
            m_nameLabel.BindModelObject(_baseprop);
        }

        /// <summary>
        /// Must be called before any UpdateInputGadget call, because that method reads m_propInfos.
        /// </summary>
        internal void Setup(List<InstPropInfo> infoList)
        {
            m_propInfos = infoList;
            UpdateInputGadget();
        }

        /// <summary>
        /// Replaces the base logic. The row counts as overridden if any instance has an override.
        /// Example: with three instances and one override, the button shows the remove style. The
        /// value gadget binds to the first adapter's attribute and then targets all of them.
        /// </summary>
        protected override bool UpdateInputGadget()
        {
            bool doneUpdate = CreateInputGadget();

            if (m_propInfos.Any((InstPropInfo _info) => _info.m_ORProperty != null))
            {
                Overridden();
            }
            else
            {
                NotOverridden();
            }

            var valueGadget = m_inputHelper.ValueGadget;
            var firstInfo = m_propInfos.First();
            valueGadget.AllowInspectableBinding = true;
            valueGadget.BindInspectable(m_propInfos[0].m_attr);
            valueGadget.SetInspectableTargets(m_propInfos, true);
            return doneUpdate;
        }

        /// <summary>
        /// One undo step covers every selected instance. If any instance is overridden, the click
        /// revokes the overrides on all instances; otherwise it overrides all.
        /// </summary>
        protected override void OverrideRevokeVariable()
        {
            var instances = m_propInfos.Select((InstPropInfo _info) => _info.m_inst).ToList();
            UndoManager.DoUndoableAction("OverrideRevokeVariable", instances,
                () =>
                {
                    if (m_bOverridden)
                        RevokeVariable();
                    else
                        OverrideVariable();
                }
                );
        }

        /// <summary>
        /// Creates overrides only for instances that lack one. Each new override copies its value
        /// from the parent's override or the base variable, but not the resource.
        /// </summary>
        internal void OverrideVariable()
        {
            foreach (InstPropInfo info in m_propInfos)
            {
                if (info.m_ORProperty == null)
                {
                    GMOverriddenProperty prop = GMObjectAdapter.OverrideInstanceVariableProperty(info.m_inst, info.m_baseProp, info.m_baseProp.parent as GMObject);
                    if (prop != null)
                    {
                        if (info.m_parentOverride != null)
                            prop.value = info.m_parentOverride.value;
                        else
                            prop.value = info.m_baseProp.value;

                        info.m_ORProperty = prop;
                    }
                }
            }

            if (!m_bOverridden)
                Overridden();
        }

        /// <summary>
        /// Removes and deletes each instance's override that is present in its list, and leaves
        /// entries not found in the list untouched.
        /// </summary>
        internal void RevokeVariable()
        {
            foreach (InstPropInfo info in m_propInfos)
            {
                if (info.m_ORProperty != null)
                {
                    ResourceList<GMOverriddenProperty> newList = info.m_inst.properties;
                    if (newList.Remove(info.m_ORProperty))
                    {
                        info.m_inst.properties = newList;

                        info.m_ORProperty.Delete();
                        info.m_ORProperty = null;
                    }
                }
            }

            if (m_bOverridden)
                NotOverridden();
        }
    }

    /// <summary>
    /// Popup for a variable's options. It has one radio button per eObjectPropertyType and a panel
    /// of settings for the selected type.
    /// </summary>
    internal class InspectorObjVarOptionsWin : GUI.Gadgets.PopupWindow
    {
        protected IWindowInterface WinInterface;

        /// <summary>
        /// Label width in unscaled pixels, converted with DpiPixels when the buttons are built.
        /// </summary>
        private static int ms_rbLabelWidth = 82;

        private Radio.RadioButton[] m_radioButtons;
        private GUIBase m_optionsCell;
        private GUIBase m_optionsContent;
        protected IOptionsHelper m_optionsHelper = null;

        protected GMObjectProperty m_baseProperty;
        public GMObjectProperty BaseProperty
        {
            get { return m_baseProperty; }
            // Moves the change subscription to the new property. Setting null in Destroy
            // unsubscribes the window.
            protected set
            {
                if (m_baseProperty == value)
                    return;

                if (m_baseProperty != null)
                    m_baseProperty.StopWatchingForChange(BasePropertyChanged);

                m_baseProperty = value;

                if (m_baseProperty != null)
                    m_baseProperty.StartWatchingForChange(BasePropertyChanged);
            }
        }

        protected eObjectPropertyType m_optionsType = eObjectPropertyType.invalid;

        public InspectorObjVarOptionsWin(GMObjectProperty _prop, IWindowInterface _wi)
        {
            WinInterface = _wi;
            DestroyOnClose = true;

            // Must be set before Init, which reads varType and varName.
            BaseProperty = _prop;

            _wi.SetOwner(this);

            Init();
        }

        public override void Destroy()
        {
            BaseProperty = null;
            base.Destroy();
        }

        private void Init()
        {
            StyleName = "ab_drop_shadow";
            m_clientStyle = "ab_borderless_client_panel";
            StyleName = "ins_objprop_option_win";
            LocaliseTitle = "ObjectEditor_WindowOptions";

            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("ABBorderlessWindowFrame")));
            // Raised after the frame layout is added and before the content is built into
            // ClientPanel.
            OnLayoutCreated.Throw();

            var data = WinInterface.CreateLayout("Inspector_ObjVarOptionsContent");

            GUIBase content = data[0] as GUIBase;
            ClientPanel.AddChildGadget(content);

            // create the radio button in radio stack
            StackPanel stackpnl = content.FindGadget<StackPanel>("radio_stack", true);
            m_optionsCell = content.FindGadget("options_panel", true);
            // Creates one radio button per enum name. SetupFromType casts each index back to the
            // enum, which matches only while the enum values run 0..n-1 in declared order.
            string[] enumVars = Enum.GetNames(typeof(eObjectPropertyType));
            m_radioButtons = new Radio.RadioButton[enumVars.Length];
            for (int i = 0; i < enumVars.Length; ++i)
            {
                Radio.RadioButton rb = new Radio.RadioButton();
                // Localisation and help keys are built from the enum member name.
                string localizer = "ListBoxEnum_eObjectPropertyType_" + enumVars[i];
                string helpTip = "Help_eObjectPropertyType_" + enumVars[i];

                rb.Height = GUIMeasurement.DpiPixels(21.0f);
                rb.LabelGadget.Width = GUIMeasurement.DpiPixels(ms_rbLabelWidth);
                rb.LabelGadget.AutoSize = false;
                rb.StackOrder = eStackOrder.BottomUp;
                rb.LocalisedLabel = localizer;
                Image helpIcon = new Image();
                helpIcon.StyleName = "help_icon_listbox";
                helpIcon.ToolTipLocalisationCaption = helpTip;
                rb.AddGadget(helpIcon);

                m_radioButtons[i] = rb;
                stackpnl.AddChildGadget(rb);
            }

            SetupFromType(BaseProperty.varType);

            if (base.WindowTitleBar != null)
                base.WindowTitleBar.LocalisationArguments = new[] { BaseProperty.varName };
        }

        /// <summary>
        /// Ignores changes from any other sender. A type change rebuilds the options. A change to
        /// listItems refreshes the helper, but only while the list options are shown.
        /// </summary>
        protected void BasePropertyChanged(object _sender, string _property)
        {
            if (!(_sender is GMObjectProperty prop) || prop != BaseProperty)
                return;

            if (_property == "varType")
            {
                SetupFromType(prop.varType);
            }
            else if (_property == "listItems" && m_optionsType == eObjectPropertyType.LookupList && m_optionsHelper != null)
            {
                m_optionsHelper.Update();
            }
        }

        /// <summary>
        /// Syncs the radio buttons with the type, then replaces the options content only when the
        /// type differs from the one built last.
        /// </summary>
        private void SetupFromType(eObjectPropertyType _type)
        {
            for (int i = 0; i < m_radioButtons.Length; ++i)
            {
                var radBtn = m_radioButtons[i];

                // Listeners are cleared and added again on every call, so repeated calls do not
                // stack handlers.
                radBtn.OnSelected.ClearListeners();
                // Copied into a per-iteration local, so each handler writes its own button's type.
                eObjectPropertyType rbType = (eObjectPropertyType)i;
                radBtn.Selected = (rbType == _type);
                // Selecting a button writes varType, which raises the change that calls back into
                // this method.
                radBtn.OnSelected.DoEveryTime(() => { BaseProperty.varType = rbType; });
            }

            if (_type == m_optionsType)
                return;

            m_optionsHelper = null;

            if (m_optionsContent != null)
            {
                m_optionsContent.Destroy();
            }

            m_optionsContent = CreateOptionsByType(_type);
            m_optionsType = _type;

            if (m_optionsContent != null)
            {
                m_optionsContent.BindModelObject(BaseProperty);
                m_optionsCell.AddChildGadget(m_optionsContent);

                // Only list and resource types get a helper. Other types show their layout with no
                // helper.
                if (m_optionsType == eObjectPropertyType.LookupList)
                    m_optionsHelper = new ListOptions();
                else if (m_optionsType == eObjectPropertyType.Resource)
                    m_optionsHelper = new ResourceOptions();

                if (m_optionsHelper != null)
                {
                    m_optionsHelper.Setup(WinInterface, m_optionsContent, BaseProperty);
                }
            }
        }

        /// <summary>
        /// The layout name comes from the enum member name. If creating the layout throws, the
        /// error is logged and null is returned, so the options cell stays empty while
        /// m_optionsType still records the type.
        /// </summary>
        private GUIBase CreateOptionsByType(eObjectPropertyType _type)
        {
            GUIBase retVal = null;
            try
            {
                var data = WinInterface.CreateLayout("ObjEd_PropertyOptionsContent_" + _type.ToString());
                if (data != null)
                    retVal = data[0] as GUIBase;
            }
            catch (Exception _e)
            {
                YYDebug.PrintException(string.Format("Failed to create layout for object property type '{0}'", _type), _e);
            }

            return retVal;
        }
    }
}
