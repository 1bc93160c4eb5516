/*
 * Pairs a text box that holds a file or folder path with a browse button that opens the open-file
 * dialog from FileSystem. The constructor builds both children and wires the button click to a
 * handler. That handler picks a start directory, configures the dialog from the style properties
 * and filter fields, and passes the chosen path to UpdateValue. UpdateValue shortens the path
 * relative to BaseDirectory, writes it to the text box and raises the text box's completion and
 * change events. The value, change events and saving all go through the text box, so the gadget
 * keeps no path of its own.
 */
using Core.CoreOS.FileAPI;
using System;
using System.Xml;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    public class FileInputGadget : GUIBase, IGadget, IInputGadget
    {
        /// <summary>
        /// Localisation key for the filter description, and its matching pattern. Both are read at
        /// each browse, so a SetFilterType call takes effect on the next dialog opened.
        /// </summary>
        private string m_localisedFileDesc = "FileFilters_All";
        private string m_fileFilter = "*.*";

        protected TextBox m_textbox;
        public TextBox TextBox
        {
            get { return m_textbox; }
        }

        protected Button m_browse;
        public Button BrowseButton
        {
            get { return m_browse; }
        }

        /// <summary>
        /// the initial directory the file dialog will open at
        /// </summary>
        [CSS("base_directory", "the initial directory the file dialog will open at", eCSSMode.Style)]
        public string BaseDirectory { get; set; }

        /// <summary>
        /// Select a folder only rather than a file
        /// </summary>
        [CSS("folder_only", "Select a folder only rather than a file", eCSSMode.Style)]
        public bool FolderOnly { get; set; }

        /// <summary>
        /// Treat .app as a directory on Mac
        /// </summary>
        [CSS("apps_as_folders", "Treat .app as a directory on Mac", eCSSMode.Style)]
        public bool AppsAsFolder { get; set; }

        /// <summary>
        /// Show new folder button on Folder Dialogs
        /// </summary>
        [CSS("show_new_folder", "Show new folder button on Folder Dialogs", eCSSMode.Style)]
        public bool ShowNewFolder { get; set; }

        /// <summary>
        /// Reads and writes the text box directly. Setting it skips UpdateValue, so the path is not
        /// shortened against BaseDirectory.
        /// </summary>
        public String Text
        {
            get { return m_textbox.Text; }
            set { m_textbox.Text = value; }
        }

        public void SetFilterType(String _localised_description, String _filter)
        {
            m_localisedFileDesc = _localised_description;
            m_fileFilter = _filter;
        }

        /// <summary>
        /// Raises the button's click event, so code can open the same dialog that a user click
        /// opens.
        /// </summary>
        public void Browse()
        {
            if (m_browse != null)
            {
                m_browse.OnButtonClick.Throw();
            }
        }

        public FileInputGadget()
        {
            // Construct all child widgets
            m_textbox = new TextBox();
            m_browse = new Button();

            // Set the default style
            StyleName = "file_input";

            AddGadget(m_textbox);
            AddGadget(m_browse);

            // Runs on every click. The start directory is BaseDirectory when set. Otherwise the
            // current text is passed whole to RalvoVel.GetFullPath for folders, or to
            // RalvoVel.GetDirectoryName for files. An ArgumentException from either falls back to
            // an empty start directory.
            m_browse.OnButtonClick.DoEveryTime(() =>
            {
                string initialDirectory;
                if (!string.IsNullOrEmpty(BaseDirectory))
                {
                    initialDirectory = BaseDirectory;
                }
                else
                {
                    try
                    {
                        if (FolderOnly)
                        {
                            initialDirectory = RalvoVel.GetFullPath(m_textbox.Text);
                        }
                        else
                        {
                            initialDirectory = RalvoVel.GetDirectoryName(m_textbox.Text);
                        }
                    }
                    catch (ArgumentException)
                    {
                        initialDirectory = "";
                    }
                }

                var ofd = FileSystem.OpenFileDialog();
                ofd.SelectFolder = FolderOnly;
                // The new-folder button setting is applied only when selecting folders.
                if (FolderOnly)
                    ofd.ShowNewFolder = ShowNewFolder;
                // The description key is looked up through Language at each click, so the dialog
                // shows the text for the current language.
                ofd.Filters.Add(new Tuple<string, string>(Language.GetString(m_localisedFileDesc), m_fileFilter));
                ofd.MultiSelect = false;
                // Macros in the start directory are expanded before the path is made platform
                // safe.
                ofd.InitialDirectory = FileSystem.PlatformSafePath(MacroExpansion.Expand(initialDirectory));
                ofd.AppsAsFolder = AppsAsFolder;
                ofd.ShowDialog(new FileOpCompleteCallback((a, b) =>
                {
                    var filePath = String.Empty;
                    // Folder selection expects a list and takes its first entry. A result that is
                    // not a list leaves the path empty, which UpdateValue then writes as empty
                    // text. File selection casts the result to a single string.
                    if (FolderOnly)
                    {
                        var paths = a as List<string>;
                        if (paths != null)
                        {
                            filePath = paths[0];
                        }
                    }
                    else
                    {
                        filePath = (string)a;
                    }

                    UpdateValue(filePath);
                }), new FileOpErrorCallback((a, b, c) =>
                {
                    // Dialog errors are dropped: UpdateValue is not called and the text box keeps
                    // its old text.
                    return;
                }));
            });
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<FileInputGadget>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<FileInputGadget>(this, _node, _instance, true);
        }

        /// <summary>
        /// Writes the gadget node and adds the current text as a "text" attribute. It then saves
        /// the text box and the button as the node's children.
        /// </summary>
        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            SaveTextBoxAttributes(node);

            List<GUIBase> savedChildren = new List<GUIBase>() { m_textbox, m_browse };

            LayoutManager.SaveContents(this, node, _parentDocument, savedChildren);

            return node;
        }

        /// <summary>
        /// Virtual, so a subclass can write more attributes onto the same node before the children
        /// are saved.
        /// </summary>
        protected virtual void SaveTextBoxAttributes(XmlElement _node)
        {
            _node.SetAttribute("text", m_textbox.Text);
        }

        public bool IsLengthyInputOperation
        {
            get
            {
                return false;
            }
        }

        public bool BlockShiftShortcuts { get { return true; } }

        public string ValueToString()
        {
            return m_textbox.ValueToString();
        }

        public void ValueFromString(string _value)
        {
            m_textbox.ValueFromString(_value);
        }

        /// <summary>
        /// Both return a reference to the text box's own event field, so listeners added here are
        /// registered on the text box. Without ref, a caller would get a copy of the struct
        /// instead.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_textbox.OnValueChanged; } }
        public ref WeakEventStruct<InputValueChanged> OnTextChanged { get { return ref m_textbox.OnTextChanged; } }

        /// <summary>
        /// Derives the child style names from the gadget's name: "file_input" gives
        /// "file_input_textbox" and "file_input_browse".
        /// </summary>
        public override void Set(String _name)
        {
            base.Set(_name);

            // Set the style for any child widgets that need styling
            // Children are not guaranteed to exist, set in constructor

            m_textbox.StyleName = _name + "_textbox";
            m_browse.StyleName = _name + "_browse";
        }

        /// <summary>
        /// Strips BaseDirectory plus one separator when the path starts with it, ignoring case.
        /// With BaseDirectory "C:\Proj", the path "c:\proj\data\a.txt" becomes "data\a.txt".
        /// "C:\Project\a.txt" and "C:\Proj" itself stay whole, because the next character must
        /// exist and must be a slash or backslash.
        /// </summary>
        public void UpdateValue(string _value)
        {
            if (!string.IsNullOrEmpty(BaseDirectory))
            {
                if (_value.StartsWith(BaseDirectory, StringComparison.OrdinalIgnoreCase)
                    && _value.Length > BaseDirectory.Length
                    && (_value[BaseDirectory.Length] == '\\' || _value[BaseDirectory.Length] == '/'))
                {
                    _value = _value.Substring(BaseDirectory.Length + 1);
                }
            }

            m_textbox.Text = _value;

            // Input-complete listeners are told before value-changed listeners. Both receive the
            // text box's value after the new text is set.
            if (m_textbox.OnInputComplete.HasListeners)
            {
                m_textbox.OnInputComplete.Throw(ValueToString());
            }
            if (OnValueChanged.HasListeners)
            {
                OnValueChanged.Throw(ValueToString());
            }
        }

    }
}
