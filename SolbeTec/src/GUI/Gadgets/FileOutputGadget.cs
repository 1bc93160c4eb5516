/*
 * Pairs a text box that holds a path with a browse button that opens the save-file dialog from
 * FileSystem. The constructor builds both children and wires the button click to a handler. That
 * handler picks a start directory, applies the filter and passes the dialog's result to
 * UpdateValue. UpdateValue shortens the result relative to BaseDirectory, stores it in the text
 * box and raises the text box's events. Here FolderOnly changes how the start directory and the
 * result are read, but it is never passed to the dialog.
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
    public class FileOutputGadget : GUIBase, IGadget, IInputGadget
    {
        /// <summary>
        /// Description key and pattern for the dialog filter. They are read at each browse, so
        /// SetFilterType affects the next dialog opened.
        /// </summary>
        private String m_localisedFileDesc = "FileFilters_All";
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
        /// Reads and writes the text box directly, without the BaseDirectory shortening that
        /// UpdateValue applies.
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
        /// Raises the button's click event, running the same dialog handler as a user click.
        /// </summary>
        public void Browse()
        {
            if (m_browse != null)
            {
                m_browse.OnButtonClick.Throw();
            }
        }

        public FileOutputGadget()
        {
            // Construct all child widgets
            m_textbox = new TextBox();
            m_browse = new Button();

            // Set the default style
            StyleName = "file_input";

            AddGadget(m_textbox);
            AddGadget(m_browse);

            // Runs on every click. A set BaseDirectory is used as the start directory. Otherwise
            // the start comes from the current text, through RalvoVel.GetFullPath for folders or
            // RalvoVel.GetDirectoryName for files. An ArgumentException gives an empty start
            // directory.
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

                // Only the filter and the start directory are set on the save dialog. None of the
                // other dialog options are configured.
                var sfd = FileSystem.SaveFileDialog();
                sfd.Filters.Add(new Tuple<string, string>(Language.GetString(m_localisedFileDesc), m_fileFilter));
                sfd.InitialDirectory = FileSystem.PlatformSafePath(MacroExpansion.Expand(initialDirectory));
                sfd.ShowDialog(new FileOpCompleteCallback((a,b) =>
                {
                    var filePath = String.Empty;
                    if (FolderOnly)
                    {
                        // A list result uses its first entry; a single string result is used
                        // as it is.
                        var paths = a as List<string>;
                        if (paths != null)
                        {
                            filePath = paths[0];
                        }
                        else
                        {
                            // Any result that is neither a list nor a string gives an empty path,
                            // which UpdateValue writes as empty text.
                            filePath = a as string ?? String.Empty;
                        }
                    }
                    else
                    {
                        // Without FolderOnly, the result is cast directly to a string.
                        filePath = (string)a;
                    }

                    UpdateValue(filePath);

                }), new FileOpErrorCallback((a,b,c) =>
                {
                    // Errors from the dialog are dropped; UpdateValue is not called and the text
                    // stays as it was.
                    return;
                }));
            });
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<FileOutputGadget>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<FileOutputGadget>(this, _node, _instance, true);
        }

        /// <summary>
        /// Writes the gadget node, then its "text" attribute, then the text box and the button as
        /// children.
        /// </summary>
        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            SaveTextBoxAttributes(node);

            List<GUIBase> savedChildren = new List<GUIBase>() { m_textbox, m_browse };

            LayoutManager.SaveContents(this, node, _parentDocument, savedChildren);

            return node;
        }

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
        /// These return references to the text box's event fields, so subscribing here subscribes
        /// on the text box itself rather than on a struct copy.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_textbox.OnValueChanged; } }
        public ref WeakEventStruct<InputValueChanged> OnTextChanged { get { return ref m_textbox.OnTextChanged; } }

        /// <summary>
        /// Child style names follow the gadget's name, with "_textbox" and "_browse" appended.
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
        /// The length is checked first, so the character read just after the prefix is always in
        /// range. With BaseDirectory "D:/out", the path "D:/out/a.png" has '/' at index 6 and is
        /// stored as "a.png".
        /// </summary>
        public void UpdateValue(string _value)
        {
            if (!string.IsNullOrEmpty(BaseDirectory))
            {
                if (_value.Length > BaseDirectory.Length
                    && _value.StartsWith(BaseDirectory, StringComparison.OrdinalIgnoreCase)
                    && (_value[BaseDirectory.Length] == '\\' || _value[BaseDirectory.Length] == '/'))
                {
                    _value = _value.Substring(BaseDirectory.Length + 1);
                }
            }

            m_textbox.Text = _value;

            // Input-complete listeners fire before value-changed listeners. Both receive the value
            // after the text is stored.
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
