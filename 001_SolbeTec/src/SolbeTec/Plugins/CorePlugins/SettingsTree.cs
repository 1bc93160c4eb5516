/*
 * Runs a settings dialog: it builds a navigation tree from preference names, and for the selected
 * category it builds a scrollable tree of editing gadgets, one per preference. Preference lists
 * come from the OnGetSettings event as key/Preference pairs. PopulateNavTree turns them into
 * navigation nodes whose Tag holds a category path. Selecting a node runs NavTreeNodeSelected,
 * which calls PopulateContentTree and CreateSettingsGadget, records each editable gadget as a
 * SettingsEntry in m_valueGadgets and caches the finished tree per path. OK or Apply walks
 * m_valueGadgets, turns each gadget value back into a typed value and raises OnSaveSetting before
 * the preferences are persisted.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Plugins.CorePlugins;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using IOpenFileDialog = Core.CoreOS.FileAPI.IOpenFileDialog;
using FileError = Core.CoreOS.FileAPI.FileError;

namespace SolbeTec.Plugins.CorePlugins
{
/// <summary>
/// Controller for one settings window. When the instance is a GameOptionsTree it skips the
/// restore-defaults button, also saves the project incrementally on save, and leaves copy
/// destinations for picked images unexpanded. The navigation tree is not filled by the constructor;
/// callers add categories through PopulateNavTree or AddNode after construction.
/// </summary>
internal class SettingsTree : IOptionsSaver
    {
        /// <summary>
        /// Flat array read two entries at a time as namespace/help-tag pairs. For example {
        /// "General", "tagA", "Code Editor", "tagB" } maps "General" to "tagA". A trailing unpaired
        /// entry is ignored. GetHelpTag turns it into a dictionary the first time it is needed.
        /// </summary>
        [CSS("help_tags", 
             "set of preference path to help tag pairs for help lookup")]
        public string[] PrefsHelpTags { get; set; }

        // Cache layout gadget warning txt strings.
        private const string AppIconWarningTitleKey = "Warning_AppIconAlpha_Title";
        /// <summary>
        /// Localisation keys for the warning shown when an image that must not have alpha turns out
        /// to be a PNG with an alpha channel.
        /// </summary>
        private const string AppIconWarningMessageKey = "Warning_AppIconAlpha_Message";    
        
        /// <summary>
        /// Passed to SettingsGadgetFactory.CreateGadget and stored in each ImageCopyInfo.
        /// </summary>
        public GMOptionsBase OptionsId;
        /// <summary>
        /// Navigation path without the leading scope segment (for example "Platform Settings.X")
        /// mapped to its navigation node. FindParentNode fills it. ShowSetting and DeleteNode look
        /// nodes up here, and WindowCloseEvent empties it.
        /// </summary>
        internal Dictionary<string, TreeViewNode> m_nodeLookup;
        /// <summary>
        /// One entry per value gadget created so far. Entries for every cached content tree stay
        /// here, not only the visible one, so SetPreferences saves edits from pages the user has
        /// already left. RefreshContent and WindowCloseEvent empty it.
        /// </summary>
        internal List<SettingsEntry> m_valueGadgets;
        /// <summary>
        /// Gadget type mapped to the function that configures a layout-built gadget. A type with no
        /// entry here, and which the factory does not handle, makes CreateSettingsGadget throw.
        /// </summary>
        private Dictionary<ePrefType, PrefGadgetSetup> m_gadgetSetupFuncs;
        /// <summary>
        /// The content tree now attached to the grid, or null when it has been detached.
        /// NavTreeNodeSelected swaps it for a cached or newly built tree, and AddToContentGrid
        /// nulls it when other content replaces it.
        /// </summary>
        internal TreeView m_contentTree;
        private Grid m_contentGrid;
        private Label m_contentLabel;
        /// <summary>
        /// Path relative to the current content depth mapped to the category node already created
        /// in the content tree being built. It is cleared before each new tree is built, because
        /// its nodes belong to that tree only.
        /// </summary>
        private Dictionary<string, TreeViewNode> m_contentNodeLookup;
        /// <summary>
        /// Cache of built content trees keyed by navigation path. Reselecting a category reuses the
        /// tree, together with any unsaved edits in its gadgets.
        /// </summary>
        private Dictionary<string, TreeView> m_contentTreeMap;
        /// <summary>
        /// The one colour dialog being tracked. Opening another closes this one first.
        /// </summary>
        private Window m_dialogWindow;
        private Dictionary<string, string> m_helpTagLookup;
        /// <summary>
        /// Reverse of m_nodeLookup, from navigation node to its path. GetHelpTag uses it while
        /// walking up from the selected node.
        /// </summary>
        private Dictionary<SolbeTec.GUI.Gadgets.TreeViewNode, string> m_prefFromNodeLookup = new Dictionary<SolbeTec.GUI.Gadgets.TreeViewNode, string>();

        /// <summary>
        /// Raised with a namespace pattern such as "General.*". The value it returns is cast to a
        /// List of key/Preference pairs, so subscribers must return that exact type.
        /// </summary>
        internal WeakEvent<GetSettingsList> OnGetSettings;
        /// <summary>
        /// Raised once per saved preference with the full preference name and the typed value taken
        /// from its gadget.
        /// </summary>
        internal WeakEvent<SaveSettingValue> OnSaveSetting;

        /// <summary>
        /// Label used for the navigation node that collects a category's direct leaf preferences,
        /// and the second path segment ShowSetting tries first for a one-segment namespace.
        /// </summary>
        private const string kGeneralSettings = "Settings";

        public Window Window { get { return m_window; } }

        internal IWindowInterface m_WindowManager { get; set; }
        internal Window m_window { get; set; }
        internal TreeView m_tree { get; set; }
        /// <summary>
        /// Receives every value gadget after a content tree is built. The default
        /// NullLayoutMediator lets the rest of the code call it without checking for null.
        /// </summary>
        public ILayoutMediator LayoutMediator {get;set;} = new NullLayoutMediator();

        /// <summary>
        /// Creates the window from the named layout and wires OK, Cancel, Apply and optional
        /// Restore Defaults buttons. It registers the per-type setup functions and finds the
        /// content tree, label and grid gadgets. The gadget lookups here cast with "as" and then
        /// use the navigation and content trees directly, so the layout must contain
        /// "settings_tree" and "content_tree".
        /// </summary>
        public SettingsTree(ModulePackage _ide, string _layout, string _localiseTitle = null, string[] _localiseArgs = null, bool _argsNeedLocalisation = true )
        {
            m_WindowManager = _ide.WindowManager;
            var pane = m_WindowManager.CreateLayout(_layout);
            // The first gadget the layout creates is taken as the window; everything else is
            // looked up beneath it.
            m_window = pane[0] as Window;
            if ( !string.IsNullOrEmpty( _localiseTitle ) )
            {
                m_window.LocaliseTitle = _localiseTitle;
                if ( _localiseArgs != null )
                {
                    m_window.WindowTitleBar.LocalisationArguments = _localiseArgs;
                    m_window.WindowTitleBar.ArgsNeedLocalisation = _argsNeedLocalisation;
                }
            }

            m_tree = m_window.FindGadget("settings_tree", true) as TreeView; // navigation
            m_tree.AcceptDraggedNodes = false;
            m_tree.ClearSelectionOnEmptyClick = false;
            // Restore Defaults is wired only for non-GameOptionsTree instances, and only if the
            // layout has the button.
            if ( !(this is GameOptionsTree))
            {
                var restoreButton = m_window.FindGadget<Button>("restore_defaults", true);
                if ( null != restoreButton )
                {
                    restoreButton.OnButtonClick += RestoreDefaults;
                }
            }

            var okButton = m_window.FindGadget("pref_ok_button", true) as Button;
            var cancelButton = m_window.FindGadget("pref_cancel_button", true) as Button;
            var applyButton = m_window.FindGadget("pref_apply_button", true) as Button;
            if (null != okButton)
            {
                // An active Apply button means there are unsaved changes, so OK saves and closes
                // through SaveSettings(true). Otherwise OK just closes. The handler reads
                // applyButton, which the layout is expected to provide whenever the OK button
                // exists.
                okButton.OnButtonClick += () =>
                                          {
                                              if ( !applyButton.Deactivated )
                                                  SaveSettings( true );
                                              else
                                                  Close();
                                          };
            }
            if (null != cancelButton)
            {
                cancelButton.OnButtonClick += CancelSettings;
            }
            if ( null != applyButton ) {
	            // Apply starts disabled. SetApply re-enables it on any gadget change, and it is
	            // disabled again after each save, so its state tracks pending edits.
	            applyButton.Deactivated = true;
            	applyButton.OnButtonClick += () =>
                	{
						SaveSettings(false);
                    	applyButton.Deactivated = true;
                	};
            }
            // Both the start of closing and destruction run WindowCloseEvent. The second run finds
            // the collections already empty and no colour dialog left to close.
            m_window.OnCloseBegin += WindowCloseEvent;
            m_window.OnDestroyed += ((_g) =>
                                     {
                                         WindowCloseEvent();
                                     } );
            

            // Both collections are created here rather than at the declaration, after the window
            // and buttons exist.
            m_nodeLookup = new Dictionary<string, TreeViewNode>();
            m_valueGadgets= new List<SettingsEntry>();

            // one function per category / set of options
            m_gadgetSetupFuncs = new Dictionary<ePrefType, PrefGadgetSetup>();
            m_gadgetSetupFuncs.Add( ePrefType.boolean, PrefSetup_boolean );
            m_gadgetSetupFuncs.Add( ePrefType.slider, PrefSetup_slider );
            m_gadgetSetupFuncs.Add( ePrefType.Box, PrefSetup_box );
            m_gadgetSetupFuncs.Add( ePrefType.TextMultiline, PrefSetup_text_multiline );
            m_gadgetSetupFuncs.Add( ePrefType.TextMultilineLocalised, PrefSetup_text_multiline_loc );
            m_gadgetSetupFuncs.Add( ePrefType.TextMultiLineStandalone, PrefSetup_text_multiline_standalone );
            m_gadgetSetupFuncs.Add( ePrefType.TextInt, PrefSetup_text_int );
            m_gadgetSetupFuncs.Add( ePrefType.TextFloat, PrefSetup_text_float );
            m_gadgetSetupFuncs.Add( ePrefType.TextString, PrefSetup_text_string );
            m_gadgetSetupFuncs.Add( ePrefType.TextFiltered, PrefSetup_text_filtered );
            m_gadgetSetupFuncs.Add( ePrefType.TextPath, PrefSetup_text_path );
            m_gadgetSetupFuncs.Add( ePrefType.TextFileName, PrefSetup_text_filename );
            m_gadgetSetupFuncs.Add( ePrefType.TextDate, PrefSetup_text_date );
            m_gadgetSetupFuncs.Add( ePrefType.TextEmail, PrefSetup_text_email );
            m_gadgetSetupFuncs.Add( ePrefType.WebLink, PrefSetup_weblink );
            m_gadgetSetupFuncs.Add( ePrefType.label, PrefSetup_label );
            m_gadgetSetupFuncs.Add( ePrefType.TextIP, PrefSetup_text_ip );
            m_gadgetSetupFuncs.Add( ePrefType.TextPassword, PrefSetup_text_password );
            m_gadgetSetupFuncs.Add( ePrefType.TextUid, PrefSetup_text_id );
            m_gadgetSetupFuncs.Add( ePrefType.TextHex, PrefSetup_text_hex );
            m_gadgetSetupFuncs.Add( ePrefType.colour, PrefSetup_colour );
            m_gadgetSetupFuncs.Add( ePrefType.Enum, PrefSetup_Enum );
            m_gadgetSetupFuncs.Add( ePrefType.ImagePath, PrefSetup_image_path );
            m_gadgetSetupFuncs.Add( ePrefType.Font, PrefSetup_font );
            m_gadgetSetupFuncs.Add( ePrefType.button, PrefSetup_button );

            
            // content window
            m_contentTree = m_window.FindGadget("content_tree", true) as TreeView; //content of selected navigation item
            // The same style is given to content trees that NavTreeNodeSelected creates later, so
            // cached and new pages look alike.
            m_contentTree.StyleName = "settings_treeview";
            m_contentLabel = m_window.FindGadget("content_label", true) as Label; //title of this content
            m_contentGrid = m_window.FindGadget("settings_content_grid", true) as Grid; //content of selected navigation item

            m_contentTree.AcceptDraggedNodes = false;
            m_contentNodeLookup = new Dictionary<string, TreeViewNode>();

            m_contentTreeMap = new Dictionary<string, TreeView>();
            // Navigation selection drives all content building. Nothing is shown until a node is
            // selected.
            m_tree.OnNodeSelected += NavTreeNodeSelected;

            // Subscribes for the lifetime of the process. Nothing shown here unsubscribes, so
            // OnLanguageChanged checks that the label still exists.
            Language.OnChange += OnLanguageChanged;
        }

        /// <summary>
        /// The content label's Tag holds the last path given to UpdateLocalisedSettingsPathName.
        /// Rebuilding from it makes the caption use the new language.
        /// </summary>
        private void OnLanguageChanged(string _language)
        {
            if ( m_contentLabel != null )
            {
                UpdateLocalisedSettingsPathName( m_contentLabel.Tag as string );
            }
        }

        /// <summary>
        /// Its signature matches the gadgets' value-changed events, so it can be attached directly.
        /// The value is ignored, and any change re-enables Apply. It is also handed to
        /// SettingsGadgetFactory for factory-made gadgets.
        /// </summary>
        internal void SetApply(string _value)
        {
            var applyButton = m_window.FindGadget("pref_apply_button", true) as Button;
            if (null != applyButton)
            {
                applyButton.Deactivated = false;
            }
        }

        /// <summary>
        /// Handed to SettingsGadgetFactory so a factory gadget can save at once. It saves every
        /// entry in m_valueGadgets without closing the window. The argument is ignored.
        /// </summary>
        public void ForceSave(string _value)
        {
            SaveSettings(false);
        }


        /// <summary>
        /// Uses the same close reason as Cancel and the OK/Apply paths.
        /// </summary>
        internal void Close()
        {
            if ( m_window != null )
                m_window.Close( eWindowCloseReason.Invalid );
        }

        
        /// <summary>
        /// Destroys every cached content tree, including the one on screen, because it is also in
        /// the map. It then drops all entries and lookups and closes any colour dialog, so nothing
        /// refers to destroyed gadgets afterwards.
        /// </summary>
        private void WindowCloseEvent()
        {
            foreach ( TreeView tree in m_contentTreeMap.Values )
            {
                tree.Destroy();
            }
            m_contentTreeMap.Clear();
			m_valueGadgets.Clear( );
            m_contentNodeLookup.Clear();
            m_nodeLookup.Clear();
			m_prefFromNodeLookup.Clear();
            CloseColourDialog();
        }

        /// <summary>
        /// Destroys every cached page and drops all value entries, so unsaved edits on every page
        /// are discarded. It then rebuilds the current navigation selection from fresh preference
        /// values. Navigation nodes are left alone.
        /// </summary>
        internal void RefreshContent()
        {
            foreach ( TreeView tree in m_contentTreeMap.Values )
            {
                tree.Destroy();
            }
            m_contentTreeMap.Clear();
            m_valueGadgets.Clear( );
            m_contentNodeLookup.Clear();
            NavTreeNodeSelected(m_selectedNode);
        }

        private void CancelSettings()
        {
            m_window.Close( eWindowCloseReason.Invalid );
        }

        /// <summary>
        /// UpdateBegin and UpdateEnd bracket the OnSaveSetting calls made by SetPreferences, and
        /// Save persists the result. If SetPreferences throws, the exception leaves this method and
        /// the later steps do not run.
        /// </summary>
        protected virtual void SaveSettings(bool _bCloseWindow)
        {
            PreferencesManager.UpdateBegin();
            SetPreferences();
            PreferencesManager.UpdateEnd();
            PreferencesManager.Save();

            if (this is GameOptionsTree)
            {
                // Game options are also stored in the project, so it is saved incrementally as
                // well.
                IDE.SaveProjectIncremental();
            }

            if ( _bCloseWindow )
                m_window.Close( eWindowCloseReason.Invalid );
        }

        /// <summary>
        /// Converts each recorded gadget back to a value in list order. The first entry that
        /// returns false or throws stops the loop with a SettingsTreeException naming the
        /// preference, its type and the error text. Entries before it have already been passed to
        /// OnSaveSetting.
        /// </summary>
        protected void SetPreferences()
        {
            foreach ( SettingsEntry entry in m_valueGadgets )
            {
                bool bSuccess = false;
                string errText = "";
                try
                {
                    bSuccess = SetPreferenceFromGadget( entry.Pref, entry.Attributes.GadgetType, entry.ValueGadget );
                    if ( !bSuccess )
                        errText = "unhandled ePrefType";
                } catch ( Exception ex)
                {
                    errText = ex.ToString();
                }

                if ( !bSuccess )                {                
                    throw new SettingsTreeException( string.Format("Failed to set preference:{0} of type:{1} : {2}", entry.Pref.name, entry.Pref.Attributes.GadgetType, errText ) );
                }
            }
        }

        /// <summary>
        /// Does nothing when no handler is attached, so values are then silently not stored.
        /// </summary>
        private void SaveSetting(string _name, object _value)
        {
            if ( OnSaveSetting != null )
                OnSaveSetting.Throw(_name, _value);
        }

        /// <summary>
        /// Gadgets that implement ISettingsGadget (the factory-made ones) supply their own value
        /// object, whatever the preference type. Otherwise the type picks how to read and convert
        /// the gadget's text or state. It returns false only for types the switch does not list,
        /// which SetPreferences turns into an "unhandled ePrefType" error. Conversion errors are
        /// thrown and caught there.
        /// </summary>
        private bool SetPreferenceFromGadget(Preference _pref, ePrefType prefType, GUIBase _valueGadget)
        {
            string name = _pref.name;
            GUIBase valueGadget = _valueGadget;

            if (valueGadget is ISettingsGadget settingsGadget)
            {
                object settings = settingsGadget.GetSettings();
                SaveSetting(name, settings);
                
                return true;
            }

            switch (prefType)
            {
                // The casts in these cases assume the gadget class that the matching PrefSetup
                // function accepted. A different class gives null and throws, and SetPreferences
                // reports that as a failure.
                case ePrefType.boolean:
                    CheckBox cb = valueGadget as CheckBox;
                    SaveSetting(name, cb.Checked);
                    break;
                // Button preferences exist for their click handler, so a constant false is stored.
                case ePrefType.button:
                    // value does not matter, just the on-click event 
                    SaveSetting(name, false);
                    break;
                case ePrefType.Box:
                    break;
                case ePrefType.TextPassword:
                    // The inverse of PrefSetup_text_password: it reads the inner "password_box" of
                    // the stack panel and encrypts with the preference's Encryption setting and
                    // the current user's salt.
                    string password = EncryptionUtil.Encrypt(((valueGadget as StackPanel).FindGadget("password_box", true) as TextBox).ValueToString(), _pref.Attributes.Encryption, IDE.CurrentUser.EncryptionSalt);
                    SaveSetting(name, password);
                    break;
                case ePrefType.TextMultiline:
                case ePrefType.TextMultilineLocalised:
                case ePrefType.TextMultiLineStandalone:
                case ePrefType.TextString:
                case ePrefType.TextPath:
                case ePrefType.TextFileName:
                case ePrefType.TextEmail:
                case ePrefType.TextIP:
                case ePrefType.TextUid:
                case ePrefType.TextFiltered:
                    // All of these store the raw gadget text unchanged.
                    string text = (valueGadget as IInputGadget).ValueToString();
                    SaveSetting(name, text);
                    break;
                case ePrefType.TextDate:
                    // The text is parsed as a date and saved; a bad date still fails the save.
                    SaveSetting(name, Convert.ToDateTime((valueGadget as IInputGadget).ValueToString()));
                    break;
                case ePrefType.TextInt:
                case ePrefType.TextFloat:                        
                case ePrefType.TextHex:
                    // Conversions throw on bad text and make the save fail. "" or "abc" for
                    // TextInt throws FormatException, and "3000000000" overflows Int32. TextFloat
                    // parses with the current culture. TextHex reads base 16, so "ff" becomes 255
                    // and "1A" becomes 26, stored as a long.
                    string strValue = (valueGadget as IInputGadget).ValueToString();
                    if (prefType == ePrefType.TextFloat)
                    {
                        float floatValue = Convert.ToSingle(strValue);
                        SaveSetting(name, floatValue);
                    }
                    else if (prefType == ePrefType.TextInt)
                    {
                        int intValue = Convert.ToInt32(strValue);
                        SaveSetting(name, intValue);
                    }
                    else if (prefType == ePrefType.TextHex)
                    {
                        long intValue = Convert.ToInt64(strValue, 16);
                        SaveSetting(name, intValue);
                    }
                    break;
                case ePrefType.colour:
                    ColourSelectButton colourSelectButton = valueGadget as ColourSelectButton;
                    SaveSetting(name, colourSelectButton.SelectedColour);
                    break;                    
                case ePrefType.slider:
                    Slider slider = valueGadget as Slider;
                    float sliderValue = slider.SliderValue;
                    // PrefSetup_slider sets MinDragIncrement to 1 only when the first parameter
                    // asks for integer steps, so such sliders store an int. Math.Round rounds
                    // halves to even: 3.6 becomes 4, 2.5 becomes 2 and 3.5 becomes 4. Other
                    // sliders store the raw float.
                    if (slider.MinDragIncrement == 1.0f)
                    {
                        SaveSetting(name, (int)Math.Round(sliderValue));
                    }
                    else
                    {
                        SaveSetting(name, sliderValue);
                    }
                    break;
                case ePrefType.Enum:
                    string enumText = (valueGadget as IInputGadget).ValueToString();
                    // The gadget text must be a member name of the preference's ReturnType.
                    // Enum.Parse throws ArgumentException otherwise, which fails the save.
                    object enumValue = Enum.Parse( _pref.Attributes.ReturnType, enumText );

                    SaveSetting(name, enumValue);
                    break;
                case ePrefType.Font:
                    string fontValue = (valueGadget as IInputGadget).ValueToString();
                    SaveSetting(name, fontValue);
                    break;
                // The gadget holds an absolute path. A path under the expanded ${options_dir} or
                // ${base_options_dir} is rewritten back into macro form. For example, if
                // ${options_dir} expands to "/o", then "/o/icons/a.png" splits on "/o", its last
                // part "/icons/a.png" gives "${options_dir}/icons/a.png", and
                // FileIO.ResourceReferencePath converts that. The options_dir prefix is tested
                // first.
                case ePrefType.ImagePath:
                    Image imageFrame = _valueGadget as Image;

                    string newImagePath = imageFrame.ImagePath;
                    string expandedSkinPath = FileSystem.PlatformSafePath( MacroExpansion.Expand( "${options_dir}" ));
                    string expandedProjectsPath = FileSystem.PlatformSafePath(MacroExpansion.Expand("${base_options_dir}"));
                    if ( newImagePath.StartsWith( expandedSkinPath ))
                    {
                        newImagePath = FileIO.ResourceReferencePath( "${options_dir}" + newImagePath.Split( new []{expandedSkinPath}, StringSplitOptions.None ).Last() );
                    }
                    else if (newImagePath.StartsWith(expandedProjectsPath))
                    {
                        newImagePath = FileIO.ResourceReferencePath("${base_options_dir}" + newImagePath.Split(new[]{expandedProjectsPath }, StringSplitOptions.None).Last());
                    }

                    // Nothing is saved when the picked path equals the stored value (expanded or
                    // raw) or the expanded ${current_skin}/Images/IDE_Toolbar/icon_IDE_save.png
                    // path.
                    string existingValue = FileSystem.PlatformSafePath( MacroExpansion.Expand( (string)_pref.value ) );
                    string rebuildSkin = MacroExpansion.Expand(RalvoVel.Combine("${current_skin}", "Images", "IDE_Toolbar", "icon_IDE_save.png"));

                    bool sameAsStored = existingValue == newImagePath;
                    bool sameAsInMemory = (string)_pref.value == newImagePath;
                    bool rebuildRuntime = newImagePath == rebuildSkin;

                    if(sameAsStored || sameAsInMemory || rebuildRuntime )
                        break;

                    // The image picker puts an ImageCopyInfo in the Tag when the preference names
                    // a copy path. The destination path is stored as the value, and the picked
                    // file is then written to the expansion of _pref.value as read after that
                    // SaveSetting call.
                    if (imageFrame.Tag is ImageCopyInfo imageCopyInfo)
                    {
                        string srcImagePath = imageCopyInfo.srcPath;
                        string destImagePath = imageCopyInfo.destPath;

                        SaveSetting(name, destImagePath);

                        string srcImagePathExec = MacroExpansion.Expand(_pref.value.ToString());

                        string srcExt = RalvoVel.GetExtension(srcImagePath);
                        string dstExt = RalvoVel.GetExtension(srcImagePathExec);

                        SolbeTec.Core.Utils.TelvoTia srcImage = null;
                        SolbeTec.Core.Utils.ImageFormat saveFormat = SolbeTec.Core.Utils.ImageFormat.NONE;
                        // When the source and target extensions differ, ignoring case (for example
                        // .jpg picked for a .png target), the source is loaded and re-encoded in
                        // the target's format. Otherwise, or if loading or format lookup fails,
                        // the file is copied byte for byte.
                        if ( !srcExt.Equals( dstExt, StringComparison.OrdinalIgnoreCase ))
                        {
                            //we're willing to trust that the values are valid because otherwise we wouldn't be getting here
                            srcImage = SolbeTec.Core.Utils.TelvoTia.FromFilename( srcImagePath );
                            saveFormat = SolbeTec.Core.Utils.TelvoTia.GetImageFormat(dstExt);
                        }

                        //This is a non-standard case, so I'm putting these three actions into their own
                        //SourceControlAction as they're not part of the standard workflow.
                        SourceControlAction sca = new SourceControlAction("Settings:image_path copy",null);
                        // The three steps are grouped in one SourceControlAction: register the
                        // target directory, write or copy the file, then End.
                        sca.AddDirectory(RalvoVel.GetDirectoryName(srcImagePathExec));
                        if ( srcImage != null && saveFormat != SolbeTec.Core.Utils.ImageFormat.NONE )
                        {                        
                            sca.SaveImageFile(srcImagePathExec, srcImage, saveFormat);
                        }
                        else
                        {
                            sca.CopyFile(srcImagePath, srcImagePathExec);
                        }
                        sca.End();
                    }
                    else
                    {
                        // Without copy information the rewritten path itself becomes the value.
                        SaveSetting(name, newImagePath);
                    }
                    break;    
                case ePrefType.label:
                case ePrefType.WebLink:
                    // nothing to save for these 
                    break;                        
                default:
                    return false;    
            }

            return true;
        }

        /// <summary>
        /// Cell [1,1] of the content grid hosts the page. Each of its three child collections is
        /// copied with ToList before the loop, so the loop walks a fixed snapshot while gadgets are
        /// destroyed.
        /// </summary>
        private void ClearContentGrid()
        {
            GUIBase cell = m_contentGrid[1, 1];

            List<GUIBase> collection = cell.ChildGadgets.ToList();
            foreach ( GUIBase gadget in collection )
                gadget.Destroy();

            collection = cell.Gadgets.ToList();
            foreach ( GUIBase gadget in collection )
                gadget.Destroy();

            collection = cell.ChildWindows.ToList();
            foreach ( GUIBase gadget in collection )
                gadget.Destroy();
            
        }


        /// <summary>
        /// Lets callers show their own content in place of the settings page. The current content
        /// tree is only detached, so it stays in the cache and is not destroyed. The field is
        /// nulled, however, so RestoreDefaults and RefreshPage do nothing until a navigation node
        /// is selected again.
        /// </summary>
        public void AddToContentGrid( GUIBase gadget )
        {
            if ( m_contentTree != null && m_contentTree != gadget )
            {
                m_contentTree.RemoveFromParent();
                m_contentTree = null;
            }
            ClearContentGrid();
            m_contentGrid[1, 1].AddChildGadget(gadget);
        }

        public void SetContentLabel( string localisedLabel )
        {
            m_contentLabel.LocalisationCaption = localisedLabel;
        }

        /// <summary>
        /// Last node passed to NavTreeNodeSelected, possibly null. RefreshContent rebuilds it and
        /// GetHelpTag starts its walk from it.
        /// </summary>
        private TreeViewNode m_selectedNode;
        /// <summary>
        /// The node's Tag is either a category path such as "Platform Settings.X" or a path ending
        /// in ".*" for a category's direct leaf preferences. A null node is recorded and nothing
        /// else changes. A node without a Tag detaches the current page and shows none. Otherwise a
        /// cached tree is reused, or a new one is built and cached, and then attached to the grid.
        /// </summary>
        private void NavTreeNodeSelected(TreeViewNode _node)
        {
            m_selectedNode = _node;
            if ( _node == null )
                return;

            string pathName = _node.Tag as string;

            if (m_contentTree != null)
            {
                m_contentTree.RemoveFromParent();
                m_contentTree = null;
            }

            // The segment count returned here, "*" included, sets how many leading name segments
            // PopulateContentTree skips once the scope segment is added.
            int pathSegments = UpdateLocalisedSettingsPathName(pathName);

            if ( !_node.Expanded )
                _node.Expand();

            if ( pathName != null )
            { 
                // A cache hit assigns the cached tree straight to m_contentTree. A miss leaves it
                // null, and a new tree is built into it.
                if ( !m_contentTreeMap.TryGetValue( pathName, out  m_contentTree ) )
                {
                    m_contentTree = new TreeView();
                    m_contentTree.StyleName = "settings_treeview";
                    m_contentTree.AcceptDraggedNodes = false;
                    m_contentTree.RootNode.StyleName = "settings_content_node";
					TreeViewNode rootNode = m_contentTree.RootNode;
					rootNode.DefaultInsetMargin = new GUIAlignmentInput( 4f, eGUIAlignmentMode.Proportional, true );
                    // Category nodes recorded for an earlier tree must not be reused in this one.
                    m_contentNodeLookup.Clear();

                    // Fills the grid cell's height. Mouse events are off at the tree level, so
                    // clicks reach the gadgets inside the nodes.
                    m_contentTree.HandleMouseEvents = false;
                    m_contentTree.Height = new GUIAlignmentInput( 100, eGUIAlignmentMode.Percentage, false );

                    // A plain path "A.B" is queried as "A.B.*". A path already ending in ".*" is
                    // used as it is and later filtered to direct children.
                    string _namespace = pathName + ".*";
                    bool bFilterToAllChildren = false;
                    if ( pathName.EndsWith( ".*" ) )
                    {
                        bFilterToAllChildren = true;
                        _namespace = pathName;
                    }
                    m_contentTree.Tag = pathName;


                    List<KeyValuePair<string, Preference>> list = new List<KeyValuePair<string, Preference>>();
                    if ( OnGetSettings != null )
                    {
                        list = (List<KeyValuePair<string, Preference>>)OnGetSettings.Throw(pathName);
                        // The exact path is queried first. It is kept only if it returns exactly
                        // one preference that is a category and for which the factory has a gadget
                        // type, so one composite gadget can represent the whole category. In every
                        // other case the wildcard query replaces it. Short-circuiting means
                        // list[0] is read only when the count is 1.
                        if ((1 != list.Count) || !list[0].Value.Attributes.hasChild || (null == SettingsGadgetFactory.FindGadgetType(list[0].Value)))
                        {
                            list = (List<KeyValuePair<string, Preference>>)OnGetSettings.Throw(_namespace);
                        }
                    }

                    if ( bFilterToAllChildren)
                    {
                        List<KeyValuePair<string, Preference>> filtered = new List<KeyValuePair<string, Preference>>();
                        foreach ( KeyValuePair<string, Preference> entry in list)
                        {
                            // The number of dots in a full key. A 2 means "scope.Category.name":
                            // "machine.General.x" is kept, while "machine.General.Sub.x" (3) is
                            // dropped. With path "General.*", pathSegments is 2, so segment index
                            // 2, the option name, is where content starts. For path "A.B" the
                            // depth is 3, skipping the scope, "A" and "B".
                            int keyDepth = entry.Key.Split( '.' ).Length -1;

                            if (keyDepth == 2)
                            {
                                filtered.Add( entry );
                            }
                        }
                        PopulateContentTree( filtered, pathSegments );
                    }
                    else
                    {
                        PopulateContentTree( list, pathSegments + 1 );
                    }
                    

                    // Cached under the navigation path so selecting the node again reuses this
                    // tree and its edits.
                    m_contentTreeMap.Add( pathName, m_contentTree );
                }

                AddToContentGrid( m_contentTree );
            }
            // A colour dialog belongs to the page that opened it, so it is closed whenever the
            // page changes. PostProcessGadgets then runs on every selection, cached or new.
            CloseColourDialog();
            PostProcessGadgets();
        }

        /// <summary>
        /// Hook for subclasses. It runs after each navigation selection, once the page is in the
        /// grid.
        /// </summary>
        protected virtual void PostProcessGadgets()
        {

        }

        

        /// <summary>
        /// Categories under "Runtime Feeds." and "Extensions." have literal names that are shown as
        /// they are, not looked up as localisation keys. A bare "Runtime Feeds" without the dot is
        /// still localised.
        /// </summary>
        private bool ShouldLocaliseSettingName(string _settingPath)
        {
            return !_settingPath.StartsWith("Runtime Feeds.") &&
                   !_settingPath.StartsWith("Extensions.");
        }


        /// <summary>
        /// Attached to each content node that holds a gadget. Namespace is the option name without
        /// its scope segment and is what ShowSetting searches for. Weighting orders nodes in
        /// CompareTreeNodesWeight.
        /// </summary>
        protected class ContentNodeTag
        {
            public string Namespace;
            public int Weighting;

            public ContentNodeTag(string _namespace, int _weighting)
            {
                Namespace = _namespace;
                Weighting = _weighting;
            }
        }

        // this figures out what the path segments are and localises accordingly
        private int UpdateLocalisedSettingsPathName(string _path)
        {
            // Returns 0 and leaves the caption alone when there is no content label. A null path
            // clears the caption and returns 0.
            if ( m_contentLabel != null )
            {
                m_contentLabel.Caption = "";
                m_contentLabel.Tag = _path;

                if ( _path != null )
                {
                    // Segments are joined with " - ", and "*" segments are skipped along with the
                    // separator before them. "General.*" gives the localised "General" and returns
                    // 2. "Runtime Feeds.Foo" gives the localised "Runtime Feeds - Foo", with "Foo"
                    // left unlocalised because it is the last segment of a non-localised path.
                    string[] split = _path.Split('.');
                    int count = split.Length;
                    int lastValueOffset = count - 1;
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
                    for ( int i = 0; i < split.Length; i++)
                    {
                        if ( "*" != split[i])
                        {
                            string localisedCaption = split[i];
                            if (i == lastValueOffset && !ShouldLocaliseSettingName(_path))
                            {
                                //do nothing
                            }
                            else
                            {
                                localisedCaption = Language.GetString( split[i] );
                            }
                            

                            sb.Append(localisedCaption);
                            if ( i < split.Length -1 && "*" != split[i+1])
                                sb.Append(" - ");                        

                        }
                    }

                    m_contentLabel.Caption = sb.ToString();

                    return split.Length;
                }
            }
            return 0;
        }
        /// <summary>
        /// Sort weights for navigation categories, keyed by the label's localisation key. Lower
        /// values sort first. Names that are missing get int.MaxValue, and equal weights are
        /// ordered by English name (CompareTreeNodesName). The dictionary is public, static and
        /// mutable, so changes affect every settings window.
        /// </summary>
        public static Dictionary<string, int> m_categoryWeighting = new Dictionary<string, int>()
                                                                    {
                                                                        { "General Settings", 1 },
                                                                        { "Start Page", 5 },
                                                                        { "General", 10 },
                                                                        { "Drag and Drop", 20 },
                                                                        { "Image Editor", 30 },
                                                                        { "Sprite Editor", 40 },
                                                                        { "Font Editor", 57 },
                                                                        { "Object Editor", 50 },
                                                                        { "Script Editor", 55 },
                                                                        { "Room Editor", 60 },
                                                                        { "Spline Editor", 70 },
                                                                        { "Tile Sets Editor", 80 },
                                                                        { "Timelines", 90 },
                                                                        { "Extension Editor", 100 },
                                                                        { "Resource Tree", 110 },
                                                                        { "Text Editors", 120 },
                                                                        { "Code Editor", 10 },
                                                                        { "Visual Editor", 20 },
                                                                        { "debug", 100 },
                                                                        { "Languages", 130 },
                                                                        { "Feather Settings", 135 },
                                                                        { "Marketplace", 140 },
                                                                        { "Platform Settings", 150 },
                                                                        { "Plugins", 160 },
                                                                        { "Runtime Feeds", 170 },
                                                                        { "Master", 1 },
                                                                        { "Redefine Keys", 180 },
                                                                        { "Cronus", 190 },
                                                                        { "Beta Channel", int.MaxValue}
                                                                    };

        /// <summary>
        /// Resets every preference under the visible page's path, using the same wildcard and
        /// depth-2 filtering as display but without the single-composite first query. It then
        /// reseeds the two default-comment preferences with localised text if the reset left them
        /// empty, and rebuilds the page through RefreshPage, which also saves.
        /// </summary>
        private void RestoreDefaults()
        {
            if ( m_contentTree == null )
                return;

            string pathName = m_contentTree.Tag as string;
            if ( pathName == null )
                return;

            // A path ending in ".*" is the direct-children page, so its query needs the same
            // key-depth filter. Otherwise ".*" is appended.
            bool bFilterToAllChildren = false;
            string _namespace = pathName;
            if ( !_namespace.EndsWith(".*"))
            {
                _namespace = _namespace + ".*";
            }
            else
            {
                bFilterToAllChildren = true;
            }
            

            List<KeyValuePair<string, Preference>> list = new List<KeyValuePair<string, Preference>>();
            if ( OnGetSettings != null )
            {
                list = (List<KeyValuePair<string, Preference>>)OnGetSettings.Throw( _namespace );
            }

            if (bFilterToAllChildren)
            {
                List<KeyValuePair<string, Preference>> filtered = new List<KeyValuePair<string, Preference>>();
                foreach (KeyValuePair<string, Preference> entry in list)
                {
                    int keyDepth = entry.Key.Split('.').Length - 1;

                    if (keyDepth == 2)
                    {
                        filtered.Add(entry);
                    }
                }

                list = filtered;
            }

            foreach ( KeyValuePair<string, Preference> entry in list )
            {
                PreferencesManager.Reset(entry.Key);
            }

            // Seeded after the reset, so restoring defaults never leaves these comment templates
            // blank.
            if(string.IsNullOrEmpty(PreferencesManager.Get<string>("machine.Object Editor.defaultcomment", false)))
            {
                string defaultCode = Language.GetString("ObjectEditor_DefaultCodeComment");
                PreferencesManager.Set<string>("machine.Object Editor.defaultcomment", defaultCode);
            }
            if (string.IsNullOrEmpty(PreferencesManager.Get<string>("machine.Script Editor.defaultcomment", false)))
            {
                string defaultCode = Language.GetString("GMScript_DefaultComment");
                PreferencesManager.Set<string>("machine.Script Editor.defaultcomment", defaultCode);
            }

            RefreshPage();
        }

        /// <summary>
        /// Drops the cache entry for the visible page, or for _path when one is given, and defers
        /// the rebuild to the next post-layout pass. The rebuild uses whatever navigation node is
        /// selected at that moment. By default it then saves everything without closing. It does
        /// nothing when no content tree is attached.
        /// </summary>
        public void RefreshPage(string _path = "", bool _saveSettings = true)
        {
            if (m_contentTree == null)
                return;

            string pathName = m_contentTree.Tag as string;
            if (!string.IsNullOrWhiteSpace(_path))
                pathName = _path;

            if (pathName == null)
                return;

            // The old tree is removed from the cache but not destroyed here.
            m_contentTreeMap.Remove(pathName);
            // The handler removes itself through RemoveThis before doing any work, so it runs
            // once.
            WindowManager.OnPostLayout += () =>
                                          {
                                              WindowManager.OnPostLayout.RemoveThis();

                                              NavTreeNodeSelected(m_tree.SelectedNode);

                                              if ( _saveSettings )
                                                SaveSettings(false);
                                          };
        }


        // _depth tells us where in the namespace this list is coming in from
        private void PopulateContentTree(List<KeyValuePair<string, Preference>> _list, int _depth)
        {
            // Category option name mapped to its composite gadget. Later preferences whose names
            // start with it are sent to that gadget instead of getting their own node.
            Dictionary<string, GUIBase> optionGadgets = new Dictionary<string, GUIBase>();

            // Walks the list backwards and inserts each node at index 0, so siblings come out in
            // list order before the final weight sort.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                var kvp = _list[i];
                Preference pref = kvp.Value;

                // A preference without Attributes passes this check; CreateSettingsGadget later
                // returns null for it.
                if ((pref.Attributes?.Deprecated ?? false) || pref.Attributes?.Hidden == true)
                {
                    continue;
                }

                if (PrefFeatureIsDisabled(pref))
                {
                    continue;
                }
                
                GUIBase tempGadget = null;
                
                // Strips the scope segment: "machine.A.B.c" becomes "A.B.c".
                string optionName = pref.name.Substring( pref.name.IndexOf( '.' ) + 1);
                if (!IsSettingAllowed(optionName))
                {
                    continue;
                }
                
                // A plain prefix test. A composite registered as "A.B" takes "A.B.c" and refreshes
                // itself with UpdateValue, and no extra node is created.
                foreach (KeyValuePair<string, GUIBase> exGadget in optionGadgets)
                {
                    if ( optionName.StartsWith( exGadget.Key ) )
                    {
                        tempGadget = exGadget.Value;
                        break;
                    }
                }
                if ( tempGadget != null )
                {
                    (tempGadget as ISettingsGadget).UpdateValue(pref);
                    continue;
                }

                // Categories are preferences whose Attributes mark them as having children.
                bool isCategory = pref.Attributes?.hasChild == true;

                // Null is returned for preferences without Attributes, for NOTYPE without a
                // factory gadget, and for factory misses. Any other failure throws out of this
                // method.
                GUIBase gadget = CreateSettingsGadget( pref);
                //when a category has no contents or nested categories yet, skip
                //  Since nested category is already handled above, just check if the category
                //  has no contents.
                if ( isCategory && gadget == null && _depth <= 2 )
                {
                    continue;
                }

                if ( !isCategory && gadget == null)
                {
                    continue;
                }
                // Splits the full name so segments from _depth on become nested category nodes.
                string[] split = pref.name.Split('.');
                TreeViewNode parent = null;

                /* if there is content gadget add that and one space deeper than the category */
                int endpoint = isCategory ? split.Length : split.Length - 1;

                // Categories create nodes for every segment from _depth on; plain preferences stop
                // before their own last segment, which is shown by the gadget. For example, with
                // _depth 3, "machine.A.B.Sub.c" creates node "Sub" (key "Sub") and puts the gadget
                // under it. A category at or below _depth creates no intermediate nodes and sits
                // at the root.
                string path = null;
                // Content lookup keys are relative to _depth, so pages never share keys.
                // m_contentNodeLookup is reset per tree.
                for (int j = _depth; j < endpoint; j++)
                {
                    string nodeName = split[j];
                    path = path == null ? nodeName : string.Format("{0}.{1}", path, nodeName);

                    parent = FindContentParentNode(path, nodeName, parent);
                }

                if ( gadget != null )
                {
                    // track option gadget with potentially nested options.
                    if ( isCategory ) 
                    {
                        // Only categories that produced a gadget are registered. Dictionary.Add
                        // throws if the same option name arrives twice.
                        optionGadgets.Add( optionName, gadget );
                    }

                    // The gadget sits in its own non-selectable node, so selecting in the content
                    // tree happens only through ShowSetting.
                    TreeViewNode content = new TreeViewNode();
                    content.StyleName = "settings_content_subnode";
                    content.Selectable = false;
                    if ( pref.Attributes != null )
                        content.Tag = new ContentNodeTag(optionName, pref.Attributes.weighting);
                    else
                        content.Tag = new ContentNodeTag(optionName, int.MaxValue);

                    // Index 0 together with the reversed loop keeps list order. A null parent puts
                    // the node at the root.
                    m_contentTree.AddNode(content, parent, 0);                    
                    content.AddChildGadget(gadget);
                }
            }

            // Runs once per build but passes every recorded entry, including those of other cached
            // pages.
            SendAllGadgetsToMediator();

            // expand the content tree automatically when we generate it
            if ( m_contentTree.Nodes.Count <= 8 )
            {
                // Up to 8 top-level nodes are all expanded; with 9 or more only the first is.
                foreach ( TreeViewNode node in m_contentTree.Nodes )
                {
                    node.Expand();
                }
            }
            else if (m_contentTree.Nodes.Count > 0)
            {
                m_contentTree.Nodes[0].Expand();
            }

            // Sorts only the top-level nodes, after expansion.
            m_contentTree.Nodes.Sort( CompareTreeNodesWeight );            
        }

        /// <summary>
        /// Registers each value gadget with its preference, then lets the mediator initialise them
        /// together.
        /// </summary>
        void SendAllGadgetsToMediator()
        {
            foreach ( SettingsEntry entry in m_valueGadgets )
            {
                LayoutMediator.Add(entry.ValueGadget, entry.Pref);
            }
            LayoutMediator.InitializeGadgets();
        }

        /// <summary>
        /// Hidden only when a non-empty feature flag is named and that flag is off; preferences
        /// without Attributes or a flag always pass.
        /// </summary>
        private static bool PrefFeatureIsDisabled(Preference pref)
        {
            return pref.Attributes != null &&
                   !string.IsNullOrEmpty(pref.Attributes.FeatureFlag) &&
                   !IDE.IsFeatureEnabled(pref.Attributes.FeatureFlag);
        }

        /// <summary>
        /// Adds the categories of one namespace to an existing navigation tree. It requires an
        /// OnGetSettings subscriber, because the event is raised without a null check.
        /// </summary>
        public void AddNode(string _namespace)
        {
            List<KeyValuePair<string, Preference>> list = (List<KeyValuePair<string, Preference>>)OnGetSettings.Throw(_namespace);
            PopulateNavTree(list);
        }
        /// <summary>
        /// Removes one navigation node by its path. Unknown paths are ignored.
        /// </summary>
        public void DeleteNode( string _namespace )
        {
            TreeViewNode node;
            if (!m_nodeLookup.TryGetValue(_namespace, out node))
            {
                return;
            }
            m_nodeLookup.Remove(_namespace);
            m_tree.RemoveNode(node);
        }

        /// <summary>
        /// Returns or creates the category node for a relative content path. New nodes get a label
        /// whose LocalisationCaption is the segment name and whose LayoutID is "Name", which
        /// CompareTreeNodesName looks for. They are inserted at index 0 under _parent, or at the
        /// root when it is null.
        /// </summary>
        private TreeViewNode FindContentParentNode(string _path, string _nodeName, TreeViewNode _parent)
        {
            TreeViewNode node;
            if (!m_contentNodeLookup.TryGetValue(_path, out node))
            {
                node = new TreeViewNode();
                Label _label = new Label();
                _label.LocalisationCaption = _nodeName;
                _label.LayoutID = new LayoutID("Name");
				_label.StyleName = "basic_label";
				_label.AutoEllipsis = true;
                node.NodeAddGadget(_label);
                node.StyleName = "settings_content_node";
                m_contentTree.AddNode(node, _parent, 0);
                m_contentNodeLookup.Add(_path, node);
            }

            return node;
        }
        /// <summary>
        /// Builds navigation nodes from at most the second and third name segments, skipping the
        /// scope segment. "machine.Platform Settings.X.y" gives "Platform Settings" with child
        /// "Platform Settings.X", whose Tag is that path. For "machine.General.x" the leaf branch
        /// is used: the lookup key is "General", already registered by the previous step, so the
        /// General node itself is returned and tagged "General.*".
        /// </summary>
        internal void PopulateNavTree(List<KeyValuePair<string, Preference>> _list)
        {
            foreach (var kvp in _list)
            {
                Preference pref = kvp.Value;
                string name = pref.name;

                // This one preference name never creates navigation nodes.
                if ( name == "machine.Platform Settings.Steam.steamsdk_path" )
                    continue;

                if (!IsCategoryAllowed(name))
                {
                    continue;
                }

                if (PrefFeatureIsDisabled(pref))
                {
                    continue;
                }

                string[] split = name.Split('.');

                int depth = Math.Min(split.Length, 3); // Current maximum depth, I.e. machine. -> platform settings. -> ios. 
                string path = null;
                TreeViewNode parent = null;
                // Starts at 1 to skip the scope segment; the bound of at most 3 keeps the tree two
                // levels deep.
                for (int i = 1; i < depth; i++)
                {
                    string nodeName = split[i];
                    // For non-internal users a DEBUG segment is skipped without extending the
                    // path, so the next segment attaches to the previous parent.
                    if ( "DEBUG" == nodeName.ToUpper() && !IDE.CurrentUser.InternalDeveloper )
                        continue;

                    // A final segment that is a plain preference, not a category, does not create
                    // its own node. The category it belongs to gets a ".*" Tag instead, so
                    // selecting it shows direct children.
                    if ( (i == split.Length -1) && (pref.Attributes == null || !pref.Attributes.hasChild) ) // last segment of a preference
                    {
                        nodeName = kGeneralSettings;
                        int weighting = int.MaxValue;
                        if (pref.Attributes != null)
                            weighting = pref.Attributes.weighting;
                        // The weighting passed here only matters if a new node is created;
                        // existing nodes keep their first weighting.
                        FindParentNode(path, nodeName, parent, weighting).Tag = path + ".*";
                        continue;
                    }

                    path = path == null ? nodeName : string.Format("{0}.{1}", path, nodeName);

                    int _weighting = int.MaxValue;
                    if (pref.Attributes != null)
                    _weighting = pref.Attributes.weighting;
                    TreeViewNode node = FindParentNode(path, nodeName, parent, _weighting);
                    parent = node;

                    // store the most recent namespace
                    if (i == depth - 1)
                    {
                        // Only the deepest node reached by a preference is tagged with its path.
                        // Higher nodes keep a null Tag unless a leaf preference sets ".*" on them.
                        node.Tag = path;
                    }
                }
            }

            // remove categories with no namespace preferences in it               
            if ( OnGetSettings != null )
            {
                // Prunes categories: each registered path is queried with ".*", and a node is
                // removed from the tree when no returned preference has Attributes, an empty
                // result included. The entries stay in m_nodeLookup and m_prefFromNodeLookup.
                List<TreeViewNode> removeNodes = new List<TreeViewNode>();
                foreach ( var nodeEntry in m_nodeLookup )
                {
                    string pathToChildren = nodeEntry.Key + ".*";
                    List<KeyValuePair<string, Preference>> list = (List<KeyValuePair<string, Preference>>)OnGetSettings.Throw(pathToChildren);

                    bool bIsCategory = true;
                    foreach ( var prefEntry in list )
                    {
                        if ( prefEntry.Value.Attributes != null )
                            bIsCategory = false;
                    }

                    if ( bIsCategory )
                        removeNodes.Add( nodeEntry.Value );
                }

                foreach ( TreeViewNode node in removeNodes )
                {
                    m_tree.RemoveNode(node);
                }
            }
        }

        /// <summary>
        /// Orders navigation siblings by m_categoryWeighting, with int.MaxValue for unlisted or
        /// unlocalised labels. Ties fall back to an ordinal comparison of the English text of the
        /// localisation key, or of the plain Caption. "General" and "Code Editor" both weigh 10, so
        /// the English text decides between them. Nodes without a "Name" label compare as equal.
        /// </summary>
        private static int CompareTreeNodesName(TreeViewNode x, TreeViewNode y)
        {
            Label xLabel = x.FindGadget<Label>("Name");
            Label yLabel = y.FindGadget<Label>("Name");

            // this shouldn't happend because we create the heirachy
            if (xLabel == null || yLabel == null)
                return 0;

            // Looking up English text makes the tie order the same whatever the UI language.
            int xValue, yValue;

            string xName = xLabel.LocalisationCaption == null ? xLabel.Caption : Language.GetSpecificString("English", xLabel.LocalisationCaption);
            string yName = yLabel.LocalisationCaption == null ? yLabel.Caption : Language.GetSpecificString("English", yLabel.LocalisationCaption);

            if ( xLabel.LocalisationCaption == null || !m_categoryWeighting.TryGetValue( xLabel.LocalisationCaption, out xValue ) )
            {
                xValue = int.MaxValue;
            }

            if (yLabel.LocalisationCaption == null || !m_categoryWeighting.TryGetValue(yLabel.LocalisationCaption, out yValue))
            {
                yValue = int.MaxValue;
            }

            if (xValue == yValue)
                return string.CompareOrdinal(xName, yName);
            else if ( xValue > yValue )
                return 1;
            else
                return - 1;
        }

        /// <summary>
        /// Content nodes carry a ContentNodeTag. Category nodes built by FindContentParentNode do
        /// not, so their weight comes from their first child's tag when it has one, and otherwise
        /// from the CompareTreeNodesName result.
        /// </summary>
        private static int CompareTreeNodesWeight(TreeViewNode x, TreeViewNode y)
        {
            int _x = int.MaxValue;
            int _y = int.MaxValue;

            var tagX = x.Tag as ContentNodeTag;
            var tagY = y.Tag as ContentNodeTag;

            // this shouldn't happend because we create the heirachy
            if (tagX == null)
            {
                if (0 < x.Nodes.Count && x.Nodes[0].Tag is ContentNodeTag)
                    _x = ((ContentNodeTag)x.Nodes[0].Tag).Weighting;
                else
                    _x = CompareTreeNodesName(x, y);
            }
            else
            {
                _x = tagX.Weighting;
            }

            if (y.Tag == null)
            {
                if (0 < y.Nodes.Count && y.Nodes[0].Tag is ContentNodeTag)
                    _y = ((ContentNodeTag)y.Nodes[0].Tag).Weighting;
                else
                    _y = CompareTreeNodesName(x, y);
            }
            else
            {
                _y = tagY.Weighting;
            }


            // Only the weights decide, so equal weights compare as 0.
            if (_x == _y)
                return 0;
            else if (_x > _y)
                return 1;
            else
                return -1;
        }

        /// <summary>
        /// Returns or creates the navigation node for a path. A new node gets a "Name" label,
        /// localised unless the path is under "Runtime Feeds." or "Extensions.", which is what
        /// CompareTreeNodesName reads. It is registered in both lookups, and its siblings are
        /// re-sorted by name after each insertion. An existing node is returned unchanged.
        /// </summary>
        private TreeViewNode FindParentNode(string _path, string _nodePath, TreeViewNode _parent, int _weighting)
        {
            TreeViewNode node;
            if (!m_nodeLookup.TryGetValue(_path, out node))
            {
                node = new TreeViewNode();
                node.StyleName = "settings_tree_node";
                Label _label = new Label();
                if (ShouldLocaliseSettingName(_path))
                {
                    _label.LocalisationCaption = _nodePath;
                }
                else
                {
                    _label.Caption = _nodePath;
                }
                _label.LayoutID = new LayoutID("Name");
				_label.AutoEllipsis = true;
                // The weighting is stored on the label's Tag.
                _label.Tag = _weighting;
				node.NodeAddGadget( _label );
                node.ExpandOnDoubleClick = true;
                m_tree.AddNode(node, _parent);

                m_nodeLookup.Add( _path, node);

                // Recorded so GetHelpTag can map a selected node back to its path.
                m_prefFromNodeLookup[node] = _path;

                // Sorting after every insertion keeps siblings ordered while the tree grows.
                if ( _parent == null )
                {
                    m_tree.Nodes.Sort( CompareTreeNodesName );
                }
                else
                {
                    _parent.Nodes.Sort(CompareTreeNodesName);
                }
            }

            return node;   
        }


        /// <summary>
        /// Checks the gadget's own LayoutID before searching below it, because a layout's root
        /// gadget may itself be the "setting_value" gadget.
        /// </summary>
        private GUIBase FindGadget(GUIBase _gadget, string _id)
        {
            if ( _gadget.LayoutID != null && _gadget.LayoutID.Name == _id)
                return _gadget;

            return _gadget.FindGadget(_id);
        }               

        /// <summary>
        /// Returns null when there are no Attributes, or when the type is NOTYPE and the factory
        /// has no gadget. The factory is tried first; its gadgets are recorded straight away and
        /// save through ISettingsGadget. Otherwise a layout named "settings_layout_" plus the type
        /// is created (TextInt gives "settings_layout_TextInt"), and its "setting_value" gadget is
        /// configured by the type's setup function. Any failure along that path throws a
        /// SettingsTreeException with the collected error.
        /// </summary>
        private GUIBase CreateSettingsGadget( Preference _pref )
        {
            GUIBase gadget = null;
            Prefs prefAttr = _pref.Attributes;
            ePrefType gadgetType = null != prefAttr ? prefAttr.GadgetType : ePrefType.NOTYPE;

            if(null == prefAttr)
            {
                return null;
            }

            // Colour buttons inside text-style gadgets get the same dialog placement and tracking
            // as plain colour preferences.
            if ( SettingsGadgetFactory.CreateGadget( OptionsId, _pref, SetApply, ForceSave ) is GUIBase settingsGadget )
            {
                SettingsEntry e = new SettingsEntry( _pref, prefAttr, settingsGadget );
                m_valueGadgets.Add( e);               
                
                if ( settingsGadget is TextStyleGadget textStyle )
                {
                    textStyle.ColourSelectButton.OnColourDialogOpened += ColourDialogOpenedEvent;
                }
                return settingsGadget;
            }
            else if ( gadgetType == ePrefType.NOTYPE)
            {
                // A factory miss on a NOTYPE preference is not an error, just no gadget.
                return null;
            }

            ePrefType prefType = prefAttr.GadgetType;
            string errString = "";
            // Enum layouts have two variants: parameters[0] == true selects
            // "settings_layout_Enum_listbox", anything else selects
            // "settings_layout_Enum_dropdown".
            string baseLayoutId = "settings_layout_" + prefType;
            if ( prefType == ePrefType.Enum )
            {
                bool bIsList = false;
                object[] parameters = prefAttr.parameters;
                if ( parameters != null && parameters.Length >= 1)
                {
                    if ( parameters[0] as bool? == true )
                    {
                        bIsList = true;
                    }
                    
                }
                baseLayoutId += bIsList ? "_listbox" : "_dropdown";
            }

            // A missing layout, a missing "setting_value" gadget or a missing setup function
            // leaves gadget null, and the exception below follows.
            LayoutID layoutId = LayoutManager.RetrieveLayoutID( baseLayoutId );
            if (layoutId == null)
            {
                errString = string.Format("Failed to find layout:{0}", baseLayoutId);
            }
            else
            {
                var pane = m_WindowManager.CreateGadgets(
                    LayoutManager.RetrieveLayout(layoutId),layoutId);
                if ( pane.Count > 0 )
                {
                    // The value gadget is what SettingsEntry records and what
                    // SetPreferenceFromGadget later reads.
                    GUIBase valueGadget = FindGadget(pane[0] as GUIBase, "setting_value");
                    if ( valueGadget == null )
                    {
                        errString = string.Format("Failed to find value gadget with layout_id=\"setting_value\" in layout \"{0}\"", baseLayoutId);
                    }
                    else
                    {
                        // Caption precedence: localisation key, then plain description, then the
                        // preference name.
                        Label label = pane[0].FindGadget("setting_label", true) as Label;
                        if ( label != null )
                        {
                            if ( !string.IsNullOrEmpty( prefAttr.localised_description ) )
                            {
                                label.LocalisationCaption = prefAttr.localised_description;
                            }
                            else if ( !string.IsNullOrEmpty( prefAttr.description ) )
                            {
                                label.Caption = prefAttr.description;
                            }
                            else
                            {
                                label.Caption = prefAttr.name;
                            }

                            // we need to retranslate events onto each gadget
                            valueGadget.RetranslateEventsToGadgets( new[] {label} );
                        }

                        // The entry is recorded only when setup returns true. A false return or an
                        // exception becomes the error text instead.
                        PrefGadgetSetup setup = null;
                        if ( m_gadgetSetupFuncs.TryGetValue( prefType, out setup ) )
                        {
                            var entry = new SettingsEntry( _pref, prefAttr, valueGadget );
                            try
                            {
                                if ( setup( entry, pane[0] as GUIBase ) )
                                {
                                    gadget = pane[0] as GUIBase;
                                    m_valueGadgets.Add( entry );
                                }
                                else
                                {
                                    errString = "PrefSetup function failed";
                                }                                
                            }
                            catch ( Exception ex )
                            {
                                errString = ex.ToString();
                            }
                        }

                    }
                }

            }

            // Any path that did not set gadget ends here, so callers get either a gadget or an
            // exception.
            if ( gadget == null )
            {
                string err = string.Format("Failed to create settings gadget for:{0} of type:{1}", _pref.name, prefType );
                if ( errString != null )
                    err = string.Format("{0}\n{1}", err, errString);

                throw new SettingsTreeException( err );
            }

            return gadget;
        }

        /// <summary>
        /// Labels the button with the same precedence as other captions. A click makes Apply
        /// available, and saving then stores the constant false.
        /// </summary>
        private bool PrefSetup_button( SettingsEntry e, GUIBase _containerGadget )
        {
            Button button = e.ValueGadget as Button;
            if ( button != null )
            {
                if ( !string.IsNullOrEmpty( e.Attributes.localised_description ) )
                {
                    button.LocalisedLabel = e.Attributes.localised_description;
                }
                else if ( !string.IsNullOrEmpty( e.Attributes.description ) )
                {
                    button.Label = e.Attributes.description;
                }
                else
                {
                    button.Label = e.Attributes.name;
                }

                button.OnValueChanged += SetApply;
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// The stored value must be a boxed bool, or the cast throws and CreateSettingsGadget
        /// reports it. String parameters are read as options: "isReadOnly" disables the box, and
        /// "tooltip:Key" sets a tooltip with the description as caption and "Key" as its text.
        /// Other values are ignored.
        /// </summary>
        private bool PrefSetup_boolean(SettingsEntry e, GUIBase _containerGadget)
        {
            CheckBox toggle = e.ValueGadget as CheckBox;
            if ( toggle != null )
            {
                // Set before the change handler is attached, so the initial value does not enable
                // Apply.
                toggle.Checked = ((bool)e.Pref.value);
                if ( !string.IsNullOrEmpty( e.Attributes.localised_description ) )
                {
                    toggle.LocalisedLabel = e.Attributes.localised_description;
                }
                else if ( !string.IsNullOrEmpty( e.Attributes.description ) )
                {
                    toggle.Label = e.Attributes.description;
                }
                else
                {
                    toggle.Label = e.Attributes.name;
                }

                if ( e.Attributes.parameters != null && e.Attributes.parameters.Length > 0 )
                {
                    foreach ( object val in e.Attributes.parameters)
                    {
                        if ( val is string )
                        {
                            if ( (string)val == "isReadOnly" )
                            {
                                toggle.RequestDisabled = true;
                            }
                            else if ( ((string)val).StartsWith("tooltip:"))
                            {
                                toggle.ToolTipLocalisationCaption = e.Attributes.localised_description;
                                toggle.ToolTipLocalisationDescription = ((string)val).Substring("tooltip:".Length);
                            }
                        }
                    }
                }

                toggle.OnValueChanged += SetApply;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Needs at least three parameters: [0] true for whole-number steps, [1] minimum and [2]
        /// maximum. {true, 0, 10} gives an integer slider from 0 to 10. With fewer parameters it
        /// returns false, and CreateSettingsGadget throws.
        /// </summary>
        private bool PrefSetup_slider(SettingsEntry e, GUIBase _containerGadget)
        {
            Slider slider = e.ValueGadget as Slider;
            if ( slider != null )
            {
                object[] parameters = e.Attributes.parameters;
                // Minimum and maximum are set before the value.
                if ( parameters != null && parameters.Length >= 3 )
                {
                    if ( Convert.ToBoolean( parameters[0] ) )
                        slider.MinDragIncrement = 1.0f;

                    slider.MinValue = Convert.ToSingle( parameters[1] );
                    slider.MaxValue = Convert.ToSingle( parameters[2] );

                    slider.SliderValue = Convert.ToSingle(e.Pref.value);

                    slider.OnValueChanged += SetApply;
                    return true;
                }                
            }
            return false;
        }
        /// <summary>
        /// Always fails, so a Box preference shows only if the factory provides its gadget.
        /// </summary>
        private bool PrefSetup_box(SettingsEntry e, GUIBase _containerGadget)
        {
            return false;
        }
        /// <summary>
        /// The three numeric setups differ only in input type, which also decides hex formatting.
        /// </summary>
        private bool PrefSetup_text_int(SettingsEntry e, GUIBase _containerGadget)
        {
            return SetupNumericTextBox(e, eNumericInputType.Int);
        }
        private bool PrefSetup_text_float(SettingsEntry e, GUIBase _containerGadget)
        {
            return SetupNumericTextBox(e, eNumericInputType.Real);
        }
        private bool PrefSetup_text_hex(SettingsEntry e, GUIBase _containerGadget)
        {
            return SetupNumericTextBox(e, eNumericInputType.Hex);
        }
        /// <summary>
        /// The three multiline variants differ in restore-default support and style.
        /// </summary>
        private bool PrefSetup_text_multiline(SettingsEntry e, GUIBase _containerGadget)
        {
            return SetupMultilineTextBox(e, _containerGadget) != null;
        }
        private bool PrefSetup_text_multiline_loc(SettingsEntry e, GUIBase _containerGadget)
        {
            return SetupMultilineTextBox(e, _containerGadget, true) != null;
        }
        private bool PrefSetup_text_multiline_standalone(SettingsEntry e, GUIBase containerGadget)
        {
            return SetupMultilineTextBox(e, containerGadget, false, "settings_textbox_standalone_style") != null;
        }

        private bool PrefSetup_text_string(SettingsEntry e, GUIBase _containerGadget)
        {
            return SetupTextBox(e) != null;
        }

        /// <summary>
        /// Returns null when the value gadget is not a TextBox, and callers treat that as failure.
        /// Text is copied only when the stored value is a non-empty string. Only parameters[0] is
        /// read as an option: "isReadOnly" or "tooltip:Key".
        /// </summary>
        private TextBox SetupTextBox(SettingsEntry e)
        {
            TextBox textBox = e.ValueGadget as TextBox;
            if (textBox != null)
            {
                textBox.StyleName = "settings_textbox_style";
                // Filled before OnTextChanged is attached, so initial text does not enable Apply.
                if (!string.IsNullOrEmpty(e.Pref.value as string))
                {
                    textBox.Text = e.Pref.value.ToString();
                }

                if(e.Attributes.parameters != null && e.Attributes.parameters.Length > 0 && e.Attributes.parameters[0] is string)
                {
                    if ((string)e.Attributes.parameters[0] == "isReadOnly")
                    {
                        textBox.ReadOnly = true;
                    }
                    else if( ((string)e.Attributes.parameters[0]).StartsWith("tooltip:"))
                    {
                        textBox.ToolTipLocalisationCaption = e.Attributes.localised_description;
                        textBox.ToolTipLocalisationDescription = ((string)e.Attributes.parameters[0]).Substring("tooltip:".Length);
                    }
                }

                textBox.OnTextChanged += SetApply;
            }
            return textBox;
        }


        /// <summary>
        /// Lazily yields lines using StringReader.ReadLine, which ends a line at "\r", "\n" or
        /// "\r\n". "a\r\nb" yields "a" then "b". An empty string yields nothing, and so does null.
        /// </summary>
        private static IEnumerable<string> SplitToLines(string input)
        {
            if (input == null)
            {
                yield break;
            }

            using (System.IO.StringReader reader = new System.IO.StringReader(input))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    yield return line;
                }
            }
        }

        private MultiLineTextBox SetupMultilineTextBox(SettingsEntry e, GUIBase _containerGadget, bool _localisedDefault = false, string styleName = null)
        {
            MultiLineTextBox tbox = e.ValueGadget as MultiLineTextBox;
            if (tbox != null)
            {
                tbox.StyleName = styleName ?? "settings_textbox_style";
                if (!string.IsNullOrEmpty(e.Pref.value as string))
                {
                    // Lines are appended, joined with Environment.NewLine, and the last one is
                    // added without a trailing break.
                    string[] lines = e.Pref.value.ToString().Split(new string[]{ "\\u000d\\u000a", "\\u000a" }, StringSplitOptions.None); // add multiple lines
                    for (int i = 0; i < lines.Length - 1; i++)
                    {
                        var line = lines[i];
                        tbox.Text += line + Environment.NewLine;
                    }
                    tbox.Text += lines[lines.Length - 1];
                }

                if(e.Attributes.parameters != null && e.Attributes.parameters.Length > 1 && e.Attributes.parameters[0] is int && e.Attributes.parameters[1] is int)
                {
                    tbox.Width.value = (int)e.Attributes.parameters[0];
                    tbox.Height.value = (int)e.Attributes.parameters[1];
                }
                
                // default button restore
                if ( _localisedDefault &&
                     e.Attributes.parameters != null &&
                     e.Attributes.parameters.Length > 0 &&
                     e.Attributes.parameters[0] is string)
                {
                    // For the localised variant, parameters[0] is the localisation key of the
                    // default text. The layout's "restore_default_button" puts that text back and
                    // enables Apply. Int parameters for size and a string key cannot both sit at
                    // index 0.
                    string _loc = (string)e.Attributes.parameters[0];
                    Button b = _containerGadget?.FindGadget<Button>( "restore_default_button" );
                    if ( b != null )
                    {
                        b.OnButtonClick += () =>
                                           {                                               
                                               string loc = Language.GetString( _loc );
                                               tbox.Text = loc;
                                               SetApply(tbox.Text);
                                           };
                    }

                }

                tbox.OnValueChanged += SetApply;
            }
            return tbox;
        }
        /// <summary>
        /// Adds a browse button to a text box. The last string parameter decides folder mode:
        /// {"selectFolder"} turns it on, but {"selectFolder", "x"} leaves it off. Without a
        /// "setting_button" it returns false.
        /// </summary>
        private bool PrefSetup_text_path(SettingsEntry e, GUIBase _containerGadget)
        {
            TextBox textbox = SetupTextBox(e);
            bool selectFolder = false;
            // The loop overwrites selectFolder for each string, so only the final string counts.
            if (e.Attributes.parameters != null)
            {
                for (int i = 0; i < e.Attributes.parameters.Count(); ++i)
                {
                    if (e.Attributes.parameters[i] is string)
                    {
                        selectFolder = "selectFolder" == e.Attributes.parameters[i] as string;
                    }
                }
            }
            if (textbox != null)
            {
                Button button = _containerGadget.FindGadget("setting_button", true) as Button;
                if (button != null)
                {
                    button.OnButtonClick += () =>
                                            {
                                                string baseDir;
                                                try
                                                {
                                                    baseDir = RalvoVel.GetDirectoryName(textbox.Text);
                                                }
                                                catch (ArgumentException)
                                                {
                                                    baseDir = "";
                                                }
                                                // Opens in the directory of the current text. An
                                                // ArgumentException from an unusable path falls back
                                                // to "".
                                                IOpenFileDialog dlg = FileSystem.OpenFileDialog();
                                                dlg.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_All"), "*.*"));
                                                dlg.MultiSelect = false;
                                                dlg.InitialDirectory = baseDir;
                                                dlg.SelectFolder = selectFolder;
                                                // The result may be a single string or a list of
                                                // strings, in which case the first item is used. The
                                                // chosen value replaces the text and enables Apply.
                                                // Errors are ignored.
                                                dlg.ShowDialog((a, b) =>
                                                                {
                                                                    string _loc = a as string;
                                                                    if (_loc == null)
                                                                    {
                                                                        List<string> list = a as List<string>;
                                                                        if (null != list && list.Count > 0)
                                                                            _loc = list[0];
                                                                    }
                                                                    textbox.Text = _loc;
                                                                    SetApply(_loc);
                                                                }, (a, b, c) =>
                                                                { });
                                            };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parameters are description/pattern pairs. {"PNG", "*.png"} adds one filter captioned
        /// with the localised FileFilters_Info text for "PNG". An odd count adds no filters at all.
        /// </summary>
        private bool PrefSetup_text_filename(SettingsEntry e, GUIBase _containerGadget)
        {

            TextBox textbox = SetupTextBox(e);
            if (textbox != null)
            {
                Button button = _containerGadget.FindGadget("setting_button", true) as Button;
                if (button != null)
                {
                    button.OnButtonClick += () =>
                                            {
                                                string baseDir;
                                                try
                                                {
                                                    baseDir = RalvoVel.GetDirectoryName(textbox.Text);
                                                }
                                                catch ( ArgumentException )
                                                {
                                                    baseDir = "";
                                                }
                                                IOpenFileDialog dlg = FileSystem.OpenFileDialog();
                                                // maxParam is zeroed when the count is odd, so a
                                                // lone trailing description is never read as a pair.
                                                int maxParam = e.Attributes.parameters?.Length ?? 0;
                                                if ((maxParam & 1) == 1) //test for odd number
                                                    maxParam = 0;
                                                if (0 != maxParam)
                                                {
                                                    for (int i = 0; i < maxParam; i += 2)
                                                    {
                                                        dlg.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", (string)e.Attributes.parameters[i]), (string)e.Attributes.parameters[i + 1]));
                                                    }
                                                }
                                                dlg.MultiSelect = false;
                                                dlg.InitialDirectory = baseDir;
                                                dlg.ShowDialog((a, b) =>
                                                                {
                                                                    textbox.Text = (string)a;
                                                                    SetApply((string)a);
                                                                },
                                                    (a, b, c) =>
                                                    { });
                                            };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the localised description is shown; plain description and name are not used for
        /// label preferences.
        /// </summary>
        private bool PrefSetup_label(SettingsEntry e, GUIBase _container)
        {
            Label label = e.ValueGadget as Label;
            if ( label != null )
            {
                label.LocalisationCaption = e.Attributes.localised_description;               
            }
            return label != null;
        }
        
        /// <summary>
        /// Clicks open the link only when there is exactly one parameter and it is a non-empty
        /// string. Otherwise the label is still accepted, with no caption set and no click handler.
        /// </summary>
        private bool PrefSetup_weblink(SettingsEntry e, GUIBase _container)
        {
            LinkLabel labelLink = e.ValueGadget as LinkLabel;
            if ( labelLink != null && e.Attributes.parameters != null && e.Attributes.parameters.Length == 1 )
            {
                string link = e.Attributes.parameters[0] as string;
                if ( !string.IsNullOrEmpty( link ) )
                {
                    labelLink.LocalisationCaption = e.Attributes.localised_description;
                    labelLink.OnClick += () => {IDE.OpenBrowser( link );};
                }
            }
            return labelLink != null;
        }

        /// <summary>
        /// Reads string options from the parameters. "InvalidCharString" takes the next parameter
        /// as the characters to reject. "NoStartingNumbers" warns whenever the text does not start
        /// with an ASCII letter. "NoStartOrEndPeriods" warns when the text starts or ends with ".".
        /// The warnings do not block saving.
        /// </summary>
        private bool PrefSetup_text_filtered(SettingsEntry e, GUIBase _containerGadget)
        {
            TextBox textbox = SetupTextBox(e);
            if (textbox != null && e.Attributes.parameters != null)
            {
                for (int i = 0; i < e.Attributes.parameters.Length; i++)
                {
                    string parameter = e.Attributes.parameters[i] as string;
                    // The characters are read from the parameter right after this option name, so
                    // the two must be adjacent, as in {"InvalidCharString", "/:"}.
                    if (parameter == "InvalidCharString")
                    {
                        string invalidCharString = e.Attributes.parameters[i + 1] as string;
                        textbox.InvalidChars = invalidCharString;
                    }
                    if (parameter == "NoStartingNumbers")
                    {
                        // Runs on every text update, so each invalid keystroke shows the warning
                        // again.
                        textbox.OnTextUpdated += ((_value) => {
                                                      if (!Regex.IsMatch(_value, @"^[a-zA-Z]"))
                                                      {
                                                          MessageDialog.ShowWarning("android_package_name_invalid_title", "android_package_name_invalid");
                                                      }
                                                  });
                    }
                    if (parameter == "NoStartOrEndPeriods")
                    {
                        textbox.OnTextUpdated += ((_value) => {
                                                      if (_value.StartsWith(".") || _value.EndsWith("."))
                                                      {
                                                          MessageDialog.ShowWarning("android_package_name_invalid_title", "android_package_name_invalid");
                                                      }
                                                  });
                    }
                }
            }
            return textbox != null;
        }

        private bool PrefSetup_text_email(SettingsEntry e, GUIBase _containerGadget)
        {
            return SetupTextBox(e) != null;
        }

        private bool PrefSetup_text_ip(SettingsEntry e, GUIBase _containerGadget)
        {
            return SetupTextBox(e) != null;
        }

        /// <summary>
        /// Expects a StackPanel holding "password_box" and "show_password". The stored value is
        /// decrypted with the preference's Encryption setting and the user's salt, the same inputs
        /// SetPreferenceFromGadget uses to encrypt. The checkbox shows or hides the characters.
        /// Without the checkbox it returns false, even though the box was already set up.
        /// </summary>
        private bool PrefSetup_text_password(SettingsEntry e, GUIBase _containerGadget)
        {
            StackPanel pnl = e.ValueGadget as StackPanel;
            if (pnl == null)
            {
                return false;
            }

            TextBox passwordBox = pnl.FindGadget<TextBox>("password_box", true);
            if (passwordBox == null)
            {
                return false;
            }

            // The stored value is expected to be a string; the assertion flags anything else
            // before Decrypt is called.
            string encryptedPassword = e.Pref.value as string;
            YYDebug.Assert(encryptedPassword != null, "text_password value is not a string???");
            string nonEncryptedPassword = EncryptionUtil.Decrypt(encryptedPassword, e.Pref.Attributes.Encryption, IDE.CurrentUser.EncryptionSalt);
            passwordBox.Text = nonEncryptedPassword;

            passwordBox.ObscureText = true;
            passwordBox.OnTextChanged += SetApply;

            // Toggling visibility does not call SetApply, so it never marks the page as changed.
            CheckBox showPassword = pnl.FindGadget<CheckBox>("show_password", true);
            if ( showPassword == null )
            {
                return false;
            }

            showPassword.OnValueChanged += value =>
                                          {
                                              if ( showPassword.Checked )
                                              {
                                                  passwordBox.ObscureText = false;
                                              }
                                              else
                                              {
                                                  passwordBox.ObscureText = true;
                                              }
                                          };
            return true;
        }

        private bool PrefSetup_text_id(SettingsEntry e, GUIBase _containerGadget)
        {
            return SetupTextBox(e) != null;
        }

        private bool PrefSetup_text_date(SettingsEntry e, GUIBase _containerGadget)
        {
            return SetupTextBox(e) != null;
        }

        /// <summary>
        /// Keeps one dialog at a time, centred on the mouse and kept inside the desktop. Assuming
        /// Clamp(value, min, max): with the mouse at x 50, width 300 and desktop width 1920, the
        /// centred left of -100 becomes 0. With the mouse at x 1900 it becomes 1620.
        /// </summary>
        private void ColourDialogOpenedEvent( ColourDialog _dialog )
        {
            CloseColourDialog();

            m_dialogWindow = _dialog;
            m_dialogWindow.OnDestroyed += OnColourDialogDestroyed;

            float x = DesktopManager.MouseX;
            float y = DesktopManager.MouseY;
            float width = _dialog.Width.value;
            float height = _dialog.Height.value;

            // The clamped coordinates are passed in Proportional mode.
            float left = MathHelper.Clamp( x - width / 2.0f, 0, DesktopManager.Width - width );
            float top = MathHelper.Clamp(y - height / 2.0f, 0, DesktopManager.Height - height );
            _dialog.Left = new GUIAlignmentInput( left, eGUIAlignmentMode.Proportional, false );
            _dialog.Top = new GUIAlignmentInput( top, eGUIAlignmentMode.Proportional, false );

            m_WindowManager.SetFocus(_dialog, true);
        }

        /// <summary>
        /// Unsubscribes before closing so the destroyed handler does not run during the close, and
        /// clears the field itself.
        /// </summary>
        private void CloseColourDialog()
        {
            if ( m_dialogWindow != null )
            {
                // Without this, OnColourDialogDestroyed would fire for a dialog the field no
                // longer refers to.
                m_dialogWindow.OnDestroyed -= OnColourDialogDestroyed;
                m_dialogWindow.Close( eWindowCloseReason.Invalid );
                m_dialogWindow = null;
            }
        }

        /// <summary>
        /// A dialog closed by the user clears the field, so CloseColourDialog does not close it
        /// again.
        /// </summary>
        private void OnColourDialogDestroyed( GUIBase _gadget )
        {
            m_dialogWindow = null;
        }

        /// <summary>
        /// Accepts only a ColourSelectButton. The stored value may be a Colour object or anything
        /// whose ToString the Colour constructor accepts. Dialogs open in the desktop, not in the
        /// settings window, and are tracked through ColourDialogOpenedEvent.
        /// </summary>
        private bool PrefSetup_colour(SettingsEntry e, GUIBase _containerGadget)
        {
            if ( e.ValueGadget is ColourSelectButton )
            {
                ColourSelectButton colour = (ColourSelectButton)e.ValueGadget;
                // Non-Colour values are converted through their string form.
                Colour color = e.Pref.value as Colour;
                if (color == null)
                {
                    color = new Colour(e.Pref.value.ToString());
                }
                colour.SelectedColour = color;
                colour.SpawnDialogInParent = false;

                colour.OnColourDialogOpened += this.ColourDialogOpenedEvent;
                
                colour.OnValueChanged += SetApply;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Needs the preference's ReturnType. It fills a ListBox or ComboBox with the enum's
        /// members and selects the stored value. Any other gadget, or a missing ReturnType, returns
        /// false and CreateSettingsGadget throws.
        /// </summary>
        private bool PrefSetup_Enum(SettingsEntry e, GUIBase _containerGadget )
        {
            object[] parameters = e.Attributes.parameters;
            Type returnType = e.Attributes.ReturnType;
            if (returnType != null)
            {
                if (e.ValueGadget is ListBox)
                {
                    ListBox lb = (ListBox)e.ValueGadget;

                    // For the list box variant parameters[1], when it is a bool, turns on
                    // multi-select; parameters[0] only chose the layout.
                    if ( parameters != null && parameters.Length >= 2 )
                    {
                        if ( parameters[1] is bool )
                        {
                            bool multiSelect = (bool)parameters[1];
                            lb.MultiSelect = multiSelect;
                        }
                    }
                    lb.AddEnumList(returnType);

                    object o = e.Pref.value;
                    string v = "";
                    // A value stored as its underlying number is converted to the member name, for
                    // example 2 becomes the name of member 2, so ValueFromString can match list
                    // items. A value already of the enum type uses its own name.
                    if (o.GetType() != returnType)
                    {
                        v = Enum.ToObject(returnType, o).ToString();
                    }
                    else
                    {
                        v = ((object)o).ToString();
                    }
                    lb.ValueFromString(v);

                    lb.OnValueChanged += SetApply;
                    return true;
                }
                else if (e.ValueGadget is ComboBox)
                {
                    // The combo box gets the same member list and the same number-to-name
                    // conversion as the list box.
                    ComboBox cb = (ComboBox)e.ValueGadget;
                    cb.SelectionListBox.AddEnumList(returnType);

                    object o = e.Pref.value;
                    string v = "";
                    if (o.GetType() != returnType)
                    {
                        v = Enum.ToObject(returnType, o).ToString();
                    }
                    else
                    {
                        v = ((object)o).ToString();
                    }
                    cb.ValueFromString(v);

                    cb.OnValueChanged += SetApply;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Needs a Group container, an Image value gadget and a "setting_button". Parameters, read
        /// only when there are at least two: [0] width and [1] height as ints, [2] copy path, [3]
        /// extension, [4] alpha rule (true: must have alpha, false: must not, non-bool: no check),
        /// [6] required ImageFormat. The button picks a file, validates it, and on success updates
        /// the image and may record an ImageCopyInfo.
        /// </summary>
        private bool PrefSetup_image_path(SettingsEntry e, GUIBase _containerGadget)
        {
            Group group = _containerGadget as Group;
            Image image = (e.ValueGadget as Image);
            Button setbutton = _containerGadget.FindGadget("setting_button", true) as Button;            
            Label dimension = _containerGadget.FindGadget("dimensions", true) as Label;
            
            // Returning false here makes CreateSettingsGadget throw, so the layout must provide
            // all three gadgets.
            if (group == null || image == null || setbutton == null )
            {
                return false;
            }
            if ( !string.IsNullOrEmpty( e.Attributes.localised_description ) )
            {
                group.LocalisedLabel = e.Attributes.localised_description;
            }
            else if ( !string.IsNullOrEmpty( e.Attributes.description ) )
            {
                group.Label = e.Attributes.description;
            }
            else
            {
                group.Label = e.Attributes.name;
            }

            image.RetranslateEventsToGadgets( new GUIBase[] { setbutton, dimension, group.LabelGadget } );

            // The current value is shown only when its expanded path names an existing file.
            string defaultDir = null;
            if ( !string.IsNullOrEmpty(e.Pref.value as string ) )
            {
                defaultDir = FileSystem.PlatformSafePath( MacroExpansion.Expand( e.Pref.value.ToString() ) );
                if ( FileSystem.FileExists(defaultDir).wait() == FileError.Success )
                {
                    image.ImagePath = defaultDir;
                }
            }
            string desiredFileType = null;
            int expectedWidth = -1;
            int expectedHeight = -1;
            //''If this is true, there must be alpha, if it's false, there must _not_ be alpha.
            //''We'll check for alpha, set to false to not check.
            bool bNeedsAlpha = false;
            bool checkAlpha = true;
            string copyPath = "";
            ImageFormat validateFormat = ImageFormat.NONE;
            // Example: {192, 192, "${x}/icon.png", "png", false} asks for a 192 x 192 PNG without
            // alpha, copied to ${x}/icon.png.
            if(e.Attributes.parameters != null && e.Attributes.parameters.Length > 1)
            {
                if(e.Attributes.parameters[0] is int)
                {
                    expectedWidth = (int)e.Attributes.parameters[0];
                }
                if(e.Attributes.parameters[1] is int)
                {
                    expectedHeight = (int)e.Attributes.parameters[1];
                }
                if(-1 != expectedWidth && -1 != expectedHeight)
                {
                    dimension.ValueFromString(expectedWidth.ToString() + " x " + expectedHeight.ToString());
                }
                if(3 <= e.Attributes.parameters.Count() && e.Attributes.parameters[2] is string)
                {
                    copyPath = (string)e.Attributes.parameters[2];
                }                
                if(4 <= e.Attributes.parameters.Count() && e.Attributes.parameters[3] is string)
                {
                    desiredFileType = (string)e.Attributes.parameters[3];
                }
                if(5 <= e.Attributes.parameters.Count())
                {
                    if(e.Attributes.parameters[4] is bool)
                    {
                        bNeedsAlpha = (bool)e.Attributes.parameters[4];
                    }
                    else
                    {
                        checkAlpha = false;
                    }
                }

                if ( 7 <= e.Attributes.parameters.Count() && e.Attributes.parameters[6] is ImageFormat )
                {
                    validateFormat = (ImageFormat)e.Attributes.parameters[6];
                }
            }
            
            // When the licence excludes the feature for the platform, the button is disabled and
            // the exclusion's override image is shown. The tooltip is set only if a
            // "LicenceExcluded_" string exists for the description key.
            ExclusionInfo info = e.Attributes.Exclusion;
            if (info != null && !IDE.CurrentUser.IsFeatureAllowed(info.Feature, info.Platform))
            {
                setbutton.Deactivated = true;
                image.ImagePath = info.OverrideValue;
                string key = "LicenceExcluded_" + e.Attributes.localised_description;
                if (Language.HasString(key))
                {
                    setbutton.ToolTipLocalisationCaption = e.Attributes.localised_description;
                    setbutton.ToolTipLocalisationDescription = key;
                }
            }
            // defaultDir is captured and reassigned by the dialog result, so later clicks and
            // checks use the last chosen file.
            setbutton.OnButtonClick += (() =>
                                        {
                                            
                                            string _path = string.Empty;
                                            if(defaultDir != null)
                                            {
                                                try
                                                {
                                                    _path = RalvoVel.GetDirectoryName(defaultDir);
                                                } catch ( ArgumentException )
                                                {
                                                    //continue trucking, the value simply isn't a file path,
                                                    //useless to keep the value, dir is already invalid
                                                }
                                            }
                                                //''This path has to be able to resolve any image path (up to this point), so we'll
                                                //''immediately allow anything supported by the editor.

                                            IOpenFileDialog dlg = FileSystem.OpenFileDialog();
                                            // A given extension gives the pattern "*.png*" for
                                            // "png". Otherwise every image extension the editor
                                            // supports is offered.
                                            Tuple<string, string> filter = null;
                                            if(!string.IsNullOrWhiteSpace(desiredFileType))
                                            {
                                                filter = new Tuple<string, string>(Language.GetString("FileFilters_Info", desiredFileType), "*." + desiredFileType + "*");
                                            } else {
                                                filter = new Tuple<string, string>(Language.GetString("FileFilters_ImageFiles"), Core.Utils.TelvoTia.GetExtensionFilter());
                                            }
                                            dlg.Filters.Add(filter);
                                            dlg.MultiSelect = false;
                                            dlg.ShowDialog((a, b) =>
                                                            {
                                                                defaultDir = (string)a;                                                                
                                                                // A missing file is silently ignored.
                                                                if(FileSystem.FileExists(defaultDir).wait() != FileError.Success)
                                                                    return;
                                                                if ( (-1 != expectedWidth && -1 != expectedHeight)
                                                                  || ImageFormat.NONE != validateFormat )
                                                                {
                                                                    // Dimension and format checks load the image once.
                                                                    // Each failed check warns and returns before
                                                                    // anything changes.
                                                                    Core.Utils.TelvoTia _image = Core.Utils.TelvoTia.FromFilename(defaultDir);
                                                                    if(-1 != expectedHeight && -1 != expectedWidth && null != _image)
                                                                    {
                                                                        if(_image.Width != expectedWidth ||
                                                                            _image.Height != expectedHeight)
                                                                        {
                                                                            MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_NotExpectedDimensions", new []{expectedWidth.ToString(), expectedHeight.ToString(), _image.Width.ToString(), _image.Height.ToString() });
                                                                            return;
                                                                        }
                                                                        else if((ImageFormat.PNG == _image.Format && !bNeedsAlpha) &&
                                                                        checkAlpha)
                                                                        {
                                                                            // A PNG that must not have alpha is opened with
                                                                            // PngReader, and any alpha channel rejects it with
                                                                            // the warning keys declared at the top of the class.
                                                                            Hjg.Pngcs.ImageInfo yyInfo = new Hjg.Pngcs.PngReader(new System.IO.FileStream(defaultDir, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)).ImgInfo;
                                                                            if(yyInfo.Alpha)
                                                                            {
                                                                                MessageDialog.ShowWarning(AppIconWarningTitleKey, AppIconWarningMessageKey);
                                                                                return;
                                                                            }
                                                                        }
                                                                    }
                                                                    if ( ImageFormat.NONE != validateFormat )
                                                                    {
                                                                        if ( null == _image || _image.Format != validateFormat )
                                                                        {
                                                                            MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_NotExpectedFormat", new []{ "."+desiredFileType } );
                                                                            return;
                                                                        }
                                                                    }
                                                                }
                                                                // Runs for any file type when alpha is required, so
                                                                // a non-PNG then has to pass the PNG reader too.
                                                                if((bNeedsAlpha && checkAlpha))
                                                                {
                                                                    Hjg.Pngcs.ImageInfo info2 = new Hjg.Pngcs.PngReader(new System.IO.FileStream(defaultDir, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)).ImgInfo;
                                                                    if(!info2.Alpha)
                                                                    {
                                                                        MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_NotExpectedAlpha");
                                                                        return;
                                                                    }
                                                                }
                                                                // Nothing changes if the same file or the copy
                                                                // destination itself is picked again.
                                                                if ((image.ImagePath != defaultDir) && (image.ImagePath != copyPath))
                                                                {
                                                                    if("" != copyPath)
                                                                    {
                                                                        string resourceRef = copyPath;
                                                                        if(!(this is GameOptionsTree))
                                                                        {
                                                                            resourceRef = MacroExpansion.Expand(resourceRef);
                                                                        }
                                                                        // Copy destinations are macro-expanded except for
                                                                        // GameOptionsTree, which keeps the unexpanded
                                                                        // reference. SetPreferenceFromGadget consumes this
                                                                        // Tag at save time.
                                                                        ImageCopyInfo dcif = new ImageCopyInfo(defaultDir, FileIO.ResourceReferencePath(resourceRef), OptionsId);
                                                                        image.Tag = dcif;
                                                                    }
                                                                    image.ImagePath = defaultDir;
                                                                }
                                                            },
                                            (a, b, c) =>
                                            {
                                                // A cancelled dialog is silent; other file errors
                                                // show the error text b.
                                                if (a != FileError.Cancelled)
                                                {
                                                    MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_FileError", new []{b});
                                                }
                                            });
                                  });
            image.OnValueChanged += SetApply;
            return true;
        }

        /// <summary>
        /// Source and destination of an image copy, carried from the image picker to
        /// SetPreferenceFromGadget on the Image gadget's Tag.
        /// </summary>
        private class ImageCopyInfo
        {
            public string srcPath;
            public string destPath;

            public GMOptionsBase optionsId;

            public ImageCopyInfo(string _src, string _dest, GMOptionsBase _optionsId = null)
            {
                srcPath = _src;
                destPath = _dest;
                optionsId = _optionsId;
            }
        }

        /// <summary>
        /// Fills the combo box with the installed font family names and selects the stored name.
        /// Each time the popup opens, names that have appeared since are inserted at their index in
        /// the fresh list. fontList is shared by the closure, so every name is added once.
        /// </summary>
        private bool PrefSetup_font(SettingsEntry e, GUIBase _containerGadget)
        {
            ComboBox combo = e.ValueGadget as ComboBox;
            if ( combo != null )
            {
                IList<string> fontList = FontManager.GetFontFamilyNames().ToList();
                foreach ( string fontName in fontList )
                {
                    Label val = new Label(fontName);
                    combo.SelectionListBox.AddListItem(val);
                }

                combo.SelectionListBox.SelectListItems(new List<string>(){ ((object)e.Pref.value).ToString() });
                // The active flag is true when the popup opens, the only time the list is
                // refreshed.
                combo.PopupWindow.OnActiveStateChange += (_active =>
                {
                    if ( _active )
                    {
                        IList<string> _fontList = FontManager.GetFontFamilyNames().ToList();
                        for (int index = 0; index < _fontList.Count; index++)
                        {
                            string _font = _fontList[index];

                            if ( !fontList.Contains( _font))
                            {
                                // if the data refreshes...
                                combo.SelectionListBox.AddListItem(new Label(_font), index);
                                fontList.Add( _font );
                            }
                        }
                    }
                });
                combo.OnValueChanged += (SetApply);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fills a NumericTextBox from the stored value and sets its range. A single numeric
        /// parameter sets only the minimum; a non-numeric single parameter is ignored. With two or
        /// more, parameters [0] and [1] must convert to numbers or the exception reaches
        /// CreateSettingsGadget. Strings anywhere in the list act as "isReadOnly" or "tooltip:Key".
        /// </summary>
        private bool SetupNumericTextBox(SettingsEntry e, eNumericInputType _inputType)
        {
            NumericTextBox textbox = e.ValueGadget as NumericTextBox;
            if (textbox != null)
            {
                // Hex needs the stored value to be a boxed long, because unboxing any other type
                // throws. 255 is shown as "ff".
                if (_inputType == eNumericInputType.Hex)
                    textbox.Text = Convert.ToString((long)e.Pref.value, 16);
                else
                    textbox.Text = Convert.ToString(e.Pref.value);

                textbox.InputType = _inputType;
                object[] parameters = e.Attributes.parameters;
                if(null != parameters)
                {
                    // {"isReadOnly"} fails the conversion, so no range is set, but the loop below
                    // still deactivates the box.
                    if(1 == parameters.Length)
                    {
                        try
                        {
                            float eh = Convert.ToSingle(parameters[0]);
                            textbox.MinValue = eh;
                            textbox.MaxValue = 16777216;
                        } catch (FormatException) {

                        } catch (OverflowException) {

                        }
                    }
                    else if(2 <= parameters.Length)
                    {
                        // {0, 100, "isReadOnly"} gives a read-only box limited to 0..100.
                        float min = Convert.ToSingle(parameters[0]);
                        float max = Convert.ToSingle(parameters[1]);

                        textbox.MinValue = min;
                        textbox.MaxValue = max;
                    }

                    // Here a "tooltip:" key becomes the tooltip caption, not its description.
                    foreach(object param in parameters)
                    {
                        if(param is string)
                        {
                            if ((string)param == "isReadOnly")
                            {
                                textbox.Deactivated = true;
                            } else if (((string)param).StartsWith("tooltip:")) {
                                textbox.ToolTipLocalisationCaption = ((string)param).Substring("tooltip:".Length);
                            }
                        }
                    }
                }

                textbox.OnTextChanged += SetApply;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pushes a value changed elsewhere into the gadget showing that preference, matched by
        /// reference against the recorded entries. The value must already have the type each case
        /// casts to. Types not listed, or preferences with no recorded gadget, only trigger a
        /// redraw. SetApply is not called, so Apply is not enabled by these updates.
        /// </summary>
        internal void UpdatePreference(Preference _pref, object _value)
        {
            m_window.RequireRender = true;

            // Entries from every cached page are searched, so hidden pages are also kept current.
            var foundPref = m_valueGadgets.FirstOrDefault(s => (s.Pref == _pref));
            if ( foundPref != null)
            {
                ePrefType prefType = _pref.Attributes.GadgetType;

                switch (prefType)
                {
                    case ePrefType.boolean:
                    case ePrefType.Toggle:
                        (foundPref.ValueGadget as CheckBox).Checked = (bool)_value;
                        break;
                    case ePrefType.slider:
                        (foundPref.ValueGadget as Slider).SliderValue = Convert.ToSingle(_value);
                        break;
                    case ePrefType.TextInt:
                    case ePrefType.TextFloat:
                        (foundPref.ValueGadget as NumericTextBox).Text = Convert.ToString(_value);
                        break;
                    case ePrefType.TextHex:
                        (foundPref.ValueGadget as NumericTextBox).Text = Convert.ToString((long)_value, 16);
                        break;
                    case ePrefType.TextDate:
                        (foundPref.ValueGadget as TextBox).Text = Convert.ToString((DateTime)_value);
                        break;
                    case ePrefType.TextString:
                    case ePrefType.TextPath:
                    case ePrefType.TextFileName:
                    case ePrefType.TextEmail:
                    case ePrefType.TextIP:
                    case ePrefType.TextUid:
                    case ePrefType.TextFiltered:
                        // Composite gadgets that are not TextBoxes are skipped, not cast.
                        if (!(foundPref.ValueGadget is TextBox gadget))
                        {
                            break;
                        }

                        gadget.Text = (string)_value;
                        
                        break;
                    case ePrefType.Font:
                        (foundPref.ValueGadget as ComboBox).SelectionListBox.SelectListItems(new List<string>() { (string)_value });
                        break;
                    case ePrefType.colour:
                        (foundPref.ValueGadget as ColourSelectButton).SelectedColour = (Colour)_value;
                        break;
                    case ePrefType.Enum:
                        if (foundPref.ValueGadget is ListBox)
                        {
                            (foundPref.ValueGadget as ListBox).ValueFromString((string)_value);
                        }
                        else if (foundPref.ValueGadget is ComboBox)
                        {
                            (foundPref.ValueGadget as ComboBox).SelectionListBox.SelectListItems(new List<string>() { (string)_value });
                        }
                        break;
                    case ePrefType.ImagePath:
                        (foundPref.ValueGadget as Image).ImagePath = (string)_value;
                        break;
                }
            }
        }

        /// <summary>
        /// Selects the navigation node for a full preference name and then the content node for it.
        /// The name loses its first matching scope prefix, so "machine.General.Sub.x" becomes
        /// "General.Sub.x". The code looks for node "General.Sub" and falls back to "General". If
        /// the option itself is not found, its parent path is tried and the view scrolls to that
        /// node's parent.
        /// </summary>
        internal void ShowSetting( string prefNamespace )
        {
            string _namespace = prefNamespace; // remove "machine" "local" etc

            // The prefix test has no dot, and the character after the prefix is dropped along with
            // it.
            foreach ( string globalnamespace in new[]{"cloud", "local", "machine", "org", "game"} )
            {
                if ( _namespace.StartsWith( globalnamespace ) )
                {
                    _namespace = _namespace.Substring( globalnamespace.Length + 1);
                    break;
                }
            }
            string[] splitNamespace = _namespace.Split('.');

            if (splitNamespace.Length == 0)
                return;

            string nodeName = null;

            // A one-segment namespace looks for the "Settings" child of that category.
            if ( splitNamespace.Length == 1)
            {
                nodeName = string.Format("{0}.{1}", splitNamespace[0], kGeneralSettings);
            }
            else
            {
                nodeName = string.Format("{0}.{1}", splitNamespace[0], splitNamespace[1]);
            }            

            bool bFoundNavTreeSelection = false;
            TreeViewNode node;
            // Selecting the navigation node is what is expected to rebuild m_contentTree before it
            // is searched below.
            if ( m_nodeLookup.TryGetValue( nodeName, out node ))
            {
                m_tree.SelectNode(node, true, true, false);
                bFoundNavTreeSelection = true;
            }
            else if ( m_nodeLookup.TryGetValue( splitNamespace[0], out node ))
            {
                m_tree.SelectNode(node, true, true, false);
                bFoundNavTreeSelection = true;
            }

            if ( !bFoundNavTreeSelection )
                return;

            // select the option in the namespace
            string searchPath = _namespace;
            TreeViewNode parentNode = null;

            // Matches the option name stored in ContentNodeTag, which is the name without its
            // scope segment.
            TreeViewNode contentNode = m_contentTree?.FindNode( _node =>
                                                   {
                                                       ContentNodeTag tag = _node.Tag as ContentNodeTag;
                                                       return tag != null && tag.Namespace == searchPath;
                                                   } );

            if ( contentNode == null ) // pref could be hidden - scroll to how ever much we can find
            {
                // "General.Sub.x" falls back to "General.Sub".
                int lastNamespaceIndex = _namespace.LastIndexOf( '.' );
                if ( lastNamespaceIndex != -1 )
                {
                    searchPath = _namespace.Substring( 0, lastNamespaceIndex );
                    contentNode = m_contentTree?.FindNode( _node =>
                                                         {
                                                             ContentNodeTag tag = _node.Tag as ContentNodeTag;
                                                             return tag != null && tag.Namespace == searchPath;
                                                         } );

                    parentNode = contentNode?.ParentNode;
                }
            }
            
            if ( contentNode != null )
            {
                m_contentTree.SelectNode( contentNode, true, false, false );
                m_contentTree.ScrollToNode( parentNode ?? contentNode );
            }
        }
	
	    /// <summary>
	    /// Hides any namespace containing "DEBUG." (any case) from users who are not internal
	    /// developers.
	    /// </summary>
	    internal bool IsCategoryAllowed(string _namespace)
        {
            if (_namespace.ToUpper().Contains("DEBUG.") &&
                !IDE.CurrentUser.InternalDeveloper)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same DEBUG rule as IsCategoryAllowed. It also hides "Main Options.General.enable" when
        /// source control is unavailable; that name is compared with the scope segment already
        /// removed.
        /// </summary>
        internal bool IsSettingAllowed(string _namespace)
        {            
            if ( _namespace.ToUpper().Contains("DEBUG.")  &&
                !IDE.CurrentUser.InternalDeveloper )
            {
                return false;
            }

            // An exact name match; nested names under it are not affected.
            if ( !SourceControl.IsAvailable() && "Main Options.General.enable" == _namespace)
            {
                return false;
            }

            return true;
        }

	    /// <summary>
	    /// Answers only while the settings window, or a popup focused from it, is active. Starting
	    /// at the selected navigation node, it walks up through parents and returns the help tag of
	    /// the first node whose path has one. For example, with "Platform Settings" mapped,
	    /// selecting "Platform Settings.X" returns that tag. It returns null otherwise.
	    /// </summary>
	    internal string GetHelpTag()
        {
			if (m_window != null)
            {
                GUIBase activeWindow = m_WindowManager.ActiveWindow;
                
                // A popup counts when its focus parent sits inside this window, so open dropdowns
                // do not break help lookup.
                if ( activeWindow == m_window || (activeWindow is PopupWindow && activeWindow.FocusParent != null && activeWindow.FocusParent.GetParentWindow() == m_window ) )
				{
                    if ( PrefsHelpTags != null && m_selectedNode != null )
                    {
                        if ( m_helpTagLookup == null )
                        {
                            m_helpTagLookup = new Dictionary<string, string>();
                            // The dictionary is built once. A later change to PrefsHelpTags is not
                            // seen, and a repeated namespace keeps its last tag.
                            for ( int i = 0; i < PrefsHelpTags.Length; i += 2 ) 
                            {
                                if ( i < PrefsHelpTags.Length-1)
                                {
                                    string nameSpace = PrefsHelpTags[i];
                                    string helpTag = PrefsHelpTags[i + 1];

                                    m_helpTagLookup[nameSpace] = helpTag;
                                }
                            }

                        }

                        // Nodes missing from m_prefFromNodeLookup are passed over, and the walk
                        // goes on to their parents.
                        TreeViewNode currentTreeNode = m_selectedNode;
                        while (currentTreeNode != null )
                        {
                            string prefKey;
                            if ( m_prefFromNodeLookup.TryGetValue( currentTreeNode, out prefKey ) )
                            {
                                Console.WriteLine("prefKey= {0}", prefKey );

                                string helpTag;
                                if ( m_helpTagLookup.TryGetValue( prefKey, out helpTag ))
                                {
                                    return helpTag;
                                }
                            }
                            currentTreeNode = currentTreeNode.ParentNode;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Links a preference and its attributes to the gadget whose value is saved for it. For
        /// composite settings this gadget is the whole factory gadget.
        /// </summary>
        internal class SettingsEntry
        {
            public Preference Pref;
            public GUIBase ValueGadget;
            public Prefs Attributes;

            public SettingsEntry(Preference _pref, Prefs _attr, GUIBase _gadget)
            {
                Pref = _pref;
                ValueGadget = _gadget;
                Attributes = _attr;
            }
        }

        /// <summary>
        /// Configures the value gadget inside its layout container. Returning false makes
        /// CreateSettingsGadget throw for that preference.
        /// </summary>
        private delegate bool PrefGadgetSetup( SettingsEntry _entry, GUIBase _containerGadget );
    }
}
