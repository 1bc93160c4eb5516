/*
 * Toggle button whose active state follows a property on its bound model object: once bound, it
 * looks up the public property named by ParentProperty through reflection. It deactivates itself
 * while that property reads null. It re-checks whenever the object, or the resource behind a
 * ResourceAdapter, reports a change to that property. BindModelObject finds the property and
 * subscribes, UnbindModelObject unsubscribes before the base unbind, and Save writes the property
 * name back as the parent_property attribute.
 */
using System.Reflection;
using System.Xml;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public class RoomEditor_InheritButton : ToggleButton
    {
        /// <summary>
        /// Name of the property read by reflection on the bound object; Save writes it out again as
        /// the parent_property attribute.
        /// </summary>
        [CSS("parent_property", "Style applied to button when it is pressed", eCSSMode.attribute)]
        public string ParentProperty { get; set; }

        private PropertyInfo m_parentProperty;

        public override void BindModelObject(IChangeable _obj)
        {
            // Binding the same object again skips the lookup and subscription, so the change
            // handler is never registered twice for one object.
            if (BoundObject != _obj)
            {
                base.BindModelObject(_obj);

                if (BoundObject != null && ParentProperty != null)
                {
                    // The DeclaredOnly lookup takes a property declared on the object's own type
                    // first; only if none exists does the second lookup search inherited public
                    // members too.
                    m_parentProperty = _obj.GetType().GetProperty(ParentProperty, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);

                    if (m_parentProperty == null)
                        m_parentProperty = _obj.GetType().GetProperty(ParentProperty);

                    if (m_parentProperty != null)
                    {
                        (_obj).StartWatchingForChange(InheritButton_OnChanged);
                        UpdateActiveState();
                    }
                    else
                        Deactivated = true;
                }
            }
            else
                base.BindModelObject(_obj);
        }

        public override void UnbindModelObject()
        {
            if (m_parentProperty != null)
            {
                // Unsubscribing only when m_parentProperty is set matches BindModelObject, which
                // subscribes only when the property was found.
                BoundObject.StopWatchingForChange(InheritButton_OnChanged);
                m_parentProperty = null;
            }

            base.UnbindModelObject();
        }

        private void UpdateActiveState()
        {
            if (m_parentProperty != null)
            {
                // The getter runs on the bound object when it declares the property, on the
                // resource behind a ResourceAdapter, or on the object as a ResourceBase; in any
                // other case Deactivated keeps its value.
                if (BoundObject.GetType() == m_parentProperty.DeclaringType)
                    Deactivated = m_parentProperty.GetMethod.Invoke(BoundObject, null) == null;
                else if (typeof(ResourceAdapter).IsAssignableFrom(BoundObject.GetType()))
                    Deactivated = m_parentProperty.GetMethod.Invoke((BoundObject as ResourceAdapter).id.resource, null) == null;
                else if (typeof(ResourceBase).IsAssignableFrom(BoundObject.GetType()))
                    Deactivated = m_parentProperty.GetMethod.Invoke(BoundObject as ResourceBase, null) == null;

                // After the active state is updated, the displayed toggle state is refreshed from
                // the base class's bound property, if one is set.
                if (m_bindProperty != null)
                    SetFromBoundProperty(m_bindProperty.GetMethod.Invoke(BoundObject, null));
            }
        }

        private void InheritButton_OnChanged(object _sender, string _property)
        {
            // Accepts changes from the same objects UpdateActiveState reads: the bound object
            // itself or the resource a ResourceAdapter points to.
            if (BoundObject == _sender || (BoundObject as ResourceAdapter)?.id.resource == _sender)
            {
                if (_property == ParentProperty)
                    UpdateActiveState();
            }
        }

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement newnode = base.Save(_parentNode, _parentDocument);
            newnode.SetAttribute("parent_property", ParentProperty);
            return newnode;
        }
    }
}
