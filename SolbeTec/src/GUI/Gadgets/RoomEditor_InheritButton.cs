/*
 * Provides a toggle button that is deactivated whenever a named property of its bound model
 * object, or of the resource behind a ResourceAdapter, reads as null. On binding, the property is
 * resolved by reflection and the button subscribes to change notifications. Each change to that
 * property re-evaluates the state and resyncs the toggle from its bound property. Unbinding drops
 * the subscription, and saving adds the property name as an attribute.
 */
using System.Reflection;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SemVersion = Semver.SemVersion;

namespace SolbeTec.GUI.Gadgets
{
    public class RoomEditor_InheritButton : ToggleButton
    {
        [CSS("parent_property", "Style applied to button when it is pressed")]
        public string ParentProperty { get; set; }

        private PropertyInfo m_parentProperty;
        public override void BindModelObject(IChangeable _obj)
        {
            // Rebinding the same object only calls the base binding; the property is not resolved
            // again.
            if (BoundObject != _obj)
            {
                base.BindModelObject(_obj);
                if (BoundObject != null && ParentProperty != null)
                {
                    // Searching only the concrete type's own members first picks the nearest
                    // declaration. Type.GetProperty by name alone throws AmbiguousMatchException
                    // when a hiding property makes the name appear more than once.
                    m_parentProperty = _obj.GetType().GetProperty(ParentProperty, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (m_parentProperty == null)
                    {
                        m_parentProperty =
                            _obj.GetType().GetProperty(ParentProperty);
                    }
                    if (m_parentProperty != null)
                    {
                        _obj.StartWatchingForChange(InheritButton_OnChanged);
                        UpdateActiveState();
                    }
                    else
                    {
                        // If the property name is not found, the button stays deactivated and no
                        // change watch is started.
                        Deactivated = true;
                    }
                }
            }
            else
            {
                base.BindModelObject(_obj);
            }
        }

        public override void UnbindModelObject()
        {
            // The watch is stopped while BoundObject still refers to the watched object, before
            // the base unbind runs.
            if (m_parentProperty != null)
            {
                m_parentProperty = null;
                BoundObject.StopWatchingForChange(InheritButton_OnChanged);
            }
            base.UnbindModelObject();
        }

        private void UpdateActiveState()
        {
            if (m_parentProperty != null)
            {
                // An exact type match is required. When the property was found on a base type,
                // DeclaringType is that base type, so the adapter or resource branches below
                // decide instead. If no branch matches, Deactivated keeps its previous value.
                if (BoundObject.GetType() == m_parentProperty.DeclaringType)
                {
                    Deactivated = m_parentProperty.GetMethod.Invoke(BoundObject, null) == null;
                }
                else if (typeof (ResourceAdapter).IsAssignableFrom(BoundObject.GetType()))
                {
                    Deactivated = m_parentProperty.GetMethod.Invoke((BoundObject as ResourceAdapter).Resource, null) == null;
                }
                else if (typeof(ResourceBase).IsAssignableFrom(BoundObject.GetType()))
                {
                    Deactivated = m_parentProperty.GetMethod.Invoke((BoundObject as ResourceBase), null) == null;
                }

                if (m_bindProperty != null)
                {
                    SetFromBoundProperty(m_bindProperty.GetMethod.Invoke(BoundObject, null));
                }
            }
        }

        private void InheritButton_OnChanged(object _sender, string _property)
        {
            // Notifications from either the bound object or an adapter's underlying resource are
            // accepted, because the property may be read from either.
            if (BoundObject == _sender ||
                (BoundObject as ResourceAdapter)?.Resource == _sender)
            {
                if (_property == ParentProperty)
                {
                    UpdateActiveState();
                }
            }
        }

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement node = base.Save(_parentNode, _parentDocument);
            node.SetAttribute("parent_property", ParentProperty);
            return node;
        }
    }
}
