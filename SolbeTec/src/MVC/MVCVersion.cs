using System;
using System.Runtime.Serialization;

namespace SolbeTec.MVC
{
	/// <summary>
	/// Version of a model's data layout ("major.minor"). Each model stamps its LatestMVCVersion on
	/// creation; data loaded from an older layout keeps the older version, so Finalise and
	/// FixDeprecatedValues can tell what to upgrade.
	/// </summary>
	[DataContract]
	public class MVCVersion : IComparable<MVCVersion>
	{
		[DataMember] private int m_major;
		[DataMember] private int m_minor;

		public int major { get { return m_major; } }
		public int minor { get { return m_minor; } }

		public MVCVersion(int _major, int _minor)
		{
			m_major = _major;
			m_minor = _minor;
		}

		/// <summary>
		/// Reads "major" or "major.minor"; a missing or unreadable part counts as 0.
		/// </summary>
		public static MVCVersion Parse(string _version)
		{
			int major = 0, minor = 0;
			if (!string.IsNullOrEmpty(_version))
			{
				string[] parts = _version.Trim().Split('.');
				int.TryParse(parts[0], out major);
				if (parts.Length > 1)
				{
					int.TryParse(parts[1], out minor);
				}
			}
			return new MVCVersion(major, minor);
		}

		public int CompareTo(MVCVersion _other)
		{
			if (ReferenceEquals(_other, null)) return 1;
			if (m_major != _other.m_major) return m_major.CompareTo(_other.m_major);
			return m_minor.CompareTo(_other.m_minor);
		}

		public static implicit operator MVCVersion(string _version) { return Parse(_version); }

		public static bool operator ==(MVCVersion _a, MVCVersion _b)
		{
			if (ReferenceEquals(_a, _b)) return true;
			if (ReferenceEquals(_a, null) || ReferenceEquals(_b, null)) return false;
			return _a.CompareTo(_b) == 0;
		}
		public static bool operator !=(MVCVersion _a, MVCVersion _b) { return !(_a == _b); }
		// A null version is older than any version.
		public static bool operator <(MVCVersion _a, MVCVersion _b) { return ReferenceEquals(_a, null) ? !ReferenceEquals(_b, null) : _a.CompareTo(_b) < 0; }
		public static bool operator >(MVCVersion _a, MVCVersion _b) { return _b < _a; }
		public static bool operator <=(MVCVersion _a, MVCVersion _b) { return !(_b < _a); }
		public static bool operator >=(MVCVersion _a, MVCVersion _b) { return !(_a < _b); }

		public override bool Equals(object _obj) { return this == (_obj as MVCVersion); }
		public override int GetHashCode() { return (m_major << 16) ^ m_minor; }
		public override string ToString() { return m_major + "." + m_minor; }
	}
}
