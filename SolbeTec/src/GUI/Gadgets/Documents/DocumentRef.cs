/*
 * Shares one in-memory document per project-relative file path among the editors that open it.
 * Create collapses the path to its project_dir macro form, returns the DocumentRef already
 * registered under that key or registers a new one, and counts each holder. Update replaces the
 * text, marks it modified and raises per-document and global change events, while Change re-keys a
 * document and can reload it from disk. Callers balance each Create or IncRefCount with
 * RemoveThisReference, whose last release raises DocumentClosed, drops modified-change listeners
 * and removes the map entry.
 */
using System;
using System.Collections.Concurrent;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using FendaRen;
using FendaRen.Config;

namespace SolbeTec.GUI.Gadgets.Documents
{
    public class DocumentRef
    {
        public delegate void DocumentClosedDelegate(DocumentRef _document);

        public delegate void DocumentRenamedDelegate(string _newDocument);

        public delegate void DocumentUpdatedDelegate(string _contents);

        public delegate void OnModifiedChangedDelegate(bool _modified);

        public delegate void AnyDocumentUpdatedDelegate(DocumentRef _sender, string _contents);

        /// <summary>
        /// Raised by Change with the old and new path even when no DocumentRef exists for the old
        /// path, so views holding the file some other way can follow the rename.
        /// </summary>
        internal static WeakEventStruct<System.Action<string, string>> OnDocumentRenamed = new();
        internal static WeakEventStruct<AnyDocumentUpdatedDelegate> OnAnyDocumentChanged = new();

        internal static int DocumentRefCount => DocumentRefMap.Count;

        /// <summary>
        /// Keyed by the macro-collapsed path; the DocumentFile setter adds entries and
        /// RemoveThisReference removes them.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, DocumentRef> DocumentRefMap = new();

        public bool AllowSyntaxCheck { get; set; }
        public eContentType ContentType { get; set; }
        public readonly CodeDefinition CodeDef = CodeEditor.Config.GetCodeLanguageDef("file.gml");

        /// <summary>
        /// Becomes 1 when Create builds a new instance and goes up by one for each repeat Create or
        /// IncRefCount call.
        /// </summary>
        private int m_refCount;

        private string m_documentFile;

        public string DocumentFile
        {
            get => m_documentFile;

            set 
            {
                // A null path is ignored, keeping the current path and map entry.
                if (value == null) return;

                // Make sure the doc always uses a macro based path, otherwise we end up with two DocumentRefs if the path changes
                string macroPath = Core.Utils.MacroExpansion.Collapse("project_dir", value as string);

                // Re-keys only when the collapsed path differs: the old key is removed first so
                // the map does not keep a stale entry for this instance.
                if (m_documentFile != macroPath)
                {
                    if (m_documentFile != null && DocumentRefMap.ContainsKey(m_documentFile))
                    {
                        DocumentRefMap.TryRemove(m_documentFile, out DocumentRef _);
                    }

                    m_documentFile = macroPath;
                    DocumentRefMap.TryAdd(macroPath, this);
                }

                // Fires on every non-null assignment, even when the collapsed path did not change.
                if (DocumentRenamed.HasListeners)
                    DocumentRenamed.Throw(macroPath);
            }
        }

        // The main parent resource
        public ResourceBase Resource { get; private set; }

        // The sub resource (i.e animation curve within an animation curve set)
        public ResourceBase Subresource { get; private set; }

        public string DocumentContent { get; private set; }

        private bool m_modified;

        public bool Modified
        {
            get => m_modified;

            private set
            {
                bool previousValue = m_modified;
                m_modified = value;

                // LastModified is refreshed on each set to true, so repeated Update calls move it
                // forward, and it is null while unmodified.
                if (!value) LastModified = null;
                else LastModified = System.DateTime.Now;

                // Listeners hear only real flips. Off the main thread the event is deferred to the
                // next post-layout pass, and the lambda reads m_modified then, reporting the value
                // current at that point.
                if (previousValue != m_modified)
                {
                    if (IDE.IsMainThread)
                    {
                        OnModifiedChanged.Throw(m_modified);
                    }
                    else
                    {
                        WindowManager.OnPostLayout.DoOnce(() =>
                        {
                            OnModifiedChanged.Throw(m_modified);
                        });
                    }
                }
            }
        }

        public void ClearModified()
        {
            Modified = false;
        }

        public System.DateTime? LastModified { get; private set; }

        // Read only access to the document
        public bool IsReadOnly { get; set; }

        public WeakEventStruct<OnModifiedChangedDelegate> OnModifiedChanged = new();
        public WeakEventStruct<DocumentRenamedDelegate> DocumentRenamed = new();
        public WeakEventStruct<DocumentUpdatedDelegate> DocumentUpdated = new();
        public WeakEventStruct<DocumentClosedDelegate> DocumentClosed = new();

        private DocumentRef()
        {
        }

        /// <summary>
        /// Use this function to create a Document Ref.  <br/> 
        /// If a doc ref exists with the same _document it will be returned, otherwise a new one will be created
        /// </summary>
        /// <param name="_document"></param>
        /// <param name="_resource"></param>
        /// <param name="_subresource"></param>
        /// <returns></returns>
        public static DocumentRef Create(string _document, ResourceBase _resource, ResourceBase _subresource)
        {
            // Expanded and macro forms of the same file resolve to one key, so both find the same
            // DocumentRef.
            _document = Core.Utils.MacroExpansion.Collapse("project_dir", _document);

            // An existing entry gains a holder and takes the latest caller's Resource and
            // Subresource, so the last Create wins.
            if (DocumentRefMap.TryGetValue(_document, out var docRef))
            {
                ++docRef.m_refCount;
                
                if (docRef.Resource != _resource) docRef.Resource = _resource;
                if (docRef.Subresource != _subresource) docRef.Subresource = _subresource;

                return docRef;
            }
            
            // Assigning DocumentFile in the initializer runs the setter, which registers this
            // instance in the map.
            var document = new DocumentRef
            {
                DocumentFile = _document,
                Resource = _resource,
                Subresource = _subresource,
            };

            ++document.m_refCount;

            return document;
        }

        public static DocumentRef Get(string _document)
        {
            _document = Core.Utils.MacroExpansion.Collapse("project_dir", _document);
            
            if (DocumentRefMap.TryGetValue(_document, out var docRef))
            {
                return docRef;
            }

            return null;
        }

        /// <summary>
        /// Changes the DocumentFile path of a matching DocumentRef.  
        /// </summary>
        /// <param name="_oldDocument"></param>
        /// <param name="_newDocument"></param>
        /// <param name="_reload">Reloads the document from the new document path</param>
        public static void Change(string _oldDocument, string _newDocument, bool _reload = false)
        {
            // Get collapses the old path itself, so either path form works.
            var docRef = Get(_oldDocument);
            if (docRef != null)
            {
                docRef.DocumentFile = _newDocument;
                if (_reload)
                    docRef.ReloadFromFile();
            }

            // Even if we don't have a document opened relating to this file, it might still be opened else where (e.g. sprite editor)
            if (OnDocumentRenamed.HasListeners)
                OnDocumentRenamed.Throw(_oldDocument, _newDocument);
        }
        public void IncRefCount() => ++m_refCount;

        private void ReloadFromFile()
        {
            var filecontents = "";
            // The drag-and-drop layout is invalidated before the content is replaced.
            DnDManager.InvalidateDocumentLayout(this);

            var rt = FileSystem.ReadText(DocumentFile, (_result, _userData) =>
            {
                filecontents = (string)_result;
            }, null, 0);
            // wait() blocks until the read finishes, so Update sees the text set by the callback.
            rt.wait();
            // Goes through Update, so reloaded text marks the document modified and raises the
            // change events like an edit.
            Update(filecontents);
        }

        /// <returns>True if document was changed</returns>
        public bool Update(string _contents)
        {
            // Identical text returns false without touching Modified or raising any event.
            if (DocumentContent == _contents) return false;

            Modified = true;
            DocumentContent = _contents;

            if (DocumentUpdated.HasListeners)
                DocumentUpdated.Throw(_contents);

            if (OnAnyDocumentChanged.HasListeners)
                OnAnyDocumentChanged.Throw(this, _contents);
            return true;
        }

        public void RemoveThisReference()
        {
            // Only the release that takes the count to zero or below runs the close path; earlier
            // releases just return.
            if (--m_refCount > 0) return;

            if (DocumentClosed.HasListeners)
                DocumentClosed.Throw(this);

            OnModifiedChanged.ClearListeners();

            // Removes by the current DocumentFile, so a renamed document is dropped under its new
            // key.
            DocumentRefMap.TryRemove(DocumentFile, out DocumentRef _);
        }
    }
}
