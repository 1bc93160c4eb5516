using System;
using System.Linq;

namespace SolbeTec.DnD.Constraints
{
	public sealed class IntToEnumConstraint : IDnDInputConstraint<Enum>
	{
		private readonly Enum m_enum;

		public IntToEnumConstraint(Enum _enum)
		{
			if (_enum == null)
				throw new ArgumentNullException(nameof(_enum));
			
			m_enum = _enum;
		}
		
		public bool CanAcceptInput(Enum _input)
		{
			return this.IsWithinRange(_input);
		}

		public bool TryMakeInputAcceptable(Enum _declinedInput, out Enum _acceptedInput)
		{
			_acceptedInput = _declinedInput;
			return false;
		}
		
		/// <summary>
		/// Accepts an exact member or any non-zero value made only of bits that the members define.
		/// A zero value is accepted only when the enum has a member whose value is zero.
		/// </summary>
		private bool IsWithinRange(Enum _enum)
		{
			// Values of a different enum type are rejected.
			if (m_enum == null || m_enum.GetType() != _enum.GetType())
				return false;

			Enum[] fields = Enum.GetValues(m_enum.GetType())
				.Cast<Enum>()
				.ToArray();
			if (fields.Any((@field) => _enum.Equals(@field)))
				return true;

			ulong definedBits = fields.Aggregate(0UL, (bits, @field) => bits | ToBits(@field));
			ulong value = ToBits(_enum);
			return value != 0 && (value & ~definedBits) == 0;
		}

		private static ulong ToBits(Enum _value)
		{
			if (Type.GetTypeCode(Enum.GetUnderlyingType(_value.GetType())) == TypeCode.UInt64)
				return Convert.ToUInt64(_value);
			return unchecked((ulong)Convert.ToInt64(_value));
		}
	}
}
