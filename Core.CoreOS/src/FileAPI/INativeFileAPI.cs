/*
 * Contract for platform file services: volume add and remove events, dialog creation, and opening
 * a file or its location.
 */
namespace Core.CoreOS.FileAPI
{
	public interface INativeFileAPI
	{
		event OnVolumeDeviceChanged VolumeDeviceAdded;
		event OnVolumeDeviceChanged VolumeDeviceRemoved;

		IOpenFileDialog CreateOpenFileDialog();
		ISaveFileDialog CreateSaveFileDialog();
		void OpenFileExplorerAtLocation(string _filename);
		void OpenFile(string _filename);
	}
}
