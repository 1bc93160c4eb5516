using DalroMex.Feather.GML;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using SolbeTec.Resources;

namespace GameMakerLanguageServer
{
    /// <summary>
    /// Maps resources to their script file URIs in both directions and caches the file contents.
    /// The dictionaries are not locked.
    /// </summary>
    internal sealed class ResourceManager
    {
        Dictionary<Uri, ResourceBase> UriToResource = new Dictionary<Uri, ResourceBase>();
        Dictionary<ResourceBase, Uri> ResourceToUri = new Dictionary<ResourceBase, Uri>();
        Dictionary<ResourceBase, string> ContentCache = new Dictionary<ResourceBase, string>();

        /// <summary>
        /// Base folder for every script path. It has to be set before any path is resolved.
        /// </summary>
        public static string ProjectDirectory;

        /// <summary>
        /// Track the file's URI for fast lookup later
        /// </summary>
        /// <param name="r"></param>
        public void Register(ResourceBase r)
        {
            // Resolving the path fills both lookup maps, so TryGet can later find this resource by
            // its URI.
            ResolveScriptPath(r);
        }

        public ResourceBase TryGet(Uri uri)
        {
            if (UriToResource.TryGetValue(uri, out ResourceBase resource))
                return resource;
            return null;
        }

        /// <summary>
        /// Try to read the contents a few times to deal with races
        /// Locks happen when LSP temporarily/partially write the gml files.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        string? TryLoadContent(Uri uri)
        {
            // basic exponential backoff. ~1+2+4+8+16+32+64 ≈ 127ms
            for (int t = 1; t <= 64; t *= 2)
            {
                // An IOException usually means another writer still holds the file, so the read is
                // retried. Any other exception propagates.
                try
                {
                    // NOTE: encoding required for some localized messages (special characters for '²')
                    return File.ReadAllText(uri.LocalPath, Encoding.UTF8);
                }
                catch (IOException)
                {
                }
                // A file that is gone will not come back, so the retries stop early.
                if (!File.Exists(uri.LocalPath))
                    return null;

                // Waits 1, 2, 4, up to 64 ms, which is seven tries in all.
                Thread.Sleep(t);
            }
            return null;
        }

        /// <summary>
        /// Try to find the script file on disk and read its content.
        /// Content is cached from now on.
        /// </summary>
        /// <param name="resource"></param>
        /// <returns></returns>
        public string GetContent(ResourceBase resource)
        {
            // A failed read is never cached, so the next call will try the disk again.
            if (ContentCache.TryGetValue(resource, out var cached))
                return cached;

            var uri = ResolveScriptPath(resource);
            if (uri != null)
            {
                var content = TryLoadContent(uri);
                if (content != null)
                {
                    ContentCache[resource] = content;
                    return content;
                }
            }
            // A missing path or an unreadable file both give an empty string, not null.
            return "";
        }

        /// <summary>
        /// Clear the cached content. It will be refetched when needed.
        /// </summary>
        public void Remove(ResourceBase resource)
        {
            // Only the content is dropped. The URI mappings stay, so a changed file is re-read at
            // the same path.
            ContentCache.Remove(resource);
        }

        /// <summary>
        /// Attempt to find the a file on disk for a resource
        ///
        /// This requires ActiveConfiguration to be setup, and a project to be loaded:`MainProject.PathName`
        /// </summary>
        /// <param name="resource"></param>
        /// <returns></returns>
        public Uri ResolveScriptPath(ResourceBase resource)
        {
            // Resolved paths are cached for good. A resource with no path is looked up again on
            // every call.
            if (ResourceToUri.TryGetValue(resource, out Uri cachedUri))
                return cachedUri;

            var path = GetScriptPath(resource);

            if (path != null)
            {
                // GetFullPath normalises the separators and any relative parts of
                // ProjectDirectory, so URIs from the editor compare equal.
                var uri = new Uri(Path.GetFullPath(path)); // NOTE: Uri is left or right, since MainProject.PathName is partial
                ResourceToUri[resource] = uri;
                UriToResource[uri] = resource;
                return uri;
            }
            return null;
        }

        /// <summary>
        /// Attempt to find the script file for a resource
        /// </summary>
        /// <param name="resource"></param>
        /// <returns>Path.... or NULL if not found</returns>
        internal static string GetScriptPath(ResourceBase resource)
        {
            if (resource == null)
                throw new ArgumentNullException(nameof(resource));

            var StrBilder = new StringBuilder(128);
            StrBilder.Clear();
            StrBilder.Append(ProjectDirectory);
            StrBilder.Append('/');

            if (resource is GMScript)
            {
                StrBilder.Append("scripts");
                StrBilder.Append('/');
                StrBilder.Append(resource.name);
                StrBilder.Append('/');
                StrBilder.Append(resource.name);
            }
            else if (resource is GMEvent ev)
            {
                // Events whose parent is neither kind fall through and still get ".gml" appended
                // after only the project directory.
                if (ev.parent is GMObject)
                {
                    StrBilder.Append("objects");
                    StrBilder.Append('/');
                    StrBilder.Append(ev.parent.name);
                    StrBilder.Append('/');
                    StrBilder.Append(EventToString.GetEventName_Simple(ev.eventType, ev.eventNum, ev.collisionObjectId?.name));
                }
                else if (ev.parent is GMMoment)
                {
                    StrBilder.Append(ev.GetDirectory(null));
                    StrBilder.Append('/');
                    StrBilder.Append("moment_");
                    StrBilder.Append(ev.eventNum);
                }
            }
            else if (resource is GMRoom)
            {
                StrBilder.Append("rooms");
                StrBilder.Append('/');
                StrBilder.Append(resource.name);
                StrBilder.Append('/');
                StrBilder.Append("RoomCreationCode.gml");
                string StrPath = StrBilder.ToString();
                // Room creation code is optional, so a missing file counts as having no script.
                if (!FileIO.CheckFileExists(StrPath))
                    return null;
                return StrPath;
            }
            else if (resource is GMRInstance instance)
            {
                if (!instance.hasCreationCode)
                    return null;
                StrBilder.Append("rooms");
                StrBilder.Append('/');
                StrBilder.Append(instance.OwnerRoom.name);
                StrBilder.Append('/');
                StrBilder.Append(instance.GetCodePath(null));
                // Returns early because GetCodePath provides the whole file name, so ".gml" is not
                // appended.
                return StrBilder.ToString();
            }
            else
            {
                throw new InvalidOperationException("Unable to retrieve script contents for resource type '" + resource.name + "'");
            }

            StrBilder.Append(".gml");
            return StrBilder.ToString();
        }
    }
}
