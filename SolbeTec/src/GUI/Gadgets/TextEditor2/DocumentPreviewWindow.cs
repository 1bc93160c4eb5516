/*
 * Hosts one DocumentWindow as a fixed, single-frame document workspace for previewing a
 * text-providing resource. The constructor checks its arguments, builds the frame, hides the
 * language dropdown when the horizontal scroll bar supports it, and focuses the panel that the
 * frame returns for the sub-asset. Panel lookups are forwarded to the frame, and Document reads
 * from the frame's active panel. The layout operations do nothing, so the frame stays the only
 * window.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.TextEditor2;

public sealed class DocumentPreviewWindow : GUIBase, IDocumentWorkspace
{
    private readonly DocumentWindow documentFrame;

    public TabItem WorkspaceTab => null;

    public ResourceBase Resource { get; }

    public List<DocumentWindow> Windows { get; }

    public DocumentWindow_Navigation Navigation => null;

    public ref WeakEventStruct<DocumentWorkspace.OnActivePanelChangedDel> OnActivePanelChanged
        => ref m_OnActivePanelChanged;

    public ref WeakEventStruct<DocumentWorkspace.OnResourceChangedDel> OnResourceChanged
        => ref m_OnResourceChanged;

    private WeakEventStruct<DocumentWorkspace.OnActivePanelChangedDel> m_OnActivePanelChanged = new();
    private WeakEventStruct<DocumentWorkspace.OnResourceChangedDel> m_OnResourceChanged = new();

    /// <summary>
    /// Yields null whenever the frame's active panel is not a TextEditorPanel.
    /// </summary>
    public SolbeTec.TextEditor2.Document Document => (documentFrame.ActivePanel as TextEditorPanel)?.Document;

    public DocumentPreviewWindow(ResourceBase asset, ResourceBase subAsset)
    {
        if (asset == null) throw new ArgumentNullException(nameof(asset));
        if (subAsset == null) throw new ArgumentNullException(nameof(subAsset));
        // Only asset must implement IProvideText; subAsset is only checked for null.
        if (asset is not IProvideText) throw new ArgumentException("Expected IProvideText");

        Resource = asset;

        // The frame must be assigned before the GetPanelForAsset call below, because that call is
        // forwarded to it.
        documentFrame = new DocumentWindow(this);
        if (documentFrame.ScrollPanel.ScrollBars[1] is TextEditorPanelHorizontalScrollBar horiz) horiz.LanguageDropdownEnabled = false;
        AddChildGadget(documentFrame);

        GUIBase panel = this.GetPanelForAsset<GUIBase>(subAsset);
        IDE.WindowManager.SetFocus(panel, true);

        Windows = new List<DocumentWindow> { documentFrame };
    }

    public T GetPanelForAsset<T>(ResourceBase asset) where T : GUIBase => documentFrame.GetPanelForAsset<T>(asset);

    /// <summary>
    /// Always returns null, and RemovePanel and ResetLayout are empty, so the layout cannot change.
    /// </summary>
    public GridSplitter AddPanel(GUIBase gadget, eGUIDirection direction, int originCol = -1, int originRow = -1) => null;

    public void RemovePanel(GUIBase panel)
    {
    }

    public void ResetLayout()
    {
    }
}
