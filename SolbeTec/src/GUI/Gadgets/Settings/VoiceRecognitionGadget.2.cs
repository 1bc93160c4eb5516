/*
 * Settings button that imports a pronunciation file, along with its matching signature file, into
 * the project's options configuration directory. A click looks up a licensed options resource
 * whose exact runtime type is GMPS4Options, then opens a file dialog filtered to
 * pronunciation.xml. Once a file is chosen and its signature file exists, the option is updated
 * and both files are copied while the project watcher ignores the options resource. A cancelled
 * dialog is only logged. The gadget reports an empty string as its setting.
 */
using System;
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
    
	[SettingsGadget(ePrefType.ps4_voice_recognition, null)]
	public class VoiceRecognitionGadget : Button, ISettingsGadget
	{
		//--------------------------------------------------------------------------------
		#region Member Variables

		private Preference m_pref = null;

		private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

		#endregion


		//--------------------------------------------------------------------------------
		#region Properties

		public ref WeakEventStruct<InputValueChanged> OnForceSave
		{
			get { return ref m_backing_OnForceSave; }
		}

		#endregion


		//--------------------------------------------------------------------------------
		#region Public Functions
        
		public virtual void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
		{
			OnButtonClick.DoEveryTime(VoiceRecognitionGadget_Import);
			m_pref = _pref;
			StyleName = "settings_voice_recognition_button";
		}
    
		private void VoiceRecognitionGadget_Import()
		{
			List<GMOptionsBase> options = ProjectInfo.Current.adapter<GMProjectAdapter>().GetLicensedOptions();
			// Compares exact types, so an instance of a subclass of GMPS4Options would not be
			// found.
			GMOptionsBase contentsID = options.Find(x => x.GetType() == typeof(GMPS4Options));
            
			// With no such licensed options, the click silently does nothing.
			if (contentsID == null)
				return;
            
			GMPS4Options ps4Options = contentsID as GMPS4Options;
		        
			IOpenFileDialog dialog = FileSystem.OpenFileDialog();
			dialog.Filters.Add(new Tuple<string, string>( Language.GetString("FileFilters_Pronunciation"), "pronunciation.xml" ));
			dialog.InitialDirectory = MacroExpansion.Expand(RalvoVel.Combine( "${options_dir}","ps4","sce_sys" ));
            
			GMProject project = contentsID.project;

			dialog.ShowDialog( delegate ( object a, object b )
            {
				string source = (string)a;          

				string destination = ps4Options.GetConfigFilePath(RalvoVel.Combine("sce_sys", "pronunciation.xml"));
				// The comparison ignores case, so choosing the file already at the destination
				// copies nothing.
				if (source.ToLower() != destination.ToLower())
				{
					//look for and copy the signature file, too
					string signatureSource = source.Substring(0,source.Length-3) + "sig";
					// Replaces the last three characters with "sig", e.g. "C:/p/pronunciation.xml"
					// becomes "C:/p/pronunciation.sig"; this assumes a three-letter extension.
					string signatureDest = destination.Substring(0,destination.Length-3) + "sig";

					FileSystem.FileExists(signatureSource, delegate(object _result, object _data)
                        {
							// Without a signature file, the user is warned and neither the option
							// nor any file is changed.
							if((FileError)_result != FileError.OK)
							{
								MessageDialog.ShowWarning("Dialog_Error","Error_PS4PronunciationMissingSig");
								return;
							}

							ps4Options.option_ps4_pronunciation = destination;
							// The resource stays ignored for both copies and is then unignored;
							// with no project or watcher, the copies still happen.
							project?.Watcher?.IgnoreResource(contentsID);
							FileSystem.CopyFile(source, destination);
							FileSystem.CopyFile(signatureSource, signatureDest);
							project?.Watcher?.UnignoreResource(contentsID);
						});
				}
            }, 
            delegate(FileError a, string b, object c)
            {
                Log.WriteLine(eLog.Developer, "No pronunciation.xml file selected");
            });
		}
		
	
		public object GetSettings()
		{
			// Always reports an empty setting, because the imported path is stored directly on the
			// options object.
			return "";
		}


		private void ApplySettings()
		{
		}
	
	
		public void UpdateValue(Preference _pref)
		{
		}
		#endregion
	}
}
