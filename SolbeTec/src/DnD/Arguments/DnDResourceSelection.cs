/*
 * A drag-and-drop argument gadget for choosing a project resource by name. A resource can be
 * dropped onto a drop panel, typed into a textbox, or picked in the asset explorer opened by a
 * button. Three values are kept in step: InputValue (the name string), the textbox text, and
 * SelectedResource. Changes on either side are pushed to the other under the m_ignoreTextBox guard
 * so the echoed change event is ignored. The selected resource is watched, so a rename updates
 * InputValue, and the choice is written into the bound object property. The value is saved and
 * restored through code strings, supplementary info and XML attributes, and each of these paths
 * resolves the name back to a resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Constraints;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using FendaRen;

namespace SolbeTec.DnD.Arguments
{
    /// <summary>
    /// Gadget used to display a choice of resources to drag around.
    /// </summary>
    public sealed class DnDResourceSelection : DnDGadget<string>, IInspectorSearchable, IInspectorInputGadget
    {
        [CSS(
            "accept_empty",
            "Whether this input accepts no input."
            )]
        public bool AcceptEmpty
        {
            // Stored on the parser constraint that the constructor adds to InputConstraints, so
            // this flag takes part in validating input.
            get => m_parserConstraint.AcceptEmpty;
            set => m_parserConstraint.AcceptEmpty = value;
        }

        private readonly GUIBase m_dragLabel;
        private readonly TextBox m_textBoxName;
        private readonly Button m_buttonFind;
        private ResourceBase m_selectedResource;
        private ResourceDropPanel m_dropPanel;
        private readonly GMLParserConstraint m_parserConstraint = new GMLParserConstraint();
        private readonly Colour m_errorColour = Colour.Red;
        private Colour m_defaultColour = Colour.White;
        /// <summary>
        /// Gadgets disabled while the drop panel is active and re-enabled when it deactivates.
        /// </summary>
        private readonly IList<GUIBase> m_dragDeactivateGadgets = new List<GUIBase>();
        private string m_default;
        /// <summary>
        /// Set while one side is written from the other, so the resulting change event is not fed
        /// back and does not loop.
        /// </summary>
        private bool m_ignoreTextBox;

        /// <summary>
        /// Setting a resource swaps the change watch from the old resource to the new one and
        /// writes it into the bound object. A non-null resource also sets InputValue to its name.
        /// Setting null clears the bound property but leaves InputValue as it is.
        /// </summary>
        public ResourceBase SelectedResource
        {
            get => m_selectedResource;
            set
            {
                // Assigning the same reference again is a no-op, which prevents a second watch
                // subscription.
                if (m_selectedResource == value) return;

                //Stop watching the previous resource.
                if (m_selectedResource != null)
                    m_selectedResource.StopWatchingForChange(ResourceChanged);

                m_selectedResource = value;
                SetResource(value);

                //Watch the new resource.
                if (value != null)
                {
                    value.StartWatchingForChange(ResourceChanged);
                    InputValue = m_selectedResource.name;
                }
            }
        }

        [CSS(
            "allow_add_new",
            "whether to allow creating a new resource through the asset explorer"
        )]
        public bool AllowAddNew { get; set; }

        [CSS(
            "default",
            "the default value"
        ), Obsolete]
        public string Default
        {
            get { return m_default; }
            set
            {
                m_default = value;
                // Also sets DefaultValue, which the load paths fall back to when the value is
                // empty.
                DefaultValue = value;
            }
        }

        private void DropPanel_OnSetResource(List<ResourceBase> _resources)
        {
            // Only the first dropped resource is used, so the list must hold at least one element.
            ResourceBase resource = _resources[0];
            InputValue = resource.name;
            SelectedResource = resource;
        }

        private void DropPanel_ActivatedChange(bool _active)
        {
            // While active, the panel content is white and the drag label is enabled, and the
            // textbox and button are disabled; when inactive, all of this is reversed.
            m_dropPanel.ContentColour = _active ? Colour.White : Colour.NOALPHA_Black;
            m_dragLabel.RequestDisabled = !_active;
            foreach (GUIBase gadget in m_dragDeactivateGadgets)
            {
                gadget.RequestDisabled = _active;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DnDResourceSelection()
        {
            // "noone" is also the value DifferentObjectSelected writes when the selection is
            // cleared.
            DefaultValue = "noone";

            InputConstraints.Add(m_parserConstraint);

            // Apply the layout for this argument type
            IList<IGadget> layout = ApplyLayout("DnD_ResourceSelection");
            
            // Without a layout, the constructor stops here and no event handlers are wired.
            if (layout == null)
                return;
            
            m_dropPanel = layout[0] as ResourceDropPanel;

            m_dragLabel = m_dropPanel.FindGadget<GUIBase>("drag_message");
            m_buttonFind = m_dropPanel.FindGadget<Button>("button");
            m_textBoxName = m_dropPanel.FindGadget<TextBox>("textbox");

            // A missing textbox is logged as critical, and the constructor returns before any
            // handlers are attached.
            if (m_textBoxName == null)
            {
                YYDebug.BreakDebugger();

                //textbox must exist!
                Log.WriteLine(eLog.Critical, "DnD_ResourceSelection has no textbox!");
                return;
            }
            else
                //Keep track of the original color of a text box so that we don't have to override colors from styles.
                m_defaultColour = m_textBoxName.ContentColour;

            if (m_buttonFind != null)
            {
                m_buttonFind.StyleName = "disable_mouse_on_deactivate";
                m_buttonFind.OnButtonClick.DoEveryTime(() =>
                {
                    // Clicks are ignored until project loading is complete.
                    if (IDE.IsProjectLoadingComplete == false)
                    {
                        return;
                    }

                    Window parentWindow = GetParentWindow();
                    // The parent window's owner is passed on when it provides the IDE. AddNone
                    // allows picking "none", which reaches DifferentObjectSelected as null.
                    ResourcesHelper.ShowResourceAssetExplorer(new ResourceListViewParams(parentWindow?.Owner as IProvideIDE, ResourceFilter)
                    {
                        LocalisationCaption = "GMLVisual_Gadget_ResourceSelection_SelectResource",
                        AddNone = true,
                        AddNew = AllowAddNew,
                        FocusParent = m_buttonFind,
                    }, DifferentObjectSelected);
                });
            }

            // Pushes InputValue into the textbox only when the two differ, with the guard set so
            // the textbox change handler skips the echo.
            OnInputValueChanged.DoEveryTime((_old, _new) =>
            {
                if (m_ignoreTextBox)
                    return;

                //resource updated so push that back to our view
                if (InputValue != m_textBoxName.Text)
                {
                    m_ignoreTextBox = true;
                    m_textBoxName.Text = InputValue;
                    m_ignoreTextBox = false;
                }
            });

            //newly Entered values in the textbox must be parsed by the GMLParser
            m_textBoxName.OnTextChanged.DoEveryTime(_value =>
            {
                if (m_ignoreTextBox)
                    return;

                //prevent feedback loop
                if (InputValue != _value)
                {
                    if (IDE.IsProjectLoadingComplete == false)
                        return;

                    // The guard stops the InputValue change handler from writing the same text
                    // back into the textbox.
                    m_ignoreTextBox = true;
                    InputValue = _value;
                    m_ignoreTextBox = false;

                    // The typed name is looked up in the current project. An unknown name yields
                    // null, which clears SelectedResource and the bound property. For example,
                    // typing "a" with no resource named "a" leaves InputValue "a" and no
                    // selection.
                    ResourceBase resource = ProjectInfo.Current.FindResourceByName(InputValue, null);
                    SelectedResource = resource;
                }
            });

            OnInputValueDeclined.DoEveryTime(InputValueDeclined);
            OnInputValueAccepted.DoEveryTime(InputValueAccepted);

            // Makes this gadget take on the size of the drop panel.
            AcceptSize(m_dropPanel);

            m_dragDeactivateGadgets.Add(m_textBoxName);
            m_dragDeactivateGadgets.Add(m_buttonFind);

            // The drag message starts disabled and is enabled only while the drop panel is active.
            m_dragLabel.RequestDisabled = true;

            m_dropPanel.OnActivatedChange.DoEveryTime(DropPanel_ActivatedChange);
            m_dropPanel.OnSetResource.DoEveryTime(DropPanel_OnSetResource);

            m_textBoxName.OnFocus.DoEveryTime(_focus =>
            {
                // GML code completion is switched on while the textbox has focus and off when it
                // loses focus.
                m_textBoxName.EnableCodeCompletion(_focus, "gml");
            });
        }

        protected override void DeactivatedChanged(bool _deactivated)
        {
            if (m_textBoxName != null)
                m_textBoxName.Deactivated = _deactivated;

            if (m_buttonFind != null)
                m_buttonFind.Deactivated = _deactivated;
        }

        /// <summary>
        /// Events from any resource other than the current one are ignored. A change to "name" sets
        /// InputValue, and the InputValue handler then updates the textbox.
        /// </summary>
        private void ResourceChanged(object _sender, string _propertyname)
        {
            if (ReferenceEquals(_sender, m_selectedResource) == false)
                return;

            if (_propertyname == "name")
                InputValue = m_selectedResource.name;
        }

        private void DifferentObjectSelected(ResourceBase _res)
        {
            SelectedResource = _res;
            // A null choice shows "noone" instead of leaving the previous name.
            InputValue = _res == null ? "noone" : _res.name;
        }

        private void SetResource(ResourceBase _res)
        {
            // GMOverriddenProperty is checked first. A bound object of any other type is left
            // untouched.
            var op = BoundObject as GMOverriddenProperty;
            var p = BoundObject as GMObjectProperty;

            if (op != null)
                op.resource = _res;
            else if (p != null)
                p.resource = _res;
        }

        /// <summary>
        /// A resource already stored on the bound property takes priority, even if its name differs
        /// from _name. The name lookup is used only when the bound object is neither property type,
        /// and it yields null when no project is loaded.
        /// </summary>
        private ResourceBase GetResource(string _name)
        {
            var op = BoundObject as GMOverriddenProperty;
            var p = BoundObject as GMObjectProperty;

            if (op != null)
                return op.resource;
            else if (p != null)
            {
                return p.resource;
            }

            return ProjectInfo.Current?.FindResourceByName(_name, null);
        }

        private void InputValueAccepted(string _acceptedvalue)
        {
            if (m_textBoxName == null)
                return;

            m_textBoxName.ContentColour = m_defaultColour;
        }

        private void InputValueDeclined(string _declinedvalue)
        {
            if (m_textBoxName == null)
                return;

            m_textBoxName.ContentColour = m_errorColour;
        }

        /// <summary>
        /// Held by the drop panel and also passed to the asset explorer as its filter.
        /// </summary>
        [CSS(
            "resource_filter",
            "The resource mask to filter the selection with."
            )]
        public Type[] ResourceFilter
        {
            get { return m_dropPanel.ResourceFilter; }
            set { m_dropPanel.ResourceFilter = value; }
        }

        public Type ResourceType
        {
            get => m_dropPanel.ResourceType;
            set => m_dropPanel.ResourceType = value;
        }

        /// <summary>
        /// Exposes the textbox text as the single searchable element for the inspector.
        /// </summary>
        public IEnumerable<InspectorSearchElement> SearchElements
        {
            get
            {
                return new InspectorSearchElement[]
                {
                    new InspectorSearchElement(m_textBoxName, m_textBoxName.Text)
                };
            }
        }

        public override string Name => "DnD_ResourceSelection";
        public override string Organization => "Sample Vendor";
        public override string LocalisedGadgetName { get { return "GMLVisual_Gadget_ResourceSelection"; } }


        public override string GetCodeString()
        {
            return InputValue;
        }

        /// <summary>
        /// Null or empty input falls back to DefaultValue. Otherwise the resource is resolved now
        /// if the project has loaded, or after the layout restore completes if not. A failed lookup
        /// keeps the current selection, and resolution is skipped entirely while node events are
        /// suppressed.
        /// </summary>
        public override void LoadFromCodeString(string _codeString)
        {
            InputValue = _codeString ?? string.Empty;

            if (string.IsNullOrEmpty(InputValue))
            {
                InputValue = DefaultValue;
            }
            else if (DnDNode.SuppressNodeEvents == false)
            {
                if (IDE.IsProjectLoadingComplete)
                {
                    var res = GetResource(InputValue);

                    if (res != null)
                        SelectedResource = res;
                }
                else
                {
                    IDE.OnCompleteLayoutRestoreDo(() =>
                    {
                        var res = GetResource(InputValue);

                        if (res != null)
                            SelectedResource = res;
                    });
                }
            }
        }

        /// <summary>
        /// Stores the selected resource's name, or null when nothing is selected.
        /// </summary>
        public override string SaveSupplementaryInfo()
        {
            if (SelectedResource == null)
                return null;

            return SelectedResource.name;
        }

        public override void LoadSupplementaryInfo(string _info)
        {
            if (string.IsNullOrEmpty(_info) == true)
                return;
            
            // A name that no longer exists in the project is ignored. A found resource sets both
            // the selection and InputValue.
            ResourceBase info = ProjectInfo.Current?.FindResourceByName(_info, null);

            if (info != null)
            {
                DifferentObjectSelected(info);
                return;
            }
        }

        public override List<PropertyInfo> GetEditableProperties()
        {
            var props = base.GetEditableProperties();

            props.Add(GetType().GetProperty("ResourceFilter"));
            return props;
        }

        public override void Load(XmlElement _node)
        {
            base.Load(_node);

            // An empty input_value attribute falls back to DefaultValue. The resource is selected
            // only when the project lookup succeeds, and a missing project counts as a failure.
            if (_node.HasAttribute("input_value"))
            {
                string inputValue = _node.GetAttribute("input_value");

                if (string.IsNullOrEmpty(inputValue))
                    inputValue = DefaultValue;

                InputValue = inputValue;

                if (ProjectInfo.Current?.GetResource(InputValue, string.Empty, false, out ResourceBase resource,
                        false) ?? false)
                {
                    SelectedResource = resource;
                }
            }
            else
                InputValue = DefaultValue;

            if (_node.HasAttribute("resource_filter"))
            {
                string filter = _node.GetAttribute("resource_filter");

                if (string.IsNullOrWhiteSpace(filter) == false)
                {
                    // The filter name is tried as given, then with a "GM" prefix, which reverses
                    // the prefix stripping done by ArrayToGMObjectsString. For example, "Foo"
                    // tries "Foo" and then "GMFoo".
                    var data = SerialiseInfo.GetMetaData(filter);

                    if (data == null)
                        data = SerialiseInfo.GetMetaData("GM" + filter);
                    
                    if (data != null)
                        ResourceFilter = new Type[] {data.type};
                }
            }
        }

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            XmlElement el = base.Save(_parentNode, _document);
            el.SetAttribute("input_value", InputValue);

            if (ResourceFilter != null)
            {
                // Only the first filter type is written, so a filter of several types loads back
                // as one.
                el.SetAttribute("resource_filter", ArrayToGMObjectsString(ResourceFilter));
            }

            el.SetAttribute("default_value", DefaultValue);

            el.SetAttribute("allow_add_new", AllowAddNew.ToString());
            return el;
        }

        /// <summary>
        /// Drops the first two characters of each type name and returns only the first result. A
        /// type named "GMFoo" gives "Foo", and an empty array gives "".
        /// </summary>
        public static string ArrayToGMObjectsString(Type[] types)
        {
            var resourceNames = types.Select(type => type.Name.Substring(2));

            return resourceNames.FirstOrDefault() ?? "";
        }
    
        public override bool IsLengthyInputOperation => false;   // This is referring to text box contents, not the input values to the arguments
        public bool HookOnValueChanged => true;

        public eInspectorCoalesceState CurrentState { get; set; }
        
        /// <summary>
        /// Stores the state, requests a redraw and forwards the state to the textbox.
        /// </summary>
        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            CurrentState = _state;
            RequireRender = true;
            m_textBoxName.ChangeInspectorState(_state);
        }

        public override DocumentView GetDocumentView()
        {
            return m_textBoxName.m_docView;
        }

        public override void Destroy()
        {
            base.Destroy();

            // Removes the change watch so the resource no longer calls back into a destroyed
            // gadget.
            if (m_selectedResource != null)
                m_selectedResource.StopWatchingForChange(ResourceChanged);
        }
    }
}
