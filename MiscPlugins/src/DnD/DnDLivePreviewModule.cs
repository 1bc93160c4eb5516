/*
 * Shows a live text preview of the code generated from a resource's D&D nodes, kept in a separate
 * preview document beside the source file. Initialise checks its parameters (resource, source
 * document, node list, optional window). If another instance already previews the same resource,
 * it hands the request to that instance and closes itself; otherwise it registers in the static
 * ActiveModules list and opens or reuses a text tab. UpdateLivePreview starts an asynchronous
 * DnDManager save into the preview document, and that document's DocumentUpdated event copies the
 * new text into the tab. Closing the tab, closing the source document or calling close_dnd_preview
 * all run ClosePlugin, while Dispose unhooks the handlers, releases the preview document and tab,
 * and unregisters the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CorePlugins.Attributes;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using FendaRen;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;

namespace SolbeTec.Plugins.MiscPlugins.DnD
{
    [global::CorePlugins.Attributes.Module("DnD Live Preview", "")]
    internal class DnDLivePreviewModule : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Holds at most one module per resource, compared by reference, because Initialise adds an
        /// instance only when no entry matches; entries leave only in Dispose.
        /// </summary>
        private readonly static List<DnDLivePreviewModule> ActiveModules = new List<DnDLivePreviewModule>();

        public ModulePackage Package { get; set; }

        private ResourceBase Resource;
        /// <summary>
        /// The source document, watched so that closing it closes the preview; DocumentRef below is
        /// the preview document this module creates.
        /// </summary>
        private DocumentRef OriginalDocumentRef;
        private DocumentRef DocumentRef;

        private string Document;
        private string PreviewDocument;

        private TextDocumentTabItem m_previewTab;

        private bool m_disposed = false;

        public void Initialise(ModulePackage _ide)
        {
            // Any failure here closes the instance before it is added to ActiveModules, so no
            // dnd_preview_closed command is sent. A wrong type at index 1 or 2 is not rejected:
            // the as casts below just yield null.
            if (_ide.Params == null || !_ide.Params.Any() || _ide.Params.Length < 3 || !(_ide.Params[0] is ResourceBase))
            {
                ClosePlugin(null);
                return;
            }

            Resource = (ResourceBase)_ide.Params[0];
            DocumentRef document = _ide.Params[1] as DocumentRef;
            List<DnDNode> nodes = _ide.Params[2] as List<DnDNode>;
            DocumentWindow initialWindow = null;
            if (_ide.Params.Length > 3)
            {
                initialWindow = _ide.Params[3] as DocumentWindow;
            }

            // Only one preview exists per resource. A second request refreshes the existing
            // preview with the requested source document, brings its tab forward and then closes this
            // new instance.
            DnDLivePreviewModule previewModule = ActiveModules.FirstOrDefault(_m => _m.Resource == Resource);
            if (previewModule != null)
            {
                // Resource matches, so this switches the existing preview to the new source
                // document and regenerates it.
                previewModule.UpdateLivePreview(Resource, document, nodes);
                if (previewModule.m_previewTab != null)
                {
                    // The title is set again because Document may now name a different source
                    // file.
                    previewModule.m_previewTab.SetTabTitle("GMLVisualEditor_LivePreviewTitle", previewModule.Document);
                    _ide.WindowManager.SetFocus(previewModule.m_previewTab);
                    _ide.WindowManager.PanToGadget(previewModule.m_previewTab);
                }
                // This instance was never registered, so ClosePlugin skips the closed
                // notification.
                ClosePlugin(null);
                return;
            }

            Package = _ide;

            ActiveModules.Add(this);

            SetDocument(document);

            // The source document is already set, so the SetDocument call inside returns at its
            // equality check and only the async save starts.
            UpdateLivePreview(Resource, document, nodes);

            // An existing tab for the preview file path is reused instead of opening a second one.
            m_previewTab = DocumentTabItem.FindDocumentTab(DocumentRef.DocumentFile) as TextDocumentTabItem;

            if (m_previewTab == null)
            {
                DocumentWindow documentWindow;
                if (initialWindow != null)
                {
                    // A fullscreen window takes the tab directly; otherwise a new resizable window
                    // is sized to the workspace content area and chained to the initial window.
                    // Bounds are null when no workspace or panel is found.
                    if (initialWindow.IsFullscreen())
                    {
                        documentWindow = initialWindow;
                    }
                    else
                    {
                        TabItem tabWorkspace = Package.WindowManager.FindContainingWorkspace(initialWindow);

                        Core.Utils.rect bounds = tabWorkspace?.TabPanel?.AbsoluteContentRect;

                        documentWindow = new DocumentWindow(eWindowFlags.Default | eWindowFlags.ResizeButton, bounds, false);

                        Package.WindowManager.AddChainLink(initialWindow, documentWindow);
                    }
                }
                else
                {
                    TabItem currentWorkspace = Package.WindowManager.CurrentWorkspace;

                    Core.Utils.rect bounds = currentWorkspace?.TabPanel?.AbsoluteContentRect;

                    documentWindow = new DocumentWindow(eWindowFlags.Default | eWindowFlags.ResizeButton, bounds, true);

                    Package.WindowManager.AddWindow(documentWindow);
                }

                // Content can still be null here while the async save runs, so the tab starts
                // empty and is filled by DocumentRefUpdated.
                m_previewTab = documentWindow.GetActiveTabControl().AddTextDocumentTab(DocumentRef.DocumentFile, DocumentRef.DocumentContent ?? "", TextEditorManager.DefaultEditorSettings, true, true, true);
                
                Package.WindowManager.SetFocus(m_previewTab);
                Package.WindowManager.PanToGadget(documentWindow);
            }

            DocumentView compiler = m_previewTab.GetDocument();

            if (compiler != null)
            {
                // re-colour tab content when parsed
                compiler.RecolourOnParse = true;
                // Generated preview code is shown without syntax-error reporting.
                compiler.DisableSyntaxError = true;
            }

            m_previewTab.SetTabTitle("GMLVisualEditor_LivePreviewTitle", Document);

            // Removing first keeps the handler from being attached twice when an existing tab is
            // reused.
            m_previewTab.OnDestroyed.Remove(ClosePlugin);
            m_previewTab.OnDestroyed.DoEveryTime(ClosePlugin);
        }

        [PluginFunction("update_dnd_preview", "", "Update live D&D preview")]
        public void UpdateLivePreview(ResourceBase _resource, DocumentRef _document, List<DnDNode> _nodes)
        {
            // Calls for other resources are ignored, so each registered instance reacts only to
            // its own resource.
            if (Resource != _resource)
            {
                return;
            }

            SetDocument(_document);

            if (DocumentRef == null)
            {
                return;
            }

            // A null node list is replaced by an empty list rather than skipping the save.
            DnDManager.SaveDocumentAsync(_nodes ?? new List<DnDNode>(), DocumentRef, null, eDnDConversionFlags.ToPreview);
        }

        [PluginFunction("close_dnd_preview", "", "Update live D&D preview")]
        public void CloseLivePreview(ResourceBase _resource)
        {
            // Stops a second close after the instance has been disposed.
            if (_resource == Resource && !m_disposed)
            {
                ClosePlugin(null);
            }
        }

        private void DocumentClosed(DocumentRef _document)
        {
            ClosePlugin(null);
        }

        private void SetDocument(DocumentRef _document)
        {
            // Passing the same reference again does nothing, so event handlers are never attached
            // twice.
            if (OriginalDocumentRef == _document)
            {
                return;
            }

            if (OriginalDocumentRef != null)
            {
                // The old source's close handler is detached before switching, so closing the old
                // document no longer closes this preview.
                OriginalDocumentRef.DocumentClosed.Remove(DocumentClosed);
                OriginalDocumentRef = null;
            }

            // Null means teardown, as Dispose uses it: the preview document is released and a tab
            // that still exists is closed.
            if (_document == null)
            {
                if (DocumentRef != null)
                {
                    DocumentRef.DocumentUpdated.Remove(DocumentRefUpdated);
                    DocumentRef.RemoveThisReference();
                }

                if (m_previewTab != null && !m_previewTab.Destroyed)
                {
                    m_previewTab.TabControlGadget.CloseTab(m_previewTab);
                    m_previewTab = null;
                }
                return;
            }

            Document = _document.DocumentFile;
            // The preview path takes the source file's directory and extension, with the file name
            // fixed to preview.
            PreviewDocument = RalvoVel.Combine(Path.GetDirectoryName(Document), "preview" + RalvoVel.GetExtension(Document));

            OriginalDocumentRef = _document;

            if (OriginalDocumentRef == null)
            {
                ClosePlugin(null);
                return;
            }

            OriginalDocumentRef.DocumentClosed.DoEveryTime(DocumentClosed);

            // The preview document is created once and only retargeted later, so its
            // DocumentUpdated subscription is made a single time.
            if (DocumentRef == null)
            {
                DocumentRef = DocumentRef.Create(PreviewDocument, null, null);

                DocumentRef.DocumentUpdated.DoEveryTime(DocumentRefUpdated);
            }
            else
            {
                DocumentRef.DocumentFile = PreviewDocument;
            }
        }

        private void DocumentRefUpdated(string _contents)
        {
            if (m_previewTab != null)
            {
                // Replaces the whole tab text with the newly generated contents.
                m_previewTab.GetDocument().GetDocument().SetText(_contents);
            }
        }

        private void ClosePlugin(GUIBase _gadget)
        {
            if (m_disposed)
            {
                return;
            }

            if (ActiveModules.Contains(this))
            {
                // Only registered instances announce closing, for the resource they previewed.
                Command.execute("dnd_preview_closed", Resource);
            }

            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this); // deactivate same type
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
            {
                return;
            }

            // mark as disposed (must come very close to start)
            m_disposed = true;

            // With false, only the disposed flag changes; the handlers, tab and ActiveModules
            // entry stay as they are.
            if (_alsoManaged)
            {
                SetDocument(null);

                ActiveModules.Remove(this);
            }
        }
    }
}
