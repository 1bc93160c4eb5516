/*
 * Provides a collapsible inspector section for a property whose value is itself an object. It
 * generates a child layout for that object inside m_contentStack. Incoming values arrive through
 * SetFromInspectableProperty or SetObjectValue. They are always recorded in m_targetValue but
 * applied only while the panel is expanded. Expanding replays the recorded value. The layout is
 * regenerated only when the value's runtime type changes; a value of the same type just retargets
 * the existing child gadgets. With several targets, SetInspectableTargets reads the bound property
 * from each one and passes the non-null values down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class ObjectInspectorPanel : CollapsibleInspectorPanel, IInspectorInputGadget, IInputGadget, IInspectorIdentifierName
    {
        #region Properties

        public object CurrentValue => m_currentValue;
        public Type CurrentType => m_currentType;
        public StackPanel ContentStack => m_contentStack;

        /// <summary>
        /// When set, UpdateLayout deactivates this panel and every gadget in the generated layout.
        /// </summary>
        [CSS("read_only")]
        public bool IsReadOnly { get; set; }

        #endregion Properties

        #region Member Variables
        /// <summary>
        /// The value the layout currently shows. It is only updated while the panel is expanded.
        /// </summary>
        private object m_currentValue;
        /// <summary>
        /// The latest value received, even while collapsed. Expanding applies it.
        /// </summary>
        private object m_targetValue;
        private Type m_currentType;
        #endregion Member Variables

        #region Properties - IInspectorIdentifierName

        /// <summary>
        /// Returns null unless the target value itself implements IInspectorIdentifierName.
        /// </summary>
        public override string Identifier => (m_targetValue as IInspectorIdentifierName)?.Identifier;

        #endregion Properties - IInspectorIdentifierName

        private SolbeTec.Inspector.IInspectorModule m_ownerInspector;
        /// <summary>
        /// Looked up lazily. A null result is not cached, so the lookup runs again on the next
        /// access.
        /// </summary>
        private SolbeTec.Inspector.IInspectorModule OwnerInspector
        {
            get
            {
                if (m_ownerInspector == null)
                    m_ownerInspector = FindOwnerModule() as SolbeTec.Inspector.IInspectorModule;
                return m_ownerInspector;
            }
        }

        #region Methods

        public ObjectInspectorPanel()
        {
            AllowInspectableBinding = true;// Declarative, needed because we want to bind before the root gadget
            StyleName = "inspector_object_panel";
            IsExpanded = false; // force callback
            OnExpanded.DoEveryTime( OnExpandedEvent );
        }

        /// <summary>
        /// Special version of Bind that we call from our parent w/ the single Inspectable. We use it only in
        /// our local context
        /// </summary>
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            if (BoundInspectable == _inspectable)
                return;

            if (!AllowInspectableBinding)
                return;

            // Always binds non-recursively, whatever _recurse says, so the bind does not descend
            // into the children.
            base.BindInspectable(_inspectable, false);
        }

        public override void SetInspectableTargets( IEnumerable<object> _objects, bool _recurse = true )
        {
            // If _objects or BoundInspectable is null, the exception is caught below and the panel
            // ends up disabled. A failure partway through keeps the values collected so far.
            InspectableInvocationTargets = _objects?.ToList();
            List<object> nextTargets = new List<object>();
            try
            {
                foreach( var target in InspectableInvocationTargets )
                {
                    object val = BoundInspectable.GetValue( target );
                    if (val != null)
                    {
                        nextTargets.Add( val );
                    }
                }
            }
            catch (Exception e)
            {
                YYDebug.PrintException( "Failed to retrieve bound inspectable", e );
            }

            // The panel is disabled when no target yields a non-null value, and the child layout
            // is retargeted only when some value was found.
            RequestDisabled = !nextTargets.Any();
            if (!RequestDisabled)
            {
                m_contentStack.SetInspectableTargets( nextTargets );
            }
        }

        /// <summary>
        /// Child values are refreshed from the bound inspectable only while the panel is expanded.
        /// </summary>
        protected override bool ShouldUpdateFromBoundInspectable()
        {
            return IsExpanded;
        }

        void OnExpandedEvent( SolbeTec.Inspector.ICollapsiblePanel _panel, bool _expanded )
        {
            if (_expanded)
            {
                SetFromInspectableProperty(m_targetValue);
            }
        }

        /// <summary>
        /// Value types are compared with Equals, because each boxed copy is a separate reference.
        /// Reference types are compared by identity, so an equal but distinct instance still counts
        /// as different.
        /// </summary>
        protected override bool InspectableDiffersFromCurrent( object _value )
        {
            if (_value == null)
            {
                return m_currentValue != null;
            }

            if(_value.GetType().IsValueType)
            {
                return !object.Equals(m_currentValue, _value);
            }

            return m_currentValue != _value;
        }

        /// <summary>
        /// _newvalue is ignored. The result is whatever RetrieveBoundInspectable reads, and its out
        /// value is discarded.
        /// </summary>
        protected override object ApplyToBoundInspectable( object _newvalue = null ) 
        {
            return RetrieveBoundInspectable(out _);
        }

        internal void SetObjectValue(object _value)
        {
            SetFromInspectableProperty(_value);
        }

        protected override void SetFromInspectableProperty( object _value )
        {
            m_targetValue = _value;
            // The disabled state follows the value even while the panel is collapsed.
            RequestDisabled = _value == null;
            
            if(!IsExpanded)
            {
                return;
            }

            // A reference check: the same instance returns early without touching the layout.
            if (_value == m_currentValue)
                return;            
            
            m_currentValue = _value;
            Type defType = _value?.GetType();
            // Any type change, including to or from null, clears the stack. For example, moving
            // from one instance of a type to another instance of the same type keeps the layout,
            // while a different type rebuilds it; a null value leaves it empty.
            if (defType != m_currentType)
            {
                m_currentType = defType;
                m_contentStack.RemoveStackedGadgets( true );
                if (_value != null)
                {
                    SolbeTec.Inspector.InspectorLayout.GenerateChildLayout(_value, m_contentStack, OwnerInspector);
                    UpdateLayout(m_contentStack);
                }
            }
            else
            { // we can just update the inspectables bound within the layout, which
                // will descend into anything they're bound to themselves
                m_contentStack.SetInspectableTargets( new object[] { _value } );
            }
            RequestDisabled = _value == null;
        }

        /// <summary>
        /// Applies read-only deactivation and adds a 10 DPI-pixel bottom margin to the last stacked
        /// gadget.
        /// </summary>
        private void UpdateLayout( GUIBase layout )
        {
            if (IsReadOnly)
            {
                Deactivated = true;

                layout.TraverseGadgets(_g =>
                    {
                        _g.Deactivated = true;
                        return true;
                    });
            }

            GUIBase lastStackedGadget = m_contentStack.StackedGadgets.LastOrDefault();

            if (lastStackedGadget != null)
            {
                lastStackedGadget.MarginBottom = GUIMeasurement.DpiPixels(10.0f);
            }
        }
        #endregion Methods

        /// <summary>
        /// The event accessor below returns this field by ref, so subscribers change the stored
        /// struct itself rather than a copy.
        /// </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new SolbeTec.Core.Utils.WeakEventStruct<InputValueChanged>();

        public bool IsLengthyInputOperation => false;

        public bool BlockShiftShortcuts => false;

        /// <summary>
        /// The panel has no string form: ValueToString returns null and ValueFromString ignores its
        /// input.
        /// </summary>
        public string ValueToString() => null;

        public void ValueFromString(string _value) { }

        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        
        public bool HookOnValueChanged =>true;

        public eInspectorCoalesceState CurrentState { get; protected set; }

        /// <summary>
        /// Only stores the state; nothing else in this class reads CurrentState.
        /// </summary>
        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            CurrentState = _state;
        }
    }
}
