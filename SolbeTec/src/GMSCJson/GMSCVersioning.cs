using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using GMSCJsonTree;

namespace GMSCLibrary
{
	/// <summary>
	/// Marks the member that names a type's tag in its files ("$Name": "vN").
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class GMSCTypeTagAttribute : Attribute
	{
	}
}

namespace GMSCJsonLibrary.Versioning
{
	/// <summary>
	/// What an upgrade step gives back: the record in the next version's layout.
	/// </summary>
	public readonly struct VersionChangeResult
	{
		public GMRecord Record { get; }
		public VersionChangeResult(GMRecord record) { Record = record; }
		public static implicit operator VersionChangeResult(GMRecord record) => new VersionChangeResult(record);
	}

	/// <summary>
	/// The current version of every versioned type: a type with constants DollarTag and GMSCVersion.
	/// </summary>
	public sealed class TypeVersionList
	{
		readonly Dictionary<string, int> m_versions = new Dictionary<string, int>();

		public static TypeVersionList HarvestFromAssembly(Assembly assembly)
		{
			var list = new TypeVersionList();
			Type[] types;
			try { types = assembly.GetTypes(); }
			catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
			foreach (Type type in types)
			{
				FieldInfo tag = type.GetField("DollarTag", BindingFlags.Public | BindingFlags.Static);
				FieldInfo version = type.GetField("GMSCVersion", BindingFlags.Public | BindingFlags.Static);
				if (tag?.IsLiteral == true && version?.IsLiteral == true && tag.GetRawConstantValue() is string name && version.GetRawConstantValue() is int v)
					list.m_versions[name] = v;
			}
			return list;
		}

		public bool TryGetVersion(string dollarTag, out int version) => m_versions.TryGetValue(dollarTag, out version);
	}

	/// <summary>
	/// The upgrade steps of the given types: static Serialisation_Upgrade_vN_to_vM(GMRecord) methods,
	/// keyed by the type's DollarTag and the version they start from.
	/// </summary>
	public sealed class FileConversionFunctionDictionary
	{
		static readonly Regex s_name = new Regex(@"^Serialisation_Upgrade_v(\d+)_to_v(\d+)$");
		readonly Dictionary<(string, int), (int To, MethodInfo Step)> m_steps = new Dictionary<(string, int), (int, MethodInfo)>();

		public static FileConversionFunctionDictionary FromTypes(params Type[] types)
		{
			var dictionary = new FileConversionFunctionDictionary();
			foreach (Type type in types)
			{
				if (type.GetField("DollarTag", BindingFlags.Public | BindingFlags.Static)?.GetRawConstantValue() is not string tag)
					continue;
				foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
				{
					Match m = s_name.Match(method.Name);
					if (m.Success)
						dictionary.m_steps[(tag, int.Parse(m.Groups[1].Value))] = (int.Parse(m.Groups[2].Value), method);
				}
			}
			return dictionary;
		}

		public bool TryGetStep(string dollarTag, int from, out int to, out Func<GMRecord, VersionChangeResult> step)
		{
			bool found = m_steps.TryGetValue((dollarTag, from), out var entry);
			to = entry.To;
			MethodInfo method = entry.Step;
			step = found ? record => (VersionChangeResult)method.Invoke(null, new object[] { record }) : null;
			return found;
		}
	}
}

namespace GMSCJsonLibrary.Versioning.Converting
{
	public static class DynamicFileConversion
	{
		/// <summary>
		/// Brings every tagged record in the tree, the root first, up to its type's current version
		/// by running its upgrade steps in turn; an empty tag counts as v0. A record with no step
		/// for its version is left as it is, apart from its tag. Upgrades are made in place.
		/// </summary>
		public static void ConvertFileTreeToVersionGivenByVersioningHelper(GMRecord root, TypeVersionList versions, FileConversionFunctionDictionary steps, string rootDollarTag, string path = "")
		{
			Convert(root, versions, steps);
		}

		static void Convert(GMRecord record, TypeVersionList versions, FileConversionFunctionDictionary steps)
		{
			foreach (var field in new List<KeyValuePair<string, GMNode>>(record))
			{
				if (field.Key.StartsWith("$") && field.Value is GMString tag && versions.TryGetVersion(field.Key, out int target))
				{
					int version = ParseVersion(tag.Value);
					while (version < target && steps.TryGetStep(field.Key, version, out int to, out var step))
					{
						GMRecord upgraded = step(record).Record;
						if (upgraded != null && !ReferenceEquals(upgraded, record))
							CopyInto(upgraded, record);
						version = to;
					}
					record.Replace(field.Key, GMString.Of($"v{Math.Max(version, target)}"));
				}
			}
			foreach (var field in new List<KeyValuePair<string, GMNode>>(record))
				ConvertChild(field.Value, versions, steps);
		}

		static void ConvertChild(GMNode node, TypeVersionList versions, FileConversionFunctionDictionary steps)
		{
			if (node is GMRecord child)
				Convert(child, versions, steps);
			else if (node is GMArray array)
				foreach (GMNode item in array)
					ConvertChild(item, versions, steps);
		}

		static void CopyInto(GMRecord from, GMRecord to)
		{
			foreach (var field in new List<KeyValuePair<string, GMNode>>(to))
				to.Remove(field.Key);
			foreach (var field in from)
				to.Add(field.Key, field.Value);
		}

		static int ParseVersion(string tag) => tag != null && tag.Length > 1 && tag[0] == 'v' && int.TryParse(tag.Substring(1), out int v) ? v : 0;
	}
}
