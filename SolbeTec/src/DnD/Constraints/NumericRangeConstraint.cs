using System.Globalization;

using SolbeTec.Core.Utils;

namespace SolbeTec.DnD.Constraints
{
    /// <summary>
	/// DnD input constraint that keeps numeric input within a range.
	/// </summary>
	public sealed class NumericRangeConstraint : IDnDInputConstraint<string>
	{
		public float MinValue;

		public float MaxValue;

		public bool AllowExpressions = true;

		public NumericRangeConstraint()
		{ }

		public NumericRangeConstraint(float _min, float _max)
		{
			MinValue = _min;
			MaxValue = _max;
		}

		/// <summary>
		/// Can the given input be accepted by this constraint.
		/// </summary>
		/// <param name="_input"> The input to check. </param>
		/// <returns> True if the value is acceptable. </returns>
		public bool CanAcceptInput(string _input)
		{
			// C# && binds tighter than ||, so this reads (unparseable && AllowExpressions) || in
			// range; a parse failure with expressions off leaves value at 0 and so passes only if
			// 0 lies in the range.
			return !float.TryParse(_input, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out float value) && AllowExpressions || value >= MinValue && value <= MaxValue;
		}

		/// <summary>
		/// Attempt to make a new inputvalue that will be accepted by this constraint.
		/// </summary>
		/// <param name="_declinedInput"> The old input to attempt. </param>
		/// <param name="_acceptedInput"> The newly accepted input. </param>
		/// <returns> True if this constraint managed to make the input acceptable. </returns>
		public bool TryMakeInputAcceptable(string _declinedInput, out string _acceptedInput)
		{
			_acceptedInput = _declinedInput;

			// AllowLeadingSign alone rejects decimals and exponents, so "1.5" is treated like an
			// expression and passes through unchanged.
			if (!float.TryParse(_declinedInput, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var newInputValue) && AllowExpressions)
			{
				// Not able to make any changes so good to go
				return true;
			}

			// A failed parse with expressions off reaches here with 0, so the result is 0 clamped
			// to the range; with range 5..10, "abc" becomes "5".
			_acceptedInput = (MathHelper.Clamp((newInputValue), MinValue, MaxValue)).ToString( CultureInfo.InvariantCulture);

			// Always reports success, whether or not the text changed.
			return true;
		}
	}
}
