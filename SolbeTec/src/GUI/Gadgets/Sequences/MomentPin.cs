/*
 * Drives a dope-sheet timeline pin for a moment keyframe, which holds a list of event function
 * names shown as the pin's label. A double-click opens a popup where the names are typed
 * comma-separated and checked against known functions. Lookups go through a language-server client
 * when the newer text editor is enabled, and through the older code editor definitions otherwise.
 * OK builds a new keyframe and assigns it to Moment, which rebuilds the label. The create-new
 * button writes a function stub, either into a new script resource or appended to the sequence's
 * existing event stub script, and then points the keyframe at it. The gadget fields found in
 * BeginEdit and the m_bIgnoreClose flag are shared by the popup handlers and the script-writing
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FendaRen;
using SolbeTec.Core.Utils;
using Graphics;
using SolbeTec.Resources;
using SolbeTec.FileAPI;
using SolbeTec.Plugins;
using SolbeTec.Utils;
using SolbeTec.TextEditor;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.TextEditor2;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2.Text;
using LanguageManager = SolbeTec.TextEditor2.LanguageManager;
using CodeCompItem = FendaRen.CodeCompItem;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;
	public class MomentPin : DopeSheetTimelinePin, ICodeCompletionProvider
	{
		/// <summary>
		/// Assigning the same reference returns early. Otherwise the label is rebuilt by joining
		/// Events with ", ", so events ["a", "b"] give the label "a, b", and null Events give an
		/// empty label.
		/// </summary>
		public        MomentsEventKeyframe Moment
		{
			get { return m_moment; }
			set
			{
				if (m_moment == value)
				{
					return;
				}

				m_moment = value;
				ToolTipLocalisationCaption = null;
				string tmpLabelText = string.Empty;
				if (m_moment.Events != null)
				{
					for (int i = 0, count = m_moment.Events.Count; i < count; i++)
					{
						if (i > 0)
						{
							tmpLabelText += ", ";
						}

						tmpLabelText += m_moment.Events[i];
					}
				}

				// Listeners are notified before LabelText is updated.
				OnPropertyChanged("Moment");

				LabelText = tmpLabelText;
			}
		}

		/// <summary>
		/// OnDeleted is raised by the popup's delete button. OnUpdated is raised when the popup
		/// closes, unless m_bIgnoreClose is set, and after a new stub script has been written.
		/// </summary>
		public WeakEventStruct<DeleteMomentPin> OnDeleted = new WeakEventStruct<DeleteMomentPin>();
		public WeakEventStruct<DeleteMomentPin> OnUpdated = new WeakEventStruct<DeleteMomentPin>();

		readonly IWindowInterface	WindowInterface;

		/// <summary>
		/// This generator only supplies the eight-digit hex hash macro used in drag-and-drop stubs.
		/// It is seeded from a new GUID's hash rather than the default seed.
		/// </summary>
		static readonly Random m_rand = new Random(Guid.NewGuid().GetHashCode());

		Window	m_dialog;

		MomentsEventKeyframe m_moment;

		/// <summary>
		/// Captured the first time the popup opens, before any red error colouring, and restored
		/// whenever the text becomes valid again.
		/// </summary>
		Colour m_firstTextColour;	// Text colour when the assigned script is valid.

		readonly GMSequence	Sequence;

		/// <summary>
		/// The pin may move outside the timeline range but is clamped to the sequence end.
		/// Double-clicking opens the editor, and the pin width is capped at 70 pixels.
		/// </summary>
		public MomentPin(IWindowInterface _win, GMSequence _sequenceRef)
		{
			WindowInterface = _win;

			ClampToRangeMin	= false;
			ClampToRangeMax	= false;
			ClampToEnd		= true;

			StyleName = "dope_sheet_moment_pin";
			OnMouseLeftDoubleClick.DoEveryTime(LeftDoubleClick);

			LabelText = string.Empty;
			Sequence = _sequenceRef;

			MaxWidth = new GUIAlignmentInput(70, eGUIAlignmentMode.Pixel, true);

			PinGraphicWidth = 26;
		}

		/// <summary>
		/// This only raises the event, and only when something listens; removing the pin is up to
		/// the listeners.
		/// </summary>
		void			DeleteMoment()
		{
			if (OnDeleted.HasListeners)
			{
				OnDeleted.Throw(this);
			}
		}

		void			LeftDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			BeginEdit();
		}

		FunctionTextBox	m_functionTextBox;
		Button			m_okayButton;
		Image			m_errorIndicator;
		Button			m_gotoButton;

		/// <summary>
		/// While this is true, closing the popup does not raise OnUpdated. It is set around the
		/// script-language dialog and the resource selection that follows creation of a new script.
		/// </summary>
		bool			m_bIgnoreClose;

		/// <summary>
		/// Only one popup exists per pin, so a second call just refocuses it. When the layout lacks
		/// the OK button, the events textbox or the error indicator, m_dialog is reset to null so
		/// that a later call can try again.
		/// </summary>
		public void BeginEdit()
		{
			if (m_dialog != null)
			{
				WindowInterface.SetFocus(m_dialog);
				return;
			}

			IList<IGadget> layoutGadgets = WindowInterface.CreateLayout("EventMomentPopup");
			// The layout must yield exactly one gadget, and that gadget must be a Window.
			if ((layoutGadgets == null) || (layoutGadgets.Count != 1))
			{
				YYDebug.MissingLayout("EventMomentPopup", "BeginEdit");
				return;
			}

			m_dialog = layoutGadgets[0] as Window;
			if (m_dialog == null)
			{
				YYDebug.MissingLayout("EventMomentPopup", "BeginEdit");
				return;
			}
			// The icon cell is optional; when it is present, the moments icon is added to it.
			GUIBase iconCell = m_dialog.FindGadget("icon_cell", true);
			if (iconCell != null)
			{
				Image iconImage = new Image();
				iconImage.StyleName = "dopesheet_moments_icon";
				iconCell.AddChildGadget(iconImage);
			}

			m_okayButton = m_dialog.FindGadget<Button>("btn_ok");
			m_functionTextBox = m_dialog.FindGadget<FunctionTextBox>("textbox_events");
			if ((m_okayButton == null) ||
				(m_functionTextBox == null))
			{
				m_dialog = null;
				YYDebug.MissingLayout("EventMomentPopup", "BeginEdit");
				return;
			}

			m_errorIndicator = m_dialog.FindGadget<Image>("red_error_indicator");
			if (m_errorIndicator == null)
			{
				m_dialog = null;
				YYDebug.MissingLayout("EventMomentPopup", "BeginEdit");
				return;
			}
			m_errorIndicator.AllowRender = false;

			m_frameLabel = m_dialog.FindGadget<NumericTextBox>("frame_label");
			m_frameLabel.OnInputComplete.DoEveryTime (_value => ApplyFrameValue(m_frameLabel));

			// The same language id drives both code completion and highlighting in the textbox.
			string codeLang = "gml";

			if (ProjectManager.Current.isEcma)
			{
				codeLang = "js";
			}

			m_functionTextBox.EnableCodeCompletion(true, codeLang, this, "tag_editor_codecomp_style");
			m_functionTextBox.SetCodeLanguage(codeLang);

			// Parentheses are rejected so that only bare names are entered. Finishing input
			// triggers a whole-name validation that recolours the popup.
			m_functionTextBox.InvalidChars = "()";
			m_functionTextBox.OnInputComplete.DoEveryTime(async (_value) => await OnFunctionTextBoxTextUpdate(m_functionTextBox, _value));

			if (m_firstTextColour == null)
			{
				m_firstTextColour = m_functionTextBox.TextColour;
			}

			// The textbox is prefilled with the same ", " join as the label. initialString keeps
			// this text so OK can tell whether anything was edited.
			string tmpLabelText = string.Empty;
			if (Moment.Events != null)
			{
				for (int i = 0, count = Moment.Events.Count; i < count; i++)
				{
					if (i > 0)
					{
						tmpLabelText += ", ";
					}

					tmpLabelText += Moment.Events[i];
				}

				m_functionTextBox.Text = tmpLabelText;
			}

			string initialString = tmpLabelText;

			// Losing focus closes the popup, unless the completion list is showing.
			m_dialog.OnFocus.DoEveryTime(OnDialogFocusChanged);

			// Clearing m_dialog on destruction lets the next BeginEdit build a fresh popup instead
			// of focusing a dead one.
			m_dialog.OnDestroyed.DoEveryTime(delegate (GUIBase a)
											 {
												 m_dialog.OnFocus
														 .Remove(OnDialogFocusChanged);
												 m_dialog = null;
											 }
											);

			m_dialog.OnCloseBegin.DoEveryTime
			(
				delegate
				{
					if(!m_bIgnoreClose)
						OnUpdated.Throw(this);
				}
			);

			// This uses prefix validation, which is the default, so a prefix of a known function
			// passes here even though the live check needs a whole name. The UI work is deferred
			// to post-layout because it follows an await.
			m_okayButton.OnButtonClick.DoEveryTime ( async () =>
				{
					bool isValidFunctionName = await IsValidFunctionName(m_functionTextBox.Text);

					WindowManager.OnPostLayout.DoOnce(delegate
													  {
														  if (isValidFunctionName)
														  {
															  if (m_functionTextBox.Text != initialString)
															  {
																  m_functionTextBox.TextColour = m_firstTextColour;

																  // A fresh keyframe is built from the text alone.
																  // Empty text gives an empty Events list.
																  MomentsEventKeyframe newValue = new MomentsEventKeyframe();
																  newValue.Events = new ResourceList<string>();

																  if (!string.IsNullOrEmpty(m_functionTextBox.Text))
																  {
																	  // Names are split on commas and trimmed, so "a, b"
																	  // yields "a" and "b"; the textbox forbids
																	  // parentheses so users enter bare names.
																	  newValue.Events.AddRange(m_functionTextBox.Text.Split(',').Select(s => s.Trim()).ToArray());
																  }

																  // The keyframe is replaced unless both the new list
																  // is empty and the old Events were null. For
																  // example, clearing the text of a pin whose Events
																  // are null leaves the null in place.
																  if ((newValue.Events.Count > 0) || (Moment.Events != null))
																  {
																	  Moment = newValue;
																  }
															  }

															  // The popup stays open while the completion list is
															  // active.
															  if (!m_functionTextBox.CodeCompletionWin.Active)
															  {
																  m_dialog.Close(eWindowCloseReason.Cancel);
															  }
														  }
														  else
														  {
															  // Non-empty text that matches no function prefix is
															  // marked in red, with the exclamation icon shown.
															  // The OK button stays enabled. Empty text closes the
															  // popup as a cancel.
															  if (m_functionTextBox.Text.Length > 0 && !isValidFunctionName)
															  {
																  m_functionTextBox.TextColour		= Colour.Red;
																  m_okayButton.Deactivated			= false;
																  m_errorIndicator.AllowRender		= true;
																  m_gotoButton.FontIcon				= new IconTTF("dope_sheet_icon_font", "ds_exclamation_mark");
																  m_gotoButton.IconColour			= Colour.Red;
															  }
															  else if (m_functionTextBox.Text.Length == 0)
															  {
																  m_dialog.Close(eWindowCloseReason.Cancel);
															  }
														  }
													  }
													 );
				}
			);

			// The goto, create-new and delete buttons are all optional in the layout.
			m_gotoButton = m_dialog.FindGadget<Button>("goto_button");
			if (m_gotoButton != null)
			{
				m_gotoButton.OnButtonClick.DoEveryTime(OnGoToButtonClicked);
			}

			Button newButton = m_dialog.FindGadget<Button>("create_new_button");
			if (newButton != null)
			{
				newButton.OnButtonClick.DoEveryTime(OnStubButtonClicked);
			}

			Button deleteButton = m_dialog.FindGadget<Button>("delete_button");
			if (deleteButton != null)
			{
				deleteButton.OnButtonClick.DoEveryTime(DeleteMoment);
			}

			SetKeyLabels();

			// Validates the prefilled text once without awaiting; its colouring is applied after
			// layout.
			OnFunctionTextBoxTextUpdate(m_functionTextBox, m_functionTextBox.Text);

			// Places the popup above the pin and shifts it left by half its own width. For a pin
			// content at (400, 300) and an 80-pixel-high, 200-pixel-wide popup, Top is 200 and
			// Left is 300.
			m_dialog.Top = new GUIAlignmentInput(AbsoluteContentRect.y - m_dialog.Height.value * 1.25f, eGUIAlignmentMode.Pixel, false);
			m_dialog.Left = new GUIAlignmentInput(AbsoluteContentRect.x - m_dialog.Width.value * 0.5f, eGUIAlignmentMode.Pixel, false);
			WindowInterface.AddWindow(m_dialog);
			WindowInterface.SetFocus(m_functionTextBox);
		}

		NumericTextBox m_frameLabel;

		/// <summary>
		/// Frame mode clamps the entry to [0, length] and uses it as Key. Time mode treats the
		/// entry as time, with a maximum of length / playbackSpeed, and stores time ×
		/// playbackSpeed. For example, with length 60 and speed 30 the maximum is 2, so an entry of
		/// 3 becomes 2 and Key becomes 60. Any other unit leaves Key unchanged.
		/// </summary>
		void ApplyFrameValue(NumericTextBox _textbox)
		{
			float value = _textbox.Value;

			if (Sequence.timeUnits == eSequenceTimeUnits.Frames)
			{
				float limitedValue = MathHelper.Clamp(value, 0, Sequence.length);

				// The textbox is written back only when clamping changed the value.
				if (value != limitedValue)
				{
					_textbox.Value = limitedValue;
				}

				Key = limitedValue;
			}
			else if (Sequence.timeUnits == eSequenceTimeUnits.Time)
			{
				float maxDuration = Sequence.length / Sequence.playbackSpeed;

				float limitedValue = MathHelper.Clamp(value, 0, maxDuration);

				if (limitedValue != value)
				{
					_textbox.Value = limitedValue;
				}

				Key = limitedValue * Sequence.playbackSpeed;
			}
		}

		/// <summary>
		/// When focus is lost, the popup closes as a cancel unless the completion window is active.
		/// Both gadgets are null-checked because this can fire during teardown.
		/// </summary>
		void			OnDialogFocusChanged(bool _focus)
		{
			if (!_focus)
			{
				var completionWin = m_functionTextBox?.CodeCompletionWin;
				
				if (completionWin?.Active != true)
				{
					m_dialog?.Close(eWindowCloseReason.Cancel);
				}
			}
		}

		/// <summary>
		/// Time mode shows Key / playbackSpeed as a timestamp and hides the description label.
		/// Frame mode shows Key as an integer and shows the label. Nothing happens if either gadget
		/// is missing.
		/// </summary>
		void SetKeyLabels()
		{
			var descLabel = m_dialog.FindGadget<Label>("desc_label");

			if (m_frameLabel != null && descLabel != null)
			{
				switch (Sequence.timeUnits)
				{
					case eSequenceTimeUnits.Time:
					{
						m_frameLabel.InputType		= eNumericInputType.Timestamp;
						m_frameLabel.Value			= Key / Sequence.playbackSpeed;
						descLabel.AllowRender		= false;
					}
					break;
					case eSequenceTimeUnits.Frames:
					{
						m_frameLabel.InputType		= eNumericInputType.Integer;
						m_frameLabel.Value			= Key;
						descLabel.AllowRender		= true;
					}
					break;
				}
			}
		}

		/// <summary>
		/// Live validation requires an exact name match. Empty text counts as valid, so OK stays
		/// usable for clearing the events.
		/// </summary>
		async Task		OnFunctionTextBoxTextUpdate(FunctionTextBox _functionTextBox, string _value)
		{
			bool isFunctionValid = await IsValidFunctionName(_value, true);

			WindowManager.OnPostLayout.DoOnce(delegate
											  {
												  if (isFunctionValid || _value.Length == 0)
												  {
													  _functionTextBox.TextColour	= m_firstTextColour;
													  m_okayButton.Deactivated		= false;
													  m_errorIndicator.AllowRender	= false;
													  m_gotoButton.FontIcon			= new IconTTF("dope_sheet_icon_font", "ds_code_terminal");
													  m_gotoButton.IconColour		= m_firstTextColour;
												  }
												  else
												  {
													  _functionTextBox.TextColour	= Colour.Red;
													  m_okayButton.Deactivated		= true;
													  m_errorIndicator.AllowRender	= true;
													  m_gotoButton.FontIcon			= new IconTTF("dope_sheet_icon_font", "ds_exclamation_mark");
													  m_gotoButton.IconColour		= Colour.Red;
												  }
											  }
											 );
		}

		/// <summary>
		/// Opens help for the whole textbox text, which may hold several comma-separated names.
		/// </summary>
		void			OnGoToButtonClicked()
		{
			m_functionTextBox.ShowResourceHelp(m_functionTextBox.Text);
		}

		/// <summary>
		/// Takes the typed text as the function name, or generates an unused one when the box is
		/// empty. The textbox is updated after layout in either case.
		/// </summary>
		async void		OnStubButtonClicked()
		{
			string funcName;
			if (!string.IsNullOrEmpty(m_functionTextBox.Text))
			{
				funcName = m_functionTextBox.Text;
			}
			else
			{
				funcName = await GetFunctionName();
			}

			WindowManager.OnPostLayout.DoOnce(() => {
				m_functionTextBox.Text = funcName;
			});

			/* If there's no existing event script, ask the user
			 * whether they want to create a new GML or JS script for the event.
			 */
			if (Sequence.eventStubScript == null)
			{
				// Do nothing if the user hasn't selected a language.
				WindowManager.OnPostLayout.DoOnce(delegate
												  {
													  // The flag is only true during the ShowDialog call
													  // itself. The shown callback clears it again and
													  // raises OnUpdated.
													  m_bIgnoreClose = true;
													  IDE.ScriptLangSelect.ShowDialog(
														  async () =>
														  {
															  var fileContents
																  = await GenerateStubFileContents(funcName,
																								   ProjectInfo.isDnD);
															  if (fileContents != null)
															  {
																  WindowManager.OnPostLayout.DoOnce(delegate
																  {
																	  CreateNewScriptResource(fileContents,
																							  funcName);
																  });
															  }
														  },
														  null,
														  this,
														  false,
														  // on shown code:
														  () =>
														  {
															  m_bIgnoreClose = false;
															  OnUpdated.Throw(this);
														  });
													  m_bIgnoreClose = false;
												  }
												 );
			}
			else
			{
				// Use the existing one.
				var isDnD = Sequence.eventStubScript.isDnD;
				// A null result means the name is already defined, so nothing is appended.
				var fileContents = await GenerateStubFileContents(funcName, isDnD);
				if (fileContents != null)
				{
					WindowManager.OnPostLayout.DoOnce(delegate
													  {
														  AppendToExistingScript(fileContents, funcName);
													  }
													 );
				}
			}
		}

		/// <summary>
		/// For the name "Seq_Moment" this gives "function Seq_Moment()", then "{", a blank line and
		/// "}", each separated by the platform newline.
		/// </summary>
		public string GetFunctionStub(string _funcName)
		{
			return "function " + _funcName + "()" + Environment.NewLine +
				   "{" + Environment.NewLine +
				   Environment.NewLine +
				   "}";
		}

		/// <summary>
		/// Tries "&lt;sequence&gt;_Moment", then "_Moment_1", "_Moment_2" and so on while the name
		/// is defined. At iteration 100 it stops and returns "&lt;sequence&gt;_Moment_100" even if
		/// that name is taken.
		/// </summary>
		public async Task<string>	GetFunctionName()
		{
			string funcName;

			int iter = -1;

			do
			{
				funcName = Sequence.name + "_Moment";

				++iter;

				if (iter > 0)
				{
					funcName = $"{funcName}_{iter}";
				}
			}
			while (iter < 100 && await IsSymbolDefined(funcName));

			return funcName;
		}

		/// <summary>
		/// The header comment is added only when the stub will start a new script. Two newlines
		/// always precede the stub. Returning null when the name already exists makes both callers
		/// skip writing.
		/// </summary>
		async Task<string> GenerateStubFileContents(string _funcName, bool isDnD)
		{
			string fileContents = "";

			if (Sequence.eventStubScript == null)
			{
				fileContents = "// Auto-generated stubs for each available event.";
			}

			fileContents				+= Environment.NewLine;
			fileContents				+= Environment.NewLine;

			if (await IsSymbolDefined(_funcName))
			{
				return null;
			}

			// Drag-and-drop scripts expand a localised declaration template with the funcName and
			// hash macros, the hash being a random value in eight hex digits. Other scripts get
			// the plain function stub.
			if (isDnD)
			{
				var exp = new MacroExpansion();
				exp.add("funcName", _funcName);
				exp.add("hash", $"{m_rand.Next():X8}");
				var FFunctionDecl = Language.GetString("GMScript_DnDFuncDecl");
				string newFileContent = exp.expand(FFunctionDecl);
				fileContents			+= newFileContent;
			}
			else
			{
				fileContents			+= GetFunctionStub(_funcName);
			}

			return fileContents;
		}

		/// <summary>
		/// Names the script "&lt;sequence&gt;_Events", made unique within the project. The file is
		/// written only after the next project save succeeds; on failure nothing happens.
		/// </summary>
		void CreateNewScriptResource(string _fileContents, string _funcName)
		{
			string base_name
				= Sequence.name;
			base_name += "_";
			base_name += "Events";
			string resourceName = ExtensionsForGMProject.MakeUniqueResourceName(ProjectManager.Current, base_name, typeof(GMScript));

			ResourceBase scriptResource = ResourcesHelper.CreateNewResource(typeof(GMScript), resourceName, null, true);

			// Wait until all resources have been initialized, project saved
			IDE.OnProjectSaved.DoOnce(delegate (bool _success, Exception _serialiseException)
									  {
										  if (_success)
										  {
											  m_bIgnoreClose = true;
											  Command.execute("select_resource_node", scriptResource, true);

											  // Write the function stub to the file:
											  var proj	= scriptResource.project;
											  // The project watcher ignores the script while the
											  // stub is saved, so this write is not picked up as
											  // an outside change.
											  proj.Watcher.IgnoreResource(scriptResource);
											  string gmlPath
												  = scriptResource.adapter<GMScriptAdapter>().GetScriptPath();

											  var sca	= new SourceControlAction("SourceControlAction:SaveModel");
											  sca.SaveTextFile(gmlPath, _fileContents);
											  sca.End();
											  proj.Watcher.UnignoreResource(scriptResource);

											  ResourcesHelper.OpenResourceEditor(scriptResource);

											  // Setting eventStubScript before updating the
											  // keyframe makes later stub requests append to this
											  // script instead of creating another.
											  Sequence.eventStubScript = scriptResource as GMScript;

											  AddEventToMomentKeyframe(_funcName);

											  DocumentHelper.UpdateDocument(gmlPath, _fileContents, true);
											  m_bIgnoreClose = false;
											  OnUpdated.Throw(this);
										  }
									  }
									 );
		}

		/// <summary>
		/// Picks the append path that matches the active text editor.
		/// </summary>
		void AppendToExistingScript(string _fileContents, string _funcName)
		{
			if (TextEditorPanel.IsEnabled)
				AppendToExistingScript2(_fileContents, _funcName);
			else
				AppendToExistingScript1(_fileContents, _funcName);
		}

		/// <summary>
		/// Reads current text from the first open view, or, for drag-and-drop scripts without
		/// views, from the document reference's content, or else from disk. If views exist but the
		/// list is empty, or the disk read fails, fileContents stays null and nothing is written.
		/// </summary>
		void AppendToExistingScript1(string _fileContents, string _funcName)
		{
			var script = Sequence.eventStubScript;
			string	scriptPath = script.adapter<GMScriptAdapter>().GetScriptPath();

			if (scriptPath.Length > 0)
			{
				var views = TextEditorManager.GetDocumentViews(script);
				string fileContents = null;

				if (views == null)
				{
					// If the script is DnD, there may be a library open which has no views but is modified.
					if (script.isDnD)
					{
						var doc = Documents.DocumentRef.Get(scriptPath);

						if (doc != null)
						{
							var content = doc.DocumentContent;

							if (!string.IsNullOrEmpty(content))
							{
								fileContents = content;
							}
						}
					}

					if (string.IsNullOrEmpty(fileContents))
					{
						FileSystem.ReadText(scriptPath, (_result, _userData) => fileContents = (string)_result,
																(_fileError, _errorMsg, _userData) => { })
								  .wait();
					}
				}
				else if (views.Count > 0)
				{
					DocumentView docView = views[0];

					fileContents = docView.GetDocument().GetText();
				}

				if (fileContents != null)
				{
					// Appends two newlines and the stub to the current text, then saves it while
					// the watcher ignores the script.
					string newLabelFileContents		 = Environment.NewLine;
					newLabelFileContents += Environment.NewLine;
					newLabelFileContents += _fileContents;

					string fileContentsCopy = fileContents;
					fileContentsCopy		 += newLabelFileContents;

					GMProject proj = script.project;
					proj.Watcher.IgnoreResource(script);

					SourceControlAction sca = new SourceControlAction("SourceControlAction:SaveModel");
					sca.SaveTextFile(scriptPath, fileContentsCopy);
					sca.End();

					proj.Watcher.UnignoreResource(script);

					AddEventToMomentKeyframe(_funcName);

					ResourcesHelper.OpenResourceEditor(script);
					DocumentHelper.UpdateDocument(scriptPath, fileContentsCopy, true);
				}
			}
		}

		/// <summary>
		/// Takes current text from an open panel when there is one, otherwise reads the file from
		/// disk. Read errors leave fileContents null, and the method returns without writing.
		/// </summary>
		void AppendToExistingScript2(string _fileContents, string _funcName)
		{
			var script = Sequence.eventStubScript;
			string	scriptPath = script.adapter<GMScriptAdapter>().GetScriptPath();

			if (scriptPath.Length == 0)
				return;

			var editor = DocumentWorkspaceManager.FindEditor(script);
			var panel = editor?.GetPanelForAsset<TextEditorPanel>(script);
			string fileContents = panel?.Document.Lines.ToString();

			if (string.IsNullOrEmpty(fileContents))
			{
				FileSystem.ReadText(scriptPath, (_result, _userData) => fileContents = (string)_result,
									(_fileError, _errorMsg, _userData) => { })
					.wait();
			}

			if (fileContents == null)
				return;

			string newLabelFileContents		 = Environment.NewLine;
			newLabelFileContents += Environment.NewLine;
			newLabelFileContents += _fileContents;
			string fileContentsCopy = fileContents;
			fileContentsCopy		 += newLabelFileContents;

			GMProject proj = script.project;
			proj.Watcher.IgnoreResource(script);

			SourceControlAction sca = new SourceControlAction("SourceControlAction:SaveModel");
			sca.SaveTextFile(scriptPath, fileContentsCopy);
			sca.End();

			proj.Watcher.UnignoreResource(script);

			AddEventToMomentKeyframe(_funcName);

			ResourcesHelper.OpenResourceEditor(script);

			// The saved text is also inserted into the open panel as a single edit, so its buffer
			// matches the file.
			if (panel != null)
			{
				TextEditInfo editInfo = panel.Document.Lines.BeginEdit(false, panel.Selection, panel.Cursor);
				// The insert goes at the last line's index and that line's length, which is the
				// end of the document.
				panel.Document.Lines.Insert2(panel.Document.Lines.Count - 1, panel.Document.Lines[panel.Document.Lines.Count - 1].Length, newLabelFileContents);
				editInfo.End();
			}
		}

		/// <summary>
		/// Builds the keyframe from a fresh MomentsEventKeyframe, not from the current Moment's
		/// events, then adds _funcName. The result is assigned unless it is empty while the old
		/// Events were null.
		/// </summary>
		void	AddEventToMomentKeyframe(string _funcName)
		{
			MomentsEventKeyframe newValue = new MomentsEventKeyframe();
			if (newValue.Events == null)
			{
				newValue.Events = new ResourceList<string>();
			}
			ResourceList<string> newEvents = new ResourceList<string>(newValue.Events);

			if (!string.IsNullOrEmpty(_funcName))
			{
				// Ensure the new stub is used.
				string new_moment = _funcName;

				newEvents.Add(new_moment);
				newValue.Events = newEvents;
			}

			if ((newValue.Events.Count > 0) || (Moment.Events != null))
			{
				Moment = newValue;
			}
		}

		/// <summary>
		/// Whole-name mode needs an exact, case-sensitive match. Otherwise any entry starting with
		/// the candidate counts, so an empty candidate passes whenever the lookup returns any
		/// entry.
		/// </summary>
		async Task<bool>		IsValidFunctionName(string _candidate, bool _matchWholeName = false)
		{
			var cachedEntries = await GetCodeCompletionList(_candidate);
			foreach (CodeCompItem entry in cachedEntries)
			{
				if (_matchWholeName)
				{
					if (entry.Name.Equals(_candidate))
						return true;
				}
				else
				{
					if (entry.Name.StartsWith(_candidate))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Keeps only entries whose names start with the candidate, ignoring case, and hands them
		/// to the callback.
		/// </summary>
		public async void RequestCodeCompletion(string _candidate, CompletionResultsCB _callback)
		{
			IReadOnlyList<CodeCompItem> cachedEntries = await GetCodeCompletionList(_candidate);
			List<CodeCompItem> finalList = new List<CodeCompItem>();
			foreach (CodeCompItem entry in cachedEntries)
			{
				if (entry.Name.StartsWith(_candidate, StringComparison.OrdinalIgnoreCase))
				{
					finalList.Add(entry);
				}
			}

			_callback(finalList);
		}

		/// <summary>
		/// The view and position arguments are not used. The candidate is always the whole trimmed
		/// textbox text.
		/// </summary>
		public string GetCandidateWord
			(DocumentView _view, ref int _startPos, ref int _endPos, ref string context)
		{
			return (m_functionTextBox?.Text??"").Trim();
		}

		public int MinCandidateLength	=> 1;
		public int PresentationDelay	=> 50;

		/// <summary>
		/// Replaces the entire text with the chosen name, so any other comma-separated names are
		/// dropped.
		/// </summary>
		public void InsertCodeCompletion(CodeCompItem _selected)
		{
			if (m_functionTextBox != null)
			{
				m_functionTextBox.Text = _selected.Name;
				m_functionTextBox.SetTextCursorToEnd();
			}
		}
		
		/// <summary>
		/// With the newer editor, a workspace symbol query must return a symbol with exactly this
		/// name; no client for the language means false. Otherwise the legacy language definition
		/// is searched for matching functions.
		/// </summary>
		async Task<bool> IsSymbolDefined(string symbolName)
		{
			if (TextEditorPanel.IsEnabled)
			{
				LspClient lspClient = LanguageManager.GetLspClientForTmScope("source." + (ProjectManager.Current.isEcma ? "js" : "gml"));
				if (lspClient == null)
					return false;
				
				var workspaceSymbols = await lspClient.AsyncRequestWorkspaceSymbols(symbolName);
				foreach (var symbol in workspaceSymbols)
				{
					if (symbol.Name == symbolName)
						return true;
				}
				
				return false;
			}
			else
			{
				string scope = "file." + (ProjectManager.Current.isEcma ? "js" : "gml");
				var results = CodeEditor.Config.GetCodeLanguageDef(scope).FindMatchingFunctions(symbolName, true);
				return results.Count > 0;
			}
		}
		
		/// <summary>
		/// Language-server results are limited to function symbols and turned into script-type
		/// completion items with "()". With no client, an empty list is returned. The legacy path
		/// returns its own function completion list.
		/// </summary>
		async Task<IReadOnlyList<CodeCompItem>> GetCodeCompletionList(string candidate)
		{
			if (TextEditorPanel.IsEnabled)
			{
				LspClient lspClient = LanguageManager.GetLspClientForTmScope("source." + (ProjectManager.Current.isEcma ? "js" : "gml"));
				if (lspClient == null)
					return Array.Empty<CodeCompItem>();
				var symbols = await lspClient.AsyncRequestWorkspaceSymbols(candidate);
				return
					symbols
						.Where(x => x.Kind == OmniSharp.Extensions.LanguageServer.Protocol.Models.SymbolKind.Function)
						.Select(x => new CodeCompItem
						(
							FendaRen.Config.eSymbolType.eScript,
							x.Name,
							"()",
							null
						))
						.ToList();
			}
			else
			{
				return TextEditorManager
					.CodeDef
					.GetFunctionsCodeCompletionList(candidate, true);
			}
		}

		/// <summary>
		/// Any open popup is closed as a cancel before the base teardown runs.
		/// </summary>
		public override void Destroy()
		{
			if (m_dialog != null)
			{
				m_dialog.Close(eWindowCloseReason.Cancel);
			}

			base.Destroy();
		}
	}
}
