/*
 * Static filter and ordering functions over resource sequences. Each takes a sequence and returns
 * one, so a caller can choose a sort or filter by passing the method. All except None are deferred
 * LINQ queries, evaluated only when the result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;


namespace SolbeTec.Resources
{
  public static class ContainerSorting
  {
    public static IEnumerable<ResourceBase> A_to_Z(IEnumerable<ResourceBase> _in)
    {
      return _in.OrderBy(c => c.name);
    }
    public static IEnumerable<ResourceBase> Z_to_A(IEnumerable<ResourceBase> _in)
    {
      return _in.OrderByDescending(c => c.name);
    }
    public static IEnumerable<ResourceBase> AtoZFoldersFirst(IEnumerable<ResourceBase> _in)
    {
      // false sorts before true, so GMFolder items come first, then names order each group. For
      // example, [sprite b, folder Z, sprite a] becomes [folder Z, sprite a, sprite b].
      return _in.OrderBy(_res => !(_res is GMFolder)).ThenBy(_res => _res.name);
    }
    public static IEnumerable<ResourceBase> ZtoAFoldersFirst(IEnumerable<ResourceBase> _in)
    {
      return _in.OrderBy(_res => !(_res is GMFolder)).ThenByDescending(_res => _res.name);
    }
    public static IEnumerable<ResourceBase> None(IEnumerable<ResourceBase> _in)
    {
      return _in;
    }

    //The only types to contain resources.
    public static IEnumerable<ResourceBase> ChildContainerFilter(IEnumerable<ResourceBase> _in)
    {
      // A container counts only while ContainsChildren returns true; NonChildContainerFilter keeps
      // exactly the other items.
      return _in.Where(_res => _res is IResourceContainer && ((IResourceContainer)_res).ContainsChildren());
    }

    /// <summary>Folders and the resources that are assets of their own (not parts of another).</summary>
    public static IEnumerable<ResourceBase> PrimaryResOrFolder(IEnumerable<ResourceBase> _in)
    {
      return _in.Where(_res => _res is GMFolder || _res.IsPrimary);
    }

    public static IEnumerable<ResourceBase> FoldersOnly(IEnumerable<ResourceBase> _in)
    {
      return _in.Where(_res => _res is GMFolder);
    }

    public static IEnumerable<ResourceBase> NonChildContainerFilter(IEnumerable<ResourceBase> _in)
    {
      return _in.Where(_res => !(_res is IResourceContainer) || !((IResourceContainer)_res).ContainsChildren());
    }
    public static IEnumerable<ResourceBase> AudioTexGroupFilter(IEnumerable<ResourceBase> _in)
    {
      return _in.Where(_res => !(_res is GMAudioGroup) && !(_res is GMTextureGroup));
    }
    public static IEnumerable<ResourceBase> OfType<T>(IEnumerable<ResourceBase> _in)
    {
      // This matches the exact runtime type, so subclasses of T are excluded, unlike
      // Enumerable.OfType.
      return _in.Where(_res => _res.GetType() == typeof(T));
    }
  }
}
