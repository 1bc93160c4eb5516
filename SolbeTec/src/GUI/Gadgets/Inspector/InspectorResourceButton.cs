/*
 * Edits a resource-valued inspector property through a resource picker whose icon and button come
 * from the gadget's layout. Once the layout exists, ThisLayoutCreated finds the icon and the
 * ResourceButton and routes picks to OnResourceSelected. That method stores the resource in
 * m_resId, redraws the icon and label and raises OnValueChanged. The inspector then writes m_resId
 * to the bound property through ApplyToBoundInspectable, while SetFromInspectableProperty feeds
 * property values back into m_resId. ChangeInspectorState shows placeholder captions and the
 * type's default icon when the inspected values differ or cannot be shown.
 */
using System.Collections.Immutable;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class InspectorResourceButton : GUIBase, IGadget, IInputGadget, IInspectorInputGadget
    {
        public InspectorResourceButton()
        {
            AllowInspectableBinding = true;
            StyleName = "inspector_resource_button";
            // The child gadgets exist only once the layout has been created, so they are looked up
            // then rather than in the constructor.
            OnLayoutCreated.DoOnce(ThisLayoutCreated);
        }

        private void ThisLayoutCreated()
        {
            m_icon = FindGadget<Image>("resource_icon");
            m_resourceButton = FindGadget<ResourceButton>("resource_button");
            if (m_resourceButton != null)
            {
                m_resourceButton.HasDefault = false;
                m_resourceButton.SelectResourceDelegate = OnResourceSelected;
            }
        }

        private void OnResourceSelected(ResourceBase _resId)
        {
            m_resId = _resId;
            SetImageAndLabel(_resId);
            // Raised with a null string because this gadget carries its value in m_resId, not as
            // text.
            OnValueChanged.Throw((string)null);
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // Limits the picker to the bound property's type name. This uses m_resourceButton, so
            // binding must happen after the layout is created.
            string targTypeName = _inspectable.GetTargetType().Name;
            m_resourceButton.ResourceTypeName = targTypeName;

            base.BindInspectable(_inspectable, _recurse);
        }

        protected override void SetFromInspectableProperty(object _value)
        {
            ResourceBase id = _value as ResourceBase;
            m_resId = id;
            SetImageAndLabel(id);
        }

        /// <summary>
        /// With a null resource nothing changes, and the previous icon and label stay.
        /// _defaultImage shows the icon registered for the resource's type, preferring its font
        /// icon over its icon path. _caption replaces the resource name as the label.
        /// </summary>
        private void SetImageAndLabel(ResourceBase res, bool _defaultImage = false, string _caption = null)
        {
            if (res != null)
            {
                if (!_defaultImage)
                {
                    m_icon.FontImagePath = ResourcesHelper.GetResourceIcon(res);
                }
                else
                {
                    IDEAssetData assetIconData = IDEAssetData.GetData(res.GetType().Name);

                    if (assetIconData != null)
                    {
                        m_icon.FontImagePath = assetIconData.fontIcon ?? assetIconData.iconPath;
                    }
                }
                    
                if (_caption == null)
                {
                    m_resourceButton.Label = res.name;
                }
                else
                {
                    m_resourceButton.Label = _caption;
                }
            }
        }

        protected override object ApplyToBoundInspectable(object _newvalue = null)
        {
            // A null argument keeps the current m_resId, while a non-null value that is not a
            // ResourceBase becomes null through the cast.
            if (_newvalue != null)
            {
                m_resId = _newvalue as ResourceBase;
            }

            return ApplyToBoundInspectableTyped(m_resId);
        }

        protected override bool InspectableDiffersFromCurrent(object _value)
        {
            // Compares references: the held resource object against the property value.
            return m_resId != _value;
        }

        #region IInputGadget properties

        public bool IsLengthyInputOperation
        {
            get { return false; }
        }

        public bool BlockShiftShortcuts
        {
            get { return false; }
        }

        // helpers for getting/setting values 
        public string ValueToString()
        {
            // The value travels through m_resId and the bound inspectable rather than as text, so
            // there is no string form.
            return null;
        }

        public void ValueFromString(string _value)
        {

        }

        #endregion

        #region IInspectorInputGadget properties

        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            // Returned by reference so callers subscribe to, and raise, the stored field itself.
            get { return ref m_backing_OnValueChanged; }
        }

        public bool HookOnValueChanged
        {
            get { return true;}
        }

        /// <summary>
        /// The current state of the input gadget, in terms of inspector support
        /// </summary>
        public eInspectorCoalesceState CurrentState { get; protected set; }

        /// <summary>
        /// Changes the visual/behvaioural representation of the gadget based on whether or not it has multiple inspected values and how they compare
        /// </summary>
        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            CurrentState = _state;

            ResourceButton button = m_resourceButton;
            ResourceBase resource = m_resId;

            // Error and Disallowed also deactivate the button. Error, Differing and Disallowed
            // show the type's default icon with a placeholder caption, and Identical restores the
            // resource's own icon and name. When m_resId is null, none of the cases changes the
            // icon or label.
            switch (_state)
            {
                case eInspectorCoalesceState.Error:
                    button.Deactivated = true;
                    button.ToolTipLocalisationCaption = "InspectorGadget_Coalescing_Error_Tooltip";
                    SetImageAndLabel(resource, true, "???");

                    break;
                case eInspectorCoalesceState.Identical:
                    button.Deactivated = false;
                    button.ToolTipLocalisationCaption = null;
                    SetImageAndLabel(resource);

                    break;
                case eInspectorCoalesceState.Differing:
                    button.Deactivated = false;
                    button.ToolTipLocalisationCaption = "InspectorGadget_Coalescing_Differ_Tooltip";
                    SetImageAndLabel(resource, true, "-");

                    break;
                case eInspectorCoalesceState.Disallowed:
                    button.Deactivated = true;
                    button.ToolTipLocalisationCaption = "InspectorGadget_Coalescing_Disallowed_Tooltip";
                    SetImageAndLabel(resource, true, "-");
                    break;
            }
        }

        #endregion

        #region GUI interface methods
        public void Load(XmlElement _node)
        {
            // Loading, layering and saving are all handed to LayoutManager's basic handling.
            LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.SaveGadget(this, _parentNode, _document);
        }
        #endregion

        //~~~~~~~~~~~~~~~~~~~~~~~~~~~
        // Private members
        //~~~~~~~~~~~~~~~~~~~~~~~~~~~

        private Image m_icon;
        private ResourceButton m_resourceButton;
        /// <summary>
        /// Resource currently shown; it is set by picks, by the bound property and by
        /// ApplyToBoundInspectable.
        /// </summary>
        private ResourceBase m_resId;
        
        #region Members
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        #endregion
    }
}
