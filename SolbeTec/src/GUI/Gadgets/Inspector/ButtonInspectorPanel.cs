/*
 * A button that runs a method reached through an inspector binding. Binding subscribes the click
 * handler, and for a plain method it caches the attached MethodInfo right away. For a delegate
 * member, the delegate is read later in SetFromInspectableProperty, and only when there is exactly
 * one invocation target. A click invokes the cached delegate or method and then refreshes the
 * inspector, while the button stays deactivated whenever no method could be resolved.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class ButtonInspectorPanel : Button, IInspectorRootGadget
    {
        public bool IsExpanded { get; set; } = true;

        public ButtonInspectorPanel()
        {
            // Set the style to use in render
            StyleName = "button_inspector_panel";
        }

        #region 

        // Bind and unbind

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // Rebinding the same inspectable returns early, which also keeps the click handler
            // from being subscribed a second time.
            if (BoundInspectable == _inspectable)
            {
                return;
            }

            base.BindInspectable(_inspectable, _recurse);

            // When no inspectable ends up bound, there is nothing to wire to the click.
            if (BoundInspectable == null)
            {
                return;
            }

            OnButtonClick.DoEveryTime(InvokeInspectableMethod);
            // A plain method is resolved once here; a delegate member is read per target from
            // SetFromInspectableProperty, because its value comes from BoundInspectable.GetValue
            // on that target.
            if(BoundInspectable.IsDelegate == false)
            {
                _method = BoundInspectable.AttachedMethod;
                Deactivated = _method == null;
            }
        }

        public override void UnbindInspectable()
        {

            base.UnbindInspectable();

            if (AllowInspectableBinding)
            {
                OnButtonClick.Remove(InvokeInspectableMethod);
                Deactivated = true;
            }
        }

        protected override bool ShouldUpdateFromBoundInspectable()
        {
            return true;
        }

        /// <summary>
        /// A value that is not a delegate, or is null, yields a null Method, so it counts as
        /// different whenever a method is cached.
        /// </summary>
        protected override bool InspectableDiffersFromCurrent(object _value)
        {
            return _method != (_value as Delegate)?.Method;
        }

        MethodInfo _method;
        Delegate _delegate;
        protected override void SetFromInspectableProperty(object _value)
        {
            base.SetFromInspectableProperty(_value);
            if (BoundInspectable.IsDelegate)
            {
                // With zero targets or several, there is no single delegate to call, so the button
                // is disabled instead of picking one.
                if (InspectableInvocationTargets.Count != 1)
                {
                    Deactivated = true;
                }
                else
                {
                    var action = (Delegate)BoundInspectable.GetValue(InspectableInvocationTargets[0]);
                    _delegate = action;
                    _method = action?.Method;
                    Deactivated = _method == null;
                }
            }
        }

        /// <summary>
        /// Both paths pass no arguments, so the attached method or delegate must take no parameters
        /// or reflection will throw.
        /// </summary>
        void InvokeInspectableMethod()
        {
            if (BoundInspectable.IsDelegate)
                _delegate?.DynamicInvoke();
            else
                _method?.Invoke(BoundInspectable.InvocationTarget, null);
            // The refresh runs after the call so that values changed by the invoked method are
            // shown.
            InspectorManager.UpdateInspector();
        }
        #endregion

        #region 
        public void SetNameAndTooltip(string _name, string _tooltip)
        {
            // A null or empty name clears the label instead of being pretty-printed.
            if (string.IsNullOrEmpty(_name))
                Label = string.Empty;
            else
                Label = InspectorHelper.PrettyPrint(_name);

            ToolTipCaption = _tooltip;
        }
        public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
        {
            LocalisedLabel = _name;
            LocalisationArguments = _args;
            ToolTipLocalisationCaption = _tooltip;
        }
        public bool IsNameGadget(GUIBase _gadget)
        {
            return _gadget == this;
        }
        #endregion Name Gadget Functions
    }
}
