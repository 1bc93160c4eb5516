/*
 * Holds one snippet's fields and, through Serialize, writes them as an XML property list: a plist
 * root holding a dict of alternating key and value elements, with the target directory created
 * first when the path names one.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace FendaRen.Text
{
    /// <summary>
    /// A snippet in the TextMate format (a .tmSnippet property list), as the newer code editor
    /// reads them.
    /// </summary>
    public class TextMateSnippet
    {
        public string Name;
        public string Content;
        public string[] Scopes;
        public string TabTrigger;
        public Guid UUID;

        public void Serialize(string _path)
        {
            XElement scopes = new XElement("array");
            // Null Scopes and null strings are written as empty values rather than failing; the
            // scopes appear twice, once joined with ", " under scope and once as an array under
            // scopes.
            foreach (string scope in Scopes ?? Array.Empty<string>())
            {
                scopes.Add(new XElement("string", scope));
            }
            XElement dict = new XElement("dict",
                new XElement("key", "content"), new XElement("string", Content ?? ""),
                new XElement("key", "name"), new XElement("string", Name ?? ""),
                new XElement("key", "scope"), new XElement("string", string.Join(", ", Scopes ?? Array.Empty<string>())),
                new XElement("key", "scopes"), scopes,
                new XElement("key", "tabTrigger"), new XElement("string", TabTrigger ?? ""),
                new XElement("key", "uuid"), new XElement("string", UUID.ToString().ToUpperInvariant()));
            XDocument doc = new XDocument(new XElement("plist", new XAttribute("version", "1.0"), dict));
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // XDocument.Save creates the file or overwrites an existing one at the path.
            doc.Save(_path);
        }
    }
}
