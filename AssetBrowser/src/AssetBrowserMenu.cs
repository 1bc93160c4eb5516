/*
 * Builds the asset browser's context menu anew each time it opens: the constructor creates the
 * menu and hooks its active-state change, and activation clears and refills the entries. Internal
 * developers also get debug entries, and every user gets localised entries that open editors.
 */
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.AssetBrowser
{
	internal class AssetBrowserMenu
	{
		AssetBrowserModule m_assetBrowser;
		public ContextMenu Menu { get; private set; }
        public AssetBrowserMenu(AssetBrowserModule _assetBrowser)
        {
			m_assetBrowser = _assetBrowser;

            Menu = new ContextMenu();
            // Rebuilding on each activation lets the entries follow the current user and flag
            // values at that moment.
            Menu.OnActiveStateChange.DoEveryTime(delegate (bool _active)
            {
                if (_active) BuildContextMenu();
            });

        }

        void BuildContextMenu()
        {
            // Needed because this runs on every activation, so entries would otherwise pile up.
            Menu.RemoveAllEntries();

            if (IDE.CurrentUser.InternalDeveloper)
            {
                Menu.AddEntry("[Debug]Save",delegate()
				{
                    AssetBrowserModule.Save(false);
                });

                Menu.AddEntry("[Debug]Load",delegate()
                {
                    AssetBrowserModule.Load(true);
                    // Marks the tree for redraw after loading, skipped when no browser or tree
                    // exists.
                    if (m_assetBrowser?.AssetTree != null)
                        m_assetBrowser.AssetTree.RequireRender = true;
                });

                // The checkbox starts from the static flag's current value and writes changes
                // straight back to it.
                Menu.AddCheckBoxEntry("[Debug]ShowSortWeight", FastAssetTree.ms_showSortWeight, delegate(bool _checked)
                {
                    FastAssetTree.ms_showSortWeight = _checked;
                });

            }

            Menu.AddLocalisedEntry("AssetBrowser_RoomManager",delegate()
            {
                m_assetBrowser.OpenRoomManagerWindow(null);
            });
            Menu.AddLocalisedEntry("AssetBrowser_ConfigEditor",delegate()
            {
                Command.execute("open_config_editor", m_assetBrowser.Window);
            });

			Menu.AddLocalisedEntry("AssetBrowser_GameOptions",delegate()
            {
                Command.execute("open_options_editor");
            });
			Menu.AddLocalisedEntry("AssetBrowser_IncludedFiles",delegate()
			{
				Command.execute("open_included_files_editor", m_assetBrowser.Window);
			});
        }

    }
}
