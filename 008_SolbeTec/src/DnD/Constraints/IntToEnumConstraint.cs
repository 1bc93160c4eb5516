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
		/// Accepts an exact member or any value that has some member's flag set. For a member whose
		/// value is zero, HasFlag is always true, so such an enum accepts every value of that type.
		/// </summary>
		private bool IsWithinRange(Enum _enum)
		{
			// Values of a different enum type are rejected.
			if (m_enum == null || m_enum.GetType() != _enum.GetType())
				return false;

			return Enum.GetValues(m_enum.GetType())
				.Cast<Enum>()
				.Any((@field) => _enum.Equals(@field) || _enum.HasFlag(@field));
		}
	}
}
