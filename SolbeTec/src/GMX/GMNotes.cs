/*
 * Imports the project's notes. It registers one notes resource, then handles each rtf child of the
 * node. For each one it reads the named file, strips the RTF markup and saves the plain text under
 * that resource's notes path. The reading is asynchronous, so the stripping and saving run in a
 * callback after ReadFromXmlNode may already have returned.
 */
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.GMX
{
    /// <summary>
    /// A class to represent notes in a .gmx project file.
    /// </summary>
    internal sealed class GMNotes : GMXResource
    {
        internal void ReadFromXmlNode(XmlNode _node, GMXFile _gmx)
        {
            GMNotes_Model notes = IDE.ModelManager.CreateObject<GMNotes_Model>("GMNotes");
            notes.name ="notes";
            // The resource is registered before any rtf child is examined, so it exists even when
            // no file gets read.
            ResourceManager.ResourceImported(notes, "notes", ResourceIndex);

            foreach (XmlNode t in _node.ChildNodes)
            {
                string propName = t.Name;
                if (propName == "rtf")
                {
                    string rtfName = RalvoVel.Combine(_gmx.m_GMXPath, t.InnerText);
                    // A path that resolves outside the project folder is skipped silently.
                    if (!IsInsideFolder(_gmx.m_GMXPath, rtfName))
                    {
                        continue;
                    }
                    // Every rtf child is given the same destination, because it is derived from
                    // the single notes id.
                    string DestNotesName = ResourceManager.GetNotesPath(notes.id);
                    // The directory creation is waited on, so the callback can write without
                    // creating folders itself.
                    FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(DestNotesName)).wait();

                    FileSystem.ReadText(rtfName,
                        delegate(object context, object _f)
                        {
                            string rtfText = (string)context;

                            string text = rtfText;
                            try
                            {
                                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"\{\*?\\[^{}]+}|[{}]|\\\n?[A-Za-z]+\n?(?:-?\d+)?[ ]?");
                                // The pattern removes brace groups that have no nested braces,
                                // lone braces, and backslash control words with an optional
                                // numeric argument and one trailing space; for example, "\b
                                // bold\b0 " becomes "bold".
                                text = regex.Replace(rtfText, string.Empty);
                            }
                            catch (System.Exception)
                            {
                                // If Regex failed then continue...
                                text = rtfText;
                            }

                            SourceControlAction io = new SourceControlAction("Added help file");
                            io.AddNewTextFile(DestNotesName, text);
                            io.End();
                        },
                        delegate { /* do nothing */});
                }
            }
        }

        private static bool IsInsideFolder(string _baseDir, string _path)
        {
            try
            {
                // The separator is appended after trimming, so a base of "C:\proj" matches only
                // its own children and not a sibling such as "C:\project2". An empty base stands
                // for the current directory.
                string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(_baseDir) ? "." : _baseDir)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                    + System.IO.Path.DirectorySeparatorChar;
                string full = System.IO.Path.GetFullPath(_path);
                // GetFullPath resolves ".." segments first, so a base joined with "..\x.rtf" fails
                // this test. Letter case is ignored.
                return full.StartsWith(baseFull, System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                // Any path that cannot be resolved is treated as outside the base.
                return false;
            }
        }
    }
}
