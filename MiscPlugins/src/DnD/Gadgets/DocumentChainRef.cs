using System;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.GUI.Gadgets.Documents;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets
{
	/// <summary>
	/// What the workspaces open on one document share (DnDWorkspace.DocumentChainLookup): how many
	/// they are, the broadcast that tells the others to reload, writing a workspace's nodes into the
	/// document, and the undo step of an edit (the script and layout before it, and after it).
	/// </summary>
	public class DocumentChainRef : IDisposable
	{
		public delegate void DocumentBroadcast(DnDWorkspace _workspace);

		public readonly DocumentRef Document;
		public readonly WeakEvent<DocumentBroadcast> OnDocumentBroadcast = new WeakEvent<DocumentBroadcast>();

		private int m_refCount = 1;
		private string m_undoContent;
		private XmlDocument m_undoLayout;

		public bool UndoStarted { get; private set; }

		public DocumentChainRef(DocumentRef _document)
		{
			Document = _document;
		}

		public void IncRefCount() => ++m_refCount;

		/// <summary>
		/// The last workspace to let go removes the entry from the lookup.
		/// </summary>
		public void Dispose()
		{
			if (--m_refCount > 0)
				return;
			DnDWorkspace.DocumentChainLookup.Remove(Document);
		}

		/// <summary>
		/// Every workspace but _sender (all of them when it is null) reloads the document.
		/// </summary>
		public void Broadcast(DnDWorkspace _sender)
		{
			if (OnDocumentBroadcast.HasListeners)
				OnDocumentBroadcast.Throw(_sender);
		}

		/// <summary>
		/// Writes the workspace's nodes as the document's code, then calls _onComplete.
		/// </summary>
		public void Update(DnDWorkspace _workspace, Action _onComplete)
		{
			DnDManager.SaveDocumentAsync(_workspace.RootChain.Nodes.Select(_n => _n.Node), Document, _code => _onComplete?.Invoke());
		}

		/// <summary>
		/// Keeps the document as it is before the edit: its code and the given layout.
		/// </summary>
		public void StartUndo(XmlDocument _layout)
		{
			m_undoContent = Document.DocumentContent;
			m_undoLayout = _layout;
			UndoStarted = true;
		}

		/// <summary>
		/// Records the edit as one undo step of the module: undo puts back the code and layout kept
		/// by StartUndo, redo the ones of now.
		/// </summary>
		public void FinalizeUndo(DnDModule _module, XmlDocument _layout)
		{
			UndoStarted = false;
			string beforeContent = m_undoContent, afterContent = Document.DocumentContent;
			XmlDocument beforeLayout = m_undoLayout, afterLayout = _layout;
			m_undoContent = null;
			m_undoLayout = null;
			if (beforeContent == afterContent && beforeLayout?.OuterXml == afterLayout?.OuterXml)
				return;
			UndoManager.UndoableAction("GMLVisual Edit", () => Restore(_module, beforeContent, beforeLayout), () => Restore(_module, afterContent, afterLayout), _module);
		}

		private void Restore(DnDModule _module, string _content, XmlDocument _layout)
		{
			if (_layout != null)
				DnDManager.UpdateDocumentLayout(Document, _layout);
			Document.Update(_content);
			_module.SetResourceDirty();
			Broadcast(null);
		}
	}
}
