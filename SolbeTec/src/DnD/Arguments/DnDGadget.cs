using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Constraints;
using SolbeTec.DnD.Definitions;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.DnD.Arguments
{
    public delegate void DnDInputValueChanged<T>(T _oldValue, T _newValue);
    public delegate void DnDInputValueResult<T>(T _value);

    //---------------------------------------------------------------------------
    /// <summary>
    /// Base of the argument gadgets of a DnD node. It holds the argument's value (InputValue):
    /// a new value is checked against every InputConstraints entry; one that a constraint
    /// refuses is first offered back to that constraint to be made acceptable, and if it cannot
    /// be, OnInputValueDeclined is thrown and the old value stays. An accepted change throws
    /// OnInputValueChanged (old, new), OnInputValueAccepted and OnValueChanged (as code).
    /// Subclasses build their contents with ApplyLayout and turn the value into code and back.
    /// </summary>
    public abstract class DnDGadget<T> : GUIBase, IGadget, IDnDArgumentGadget, IInputGadget
    //---------------------------------------------------------------------------
    {
        public WeakEventStruct<DnDInputValueChanged<T>> OnInputValueChanged = new WeakEventStruct<DnDInputValueChanged<T>>();
        public WeakEventStruct<DnDInputValueResult<T>> OnInputValueAccepted = new WeakEventStruct<DnDInputValueResult<T>>();
        public WeakEventStruct<DnDInputValueResult<T>> OnInputValueDeclined = new WeakEventStruct<DnDInputValueResult<T>>();

        private WeakEventStruct<InputValueChanged> m_onValueChanged = new WeakEventStruct<InputValueChanged>();
        private WeakEventStruct<DnDArgumentPropertyChanged> m_onPropertyChanged = new WeakEventStruct<DnDArgumentPropertyChanged>();
        private T m_inputValue;

        public List<IDnDInputConstraint<T>> InputConstraints { get; } = new List<IDnDInputConstraint<T>>();

        public DnDNode Node { get; set; }

        [CSS("tag_name", "name of the argument in the action's code", eCSSMode.Layout)]
        public string TagName { get; set; }

        /// <summary>
        /// TagName with the row suffix of an argument on a repeated row; TagName on a plain row.
        /// </summary>
        public string TagName2 { get => m_tagName2 ?? TagName; set => m_tagName2 = value; }
        private string m_tagName2;

        [CSS("group_index", "DnD GUI gadget group name", eCSSMode.Layout)]
        public int GroupIndex { get; set; }

        [CSS("default_value", "value the argument starts with", eCSSMode.Layout)]
        public virtual T DefaultValue { get; set; }

        public WeakEventStruct<DnDArgumentPropertyChanged> OnPropertyChanged => m_onPropertyChanged;

        //---------------------------------------------------------------------------
        protected DnDGadget()
            : base("dnd_gadget")
        {
        }

        //---------------------------------------------------------------------------
        public virtual T InputValue
        {
            get { return m_inputValue; }
            set
            {
                T newValue = value;
                foreach (var constraint in InputConstraints)
                {
                    if (constraint.CanAcceptInput(newValue))
                        continue;
                    if (!constraint.TryMakeInputAcceptable(newValue, out newValue))
                    {
                        if (OnInputValueDeclined.HasListeners)
                            OnInputValueDeclined.Throw(value);
                        return;
                    }
                }

                T oldValue = m_inputValue;
                if (EqualityComparer<T>.Default.Equals(oldValue, newValue))
                    return;
                m_inputValue = newValue;
                RequireRender = true;

                if (OnInputValueChanged.HasListeners)
                    OnInputValueChanged.Throw(oldValue, newValue);
                if (OnInputValueAccepted.HasListeners)
                    OnInputValueAccepted.Throw(newValue);
                if (m_onValueChanged.HasListeners)
                    m_onValueChanged.Throw(ValueToString());
                // The node hears of value edits through OnPropertyChanged; SetInputValue keeps quiet.
                if (!m_bSettingQuietly && m_onPropertyChanged.HasListeners)
                    m_onPropertyChanged.Throw(this, "InputValue", newValue);
            }
        }

        bool m_bSettingQuietly;

        /// <summary>
        /// Sets the value as InputValue does, but the node is not told (no document to change).
        /// </summary>
        public void SetInputValue(T _value)
        {
            m_bSettingQuietly = true;
            try { InputValue = _value; }
            finally { m_bSettingQuietly = false; }
        }

        //---------------------------------------------------------------------------
        public override bool Deactivated
        {
            get { return base.Deactivated; }
            set
            {
                if (base.Deactivated == value)
                    return;
                base.Deactivated = value;
                DeactivatedChanged(value);
            }
        }

        /// <summary>
        /// Lets a subclass pass the deactivated state on to the gadgets it is built from.
        /// </summary>
        protected virtual void DeactivatedChanged(bool _deactivated)
        {
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Builds the named layout and adds its top gadgets as this gadget's children.
        /// </summary>
        protected List<IGadget> ApplyLayout(string _layoutName)
        {
            List<IGadget> layout = LayoutManager.CreateLayout(_layoutName) ?? new List<IGadget>();
            foreach (IGadget gadget in layout)
            {
                if (gadget is GUIBase g)
                    AddChildGadget(g);
            }
            return layout;
        }

        /// <summary>
        /// Makes this gadget take the size _gadget is given.
        /// </summary>
        protected void AcceptSize(GUIBase _gadget)
        {
            if (_gadget == null)
                return;
            Width = _gadget.Width;
            Height = _gadget.Height;
            MinWidth = _gadget.MinWidth;
            MinHeight = _gadget.MinHeight;
        }

        //---------------------------------------------------------------------------
        public abstract string Name { get; }
        public abstract string Organization { get; }
        public abstract string LocalisedGadgetName { get; }
        public abstract string GetCodeString();
        public abstract void LoadFromCodeString(string _codeString);
        public abstract string SaveSupplementaryInfo();
        public abstract void LoadSupplementaryInfo(string _info);

        /// <summary>
        /// The properties a DnD layout editor may change on this gadget.
        /// </summary>
        public virtual List<PropertyInfo> GetEditableProperties()
        {
            return new List<PropertyInfo> { GetType().GetProperty(nameof(DefaultValue)) };
        }

        public virtual FendaRen.DocumentView GetDocumentView()
        {
            return null;
        }

        public virtual FendaRen.Document GetDocument()
        {
            return GetDocumentView()?.GetDocument();
        }

        //---------------------------------------------------------------------------
        // IInputGadget: the value as its code
        public virtual bool IsLengthyInputOperation => false;
        public bool BlockShiftShortcuts => false;
        public string ValueToString() => GetCodeString();
        public void ValueFromString(string _value) => LoadFromCodeString(_value);
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_onValueChanged;

        //---------------------------------------------------------------------------
        // IGadget
        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        /// <summary>
        /// Saves the gadget's own attributes only; its contents come from its layout.
        /// </summary>
        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.SaveGadget(this, _parentNode, _document);
        }
    }
}
