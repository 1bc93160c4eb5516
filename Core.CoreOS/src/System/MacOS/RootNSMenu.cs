using System;
namespace Core.CoreOS.System.MacOS;

/// <summary>
/// A menu that is the root of a menu bar. It provides additional functionality
/// to the base NSMenu class.
/// </summary>
public sealed class RootNSMenu : NSMenu {
	private bool m_isOpen;
	/// <summary>
	/// MinValue makes HasJustClosed false until the first close.
	/// </summary>
	private DateTime m_lastCloseTime = DateTime.MinValue;

	public RootNSMenu(string name) : base(name) {
	}

	/// <summary>
	/// Whether the menu is currently open.
	/// </summary>
	public bool IsOpen {
		get => m_isOpen;
		set {
			m_isOpen = value;
			if (!value) {
				// Every false assignment restamps the close time, even if the menu was already
				// closed, so repeated close calls keep extending the "just closed" window.
				m_lastCloseTime = DateTime.Now;
			}
		}
	}

	/// <summary>
	/// Whether a close event has just occured. This is used to determine to not
	/// handle an show/close event that is too quickly being called after another.
	/// </summary>
	public bool HasJustClosed => DateTime.Now - m_lastCloseTime < HasJustClosedThreshold;


	/// <summary>
	/// Threshold of time since the last close event that can be considered
	/// "just closed"
	/// </summary>
	public static TimeSpan HasJustClosedThreshold { get; set; } = TimeSpan.FromMilliseconds(50);
}
