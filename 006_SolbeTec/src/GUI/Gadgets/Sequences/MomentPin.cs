/*
 * A dope-sheet timeline pin that shows a moment keyframe's event names as its label and opens a
 * popup to edit them when double-clicked. Text typed in the popup is checked asynchronously
 * against code-completion results from CodePublisher2.Driver, and every UI change made after an
 * await is deferred to WindowManager.OnPostLayout. A create-new button builds a function stub. It
 * either appends the stub to the sequence's event stub script or, when there is none, creates a
 * new script resource once the project saves, and then puts the function name into the moment. The
 * pin also acts as the text box's code-completion provider. OnUpdated fires when the popup begins
 * closing (unless m_bIgnoreClose is set) and after a new stub script is written, and OnDeleted
 * fires from the delete button.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using Graphics;

using System.Threading.Tasks;
using FendaRen;

namespace SolbeTec.GUI.Gadgets.Sequences
{
  public class MomentPin : DopeSheetTimelinePin, ICodeCompletionProvider
	{
		public MomentPin( IWindowInterface _win, GMSequence _sequenceRef )
		{
			WindowInterface = _win;
			ClampToRangeMin = false;
			ClampToRangeMax = false;
			ClampToEnd = true;
			StyleName = "dope_sheet_moment_pin";
			// A double-click anywhere on the pin opens, or refocuses, the edit popup.
			OnMouseLeftDoubleClick.DoEveryTime(LeftDoubleClick);
			LabelText = string.Empty;
			Sequence = _sequenceRef;
			MaxWidth = GUIMeasurement.DpiPixels( 70 );
			PinGraphicWidth = 26; // Enough room for icon + tiny bit of padding either side
		}

		// ---

		public MomentsEventKeyframe Moment
		{
			get => m_moment;
			// Assigning a different keyframe rebuilds the label by joining its events with ", ".
			// For example, events ["a","b"] give "a, b", and null Events give an empty label.
			// Assigning the same instance returns early, so no property change is raised.
			set {
				if ( m_moment == value ) return;
				m_moment = value;
				ToolTipLocalisationCaption = null; // HACK This gets set to a localisation string in DopeSheetMomentsTrack by default (still need to clear to make the LabelText show)
				var buf = string.Empty;
				if ( m_moment.Events != null )
				{
					for ( var i = 0; i < m_moment.Events.Count; ++i )
					{
						if ( i > 0 )
							buf += ", ";
						buf += m_moment.Events[i];
					}
				}
				OnPropertyChanged( "Moment" );
				LabelText = buf;
			}
		}

		// ---

		private void DeleteMoment()
		{
			// Listeners are expected to remove the pin; with none, the delete button does nothing.
			if ( OnDeleted.HasListeners )
				OnDeleted.Throw(this);
		}

		// ---

		private static readonly Random m_rand = new(Guid.NewGuid().GetHashCode());

		// ---

		private IWindowInterface WindowInterface { get; }

		/// <summary>
		/// Non-null only while a popup built by BeginEdit exists. The OnDestroyed handler clears
		/// it, and so do the layout-failure paths, so the next BeginEdit builds a fresh popup.
		/// </summary>
		private Window m_dialog	= null;
		private MomentsEventKeyframe m_moment = null;

		public WeakEventStruct<DeleteMomentPin> OnDeleted = new();
		public WeakEventStruct<DeleteMomentPin> OnUpdated = new();

		private Colour m_firstTextColour;

		private readonly GMSequence Sequence;
		private FunctionTextBox m_functionTextBox;
		private Button m_okayButton;
		private Image m_errorIndicator;
		private Button m_gotoButton;
		/// <summary>
		/// While true, closing the popup does not raise OnUpdated. Stub creation sets it around its
		/// own dialogs and the script write.
		/// </summary>
		private bool m_bIgnoreClose = false;
		private NumericTextBox m_frameLabel;

		// ---

		private void LeftDoubleClick( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			BeginEdit();
		}

		// ---

		public void BeginEdit()
		{
			// A second double-click focuses the popup that is already open rather than building
			// another.
			if ( m_dialog != null )
			{
				WindowInterface.SetFocus(m_dialog);
				return;
			}

			IList<IGadget> layout = WindowInterface.CreateLayout("EventMomentPopup");

			// The layout must yield exactly one root gadget, and that gadget must be a Window.
			if (layout == null || layout.Count != 1)
			{
				YYDebug.MissingLayout("EventMomentPopup", "BeginEdit", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceDopeSheet\\MomentPin.cs", 148);
				return;
			}

			m_dialog = layout[0] as Window;
			if (m_dialog == null)
			{
				YYDebug.MissingLayout("EventMomentPopup", "BeginEdit", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceDopeSheet\\MomentPin.cs", 155);
				return;
			}

			GUIBase iconHolder = m_dialog.FindGadget("icon_cell");
			if (iconHolder != null)
			{
				Image img = new();
				img.StyleName = "dopesheet_moments_icon";
				iconHolder.AddChildGadget(img);
			}

			m_okayButton = m_dialog.FindGadget<Button>("btn_ok");
			m_functionTextBox = m_dialog.FindGadget<FunctionTextBox>("textbox_events");
			if (m_okayButton == null || m_functionTextBox == null)
			{
				// Clearing the reference stops later calls from treating this half-built popup as
				// open.
				m_dialog = null;
				YYDebug.MissingLayout("EventMomentPopup", "BeginEdit", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceDopeSheet\\MomentPin.cs", 172);
				return;
			}

			m_errorIndicator = m_dialog.FindGadget<Image>( "red_error_indicator" );
			if ( m_errorIndicator == null )
			{
				m_dialog = null;
				YYDebug.MissingLayout("EventMomentPopup", "BeginEdit", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceDopeSheet\\MomentPin.cs", 180);
				return;
			}
			m_errorIndicator.AllowRender = false;

			m_frameLabel = m_dialog.FindGadget<NumericTextBox>( "frame_label" );
			// Frame or time edits are applied to the pin's Key only when input completes, not on
			// every keystroke.
			m_frameLabel.OnInputComplete.DoEveryTime(_value => ApplyFrameValue(m_frameLabel));

			// Completion and highlighting use "js" for projects where isEcma is set, and "gml"
			// otherwise.
			string codeCompleteLang = "gml";
			if (ProjectManager.Current.isEcma) { codeCompleteLang = "js"; }

			m_functionTextBox.EnableCodeCompletion(true, codeCompleteLang,this, "tag_editor_codecomp_style", false);
			m_functionTextBox.SetCodeLanguage(codeCompleteLang);

			// Parentheses are rejected so that entries stay bare function names.
			m_functionTextBox.InvalidChars = "()";

			// Each completed input is revalidated with a whole-name match, which recolours the
			// box, the OK button and the goto icon.
			m_functionTextBox.OnInputComplete.DoEveryTime( async _value => {
				await OnFunctionTextBoxTextUpdate(m_functionTextBox,_value);
			} );
			// The colour is captured on the first open only and is restored whenever the text
			// becomes valid again.
			if ( m_firstTextColour == null )
				m_firstTextColour = m_functionTextBox.TextColour; // NOTE This does not update when a localisation occurs (for better or worse) 

			// This holds the events text shown at open. OK compares against it to decide whether
			// the moment changed, and it stays empty when Events is null.
			string first = string.Empty;

			if ( Moment.Events != null )
			{
				for ( var i = 0; i < Moment.Events.Count; ++i )
				{
					if ( i > 0 )
						first += ", ";
					first += Moment.Events[i];
				}
				m_functionTextBox.Text = first;
			}

			m_dialog.OnFocus.DoEveryTime(OnDialogFocusChanged);
			// On destruction the focus handler is unhooked and m_dialog is cleared, so a new popup
			// can be built later.
			m_dialog.OnDestroyed.DoEveryTime( _gadget =>
			{
				m_dialog.OnFocus.Remove(OnDialogFocusChanged);
				m_dialog = null;
			} );
			m_dialog.OnCloseBegin.DoEveryTime( () =>
			{
				if ( !m_bIgnoreClose )
					OnUpdated.Throw(this);
			} );

			// OK uses prefix matching, so "foo" passes if any completion starts with "foo". The
			// live check uses whole-name matching instead. The whole comma-separated text is
			// passed as a single candidate.
			m_okayButton.OnButtonClick.DoEveryTime(async () =>
			{
				var isValidFunctionName = await IsValidFunctionName(m_functionTextBox.Text);
				
				WindowManager.OnPostLayout.DoOnce(() =>
				{
					if ( isValidFunctionName )
					{
						// Changed it?
						if (m_functionTextBox.Text != first)
						{
							m_functionTextBox.TextColour = m_firstTextColour; // Reset the "invalid" colour
							// Update event
							MomentsEventKeyframe newMomentEvent = new();
							newMomentEvent.Events = new ResourceList<string>();
							// Text "a, b" becomes ["a","b"]; spaces next to commas are trimmed.
							if (!string.IsNullOrEmpty(m_functionTextBox.Text))
								newMomentEvent.Events.AddRange(m_functionTextBox.Text.Split(',', StringSplitOptions.TrimEntries));
							if ( newMomentEvent.Events.Count > 0 || Moment.Events != null ) // Don't allow setting to empty event list if it was null before setting
								Moment = newMomentEvent;                               // Note: Many functions appear to rely on null events
						}
						// The popup stays open while the completion list is showing, so the Enter
						// key can pick a suggestion first.
						if (!m_functionTextBox.CodeCompletionWin.Active)
							m_dialog.Close();
					}
					else
					{
						// Flag it as invalid
						if ( m_functionTextBox.Text.Length > 0 && !isValidFunctionName )
						{
							// Nonempty text with no matching completion is marked red and the
							// error icon is shown.
							m_functionTextBox.TextColour = Colour.Red;
							m_okayButton.Deactivated = false;
							m_errorIndicator.AllowRender = true;
							m_gotoButton.FontIcon = new IconTTF( "dope_sheet_icon_font", "ds_exclamation_mark" );
							m_gotoButton.IconColour = Colour.Red;
						}
						// Close the dialogue and set to empty if nothing has been entered
						else if (m_functionTextBox.Text.Length == 0)
						{
							m_dialog.Close();
						}
					}
				});
			} );

			// The goto button is looked up after the OK handler is registered; that handler reads
			// m_gotoButton only when it runs.
			m_gotoButton = m_dialog.FindGadget<Button>( "goto_button" );
			if ( m_gotoButton != null )
			{
				m_gotoButton.OnButtonClick.DoEveryTime(OnGoToButtonClicked);
			}

			Button button = m_dialog.FindGadget<Button>( "create_new_button" );
			if ( button != null )
			{
				button.OnButtonClick.DoEveryTime(OnStubButtonClicked);
			}

			Button m_delButton = m_dialog.FindGadget<Button>( "delete_button" );
			if ( m_delButton != null )
			{
				m_delButton.OnButtonClick.DoEveryTime(DeleteMoment);
			}

			SetKeyLabels();
			// Pre-filled text is validated straight away, so existing events that no longer
			// resolve show as invalid on opening.
			OnFunctionTextBoxTextUpdate(m_functionTextBox, m_functionTextBox.Text);
			
			// Center the dialog on this gadget
			m_dialog.Top = GUIMeasurement.NativePixels(AbsoluteContentRect.y - (m_dialog.Height.ToPixels(this) * 1.25f));
			m_dialog.Left = GUIMeasurement.NativePixels(AbsoluteContentRect.x - (m_dialog.Width.ToPixels(this) * 0.5f));

			WindowInterface.AddWindow(m_dialog);

			WindowInterface.SetFocus(m_functionTextBox);
		}

		/// <summary>
		/// Converts the typed value back into the pin's Key. Frames are clamped to [0, length].
		/// Seconds are clamped to [0, length/playbackSpeed] and then scaled to frames. For example,
		/// with length 60 and speed 30, typing 3 seconds clamps to 2, rewrites the box to 2, and
		/// sets Key to 60. Any other unit leaves Key unchanged.
		/// </summary>
		private void ApplyFrameValue( NumericTextBox _textbox )
		{
			var newValue = _textbox.Value;
			if ( Sequence.timeUnits == eSequenceTimeUnits.Frames )
			{
				var frameValue = MathHelper.Clamp(newValue, 0, Sequence.length);
				if ( newValue != frameValue )
					_textbox.Value = frameValue;
				Key = frameValue;
			}
			else if ( Sequence.timeUnits == eSequenceTimeUnits.Seconds )
			{
				var maxTime = Sequence.length / Sequence.playbackSpeed;
				var time = MathHelper.Clamp(newValue, 0, maxTime);
				if ( time != newValue )
					_textbox.Value = time;
				Key = time * Sequence.playbackSpeed;
			}
		}

		private void OnDialogFocusChanged( bool _focus )
		{
			if ( !_focus )
			{
				// Losing focus to the completion list must not close the popup, or a suggestion
				// could not be clicked.
				if ( m_functionTextBox?.CodeCompletionWin?.Active != true )
					m_dialog?.Close();
			}
		}

		/// <summary>
		/// This is the inverse of ApplyFrameValue: seconds mode shows Key/playbackSpeed as a double
		/// and hides the description label, and frames mode shows Key as an integer.
		/// </summary>
		private void SetKeyLabels()
		{
			var label = m_dialog.FindGadget<Label>("desc_label");
			if ( m_frameLabel != null && label != null )
				switch ( Sequence.timeUnits )
				{
					case eSequenceTimeUnits.Seconds:
						m_frameLabel.InputType = eNumericInputType.Double;
						m_frameLabel.Value = Key / Sequence.playbackSpeed;
						label.AllowRender = false;
						break;

					case eSequenceTimeUnits.Frames:
						m_frameLabel.InputType = eNumericInputType.Integer;
						m_frameLabel.Value = Key;
						label.AllowRender = true;
						break;
				}
		}

		// --- Form

		private async Task OnFunctionTextBoxTextUpdate(FunctionTextBox _functionTextBox, string _value)
		{
			// Only an exact completion name counts here. Empty text is accepted as well, since it
			// clears the moment.
			var isFunctionValid = await IsValidFunctionName(_value, true);
			
			WindowManager.OnPostLayout.DoOnce(() =>
			{
				if ( isFunctionValid || _value.Length == 0 )
				{
					_functionTextBox.TextColour = m_firstTextColour;
					m_okayButton.Deactivated = false;
					m_errorIndicator.AllowRender = false;
					m_gotoButton.FontIcon = new IconTTF("dope_sheet_icon_font", "ds_code_terminal");
					m_gotoButton.IconColour = m_firstTextColour;
				}
				else
				{
					_functionTextBox.TextColour = Colour.Red;
					m_okayButton.Deactivated = true;
					m_errorIndicator.AllowRender = true;
					m_gotoButton.FontIcon = new IconTTF("dope_sheet_icon_font", "ds_exclamation_mark");
					m_gotoButton.IconColour = Colour.Red;
				}
			});
			
		}

		private void OnGoToButtonClicked()
		{
			m_functionTextBox.ShowResourceHelp(m_functionTextBox.Text);
		}

		private async void OnStubButtonClicked()
		{
			// Make up a new function name
			var funcName = string.IsNullOrEmpty(m_functionTextBox.Text) ? await GetFunctionName() : m_functionTextBox.Text;
			// The chosen name is shown in the text box after layout, before any stub exists.
			WindowManager.OnPostLayout.DoOnce(() => m_functionTextBox.Text = funcName);
			
			// Generate the stub contents
			string fileContents;
			
			// A sequence has no event stub script yet - the user needs to specify what
			// mechanism is used to generate the stubs
			if ( Sequence.eventStubScript == null )
			{
				WindowManager.OnPostLayout.DoOnce(() =>
				{
					// Dialog to spell out the mechanism for generating the stubs
					m_bIgnoreClose = true;

					// The first callback generates stub contents using ProjectInfo.isDnD and
					// creates a new script. The last callback clears the ignore flag and raises
					// OnUpdated.
					IDE.ScriptLangSelect.ShowDialog(async () =>
					{
						var generatedContentStub = await GenerateStubFileContents(funcName, ProjectInfo.isDnD);

						if (generatedContentStub != null)
						{

							WindowManager.OnPostLayout.DoOnce(() => CreateNewScriptResource(generatedContentStub,
								funcName));

						}
					}, null, this, false, () =>
					{
						m_bIgnoreClose = false;
						OnUpdated.Throw(this);
					});

					m_bIgnoreClose = false;

				});
			}
			else
			{
				// The existing stub script decides whether the stub is a DnD block or a plain
				// function.
				var isDnD = Sequence.eventStubScript.isDnD;
				fileContents = await GenerateStubFileContents(funcName,isDnD);
				
				// Null contents mean the function is already defined, so nothing is appended and
				// the moment is unchanged.
				if ( fileContents != null )
					WindowManager.OnPostLayout.DoOnce(() => AppendToExistingScript(fileContents, funcName));
			}
		}

		public string GetFunctionStub( string _funcName )
		{

			// For example, "foo" gives "function foo()", a line with "{", an empty line, and "}".
			string stubContents = $"function {_funcName}(){Environment.NewLine}{{{Environment.NewLine}{Environment.NewLine}}}";

			return stubContents;
		}

		/// <summary>
		/// Tries "&lt;sequence&gt;_Moment", then "_Moment_1", "_Moment_2" and so on, and returns
		/// the first name that is not defined. Once iter reaches 100 the loop stops without
		/// checking, so "_Moment_100" is returned as it stands.
		/// </summary>
		public async Task<string> GetFunctionName()
		{
			// The name of the new stub function will be [sequence]_Moment
			var iter = -1;

			// Make the name and check if it's defined
			string funcName;
			do
			{
				funcName = Sequence.name + "_Moment";
				if ( ++iter > 0 )
					funcName += $"_{iter}";
			} while ( iter < 100 && await IsSymbolDefined(funcName) );
			
			return funcName;
		}
		

		private async Task<string> GenerateStubFileContents( string _funcName, bool isDnD )
		{
			var fileContents = "";
			// The header comment is added only when the stub will start a new script file.
			if ( Sequence.eventStubScript == null )
				fileContents = "// Auto-generated stubs for each available event.";

			fileContents += Environment.NewLine;
			fileContents += Environment.NewLine;

			// This returns null when the name is already defined, and callers treat null as "do
			// nothing".
			if (await IsSymbolDefined(_funcName))
				return null;

#pragma warning disable CA5394
			if (isDnD)
			{
				// Create the stub
				var exp = new MacroExpansion();
				exp.add("funcName", _funcName);
				// The hash is a random int written as 8 uppercase hex digits; for example, 255
				// gives "000000FF".
				exp.add("hash", string.Format($"{m_rand.Next():X8}"));
				var def = Language.GetString("GMScript_DnDFuncDecl");
				var func = exp.expand(def);
				fileContents += func;
			}
			else
			{
				fileContents += GetFunctionStub(_funcName);
			}
#pragma warning restore CA5394
			return fileContents;
		}

		private void CreateNewScriptResource( string _fileContents, string _funcName )
		{
			var scriptName = Sequence.name;
			scriptName += "_";
			scriptName += "Events";
			
			// The script is named "<sequence>_Events", made unique among GMScript resources in the
			// current project.
			var uniqueScriptName = ExtensionsForGMProject.MakeUniqueResourceName(ProjectManager.Current, scriptName, typeof(GMScript));
			// Create the resource
			GMScript scriptResource = ResourcesHelper.CreateNewResource(typeof(GMScript), uniqueScriptName) as GMScript;
			// Writing, opening and linking the script all wait for the next project save. Nothing
			// happens if that save fails.
			IDE.OnProjectSaved.DoOnce( ( _success, _serialiseException ) =>
			{
				if ( _success )
				{
					// Dialog wants to close
					m_bIgnoreClose = true;
					// Select script resource in prj tree
					Command.execute("select_resource_node", scriptResource, true);
					// Important! Disable the watcher while writing this - or it'll just reload after
					GMProject project = scriptResource.project;
					project.Watcher.IgnoreResource(scriptResource);
					// Know the filename now
					string scriptPath = scriptResource.GetFullScriptPath(null);
					// Create the resource
					SourceControlAction action = new("SourceControlAction:SaveModel");
					action.SaveTextFile(scriptPath, _fileContents);
					action.End(true);
					// Re-enable the watcher after
					project.Watcher.UnignoreResource(scriptResource);
					// Open the resource
					ResourcesHelper.OpenResourceEditor(scriptResource);
					// Use this as the stub script
					Sequence.eventStubScript = scriptResource;
					// Add the event in to the text box (and apply)
					AddEventToMomentKeyframe( _funcName );
					// Update the stub script if it is currently open in an editor
					Utils.DocumentHelper.UpdateDocument(scriptPath, _fileContents);
					// Dialog can close
					m_bIgnoreClose = false;
					OnUpdated.Throw(this);
				}
			} );
		}

		private void AppendToExistingScript( string _fileContents, string _funcName )
		{
			// If there is no driver or the append fails, the moment keeps its current events.
			if ( CodePublisher2.Driver == null )
				return;
			if ( !CodePublisher2.Driver.AppendToExistingScript(Sequence.eventStubScript, _fileContents) )
				return;
			// Add the event in to the text box (and apply)
			AddEventToMomentKeyframe( _funcName );
		}

		/// <summary>
		/// Builds a new keyframe whose list holds just _funcName, not the current moment's other
		/// events. An empty name leaves an empty list, and that list is assigned only if the
		/// current Events is not null.
		/// </summary>
		private void AddEventToMomentKeyframe( string _funcName )
		{
			MomentsEventKeyframe eventMoment = new();
			if ( eventMoment.Events == null )
				eventMoment.Events = new ResourceList<string>();
			ResourceList<string> events = new(eventMoment.Events);
			if (!string.IsNullOrEmpty(_funcName))
			{
				var newEvent = _funcName;
				events.Add(newEvent);
				eventMoment.Events = events;
			}
			if ( eventMoment.Events.Count > 0 || Moment.Events != null ) // Don't allow setting to empty event list if it was null before setting
				Moment = eventMoment;    // Note: Many functions appear to rely on null events
		}

		// --- CODE COMPLETE ---

		private async Task<bool> IsValidFunctionName( string _candidate, bool _matchWholeName=false )
		{
			var completions = await GetCodeCompletionList(_candidate);
			
			foreach ( CodeCompItem item in completions)
			{
				if( _matchWholeName)
				{
					if (item.Name.Equals(_candidate))
						return true;
				}
				else
				{
					if (item.Name.StartsWith(_candidate))
						return true;
				}
			}
			return false;
		}
		
		// -----------------
		// FendaRen.ICodeCompletionProvider implementation
		// -----------------

		public async void RequestCodeCompletion(string _candidate, CompletionResultsCB _callback)
		{
			var completions = await GetCodeCompletionList(_candidate);
			
			var filtered = new List<CodeCompItem>();
			foreach ( var item in completions)
			{
				// Matching ignores case, so "Seq" offers "seq_moment".
				if (item.Name.StartsWith(_candidate, StringComparison.OrdinalIgnoreCase))
					filtered.Add(item);
			}
			_callback.Invoke(filtered);
		}

		// ---

		public string GetCandidateWord(DocumentView _view, ref int _startPos, ref int _endPos, ref string context)
		{
			// The whole trimmed text is the candidate; the view and position arguments are not
			// used.
			return ( m_functionTextBox?.Text ?? "" ).Trim();
		}

		// ---

		public int MinCandidateLength => 1;

		public void InsertCodeCompletion(CodeCompItem _selected)
		{
			if ( m_functionTextBox != null )
			{
				// Picking a completion replaces the entire text, including any other
				// comma-separated events.
				m_functionTextBox.Text = _selected.Name;
				m_functionTextBox.SetTextCursorToEnd();
			}
		}

		private Task<bool> IsSymbolDefined(string symbolName)
		{
			// With no driver the symbol is treated as not defined.
			return CodePublisher2.Driver?.IsSymbolDefined(symbolName) ?? Task.FromResult(false);
		}
		
		private Task<IReadOnlyList<CodeCompItem>> GetCodeCompletionList( string candidate )
		{
			// With no driver the list is empty, so IsValidFunctionName rejects every name.
			return CodePublisher2.Driver?.GetCodeCompletionList(candidate) ?? Task.FromResult<IReadOnlyList<CodeCompItem>>(Array.Empty<CodeCompItem>());
		}
	
		public int PresentationDelay => 50;
		
		public override void Destroy()
		{
			// Closing the open popup first lets its close and destroy handlers run while the pin
			// still exists.
			if ( m_dialog != null )
				m_dialog.Close();
			base.Destroy();
		}
	}
}
