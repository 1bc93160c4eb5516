using System.Linq;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.TextEditor2
{
    /// <summary>
    /// Keeps one Document per resource, shared by reference count across editors.
    /// </summary>
    public static class DocumentManager
    {
        public delegate void DocumentAddedEvent(Document _doc);
        public delegate void DocumentCloseEvent(Document _doc);

        public static WeakEventStruct<DocumentAddedEvent> OnDocumentOpened = new();
        public static WeakEventStruct<DocumentCloseEvent> OnDocumentClosed = new();

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<ResourceBase, Document> documents = new();

        public static Document OpenExistingOrNew(DocumentLink link)
        {
            Document doc = FindDocument(link.Resource);
            if (doc != null)
            {
                // A second open shares the same instance and only adds to the count.
                doc.ReferenceCount++;
                return doc;
            }

            doc = Document.FromFile(link);
            if (doc == null)
                return null;

            // Lookup and add are separate steps, so two openers racing for one resource can each
            // build a Document.
            documents.TryAdd(link.Resource, doc);
            OnDocumentOpened.Throw(doc);
            return doc;
        }

        /// <summary>
        /// Opens the document of a resource: the link that its text-providing owner (the resource
        /// itself or its nearest such ancestor) gives for it. Null when there is none.
        /// </summary>
        public static Document OpenExistingOrNew(ResourceBase resource)
        {
            ResourceBase owner = resource;
            while (owner is not null && owner is not IProvideText)
                owner = owner.parent;

            DocumentLink link = (owner as IProvideText)?.DocumentLinks.FirstOrDefault(x => x.Resource == resource);
            return link == null ? null : OpenExistingOrNew(link);
        }

        public static void Close(ResourceBase resource)
        {
            if (resource == null)
                return;
            if (!documents.TryGetValue(resource, out Document doc))
                return;
            // The document is destroyed only when the last holder closes it; a close for an
            // unknown resource does nothing.
            doc.ReferenceCount--;
            if (doc.ReferenceCount > 0)
                return;

            OnDocumentClosed.Throw(doc);
            doc.Destroy();
            documents.TryRemove(resource, out _);
        }

        public static void CloseAll()
        {
            // The keys are copied first because Close removes entries during the loop. A document
            // with several references loses only one per call.
            foreach (ResourceBase resource in documents.Keys.ToList())
                Close(resource);
        }

        public static Document FindDocument(ResourceBase resource)
        {
            if (resource != null && documents.TryGetValue(resource, out Document doc))
                return doc;
            return null;
        }

        public static Document FindDocument(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return null;

            fileName = LanguageManager.ResolveFullPathFromProjectRelativePath(fileName);
            // Paths are compared by exact string after resolving, so a difference in case or
            // separators does not match.
            return documents.Values.FirstOrDefault(x => x.SourceFile == fileName);
        }

        /// <summary>
        /// The second editor's save of a code file (SaveHelper's callback while it is on): the open
        /// document of _fileName is written when it is modified or _forceSave, or deleted when it is
        /// empty and _deleteIfEmpty. False when no document of it is open or nothing was written.
        /// </summary>
        public static bool SaveCodeFile(string _fileName, bool _deleteIfEmpty, bool _forceSave)
        {
            Document doc = FindDocument(_fileName);
            if (doc == null || !(doc.Lines.Modified || _forceSave))
                return false;
            string text = doc.Lines.ToString();
            if (_deleteIfEmpty && string.IsNullOrEmpty(text))
                FileIO.DeleteFile(_fileName);
            else
                FileIO.WriteTextFile(_fileName, text);
            doc.Lines.MarkCurrentStateAsOriginal();
            return true;
        }

        /// <summary>
        /// Get all open documents.
        /// </summary>
        public static ICollection<Document> GetOpenDocuments()
        {
            // This is the live values collection of the dictionary, so documents opened or closed
            // later show up in it.
            return documents.Values; // Return a read-only list of open documents
        }
    }
}
