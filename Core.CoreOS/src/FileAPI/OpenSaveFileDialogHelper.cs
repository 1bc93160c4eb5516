using System;
using System.Collections.Generic;
using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.FileAPI
{
    /// <summary>
    /// Native panel delegate that enables only folders and files whose extension is in the list.
    /// Dispose releases the Objective-C object and frees the handle that keeps the callback alive.
    /// </summary>
    public class OpenSavePanelDelegate : IDisposable
    {
        /// <summary>
        /// Handler for "panel:shouldEnableURL:" method.  It will be called when the open save dialogue
        /// would like to know whether or not to enable the url; returns true if should be enabled.
        /// </summary>
        /// <param name="_self">Contains the ObjectiveC id for the instance of the delegate object.</param>
        /// <param name="_cmd">Contains the ObjetiveC selector. This is discarded, since each selector will have a seperate
        /// method associated with it.</param>
        /// <param name="_sender">Contains the ObjectiveC id of the NSOpenSavePanel instance that made the call.</param>
        /// <param name="_url">Contains the url ObjectiveC id of the inquiry.</param>
        /// <returns>Returns boolean indicating whether or not the url should be enabled.</returns>
        [global::System.Runtime.InteropServices.UnmanagedFunctionPointer(
            global::System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate bool ShouldEnableURLDelegate(IntPtr _self, IntPtr _cmd, 
            IntPtr _sender, IntPtr _url);

       
        /// <summary>
        /// Incremented atomically for each instance so every registered Objective-C class gets a
        /// distinct name, for example "OpenTK_OpenSavePanelDelegate3".
        /// </summary>
        private static int UniqueId = 0;

        private List<string> FileFilters { get; set; }

        private ShouldEnableURLDelegate ShouldEnableURLHandler { get; set; }

        private global::System.Runtime.InteropServices.GCHandle DelegateHandle;
       
        internal IntPtr DelegateObjectPtr { get; private set; }

        public OpenSavePanelDelegate(List<string> _fileFilters)
        {
            this.DelegateObjectPtr = IntPtr.Zero;
            // Copied, so later changes to the caller's list do not alter what the panel enables.
            this.FileFilters       = new List<string>(_fileFilters);
           
            int uniqueId = global::System.Threading.Interlocked.Increment(ref UniqueId);
            // The handler is stored in a property, and a GCHandle is taken at the end of the
            // constructor. Both keep it from being collected while the native class can still call
            // it.
            this.ShouldEnableURLHandler = this.ShouldEnableURL;
            var classHandle = ObjcClassRegistrator.AllocateSingleObject("OpenTK_OpenSavePanelDelegate" + uniqueId, "NSObject",
                new ObjcMethodData[]
                {
                    new ObjcMethodData(this.ShouldEnableURLHandler, "panel:shouldEnableURL:", "b@:@@"),
                });

            // The object returned by init is the one passed to setDelegate: and later released in
            // Dispose.
            this.DelegateObjectPtr = Cocoa.SendIntPtr(classHandle, Selector.Get("init"));

            this.DelegateHandle = global::System.Runtime.InteropServices.GCHandle.Alloc(this.ShouldEnableURLHandler);
        }

        // Need to dispose of non-ARC deledec objects.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if(disposed == false)
            {
                // Only an explicit Dispose releases the native object and frees the handle; the
                // finalizer path (disposing false) touches neither.
                if(disposing)
                {
                    if (DelegateObjectPtr != IntPtr.Zero)
                    {
                        Cocoa.SendIntPtr(DelegateObjectPtr, Selector.Get("release"));
                        DelegateObjectPtr = IntPtr.Zero;
                        // The handle is freed after the native release, so the callback stays
                        // valid for as long as the panel could invoke it.
                        DelegateHandle.Free();
                    }
                }
                disposed = true;
            }
        }

        ~OpenSavePanelDelegate()
        {
            Dispose(false);
        }

        private bool disposed = false;
        public bool ShouldEnableURL(IntPtr self, IntPtr cmd, IntPtr sender, IntPtr url)
        {
            var path = Cocoa.FromNSString(Cocoa.SendIntPtr(url, Selector.Get("path")));

            // Directories are always enabled so the user can navigate through them, whatever the
            // filters.
            if (global::System.IO.Directory.Exists(path))
                return true;

            foreach (var filter in FileFilters)
            {
                // A wildcard filter enables every file.
                if (filter == "*" || filter == "*.*")
                    return true;

                // Matching is case-sensitive: filter "png" does not enable "a.PNG". With an empty
                // filter list, only directories are enabled.
                if (!string.IsNullOrWhiteSpace(path) && path.EndsWith("." + filter, StringComparison.InvariantCulture))
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Helper class for Cocoa Open/Save File dialog interaction.
    /// </summary>
    internal static class OpenSaveFileDialogHelper_MacOS
    {
        /// <summary>
        /// Selector for "setDelegate" function.
        /// </summary>
        private static readonly IntPtr m_sSelSetDelegate = Selector.Get("setDelegate:");

        /// <summary>
        /// Selector for "setDirectoryURL" function.
        /// </summary>
        private static readonly IntPtr m_sSelSetDirectoryURL = Selector.Get("setDirectoryURL:");

        /// <summary>
        /// Selector for "runModal" function.
        /// </summary>
        private static readonly IntPtr m_sSelRunModal = Selector.Get("runModal");

        /// <summary>
        /// Keeps each panel's delegate alive between SetAllowedFileTypes and RunModalDialog. A
        /// second Add for the same handle throws, so each panel must pass through RunModalDialog
        /// before its types are set again.
        /// </summary>
        private static Dictionary<IntPtr, OpenSavePanelDelegate> delegates = new Dictionary<IntPtr, OpenSavePanelDelegate>();

        /// <summary>
        /// Sets the directory to which the open/save panel points when opened in NSFileManager url
        /// format.
        /// </summary>
        /// <param name="_dialogHandle">Contains the handle to the dialogue to modify.</param>
        /// <param name="_directory">Contains the directory path to which to set the panel. </param>
        public static void SetDirectoryURL(IntPtr _dialogHandle, string _directory)
        {
            // A null or empty directory leaves the panel's own default location.
            if(!string.IsNullOrEmpty(_directory))
            {
                var directoryURL = Cocoa.FilePathToNSURL(_directory);
                Cocoa.SendVoid(_dialogHandle, m_sSelSetDirectoryURL, directoryURL);
            }
        }

        /// <summary>
        /// Sets the filter for the types of files that can be selected using the open/save panel.
        /// </summary>
        /// <param name="_dialogHandle">Contains the handle to the dialogue to modify.</param>
        /// <param name="_filters">Contains the list of filters to convert into filters appropriate for
        /// the save panel.</param>
        /// <returns>Returns a list of the valid extensions.</returns>
        public static List<string> SetAllowedFileTypes(IntPtr _dialogHandle, List<Tuple<string,string>> _filters)
        {
            // Turns filter patterns into bare extensions, for example ("Images", "*.png;*.jpg")
            // and ("Archive", "*.tar.gz") give ["png", "jpg", "gz"]. Duplicates are skipped and
            // first-seen order is kept.
            var typeList = new List<string>();
            var filterCount = _filters.Count;
            if(filterCount > 0)
            {
                for (int i = 0; i < filterCount; ++i)
                {
                    var filterExts = _filters[i].Item2.Split(';');
                    foreach (var filter in filterExts)
                    {
                        // Any "*.*" pattern returns an empty list at once, and no delegate is
                        // installed, so every file type stays selectable.
                        if (filter == "*.*")
                        {
                            return new List<string>();
                        }

                        // Only the part after the last dot survives: "*.tar.gz" trims to "tar.gz",
                        // then becomes "gz".
                        string extension = filter.TrimStart('*', '.');
                        if (extension.Contains("."))
                        {
                            int extStartPos = extension.LastIndexOf('.');
                            if (extStartPos < extension.Length)
                            {
                                extension = extension.Substring(extStartPos + 1, 
                                    extension.Length - extStartPos - 1);
                            }
                        }

                        // A trailing wildcard is dropped, so "*.bak*" yields "bak".
                        extension = extension.TrimEnd('*');
                        if (extension.Length > 0 && !string.IsNullOrEmpty(extension) && !typeList.Contains(extension))
                        {
                            typeList.Add(extension);
                        }
                    }
                }

                // The delegate is only created when at least one filter exists; an empty filter
                // list returns early with no delegate.
                var filterDelegate = new OpenSavePanelDelegate(typeList);
                Cocoa.SendVoid(_dialogHandle, m_sSelSetDelegate, 
                    filterDelegate.DelegateObjectPtr);

                delegates.Add(_dialogHandle, filterDelegate);
            }

            return typeList;
        }

        /// <summary>
        /// Opens modal window with the dialogue.
        /// </summary>
        /// <param name="_dialogHandle">Contains the handle to the dialogue to open.</param>
        /// <returns>Returns respective NSFileHandlingResult enum value.</returns>
        public static NSFileHandlingResult RunModalDialog(IntPtr _dialogHandle)
        {
            // Display the dialog in a modal window.
            var intResult = Cocoa.SendInt(_dialogHandle, m_sSelRunModal);

            // runModal blocks until the panel closes, so the delegate is disposed only once the
            // panel can no longer query it.
            OpenSavePanelDelegate del;

            if(delegates.TryGetValue(_dialogHandle, out del))
            {
                del.Dispose();
                delegates.Remove(_dialogHandle);
            }

            // runModal returns 1 for the OK button and 0 for Cancel, matching the two
            // NSFileHandlingResult values.
            return (NSFileHandlingResult)intResult;
        }
    }
}
