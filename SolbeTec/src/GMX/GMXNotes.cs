/*
 * Imports the project notes by registering a notes model named "notes". For each rtf child whose
 * path resolves inside the project directory, it reads the file asynchronously and strips RTF
 * markup with a regular expression. The result is written as a new text file at the notes path
 * through a source-control action.
 */
using System;
using System.Xml;
using System.IO;

using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using System.Text.RegularExpressions;

namespace SolbeTec.GMX
{
    // do not change this
    internal class GMXNotes : GMXResource
    {
        internal void ReadFromXmlNode(XmlNode _node, GMXFile _gmx)
        {
            GMNotes_Model notes = IDE.ModelManager.CreateObject<GMNotes_Model>("GMNotes");

            notes.name = "notes";

            ResourceManager.ResourceImported(notes, "notes", ResourceIndex);

            foreach (XmlNode node in _node.ChildNodes)
            {

                if (node.Name == "rtf")
                {
                    string filePath = RalvoVel.Combine(_gmx.m_GMXPath, node.InnerText);
                    // Paths that resolve outside the project directory, for example through ../
                    // segments, are skipped without any log entry.
                    if (!IsInsideFolder(_gmx.m_GMXPath, filePath))
                        continue;

                    string DestNotesName = ResourceManager.GetNotesPath(notes.id);

                    FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(DestNotesName)).wait();
                    // The success callback receives the file contents as its first argument; the
                    // error callback does nothing, so a failed read leaves no notes file.
                    FileSystem.ReadText(filePath, (object a, object b) =>
                    {
                        string rtf = (string)a; // contents of original rtf file.
                        string text = rtf;

                        try
                        {
                            // https://stackoverflow.com/questions/8623194/quick-way-to-strip-rtf-tags-using-net
                            Regex rx = new Regex(@"\{\*?\\[^{}]+}|[{}]|\\\n?[A-Za-z]+\n?(?:-?\d+)?[ ]?");
                            text = rx.Replace(rtf, "");
                        } catch (Exception)
                        {
                            // If the regex throws, the raw RTF is written unchanged.
                            text = rtf;
                        }
                        // save text data to notes.txt, removing RTF markup

                        // convert node here from .rtf tags to .txt
                        SourceControlAction action = new SourceControlAction("Added help file");
                        action.AddNewTextFile(DestNotesName, text);
                        action.End(true);

                        }, (FileError err, string errString, object userData) =>
                        {
                        });
                    }
                }
            }

        private static bool IsInsideFolder(string _baseDir, string _path)
        {
            // An empty base stands for the current directory, and a trailing separator is added so
            // that a base of /proj does not match /project2/a.rtf.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(_baseDir) ? "." : _baseDir);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar))
                baseFull += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(_path);
            // The comparison ignores case on Windows and macOS and is exact everywhere else.
            StringComparison comparison = (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return full.StartsWith(baseFull, comparison);
        }
        }
}
