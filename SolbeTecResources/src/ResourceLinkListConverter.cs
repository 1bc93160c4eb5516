/*
 * Writes a list of resources as name and path pairs. On reading, each valid pair becomes a null
 * placeholder in the list, plus a link registered with ProjectInfo.AddIdReferenceLink. The link is
 * keyed by the owning resource from the serializer context and a slash-separated path to the list
 * slot.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{
  public sealed class ResourceLinkListConverter<T> : JsonConverter where T : ResourceBase
  {
    public override bool CanRead { get { return true; } }
    public override bool CanWrite { get { return true; } }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      System.Collections.IList c = value as System.Collections.IList;
      if (c != null)
      {
        List<ResourceLinkTarget> targets = new List<ResourceLinkTarget>(
        from res in c.OfType<ResourceBase>()
        select new ResourceLinkTarget { name = res.name, path = res.GetHostedFilePath() });

        serializer.Serialize(writer, targets);
      }
      else
        serializer.Serialize(writer, null);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      var targets = serializer.Deserialize<List<ResourceLinkTarget>>(reader);
      // A JSON null leaves the existing list untouched; otherwise a missing list is replaced by a
      // new ResourceList.
      if (targets == null)
        return existingValue;

      // Add a placeholder for every valid entry
      System.Collections.Generic.IList<T> l = existingValue as System.Collections.Generic.IList<T>;
      if (l == null)
        existingValue = l = new ResourceList<T>();

      int c = 0;
      foreach (var t in targets)
      {
        if (t != null && !string.IsNullOrWhiteSpace(t.name) && !string.IsNullOrWhiteSpace(t.path))
        {
          // it'll find the proper name, has to be done
          var path = reader.Path.Replace('[', '/').Replace("]", "").Replace('.', '/') + "/" + (c++);
          ProjectInfo.AddIdReferenceLink(new ResourceLocator(serializer.Context.Context as ResourceBase, path, false), t.name, t.path);
          l.Add(null);
        }
      }
      return existingValue;
    }

    public override bool CanConvert(Type objectType)
    {
      return typeof(System.Collections.IList).IsAssignableFrom(objectType);
    }
  }
}
