/*
 * Imports a PS5 pronunciation.xml, together with its matching .sig file, into the project's
 * sce_sys config folder when the button is clicked. The click opens a file dialog filtered to
 * pronunciation.xml and starting in the options sce_sys folder. The chosen file and its signature
 * are copied only if the signature exists, and the PS5 pronunciation option is then pointed at the
 * project copy. GetSettings always returns the same constant, and UpdateValue does nothing.
 */
using System;
using System.Text;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
	[SettingsGadget(ePrefType.ps5_voice_recognition)]
	public class VoiceRecognitionGadgetPS5 : Button, ISettingsGadget
	{
		private Preference m_pref;

		private WeakEventStruct<InputValueChanged> m_backing_OnForceSave;
		/// <summary>
		/// Returns the backing struct by reference, so subscribers modify the stored event itself
		/// rather than a copy.
		/// </summary>
		public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;

		public virtual void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
		{
			OnButtonClick += VoiceRecognitionGadget_Import;
			m_pref = _pref;
			StyleName = "settings_voice_recognition_button";
		}

		private void VoiceRecognitionGadget_Import()
		{
			GMOptionsBase gMOptionsBase = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions().Find((GMOptionsBase x) => x.GetType() == typeof(GMPS5Options));
			if (gMOptionsBase == null)
			{
				return;
			}
			GMPS5Options ps5Options = gMOptionsBase as GMPS5Options;
			IOpenFileDialog openFileDialog = FileSystem.OpenFileDialog();
			openFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Pronunciation"), "pronunciation.xml"));
			openFileDialog.InitialDirectory = MacroExpansion.Expand(RalvoVel.Combine(new string[]
			{
				"${options_dir}",
				"ps5",
				"sce_sys"
			}));
			GMProject project = gMOptionsBase.project;
			openFileDialog.ShowDialog(delegate (object a, object b)
			{
				string source = (string)a;
				string destination = ps5Options.GetConfigFilePath(RalvoVel.Combine(new string[]
				{
					"sce_sys",
					"pronunciation.xml"
				}));
				// The comparison ignores case, so choosing the project's own copy under different
				// casing copies nothing.
				if (source.ToLower() != destination.ToLower())
				{
					// Replaces the last three characters with "sig": ".../pronunciation.xml"
					// becomes ".../pronunciation.sig", which fits the three-letter extension the
					// dialog filter yields.
					string signatureSource = source.Substring(0, source.Length - 3) + "sig";
					string signatureDest = destination.Substring(0, destination.Length - 3) + "sig";
					FileSystem.FileExists(signatureSource, delegate (object _result, object _data)
					{
						// Any nonzero FileError aborts with a warning, so the xml is never
						// imported without its signature.
						if ((FileError)_result != 0)
						{
							MessageDialog.ShowWarning("Dialog_Error", "Error_PS5PronunciationMissingSig", null, true, null, -1);
						}
						else
						{
							// The option is pointed at the project copy before either file is
							// copied.
							ps5Options.option_ps5_pronunciation = destination;
							project?.Watcher?.IgnoreResource(gMOptionsBase);
							FileSystem.CopyFile(source, destination, null, null);
							FileSystem.CopyFile(signatureSource, signatureDest, null, null);
							project?.Watcher?.UnignoreResource(gMOptionsBase);
						}
					}, null);
				}
			}, delegate
			{
				// Cancelling the dialog only logs, leaving the options unchanged.
				Log.WriteLine(eLog.Verbose, "No pronunciation.xml file selected");
			});
		}

		public object GetSettings()
		{
			return "";
		}

		private void ApplySettings()
		{
		}

		public void UpdateValue(Preference _pref)
		{
		}
	}
}
