using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec
{
	/// <summary>
	/// The IDE's events, default font and frame-rate state that its other pieces and the plugins
	/// use: project and user events, and what the main loop reads each frame.
	/// </summary>
	public static partial class IDE
	{
		#region Project and user events

		/// <summary>
		/// What listeners of OnProjectLoaded are told: the project now open.
		/// </summary>
		public class ProjectLoadedMessage
		{
			public GMProject Project { get; }

			public ProjectLoadedMessage(GMProject _project)
			{
				Project = _project;
			}
		}

		/// <summary>
		/// OnProjectLoaded takes listeners with the message and without it; both run on Throw.
		/// </summary>
		public sealed class ProjectLoadedEvent
		{
			private WeakEventStruct<Action> m_plain = new WeakEventStruct<Action>();
			private WeakEventStruct<Action<ProjectLoadedMessage>> m_withMessage = new WeakEventStruct<Action<ProjectLoadedMessage>>();

			public bool HasListeners => m_plain.HasListeners || m_withMessage.HasListeners;

			public void DoEveryTime(Action _delegate) => m_plain.DoEveryTime(_delegate);
			public void DoEveryTime(Action<ProjectLoadedMessage> _delegate) => m_withMessage.DoEveryTime(_delegate);
			public void DoOnce(Action _delegate) => m_plain.DoOnce(_delegate);
			public void DoOnce(Action<ProjectLoadedMessage> _delegate) => m_withMessage.DoOnce(_delegate);
			public bool Remove(Action _delegate) => m_plain.Remove(_delegate);
			public bool Remove(Action<ProjectLoadedMessage> _delegate) => m_withMessage.Remove(_delegate);

			/// <summary>
			/// Called from inside a listener: removes that listener.
			/// </summary>
			public void RemoveThis()
			{
				m_plain.RemoveThis();
				m_withMessage.RemoveThis();
			}

			public void Throw(ProjectLoadedMessage _message)
			{
				m_withMessage.Throw(_message);
				m_plain.Throw();
			}

			// "+=" / "-=" add and remove listeners, as on the other events.
			public static ProjectLoadedEvent operator +(ProjectLoadedEvent _e, Action _delegate) { _e.DoEveryTime(_delegate); return _e; }
			public static ProjectLoadedEvent operator +(ProjectLoadedEvent _e, Action<ProjectLoadedMessage> _delegate) { _e.DoEveryTime(_delegate); return _e; }
			public static ProjectLoadedEvent operator -(ProjectLoadedEvent _e, Action _delegate) { _e.Remove(_delegate); return _e; }
			public static ProjectLoadedEvent operator -(ProjectLoadedEvent _e, Action<ProjectLoadedMessage> _delegate) { _e.Remove(_delegate); return _e; }
		}

		public delegate void ProjectSavedEvent(bool _success, Exception _serialiseException);

		public static ProjectLoadedEvent OnProjectLoaded = new ProjectLoadedEvent();
		public static WeakEventStruct<Action> OnProjectLoadBegun = new WeakEventStruct<Action>();
		public static WeakEventStruct<Action> OnProjectCloseBegin = new WeakEventStruct<Action>();
		public static WeakEventStruct<Action> OnProjectClosed = new WeakEventStruct<Action>();
		public static WeakEventStruct<Action> OnProjectSaving = new WeakEventStruct<Action>();
		public static WeakEventStruct<ProjectSavedEvent> OnProjectSaved = new WeakEventStruct<ProjectSavedEvent>();

		public static WeakEventStruct<Action> OnInitialised = new WeakEventStruct<Action>();
		public static WeakEventStruct<Action> OnLicenseChanged = new WeakEventStruct<Action>();
		public static WeakEventStruct<Action> OnUserChanged = new WeakEventStruct<Action>();
		public static WeakEventStruct<Action> OnSystemFontsUpdated = new WeakEventStruct<Action>();
		public static WeakEventStruct<Action> OnRestoreLayout = new WeakEventStruct<Action>();
		public static WeakEventStruct<Action> OnCompleteLayoutRestore = new WeakEventStruct<Action>();
		public static WeakEventStruct<Action<string>> OnDefaultFontChanged = new WeakEventStruct<Action<string>>();

		#endregion

		#region Default font

		// set from the ${default_font*} macros (SetDefaultFontsAndStyleFromMacros)
		private static string m_defaultFont = "Open Sans";
		public static int DefaultFontSize { get; set; } = 10;
		public static eFontStyleFlags DefaultFontStyle { get; set; } = eFontStyleFlags.None;
		public static eRenderMode DefaultFontStyleAA { get; set; } = eRenderMode.Normal;
		public static string DefaultFontStyleName { get; set; } = "Regular";

		#endregion

		#region Frame rate

		// the "General Settings" maximum frame rate and its power-saving shares, until preferences load
		private static double m_FPS = 60;
		private static double m_BatteryFPS = 30;
		private static double m_NotActiveFPS = 15;

		public static double FPS
		{
			get { return m_FPS; }
			private set { m_FPS = value; }
		}

		/// <summary>
		/// Whether the last frame slept, how many frames slept, and the frames run, for the debug
		/// frame-rate display.
		/// </summary>
		public static bool Slept { get; private set; }
		public static int SleptCount { get; private set; }
		public static int FPSLoopCount { get; private set; }

		#endregion
	}
}
