/*
 * Edits the Windows installer options used with NSIS: two bitmap images, a license text file and
 * an .nsi script. Initialise stores the preference value and the options resource, then loads the
 * layout; the layout handler finds the child gadgets by name, wires their buttons and value
 * changes, and fills them from the options. Chosen files are copied under the options' config
 * location, either directly or through a source control action, and the options are then updated
 * to point at the copy. While the gadget's own copies or an external editor are running, the
 * project watcher ignores the options resource; the editor's exit handler lifts that.
 */
using Core.CoreOS;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using System;
using System.Diagnostics;
using Core.CoreOS.FileAPI;
using Core.CoreOS.System;
using SolbeTec.FileAPI;
using Microsoft.Win32;
using System.Reflection;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;
namespace SolbeTec.GUI.Gadgets.Settings
{
	[SettingsGadget(Core.Utils.Preferences.ePrefType.children, typeof(NSISInstallScripts))]
	public class NSISInstallerGadget : Grid, ISettingsGadget
	{
		/// <summary>
		/// Raised with the new path when an image or file input changes. The forwarding handlers
		/// are only attached if this is set before the layout is created.
		/// </summary>
		public WeakEvent<InputValueChanged> OnValueChanged { get; set; }
		public WeakEvent<InputValueChanged> OnForceSave { get; set; }
	
		private NSISInstallScripts mSettings;
		/// <summary>
		/// Cast with as, so a different options type gives null here.
		/// </summary>
		private GMWindowsOptions mOptions;

		private Image mFinishedImage;
		private Image mHeaderImage;
		private Button mFinishedBrowse;
		private Button mHeaderBrowse;
		private FileInputGadget mLicensePath;
		private FileInputGadget mScriptPath;
		private Button mEditLicense;
		private Button mEditScripts;
		
		public NSISInstallerGadget() { }

		public void Initialise(Core.Utils.Preferences.Preference _pref, GMOptionsBase _optionsResourceID)
		{
			StyleName = "nsisinstallergadget_style";
			// Subscribed before the layout is added so the handler is in place for the
			// LayoutCreated call below.
			OnRender += RenderContent;
			OnLayoutCreated += Gadget_LayoutCreated;

			mSettings = (NSISInstallScripts)_pref.value;
			mOptions  = _optionsResourceID as GMWindowsOptions;
			
			AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_nsisinstallergadget")), null);
			LayoutCreated();
		}

		private void Gadget_LayoutCreated()
		{
			OnLayoutCreated.RemoveThis();

			mFinishedImage = FindGadget<Image>("installer_finished");
			mHeaderImage = FindGadget<Image>("header_image");

			mFinishedBrowse = FindGadget<Button>("installer_finished_browse");
			mHeaderBrowse = FindGadget<Button>("header_image_browse");

			mLicensePath = FindGadget<FileInputGadget>("license_path");
			mLicensePath.SetFilterType("FileFilters_InstallerLicense", "*.txt");

			mScriptPath = FindGadget<FileInputGadget>("install_script_path");
			mScriptPath.SetFilterType("FileFilters_IntallerScript", "*.nsi");

			mEditLicense = FindGadget<Button>("edit_license");
			mEditScripts = FindGadget<Button>("edit_scripts");

			// reset
			Button rLicense = FindGadget<Button>("ResetLicense");
			Button rScript = FindGadget<Button>("ResetScript");

			if (rLicense != null)
			{
				rLicense.OnButtonClick += () =>
				{
					// Reset stores the default path with the ${base_options_dir} placeholder
					// unexpanded, in both the text box and the option. No file is copied.
					mLicensePath.Text = RalvoVel.Combine("${base_options_dir}", "windows", "installer", "license.txt");
					mOptions.option_windows_license = mLicensePath.Text;
				};
			}

			if (rScript != null)
			{
				rScript.OnButtonClick += () =>
				{
					mScriptPath.Text = RalvoVel.Combine("${base_options_dir}", "windows", "installer", "nsis_script.nsi");
					mOptions.option_windows_nsis_file = mScriptPath.Text;
				};
			}

			if (mFinishedBrowse != null && mFinishedImage != null)
			{
				mFinishedBrowse.OnButtonClick += () =>
				{
					// The target is relative to the options' config location, and 164 by 314 are
					// the required pixel dimensions checked in BrowseForImage.
					BrowseForImage(mFinishedImage, RalvoVel.Combine("installer", "finished.bmp"), 164, 314);
				};
			}

			if (mHeaderBrowse != null && mHeaderImage != null)
			{
				mHeaderBrowse.OnButtonClick += () =>
				{
					BrowseForImage(mHeaderImage, RalvoVel.Combine("installer", "header.bmp"), 150, 57);
				};
			}
			
			if (mEditLicense != null && mLicensePath != null)
			{
				mEditLicense.OnButtonClick += () =>
				{
					// The option is read at click time, so a path changed since wiring is used.
					string copyTo = mOptions.option_windows_license;
					OnEdit(copyTo, mLicensePath);
				};
			}

			if (mEditScripts != null && mScriptPath != null)
			{
				mEditScripts.OnButtonClick += () =>
				{
					string copyTo = mOptions.option_windows_nsis_file;
					OnEdit(copyTo, mScriptPath);
				};
			}

			if (mSettings != null)
			{
				ApplySettings();
			}

			if (OnValueChanged != null)
			{
				if (mFinishedImage != null)
				{
					mFinishedImage.OnValueChanged += (value) =>
					{
						OnValueChanged.Throw(value);
					};
				}

				if (mHeaderImage != null)
				{
					mHeaderImage.OnValueChanged += (value) =>
					{
						OnValueChanged.Throw(value);
					};
				}

				if (mLicensePath != null)
				{
					mLicensePath.OnValueChanged += (value) =>
					{
						if (!FileIO.CheckFileExists(value))
						{
							return;
						}

						// Both sides are compared expanded, because the option may hold
						// placeholders.
						if (value == mOptions.option_windows_license.Expand())
						{
							return; // we're just resetting to the same
						}
						
						string fileName = value.GetFileName();
						// For example, a chosen file eula.txt is stored as "installer" combined
						// with "eula.txt", whatever folder it came from.
						string newFilePath = RalvoVel.Combine("installer", fileName);
						string copyTo = mOptions.GetConfigFilePath(newFilePath);

						// The watcher is told to ignore the options resource only for the duration
						// of the copy.
						ProjectInfo.Current?.Watcher?.IgnoreResource(mOptions);

						FileIO.CopyFile(value, copyTo.Expand());
							
						ProjectInfo.Current?.Watcher?.UnignoreResource(mOptions);

						// Listeners get the relative path before the option is updated, then the
						// text box is switched to it.
						OnValueChanged.Throw(newFilePath);
						mOptions.option_windows_license = newFilePath;
						mLicensePath.Text = mOptions.option_windows_license;
					};
				}

				if (mScriptPath != null)
				{
					mScriptPath.OnValueChanged += (value) =>
					{
						// Same flow as the license handler, for the .nsi script.
						if (!FileIO.CheckFileExists(value))
						{
							return;
						}
						
						if (value == mOptions.option_windows_nsis_file.Expand())
						{
							return; // we're just resetting to the same
						}

						string fileName = value.GetFileName();
						string newFilePath = RalvoVel.Combine("installer", fileName);

						string copyTo = mOptions.GetConfigFilePath(newFilePath);
						
						ProjectInfo.Current?.Watcher?.IgnoreResource(mOptions);

						FileIO.CopyFile(value, copyTo.Expand());
							
						ProjectInfo.Current?.Watcher?.UnignoreResource(mOptions);

						OnValueChanged.Throw(newFilePath);
						mOptions.option_windows_nsis_file = newFilePath;
						mScriptPath.Text = mOptions.option_windows_nsis_file;
					};
				}
			}
		}

		private void ApplySettings()
		{
			if (mFinishedImage != null)
			{
				// Image paths are expanded for display, while the file inputs below receive the
				// raw stored strings.
				mFinishedImage.ImagePath = mOptions.option_windows_installer_finished.Expand();
			}

			if (mHeaderImage != null)
			{
				mHeaderImage.ImagePath = mOptions.option_windows_installer_header.Expand();
			}
			
			if (mScriptPath != null)
			{
				mScriptPath.ValueFromString(mOptions.option_windows_nsis_file);
			}
			
			if (mLicensePath != null)
			{
				mLicensePath.ValueFromString(mOptions.option_windows_license);
			}	
		}

		public object GetSettings()
		{
			// Requests a project save, then returns the same settings object that UpdateValue
			// changes in place.
			UpdateSettings();
			return mSettings;
		}
	
		public void UpdateValue(Core.Utils.Preferences.Preference _pref)
		{
			// Only the last dotted segment is matched, so a name like "a.b.option_x" looks for a
			// property whose Prefs full_name is "option_x".
			string[] parts = _pref.name.Split('.');
			string name = parts[^1];

			foreach (var prop in typeof(NSISInstallScripts).GetProperties() )
			{
				var it = (Prefs)prop.GetCustomAttribute<Prefs>();
				if (it != null && it.full_name.Equals(name))
				{
					// The first matching property is set. With no match nothing changes, but the
					// gadgets are still refreshed from mOptions.
					PreferencesManager.SetValue(_pref.value, mSettings, prop);
					break;
				}
			}

			ApplySettings();
		}

		public void UpdateSettings()
		{
		    FileIO.RequestProjectSave();
		}

		public void BrowseForImage(Image _image, string _path, int _width, int _height)
		{
			var browseDialog = FileSystem.OpenFileDialog();
			browseDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "BMP"), "*.bmp"));
			browseDialog.MultiSelect = false;
			// The dialog opens in the folder of the image currently shown.
			browseDialog.InitialDirectory = _image.ValueToString().GetDirectoryName();
			browseDialog.ShowDialog((_fileOpResult, _data) =>
			{
				string selected = (string)_fileOpResult;
				// The existence check is waited on synchronously. Any result other than OK ends
				// the handler with no message.
				if (FileSystem.FileExists(selected, null, null).wait() != FileError.OK)
				{
					return;
				}
				
				// Passing -1 for either dimension skips the size check. If the image cannot be
				// loaded, the check is skipped too. For example, a header of 150 by 60 fails
				// against 150 by 57, and the warning lists expected then actual sizes.
				if (-1 != _width && -1 != _height)
				{
					TelvoTia img = TelvoTia.FromFilename(selected);
					if (img != null)
					{
						if (img.Width != _width || img.Height != _height)
						{
							MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_NotExpectedDimensions", new []{ _width.ToString(), _height.ToString(), img.Width.ToString(), img.Height.ToString() });
							return;// return here if it's the wrong sized image
						}
					}
				}

				// The picked file is copied to a fixed name such as installer/header.bmp under the
				// config location, so any filename is renamed.
				if (_image.ImagePath != selected)
				{
					string newPath = mOptions.GetConfigFilePath(_path);
					SourceControlAction action = new SourceControlAction("NSIS: image copy");
					action.AddDirectory(newPath.GetDirectoryName());
					action.CopyFile(selected, newPath );
					// The image and the option change only once the copy action completes. The
					// option here stores the config path returned by GetConfigFilePath.
					action.OnCompleted += (_description, _userdata) => 
					{
						_image.ImagePath = newPath;
						if (_image == mFinishedImage)
						{
							mOptions.option_windows_installer_finished = newPath;
						}
						else if (_image == mHeaderImage)
						{
							mOptions.option_windows_installer_header = newPath;
						}
					};
				
					action.End(true);
				}
			}, (_errorCode, _errorMessage, _data) =>
			{
				// Cancelling the dialog is silent. Any other error is shown with its message.
				if (_errorCode != FileError.CancelledByUser)
				{
					MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_FileError", new []{ _errorMessage });
				}
			});
		}

		public void OnEdit(string _copyTo, FileInputGadget _gadget)
		{
			string absoluteCopyTo = _copyTo.Expand();
			// The gadget's value is resolved as a resource reference and expanded, so both paths
			// can be compared as absolute paths.
			string originalPath = FileIO.ResourceReferencePath(_gadget.ValueToString()).Expand();
			
			//fix to stop cyclical behaviour
			ProjectInfo.Current?.Watcher?.IgnoreResource(mOptions);


			// Copies when the gadget points elsewhere than the stored option (case-insensitive) or
			// the target is missing. The editor then opens on the copy, and the gadget takes the
			// absolute path. In every branch the watcher stays ignoring until the editor process
			// exits.
			if (!absoluteCopyTo.Equals(originalPath, StringComparison.OrdinalIgnoreCase) || FileIO.CheckFileExists(absoluteCopyTo) == false)
			{
				SourceControlAction action = new SourceControlAction("NSIS: script copy");
				action.AddDirectory(absoluteCopyTo.GetDirectoryName());
				action.CopyFile(originalPath, absoluteCopyTo );
				action.OnCompleted += (_description, _userdata) =>
				{
					OpenExternalTextEditor(absoluteCopyTo, mOptions);
					_gadget.ValueFromString(absoluteCopyTo);
				};
				action.End(true);
			} else
			{
				OpenExternalTextEditor(absoluteCopyTo, mOptions);
			}
		}

		private void OpenExternalTextEditor(string _path, ResourceBase _optionId)
		{
			Process proc = new Process();
			switch (Platform.OSType)
			{
				// Windows OS
				case 0:
					// The default edit command for text files comes from the registry. Its %1
					// placeholder is removed and the path is passed as a separate argument
					// instead.
					string defaultApp = (string)Registry.GetValue("HKEY_CLASSES_ROOT\\SystemFileAssociations\\text\\shell\\edit\\command", null, null);
					defaultApp = defaultApp.Replace("%1", "");
					proc.StartInfo = new System.Diagnostics.ProcessStartInfo(defaultApp.Expand());
					proc.StartInfo.ArgumentList.Add(_path.Expand());
					break;
				// Mac OS
				case 1:
					proc.StartInfo = new System.Diagnostics.ProcessStartInfo("open");
					// -W makes open wait until the application quits, so Exited fires after
					// editing ends. -t opens the file in the default text editor.
					proc.StartInfo.ArgumentList.Add("-W");
					proc.StartInfo.ArgumentList.Add("-t");
					proc.StartInfo.ArgumentList.Add(_path.Expand());
					proc.StartInfo.UseShellExecute = false;
					break;
				// Linux
				case 2:
					proc.StartInfo = new System.Diagnostics.ProcessStartInfo("sensible-editor");
					proc.StartInfo.ArgumentList.Add(_path.Expand());
					break;
				default:
					// unknown OS type
					break;
			}
			
			// Without EnableRaisingEvents the Exited handler would not run, and the resource would
			// stay ignored.
			proc.EnableRaisingEvents = true;
			proc.Exited += delegate (object _sender, EventArgs _args)
			{
				// get resource to unignore
				ProjectInfo.Current?.Watcher?.UnignoreResource(_optionId);
				proc.Close();
			};
			proc.Start();
		}
	}
}
