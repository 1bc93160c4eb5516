/*
 * Keeps one live-preview text tab per resource, showing the script generated from a list of DnD
 * nodes. Initialise either hands the request to a module already registered for the same resource,
 * which updates and focuses its tab before the new module closes itself, or registers itself in
 * the static ActiveModules list, links a preview DocumentRef, starts an asynchronous save and
 * finds or creates the tab. DnDManager.SaveDocumentAsync writes into the preview DocumentRef, and
 * that reference's DocumentUpdated event pushes the text into the tab. Closing the original
 * document or the tab, or running the close command, goes through ClosePlugin. Dispose unhooks the
 * events, closes the tab and removes the module from the list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.SpriteEditor;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Preferences;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Types;
using FendaRen;
using File = System.IO.File;
using Path = System.IO.Path;

namespace SolbeTec.Plugins.CorePlugins.DnD {
	class DnDLivePreviewModule : IModule, IDisposable {
		#region Fields
		private ResourceBase Resource;
		private DocumentRef OriginalDocumentRef;
		private DocumentRef DocumentRef;
		private string Document;
		private string PreviewDocument;
		private TextDocumentTabItem m_previewTab;
		private bool m_disposed;

		/// <summary>
		/// Shared by all instances and searched by Resource in Initialise. Entries are removed only
		/// in Dispose.
		/// </summary>
		private static readonly List<DnDLivePreviewModule> ActiveModules = new List<DnDLivePreviewModule>();
		#endregion
		#region Properties
		public ModulePackage Package { get; set; }
		#endregion
		#region Methods
		public void Initialise(ModulePackage _ide) {
			// Check it's all valid
			if (_ide.Params == null || !_ide.Params.Any() || _ide.Params.Length < 3 || !(_ide.Params[0] is ResourceBase)) {
				ClosePlugin(null);
				return;
			}

			Resource = (ResourceBase)_ide.Params[0];
			DocumentRef OriginalDocumentRef = _ide.Params[1] as DocumentRef;
			List<DnDNode> nodes = _ide.Params[2] as List<DnDNode>;

			DocumentWindow existingWindow = null;
			if(_ide.Params.Length > 3) {
				existingWindow = _ide.Params[3] as DocumentWindow;
			}

			// Check we're not already running
			DnDLivePreviewModule running = ActiveModules.FirstOrDefault(_m => _m.Resource == Resource);
			// A second request for the same resource reuses the running module, so each resource
			// gets at most one preview tab.
			if (running != null) {
				// Already running, so just update
				running.UpdateLivePreview(Resource, OriginalDocumentRef, nodes);

				if (running.m_previewTab != null) {
					running.m_previewTab.SetTabTitle("GMLVisualEditor_LivePreviewTitle", running.Document);
					// Focus the window
					_ide.WindowManager.SetFocus(running.m_previewTab, true, false, false);
					_ide.WindowManager.PanToGadget(running.m_previewTab);
				}

				// Close new plugin module
				ClosePlugin(null);
			} else {
				// Not running, so initialise
				Package = _ide;
				// Registering before any closing path runs means ClosePlugin will announce
				// dnd_preview_closed for this module.
				ActiveModules.Add(this);

				// Set up linked document (or open a new one if necessary)
				SetDocument(OriginalDocumentRef);

				// Set up live preview in the document
				UpdateLivePreview(Resource, OriginalDocumentRef, nodes);

				// Find the tab, or create it if necessary
				m_previewTab = DocumentTabItem.FindDocumentTab(DocumentRef.DocumentFile) as TextDocumentTabItem;
				if (m_previewTab == null) {
					// Create a new document window with no frame and maximised if it's the first one made on this tab
					DocumentWindow previewWindow;

					// A fullscreen existing window receives the tab directly. Otherwise a
					// borderless tabbed window is sized to the workspace content area and chained
					// to the existing window. With no existing window, the same kind of window is
					// added to the current workspace.
					if(existingWindow != null) {
						if(existingWindow.IsFullscreen()) {
							previewWindow = existingWindow;
						} else {
							TabItem ws = Package.WindowManager.FindContainingWorkspace(existingWindow);
							rect bounds = ws?.TabPanel?.AbsoluteContentRect;

							previewWindow = new DocumentWindow(eWindowFlags.NoTitle | eWindowFlags.NoBorder | eWindowFlags.ContainsTabs, bounds, false);

							Package.WindowManager.AddChainLink(existingWindow, previewWindow);
						}
					} else {
						TabItem workspace = Package.WindowManager.CurrentWorkspace;
						rect bounds = workspace?.TabPanel?.AbsoluteContentRect;

						previewWindow = new DocumentWindow(eWindowFlags.NoTitle | eWindowFlags.NoBorder | eWindowFlags.ContainsTabs, bounds, true);

						Package.WindowManager.AddWindow(previewWindow);
					}

					// Create the document tab
					m_previewTab = previewWindow.GetActiveTabControl().AddTextDocumentTab(DocumentRef.DocumentFile, DocumentRef.DocumentContent ?? "", TextEditorManager.DefaultEditorSettings, true, true);

					// Focus the window
					Package.WindowManager.SetFocus(m_previewTab, true, false, false);
					Package.WindowManager.PanToGadget(previewWindow);
				}

				// Configure the preview document
				DocumentView doc = m_previewTab.GetDocument();
				if (doc != null) {
					// The text is generated rather than typed, so syntax-error reporting is turned
					// off while recolouring still follows each parse.
					doc.RecolourOnParse = true;
					doc.DisableSyntaxError = true;
				}

				// Set tab title
				m_previewTab.SetTabTitle("GMLVisualEditor_LivePreviewTitle", Document);

				// Add closed event on document tab
				m_previewTab.OnDestroyed -= ClosePlugin;
				// Removing the handler first keeps it from being attached twice when an
				// already-open tab was found.
				m_previewTab.OnDestroyed += ClosePlugin;
			}
		}

		[Function("update_dnd_preview", "", "Update live D&D preview", "command", null)]
		public void UpdateLivePreview(ResourceBase _resource, DocumentRef _document, List<DnDNode> _nodes) {
			// Commands may reach every module, so calls for other resources are ignored.
			if (Resource != _resource) {
				return;
			}

			SetDocument(_document);

			// There is nothing to save into until SetDocument has created the preview reference.
			if (DocumentRef == null) {
				return;
			}

			// Update the live preview (this happens on another thread)
			DnDManager.SaveDocumentAsync(_nodes ?? new List<DnDNode>(), DocumentRef, null, eDnDConversionFlags.ForceScriptExtension);
		}

		[Function("close_dnd_preview", "", "Update live D&D preview", "command", null)]
		public void CloseLivePreview(ResourceBase _resource) {
			// The disposed check stops a second deactivation of a module that has already shut
			// down.
			if(_resource == Resource && !m_disposed) {
				ClosePlugin(null);
			}
		}

		private void DocumentClosed(DocumentRef _document) {
			ClosePlugin(null);
		}

		private void SetDocument(DocumentRef _document) {
			// The same reference is already wired to DocumentClosed.
			if (OriginalDocumentRef == _document) {
				// Nothing to do
				return;
			}

			// The handler on the previous original is unhooked before switching, so its closing no
			// longer shuts this preview.
			if (OriginalDocumentRef != null) {
				OriginalDocumentRef.DocumentClosed -= DocumentClosed;
				OriginalDocumentRef = null;
			}

			// Passing null tears the preview down. Dispose relies on this.
			if (_document == null) {
				// Remove original and close preview
				if (DocumentRef != null) {
					DocumentRef.DocumentUpdated -= DocumentRefUpdated;
					DocumentRef.RemoveThisReference();
				}

				if (m_previewTab != null && !m_previewTab.Destroyed) {
					m_previewTab.TabControlGadget.CloseTab(m_previewTab);
					m_previewTab = null;
				}

				return;
			}
			Document = _document.DocumentFile;
			// The preview file sits in the original document's directory and is named "preview"
			// plus the extension that RalvoVel.GetExtension returns for the original.
			PreviewDocument = RalvoVel.Combine(Path.GetDirectoryName(Document), "preview" + RalvoVel.GetExtension(Document));

			OriginalDocumentRef = _document;
			if(OriginalDocumentRef == null) {
				ClosePlugin(null);
				return;
			}

			OriginalDocumentRef.DocumentClosed += DocumentClosed;

			// An existing preview reference is only retargeted, which keeps its DocumentUpdated
			// subscription.
			if (DocumentRef == null) {
				// Create new one
				DocumentRef = DocumentRef.Create(PreviewDocument, null, null);
				DocumentRef.DocumentUpdated += DocumentRefUpdated;
			} else {
				DocumentRef.DocumentFile = PreviewDocument;
			}
		}

		private void DocumentRefUpdated(string _contents) {
			if (m_previewTab != null) {
				m_previewTab.GetDocument().GetDocument().SetText(_contents);
			}
		}

		private void ClosePlugin(GUIBase _gadget) {
			if(m_disposed) {
				return;
			}

			// A duplicate module closed inside Initialise was never added to the list, so it sends
			// no closed notification.
			if (ActiveModules.Contains(this)) {
				Command.execute("dnd_preview_closed", Resource);
			}
			PluginManager.DeactivateModule(GetType(), this);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool _alsoManaged) {
			if (m_disposed) {
				return;
			}

			// The flag is set before SetDocument(null) closes the tab. When the tab's OnDestroyed
			// then calls ClosePlugin, that call returns early.
			m_disposed = true;

			if(_alsoManaged) {
				SetDocument(null);
				ActiveModules.Remove(this);
			}
		}
		#endregion
	}
}
