/*
 * Shows a popup listing each declared sequence event with a text box naming the script function
 * bound to it, and acts as the code-completion provider for those boxes. Each row checks its text
 * against the completion list; a valid or empty name is written into the sequence's
 * eventToFunction map, and anything else turns the row red. The create button generates stub
 * functions for every event, after a confirm dialog if any row already has a name, and then
 * creates a new events script or appends to the existing one. Most UI and model updates are
 * deferred to WindowManager.OnPostLayout so they run after the async lookups finish.
 */
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.Utils;
using SolbeTec.FileAPI;
using FendaRen;
using static SolbeTec.Resources.ExtensionsForGMProject;
namespace Alice.Modules.Sequence
{
    /// <summary>
    /// Rows are tracked by event id in m_gadgets, and m_selected holds the text box that code
    /// completion reads from and writes into.
    /// </summary>
    public class EventsWindow : PopupWindow, ICodeCompletionProvider
    {
        private SequenceEditorModule m_sequenceEditor = null;
        private GUIBase m_panel = null;
        private ListBox m_listBox = null;
        private Colour m_firstTextColour = null;
        private ConfirmDialog m_dialog;
        /// <summary>
        /// True while the overwrite confirmation is showing; CanClose refuses to close the window
        /// until the dialog's callback clears it.
        /// </summary>
        private bool m_confirmDialogOpen;
        
        /// <summary>
        /// Seeded from a new Guid's hash, so hash values differ from run to run; only used for the
        /// DnD stub hash.
        /// </summary>
        private static readonly Random m_rand = new Random(Guid.NewGuid().GetHashCode());

        private IWindowInterface WindowInterface => m_sequenceEditor.Ide.WindowManager;

        /// <summary>
        /// With no point given the window opens at the mouse position, otherwise at the point
        /// supplied.
        /// </summary>
        public static void ShowWindow(SequenceEditorModule _module, point _activateAt = null )
        {
            var eventWindow = new EventsWindow(_module);

            if (_activateAt == null )
            {
                eventWindow.ActivateAtMouse();
            }
            else
            {
                eventWindow.ActivateAt(_activateAt);
            }
        }
        
        private Dictionary<int, GUIBase> m_gadgets = new Dictionary<int, GUIBase>();


        private List<GUIBase> m_selected = new List<GUIBase>();

        public EventsWindow(SequenceEditorModule _module)
        {
            DestroyOnClose = true;
            CloseOnFocusLost = false;
            // CanClose is subscribed here and removed in Destroy, so the handler lives exactly as
            // long as the window.
            TestCanClose += CanClose;
            Init(_module);
            WindowFlags &= ~eWindowFlags.MinimizeButton;
        }

        public override void Destroy()
        {
            TestCanClose -= CanClose;
            base.Destroy();
        }
        /// <summary>
        /// Vetoes closing while the confirm dialog is open or while any row's code-completion popup
        /// is active, so closing the window cannot leave those popups without an owner.
        /// </summary>
        public bool CanClose()
        {
            if (m_confirmDialogOpen)
            {
                return false;
            }

            foreach (var gadget in m_gadgets)
            {
                TextBox funcTxtBox = gadget.Value.FindGadget<TextBox>("function_name_textbox");
                if (funcTxtBox != null)
                {
                    if (funcTxtBox.CodeCompletionWin.Active)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        

        /// <summary>
        /// Builds the borderless frame from the stored layout, adds a title icon if the frame has
        /// an icon cell, then fills the client panel with the event list.
        /// </summary>
        private void Init(SequenceEditorModule _module)
        {
            m_sequenceEditor = _module;
            StyleName = "seq_drop_shadow";
            m_clientStyle = "seq_borderless_client_panel";
            LocaliseTitle = "Sequences_Events";

            XmlElement doc = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("SeqBorderlessWindowFrame"));
            AddLayout(doc);
            OnLayoutCreated.Throw();

            GUIBase iconCell = FindGadget("icon_cell");
            if (iconCell != null)
            {
                Image title_icon = new Image();
                title_icon.StyleName = "dopesheet_events_icon";
                iconCell.AddChildGadget(title_icon);
            }
        
            CreatePanelLayout();
        }

        private void CreatePanelLayout()
        {
            string panelId = "SeqEventListPanel";
            // Only the first gadget of the created layout is used as the panel.
            GUIBase panel = WindowInterface.CreateLayout(panelId)[0] as GUIBase;
            m_panel = panel;
            ClientPanel.AddChildGadget(panel);
            panel.FindGadget<Button>("create_button").OnButtonClick.DoEveryTime( OnCreateButtonClicked);
            
            StyleName = "seq_events_window_list";
            m_listBox = panel.FindGadget<ListBox>("list_box");

            // If the layout has no list_box, no rows are added, m_gadgets stays empty, and the
            // create button then generates a file with only the header.
            if (m_listBox != null)
            {
                m_listBox.DisableHighlightRendering = true;
                foreach(var gadget in EventsGadgetDeclaration.EventGadgets)
                {
                    AddEventGadget( gadget );
                }
            }
        }


        /// <summary>
        /// Builds one list row for an event: sets icon and label, restores any saved function name,
        /// and wires input, selection, go-to, delete and text-change handlers before running a
        /// first validation.
        /// </summary>
        private GUIBase AddEventGadget(EventsGadgetDeclaration.EventGadget _gadgetDef)
        {
            List<IGadget> components = WindowInterface.CreateLayout("EventEntry_Archetype");
            GUIBase panel = components[0] as GUIBase;
            panel.HandleMouseEvents = false;
            Image eventIconImage = panel.FindGadget<Image>("event_icon");
            Label eventNameLabel = panel.FindGadget<Label>("event_label");

            //set icon
            if (_gadgetDef.m_icon != null)
            {
                eventIconImage.ImagePath = _gadgetDef.m_icon;
            }

            //set event name
            eventNameLabel.LocalisationCaption = _gadgetDef.m_displayName;

            //add to event window list box
            m_listBox.AddListItem(panel, -1);
            // The row is registered under its event id; later loops map that key back to the event
            // name and to eventToFunction.
            m_gadgets.Add(_gadgetDef.m_event, panel);
            
            //get go to function button reference so that we can change its icon based on what is in the function text box
            Button gotoButton = panel.FindGadget<Button>("goToDefButton", true);
            
            //get red error indicator reference
            Image errorIndicator = panel.FindGadget<Image>("red_error_indicator");
            if( errorIndicator != null )
            {
                // The error indicator starts hidden; OnFunctionTextBoxTextUpdate shows it again
                // when the name fails validation.
                errorIndicator.AllowRender = false;
            }

            //set up autocompletion function box
            FunctionTextBox functionTextBox = panel.FindGadget<FunctionTextBox>("function_name_textbox");
            if (functionTextBox != null)
            {
                // Restores a name already saved for this event so the row reflects the sequence's
                // current binding.
                if (m_sequenceEditor.Sequence.eventToFunction.TryGetValue(_gadgetDef.m_event, out var func))
                { 
                    functionTextBox.Text = func;
                }
            }
            functionTextBox.OnInputComplete.DoEveryTime( async _value =>
            {
                await OnFunctionTextBoxTextUpdate( functionTextBox, errorIndicator, gotoButton, _gadgetDef, _value );
            } );

            // Clearing first means that after the click this box is the only entry in m_selected,
            // which is what GetCandidateWord and InsertCodeCompletion read.
            functionTextBox.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
            {
                ClearSelected();
                
                if( m_selected.Contains( functionTextBox ))
                {
                    SelectItem( functionTextBox, false );
                }
                else
                {
                    SelectItem( functionTextBox, true );
                }
            });
            
            // Parentheses cannot be typed, so the box holds a bare name such as "Seq_Create"
            // rather than a call.
            functionTextBox.InvalidChars = "()";

            gotoButton.OnButtonClick.DoEveryTime( () =>
            {
                OnGoToButtonClicked( panel, functionTextBox, errorIndicator, gotoButton, _gadgetDef );
            });
            
            Button deleteFuncButton = functionTextBox.FindGadget<Button>("function_delete");
            if (deleteFuncButton != null)
            {
                // Clearing the box runs the same update as typed input; an empty value counts as
                // valid, so the event's map entry becomes "".
                deleteFuncButton.OnButtonClick.DoEveryTime(async () =>
                {
                    functionTextBox.Text = "";
                    await OnFunctionTextBoxTextUpdate(functionTextBox, errorIndicator, gotoButton, _gadgetDef,
                        functionTextBox.Text);
                });
            }

            // The delete button is only drawn while the box has text.
            functionTextBox.OnTextChanged.DoEveryTime((_value =>
            {
                if (_value.Length == 0)
                {
                    deleteFuncButton.AllowRender = false;
                }
                else
                {
                    deleteFuncButton.AllowRender = true;
                }
            }));

            // Completion and highlighting use "js" for ECMA projects and "gml" otherwise.
            var language = ProjectManager.Current.isEcma ? "js" : "gml";

            functionTextBox.EnableCodeCompletion(true, language, this, "tag_editor_codecomp_style", false );
            functionTextBox.SetCodeLanguage( language );
            // The colour of the first row's text box is kept as the normal colour, restored
            // whenever a name stops being invalid.
            if (m_firstTextColour == null)
            {
                m_firstTextColour = functionTextBox.TextColour;
            }

            // Runs one validation straight away so a restored name that no longer resolves shows
            // red as soon as the window opens.
            OnFunctionTextBoxTextUpdate(functionTextBox, errorIndicator, gotoButton, _gadgetDef, functionTextBox.Text);
            
            return panel;
        }

        /// <summary>
        /// Checks for an exact match in the completion list, then applies the result after layout.
        /// Only a valid or empty value is stored for the event; an invalid value leaves the
        /// previous stored name untouched.
        /// </summary>
        private async Task OnFunctionTextBoxTextUpdate(FunctionTextBox _textBox, Image _errorIndicator, Button _gotoButton, EventsGadgetDeclaration.EventGadget _gadgetDef, string _value )
        {
            bool isFunctionValid = await IsValidFunctionName(_value, true);
            WindowManager.OnPostLayout.DoOnce(()=>
            {
                if( isFunctionValid || _value.Length == 0 )
                {
                    _textBox.TextColour = m_firstTextColour;
                    _errorIndicator.AllowRender = false;

                    //we don't wish the icon colours to match the text box text colour so that they can work independently
                    _gotoButton.FontIcon = new IconTTF("dope_sheet_icon_font", "ds_code_terminal");
                    _gotoButton.IconColour = m_firstTextColour;

                    int eventId = _gadgetDef.m_event;
                    var dict = m_sequenceEditor.Sequence.eventToFunction;
                    // The dictionary is changed in place and then assigned back through the
                    // eventToFunction property.
                    dict[eventId] = _value;
                    m_sequenceEditor.Sequence.eventToFunction = dict;
                }
                else
                {
                    _textBox.TextColour = Colour.Red;
                    _errorIndicator.AllowRender = true;

                    //ditto comment from clause above
                    _gotoButton.FontIcon = new IconTTF("dope_sheet_icon_font", "ds_exclamation_mark");
                    _gotoButton.IconColour = Colour.Red;
                }
            } );
        }

        /// <summary>
        /// Only the panel is used: it looks up the row's function text box again and shows resource
        /// help for its current text.
        /// </summary>
        private void OnGoToButtonClicked(GUIBase panel, FunctionTextBox _textBox, Image _errorIndicator, Button _gotoButton, EventsGadgetDeclaration.EventGadget _gadgetDef)
        {
            //Shows the resource help for the function named in the text box.
            FunctionTextBox functionTextBox = panel.FindGadget<FunctionTextBox>("function_name_textbox");

            if (functionTextBox != null)
            {
                functionTextBox.ShowResourceHelp(functionTextBox.Text);
            }
        }
        
        private void SelectItem(GUIBase g, bool select)
        {
            if( select )
            {
                m_selected.Add( g );
            }
            else
            {
                m_selected.Remove(g);
            }
        }
        /// <summary>
        /// Removes entries from the end one at a time until the list is empty.
        /// </summary>
        private void ClearSelected()
        {
            while( m_selected.Count > 0 )
            {
                SelectItem(m_selected.Last(), false);
            }
        }

        /// <summary>
        /// If every row is empty the stubs are generated straight away. Otherwise the non-empty
        /// names are listed in a confirm dialog, and stubs are only generated if the user answers
        /// Yes.
        /// </summary>
        private void OnCreateButtonClicked()
        {
            //if any of the functions gadgets is not empty
            //prompt user to confirm if they want to clobber them
            string[] AutoGenFunctions;
            if (!m_gadgets.Any(gadget =>
            {
                var tb = gadget.Value?.FindGadget<TextBox>("function_name_textbox");
                if (tb == null)
                {
                 return false;   
                }

                return tb.Text?.Length > 0;
            }))
            {
                //if there isn't, then don't ask
                CreateNewFunctionStubs();
                AutoGenFunctions = null;
            }
            else
            {
                // Any earlier confirm dialog is closed first so at most one is showing.
                m_dialog?.Close();

                AutoGenFunctions = m_gadgets.Select(gadget =>
                {
                    var functionTextBox = gadget.Value?.FindGadget<FunctionTextBox>("function_name_textbox");
                    return functionTextBox?.Text;
                }).Where(functionTextBoxText => !string.IsNullOrEmpty(functionTextBoxText)).ToArray();

                // The names go into the message one per line, for example three filled rows give
                // three lines.
                var messageStr = string.Join("\n", AutoGenFunctions);

                //if so, ask for confirmation
                m_confirmDialogOpen = true;
                m_dialog = ConfirmDialog.ShowDialog("CreateNewFunctionsCancelDialog", async _result =>
                {
                    // Focus returns to this window whatever the answer, before the flag and dialog
                    // reference are cleared.
                    WindowInterface.SetFocus(this, true, false, false);
                    
                    if (_result == ConfirmDialog.eResult.Yes)
                    {
                        await CreateNewFunctionStubs();
                    }

                    m_confirmDialogOpen = false;
                    m_dialog = null;
                },
                "SeqEvents_FuncOverrideMessage",
                "SeqEvents_FuncOverrideTitle",
                null,
                true,
                -1,
                new[] {messageStr},
                true,
                null);
                {
                    // The dialog grows by 13 scaled pixels per listed name; at a conversion factor
                    // of 1 with three names it grows by 39 pixels.
                    float offset = 13f * DPIPixelToScreenConversion;
                    float height = m_dialog.Height.ToPixels(this);
                    height += offset * AutoGenFunctions.Length;
                    m_dialog.Height = new GUIMeasurement(height, eGUIMeasurementMode.Pixel);
                }
            }
        }

        /// <summary>
        /// DnD mode follows the existing stub script when there is one, otherwise the project
        /// setting. The generated text then either creates a new script or is appended, after
        /// layout.
        /// </summary>
        private async Task CreateNewFunctionStubs()
        {
            bool isDnD = ProjectInfo.isDnD;
            if( m_sequenceEditor.Sequence.eventStubScript != null )
            {
                isDnD = m_sequenceEditor.Sequence.eventStubScript.isDnD;
            }
            //note: this doesn't write the event scripts,
            //simply writes a list of function stubs.

            var fileContents = await GenerateStubFileContents(isDnD);
            
            //see if the sequence has a workspace script reference
            //if it doesn't, then create it
            //otherwise append our data to it

            bool stubAdded = !string.IsNullOrWhiteSpace(fileContents);
            // Whitespace-only contents add nothing, so neither branch runs.
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                if (stubAdded && m_sequenceEditor.Sequence.eventStubScript == null)
                {
                    CreateNewScriptResource(fileContents);
                }
                else if (stubAdded && m_sequenceEditor.Sequence.eventStubScript != null)
                {
                    AppendToExistingScript(fileContents);
                }
            });
        }

        /// <summary>
        /// Builds one stub per row, separated by blank lines, and queues each row's text box and
        /// map entry to be set to the new name after layout. The header comment is only written
        /// when no stub script exists yet, so appended text does not repeat it.
        /// </summary>
        private async Task<string> GenerateStubFileContents(bool isDnd)
        {
            //generate our resource text string
            string fileContents = "";
            if (m_sequenceEditor.Sequence.eventStubScript == null)
            {
                fileContents = "// Auto-generated stubs for each available event.";
            }
            
            foreach (var functionGadget in m_gadgets)
            {
                var functionTextBox = functionGadget.Value?.FindGadget<TextBox>("function_name_textbox");

                fileContents += System.Environment.NewLine;
                fileContents += System.Environment.NewLine;

                // The row's event id indexes SequenceEventConstants.EventNames to get the name
                // used in the function name.
                var eventName = SequenceEventConstants.EventNames[functionGadget.Key];

                EventsGadgetDeclaration.EventFunctionStubTemplate template =
                    new EventsGadgetDeclaration.EventFunctionStubTemplate(eventName,
                        m_sequenceEditor.Sequence.name);

                // Rows are processed one after another, but each uniqueness check only sees
                // symbols already defined, not names generated earlier in this loop.
                string funcName = await template.GetFunctionName();
                if (isDnd)
                {
                    MacroExpansion dndDef = new MacroExpansion();
                   
                    dndDef.add("funcName", funcName);
                    // Formats the random value as eight uppercase hex digits; Next() is never
                    // negative, so 255 becomes "000000FF".
                    dndDef.add("hash", string.Format("{0:X8}", m_rand.Next()));
                    
                    string dndTemplate = Language.GetString("GMScript_DnDFuncDecl");
                    // The localised DnD declaration template has its funcName and hash entries
                    // filled in by the macro expansion.
                    string dndResolved = dndDef.expand(dndTemplate);
                    fileContents += dndResolved;
                }
                else
                {
                    fileContents += await template.GetFunctionStub();
                }

                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    functionTextBox.Text = funcName;
                    m_sequenceEditor.Sequence.eventToFunction[functionGadget.Key] = funcName;
                });
            }

            return fileContents;
        }

        /// <summary>
        /// Creates a uniquely named script resource from the sequence name plus "_Events". Its file
        /// is only written once the project save succeeds, and the stub script reference is set at
        /// the same point.
        /// </summary>
        private void CreateNewScriptResource(string _fileContents)
        {
            //Create new script object, write to disk
            string newResourceName = m_sequenceEditor.Sequence.name;
            newResourceName += "_";
            newResourceName += "Events";

            string uniqueName = ProjectManager.Current.MakeUniqueResourceName(newResourceName, typeof(GMScript));
            GMScript scriptResource = ResourcesHelper.CreateNewResource(typeof(GMScript), uniqueName, null, true) as GMScript;
            // DoOnce means this handler runs for the next save only; if that save fails the
            // contents are never written and eventStubScript stays null.
            IDE.OnProjectSaved.DoOnce( (_success, _serialiseException) =>
            {
                if (_success)
                {
                    Command.execute("select_resource_node", scriptResource, true);
                    GMProject project = scriptResource.project;
                    // The watcher is told to ignore this resource while its file is written, and
                    // told to stop ignoring it right after.
                    project.Watcher.IgnoreResource(scriptResource);
                    
                    string fullPath = scriptResource.GetFullScriptPath() as string;

                    var action = new SourceControlAction("SourceControlAction:SaveModel");
                    action.AddNewTextFile(fullPath, _fileContents);
                    action.End();

                    project.Watcher.UnignoreResource(scriptResource);
                    
                    ResourcesHelper.OpenResourceEditor(scriptResource);
                    // From here on the create button appends to this script instead of making
                    // another one.
                    m_sequenceEditor.Sequence.eventStubScript = scriptResource;

                    DocumentHelper.UpdateDocument(fullPath, _fileContents);
                }
            } );
        }

        private void AppendToExistingScript(string _fileContents)
        {
            CodePublisher2.Driver.AppendToExistingScript(m_sequenceEditor.Sequence.eventStubScript, _fileContents);
        }

        /// <summary>
        /// With _matchWholeName a candidate is valid only if some completion name equals it exactly
        /// and case-sensitively; otherwise any name starting with it is enough, so an empty
        /// candidate matches whenever the list is not empty.
        /// </summary>
        private async Task<bool> IsValidFunctionName(string _candidate, bool _matchWholeName = false)
        {
            var completions =
                await GetCodeCompletionList(_candidate);

            foreach (var c in completions)
            {
                if (_matchWholeName)
                {
                    if (c.Name.Equals(_candidate))
                    {
                        return true;
                    }
                    continue;
                }
              
                if (c.Name.StartsWith(_candidate))
                {
                    return true;
                }
            }
            return false;
        }

       
        /// <summary>
        /// Filters by a case-insensitive prefix, so typing "seq" still offers "Seq_Create". The
        /// results reach the caller only through the callback.
        /// </summary>
        public async void RequestCodeCompletion(string _candidate, CompletionResultsCB _callback)
        {
            var completions =
                await GetCodeCompletionList(_candidate);
            
            List<CodeCompItem> filtered = new List<CodeCompItem>();
            foreach (var compItem in completions)
            {
                if (compItem.Name.StartsWith(_candidate, StringComparison.OrdinalIgnoreCase) )
                {
                    filtered.Add(compItem);
                }
            }
            
            _callback( filtered );
        }

        /// <summary>
        /// The candidate is the trimmed text of the first selected function box, or "" when nothing
        /// is selected; the position and context arguments are left as passed.
        /// </summary>
        public string GetCandidateWord(DocumentView _view, ref int _startPos, ref int _endPos, ref string context)
        {
            //Using the name of the function under contention in the first position
            if (m_selected.Count > 0)
            {
                return ((m_selected[0] as FunctionTextBox)?.Text ?? "").Trim();
            }

            return "";
        }

        public int MinCandidateLength => 1;

        // Grace period between last ctrl-space lookup and code-completion window first popping up (pressing
        // double ctrl-space or ctrl-q means that we should wait a reasonable time to request the completion list
        // because the list will update as you type.

        public int PresentationDelay => 50;

        /// <summary>
        /// Replaces the whole box text with the chosen name and moves the cursor to the end;
        /// nothing happens if no function box is selected.
        /// </summary>
        public void InsertCodeCompletion(CodeCompItem _selected)
        {
             if (m_selected.Count > 0)
             {
                FunctionTextBox functionTextBox = m_selected[0] as FunctionTextBox;
                 if (functionTextBox != null)
                 {
                     functionTextBox.Text = _selected.Name;
                     functionTextBox.SetTextCursorToEnd();
                 }
             }
        }

        /// <summary>
        /// Validation and the completion popup both read the same list from CodePublisher2.Driver.
        /// </summary>
        private Task<IReadOnlyList<CodeCompItem>> GetCodeCompletionList(string candidate) => CodePublisher2.Driver.GetCodeCompletionList(candidate);
    }
}
