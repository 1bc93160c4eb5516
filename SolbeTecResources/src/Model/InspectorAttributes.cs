using System;
using System.Reflection;

namespace SolbeTec.Inspector
{
	/// <summary>
	/// How an InspectableRange edits its value: as a whole number or as a real.
	/// </summary>
	public enum eInspectorRangeType
	{
		Float,
		Integer,
	}

	/// <summary>
	/// Marks a property, field or method the inspector shows; the members it is bound to are filled in
	/// by the inspector when it reflects over the target.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum, AllowMultiple = true, Inherited = true)]
	public class InspectableAttribute : Attribute
	{
		public string Label { get; set; }
		public string Tooltip { get; set; }
		public int Order { get; set; }
		public bool IsLocalised { get; set; } = true;
		public string Category { get; set; }
		public string CustomLayout { get; set; }
		public string FieldName { get; set; }
		public bool AllowCoalesce { get; set; } = true;
		public bool SameLine { get; set; }
		public bool FieldInsert { get; set; }
		public bool AutoExpand { get; set; }
		public string LocalisedDescription { get; set; }
		public bool Separator { get; set; }
		public string SeparatorLabel { get; set; }
		public bool PrefabProp { get; set; }
		public bool Sticky { get; set; }
		public string Name { get; set; }
		public string ElementName { get; set; }
		public string EditType { get; set; }
		public int[] EnumOrder { get; set; }
		public string EnumHelpKey { get; set; }
		public bool CreateCategory { get; set; }
		public bool GhostEdit { get; set; }
		public bool WideField { get; set; }
		public bool Ignore { get; set; }
		// an attribute that names no label takes the name generated from its member
		public bool PrefersGeneratedName { get => m_prefersGeneratedName || Label == null; set => m_prefersGeneratedName = value; }
		private bool m_prefersGeneratedName;
		public string FieldIconStyle { get; set; }
		public string CategoryIcon { get; set; }
		public string CategoryIconStyle { get; set; }
		public float StepIncrement { get; set; }

		/// <summary>The localised label; the same text as Label.</summary>
		public string LocalisedName { get { return Label; } set { Label = value; } }

		// Filled by the inspector when it binds the attribute to a member of a target.
		public PropertyInfo AttachedProperty { get; set; }
		public FieldInfo AttachedField { get; set; }
		public MethodInfo AttachedMethod { get; set; }
		public object AttachedObject { get; set; }
		public object InvocationTarget { get; set; }
		public bool IsDelegate { get; set; }
		/// <summary>The inspector extension the attached property belongs to, when it is a proxy's own.</summary>
		public IInspectorProxy ProxyObject { get; set; }
		/// <summary>Layout tags of an attribute made for an object or delegate shown directly.</summary>
		public PropertyTag Tags { get; set; }

		// Other spellings the generated controllers use for the same settings.
		public int order { get { return Order; } set { Order = value; } }
		public string name { get { return Name; } set { Name = value; } }
		public string displayName { get { return Label; } set { Label = value; } }
		public string DisplayName { get { return Label; } set { Label = value; } }
		public string tooltipKey { get { return Tooltip; } set { Tooltip = value; } }
		public string tooltipkey { get { return Tooltip; } set { Tooltip = value; } }

		public bool IsFieldOrProperty { get { return AttachedProperty != null || AttachedField != null; } }

		public InspectableAttribute() { }

		public InspectableAttribute(string _label, string _tooltip = null, int order = 0)
		{
			Label = _label;
			Tooltip = _tooltip;
			Order = order;
		}

		/// <summary>
		/// A label and an order, without a tooltip.
		/// </summary>
		public InspectableAttribute(string _label, int order) : this(_label, null, order)
		{
		}

		/// <summary>
		/// An order given as an unsigned literal (e.g. 0x154Cul).
		/// </summary>
		public InspectableAttribute(string _label, string _tooltip, ulong order) : this(_label, _tooltip, (int)order)
		{
		}

		/// <summary>An attribute the inspector makes itself for an object or delegate it is given directly.</summary>
		public InspectableAttribute(string _label, string _tooltip, PropertyTag _tags) : this(_label, _tooltip, 0)
		{
			Tags = _tags;
		}

		public Type GetTargetType()
		{
			if (AttachedProperty != null) return AttachedProperty.PropertyType;
			if (AttachedField != null) return AttachedField.FieldType;
			if (AttachedMethod != null) return AttachedMethod.ReturnType;
			return null;
		}

		public object GetValue(object _target)
		{
			_target = ProxyTarget(_target);
			if (AttachedProperty != null) return AttachedProperty.GetValue(_target);
			if (AttachedField != null) return AttachedField.GetValue(_target);
			return null;
		}

		public void SetValue(object _value, object _target)
		{
			_target = ProxyTarget(_target);
			if (AttachedProperty != null) AttachedProperty.SetValue(_target, _value);
			else if (AttachedField != null) AttachedField.SetValue(_target, _value);
		}

		/// <summary>A proxy's own property is invoked on the proxy, pointed at _target first.</summary>
		private object ProxyTarget(object _target)
		{
			if (ProxyObject == null) return _target;
			ProxyObject.Target = _target;
			return ProxyObject;
		}

		public bool IsReadOnly()
		{
			if (AttachedProperty != null) return !AttachedProperty.CanWrite || AttachedProperty.IsDefined(typeof(InspectableReadOnlyAttribute), true);
			if (AttachedField != null) return AttachedField.IsInitOnly || AttachedField.IsDefined(typeof(InspectableReadOnlyAttribute), true);
			return false;
		}

		public InspectableAttribute Copy()
		{
			return (InspectableAttribute)MemberwiseClone();
		}
	}

	/// <summary>
	/// An inspectable whose value is not merged across a multi-selection.
	/// </summary>
	public class InspectableNoCoalesceAttribute : InspectableAttribute
	{
		public InspectableNoCoalesceAttribute(string _label, string _tooltip = null, int order = 0)
			: base(_label, _tooltip, order)
		{
			AllowCoalesce = false;
		}
	}

	/// <summary>
	/// An inspectable number kept between MinRange and MaxRange.
	/// </summary>
	public class InspectableRangeAttribute : InspectableAttribute
	{
		public float MinRange { get; set; }
		public float MaxRange { get; set; } = float.MaxValue;
		public eInspectorRangeType DataType { get; set; } = eInspectorRangeType.Float;
		public bool Slider { get; set; }

		public InspectableRangeAttribute() { }

		public InspectableRangeAttribute(string _label, string _fieldName, int _min, int _max, eInspectorRangeType _dataType, string _category, bool _sameLine = false, bool _fieldInsert = false)
			: base(_label)
		{
			FieldName = _fieldName;
			MinRange = _min;
			MaxRange = _max;
			DataType = _dataType;
			Category = _category;
			SameLine = _sameLine;
			FieldInsert = _fieldInsert;
		}
	}

	/// <summary>
	/// An inspectable number with only a lower limit.
	/// </summary>
	public class InspectableLowerBoundAttribute : InspectableAttribute
	{
		public float LowerBound { get; set; }
	}

	/// <summary>
	/// An inspectable number with only an upper limit.
	/// </summary>
	public class InspectableUpperBoundAttribute : InspectableAttribute
	{
		public float UpperBound { get; set; }
	}

	/// <summary>
	/// An inspectable reference to an asset of the given type, shown with the given layout (every
	/// caller names one, e.g. "Inspector_AssetRefFW").
	/// </summary>
	public class InspectableAssetRefAttribute : InspectableAttribute
	{
		public Type AssetType { get; private set; }
		public bool HasDefault { get; set; }

		public InspectableAssetRefAttribute(Type _assetType, string _customLayout = null)
		{
			AssetType = _assetType;
			CustomLayout = _customLayout;
		}
	}

	/// <summary>
	/// A button an inspector extension adds to an object's inspector: its label, the name of the
	/// extension's method it runs (given the inspected object), and the layout it is shown with.
	/// </summary>
	public class InspectableExtMethodAttribute : InspectableAttribute
	{
		public string Method { get; private set; }

		public InspectableExtMethodAttribute(string _label, string _method, string _customLayout)
			: base(_label)
		{
			Method = _method;
			CustomLayout = _customLayout;
		}
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
	public class InspectableIgnoreAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class InspectableReadOnlyAttribute : InspectableAttribute
	{
		public InspectableReadOnlyAttribute() { }

		public InspectableReadOnlyAttribute(string _label, string _tooltip = null, int order = 0) : base(_label, _tooltip, order) { }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public class InspectableClassAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public class InspectableLayoutAttribute : Attribute
	{
		public bool FillLayout { get; set; }
	}

	/// <summary>
	/// A fixed-length array the inspector shows element by element.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class InspectableFixedSizeArrayAttribute : InspectableAttribute
	{
		public bool AllowReorder { get; set; } = true;

		public InspectableFixedSizeArrayAttribute() { }

		public InspectableFixedSizeArrayAttribute(string _label, string _tooltip, bool _allowReorder, int order) : base(_label, _tooltip, order)
		{
			AllowReorder = _allowReorder;
		}
	}

	/// <summary>
	/// An inspectable list whose add and remove run static methods, each given as
	/// { declaring type, method name }.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class InspectableArrayAttribute : InspectableAttribute
	{
		public object[] AddFunction { get; private set; }
		public object[] RemoveFunction { get; private set; }
		public bool AllowReorder { get; set; }

		public InspectableArrayAttribute(string _label, string _tooltip, object[] _addFunction, object[] _removeFunction, int order) : base(_label, _tooltip, order)
		{
			AddFunction = _addFunction;
			RemoveFunction = _removeFunction;
		}
	}

	/// <summary>
	/// The display title of an enum value or member.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class TitleAttribute : Attribute
	{
		public string Title { get; private set; }
		public TitleAttribute(string _title) { Title = _title; }
	}

	/// <summary>
	/// A property that a child (a room's child room, a layer's child) may take from its parent.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class CanInheritAttribute : Attribute { }

	/// <summary>
	/// A flag value that is set by default.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class InspectorFlagDefaultAttribute : Attribute { }
}

namespace SolbeTec.Inspector.Attributes
{
	[AttributeUsage(AttributeTargets.All)]
	public class InspectorUniqueAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.All)]
	public class HiddenAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public class BeginGroupAttribute : Attribute
	{
		public string Name { get; private set; }
		public BeginGroupAttribute(string _name) { Name = _name; }
	}

	/// <summary>
	/// A value only offered from the given version on; the message says what happens in older ones.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class VersionRestrictedAttribute : Attribute
	{
		public string Version { get; private set; }
		public string Message { get; private set; }
		public VersionRestrictedAttribute(string _version, string _message) { Version = _version; Message = _message; }
	}
}

namespace SolbeTec.Resources
{
	/// <summary>
	/// A property whose changes are not recorded on the undo stack.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class UndoDisableAttribute : Attribute { }

	/// <summary>
	/// The keyframe data type a keyframe class holds.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
	public class KeyframedDataTypeAttribute : Attribute
	{
		public Type DataType { get; private set; }
		public KeyframedDataTypeAttribute(Type _type) { DataType = _type; }
	}
}
