/*
 * Defines an in-memory JSON tree. GMRecord and GMArray hold child nodes, and GMString, GMNumber,
 * GMBool and GMNull wrap single values. A record keeps its fields in an ordered list, and name
 * lookups scan that list in order. Each type computes its hash from its content, and records and
 * arrays fold in their children's hashes recursively. Leaf values are built through their Of
 * factories.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GMSCJsonTree
{
	/// <summary>
	/// A node of a JSON document read without a schema (records, arrays, strings, numbers,
	/// booleans, null). Records keep their fields in file order.
	/// </summary>
	public abstract class GMNode
	{
		/// <summary>
		/// The node as JSON text (GMSCJsonWriter's layout).
		/// </summary>
		public string ToStringJsonFileImage() => GMSCJsonLibrary.GMSCJsonWriter.ToJson(this);
	}

	public sealed class GMRecord : GMNode, IEnumerable<KeyValuePair<string, GMNode>>
	{
		/// <summary>
		/// A list is used instead of a dictionary so that field order is kept. It also means a name
		/// can appear more than once.
		/// </summary>
		readonly List<KeyValuePair<string, GMNode>> m_fields = new List<KeyValuePair<string, GMNode>>();

		/// <summary>
		/// Add does not check for an existing name. A duplicate is appended, and every name-based
		/// method then sees only the first match.
		/// </summary>
		public void Add(string name, GMNode value) => m_fields.Add(new KeyValuePair<string, GMNode>(name, value));

		public bool TryFindValueOf(string name, out GMNode value)
		{
			int i = IndexOf(name);
			// A missing name gives null, so ValueOf cannot tell a missing field from one stored as
			// null.
			value = i < 0 ? null : m_fields[i].Value;
			return i >= 0;
		}

		public GMNode ValueOf(string name) => TryFindValueOf(name, out GMNode value) ? value : null;

		public bool ContainsFieldName(string name) => IndexOf(name) >= 0;

		/// <summary>
		/// Sets the field in place (added at the end when missing).
		/// </summary>
		public void Replace(string name, GMNode value)
		{
			int i = IndexOf(name);
			if (i < 0)
				Add(name, value);
			else
				m_fields[i] = new KeyValuePair<string, GMNode>(name, value);
		}

		/// <summary>
		/// Removes the field if present and gives back this record.
		/// </summary>
		public GMRecord Remove(string name)
		{
			int i = IndexOf(name);
			if (i >= 0)
				m_fields.RemoveAt(i);
			return this;
		}

		/// <summary>
		/// This is a linear scan that uses string ==, which is ordinal and case-sensitive; "Id"
		/// does not match "id".
		/// </summary>
		int IndexOf(string name) => m_fields.FindIndex(f => f.Key == name);

		/// <summary>
		/// Hashes the content, so an edit anywhere in the tree changes it.
		/// </summary>
		public override int GetHashCode()
		{
			var hash = new HashCode();
			foreach (var field in m_fields)
			{
				hash.Add(field.Key);
				// A null field value adds 0, the same as GMNull.Instance, so the two hash alike.
				hash.Add(field.Value?.GetHashCode() ?? 0);
			}
			return hash.ToHashCode();
		}

		public IEnumerator<KeyValuePair<string, GMNode>> GetEnumerator() => m_fields.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public sealed class GMArray : GMNode, IEnumerable<GMNode>
	{
		public List<GMNode> Elements { get; } = new List<GMNode>();

		public static GMArray Of(params GMNode[] elements)
		{
			var array = new GMArray();
			array.Elements.AddRange(elements);
			return array;
		}

		public override int GetHashCode()
		{
			var hash = new HashCode();
			foreach (GMNode element in Elements)
				hash.Add(element?.GetHashCode() ?? 0);
			return hash.ToHashCode();
		}

		public IEnumerator<GMNode> GetEnumerator() => Elements.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public sealed class GMString : GMNode
	{
		public string Value { get; }
		/// <summary>
		/// Null is stored as "", so Value is never null and the hash and ToString calls cannot
		/// throw.
		/// </summary>
		GMString(string value) { Value = value ?? ""; }
		public static GMString Of(string value) => new GMString(value);
		/// <summary>
		/// A null node converts to a null string rather than "".
		/// </summary>
		public static implicit operator string(GMString node) => node?.Value;
		public override string ToString() => Value;
		public override int GetHashCode() => Value.GetHashCode();
	}

	public sealed class GMNumber : GMNode
	{
		public double Value { get; }
		GMNumber(double value) { Value = value; }
		public static GMNumber Of(double value) => new GMNumber(value);
		/// <summary>
		/// The invariant culture keeps '.' as the separator, so 1.5 prints as "1.5" under any
		/// locale.
		/// </summary>
		public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		public override int GetHashCode() => Value.GetHashCode();
	}

	public sealed class GMBool : GMNode
	{
		public bool Value { get; }
		GMBool(bool value) { Value = value; }
		public static GMBool Of(bool value) => new GMBool(value);
		/// <summary>
		/// Unlike the string conversion, this one reads node.Value directly, so a null node throws
		/// NullReferenceException.
		/// </summary>
		public static implicit operator bool(GMBool node) => node.Value;
		public override string ToString() => Value ? "true" : "false";
		public override int GetHashCode() => Value.GetHashCode();
	}

	public sealed class GMNull : GMNode
	{
		public static readonly GMNull Instance = new GMNull();
		public override string ToString() => "null";
		public override int GetHashCode() => 0;
	}
}
