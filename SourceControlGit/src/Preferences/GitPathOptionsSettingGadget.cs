/*
 * Provides the preferences editor for a Git external tool setting, which holds an executable path
 * and its command-line options. Initialise reads the stored setting, decides between merge and
 * diff mode, and loads the layout; it then binds the path picker and the options box. Picking a
 * recognised tool can fill in an argument template. GetSettings checks that the file exists before
 * returning either the stored setting or a new one.
 */
using System;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.SourceControlGit.Preferences
{
	[SettingsGadget(ePrefType.kPT_SourceControlGitToolOptions, typeof(GitPathOptionsSetting))]
	internal class GitPathOptionsSettingGadget: Grid, ISettingsGadget
	{
		private const string GadgetStyleName = "sourcecontrolgit_mergetooloptions";
		private const string GadgetLayoutName = "SourceControlGitMergeToolOptions";
		
		private GitPathOptionsSetting m_Settings;
		
		private FileInputGadget m_FileInputGadget;
		private TextBox m_OptionsTextBox;

		private string m_WarningTitle;
		private string m_WarningMessage;
		private bool m_IsMergeTool;

		private WeakEventStruct<InputValueChanged> m_OnValueChanged = new WeakEventStruct<InputValueChanged>();
		/// <summary>
		/// Returned by ref so that subscriptions land on the stored struct field rather than on a
		/// copy.
		/// </summary>
		public ref WeakEventStruct<InputValueChanged> OnValueChanged
		{
			get { return ref m_OnValueChanged; }
		}

		private WeakEventStruct<InputValueChanged> m_OnForceSave = new WeakEventStruct<InputValueChanged>();
		public ref WeakEventStruct<InputValueChanged> OnForceSave
		{
			get { return ref m_OnForceSave; }
		}

		public GitPathOptionsSettingGadget()
		{
		}

		public void Initialise(Preference preference, GMOptionsBase optionsResourceId)
		{
			StyleName = GadgetStyleName;
			
			m_Settings = (GitPathOptionsSetting) preference.value;
			m_WarningTitle = "sourcecontrolgit_externaltoolerror";
			// Only a first parameter equal to "MergeTool" selects merge mode. A missing or
			// different value leaves the gadget in diff mode, which also picks the warning text
			// below.
			m_IsMergeTool = "MergeTool" == (string)((object[])preference.Attributes.parameters).FirstOrDefault();
			m_WarningMessage = m_IsMergeTool ? "sourcecontrolgit_nomergetool" : "sourcecontrolgit_nodifftool";
			
			LayoutID layoutId = LayoutManager.RetrieveLayoutID(GadgetLayoutName);
			var instance = LayoutManager.RetrieveLayout(layoutId);
			AddLayout(instance, null);

			// Must come after AddLayout, because the gadgets it looks up by name come from that
			// layout.
			OptionsLayoutCreated();
		}

		private void OptionsLayoutCreated()
		{
			m_FileInputGadget = FindGadget<FileInputGadget>("merge_tool");
			m_OptionsTextBox = FindGadget<TextBox>("merge_options");

			// A missing setting or gadget is skipped, leaving the controls at their layout
			// defaults.
			if (m_Settings != null)
			{
				if (m_FileInputGadget != null)
				{
					m_FileInputGadget.Text = m_Settings.Path;
				}

				if (m_OptionsTextBox != null)
				{
					m_OptionsTextBox.Text = m_Settings.Options;
				}
			}

			if (m_FileInputGadget != null)
			{
				m_FileInputGadget.AppsAsFolder = false;
				m_FileInputGadget.OnValueChanged.DoEveryTime(value =>
				{
					// On macOS a picked .app bundle is turned into the executable inside it. The
					// path gets /Contents/MacOS/ plus the name that
					// RalvoVel.GetFileNameWithoutExtension returns for the bundle.
					if (value.EndsWith(".app", System.StringComparison.InvariantCultureIgnoreCase) && global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.MacOS)
					{
						m_FileInputGadget.Text = value + "/Contents/MacOS/" + RalvoVel.GetFileNameWithoutExtension(value);
					}

					CreateOptions();
				});
			}

			// Forwarding is wired only if someone is already listening when the layout is created,
			// so OnValueChanged subscribers must attach before Initialise.
			if(OnValueChanged.HasListeners)
			{
				if (m_FileInputGadget != null)
				{
					m_FileInputGadget.OnValueChanged.DoEveryTime(value =>
						OnValueChanged.Throw(value));
				}

				if (m_OptionsTextBox != null)
				{
					m_OptionsTextBox.OnValueChanged.DoEveryTime(value => 
						OnValueChanged.Throw(value));
				}
			}
		}

		private void CreateOptions()
		{
			if (m_IsMergeTool)
			{
				CreateMergeOptions();
			}
			else
			{
				CreateDiffOptions();
			}
		}

		private void CreateMergeOptions()
		{
			// The whole lowercased path is searched, so a folder name can also match. The first
			// matching branch wins, and an unrecognised tool leaves the existing options
			// untouched.
			if (m_FileInputGadget.Text.ToLower().Contains("kdiff3"))
			{
				m_OptionsTextBox.Text = "\"${scm_theirs}\" \"${scm_mine}\" -o \"${scm_merged}\"";
			}
			else if (m_FileInputGadget.Text.ToLower().Contains("meld"))
			{
				m_OptionsTextBox.Text = "\"${scm_mine}\" \"${scm_merged}\" \"${scm_theirs}\"";
			}
			else if (m_FileInputGadget.Text.ToLower().Contains("notepad"))
			{
				m_OptionsTextBox.Text = "\"${scm_merged}\"";
			}
			else if (m_FileInputGadget.Text.ToLower().Contains("tortoisemerge") || m_FileInputGadget.Text.ToLower().Contains("tortoisegitmerge"))
			{
				m_OptionsTextBox.Text = "/base:\"${scm_base}\" /theirs:\"${scm_theirs}\" /mine:\"${scm_mine}\" /merged:\"${scm_merged}\"";
			}
			else if (m_FileInputGadget.Text.ToLower().Contains("diffmerge"))
			{
				m_OptionsTextBox.Text = "\"${scm_mine}\" \"${scm_merged}\" \"${scm_theirs}\"";
			}
		}

		private void CreateDiffOptions()
		{
			// Unlike merge mode there is no notepad entry, so a notepad path leaves the options as
			// they were.
			if (m_FileInputGadget.Text.ToLower().Contains("kdiff3"))
			{
				m_OptionsTextBox.Text = "\"${scm_base}\" \"${scm_theirs}\"";
			}
			else if (m_FileInputGadget.Text.ToLower().Contains("meld"))
			{
				m_OptionsTextBox.Text = "\"${scm_base}\" \"${scm_theirs}\"";
			}
			else if (m_FileInputGadget.Text.ToLower().Contains("tortoisemerge") || m_FileInputGadget.Text.ToLower().Contains("tortoisegitmerge"))
			{
				m_OptionsTextBox.Text = "/base:\"${scm_base}\" /theirs:\"${scm_theirs}\"";
			}
			else if (m_FileInputGadget.Text.ToLower().Contains("diffmerge"))
			{
				m_OptionsTextBox.Text = "\"${scm_base}\" \"${scm_theirs}\"";
			}
		}

		public object GetSettings()
		{
			if (!string.IsNullOrWhiteSpace(m_FileInputGadget.Text))
			{
				// The existence check blocks on wait(). An empty or whitespace path skips it, so
				// clearing the tool is accepted.
				if (FileSystem.FileExists(m_FileInputGadget.Text).wait() != FileError.OK)
				{
					MessageDialog.ShowWarning(m_WarningTitle, m_WarningMessage);
					// After the warning, both edits are dropped and the previously stored setting
					// is kept.
					return m_Settings;
				}
			}

			// A new object is built only when the path or the options differ; otherwise the stored
			// instance is returned unchanged.
			if (m_Settings.Path != m_FileInputGadget.Text || m_Settings.Options != m_OptionsTextBox.Text)
			{
				return new GitPathOptionsSetting
				{
					Path = m_FileInputGadget.Text,
					Options = m_OptionsTextBox.Text
				};
			}

			return m_Settings;
		}

		public void UpdateValue(Preference preference)
		{
		}
	}
}
