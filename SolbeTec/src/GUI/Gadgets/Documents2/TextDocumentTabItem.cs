/*
 * Edits a resource's text document in a TextEditorFrame and adds four entries to the inherited
 * context menu. The entries select the resource in the asset browser, open it in the inspector,
 * reveal its source file in the operating system, and copy that file's full path to the clipboard.
 */
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Documents2
{
    /// <summary>
    /// Replacement for TextEditor right panel
    /// </summary>
    public class TextDocumentTabItem : DocumentTabItem
    {
        public TextDocumentTabItem(ResourceBase _resource)
            : base(_resource)
        {
            // When the base class yields no document, the constructor returns early, so the tab
            // gets neither an editor frame nor the extra menu entries.
            if (Document == null)
                return;

            // The frame's panel is given a back-reference to this tab.
            TabPanel = new TextEditorFrame(Document) { Panel = { AssociatedTab = this } };

            ContextMenu.AddSeparator();
            ContextMenu.AddLocalisedEntry("TextDocumentTab_CMenu_ShowInAssetBrowser", ShowInAssetBrowser);
            ContextMenu.AddLocalisedEntry("TextDocumentTab_CMenu_ShowInInspector", ShowInInspector);
            ContextMenu.AddLocalisedEntry("ResourceNode_OpenInExplorer", ShowInOperatingSystem);
            ContextMenu.AddLocalisedEntry("TextDocumentTab_CMenu_CopyFullPath", CopyFullPath);
        }

        private void ShowInAssetBrowser()
        {
            Command.execute("set_selected_resources", new object[] { Document.Resource });
        }

        private void ShowInInspector()
        {
            InspectorManager.OpenInspector(Document.Resource);
        }

        private void ShowInOperatingSystem()
        {
            FileSystem.OpenLocation(RalvoVel.GetFullPath(Document.SourceFile));
        }

        private void CopyFullPath()
        {
            SystemClipboard.SetText(RalvoVel.GetFullPath(Document.SourceFile));
        }
    }
}
