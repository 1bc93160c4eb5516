/*
 * Collects build output from the studio console and turns its error lines into rows of a
 * compile-errors list window. Each row's double-click opens the related resource, a search or a
 * command. Write is a console hook that only buffers matching lines in m_output under a lock.
 * ProcessErrors, hooked to the window manager's pre-process step, drains that buffer and hands
 * each line to ParseError, which picks a parser by marker. Initialise builds the window once per
 * live instance, Clear empties the list when a run, debug or package starts, and Shutdown closes
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Core.CoreOS.System;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using SolbeTec.Utils.SearchReplace;
using FendaRen.Preferences;

namespace SolbeTec.Plugins.CorePlugins.ErrorParsing;

[ModuleName("Compiler Errors", "Deals with compiler errors")]
internal class CompileErrorsModule : IModule, IDisposable
{
	/// <summary>
	/// Preference holder whose one text style sets the font, size, colour and antialiasing of the
	/// labels in the list.
	/// </summary>
	private class OutputWindowSettings
	{
		[Prefs("cloud.General Settings.Output Windows.Compile Errors", "Default Output Window Text Style", "CompileErrorsTextSettings", ePrefType.ProjectLocal, new object[] { false })]
		public TextStyle TextSettings { get; set; }

		public OutputWindowSettings()
		{
			// Defaults to white text in the code editor's default font, and registers that style
			// under "compile_errors_default".
			TextSettings = new TextStyle(Colour.White, CodeEditorColours.DefaultCodeFont, CodeEditorColours.DefaultCodeFontStyle, CodeEditorColours.DefaultCodeFontSize, CodeEditorColours.DefaultCodeFontAA);
			StyleManager.Set(TextSettings, "compile_errors_default");
		}
	}

	public static string GeneralError = "Error : ";

	public static string ProjectError = "Project Error : ";

	public static string SpineError = "Spine Error : ";

	public static string SequenceError = "Sequence Error : ";

	/// <summary>
	/// The leading colon is part of the marker. ParseConfigurationProblem expects lines shaped like
	/// "command,arg1,arg2:Configuration Problem : message", where the text before the first colon
	/// is a command to run.
	/// </summary>
	public static string ConfigurationProblem = ":Configuration Problem : ";

	/// <summary>
	/// A buffered line exactly equal to this phrase stops collection until Clear runs again.
	/// </summary>
	private const string DONE_PHRASE = "Igor complete.";

	/// <summary>
	/// Lines waiting to be parsed. Write fills this list and ProcessErrors empties it, both under a
	/// lock on the list.
	/// </summary>
	private static List<string> m_output = new List<string>();

	/// <summary>
	/// Set by the first successful Initialise and reset by Shutdown. A second Initialise while it
	/// is set only refocuses the window.
	/// </summary>
	public static CompileErrorsModule Instance = null;

	/// <summary>
	/// Gate for Write. The done phrase turns it off and Clear turns it back on.
	/// </summary>
	public static bool CompileErrorCheckingActive = true;

	/// <summary>
	/// Starts as a default so UpdateLabelFont works before Initialise, which replaces it with the
	/// stored preference.
	/// </summary>
	private static OutputWindowSettings Settings = new OutputWindowSettings();

	private static ModulePackage m_ide;

	private bool disposed;

	private static TableListBox m_errors;

	private static Window ms_window;

	private ContextMenu m_ContextMenu;

	public const string CMD_COPY = "compileerror_copy";

	public const string CMD_SELECTALL = "compileerror_selectall";

	private const string TextSettingsPref = "cloud.General Settings.Output Windows.Compile Errors";

	public ModulePackage Package => m_ide;

	public static bool IsActive => Instance != null;

	private static void UpdateLabelFont(Label _label)
	{
		// An aa value of 1 means no antialiasing; any other value gives standard antialiasing.
		// Styles other than bold and italic get no style flags.
		eAntiAliasMode antiAliasMode = ((Settings.TextSettings.aa == 1) ? eAntiAliasMode.None : eAntiAliasMode.Standard);
		eFontStyleFlags fontStyle = eFontStyleFlags.None;
		if (Settings.TextSettings.style == eFontStyle.bold)
		{
			fontStyle = eFontStyleFlags.Bold;
		}
		else if (Settings.TextSettings.style == eFontStyle.italic)
		{
			fontStyle = eFontStyleFlags.Italic;
		}
		_label.SetFont(Settings.TextSettings.name, (float)Settings.TextSettings.size, antiAliasMode, fontStyle);
		_label.ContentColour = Settings.TextSettings.colour;
	}

	public static void InitialisePreferences()
	{
		// The console and pre-process hooks are static, and Shutdown does not detach them.
		PreferencesManager.Register(typeof(OutputWindowSettings));
		StudioConsole.OnWrite += Write;
		WindowManager.OnPreProcess += ProcessErrors;
	}

	public void Initialise(ModulePackage _ide)
	{
		// Only one live instance is kept. A duplicate focuses the existing window and deactivates
		// itself.
		if (Instance != null)
		{
			if (ms_window != null)
			{
				_ide.WindowManager.SetFocus(ms_window);
			}
			PluginManager.DeactivateModule(GetType(), this);
			return;
		}
		// Uses the first element of the created layout. If it is not a Window, the module
		// deactivates before Instance is set.
		ms_window = _ide.WindowManager.CreateLayout("OutputPanel")[0] as Window;
		if (ms_window == null)
		{
			PluginManager.DeactivateModule(GetType(), this);
			return;
		}
		Settings = PreferencesManager.Get<OutputWindowSettings>();
		PreferencesManager.OnChange += OnPreferencesChanged;
		m_ide = _ide;
		Instance = this;
		ms_window.LocaliseTitle = "CompileErrors";
		m_errors = new TableListBox();
		m_errors.ScrollPanelFlags = eScrollPanelFlags.AlwaysVertical | eScrollPanelFlags.AlwaysHorizontal | eScrollPanelFlags.Drawable;
		m_errors.MultiSelect = true;
		ms_window.AddChildGadget(m_errors);
		_ide.WindowManager.AddWindow(ms_window, bMainIDE: false, bInitiallyVisible: false);
		ms_window.OnDestroyed += OnWindowDestroyed;
		UserPrefs.ProjectLayout.RegisterForSave(ms_window, this, SaveLayout, "show_compile_errors");
		bool layoutRestored = false;
		// A saved XmlNode in the first parameter restores position and dock state. Otherwise the
		// window is docked into a new tab of the project tab dock.
		if (_ide.Params != null && _ide.Params.Length != 0 && _ide.Params[0] is XmlNode xmlNode)
		{
			RestoreLayout(xmlNode);
			layoutRestored = true;
		}
		if (!layoutRestored)
		{
			IDockContainer dock = m_ide.WindowManager.GetDock(eDockContainerType.ProjectTab);
			int tabIndex = dock.CreateTab(ms_window.LocaliseTitle, null);
			dock.DockGadget(ms_window, tabIndex);
		}
		// Starts with the placeholder row, so an empty list still tells the user there are no
		// errors.
		AddNoErrorsMessage();
		m_ContextMenu = new ContextMenu();
		Button copyButton = (Button)m_ContextMenu.AddLocalisedEntry("TextEditor_Copy", null);
		copyButton.ThrowCommandToOwner = true;
		// These command names match the Function attributes on CopySelectedNodes and
		// SelectAllSelectedNodes, so the menu entries and the key bindings run the same code.
		copyButton.ClickCommand = "compileerror_copy";
		Button selectAllButton = (Button)m_ContextMenu.AddLocalisedEntry("TextEditor_SelectAll", null);
		selectAllButton.ThrowCommandToOwner = true;
		selectAllButton.ClickCommand = "compileerror_selectall";
		m_errors.ContextMenu = m_ContextMenu;
	}

	private void OnPreferencesChanged(List<string> _changes)
	{
		foreach (string change in _changes)
		{
			// Only change keys that include the compile errors preference path matter. The first
			// match reloads the settings and restyles every label in every row. The loop then
			// stops, so several matching keys cause a single restyle.
			if (!change.Contains("cloud.General Settings.Output Windows.Compile Errors"))
			{
				continue;
			}
			Settings = PreferencesManager.Get<OutputWindowSettings>();
			lock (m_errors)
			{
				foreach (GUIBase current in m_errors.Items)
				{
					List<GUIBase> list = new List<GUIBase>();
					current.FindGadgets(typeof(Label), list);
					foreach (GUIBase item in list)
					{
						UpdateLabelFont(item as Label);
					}
				}
			}
			break;
		}
	}

	[InputDefault("CTRL+C", "Copy")]
	[Function("compileerror_copy", "", "Copy all selected nodes", "command", null)]
	public void CopySelectedNodes()
	{
		string text = "";
		foreach (GUIBase gadgetSelection in m_errors.GadgetSelections)
		{
			// Each row holds one gadget whose first child is the label; ParseError uses the same
			// path to spot the placeholder. A newline follows each caption, so three selected rows
			// give three lines ending in a newline.
			string caption = (gadgetSelection.Gadgets[0].Gadgets[0] as Label).Caption;
			text = text + caption + "\n";
		}
		string result = null;
		SystemClipboard.SetText(text, ref result);
	}

	[InputDefault("CTRL+Insert", "")]
	[Function("compileerror_copy_win", "", "Copy all selected nodes", "command", null)]
	public void CopySelectedNodes_Win()
	{
		// On Windows this binding does nothing; on other systems it behaves like the copy command.
		if (global::Core.CoreOS.System.Platform.OSType != eOS.Windows)
		{
			CopySelectedNodes();
		}
	}

	[InputDefault("CTRL+SHIFT+A", "")]
	[Function("compileerror_selectall", "", "Select allnodes", "command", null)]
	public void SelectAllSelectedNodes()
	{
		for (int i = 0; i < m_errors.ItemCount; i++)
		{
			// Rows that are already selected are skipped, and selection is additive, so existing
			// selections stay.
			if (!m_errors.GadgetSelections.Contains(m_errors.Items[i]))
			{
				m_errors.SelectListItem(i, bAdditive: true);
			}
		}
	}

	[Function("CompileErrors_AddNoErrorsMessage", "build_finished", "Display no errors if build finished and no errors to show", "command", null)]
	public void AddNoErrorsMessage()
	{
		lock (m_errors)
		{
			// Adds the placeholder only when the list is empty, so it never sits beside real
			// errors.
			if (m_errors.ItemCount == 0)
			{
				m_errors.RemoveAllListItems();
				Label item = new Label();
				item.LocalisationCaption = "CompileErrors_NoErrors";
				UpdateLabelFont(item);
				GUIBase[] gadgets = new GUIBase[1] { item };
				GridLayout[] columnParams = new GridLayout[1]
				{
					new GridLayout(100f, eGridLayoutMode.Percentage)
				};
				m_errors.AddRow(gadgets, columnParams);
			}
		}
	}

	private void OnWindowDestroyed(GUIBase _g)
	{
		// Closing the window by any route ends the module.
		Shutdown();
	}

	private void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
	{
		new WindowInfo(ms_window, "Window").SaveLayout(_xmlDoc, _layoutNode);
	}

	private void RestoreLayout(XmlNode xmlNode)
	{
		WindowInfo windowInfo = new WindowInfo("Window");
		// Saved bounds are applied only if the layout loads. Dock state is restored either way.
		if (windowInfo.LoadLayout(xmlNode) != null)
		{
			ms_window.Left = windowInfo.left;
			ms_window.Top = windowInfo.top;
			ms_window.Width = windowInfo.width;
			ms_window.Height = windowInfo.height;
		}
		m_ide.RestoreDockState(ms_window);
	}

	private static void Write(eOutputType _WriteType, eOutputStream _stream, Guid _key, object _obj)
	{
		// Only writes to the output stream count. Nothing is buffered after the done phrase until
		// Clear runs.
		if ((_stream & eOutputStream.Output) == 0 || !CompileErrorCheckingActive)
		{
			return;
		}
		// The filter uses literal markers rather than the static fields, so editing those fields
		// does not change what gets buffered. Lines containing "[Error] (Issue " are buffered, but
		// they match no parser unless they also carry one of its markers.
		if (_obj is string text && (text.Contains("Project Error : ") || text.Contains("Error : ") || text.Contains("Spine Error : ") || text.Contains("Configuration Problem : ") || text.Contains("[Error] (Issue ") || text.Contains("Igor complete.")))
		{
			// One write can carry several CRLF-separated lines. Empty lines are dropped.
			string[] lines = text.Split(new string[1] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			lock (m_output)
			{
				foreach (string line in lines)
				{
					m_output.Add(line);
				}
			}
		}
	}

	private static void ProcessErrors(TimeSpan _dt)
	{
		if (m_errors == null)
		{
			return;
		}
		// Both locks are held while draining, so Write cannot add lines mid-loop. Lines are parsed
		// in arrival order and the buffer is cleared afterwards.
		lock (m_output)
		{
			lock (m_errors)
			{
				foreach (string item in m_output)
				{
					ParseError(item);
				}
				m_output.Clear();
			}
		}
	}

	private static void ParseError(string _line)
	{
		// The window is null after Shutdown. In that case the show_compile_errors command runs
		// before any rows are added.
		if (ms_window == null)
		{
			Command.execute("show_compile_errors");
		}
		// The placeholder is removed as soon as any buffered line is processed, even a line that
		// adds no row.
		if (1 == m_errors.ItemCount && "CompileErrors_NoErrors" == (m_errors.Items[0].Gadgets[0].Gadgets[0] as Label).LocalisationCaption)
		{
			m_errors.RemoveAllListItems();
		}
		// Write discards later lines until Clear runs. Lines already buffered in this pass are
		// still parsed.
		if (_line == "Igor complete.")
		{
			CompileErrorCheckingActive = false;
			return;
		}
		// Order matters: the project, spine and sequence markers all contain the general "Error :
		// " marker, so the general case is tested last. A line matching no marker adds no row but
		// still brings the window into focus.
		if (_line.Contains(ProjectError))
		{
			ParseProjectError(_line);
		}
		else if (_line.Contains(ConfigurationProblem))
		{
			ParseConfigurationProblem(_line);
		}
		else if (_line.Contains(SpineError))
		{
			ParseSpineError(_line);
		}
		else if (_line.Contains(SequenceError))
		{
			ParseSequenceError(_line);
		}
		else if (_line.Contains(GeneralError))
		{
			ParseGeneralError(_line);
		}
		m_ide.WindowManager.SetFocus(ms_window);
	}

	private static void ParseProjectError(string _line)
	{
		// Project errors appear as plain text with no double-click action.
		Label item = new Label(_line);
		item.StyleName = "basic_label";
		item.Caption = _line;
		UpdateLabelFont(item);
		GUIBase[] gadgets = new GUIBase[1] { item };
		GridLayout[] columnParams = new GridLayout[1]
		{
			new GridLayout(100f, eGridLayoutMode.Percentage)
		};
		m_errors.AddRow(gadgets, columnParams);
		m_errors.UpdateRowColouring();
	}

	private static void ParseConfigurationProblem(string _line)
	{
		Label label = new Label(_line);
		label.StyleName = "basic_label";
		// If the text after the marker starts with "$", it is a localisation key followed by
		// semicolon-separated arguments. For example, "$Key;a;b" gives key "Key" and arguments "a"
		// and "b". Otherwise the caption is everything after the first colon.
		string problem = _line.Substring(_line.IndexOf(ConfigurationProblem) + ConfigurationProblem.Length);
		if (problem.StartsWith("$"))
		{
			string[] parts = problem.Substring(1).Split(';');
			label.LocalisationCaption = parts.First();
			label.LocalisationArguments = parts.Skip(1).ToArray();
		}
		else
		{
			label.Caption = _line.Substring(_line.IndexOf(':') + 1);
		}
		UpdateLabelFont(label);
		GUIBase[] gadgets = new GUIBase[1] { label };
		GridLayout[] columnParams = new GridLayout[1]
		{
			new GridLayout(100f, eGridLayoutMode.Percentage)
		};
		TableRow tr = m_errors.AddRow(gadgets, columnParams);
		// For "open_x,p1,p2:Configuration Problem : ...", the text before the first colon splits
		// into command "open_x" and parameters "p1" and "p2". Double-click passes these to
		// Command.execute.
		string command = _line.Substring(0, _line.IndexOf(':'));
		string[] paramList = command.Split(',');
		command = paramList[0];
		paramList = paramList.Skip(1).ToArray();
		tr.OnMouseLeftDoubleClick += delegate
		{
			Command.execute(command, paramList);
		};
		m_errors.UpdateRowColouring();
	}

	private static void ParseSpineError(string _line)
	{
		// The sprite name is the text between the first and second colons, so "Spine Error : spr_a
		// : bad data" yields "spr_a".
		string sprite_name = _line.Split(':')[1].Trim();
		Label label = new Label(_line);
		label.StyleName = "basic_label";
		UpdateLabelFont(label);
		label.Caption = _line;
		GUIBase[] gadgets = new GUIBase[1] { label };
		GridLayout[] columnParams = new GridLayout[1]
		{
			new GridLayout(100f, eGridLayoutMode.Percentage)
		};
		TableRow tableRow = m_errors.AddRow(gadgets, columnParams);
		// The row is added even when no sprite of that name exists. The miss is then logged and
		// the row gets no double-click action.
		GMSprite sprite = ResourcesHelper.RetrieveResourceByName(sprite_name) as GMSprite;
		if (sprite == null)
		{
			StudioConsole.WriteLine("Sprite {0} with spine error doesn't exist in project", sprite_name);
			Log.WriteLine(eLog.Critical, "Sprite {0} with spine error doesn't exist in project", sprite_name);
		}
		else
		{
			tableRow.OnMouseLeftDoubleClick += delegate
			{
				ResourcesHelper.OpenResourceEditor(sprite);
			};
		}
		m_errors.UpdateRowColouring();
	}

	/// <summary>
	/// Builds a row in the same way as ParseSpineError. Double-click opens the sequence editor with
	/// a Result that can carry a moment keyframe and an event index taken from the line.
	/// </summary>
	private static void ParseSequenceError(string _line)
	{
		string sequence_name = _line.Split(':')[1].Trim();
		Label label = new Label(_line);
		label.StyleName = "basic_label";
		UpdateLabelFont(label);
		label.Caption = _line;
		GUIBase[] gadgets = new GUIBase[1] { label };
		GridLayout[] columnParams = new GridLayout[1]
		{
			new GridLayout(100f, eGridLayoutMode.Percentage)
		};
		TableRow tableRow = m_errors.AddRow(gadgets, columnParams);
		GMSequence sequence = ResourcesHelper.RetrieveResourceByName(sequence_name) as GMSequence;
		Result metadata = new Result();
		if (sequence == null)
		{
			StudioConsole.WriteLine("Sequence error cannot find the sequence in project", sequence_name);
			Log.WriteLine(eLog.Critical, "Sequence error cannot find the sequence in project", sequence_name);
		}
		else
		{
			if (_line.ToLower().Contains("moment") && _line.ToLower().Contains("keyframe"))
			{
				string[] keyframeSeparators = new string[1] { "| at Keyframe: " };
				string[] keyframeParts = _line.Split(keyframeSeparators, StringSplitOptions.None);
				if (keyframeParts.Length > 1)
				{
					// The text after "| at Keyframe: " is parsed as a float. A failed parse leaves
					// the keyframe at zero.
					float.TryParse(keyframeParts[1], out metadata.m_seqMomentKeyframe);
				}
			}
			if (_line.ToLower().Contains("event"))
			{
				// The presence test ignores case, but the split uses the exact lowercase "event"
				// plus "-". The third piece, trimmed of spaces and quotes, is the event name. For
				// example, 'Sequence Error : s1 : event - "Foo"' splits into three pieces, the
				// last giving "Foo".
				string[] eventSeparators = new string[2] { "event", "-" };
				string[] eventParts = _line.Split(eventSeparators, StringSplitOptions.None);
				if (eventParts.Length > 2)
				{
					string eventName = eventParts[2].Trim().Trim('"');
					// The first EventNames entry that contains the parsed name, ignoring case,
					// sets the index. With no match, the index stays as the new Result had it.
					for (int i = 0; i < SequenceEventConstants.EventNames.Length; i++)
					{
						if (SequenceEventConstants.EventNames[i].ToLower().Contains(eventName.ToLower()))
						{
							metadata.m_seqEventId = i;
							break;
						}
					}
				}
			}
			tableRow.OnMouseLeftDoubleClick += delegate
			{
				ResourcesHelper.OpenResourceEditor(sequence, null, metadata);
			};
		}
		m_errors.UpdateRowColouring();
	}

	private static void ParseGeneralError(string _line)
	{
		Label label = new Label(_line);
		label.StyleName = "basic_label";
		UpdateLabelFont(label);
		// UpdateErrorCaption may swap in a localised caption. It returns search metadata, which
		// can be null, while the raw line stays in Tag.
		Result metadata = UpdateErrorCaption(label, _line);
		label.Tag = _line;
		GUIBase[] gadgets = new GUIBase[1] { label };
		GridLayout[] columnParams = new GridLayout[1]
		{
			new GridLayout(100f, eGridLayoutMode.Percentage)
		};
		m_errors.AddRow(gadgets, columnParams).OnMouseLeftDoubleClick += delegate
		{
			SearchReplace.Open(metadata);
		};
		m_errors.UpdateRowColouring();
	}

	/// <summary>
	/// Turns a general error line into localised caption arguments and a Result that tells the
	/// search window what to locate. The result from CommonErrorParsing comes first. The two
	/// recognised variable-error forms then override the caption and fill in the resource, type and
	/// variable name, creating a Result if none was parsed.
	/// </summary>
	private static Result UpdateErrorCaption(Label _error, string _line)
	{
		Result result = null;
		if (_line != null)
		{
			result = CommonErrorParsing.ParseCompileError(_line);
			// Line numbers are shown one-based, so a parsed lineNum of 41 appears as 42. A value
			// below zero leaves the raw caption.
			if (result != null && result.lineNum > -1)
			{
				_error.LocalisationCaption = "CompileError_Info";
				_error.LocalisationArguments = new string[3]
				{
					result.name,
					(result.lineNum + 1).ToString(),
					result.context
				};
			}
			if (_line.StartsWith("Error : Undefined variable"))
			{
				// The path is the text inside the first pair of single quotes. The variable name
				// is whatever follows the last quote once the final character is dropped. For
				// "Error : Undefined variable 'a/b' referenced in obj_c's variable 'hp'", this
				// gives path "a/b", variable "hp" and, in the object branch, object "obj_c".
				string path = _line.Remove(0, _line.IndexOf("'", StringComparison.Ordinal) + 1);
				path = path.Substring(0, path.IndexOf("'", StringComparison.Ordinal));
				string variableName = _line.Remove(_line.Length - 1, 1);
				variableName = variableName.Substring(variableName.LastIndexOf("'", StringComparison.Ordinal) + 1);
				if (result == null)
				{
					result = new Result();
				}
				// In the instance form, the instance name runs from "instance " to "'s" and the
				// room name from "in room " to " in inst". The room, and the instance found on its
				// layers, are attached when they exist.
				if (_line.Contains(" instance "))
				{
					string instanceName = _line.Remove(0, _line.IndexOf("instance ", StringComparison.Ordinal) + "instance ".Length).Trim(' ');
					instanceName = instanceName.Substring(0, instanceName.IndexOf("'s", StringComparison.Ordinal));
					string roomName = _line.Remove(0, _line.IndexOf("in room ", StringComparison.Ordinal) + "in room ".Length).Trim(' ');
					roomName = roomName.Substring(0, roomName.IndexOf(" in inst", StringComparison.Ordinal));
					GMRoom room = ResourcesHelper.RetrieveResourceByName(roomName) as GMRoom;
					if (room != null)
					{
						result.resource = room;
						GMRInstance instance = GMRoomHelper.FindInstance(room.layers, instanceName);
						if (instance != null)
						{
							result.subresource = instance;
						}
					}
					result.type = ResultType.INSTANCE_VAR;
					_error.LocalisationCaption = "CompileError_InstVar";
					_error.LocalisationArguments = new string[4] { path, instanceName, variableName, roomName };
				}
				else
				{
					string objectName = _line.Remove(0, _line.IndexOf("referenced in ", StringComparison.Ordinal) + "referenced in ".Length);
					objectName = objectName.Substring(0, objectName.IndexOf("'s", StringComparison.Ordinal));
					_error.LocalisationCaption = "CompileError_ObjVar";
					_error.LocalisationArguments = new string[3] { path, objectName, variableName };
					GMObject gmObject = ResourcesHelper.RetrieveResourceByName(objectName) as GMObject;
					if (gmObject != null)
					{
						result.resource = gmObject;
					}
					result.type = ResultType.OBJECT_VAR;
				}
				result.ObjectVariableName = variableName;
			}
			else if (_line.StartsWith("Error : Not expecting "))
			{
				// Consumes the line from left to right. "Error : Not expecting real 5 assigned in
				// room rm_a inst_b's variable 'speed' (expected string)" gives found type "real",
				// assigned name "5", room "rm_a", owner "inst_b", variable "speed" and expected
				// type "string". Without the "room " part, the owner is looked up directly as a
				// resource.
				_line = _line.Remove(0, "Error : Not expecting ".Length);
				string foundType = _line.Substring(0, _line.IndexOf(" ", StringComparison.Ordinal));
				_line = _line.Remove(0, foundType.Length + 1);
				string assignedName = _line.Substring(0, _line.IndexOf(" assigned in ", StringComparison.Ordinal));
				_line = _line.Remove(0, assignedName.Length + " assigned in ".Length);
				string roomName = null;
				if (_line.StartsWith("room "))
				{
					_line = _line.Remove(0, "room ".Length);
					roomName = _line.Substring(0, _line.IndexOf(" ", StringComparison.Ordinal));
					_line = _line.Remove(0, roomName.Length + 1);
				}
				string ownerName = _line.Substring(0, _line.IndexOf("'s variable", StringComparison.Ordinal)).Trim(' ');
				_line = _line.Remove(0, ownerName.Length + "'s variable '".Length);
				string variableName = _line.Substring(0, _line.IndexOf("' (", StringComparison.Ordinal));
				_line = _line.Remove(0, variableName.Length + "' (expected ".Length);
				string expectedType = _line.Substring(0, _line.IndexOf(")", StringComparison.Ordinal));
				// Each type name becomes a localisation key by being appended to the enum key
				// prefix.
				string localisedFoundType = Language.GetString("ListBoxEnum_eObjectPropertyType_" + foundType);
				string localisedExpectedType = Language.GetString("ListBoxEnum_eObjectPropertyType_" + expectedType);
				if (result == null)
				{
					result = new Result();
				}
				if (roomName != null)
				{
					if (ResourcesHelper.RetrieveResourceByName(roomName) is GMRoom room)
					{
						result.resource = room;
						GMRInstance instance = GMRoomHelper.FindInstance(room.layers, ownerName);
						if (instance != null)
						{
							result.subresource = instance;
						}
					}
					result.type = ResultType.INSTANCE_VAR;
					_error.LocalisationCaption = "CompileError_ObjVar_WrongTypeRoom";
					_error.LocalisationArguments = new string[6]
					{
						localisedFoundType,
						assignedName,
						roomName,
						ownerName,
						variableName,
						localisedExpectedType
					};
				}
				else
				{
					ResourceBase resource = ResourcesHelper.RetrieveResourceByName(ownerName);
					if (resource != null)
					{
						result.resource = resource;
					}
					result.type = ResultType.OBJECT_VAR;
					_error.LocalisationCaption = "CompileError_ObjVar_WrongType";
					_error.LocalisationArguments = new string[5] { localisedFoundType, assignedName, ownerName, variableName, localisedExpectedType };
				}
				result.ObjectVariableName = variableName;
			}
		}
		return result;
	}

	private void Clear()
	{
		// Re-enables collection so the next build's output is buffered again.
		CompileErrorCheckingActive = true;
		lock (m_errors)
		{
			if (m_errors != null)
			{
				m_errors.RemoveAllListItems();
			}
		}
	}

	[Function("clear_on_run", "run_program", "Clear on start of compile", "function", null)]
	public void ClearOnRun()
	{
		Clear();
	}

	[Function("clear_on_debug", "debug_program", "Clear on start of compile", "function", null)]
	public void ClearOnDebug()
	{
		Clear();
	}

	[Function("clear_on_package", "package_program", "Clear on start of package", "function", null)]
	public void ClearOnPackage()
	{
		Clear();
	}

	[Function("close_compile_errors", "close_project_layout", "Close the compiler errors window", "function", null)]
	public void OnCloseProject()
	{
		Shutdown();
	}

	private void Shutdown()
	{
		if (Instance != null)
		{
			if (ms_window != null)
			{
				// The handler is removed before closing so that Close does not re-enter Shutdown
				// through OnWindowDestroyed. Clearing Instance makes later calls do nothing.
				ms_window.OnDestroyed -= OnWindowDestroyed;
				ms_window.Close();
				ms_window = null;
			}
			PreferencesManager.OnChange -= OnPreferencesChanged;
			PluginManager.DeactivateModule(GetType(), this);
			Instance = null;
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		// Only records disposal; the flag turns repeat calls into no-ops.
		if (!disposed)
		{
			disposed = true;
		}
	}

	~CompileErrorsModule()
	{
		Dispose(false);
	}
}
