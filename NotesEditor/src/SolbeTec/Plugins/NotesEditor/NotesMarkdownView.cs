/*
 * Shows one note's text file, rendered as markdown, in a desktop tab and registers that tab with
 * the project layout. OpenInMarkdown builds the panel from a named layout, fills an empty tab with
 * it and registers SaveLayout. SaveLayout stores the note's name, and RestoreLayout uses that name
 * to rebuild a view.
 */
using System.Linq;
using Core;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User;
using UserPrefs = SolbeTec.User.UserPrefs;
using System.Xml;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.NotesEditor
{
    public class NotesMarkdownView
    {
        #region Fields

        /// <summary>
        /// Set by the constructor and read by every instance method.
        /// </summary>
        GMNotes Resource;

        /// <summary>
        /// Same string as NotesEditorModule's restore command name, which ties saved layout entries
        /// to RestoreLayout.
        /// </summary>
        private const string Command_RestoreLayout = "NoteMarkdown_RestoreLayout";

        #endregion Fields

        #region Properties

        /// <summary>
        /// Null until OpenInMarkdown fills a tab, and it stays null if that method returns early.
        /// </summary>
        public TabItem Tab { get; private set; } = null;

        #endregion Properties

        #region Methods

        public void OpenInMarkdown(TabItem _noteTab = null)
        {
            var markdownPanel = LayoutManager.CreateLayout("Notes_MarkdownView")[0] as ScrollPanel;
            var textBox = markdownPanel.FindGadget<MarkdownPanel>("Notes_Markdown_MarkdownPanel", true);
            // Code blocks inside the markdown are drawn with horizontally scrolling code boxes.
            textBox.Style.CodeBoxCreate = () => new HScrollCodeBox();

            if (_noteTab == null)
            {
                // With no tab supplied, a desktop tab named after the note is opened on the
                // current desktop.
                _noteTab = IDE.WindowManager.OpenDesktopTab(Resource.name, true, GUI.WindowManager.CurrentDesktopID);
            }

            // A tab that already holds gadgets is left as it is, so it is never filled twice. In
            // that case the handler, Tab, layout registration and flag below are all skipped.
            if (_noteTab.TabPanel.GetAllGadgets().Count > 0)
            {
                return;
            }

            // Focusing the tab shows this note in the inspector.
            _noteTab.OnFocus.DoEveryTime(delegate
            {
                SolbeTec.Inspector.InspectorManager.InspectSingle(Resource);
            });
            _noteTab.TabPanel.AddGadget(markdownPanel);

            var notesPath = Resource.GetFullNotesPath();
            // The file is read once, when the tab is filled.
            textBox.MarkdownContent = FileIO.ReadTextFile(notesPath);

            Tab = _noteTab;

            UserPrefs.ProjectLayout.RegisterForSave(Tab.TabPanel, null, SaveLayout, Command_RestoreLayout);

            // Marks the note as opened so OpenNotesInMarkdown does not auto-open it again, and
            // marks it dirty so the flag is saved.
            Resource.openedOnFirstLoad = true;
            Resource.SetDirty();
        }

        public void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            var view = _xmlDoc.CreateElement("GMNotes_MarkdownView");
            view.SetAttribute("resource", Resource.name);
            _layoutNode.AppendChild(view);
        }

        /// <summary>
        /// Finds the named resource among project resources, then among included files. Names not
        /// found return without opening anything. When _args[0] is a TabItem, that tab is filled
        /// instead of a new one.
        /// </summary>
        public static void RestoreLayout(XmlNode _node, object[] _args)
        {
            string resourceName = _node.Attributes?["resource"]?.Value;
            var script = ProjectInfo.Current.FindResourceByName(resourceName);

            if (script == null)
            {
                script = ProjectInfo.Current.IncludedFiles.FirstOrDefault(x => x.name == resourceName);
            }

            if (script == null)
            {
                return;
            }

            var notesMarkdownView = new NotesMarkdownView(script as GMNotes);
            notesMarkdownView.OpenInMarkdown(_args?[0] as TabItem);

            ProjectManager.Current.Save(); // else AddDirtyProperty in Resources.SerialiseBase.SerialiseFields() crashes 
        }

        #endregion Methods

        #region Constructors

        public NotesMarkdownView(GMNotes _note)
        {
            Resource = _note;
        }

        #endregion Constructors
    }
}
