using System;
using System.Linq;
using System.Runtime.Serialization;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// A game's version number "major.minor.build.revision", held with 3 or 4 parts (ESize).
	/// </summary>
	[DataContract]
	public class BuildVersion
	{
		/// <summary>
		/// The values equal the part counts, because the string constructor casts them to int and
		/// uses them as the width.
		/// </summary>
		public enum ESize
		{
			Single = 1,
			Double = 2,
			Triple = 3,
			Quad = 4
		}

		[DataMember] public int major { get; set; }
		[DataMember] public int minor { get; set; }
		[DataMember] public int build { get; set; }
		[DataMember] public int revision { get; set; }

		/// <summary>
		/// Number of parts written by ToString and stepped by Increment.
		/// </summary>
		private int m_size = 4;

		/// <summary>
		/// Only ToString and Increment read these flags, and when both are set major_only wins.
		/// </summary>
		public bool major_only { get; set; }
		public bool majorminorbuild_only { get; set; }

		/// <summary>
		/// The parameterless constructor sets major to 1, so new BuildVersion() is not zero, while
		/// BuildVersion(int) starts with all parts at zero.
		/// </summary>
		public bool IsZero { get { return major == 0 && minor == 0 && build == 0 && revision == 0; } }

		public BuildVersion()
		{
			major = 1;
		}

		/// <summary>
		/// All parts zero, written with _size parts.
		/// </summary>
		public BuildVersion(int _size)
		{
			// Out-of-range sizes are clamped, so 0 becomes 1 and 7 becomes 4.
			m_size = Math.Clamp(_size, 1, 4);
		}

		/// <summary>
		/// _other must not be null. Its width and flags are copied as well, so the copy prints the
		/// same text as the source.
		/// </summary>
		public BuildVersion(BuildVersion _other)
		{
			major = _other.major;
			minor = _other.minor;
			build = _other.build;
			revision = _other.revision;
			m_size = _other.m_size;
			major_only = _other.major_only;
			majorminorbuild_only = _other.majorminorbuild_only;
		}

		/// <summary>
		/// Forwards to the int constructor, so the enum value becomes the width.
		/// </summary>
		public BuildVersion(string _version, ESize _size) : this(_version, (int)_size)
		{
		}

		/// <summary>
		/// Reads up to _size dot-separated parts; a missing or unreadable part is 0.
		/// </summary>
		public BuildVersion(string _version, int _size)
		{
			m_size = Math.Clamp(_size, 1, 4);
			int[] parts = new int[4];
			// A null string is read as empty. That gives a single empty token which fails to
			// parse, so every part is 0.
			string[] tokens = (_version ?? string.Empty).Trim().Split('.');
			for (int i = 0; i < tokens.Length && i < m_size; i++)
			{
				// TryParse leaves 0 in the part when it fails, so a bad token never throws.
				int.TryParse(tokens[i], out parts[i]);
			}
			major = parts[0];
			minor = parts[1];
			build = parts[2];
			revision = parts[3];
		}

		/// <summary>
		/// Steps the last part this version holds (revision for four parts, build for three).
		/// </summary>
		public void Increment()
		{
			switch (major_only ? 1 : (majorminorbuild_only ? Math.Min(m_size, 3) : m_size))
			{
				case 1: major++; break;
				case 2: minor++; break;
				case 3: build++; break;
				default: revision++; break;
			}
		}

		private int Compare(BuildVersion _other)
		{
			if (major != _other.major) return major.CompareTo(_other.major);
			if (minor != _other.minor) return minor.CompareTo(_other.minor);
			if (build != _other.build) return build.CompareTo(_other.build);
			return revision.CompareTo(_other.revision);
		}

		public static bool operator ==(BuildVersion _a, BuildVersion _b)
		{
			// The same reference, including both sides being null, is equal. Exactly one null side
			// is unequal.
			if (ReferenceEquals(_a, _b)) return true;
			if (ReferenceEquals(_a, null) || ReferenceEquals(_b, null)) return false;
			return _a.Compare(_b) == 0;
		}
		public static bool operator !=(BuildVersion _a, BuildVersion _b) { return !(_a == _b); }
		/// <summary>
		/// A null left operand is never greater, and any non-null version is greater than null.
		/// </summary>
		public static bool operator >(BuildVersion _a, BuildVersion _b) { return !ReferenceEquals(_a, null) && (ReferenceEquals(_b, null) || _a.Compare(_b) > 0); }
		/// <summary>
		/// Defined as &gt; with the operands swapped, so null &lt; non-null is true. No &gt;= or
		/// &lt;= operators are declared.
		/// </summary>
		public static bool operator <(BuildVersion _a, BuildVersion _b) { return _b > _a; }

		/// <summary>
		/// An object that is not a BuildVersion becomes null through as, and so compares unequal.
		/// </summary>
		public override bool Equals(object _obj) { return this == (_obj as BuildVersion); }
		/// <summary>
		/// Uses the same four parts as Compare, so equal versions hash alike whatever their width.
		/// </summary>
		public override int GetHashCode() { return HashCode.Combine(major, minor, build, revision); }

		public override string ToString()
		{
			if (major_only) return major.ToString();
			int[] parts = { major, minor, build, revision };
			int count = majorminorbuild_only ? Math.Min(m_size, 3) : m_size;
			return string.Join(".", parts.Take(count));
		}
	}
}
