using System;
using System.Collections.Immutable;
using System.Text;
using Newtonsoft.Json;

namespace SolbeTec.Resources.YYPSerialiser
{
	/// <summary>
	/// How a project is read: the two switches the loader is made with, and who decides, when a
	/// link to another resource can't be found, between failing (true) and leaving it null (false).
	/// </summary>
	public class SerialiserSettings
	{
		public bool AllowUpgrade { get; }
		public bool ResolveLinks { get; }
		public Func<LookupFailDecisionMessage, bool> ChooseExceptionOverNull { get; set; }

		public SerialiserSettings(bool _allowUpgrade, bool _resolveLinks)
		{
			AllowUpgrade = _allowUpgrade;
			ResolveLinks = _resolveLinks;
		}
	}

	/// <summary>A link the loader could not resolve, as handed to ChooseExceptionOverNull.</summary>
	public class LookupFailDecisionMessage
	{
	}

	/// <summary>Writes resources as the JSON their files hold.</summary>
	public static class Code
	{
		/// <summary>The resource as its file's bytes: indented JSON in UTF-8.</summary>
		public static byte[] ToJsonUtf8FileImage(ResourceBase _res)
			=> Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_res, Formatting.Indented, JSONSerialiseInfo.DefaultSettings));
	}

	/// <summary>Reads resource files that live outside the project's own tree.</summary>
	public static class Service
	{
		/// <summary>A vector shape saved as its own JSON file; null when it can't be read.</summary>
		public static GMShape LoadGMShapeFile(byte[] _bytes, string _path)
		{
			if (_bytes == null)
				return null;
			try
			{
				return JsonConvert.DeserializeObject<GMShape>(Encoding.UTF8.GetString(_bytes), JSONSerialiseInfo.DefaultSettings);
			}
			catch (Exception e)
			{
				MessageIO.ShowDebugInfo("Could not read " + _path + ": " + e.Message);
				return null;
			}
		}
	}
}

namespace SolbeTec.Resources.YYPSerialiser.Versioning
{
	/// <summary>
	/// The outside project tool the serialiser hands file version changes to; the IDE sets it at
	/// start-up.
	/// </summary>
	public static class ProjectToolAccessManager
	{
		public interface IProjectTool
		{
			/// <summary>Rewrites source into destination at the current version: (started, exit code, output lines).</summary>
			ValueTuple<bool, int, ImmutableArray<string>> FileChangeVersion(string source, string destination, bool attachDebug);
		}

		public static IProjectTool Tool { get; private set; }

		public static void Init(IProjectTool _tool)
		{
			Tool = _tool;
		}
	}
}

namespace SolbeTec.Resources
{
	/// <summary>A finished project load: the loaded resource, and whether it was upgraded from an older version.</summary>
	public class ResourceBaseLoadSuccess
	{
		public ResourceBase Resource { get; }
		public bool WasVersionChanged { get; }

		public ResourceBaseLoadSuccess(ResourceBase _resource, bool _wasVersionChanged)
		{
			Resource = _resource;
			WasVersionChanged = _wasVersionChanged;
		}
	}

	/// <summary>A failed project load and the exception behind it.</summary>
	public class ResourceBaseLoadFailed
	{
		public ResourceBase Resource { get; }
		public Exception SerialiseException { get; }

		public ResourceBaseLoadFailed(ResourceBase _resource, Exception _serialiseException)
		{
			Resource = _resource;
			SerialiseException = _serialiseException;
		}
	}
}
