/*
 * Stores notifications in one dictionary keyed by category and pushes them to every
 * NotificationButton gadget on each desktop of the IDE's window manager. A lock on that dictionary
 * guards every read and write. Adding or dismissing changes the dictionary under the lock first,
 * then gives each button a fresh copy from Snapshot, so no button holds the live lists. Adding
 * also shows the new notification's pop-up on each button. Without a window manager the store
 * still changes but no button is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.User.Notifications
{
	/// <summary>
	/// Keeps the notifications by category and shows them on every notification button of the
	/// open desktops: the hub list, and a pop-up for a new one.
	/// </summary>
	public static class NotificationManager
	{
		/// <summary>
		/// Whether new notifications pop up, and the shortest time (ms) a pop-up stays.
		/// </summary>
		public class NotificationSettings
		{
			public bool NotificationPopups { get; set; } = true;
			public int NotificationFadeOut { get; set; } = 5000;
		}

		public static NotificationSettings Settings { get; } = new NotificationSettings();

		private static Dictionary<string, List<Notification>> ms_notifications = new Dictionary<string, List<Notification>>();

		public static void Initialise()
		{
			lock (ms_notifications)
				ms_notifications.Clear();
		}

		public static Notification CreateNotification(string _localisedCategory, string _label, string _command = null, object _param = null)
		{
			// The parameter is always wrapped in a one-element array, so a null _param gives param
			// = { null } rather than a null array.
			return new Notification { id = Guid.NewGuid().ToString(), localisedCategory = _localisedCategory, label = _label, command = _command, param = new object[] { _param } };
		}

		public static Notification CreateLocalisedNotification(string _localisedCategory, string _localisedLabel, string[] _args, string _command = null, object _param = null)
		{
			return new Notification { id = Guid.NewGuid().ToString(), localisedCategory = _localisedCategory, localisedLabel = _localisedLabel, localisedLabelArgs = _args, command = _command, param = new object[] { _param } };
		}

		public static void AddNotification(Notification _notification)
		{
			if (_notification == null)
				return;
			lock (ms_notifications)
			{
				// A null category is filed under the empty-string key, so it still gets a list of
				// its own.
				string category = _notification.localisedCategory ?? "";
				if (!ms_notifications.TryGetValue(category, out var list))
					ms_notifications[category] = list = new List<Notification>();
				list.Add(_notification);
			}
			ForEachButton(_button =>
			{
				// Snapshot is taken once per button, so each button gets its own copy of the
				// dictionary and of every list in it.
				_button.SetNotifications(Snapshot());
				_button.ShowNotificationMessage(_notification);
			});
		}

		/// <summary>
		/// Removes a notification; _updateButtons also takes it off the buttons' lists.
		/// </summary>
		public static void DismissNotification(Notification _notification, bool _updateButtons)
		{
			if (_notification == null)
				return;
			lock (ms_notifications)
			{
				// The object is removed from every category list by reference, because
				// Notification does not override Equals. A list that becomes empty stays in the
				// dictionary.
				foreach (var list in ms_notifications.Values)
					list.Remove(_notification);
			}
			if (_updateButtons)
				ForEachButton(_button => _button.SetNotifications(Snapshot()));
		}

		private static Dictionary<string, List<Notification>> Snapshot()
		{
			lock (ms_notifications)
				return ms_notifications.ToDictionary(_kv => _kv.Key, _kv => _kv.Value.ToList());
		}

		private static void ForEachButton(Action<NotificationButton> _action)
		{
			WindowManager windowManager = IDE.WindowManager;
			if (windowManager == null)
				return;
			foreach (int id in windowManager.Desktops)
				windowManager.GetDesktopDetails(id)?.ForEachGadgetOnDesktop<NotificationButton>(_action);
		}
	}
}
