/*
 * Describes a document workspace: its tab, navigation, windows and resource, and ref-returned weak
 * events for active panel and resource changes. It offers calls to add or remove panels, reset the
 * layout and find a gadget by layout id.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.TextEditor2;

public interface IDocumentWorkspace
{
	TabItem WorkspaceTab { get; }

	DocumentWindow_Navigation Navigation { get; }

	List<DocumentWindow> Windows { get; }

	ResourceBase Resource { get; }

	ref WeakEventStruct<DocumentWorkspace.OnActivePanelChangedDel> OnActivePanelChanged { get; }

	ref WeakEventStruct<DocumentWorkspace.OnResourceChangedDel> OnResourceChanged { get; }

	GridSplitter AddPanel(GUIBase gadget, eGUIDirection direction, int originCol = -1, int originRow = -1);

	void RemovePanel(GUIBase gadget);

	void ResetLayout();

	GUIBase FindGadget(string layoutid, bool rescurse);
}
