/*
 * Keeps a list of target-platform checkboxes in sync with the targets bit flags of the current
 * audio or texture group, recording each flag change as an undoable action. BindTargetPlatforms
 * builds one row per platform and wires both checkbox updates and row clicks to
 * SetOrUnsetTargetPlatform, the only code here that edits the flags. UpdateTargetPlatforms
 * refreshes the existing rows from whatever group is current and locks them when it is the default
 * group. Row clicks toggle a platform together with its YYC counterpart. The helper also renames
 * groups and opens a resource picker; renames and flag edits both call the plugin's ConfigChanged.
 */
using System;
using System.Collections.Generic;

using Microsoft.Win32;

using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.MiscPlugins.GroupsPlugins;
using SolbeTec.Resources;
using SolbeTec;

namespace SolbeTec.Plugins.MiscPlugins
{
	/// <summary>
	/// Factored out code for helping with AudioGroups and TextureGroups - was identical for both and was starting to get duplicated so created this class to help that
	/// </summary>
	class AudioTextureGroupsHelper
	{
		/// <summary>
		/// Set only by the two constructors, so it always holds either an AudioGroupPlugin or a
		/// TextureGroupPlugin, which SetOrUnsetTargetPlatform relies on when it casts back to the
		/// concrete type.
		/// </summary>
		readonly IATGroupPlugin m_plugin;

		public AudioTextureGroupsHelper(AudioGroupPlugin _plugin)
		{
			m_plugin = _plugin;
		}

		public AudioTextureGroupsHelper(TextureGroupPlugin _plugin)
		{
			m_plugin = _plugin;
		}

		/// <summary>
		/// List order is the row order in platformList, and each string becomes a row's checkbox
		/// label.
		/// </summary>
		private static readonly List<KeyValuePair<eTargetPlatforms, string>> sTargetList = new List<KeyValuePair<eTargetPlatforms, string>>
		{
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_Windows,				"Windows"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_MacOS,					"macOS"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_Linux,					"Linux"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_HTML5,					"HTML5"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_Android,				"Android"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_iOS,					"iOS"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_tvOS,					"tvOS"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_PlayStation_4,			"PlayStation 4"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_PlayStation_5,			"PlayStation 5"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_Xbox_Series_XS,			"Xbox Series XS"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_Switch,					"Switch"),
			new KeyValuePair<eTargetPlatforms, string>(eTargetPlatforms.eTargetPlatform_TormeVia,				"TormeVia")
		};

		/// <summary>
		/// Every key in sTargetList must appear here, or clicking that platform's row throws
		/// KeyNotFoundException. HTML5 and TormeVia map to themselves, so the second toggle on a row
		/// click finds the flag already in the new state and does nothing.
		/// </summary>
		private static readonly Dictionary<eTargetPlatforms, eTargetPlatforms> sYYCTargets = new Dictionary<eTargetPlatforms, eTargetPlatforms>
		{
			{ eTargetPlatforms.eTargetPlatform_Windows,				eTargetPlatforms.eTargetPlatform_YYC_Windows },
			{ eTargetPlatforms.eTargetPlatform_MacOS,				eTargetPlatforms.eTargetPlatform_YYC_MacOS },
			{ eTargetPlatforms.eTargetPlatform_Linux,				eTargetPlatforms.eTargetPlatform_YYC_Linux },
			{ eTargetPlatforms.eTargetPlatform_HTML5,				eTargetPlatforms.eTargetPlatform_HTML5 },
			{ eTargetPlatforms.eTargetPlatform_Android,				eTargetPlatforms.eTargetPlatform_YYC_Android },
			{ eTargetPlatforms.eTargetPlatform_iOS,					eTargetPlatforms.eTargetPlatform_YYC_iOS },
			{ eTargetPlatforms.eTargetPlatform_tvOS,				eTargetPlatforms.eTargetPlatform_YYC_tvOS },
			{ eTargetPlatforms.eTargetPlatform_PlayStation_4,		eTargetPlatforms.eTargetPlatform_YYC_PlayStation_4 },
			{ eTargetPlatforms.eTargetPlatform_PlayStation_5,		eTargetPlatforms.eTargetPlatform_YYC_PlayStation_5 },
			{ eTargetPlatforms.eTargetPlatform_Xbox_Series_XS,		eTargetPlatforms.eTargetPlatform_YYC_Xbox_Series_XS },
			{ eTargetPlatforms.eTargetPlatform_Switch,				eTargetPlatforms.eTargetPlatform_YYC_Switch },
			{ eTargetPlatforms.eTargetPlatform_TormeVia,				eTargetPlatforms.eTargetPlatform_TormeVia }
		};

		public void BindTargetPlatforms(Window _window)
		{
			try
			{
				// The window must contain a TableListBox named "platformList"; any failure while
				// building rows is caught below and only logged, leaving a partly filled list.
				TableListBox platformList = _window.FindGadget<TableListBox>("platformList");
				foreach (KeyValuePair<eTargetPlatforms, string> target in sTargetList)
				{
					// Not allowed to build for tvOS - because we lack a provisioning profile. So don't bother showing the checkbox
					if (IDE.CurrentUser.CanRunPlatform("tvos") || target.Key != eTargetPlatforms.eTargetPlatform_tvOS)
					{
						// Tag carries the platform flag so that later handlers, which only see the
						// row, can cast it back to eTargetPlatforms.
						CheckBox checkbox = new CheckBox
						{
							LocalisedLabel = target.Value,
							Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel),
							Tag = target.Key,
							HandleMouseEvents = false // Don't let the checkboxes handle clicks - instead put the OnGadgetSelected on the TableRow so we click the whole row
						};
						// With no current group the checkbox keeps its default state, and
						// UpdateTargetPlatforms sets it once a group exists.
						if (m_plugin.CurrentBaseGroup is not null)
							checkbox.Checked = m_plugin.CurrentBaseGroup.targets.HasFlag(target.Key);
						platformList.AddRow(new GUIBase[1] { checkbox }, new GridLayout[1] { new GridLayout(100, eGridLayoutMode.Percentage) });
						// The foreach variable is a fresh copy on each iteration, so each handler
						// closes over its own platform key.
						checkbox.OnUpdated.DoEveryTime(
							(bool _value) =>
							{
								SetOrUnsetTargetPlatform(target.Key, _value);
							});
					}
				}

				platformList.UpdateRowColouring();
				// Rows rather than checkboxes receive clicks, because the checkboxes have
				// HandleMouseEvents turned off.
				platformList.OnGadgetSelected.DoEveryTime(OnCopyToBoxGadgetSelected);
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, e.Message);
			}
		}

		public void UpdateTargetPlatforms(Window _window)
		{
			// If it's the default group then show the target platform checkboxes, but make them greyed out (to indicate that they can't be changed)
			bool isDefaultGroup = m_plugin.IsDefaultGroup;
			TableListBox platformList = _window.FindGadget<TableListBox>("platformList");
			foreach (GUIBase item in platformList.Items)
			{
				TableRow row = item as TableRow;
				if (row is not null)
				{
					CheckBox checkbox = row.GetGadget(0) as CheckBox;
					if (m_plugin.CurrentBaseGroup is not null && checkbox is not null)
					{
						checkbox.CheckBoxStyle = isDefaultGroup ? "deactivated_checkbox" : "checkbox";
						// The default group always shows every platform ticked, whatever its
						// stored flags hold; the stored flags are not changed here.
						checkbox.Checked = isDefaultGroup ? true : m_plugin.CurrentBaseGroup.targets.HasFlag((eTargetPlatforms)checkbox.Tag);
						// ReadOnly is what OnCopyToBoxGadgetSelected checks, so this alone stops
						// clicks on default-group rows from editing flags.
						checkbox.ReadOnly = isDefaultGroup;
					}
				}
			}
			platformList.UpdateRowColouring();
		}

		private void OnCopyToBoxGadgetSelected(GUIBase _gadget, int _listIndex)
		{
			TableRow row = _gadget as TableRow;
			if (row is not null)
			{
				CheckBox checkbox = row.GetGadget(0) as CheckBox;
				if (checkbox is not null && !checkbox.ReadOnly)
				{
					// The checkbox is flipped first and its new value drives both the base
					// platform and its YYC counterpart, so clearing Windows also clears YYC
					// Windows.
					checkbox.Checked = !checkbox.Checked;
					SetOrUnsetTargetPlatform((eTargetPlatforms)checkbox.Tag, checkbox.Checked);
					SetOrUnsetTargetPlatform(sYYCTargets[(eTargetPlatforms)checkbox.Tag], checkbox.Checked);
				}
			}
		}

		private void SetOrUnsetTargetPlatform(eTargetPlatforms _platform, bool _set)
		{
			try
			{
				// Without a current group nothing changes and IgnoreTargetsChanged is left as it
				// was.
				if (m_plugin.CurrentBaseGroup is null)
					return;

				// Raised for the duration of the edit and lowered again afterwards, so the plugin
				// can tell changes made here from other target changes.
				m_plugin.IgnoreTargetsChanged = true;
				if (_set)
				{
					// Only an actual state change is recorded, so setting a flag that is already
					// set adds no undo entry and no ConfigChanged call.
					if (!m_plugin.CurrentBaseGroup.targets.HasFlag(_platform))
					{
						AudioGroupPlugin a = m_plugin as AudioGroupPlugin;
						TextureGroupPlugin t = m_plugin as TextureGroupPlugin;
						if (a is not null)
						{
							// OR adds the bit and keeps the others; for example Windows | HTML5
							// plus Linux becomes Windows | HTML5 | Linux.
							UndoManager.DoUndoableAction($"Set {_platform.ToString()} as target", a.CurrentBaseGroup, () => { a.CurrentBaseGroup.targets |= _platform; }, a.CurrentBaseGroup);
						}
						else if (t is not null)
						{
							UndoManager.DoUndoableAction($"Set {_platform.ToString()} as target", t.CurrentBaseGroup, () => { t.CurrentBaseGroup.targets |= _platform; }, t.CurrentBaseGroup);
						}
						m_plugin.ConfigChanged();
					}
				}
				else
				{
					if (m_plugin.CurrentBaseGroup.targets.HasFlag(_platform))
					{
						AudioGroupPlugin a = m_plugin as AudioGroupPlugin;
						TextureGroupPlugin t = m_plugin as TextureGroupPlugin;
						if (a is not null)
						{
							// AND with the complement clears just this bit; for example Windows |
							// HTML5 minus Windows leaves HTML5.
							UndoManager.DoUndoableAction($"Unset {_platform.ToString()} as target", a.CurrentBaseGroup, () => { a.CurrentBaseGroup.targets &= ~_platform; }, a.CurrentBaseGroup);
						}
						else if (t is not null)
						{
							UndoManager.DoUndoableAction($"Unset {_platform.ToString()} as target", t.CurrentBaseGroup, () => { t.CurrentBaseGroup.targets &= ~_platform; }, t.CurrentBaseGroup);
						}
						m_plugin.ConfigChanged();
					}
				}
				m_plugin.IgnoreTargetsChanged = false;
			}
			catch
			{
				// Any exception is swallowed after logging, so a failed edit is not reported to
				// the caller.
				Log.WriteLine(eLog.Critical, "AUDIO/TEXTURE Helper: NULL on bit flags");
			}

		}

		/// <summary>
		/// Returns true only when the name actually changes, and only then notifies the plugin;
		/// setting the same name again is a no-op returning false.
		/// </summary>
		public bool RenameGroup(GMBaseGroup _group, string _newName)
		{
			if (_newName != _group.name)
			{
				_group.name = _newName;
				m_plugin.ConfigChanged();

				return true;
			}
			return false;
		}

		public void ShowAssetExplorer(Type[] _resourceTypes, AssetExplorer.ItemSelected _resourceSelectedExplorer, ResourceBase[] _ignoreList = null)
		{
			// Each call creates a new explorer, subscribes the caller's selection callback to it
			// and fills it with list items for the requested resource types, skipping any
			// resources in _ignoreList.
			AssetExplorer ae = new AssetExplorer(m_plugin as IProvideIDE, "TextureAudioGroups_SelectResource", null, null);
			ae.OnItemSelected.DoEveryTime(_resourceSelectedExplorer);

			foreach (ListViewItem item in ResourcesHelper.BuildResourceListView(new ResourceListViewParams(m_plugin as IProvideIDE, _resourceTypes, _ignoreList), ae))
			{
				ae.AddChildGadget(item);
			}

			// The explorer is filled completely before it is shown at the mouse position.
			ae.ActivateAtMouse();
		}
	}
}
