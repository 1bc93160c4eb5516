using System.Runtime.InteropServices;

namespace Core.CoreOS.System.MacOS
{
	/// <summary>
	/// CGFloat as AppKit passes it on 64-bit macOS: a double.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public readonly struct NSFloat
	{
		private readonly double m_value;

		public NSFloat(double _value)
		{
			m_value = _value;
		}

		public static implicit operator NSFloat(float _value) => new NSFloat(_value);
		public static implicit operator NSFloat(double _value) => new NSFloat(_value);
		public static implicit operator double(NSFloat _value) => _value.m_value;
	}
}
