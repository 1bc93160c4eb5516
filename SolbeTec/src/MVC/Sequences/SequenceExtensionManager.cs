/*
 * Finds sequence extension classes once the IDE has loaded, then asks them to build tracks and
 * keyframe data for types. Initialise only registers the discovery as a command; until that runs,
 * the extension list is null and both Try methods return false. Each lookup records which
 * extension accepted a type in a concurrent cache, so later requests for that type skip the scan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using SolbeTec.MVCFormat;
using SolbeTec.GUI;
using SolbeTec.Plugins;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVC.Sequences
{
    public static class SequenceExtensionManager
    {
        /// <summary>
        /// Null until discovery has found at least one extension class.
        /// </summary>
        private static IList<ISequenceExtension> ms_extensions = null;

        private static HashSet<int> ms_enabledGizmos = new HashSet<int>();
        public static WeakEvent<SequenceGizmoToggled> OnSequenceGizmoToggled;

        public static void Initialise()
        {
            long cid = 0;
            // Taken here rather than inside the callback, so the scan covers the assembly that
            // called Initialise and not whatever invokes the command.
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            // cid is captured by the closure, so the callback can remove its own command using the
            // id Command.add returned.
            cid = Command.add(() =>
            {
                // Every class assignable to ISequenceExtension is created through its
                // parameterless constructor, in the order DefinedTypes yields them; that order
                // later decides which extension wins a type.
                IList<TypeInfo> moduleTypes = callingAssembly.DefinedTypes.Where(t => t != null && t.IsClass && typeof(ISequenceExtension).IsAssignableFrom(t)).ToList();
                foreach (TypeInfo extension in moduleTypes)
                {
                    if (ms_extensions == null)
                    {
                        ms_extensions = new List<ISequenceExtension>(moduleTypes.Count);
                    }
                    ISequenceExtension ext = (ISequenceExtension)Activator.CreateInstance(extension);
                    ms_extensions.Add(ext);
                }
                Command.remove(cid);
            }, "LoadSequenceExtensions", "ide_loaded", "");
        }

        public static IEnumerable<ISequenceExtension> GetExtensions()
        {
            return ms_extensions;
        }

        /// <summary>
        /// Maps a type to the extension that accepted it, kept separately for tracks and for
        /// keyframes.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ISequenceExtension> ms_trackcache = new ConcurrentDictionary<Type, ISequenceExtension>();
        private static readonly ConcurrentDictionary<Type, ISequenceExtension> ms_keyframecache = new ConcurrentDictionary<Type, ISequenceExtension>();

        public static bool TryMakeTrack(Type _type, out GMBaseTrack_Model _track)
        {
            _track = null;
            if (ms_extensions == null)
            {
                return false;
            }
            // A cached type goes straight to its extension without asking SupportsTypeAsTrack
            // again.
            if (ms_trackcache.TryGetValue(_type, out ISequenceExtension cachedExtension))
            {
                _track = cachedExtension.CreateTrack(_type);
                return true;
            }
            // The first extension in load order that introduces tracks and supports the type wins
            // and is cached.
            foreach (ISequenceExtension extension in ms_extensions)
            {
                if (extension.IntroducesNewTrack && extension.SupportsTypeAsTrack(_type))
                {
                    _track = extension.CreateTrack(_type);
                    ms_trackcache.AddOrUpdate(_type, extension, (Type _t, ISequenceExtension _e) => extension );
                    return true;
                }
            }
            return false;
        }

        public static bool TryMakeKeyframe(object _value, out IKeyframeData _keyframe)
        {
            _keyframe = null;
            if (ms_extensions == null || _value == null)
            {
                return false;
            }
            // The cache key is the runtime type of the value, so subclasses are looked up on their
            // own.
            Type t = _value.GetType();

            if (ms_keyframecache.TryGetValue(t, out ISequenceExtension cachedExtension))
            {
                _keyframe = cachedExtension.CreateKeyframe(_value);
                return true;
            }

            foreach (ISequenceExtension extension in ms_extensions)
            {
                if (extension.IntroducesNewKeyframe && extension.SupportsTypeAsKeyframe(t))
                {
                    _keyframe = extension.CreateKeyframe(_value);
                    ms_keyframecache.AddOrUpdate(t, extension, (Type _t, ISequenceExtension _e) => extension );
                    return true;
                }
            }
            return false;
        }
    }
}
