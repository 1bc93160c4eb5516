/*
 * Static debugger helpers: byte counts scaled and formatted as text, a process-wide cache mapping
 * extension functions to script text, and resource naming. CodeKeyName builds a key string from a
 * resource and an optional sub-resource such as an event or a room instance.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Resources;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.MiscPlugins.Debugger
{
	static class DebuggerHelpers
	{
		/// <summary>
		/// Static, so entries last for the life of the process and are shared by every caller;
		/// saving the same function again replaces its script.
		/// </summary>
		private static IDictionary<GMExtensionFunction, string> m_extensionCache = new Dictionary<GMExtensionFunction, string>();

		public static string PrettyBytes(this int _bytes, int _size, bool _decimal = false) => PrettyBytes((double)_bytes, _size, _decimal);

		public static string PrettyBytes(this double _bytes, int _size = 2, bool _decimal = true)
		{
			int i = 0;
			while (i++ < _size) _bytes /= 1024;
			return String.Format(_decimal ? "{0:0.00}" : "{0:0}", _bytes);
		}

		public static void SaveExtensionFunction(GMExtensionFunction _function, string _script)
		{
			m_extensionCache[_function] = _script;
		}

		public static string GetExtensionFunction(GMExtensionFunction _function)
		{
			// The dictionary indexer throws KeyNotFoundException when nothing was saved for the
			// function.
			return m_extensionCache[_function];
		}

		public static string GetResourceFilename(ResourceBase _resource, ResourceBase _subresource)
		{
			return ResourcesHelper.GetResourceCodePath(_resource, _subresource);
		}

		public static class ResourceView
		{
			public static string CodeKeyName(ResourceBase _resource, ResourceBase _subResource)
			{
				if (_resource is GMScript)
				{
					return _resource.name;
				}
				else if (_resource is GMObject)
				{
					GMObject parent = (GMObject)_resource;
					GMEvent instance = _subResource as GMEvent;
					if (instance != null)
					{
						if (instance.collisionObjectId != null)
							return string.Format("{0}_{1}", parent.name, instance.collisionObjectId.name);
						// Collision events are named after the other object; other events use the
						// event type and number, e.g. Obj_2_5 for object Obj, type 2, number 5.
						return string.Format("{0}_{1}_{2}", parent.name, instance.eventType, instance.eventNum);
					}
				}
				else if (_resource is GMRoom)
				{
					GMRoom scene = (GMRoom)_resource;
					GMRInstance instance = _subResource as GMRInstance;
					if (instance != null)
					{
						return string.Format("{0}_{1}", scene.name, instance.name);
					}
					return scene.name;
				}
				else if (_resource is GMTimeline)
				{
					GMTimeline parent = (GMTimeline)_resource;
					GMEvent instance = _subResource as GMEvent;
					if (instance != null)
					{
						return string.Format("{0}_{1}", parent.name, instance.eventNum);
					}
				}
				// Reached for objects or timelines without an event sub-resource, and for any
				// other resource type.
				return null;
			}
		}
	}
}
