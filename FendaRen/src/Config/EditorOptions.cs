/*
 * Editor indentation and display settings, with tabs kept at four columns by default.
 */
namespace FendaRen.Config
{
    public class EditorOptions
    {
        // Tabs or whitespace 
        public bool KeepTabs = true;
        public int TabSize = 4;
        // Whitespace
        public bool ShowWhitespace = true;

        public bool ShowLineNumbers = true;
    }
}
