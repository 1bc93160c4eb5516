/*
 * Checks the layout registry end to end and the equality rules of layout instance IDs. The first
 * test writes a two-layout XML file to a unique temp path, loads it, and registers it under that
 * path. It then resolves layouts by name, reads their XML back, and confirms the lookups that
 * should miss return null. The second test builds instance IDs with and without a group.
 */
using System.IO;
using SolbeTec.GUI.Layout;
using Xunit;

namespace SolbeTec.Tests.GUI
{
    // The layout registry the toolkit builds its layouts from: a layout file lists named
    // layouts; a name finds the registered layout and its XML.
    public class LayoutFilesTests
    {
        /// <summary>
        /// Dialog carries no layout_guid, while Panel carries one, which the lookup must report as
        /// its ID.
        /// </summary>
        private const string Xml =
            "<Layouts>" +
            "<Layout layout_name='Dialog'><StackPanel layout_id='buttons'><Button layout_id='ok'/></StackPanel></Layout>" +
            "<Layout layout_name='Panel' layout_guid='3f2504e0-4f89-11d3-9a0c-0305e82c3301'><Label layout_id='title'/></Layout>" +
            "</Layouts>";

        [Fact]
        public void LayoutFoundByNameGivesItsXml()
        {
            // A GUID in the file name keeps concurrent runs from writing to the same temp file.
            string path = Path.Combine(Path.GetTempPath(), "gui_layouts_" + System.Guid.NewGuid() + ".xml");
            File.WriteAllText(path, Xml);
            try
            {
                var directory = new ConcurrentLayoutFilesDirectory();
                // The loaded layout file is registered under its own path as the key, so both
                // layouts become findable by name.
                directory.AssociateFileWithKey(path, LayoutFileDirectory.LoadFrom(path));

                LayoutID dialog = directory.LookupLayoutIDByName("Dialog");
                Assert.NotNull(dialog);
                var xml = directory.GetXmlForLayout(dialog);
                // The relative XPath StackPanel/Button resolves only if the returned node is the
                // layout's own element, with the layout's children directly below it.
                Assert.Equal("ok", xml.SelectSingleNode("StackPanel/Button").Attributes["layout_id"].Value);

                LayoutID panel = directory.LookupLayoutIDByName("Panel");
                Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301", panel.ID.ToString());
                Assert.Equal("title", directory.GetXmlForLayout(panel).FirstChild.Attributes["layout_id"].Value);

                // An unknown name gives null rather than throwing.
                Assert.Null(directory.LookupLayoutIDByName("Missing"));
                // The name Panel is registered, but this GUID differs from Panel's, and the result
                // is still null: a match needs the GUID as well as the name.
                Assert.Null(directory.GetXmlForLayout(new LayoutID("Panel", "00000000-0000-0000-0000-000000000001")));
            }
            finally
            {
                // Runs even when an assertion fails, so no temp file is left behind.
                File.Delete(path);
            }
        }

        [Fact]
        public void LayoutInstanceWithoutGroupEqualsEmptyGroup()
        {
            var id = new LayoutID("Dialog");
            // An instance built without a group compares equal to one with an empty group, so
            // callers may use either form.
            Assert.True(new LayoutInstanceID(id) == new LayoutInstanceID(id, ""));
            Assert.True(new LayoutInstanceID(id) != new LayoutInstanceID(id, "Gadgets"));
            // Same layout name but different GUIDs makes the two instances unequal.
            Assert.False(new LayoutInstanceID(new LayoutID("Dialog", "3f2504e0-4f89-11d3-9a0c-0305e82c3301")).Equals(new LayoutInstanceID(id)));
        }
    }
}
