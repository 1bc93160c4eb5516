/*
 * A two-part major.minor version that round-trips through its "major.minor" text, with the
 * ISerialise members writing it via ToString and reading it back through Parse. Equality compares
 * both numbers, or the formatted text when the other side is a string, and the ordering operators
 * compare major first and then minor.
 */
using System;
using System.Linq;

using Newtonsoft.Json;

namespace SolbeTec.Resources;

[System.Runtime.Serialization.DataContract]
public class SerialiseVersion : ISerialise
{
    public int major { get; private set; }
    public int minor { get; private set; }

    public SerialiseVersion(int _major, int _minor)
    {
        major = _major;
        minor = _minor;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input or for text without a dot; only the first
    /// two dot-separated parts are used, so "1.2.3" gives 1.2, and int.Parse throws on a
    /// non-numeric or empty part such as the one in "1.".
    /// </summary>
    public static SerialiseVersion? Parse(string? _version)
    {
        if (string.IsNullOrWhiteSpace(_version))
            return null;

        if( _version.Contains("."))
        {
            string[] num = _version.Split('.');
            if (2 <= num.Length)
            {
                int major = int.Parse(num[0]);
                int minor = int.Parse(num[1]);
                return new SerialiseVersion(major, minor);
            }
        }
        return null;
    }
    #region ISerialise impl

    public string Serialise()
    {
        return ToString();
    }

    public object? Deserialise(string _object)
    {
        return Parse(_object);
    }

    /// <summary>
    /// On a parse failure the current numbers are left as they were and false is returned.
    /// </summary>
    public bool Populate(string _object)
    {
        var v = Parse(_object);
        if(null != v)
        {
            major = v.major;
            minor = v.minor;
            return true;
        }
        return false;
    }

    public string Upgrade(string _object)
    {
        return _object;
    }

    /// <summary>
    /// Compares text rather than numbers, so "01.2" fails even though it parses to the same version
    /// 1.2.
    /// </summary>
    public bool Verify(string _object)
    {
        return _object == Serialise();
    }
    #endregion

    public override bool Equals(object? _rhs)
    {
        if (_rhs is not SerialiseVersion)
            return false;
        return this == _rhs as SerialiseVersion;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public static bool operator == (SerialiseVersion? _a, SerialiseVersion? _b)
    {
        if(_a is null)
            return _b is null;
        if(_b is null)
            return false;
        return _a.major == _b.major && _a.minor == _b.minor;
    }
    /// <summary>
    /// Compares against the formatted text, so version 1.2 equals "1.2" but not "01.2" or " 1.2".
    /// </summary>
    public static bool operator == (SerialiseVersion _a, string? _b)
    {
        if(_a is null)
            return _b == null;
        if(_b == null)
            return false;
        return _a.ToString().Equals(_b, StringComparison.InvariantCulture);
    }
    public static bool operator != (SerialiseVersion _a, string _b)
    {
        return !(_a == _b);
    }
    public static bool operator != (SerialiseVersion _a, SerialiseVersion _b)
    {
        return !(_a == _b);
    }
    /// <summary>
    /// An unparsable string gives null, and a comparison with null is always false.
    /// </summary>
    public static bool operator > (SerialiseVersion _a, string _b)
    {
        var v = Parse(_b);
        return _a > v;
    }
    public static bool operator < (SerialiseVersion _a, string _b)
    {
        var v = Parse(_b);
        return _a < v;
    }
    /// <summary>
    /// False when either side is null or the versions are equal; 2.0 &gt; 1.9 is decided by major
    /// alone, while 1.3 &gt; 1.2 falls through to minor.
    /// </summary>
    public static bool operator > (SerialiseVersion? _a, SerialiseVersion? _b)
    {
        if(_a is null)
            return false;
        if(_b is null)
            return false;
        if (_a.major > _b.major)
            return true;
        else if (_a.major < _b.major)
            return false;
        if (_a.minor > _b.minor)
            return true;
        return false;
    }
    public static bool operator < (SerialiseVersion? _a, SerialiseVersion? _b)
    {
        if(_a is null)
            return false;
        if(_b is null)
            return false;
        if (_a.major < _b.major)
            return true;
        else if (_a.major > _b.major)
            return false;
        if (_a.minor < _b.minor)
            return true;
        return false;
    }
    public override string ToString()
    {
        return $"{major}.{minor}";
    }
}
