using System;
using System.Collections.Generic;
using System.IO;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.Resources
{
	/// <summary>
	/// The object editors' event clipboard: one event (its type, number, collision object and code)
	/// copied or cut from an object and pasted into an object as a new event.
	/// </summary>
	public static class ObjectEventClipboard
	{
		private static int ms_eventType;
		private static int ms_eventNum;
		private static GMObject ms_collisionObject;
		private static string ms_code;
		private static bool ms_hasEvent;

		public static bool CanPaste => ms_hasEvent;

		/// <summary>Keeps the event's kind and the code its file holds now.</summary>
		public static void CopyEvent(GMEvent _event)
		{
			if (_event == null)
				return;
			ms_eventType = _event.eventType;
			ms_eventNum = _event.eventNum;
			ms_collisionObject = _event.collisionObjectId;
			string path = MacroExpansion.Expand(_event.adapter<GMEventAdapter>()?.GetCodePath() ?? string.Empty);
			ms_code = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
			ms_hasEvent = true;
		}

		/// <summary>Copies the event, then deletes it from the object (undoable through the module).</summary>
		public static void CutEvent(GMEvent _event, GMObject _object, object _module)
		{
			if (_event == null || _object == null)
				return;
			CopyEvent(_event);
			_object.adapter<GMObjectAdapter>()?.DeleteEvents(new List<GMEvent> { _event }, _module);
		}

		/// <summary>
		/// Adds the copied event, with its code, to the object; nothing is added when the object
		/// already has that event. The new event is handed to _onPasted.
		/// </summary>
		public static void PasteEvent(GMObject _object, object _module, GUIBase _focusParent, Action<GMEvent> _onPasted = null)
		{
			if (!ms_hasEvent || _object == null)
				return;
			GMEvent newEvent = _object.adapter<GMObjectAdapter>()?.AddNewEvent(ms_eventType, ms_eventNum, ms_collisionObject, _module, ms_code);
			if (newEvent != null)
				_onPasted?.Invoke(newEvent);
		}
	}
}
