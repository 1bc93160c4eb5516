/*
 * Inspector row panels for object variables. ObjPropPanel edits a variable defined on the object
 * itself: renaming, deleting, opening the options window and drag-reordering within its
 * InspectorObjVarList. InheritedPropPanel shows a variable defined on an ancestor object, or for a
 * GMRInstance when Object is null, and toggles a GMOverriddenProperty with one button. Its binding
 * falls back from its own override to a parent override to the base property. InstancePropPanel
 * applies this to several instances at once, with one InstPropInfo per instance as an inspectable
 * target whose PropValue follows the same fallback. Edits to model lists run inside
 * UndoManager.DoUndoableAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.DnD.Arguments;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    /// <summary>
    /// Object Properties panel
    /// </summary>
    internal class ObjPropPanel : ObjPropPanelBase
    {
        private Button                  m_trashButton;
        private DnDExpressionInput      m_nameGadget;

        public override bool Inherited { get { return false; } }

        public ObjPropPanel(GMObjectProperty _prop, GMObject _obj, IWindowInterface _wi, InspectorObjVarList _container) :
            base(_obj, _wi, _container)
        {
            Init("Inspector_ObjVarPanelContent2");

            m_options = FindGadget<Button>("options_button");

            m_trashButton = FindGadget<Button>("trash_button");
            m_nameGadget = FindGadget<DnDExpressionInput>("expr_name");
            // Runs on every text update, so an accepted name is made unique immediately.
            if (m_nameGadget != null)
                m_nameGadget.TextBox.OnTextUpdated.DoEveryTime(EnsureUniqueName);

            if (m_options != null)
                m_options.OnButtonClick.DoEveryTime(OpenOptions);

            if (m_trashButton != null)
                m_trashButton.OnButtonClick.DoEveryTime(TrashButtonClicked);

            // Handlers are wired first; then the property is assigned and the panel is bound to
            // it.
            BaseProperty = _prop;
            BindModelObject(m_baseProperty);

            HandleMouseEvents = true;
            AllowDrag = true;
            OnWillAcceptDragGadget.DoEveryTime(NodeWillAcceptDragGadget);
            OnGadgetDropped.DoEveryTime(
                (List<GUIBase> _g, float _mx, float _my) => { NodeReceiveDroppedGadgets(_g); });
            OnDragOver.DoEveryTime(NodeDragGadgetOver);
            OnDragLeave.DoEveryTime(
                (List<GUIBase> _dragGadgets, float _mousex, float _mousey) => { m_container.DropTargetNode = null; });
            OnPreviewDropTarget.DoEveryTime(
                (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
                {
                    // This panel is offered as a drop target only when at least one dragged gadget
                    // is a property panel.
                    return (_dragGadgets?.Any(_g => _g is ObjPropPanelBase) == true) ? this : null;
                });
        }

        private void EnsureUniqueName(string _acceptedvalue)
        {
            // The accepted text and this property go to the adapter's GetUniquePropertyName, and
            // the returned name becomes varName.
            this.m_baseProperty.varName = Object.adapter<GMObjectAdapter>().GetUniquePropertyName(_acceptedvalue, this.m_baseProperty);
        }

        private bool NodeWillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            ObjPropPanel panel = _dragGadgets[0] as ObjPropPanel;
            // Only the first dragged gadget is checked; it must be an ObjPropPanel from the same
            // container.
            return panel != null && panel.m_container == m_container;
        }

        private void NodeReceiveDroppedGadgets(List<GUIBase> _gadgets)
        {
            ObjPropPanel dropped = _gadgets[0] as ObjPropPanel;
            m_container.DropTargetNode = null;
            if (dropped == null || dropped == this) return;

            ResourceList<GMObjectProperty> props = Object.properties;
            // A target property no longer in the list aborts the move.
            int insertIx = props.IndexOf(BaseProperty);
            if (insertIx < 0) return;

            if (!m_container.DropLocationAbove)
                ++insertIx;

            int currIndex = props.IndexOf(dropped.BaseProperty);
            // When the insert point equals the current index, the item already sits there (e.g. B
            // dropped below A), so no undo action is recorded.
            if (currIndex != -1 && insertIx != currIndex)
            {
                // Removing the dragged item first shifts later indices down by one. Example:
                // [A,B,C,D], A dropped below C gives insertIx 3, then 2, so removing A and
                // inserting at 2 yields [B,C,A,D].
                if (currIndex < insertIx)
                    --insertIx;

                UndoManager.DoUndoableAction("Moved variable", Object, () =>
                {
                    props.RemoveAt(currIndex);
                    props.Insert(insertIx, dropped.BaseProperty);
                    Object.properties = props;
                });
            }
        }

        private void NodeDragGadgetOver(List<GUIBase> _gadgets, float _mx, float _my)
        {
            ObjPropPanel dragged = _gadgets[0] as ObjPropPanel;
            if (dragged == null || dragged == this)
            {
                m_container.DropTargetNode = null;
                return;
            }

            m_container.DropTargetNode = this;
            // The mouse position as a fraction of the panel height; the top half means above.
            // Example: y 100, height 20, mouse at 105 gives 0.25, so above.
            float relY = (WindowManager.MouseY - AbsoluteClipRect.y) / AbsoluteClipRect.h;
            m_container.DropLocationAbove = relY < 0.5f;

            int thisIndex = m_container.GetPanelIndex(this);
            int draggedIndex = m_container.GetPanelIndex(dragged);
            // Next to the dragged panel, the side that would leave it where it is gets replaced by
            // the other side, so the marker always shows a real move.
            if (thisIndex == draggedIndex - 1)
                m_container.DropLocationAbove = true;
            else if (thisIndex == draggedIndex + 1)
                m_container.DropLocationAbove = false;
        }

        public override IEnumerable<InspectorSearchElement> SearchElements
        {
            get
            {
                InspectorSearchElement valueElement = ValueSearchElement;
                if (valueElement != null)
                    return new [] { valueElement };
                // Without a value element there is nothing to search; null is returned, not an
                // empty sequence.
                return null;
            }
        }

        protected override bool UpdateInputGadget()
        {
            bool result = base.UpdateInputGadget();
            // The input gadget is bound to BaseProperty only when the base call returns true.
            if (result)
                m_inputgadget.BindModelObject(BaseProperty);
            return result;
        }

        /// <summary>
        /// Override arguments are ignored; a variable defined on the object has no overrides, so
        /// only the input gadget is refreshed.
        /// </summary>
        public override void Setup(GMOverriddenProperty _overriddenProp, GMOverriddenProperty _instanceOverride)
        {
            UpdateInputGadget();
        }

        private void TrashButtonClicked()
        {
            // Deleting the property and removing it from the list happen in one undoable action.
            UndoManager.DoUndoableAction("Remove variable", Object, () =>
            {
                this.m_baseProperty.Delete();
                Object.properties.Remove(this.m_baseProperty);
                Object.properties = Object.properties;
            });
        }

        private void OpenOptions()
        {
            m_container.ShowOptionsWindow(this);
        }
    }

    /// <summary>
    /// Inherited Property panel
    /// </summary>
    internal class InheritedPropPanel : ObjPropPanelBase
    {
        protected Button                    m_overrideButton;
        protected Label                     m_nameLabel;
        private GMOverriddenProperty        m_ORProperty;
        private GMOverriddenProperty        m_parentOverride;
        protected bool                      m_bOverridden;

        public GMRInstance                  Instance { get; private set; }

        /// <summary>
        /// Assigning this rebinds and restyles at once; Setup and the override/revoke methods write
        /// m_ORProperty directly and restyle themselves.
        /// </summary>
        private GMOverriddenProperty        ORProperty {
            get { return m_ORProperty; }
            set {
                m_ORProperty = value;
                UpdateBinding();
                if (m_ORProperty != null)
                    Overridden();
                else
                    NotOverridden();
            }
        }

        private GMOverriddenProperty ParentOverride {
            get => m_parentOverride;
            set {
                // Rebinds only on a real change.
                if (m_parentOverride == value) return;
                m_parentOverride = value;
                UpdateBinding();
            }
        }

        public override bool Inherited {
            get { return true; } }

        /// <summary>
        /// Object and _inst may both be null, as InstancePropPanel passes; a null Object means the
        /// overrides belong to an instance.
        /// </summary>
        public InheritedPropPanel(GMObjectProperty _prop, GMObject _obj, GMRInstance _inst, IWindowInterface _wi, InspectorObjVarList _container) :
            base(_obj, _wi, _container)
        {
            Instance = _inst;

            Init("Inspector_ObjVarInheritedPanelContent2");

            m_overrideButton    = FindGadget<Button>("override_button");
            m_nameLabel         = FindGadget<Label>("label_name");

            if (m_overrideButton != null)
            {
                m_overrideButton.OnButtonClick.DoEveryTime(OverrideRevokeVariable);
            }

            BaseProperty = _prop;
        }

        public override IEnumerable<InspectorSearchElement> SearchElements
        {
            get
            {
                // The name label is searchable here, unlike ObjPropPanel, because inherited names
                // are shown as plain labels.
                InspectorSearchElement nameElement = new InspectorSearchElement(m_nameLabel, m_nameLabel.Caption);
                InspectorSearchElement valueElement = ValueSearchElement;
                if (valueElement != null)
                    return new [] { nameElement, valueElement };
                return new [] { nameElement };
            }
        }

        public override void Setup(GMOverriddenProperty _overriddenProp, GMOverriddenProperty _instanceOverride)
        {
            // With no Object, _instanceOverride is this panel's own override and _overriddenProp
            // is the parent's. Otherwise an override whose parent is some other object comes from
            // an ancestor, so it becomes the parent override and the own override is null.
            GMOverriddenProperty _parentOverride = null;
            if (Object == null)
            {
                m_ORProperty = _instanceOverride;
                m_parentOverride = _overriddenProp;
            }
            else
            {
                if (_overriddenProp != null && _overriddenProp.parent as GMObject != Object)
                {
                    _parentOverride = _overriddenProp;
                    _overriddenProp = null;
                }
                m_parentOverride = _parentOverride;
                m_ORProperty = _overriddenProp;
            }
            // Fields were written directly, so this call's UpdateBinding picks them up; the
            // styling follows separately.
            UpdateInputGadget();

            if (m_ORProperty != null)
                Overridden();
            else
                NotOverridden();
        }

        protected override bool UpdateInputGadget()
        {
            bool result = base.UpdateInputGadget();
            UpdateBinding();

            if (ORProperty == null)
            {
                m_inputHelper.Revoke();
            }
            else
            {
                m_inputHelper.Override(ORProperty);
            }
            return result;
        }

        /// <summary>
        /// Binds to the own override, else the parent override, else the base property.
        /// </summary>
        private void UpdateBinding()
        {
            BindModelObject(ORProperty ?? (IChangeable)ParentOverride ?? m_baseProperty);
        }

        protected void Overridden()
        {
            m_bOverridden = true;
            // Both Overridden and NotOverridden dereference m_overrideButton and m_nameLabel, so
            // the layout must supply override_button and label_name.
            m_overrideButton.StyleName              = "instance_property_remove_button";
            m_nameLabel.Deactivated                 = false;
            m_nameLabel.StyleName                   = "object_properties_label_overridden";
            if (m_inputHelper != null)
                m_inputHelper.Override(ORProperty);
        }

        protected void NotOverridden()
        {
            m_bOverridden = false;
            m_overrideButton.StyleName              = "instance_property_override_button";
            m_nameLabel.Deactivated                 = true;
            m_nameLabel.StyleName                   = "object_properties_label_not_overridden";
            if (m_inputHelper != null)
                m_inputHelper.Revoke();
        }

        protected virtual void OverrideRevokeVariable()
        {
            if (ORProperty == null)
                OverrideInheritedVariable();
            else
                RevokeInheritedVariable();
        }

        private void OverrideInheritedVariable()
        {
            GMObject baseObj = BasePropertyObject;
            // The undo target is the object, or the instance when there is no object.
            UndoManager.DoUndoableAction("Override inherited variable", Object ?? (object)Instance, () =>
            {
                GMOverriddenProperty newOverride;
                if (Object != null)
                {
                    newOverride = Object.adapter<GMObjectAdapter>().OverrideProperty(BaseProperty, baseObj);
                }
                else
                {
                    // For an instance the defining object is the base property's parent.
                    newOverride = GMObjectAdapter.OverrideInstanceVariableProperty(Instance, BaseProperty, BaseProperty.parent as GMObject);
                }

                if (newOverride != null)
                {
                    // A new override starts from the nearest inherited value: the parent override
                    // if there is one, otherwise the base property.
                    if (ParentOverride != null)
                    {
                        newOverride.value = ParentOverride.value;
                        newOverride.resource = ParentOverride.resource;
                    }
                    else
                    {
                        newOverride.value = BaseProperty.value;
                        newOverride.resource = BaseProperty.resource;
                    }
                    m_ORProperty = newOverride;
                }
            });
        }

        private void RevokeInheritedVariable()
        {
            UndoManager.DoUndoableAction("Revoke inherited variable", Object ?? (object)Instance, () =>
            {
                if (Object != null)
                {
                    ResourceList<GMOverriddenProperty> opList = Object.overriddenProperties;
                    // Delete runs only if the override was actually in the list, and only after
                    // the shortened list is assigned back.
                    if (opList.Remove(ORProperty))
                    {
                        Object.overriddenProperties = opList;
                        ORProperty.Delete();
                    }
                }
                else
                {
                    ResourceList<GMOverriddenProperty> opList = Instance.properties;
                    if (opList.Remove(ORProperty))
                    {
                        Instance.properties = opList;
                        ORProperty.Delete();
                    }
                }
            });
            // Cleared after the undoable action has run.
            m_ORProperty = null;
        }
    }

    /// <summary>
    /// One per selected instance: carries its overrides and the base property, and exposes
    /// PropValue as an inspectable target so one value gadget can edit all instances.
    /// </summary>
    internal class InstPropInfo
    {
        public InspectableAttribute m_attr;
        public GMRInstance          m_inst;
        public InstancePropPanel    m_owner;
        public GMOverriddenProperty m_ORProperty;
        public GMOverriddenProperty m_parentOverride;
        public GMObjectProperty     m_baseProp;

        public InstPropInfo(InstancePropPanel _owner, GMRInstance _inst, GMOverriddenProperty _orProp, GMOverriddenProperty _parentProp, GMObjectProperty _baseProp)
        {
            m_owner = _owner;
            m_inst = _inst;
            m_ORProperty = _orProp;
            m_parentOverride = _parentProp;
            m_baseProp = _baseProp;
            m_attr = new InspectableAttribute();
            m_attr.InvocationTarget = this;
            // Found by name through reflection, so renaming PropValue breaks the binding.
            var prop = typeof(InstPropInfo).GetProperty("PropValue");
            m_attr.AttachedProperty = prop;
        }

        public string PropValue
        {
            get
            {
                // Same fallback as InheritedPropPanel: own override, then parent override, then
                // base value.
                if (m_ORProperty != null)
                    return m_ORProperty.value;
                else if (m_parentOverride != null)
                    return m_parentOverride.value;
                else
                    return m_baseProp.value;
            }
            set
            {
                // OverrideVariable adds overrides for every instance that lacks one, but the new
                // value is written only to this instance's override.
                if (m_ORProperty == null)
                    m_owner.OverrideVariable();
                if (m_ORProperty != null)
                    m_ORProperty.value = value;
            }
        }
    }

    internal class InstancePropPanel : InheritedPropPanel
    {
        private List<GMRInstance>       m_instances;
        private List<InstPropInfo>      m_propInfos;

        /// <summary>
        /// Null object and instance put the base class into instance mode.
        /// </summary>
        public InstancePropPanel(GMObjectProperty _baseprop, List<GMRInstance> _instances, IWindowInterface _wi, InspectorObjVarList _container) : base(_baseprop, null, null, _wi, _container)
        {
            m_instances = _instances;
            m_nameLabel.BindModelObject(_baseprop);
        }

        /// <summary>
        /// Must be called with a non-empty list before the input gadget is updated;
        /// UpdateInputGadget reads m_propInfos[0].
        /// </summary>
        internal void Setup(List<InstPropInfo> infoList)
        {
            m_propInfos = infoList;
            UpdateInputGadget();
        }

        protected override bool UpdateInputGadget()
        {
            bool result = CreateInputGadget();

            // Shown as overridden if any instance has an override.
            if (m_propInfos.Any(_info => _info.m_ORProperty != null))
                Overridden();
            else
                NotOverridden();

            GUIBase valueG = m_inputHelper.ValueGadget;
            m_propInfos.First();
            valueG.AllowInspectableBinding = true;
            // The gadget reads through the first info's attribute, and all infos are set as
            // targets.
            valueG.BindInspectable(m_propInfos[0].m_attr, false);
            valueG.SetInspectableTargets(m_propInfos, true);

            return result;
        }

        protected override void OverrideRevokeVariable()
        {
            var instances = m_propInfos.Select(_info => _info.m_inst).ToList();
            // The whole toggle is one undo step over all instances; m_bOverridden picks the
            // direction.
            UndoManager.DoUndoableAction("OverrideRevokeVariable", instances, () =>
            {
                if (m_bOverridden)
                {
                    RevokeVariable();
                }
                else
                {
                    OverrideVariable();
                }
            });
        }

        internal void OverrideVariable()
        {
            foreach (InstPropInfo info in m_propInfos)
            {
                // Instances that already have an override keep it and its value.
                if (info.m_ORProperty == null)
                {
                    GMOverriddenProperty newOverride = GMObjectAdapter.OverrideInstanceVariableProperty(info.m_inst, info.m_baseProp, info.m_baseProp.parent as GMObject);
                    if (newOverride != null)
                    {
                        if (info.m_parentOverride != null)
                        {
                            newOverride.value = info.m_parentOverride.value;
                            newOverride.resource = info.m_parentOverride.resource;
                        }
                        else
                        {
                            newOverride.value = info.m_baseProp.value;
                            newOverride.resource = info.m_baseProp.resource;
                        }
                        info.m_ORProperty = newOverride;
                    }
                }
            }
            if (!m_bOverridden)
                Overridden();
        }

        internal void RevokeVariable()
        {
            foreach (InstPropInfo info in m_propInfos)
            {
                if (info.m_ORProperty != null)
                {
                    ResourceList<GMOverriddenProperty> opList = info.m_inst.properties;
                    if (opList.Remove(info.m_ORProperty))
                    {
                        info.m_inst.properties = opList;
                        info.m_ORProperty.Delete();
                        info.m_ORProperty = null;
                    }
                }
            }
            if (m_bOverridden)
                NotOverridden();
        }
    }

}
