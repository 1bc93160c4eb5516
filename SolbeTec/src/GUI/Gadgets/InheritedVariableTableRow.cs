/*
 * Table row that shows one variable inherited from a parent object, on a child object or a room
 * instance, and lets the user override or revoke it. Three references drive it: the inherited
 * definition, an override passed in by the caller, and the owner's own override. Binding prefers
 * them in reverse order. CreateNew builds the layout, sets them, then calls UpdateInputGadget to
 * build a typed input. The override and revoke buttons run undoable actions that add or remove the
 * owner's override and then set Property, which switches labels and input between the two looks.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Resources.ObjectPropertyHelper;
using SolbeTec.Core.Utils;

using System.Collections.Generic;
using System;

namespace SolbeTec.GUI.Gadgets
{
    public class InheritedVariableTableRow : TableRow
    {
        public IWindowInterface WinInterface { get; set; }
        public GMObject Object { get; set; }
        public GMRInstance Instance { get; set; }
        /// <summary>
        /// The definition from the parent object. Setting it moves the varType watcher from the old
        /// value to the new one, rebinds, and passes the defining object's name to the inheritance
        /// image tooltip.
        /// </summary>
        public GMObjectProperty InheritedProperty
        {
            get
            {
                return m_inheritedProperty;
            }

            set
            {
                // An unchanged value returns early, so the watcher is not removed and re-added.
                if (m_inheritedProperty == value)
                {
                    return;
                }
                if (m_inheritedProperty != null)
                {
                    m_inheritedProperty.StopWatchingForChange(InheritedPropertyChanged);
                }
                m_inheritedProperty = value;
                if (m_inheritedProperty != null)
                {
                    UpdateBinding();
                    m_inheritedProperty.StartWatchingForChange(InheritedPropertyChanged);
                    if (m_inheritanceImage != null)
                    {
                        GMObject source = value.parent as GMObject;
                        m_inheritanceImage.ToolTipLocalisationArguments = new string[] { source.name };
                    }
                }
            }
        }
        /// <summary>
        /// Used when Property is null: the row binds to it instead of the inherited definition, and
        /// a new override copies its value and resource.
        /// </summary>
        public GMOverriddenProperty ParentOverride
        {
            get
            {
                return m_parentOverride;
            }
            set
            {
                if (m_parentOverride == value)
                {
                    return;
                }
                m_parentOverride = value;
                UpdateBinding();
            }
        }
        /// <summary>
        /// The owner's own override, or null when the variable is only inherited. Each set rebinds
        /// and applies the matching look, even for an unchanged value. Those looks expect the
        /// buttons and name label that Callback_LayoutCreated finds.
        /// </summary>
        public GMOverriddenProperty Property
        {
            get
            {
                return m_property;
            }
            set
            {
                m_property = value;
                UpdateBinding();
                if (m_property != null)
                {
                    Overridden();
                }
                else
                {
                    NotOverridden();
                }
            }
        }

        public InheritedVariableTableRow() : base()
        {
            HandleMouseEvents = false;

            // Child gadgets exist only after the layout is built, so lookups and wiring wait for
            // that callback, and DoOnce runs it a single time.
            OnLayoutCreated.DoOnce(Callback_LayoutCreated);
        }

        private void Callback_LayoutCreated()
        {
            m_comboType = FindGadget<ComboBox>("combo_type");
            m_contentPanel = FindGadget("content_panel");
            m_override = FindGadget<Button>("btn_override");
            m_revoke = FindGadget<Button>("btn_revoke_override");
            m_inheritanceImage = FindGadget("inherited_tooltip");
            m_nameLabel = FindGadget<SolbeTec.GUI.Gadgets.Label>("label_name");
            m_typeLabel = FindGadget<SolbeTec.GUI.Gadgets.Label>("label_type");

            if (m_comboType != null)
            {
                // Fills the type combo with every eObjectPropertyType member.
                m_comboType.SelectionListBox.AddEnumList(typeof(eObjectPropertyType));
            }
            if (m_override != null)
            {
                m_override.OnButtonClick.DoEveryTime(OverrideInheritedVariable);
            }
            if (m_revoke != null)
            {
                m_revoke.OnButtonClick.DoEveryTime(RevokeInheritedVariable);
            }
        }

        private void InheritedPropertyChanged(object _sender, string _propertyname)
        {
            // Only a type change matters here, because the input gadget is chosen by varType.
            if (_propertyname == "varType")
            {
                UpdateInputGadget();
            }
        }

        private void UpdateBinding()
        {
            // Priority is own override, then parent override, then inherited definition; with
            // Property null and ParentOverride set, the row shows the parent's overridden value.
            // The type combo always follows the inherited definition.
            BindModelObject(Property ?? ParentOverride ?? (IChangeable)m_inheritedProperty);
            if (m_comboType != null)
            {
                m_comboType.BindModelObject(InheritedProperty);
            }
        }

        /// <summary>
        /// Rebuilds the input only when the inherited varType differs from the last built type.
        /// m_currentVarType starts at None, so a first call with any other type builds one. The
        /// helper is then set up against the inherited definition and put into revoked or
        /// overridden mode.
        /// </summary>
        public void UpdateInputGadget()
        {
            if (m_currentVarType != InheritedProperty.varType)
            {
                if (m_inputgadget != null)
                {
                    // The old gadget is detached and destroyed before the new one is appended at
                    // the end of the content panel.
                    m_inputgadget.RemoveFromParent();
                    m_inputgadget.Destroy();
                }
                m_currentVarType = InheritedProperty.varType;
                m_inputgadget = ObjectPropertyHelper.CreateInputByType(WinInterface, m_currentVarType, out m_inputHelper);
                m_contentPanel.AddChildGadget(m_inputgadget, -1);
            }
            m_inputHelper.Setup(WinInterface, m_inputgadget, InheritedProperty);
            UpdateBinding();
            if (m_property == null)
            {
                m_inputHelper.Revoke();
            }
            else
            {
                m_inputHelper.Override(Property);
            }
        }

        /// <summary>
        /// Overridden look: revoke enabled, override disabled, labels active in the overridden
        /// style, and the helper given the override once it exists.
        /// </summary>
        private void Overridden()
        {
            m_revoke.RequestDisabled = false;
            m_override.RequestDisabled = true;
            m_nameLabel.Deactivated = false;
            if (m_typeLabel != null)
            {
                m_typeLabel.Deactivated = false;
            }
            m_nameLabel.StyleName = "object_properties_label_overridden";
            if (m_typeLabel != null)
            {
                m_typeLabel.StyleName = "object_properties_label_overridden";
            }
            if (m_inheritanceImage != null)
            {
                m_inheritanceImage.StyleName = "instance_variable_inherited_image_overridden";
            }
            if (m_inputHelper != null)
            {
                m_inputHelper.Override(Property);
            }
        }

        /// <summary>
        /// Inverse of Overridden: labels are greyed in the not-overridden style and the helper, if
        /// built, is revoked.
        /// </summary>
        private void NotOverridden()
        {
            m_revoke.RequestDisabled = true;
            m_override.RequestDisabled = false;
            m_nameLabel.Deactivated = true;
            if (m_typeLabel != null)
            {
                m_typeLabel.Deactivated = true;
            }
            m_nameLabel.StyleName = "object_properties_label_not_overridden";
            if (m_typeLabel != null)
            {
                m_typeLabel.StyleName = "object_properties_label_not_overridden";
            }
            if (m_inheritanceImage != null)
            {
                m_inheritanceImage.StyleName = "instance_variable_inherited_image";
            }
            if (m_inputHelper != null)
            {
                m_inputHelper.Revoke();
            }
        }

        private void OverrideInheritedVariable()
        {
            // Does nothing while an override already exists.
            if (Property == null)
            {
                ObjectVariablesWindow.IgnoreNextEventFromThisObject = true;
                // The undo label reads "inherited" for an object and "instance" for a room
                // instance; the undo target is the object, or the instance when there is no
                // object.
                UndoManager.DoUndoableAction("Override " + (Object != null ? "inherited" : "instance") + " variable",
                    (object)Object ?? Instance,
                    new System.Action(() =>
                    {
                        // An object override goes through the object's adapter, an instance
                        // override through the static helper. Both receive the object that defines
                        // the variable.
                        GMOverriddenProperty prop = Object != null ?
                                              Object.adapter<GMObjectAdapter>().OverrideProperty(InheritedProperty, InheritedProperty.parent as GMObject) :
                                              GMObjectAdapter.OverrideInstanceVariableProperty(Instance, InheritedProperty, InheritedProperty.parent as GMObject);
                        if (prop != null)
                        {
                            // The start value comes from the parent override when present,
                            // otherwise from the inherited definition. The bound value therefore
                            // stays the same when the row switches to the new override.
                            if (ParentOverride != null)
                            {
                                prop.value = ParentOverride.value;
                                prop.resource = ParentOverride.resource;
                            }
                            else
                            {
                                prop.value = InheritedProperty.value;
                                prop.resource = InheritedProperty.resource;
                            }
                            // Setting Property rebinds the row and switches it to the overridden
                            // look.
                            Property = prop;
                            ObjectVariablesWindow.IgnoreNextEventFromThisObject = false;
                        }
                    }),
                    null
                );
            }
        }

        private void RevokeInheritedVariable()
        {
            // Revoking is only valid while an override exists; otherwise it asserts and stops.
            if (Property == null)
            {
                YYDebug.Assert(false, "This method has been called at the wrong time");
                return;
            }
            UndoManager.DoUndoableAction("Revoke variable override",
                (object)Object ?? Instance,
                new System.Action(() =>
                {
                    ObjectVariablesWindow.IgnoreNextEventFromThisObject = true;
                    if (Object != null)
                    {
                        // The owner's list is written back, and the override deleted, only when
                        // the override was actually in the list.
                        ResourceList<GMOverriddenProperty> props = Object.overriddenProperties;
                        if (props.Remove(Property))
                        {
                            Object.overriddenProperties = props;
                            Property.Delete();
                        }
                    }
                    else
                    {
                        ResourceList<GMOverriddenProperty> props = Instance.properties;
                        if (props.Remove(Property))
                        {
                            Instance.properties = props;
                            Property.Delete();
                        }
                    }
                    // Cleared even when the override was not found, returning the row to the
                    // not-overridden look.
                    Property = null;
                    ObjectVariablesWindow.IgnoreNextEventFromThisObject = false;
                }),
                null
            );
        }

        /// <summary>
        /// Removes the watcher so the inherited definition stops calling into a destroyed row.
        /// </summary>
        public override void Destroy()
        {
            if (m_inheritedProperty != null)
            {
                m_inheritedProperty.StopWatchingForChange(InheritedPropertyChanged);
            }

            base.Destroy();
        }


        /// <summary>
        /// The layout must yield exactly one gadget of this type; otherwise this breaks into the
        /// debugger, logs and returns null. WinInterface must be set before UpdateInputGadget,
        /// which uses it together with InheritedProperty to build the input.
        /// </summary>
        public static InheritedVariableTableRow CreateNew(string _layout, IWindowInterface _interface, GMObject _object, GMRInstance _instance,
                                                GMOverriddenProperty _property, GMObjectProperty _inheritedProperty, GMOverriddenProperty _parentOverride)
        {
            IList<IGadget> rows = _interface.CreateLayout(_layout);
            if (rows == null || rows.Count != 1)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Failed to create layout ObjectEditor_PropertyTableRow");
                return null;
            }
            InheritedVariableTableRow retval = rows[0] as InheritedVariableTableRow;
            if (retval == null)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "No VariableTableRow in layout ObjectEditor_PropertyTableRow");
                return null;
            }
            retval.WinInterface = _interface;
            retval.Object = _object;
            retval.Instance = _instance;
            retval.InheritedProperty = _inheritedProperty;
            retval.ParentOverride = _parentOverride;
            retval.Property = _property;

            // Builds the input and sets the helper's mode; the Property setter skipped the helper
            // because it was still null then.
            retval.UpdateInputGadget();

            return retval;
        }

        /// <summary>
        /// Type of the input gadget currently built; None means none yet.
        /// </summary>
        private eObjectPropertyType m_currentVarType = eObjectPropertyType.None;
        private Label       m_nameLabel       = null;
        private Label       m_typeLabel       = null;
        private Button      m_override        = null;
        private Button      m_revoke          = null;
        private GUIBase      m_contentPanel;
        private GUIBase      m_inputgadget     = null;
        private ComboBox    m_comboType       = null;
        private GUIBase      m_inheritanceImage= null;
        private GMOverriddenProperty    m_property        = null;
        private GMObjectProperty        m_inheritedProperty = null;
        /// <summary>
        /// Created with the input gadget and replaced whenever the gadget is rebuilt.
        /// </summary>
        private IVariableHelper m_inputHelper = null;
        private GMOverriddenProperty m_parentOverride = null;
    }
}
