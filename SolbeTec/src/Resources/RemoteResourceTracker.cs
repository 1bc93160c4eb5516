/*
 * Keeps a cached set of the user project's remote resources and tells registered callbacks when
 * that set changes. Registering the first callback hooks the project's change, removal and
 * remote-asset hints, which only mark the cache dirty. The rescan itself runs later: from an
 * idle-time action, after a NotifyInterest hint, or on demand in GetRemoteResources. Unregistering
 * the last callback unhooks the project and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Core.CoreOS.Library;

namespace SolbeTec.Resources
{
	public static class RemoteResourceTracker
	{
		private static UserIdleTimeAction m_idleTimeAction;
		private static GMProject m_project;
		private static List<Action> m_callbacks = new List<Action>();
		private static bool Dirty = true;
		private static HashSet<ResourceBase> m_remoteResources = new HashSet<ResourceBase>();

		public static void RegisterCallback(Action _callback)
		{
			if (!m_callbacks.Contains(_callback))
			{
				m_callbacks.Add(_callback);
				// Activation depends on whether a project is watched, so a callback added while
				// none is watched also calls Activate, which reads ProjectInfo.UserProject again.
				if (WatchedProject == null)
					Activate();
			}
		}

		public static void UnregisterCallback(Action _callback)
		{
			if (m_callbacks.Remove(_callback) && !m_callbacks.Any())
				Deactivate();
		}

		public static void NotifyInterest()
		{
			if (Dirty)
				m_idleTimeAction?.Hint();
		}

		private static GMProject WatchedProject
		{
			get { return m_project; }
			set
			{
				// Returning early for the same project keeps the handlers from being subscribed
				// twice.
				if (value == m_project)
					return;

				if (m_project != null)
				{
					m_project.StopWatchingForChange(OnProjectChanged, null);
					m_project.OnResourceRemoved -= OnProjectResourceRemoved;
					m_project.HintRemoteAssetsChanged = null;
				}

				m_project = value;

				if (m_project != null)
				{
					m_project.StartWatchingForChange(OnProjectChanged, null);
					m_project.OnResourceRemoved += OnProjectResourceRemoved;
					m_project.HintRemoteAssetsChanged = OnProjectRemoteAssetsChanged;
				}
			}
		}

		private static void Activate()
		{
			if (m_idleTimeAction == null)
				m_idleTimeAction = UserIdleTimeActionManager.NewIdleAction(UpdateRemoteResources, 500, 1000);

			WatchedProject = ProjectInfo.UserProject;
			Dirty = true;
			UpdateRemoteResources();
		}

		private static void Deactivate()
		{
			WatchedProject = null;
			m_remoteResources.Clear();
		}

		private static void OnProjectRemoteAssetsChanged()
		{
			Dirty = true;
		}

		private static void OnProjectResourceRemoved(ResourceBase _res)
		{
			if (_res is GMSequence)
				Dirty = true;
		}

		private static void OnProjectChanged(object _res, string _prop)
		{
			// Once dirty, a rescan is already pending, so later changes add nothing.
			if (Dirty)
				return;

			if (_prop == "tracks")
			{
				GMSequence sequence = _res as GMSequence;
				if (_res is GMBaseTrack || (sequence != null && !(sequence.parent is GMSprite)))
					Dirty = true;
			}
		}

		public static ImmutableArray<ResourceBase> GetRemoteResources(object _requester = null)
		{
			UpdateRemoteResources(_requester);
			return m_remoteResources.ToImmutableArray();
		}

		private static void UpdateRemoteResources()
		{
			UpdateRemoteResources(null);
		}

		private static void UpdateRemoteResources(object _requester)
		{
			if (!Dirty)
				return;

			Dirty = false;

			GMProject project = ProjectInfo.UserProject;
			ImmutableArray<ResourceBase> found = project == null
				? ImmutableArray<ResourceBase>.Empty
				: ExtensionsForGMProject.FindRemoteResources(project);

			var resources = new HashSet<ResourceBase>(found);
			// If the set has the same members, in any order, the cache and callbacks are left
			// untouched.
			if (resources.SetEquals(m_remoteResources))
				return;

			m_remoteResources = resources;

			foreach (Action callback in m_callbacks)
			{
				// A callback whose Target is the requesting object is skipped, because that caller
				// gets the result directly from GetRemoteResources.
				if (_requester == null || callback.Target != _requester)
					callback?.Invoke();
			}
		}
	}
}
