using FendaRen;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.TextEditor;

namespace SolbeTec.Utils 
{ 	
	public static class DocumentHelper 	{
		public static WeakEventStruct<DocumentPathUpdatedCallback> OnDocumentPathUpdated = new WeakEventStruct<DocumentPathUpdatedCallback>();
		
		/// <summary>
		/// Editor first, then DocumentRef, then listeners, so listeners see both already renamed.
		/// </summary>
		public static void RenameDocument(string _previousFile, string _newFile)
		{
			//Update text editor - this also informs the clients of the text editor.
			TextEditorManager.TheCodeEditor.RenameDocument(_previousFile, _newFile);

            // Also update the document reference, we'll have to swap _newFile in as a document ref closes it!
            DocumentRef.Change(_previousFile, _newFile);

            if (OnDocumentPathUpdated.HasListeners)
			{
				OnDocumentPathUpdated.Throw(_previousFile, _newFile);
			}			
		}
		
		/// <summary>
		/// Update a document and keep it open, rather than closing it. Bit of a hack.
		/// </summary>
		public static void UpdateDocumentPath(string _oldDocument, string _newDocument)
		{
			// The order matters: the editor closes the document first, then the reference is moved
			// with keepOpen so the document stays available under the new path.
			TextEditorManager.UpdateDocument(_oldDocument, _newDocument);			//This will close the open document, and ignore any changes
			DocumentRef.Change(_oldDocument, _newDocument, _reload: true);			//Change to to keep the reference open
			
			if (OnDocumentPathUpdated.HasListeners)
			{
				OnDocumentPathUpdated.Throw(_oldDocument, _newDocument);
			}
		}

        /// <summary>
        /// Updates a document in memory
        /// </summary>
        public static void UpdateDocument(string _document, string _fileContents, bool _modifiedStatus = true)
		{
            //Update code editor
 			Document docToUpdate = TextEditorManager.TheCodeEditor.GetDocument(_document);
			// Lookups try the path as given, then the form with project_dir collapsed, then the
			// expanded one, because documents may be registered under any of them.
			string docToCollapsed = MacroExpansion.Collapse("project_dir", _document);
			if (docToUpdate == null)
			{
				docToUpdate = TextEditorManager.TheCodeEditor.GetDocument(docToCollapsed) ?? TextEditorManager.TheCodeEditor.GetDocument(MacroExpansion.Expand(_document));
			}
			if (docToUpdate != null)
			{

				docToUpdate.SetText(_fileContents);
				//The user can set this flag if the content on disk is different to the current editor
				docToUpdate.Modified = _modifiedStatus;
				if (docToUpdate.CodeDef != null)
				{
					docToUpdate.CodeDef.ParseSyntax(docToUpdate);
				}
			}
            
            //Update document reference
			DocumentRef lRefToUpdate = DocumentRef.Get(_document);
			if (lRefToUpdate == null)
			{
				lRefToUpdate = DocumentRef.Get(docToCollapsed);
			}
			if (lRefToUpdate != null)
			{
				lRefToUpdate.Update(_fileContents);
			}
        }
		
		public static bool SaveInMemoryDocument(string _document, SourceControlAction _action)
		{
			Document docToSave = TextEditorManager.TheCodeEditor.GetDocument(_document);
			string docToCollapsed = MacroExpansion.Collapse("project_dir", _document);
			if (docToSave == null)
			{
				docToSave = TextEditorManager.TheCodeEditor.GetDocument(docToCollapsed);
			}

			string fileContents;

			// Writes only an editor document that has unsaved changes, or, with no open editor
			// document, the reference's content. An unmodified open document returns false.
			if ((docToSave != null) && docToSave.Modified)
			{
				fileContents = docToSave.GetText();
				docToSave.Modified = false;
			}
			else if (docToSave == null)
			{
                DocumentRef lDoc = DocumentRef.Get(_document);
                if (lDoc == null)
				{
					lDoc = DocumentRef.Get(docToCollapsed);
				}
                if (lDoc == null)
				{
					return false;
				}
				
				fileContents = lDoc.DocumentContent;
			}
			else
			{
				return false;
			}

			// Empty content deletes the file instead of writing an empty one.
			if (string.IsNullOrEmpty(fileContents))
			{
				_action.DeleteFile(_document);
			}
			else
			{
				_action.SaveTextFile(_document, fileContents);
			}
			return true;
		}

		public static bool IsDocumentInMemory(string _document)
		{
			Document docToGetText = TextEditorManager.TheCodeEditor.GetDocument(_document);
			string docToCollapsed = MacroExpansion.Collapse("project_dir", _document);
			if (docToGetText == null)
			{
				docToGetText = TextEditorManager.TheCodeEditor.GetDocument(docToCollapsed);
			}

			return (docToGetText != null || DocumentRef.Get(_document) != null || DocumentRef.Get(docToCollapsed) != null);
		}

        public static string GetDocumentText(string _document)
		{
			Document doc = TextEditorManager.TheCodeEditor.GetDocument(_document);
			if (doc != null)
			{
				return doc.GetText();
			}
			else
			{
				string docToCollapsed = MacroExpansion.Collapse("project_dir", _document);
				doc = TextEditorManager.TheCodeEditor.GetDocument(docToCollapsed);
				if (doc != null)
				{
					return doc.GetText();
				}
				else
				{
					DocumentRef lDoc = DocumentRef.Get(_document);
                    if (lDoc == null)
					{
						lDoc = DocumentRef.Get(docToCollapsed);
					}
					
					if (lDoc == null)
					{
						return null;
					}
					
					return lDoc.DocumentContent;
				}
			}
		}
	}
}
