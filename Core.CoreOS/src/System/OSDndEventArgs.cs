using System.Collections.Generic;

namespace Core.CoreOS.System
{
	/// <summary>
	/// One step of a drag and drop from the OS: its kind, the mouse within the window and the files.
	/// </summary>
	public class OSDndEventArgs : EventArgs
	{
		public eOSDndEventType Type { get; }
		public float MouseX { get; }
		public float MouseY { get; }
		public IReadOnlyList<string> FileNames { get; }

		public OSDndEventArgs(eOSDndEventType _type, float _mouseX, float _mouseY, IReadOnlyList<string> _fileNames)
		{
			Type = _type;
			MouseX = _mouseX;
			MouseY = _mouseY;
			FileNames = _fileNames;
		}
	}
}
