/*
 * Settings tree bound to one options set. Saving writes the preferences while the project watcher
 * ignores that set, and a deprecated set has all its value gadgets and content nodes deactivated
 * once the gadgets are built.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;

namespace SolbeTec.Plugins.CorePlugins
{
	/// <summary>
	/// The Game Options dialog/settings tree
	/// </summary>
	internal class GameOptionsTree : SettingsTree
	{
		public GameOptionsTree(ModulePackage _ide, GMOptionsBase _optionsId, string _layout,
			string _localiseTitle = null, string[] _localiseArgs = null, bool _argsNeedLocalisation = true) : base(
			_ide, _layout, _localiseTitle, _localiseArgs, _argsNeedLocalisation)
		{
			OptionsId = _optionsId;
		}


		protected override void SaveSettings(bool _bCloseWindow)
		{
			// The watcher ignores this set while preferences are written and the window optionally
			// closes, then resumes watching it.
			ProjectInfo.Current?.Watcher?.IgnoreResource(OptionsId);
			SetPreferences();
			if (_bCloseWindow)
			{
				m_window.Close();
			}
			ProjectInfo.Current?.Watcher?.UnignoreResource(OptionsId);
		}


		protected override void PostProcessGadgets()
		{
			if (OptionsId.IsDeprecated())
			{
				DeactivateAllGadgets();
			}
		}

		private void DeactivateAllGadgets()
		{
			foreach (var entry in m_valueGadgets)
			{
				entry.ValueGadget.Deactivated = true;
			}

			// The content tree may be absent; the value gadgets are deactivated either way.
			if (m_contentTree == null)
			{
				return;
			}

			foreach (var node in m_contentTree.Nodes)
			{
				node.Deactivated = true;
			}
		}
	}
}
