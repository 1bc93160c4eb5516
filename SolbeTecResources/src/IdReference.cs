/*
 * Points at a resource either directly or by a name and path read from JSON. The name and path are
 * resolved lazily through ProjectInfo.FindResource when resource is first read. Equality and
 * hashing both go through that resolution, so two references match when they resolve to the same
 * resource object.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
  [DebuggerDisplay("{name} - {type.ToString()} ({hostedPath})")]
  [DataContract]
  public sealed class IdReference : IEquatable<IdReference>
  {
    // Used during loading
    public readonly string loadedName;
    public readonly string loadedPath;

    private ResourceBase mResource;
    public ResourceBase resource {
      get
      {
        if (mResource == null)
        {
          // Failed lookups are not cached: every access retries until the resource is found, and
          // only then is it kept.
          if (string.IsNullOrWhiteSpace(loadedName) || string.IsNullOrWhiteSpace(loadedPath)) { return null; }

          ResourceBase val = ProjectInfo.FindResource(loadedName, loadedPath);
          if (val == null) { return null; }

          mResource = val;
        }
        return mResource;
      }
    }
    public bool isLoaded()
    {
      return resource != null;
    }
    internal IdReference(ResourceBase _res)
    {
      mResource = _res;
    }
    [JsonConstructor]
    private IdReference(string name, string path)
    {
      // Backslashes become forward slashes and a null path becomes empty, so the resource getter
      // then returns null for it.
      path = path?.Replace('\\', '/') ?? "";

      loadedName = name;
      loadedPath = path;
      mResource = null;
    }

    public static bool operator ==(IdReference lhs, IdReference rhs)
    {
      if (Object.ReferenceEquals(lhs, rhs))
        return true;

      // The casts to Object compare against null without re-entering this operator.
      if (((Object)lhs) == null)
        return false;
      if (((Object)rhs) == null)
        return false;

      return lhs.Equals(rhs);
    }

    public static bool operator !=(IdReference lhs, IdReference rhs)
    {
      return !(lhs == rhs);
    }

    public override bool Equals(object obj)
    {
      var id = obj as IdReference;

      if (((IdReference)null) == id)
        return false;

      return Equals(id);
    }
    /// <summary>
    /// Hash resolves the resource first, matching Equals; a reference that cannot resolve hashes to 0.
    /// </summary>
    public override int GetHashCode()
    {
      return resource?.GetHashCode() ?? 0;
    }

    public bool Equals(IdReference _rhs)
    {
      if (((IdReference)null) == _rhs)
        return false;

      if (Object.ReferenceEquals(this, _rhs))
        return true;

      // A reference that cannot resolve is never equal to another reference, only to itself
      // through the check above.
      if (resource == null) return false;
      if (_rhs.resource == null) return false;

      if (Object.ReferenceEquals(resource, _rhs.resource))
        return true;

      return false;
    }

    public override string ToString()
    {
      // Falls back to the loaded name without triggering a lookup.
      return mResource?.name ?? loadedName;
    }

  }
}
