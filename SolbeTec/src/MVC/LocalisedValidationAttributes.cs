/*
 * Extends the DataAnnotations validation attributes so that each failure message is looked up by
 * key through Language.GetString. Each attribute keeps its key in LocaliseErrorMessage and passes
 * the property name plus its own limits as further arguments. The length, range and required
 * checks themselves stay with the base attributes. LocalisedMVCTypeAttribute adds its own rule,
 * accepting only values that expose IModelAccess with a matching model name. The range and
 * required attributes sit in SolbeTec.MVCFormat, and the others in SolbeTec.MVC.
 */
using System;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVC
{
	/// <summary>
	/// String length check whose message is the language string LocaliseErrorMessage, given the
	/// property name, maximum and minimum.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public class LocalisedStringLengthAttribute : StringLengthAttribute
	{
		/// <summary>
		/// This is the key passed to Language.GetString when validation fails; the check itself is
		/// left to StringLengthAttribute.
		/// </summary>
		public string LocaliseErrorMessage { get; set; }

		public LocalisedStringLengthAttribute(int _maximumLength) : base(_maximumLength) { }

		/// <summary>
		/// MinimumLength is set after the base constructor runs, because that constructor takes
		/// only the maximum.
		/// </summary>
		public LocalisedStringLengthAttribute(int _minimumLength, int _maximumLength) : base(_maximumLength)
		{
			MinimumLength = _minimumLength;
		}

		public override string FormatErrorMessage(string _name)
		{
			// Arguments follow the key in the order name, maximum, minimum, and the order is the
			// same for every use of this attribute.
			return Language.GetString(LocaliseErrorMessage, _name, MaximumLength, MinimumLength);
		}
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public class LocalisedMaxLengthAttribute : MaxLengthAttribute
	{
		public string LocaliseErrorMessage { get; set; }

		public LocalisedMaxLengthAttribute(int _length) : base(_length) { }

		public override string FormatErrorMessage(string _name)
		{
			// Only the name and Length follow the key here.
			return Language.GetString(LocaliseErrorMessage, _name, Length);
		}
	}

	/// <summary>
	/// Accepts a model (or with _isList a list of models) whose model name is _modelName; null is
	/// accepted.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public class LocalisedMVCTypeAttribute : ValidationAttribute
	{
		public string LocaliseErrorMessage { get; set; }
		public string ModelName { get; private set; }
		public bool IsList { get; private set; }

		public LocalisedMVCTypeAttribute(string _modelName, bool _isList)
		{
			ModelName = _modelName;
			IsList = _isList;
		}

		/// <summary>
		/// A null value counts as a model, so empty references pass. Any other value must implement
		/// IModelAccess and have a modelName equal to ModelName, compared case-sensitively.
		/// </summary>
		private bool IsModel(object _value)
		{
			IModelAccess access = _value as IModelAccess;
			return _value == null || (access != null && access.modelName == ModelName);
		}

		public override bool IsValid(object _value)
		{
			// A single value, or a null list, is judged by IsModel alone.
			if (!IsList || _value == null)
			{
				return IsModel(_value);
			}
			// A value that is not IEnumerable fails. An empty enumerable passes, because the loop
			// below never runs.
			IEnumerable items = _value as IEnumerable;
			if (items == null)
			{
				return false;
			}
			// Stops at the first item that fails, and null items pass. Since string is
			// IEnumerable, a non-empty string fails on its first char.
			foreach (object item in items)
			{
				if (!IsModel(item))
				{
					return false;
				}
			}
			return true;
		}

		public override string FormatErrorMessage(string _name)
		{
			// The name and the expected model name follow the key.
			return Language.GetString(LocaliseErrorMessage, _name, ModelName);
		}
	}
}

namespace SolbeTec.MVCFormat
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public class LocalisedRangeAttribute : RangeAttribute
	{
		public string LocaliseErrorMessage { get; set; }

		public LocalisedRangeAttribute(int _minimum, int _maximum) : base(_minimum, _maximum) { }
		public LocalisedRangeAttribute(double _minimum, double _maximum) : base(_minimum, _maximum) { }

		public override string FormatErrorMessage(string _name)
		{
			// Minimum and Maximum are passed as the boxed int or double given to the constructor.
			return Language.GetString(LocaliseErrorMessage, _name, Minimum, Maximum);
		}
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public class LocalisedRequiredAttribute : RequiredAttribute
	{
		public string LocaliseErrorMessage { get; set; }

		public override string FormatErrorMessage(string _name)
		{
			// Only the property name follows the key.
			return Language.GetString(LocaliseErrorMessage, _name);
		}
	}
}
