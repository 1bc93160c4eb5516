/*
 * Refreshes an included-file resource, then reloads any open editor document for it from disk so
 * the text held in memory matches the file.
 */
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Utils;
using SolbeTec.TextEditor2;

using Core.CoreOS.FileAPI;

namespace SolbeTec.Resources
{
    public class GMIncludedFileAdapter : IDEResourceAdapter
    {
        public GMIncludedFileAdapter(ResourceBase _res)
            : base(_res)
        {

        }
        public override void Refresh()
        {
            base.Refresh();

            //Refresh held in memory
            Document document = DocumentManager.FindDocument(Resource);
            // With no open document, only the base refresh runs.
            if (document != null)
            {
                // The disk reload comes first, so the document refresh works on the updated
                // contents.
                document.LoadFromDisk();
                document.Refresh();
            }
        }
    }
}
