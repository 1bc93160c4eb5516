/*
 * Builds the NSIS installer settings panel and keeps its widgets and the Windows options resource
 * in step. Initialise stores the preference value and the options resource, then loads the layout;
 * the layout-created handler finds the child gadgets, wires reset, browse and edit buttons, and
 * applies the stored paths. Chosen files are copied into the options config directory and the
 * resulting paths are written back to mOptions. Copies are bracketed by IgnoreResource and
 * UnignoreResource on the project watcher for mOptions; for edits, the release happens only when
 * the external editor process exits.
 */
namespace SolbeTec.GUI.Gadgets.Settings {

using System;
using System.Reflection;
using SolbeTec.GUI.Layout;

[SettingsGadget(Core.Utils.Preferences.ePrefType.children, typeof(NSISInstallScripts))]
public class NSISInstallerGadget : Grid, ISettingsGadget {
	/// <summary>
	/// Each event is kept in a private struct field and exposed through a ref-returning property,
	/// so subscribers add to the stored struct itself rather than to a copy of it.
	/// </summary>
	private Core.Utils.WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new Core.Utils.WeakEventStruct<InputValueChanged>();
	public ref Core.Utils.WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
	private Core.Utils.WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new Core.Utils.WeakEventStruct<InputValueChanged>();
	public ref Core.Utils.WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;

	public void Initialise(Core.Utils.Preferences.Preference _pref, SolbeTec.Resources.GMOptionsBase _optionsResourceID) {
		StyleName = "nsisinstallergadget_style";
		
		OnRender.DoEveryTime(base.RenderContent);
		OnLayoutCreated.DoOnce(Gadget_LayoutCreated);
		
		// The `as` casts give null on a type mismatch; ApplySettings is only run from the layout
		// handler when mSettings is not null.
		mSettings = (_pref.value as NSISInstallScripts);
		mOptions = (_optionsResourceID as SolbeTec.Resources.GMWindowsOptions);
	
		AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_nsisinstallergadget")));	

		// Comes after mSettings, mOptions and the layout are set, because the handler registered
		// with DoOnce reads all three.
		LayoutCreated();
	}

	private void Gadget_LayoutCreated() {
		mFinishedImage = FindGadget<Image>("installer_finished");
		mHeaderImage = FindGadget<Image>("header_image");
	
		mFinishedBrowse = FindGadget<Button>("installer_finished_browse");
		mHeaderBrowse = FindGadget<Button>("header_image_browse");
	
		mLicensePath = FindGadget<FileInputGadget>("license_path");
		// Restricts the license picker to *.txt; the script picker below uses *.nsi.
		mLicensePath.SetFilterType("FileFilters_InstallerLicense", "*.txt");
	
		mScriptPath = FindGadget<FileInputGadget>("install_script_path");
		mScriptPath.SetFilterType("FileFilters_IntallerScript", "*.nsi");
	
		mEditLicense = FindGadget<Button>("edit_license");
		mEditScripts = FindGadget<Button>("edit_scripts");
	
		Button resetLicense = FindGadget<Button>("ResetLicense");
		Button resetScript = FindGadget<Button>("ResetScript");
	
		if (resetLicense != null) {
			resetLicense.OnButtonClick.DoEveryTime(delegate {
				// Reset writes the same default path to both the text box and the option, e.g.
				// RalvoVel.Combine of "${base_options_dir}", "windows", "installer",
				// "license.txt", with the macro left unexpanded.
				mLicensePath.Text = Core.Utils.RalvoVel.Combine("${base_options_dir}","windows","installer","license.txt");
				mOptions.option_windows_license = mLicensePath.Text;
			});
		}
	
		if (resetScript != null) {
			resetScript.OnButtonClick.DoEveryTime(delegate {
				mScriptPath.Text = Core.Utils.RalvoVel.Combine("${base_options_dir}","windows","installer","nsis_script.nsi");
				mOptions.option_windows_nsis_file = mScriptPath.Text;
			});
		}
	
		if (mFinishedBrowse != null && mFinishedImage != null) {
			mFinishedBrowse.OnButtonClick.DoEveryTime(delegate {
				// The last two arguments are the required pixel size: 164×314 for the finished
				// image, 150×57 for the header.
				BrowseForImage(mFinishedImage, Core.Utils.RalvoVel.Combine("installer","finished.bmp"), 164, 314);
			});
		}
	
		if (mHeaderBrowse != null && mHeaderImage != null) {
			mHeaderBrowse.OnButtonClick.DoEveryTime(delegate {
				BrowseForImage(mHeaderImage, Core.Utils.RalvoVel.Combine("installer","header.bmp"), 150, 57);
			});
		}
	
		if (mEditLicense != null && mLicensePath != null) {
			mEditLicense.OnButtonClick.DoEveryTime(delegate {
				string target = mOptions.option_windows_license;
				OnEdit(target, mLicensePath);
			});
		}
	
		if (mEditScripts != null && mScriptPath != null) {
			mEditScripts.OnButtonClick.DoEveryTime(delegate {
				string target = mOptions.option_windows_nsis_file;
				OnEdit(target, mScriptPath);
			});
		}
	
		if (mSettings != null) {
			ApplySettings();
		}
	
		// Forwarding is only wired if OnValueChanged already has listeners when the layout is
		// created; listeners added later get no child-gadget forwarding.
		if (OnValueChanged.HasListeners) {
			// Hook up onvaluechanged event callbacks to the ones for the relvent Gadgets.
			if (mFinishedImage != null) {
				mFinishedImage.OnValueChanged.DoEveryTime(delegate(string value) {
					OnValueChanged.Throw(value);
				});
			}
	
			if (mHeaderImage != null) {
				mHeaderImage.OnValueChanged.DoEveryTime(delegate(string value) {
					OnValueChanged.Throw(value);
				});
			}
	
			if (mLicensePath != null) {
				mLicensePath.OnValueChanged.DoEveryTime(delegate(string value) {
					// Ignores paths that do not exist yet, such as partial text typed into the
					// box.
					if (!SolbeTec.Resources.FileIO.CheckFileExists(value)) {
						return;
					}
	
					// Stops when the chosen file already is the configured license after macro
					// expansion, so a file is never copied onto itself.
					if (value == Core.Utils.MacroExpansion.Expand(mOptions.option_windows_license)) {
						return;
					}
	
					string fileName = Core.Utils.RalvoVel.GetFileName(value);
					// For a pick of "C:\docs\eula.txt", fileName is "eula.txt" and savePath is
					// RalvoVel.Combine("installer", "eula.txt"); GetConfigFilePath then places it
					// under the options config directory.
					string savePath = Core.Utils.RalvoVel.Combine("installer", fileName);
					var file = mOptions.GetConfigFilePath(savePath);
	
					SolbeTec.Resources.ProjectInfo.Current?.Watcher?.IgnoreResource(mOptions);
	
					SolbeTec.Resources.FileIO.CopyFile(value, Core.Utils.MacroExpansion.Expand(file));
	
					SolbeTec.Resources.ProjectInfo.Current?.Watcher?.UnignoreResource(mOptions);
	
					// Listeners receive the short savePath, not the original picked path; setting
					// the text afterwards makes the next event match the check above and return
					// early.
					OnValueChanged.Throw(savePath);
					mOptions.option_windows_license = savePath;
					mLicensePath.Text = mOptions.option_windows_license;
				});
			}
	
			if (mScriptPath != null) {
				mScriptPath.OnValueChanged.DoEveryTime(delegate(string value) {
					if (!SolbeTec.Resources.FileIO.CheckFileExists(value)) {
						return;
					}
	
					// Same flow as the license handler: skip missing or unchanged files, copy the
					// file into "installer" under the config path, then store the relative
					// savePath.
					if (value == Core.Utils.MacroExpansion.Expand(mOptions.option_windows_nsis_file)) {
						return;
					}
	
					string fileName = Core.Utils.RalvoVel.GetFileName(value);
					string savePath = Core.Utils.RalvoVel.Combine("installer", fileName);
					var file = mOptions.GetConfigFilePath(savePath);
	
					SolbeTec.Resources.ProjectInfo.Current?.Watcher?.IgnoreResource(mOptions);
	
					SolbeTec.Resources.FileIO.CopyFile(value, Core.Utils.MacroExpansion.Expand(file));
	
					SolbeTec.Resources.ProjectInfo.Current?.Watcher?.UnignoreResource(mOptions);
	
					OnValueChanged.Throw(savePath);
	
					mOptions.option_windows_nsis_file = savePath;
					mScriptPath.Text = mOptions.option_windows_nsis_file;
				});
			}
		}
	}

	private void ApplySettings() {
		if (mFinishedImage != null) {
			// Stored option values may contain macros, so they are expanded before the image
			// gadgets load them.
			mFinishedImage.ImagePath = Core.Utils.MacroExpansion.Expand(mOptions.option_windows_installer_finished);
		}
	
		if (mHeaderImage != null) {
			mHeaderImage.ImagePath = Core.Utils.MacroExpansion.Expand(mOptions.option_windows_installer_header);
		}
	
		if (mScriptPath != null) {
			// Text inputs receive the raw option strings, macros included; OnEdit later expands
			// them.
			mScriptPath.ValueFromString(mOptions.option_windows_nsis_file);
		}
	
		if (mLicensePath != null) {
			mLicensePath.ValueFromString(mOptions.option_windows_license);
		}
	}

	public object GetSettings() {
		// UpdateSettings only requests a project save; mSettings itself is returned as held.
		UpdateSettings();
		return mSettings;
	}
	
	public void UpdateValue(Core.Utils.Preferences.Preference _pref) {
		// Only the last dotted segment of the preference name is matched, e.g. "a.b.license"
		// matches a property whose Prefs full_name is "license"; the first match wins.
		string[] valueName = _pref.name.Split('.');
		string lastValueName = valueName[valueName.Length - 1];
	
		var props = typeof(NSISInstallScripts).GetProperties();
		foreach (var prop in props) {
			var customAttribute = prop.GetCustomAttribute<Core.Utils.Preferences.Prefs>();
			if (customAttribute != null && customAttribute.full_name.Equals(lastValueName)) {
				Core.Utils.Preferences.PreferencesManager.SetValue(_pref.value, mSettings, prop);
				break;
			}
		}
	
		// Runs even when no property matched, so the widgets are always refreshed from mOptions.
		ApplySettings();
	}

	public void UpdateSettings() {
		SolbeTec.Resources.FileIO.RequestProjectSave();
	}
		
	public void BrowseForImage(Image _image, string _path, int _width, int _height) { 
		global::Core.CoreOS.FileAPI.IOpenFileDialog dlg = FileAPI.FileSystem.OpenFileDialog();
		dlg.Filters.Add(new Tuple<string, string>(Core.Utils.Language.GetString("FileFilters_Info", "BMP"), "*.bmp"));
		dlg.MultiSelect = false;
		// Opens the dialog in the folder of the image's current value.
		dlg.InitialDirectory = Core.Utils.RalvoVel.GetDirectoryName(_image.ValueToString());
		dlg.ShowDialog(delegate(object a, object b) {
			string filename = (string) a;
			// Blocks until the existence check finishes; a missing or unreadable file ends the
			// callback silently.
			if (FileAPI.FileSystem.FileExists(filename).wait() != global::Core.CoreOS.FileAPI.FileError.OK) {
				return;
			}
	
			// Passing -1 for either size skips the dimension and alpha checks.
			if (-1 != _width && -1 != _height) {
				// Sanity check image size.
				var image = Core.Utils.TelvoTia.FromFilename(filename);
				if (image != null) // if fails just trust the user. they probably know better than the parsing logic anyway
				{
					if (image.Width != _width || image.Height != _height) {
						// Example: a 150×60 header fails against 150×57, and the warning gets the
						// arguments {"150","57","150","60"}; nothing is copied.
						MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_NotExpectedDimensions", new string[] { _width.ToString(), _height.ToString(), image.Width.ToString(), image.Height.ToString() });
						return;
					}
	
					// Images with an alpha channel are rejected even when the size matches.
					if (image.HasAlpha) {
						MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_IncorrectFormat");
						return;
					}
				}
			}
	
			// Copying only happens when a different file is chosen; picking the image already
			// shown changes nothing.
			if (_image.ImagePath != filename) {
				// we need to copy the file.
	
				string newPath = mOptions.GetConfigFilePath(_path);
	
				FileAPI.SourceControlAction scmBitmapCopy = new FileAPI.SourceControlAction("NSIS: image copy");
				scmBitmapCopy.AddDirectory(Core.Utils.RalvoVel.GetDirectoryName(newPath));
				scmBitmapCopy.CopyFile(filename, newPath);
				// The image and its option field are updated only after the source-control copy
				// completes; the option written is chosen by comparing _image with the two image
				// fields.
				scmBitmapCopy.OnCompleted.DoEveryTime(delegate(string _description, object _userdata) { 
					_image.ImagePath = newPath;
					// we just copied a bitmap. we need to hook it up.
	
					if (_image == mFinishedImage) {
						mOptions.option_windows_installer_finished = newPath;
					} else if (_image == mHeaderImage) {
						mOptions.option_windows_installer_header = newPath;
					}
				});
				scmBitmapCopy.End(true);
			}
		}, delegate(global::Core.CoreOS.FileAPI.FileError a, string b, object c) {
			global::Core.CoreOS.FileAPI.FileError readErr = a;
			string filename = b;
			// Cancelling the dialog is silent; any other error shows a warning that includes the
			// file name.
			if (readErr != global::Core.CoreOS.FileAPI.FileError.Cancelled) {
				MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_FileError", new string[] { filename });
			}
		});
	}

	public void OnEdit(string _copyTo, FileInputGadget _gadget) {
		// Clean up macros so we copy the full path.
		string newPath = Core.Utils.MacroExpansion.Expand(_copyTo);
		// The gadget value is resolved through ResourceReferencePath and expanded, so both paths
		// are full paths before they are compared.
		string oldPath = Core.Utils.MacroExpansion.Expand(SolbeTec.Resources.FileIO.ResourceReferencePath(_gadget.ValueToString()));
	
		// Ok, we might need to copy this bad boy.
		SolbeTec.Resources.ProjectInfo.Current?.Watcher?.IgnoreResource(mOptions);
		// Copies when the current file differs from the configured target (ignoring case) or when
		// the target does not exist yet; otherwise the target is edited in place.
		if (!newPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase) || SolbeTec.Resources.FileIO.CheckFileExists(newPath) == false) {
			// we need to copy the file.
			FileAPI.SourceControlAction scmEditCopy = new FileAPI.SourceControlAction("NSIS: script copy");
			scmEditCopy.AddDirectory(Core.Utils.RalvoVel.GetDirectoryName(newPath));
			scmEditCopy.CopyFile(oldPath, newPath);
			scmEditCopy.OnCompleted.DoEveryTime(delegate(string _description, object _userdata) { 
				// The editor opens only after the copy completes, and the gadget is then pointed
				// at the copied file.
				OpenExternalTextEditor(newPath, mOptions);
	
				_gadget.ValueFromString(newPath);
			});
			scmEditCopy.End(true);
		} else {
			OpenExternalTextEditor(newPath, mOptions);
		}
	}

	private void OpenExternalTextEditor(string _path, SolbeTec.Resources.ResourceBase _optionId) {
		System.Diagnostics.Process proc = new System.Diagnostics.Process();
	
		switch(global::Core.CoreOS.System.Platform.OSType) {
			case eOSType.Windows: {
				// Reads the shell "edit" command registered for text files and strips the "%1"
				// placeholder, so the path can be passed as a separate argument.
				string progPath = (string) Microsoft.Win32.Registry.GetValue("HKEY_CLASSES_ROOT\\SystemFileAssociations\\text\\shell\\edit\\command", null, null);
				progPath = progPath.Replace("%1", "");
				proc.StartInfo = new System.Diagnostics.ProcessStartInfo(Core.Utils.MacroExpansion.Expand(progPath));
				proc.StartInfo.ArgumentList.Add(Core.Utils.MacroExpansion.Expand(_path));
			} break;
			case eOSType.MacOS: {
				proc.StartInfo = new System.Diagnostics.ProcessStartInfo("open");
				// "-W" makes open wait until the application quits, and "-t" opens the file in the
				// default text editor, so Exited fires when editing ends.
				proc.StartInfo.ArgumentList.Add("-W");
				proc.StartInfo.ArgumentList.Add("-t");
				proc.StartInfo.ArgumentList.Add(Core.Utils.MacroExpansion.Expand(_path));
				proc.StartInfo.UseShellExecute = false;
			} break;
			case eOSType.Linux: {
				proc.StartInfo = new System.Diagnostics.ProcessStartInfo("sensible-editor");
				proc.StartInfo.ArgumentList.Add(Core.Utils.MacroExpansion.Expand(_path));
			} break;
		}
	
		// Exited is only raised when EnableRaisingEvents is true; the handler releases the watcher
		// ignore on the options resource and closes the process.
		proc.EnableRaisingEvents = true;
		proc.Exited += (object _sender, System.EventArgs _args) => {
			SolbeTec.Resources.ProjectInfo.Current?.Watcher?.UnignoreResource(_optionId);
			proc.Close();
		};
	
		proc.Start();
	}

	/// <summary>
	/// The preference value given to Initialise, returned by GetSettings and written by
	/// UpdateValue.
	/// </summary>
	private NSISInstallScripts mSettings;
	/// <summary>
	/// The options resource that every path in this gadget is read from and written back to.
	/// </summary>
	private SolbeTec.Resources.GMWindowsOptions mOptions;
	
	/// <summary>
	/// May be null when the layout lacks the gadget; every use outside the license and script
	/// filter setup is null-checked.
	/// </summary>
	private Image mFinishedImage;
	private Image mHeaderImage;
	
	private Button mFinishedBrowse;
	private Button mHeaderBrowse;
	
	private FileInputGadget mLicensePath;
	private FileInputGadget mScriptPath;
	
	private Button mEditLicense;
	private Button mEditScripts;
}

}
