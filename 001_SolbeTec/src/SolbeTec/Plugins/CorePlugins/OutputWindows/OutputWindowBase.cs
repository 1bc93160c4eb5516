/*
 * Buffers console writes in a concurrent queue and drains them into a read-only text editor panel
 * on each window manager pre-process tick. Init builds the window from the "OutputPanel" layout,
 * subscribes Write to StudioConsole.OnWrite and ProcessEvent to WindowManager.OnPreProcess, and
 * hooks window destruction to Shutdown, which removes both subscriptions. CreateTextEditorPanel
 * must follow a successful Init, because DisplayOutput and ClearOutput do nothing while
 * m_textPanel is null. Subclasses override ProcessEvent, DisplayOutput and ClearOutput to render
 * their own payload kinds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using SolbeTec.TextEditor.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Plugins.Attributes;
using SolbeTec.User.UserPrefs;

using FendaRen;

namespace SolbeTec.Plugins.CorePlugins.OutputWindows
{
	internal class OutputWindowBase
	{
		/// <summary>
		/// One queued write: its type, target stream, a key that equal to StudioConsole.CMD_Clear
		/// means clear instead of print, and a payload that the display code casts to string or
		/// List&lt;string&gt;.
		/// </summary>
		protected class OutputPacket
		{
			public eOutputType writetype;
			public eOutputStream stream;
			public Guid key;
			public object data;

			public OutputPacket(eOutputType _writetype, eOutputStream _stream, Guid _key, object _data)
			{
				this.writetype = _writetype;
				this.stream = _stream;
				this.key = _key;
				this.data = _data;
			}
		}

		protected ModulePackage m_ide = null;
		protected bool disposed = false;
		/// <summary>
		/// Filled by Write and emptied by ProcessEvent; it is created in Init only after the window
		/// exists.
		/// </summary>
		protected ConcurrentQueue<OutputPacket> StringsToOutput = null;

		/// <summary>
		/// Used as a bit mask in Write, so a window can accept several streams.
		/// </summary>
		private eOutputStream m_streamType = eOutputStream.None;
		protected TextEditorPanel m_textPanel = null;
		private Window m_window = null;
		private ContextMenu m_contextMenu = null;

		/// <summary>
		/// Above this many waiting packets, Write drops new packets instead of queueing them.
		/// </summary>
		private const int kMaxQueueSize = 10000;
		/// <summary>
		/// Upper bound on packets the base ProcessEvent dequeues per tick.
		/// </summary>
		private const int kMaxOutputCount = 1000;
		/// <summary>
		/// Line limit for the document; trimming starts only 1000 lines past it.
		/// </summary>
		private const int kMaxLineCount = 1000000;

		public ModulePackage Package
		{
			get => m_ide;
		}

		[Attributes.Function("close_output_window", "close_project_layout", "Close the output window")]
		public void close_output_window()
		{
			if (m_window != null)
			{
				m_window.Close(eWindowCloseReason.cancel_dlg);
			}
		}

		/// <summary>
		/// Returns false and focuses the existing window when _window is already set, or returns
		/// false when the layout's first gadget is not a Window. On success it writes the new
		/// window back through _window, so the caller's slot records the single open instance.
		/// </summary>
		protected bool Init(ModulePackage _ide, eOutputStream _stream, ref Window _window, string _dockTabTitle = null)
		{
			m_ide = _ide;
			m_streamType = _stream;

			if (_window != null)
			{
				// already opened
				_ide.WindowManager.SetFocus(_window);
				return false;
			}

			List<SolbeTec.GUI.IGadget> windows = m_ide.WindowManager.CreateLayout("OutputPanel");
			m_window = windows[0] as Window;
			if (m_window == null)
			{
				return false;
			}
			_window = m_window;

			StringsToOutput = new ConcurrentQueue<OutputPacket>();

			StudioConsole.OnWrite += Write;
			WindowManager.OnPreProcess += ProcessEvent;

			// Ties cleanup to the window's lifetime, so the static event subscriptions made above
			// are released when the window goes.
			m_window.OnDestroyed += g => {
				Shutdown();
			};

			m_ide.WindowManager.AddWindow(m_window, false, false);

			// The first package parameter, when it is an XmlNode, holds a saved layout; otherwise
			// a given tab title docks the window into a new tab on the left dock.
			XmlNode xmlNode = null;
			if (_ide.Params?.Length > 0)
			{
				xmlNode = _ide.Params[0] as XmlNode;
				if (xmlNode != null)
				{
					RestoreLayout(xmlNode);
				}
			}

			if (xmlNode == null && _dockTabTitle != null)
			{
				// Restore the tabbed position to the left of the layout, if not already restored from XML
				SolbeTec.GUI.Gadgets.IDockContainer _dockpanel = m_ide.WindowManager.GetDock(eDockContainerType.Left_Dock, -1);
				int _tab = _dockpanel.CreateTab(_dockTabTitle, null);
				_dockpanel.DockGadget(m_window, _tab, true);
			}

			return true;
		}

		protected void CreateTextEditorPanel(Window _window, TextStyle _style = null)
		{
			// The document is named after the stream value, and the panel's LayoutID
			// "output_panel" is the name subclasses pass to FindGadget.
			string name = m_streamType.ToString();
			IDocumentSettings settings = GetTextEditorSettings(_style);

			CodeEditor editor = TextEditorManager.TheCodeEditor;
			Document document = editor.AddDocument(name, null, null, string.Empty, settings);
			DocumentView docView = editor.AddDocumentView(document, null, true);
			docView.ReadOnly = true;

			m_textPanel = new TextEditorPanel();
			m_textPanel.LayoutID = new SolbeTec.GUI.Layout.LayoutID("output_panel");
			m_textPanel.DocumentView = docView;
			m_textPanel.ShowGutter = false;
			docView.Viewer = m_textPanel;

			_window.AddChildGadget(m_textPanel, true);

			m_contextMenu = new ContextMenu();

			// Copies the editor's own context menu entries, then the panel's options, then a
			// separator and a Clear entry.
			foreach (ContextMenuItem i in TextEditorManager.TheCodeEditor.GetContextMenu(docView, true).MenuEntries)
			{
				TextEditorManager.AddContextMenuEntry(m_contextMenu, i, true);
			}

			m_textPanel.AddMenuOptions(m_contextMenu);


			m_contextMenu.AddSeparator();
			m_contextMenu.AddLocalisedEntry("TextEditor_Clear", ClearOutput);

			m_contextMenu.AttachToGadget(m_textPanel, true);
		}

		/// <summary>
		/// Turns off editing features for an output view; an undo stack size of 0 keeps appended
		/// output out of undo history. Only the normal text colour and font fields are copied from
		/// the style.
		/// </summary>
		protected IDocumentSettings GetTextEditorSettings(TextStyle _textStyle = null)
		{
			CodeEditorSettings settings = new CodeEditorSettings();
			settings.Options.ShowLineNumbers = false;
			settings.Options.EnableColourCoding = false;
			settings.Options.EnableCodeCompletion = false;
			settings.Options.AllowBlockComment = false;
			settings.Options.EnableContextMenu = true;
			settings.Options.UndoStackSize = 0;

			if (_textStyle != null)
			{
				settings.Colours.NormalText.aa = _textStyle.aa;
				settings.Colours.NormalText.colour = _textStyle.colour;
				settings.Colours.NormalText.name = _textStyle.name;
				settings.Colours.NormalText.size = _textStyle.size;
				settings.Colours.NormalText.style = _textStyle.style;
			}

			return new DocumentSettings(settings);
		}

		protected void Write(eOutputType _WriteType, eOutputStream _stream, Guid _key, object _obj)
		{
			////If this Window isn't the target output stream, no need to Write to it.
			if ((m_streamType & _stream) == eOutputStream.None)
			{
				return;
			}

			// Count and Enqueue are separate calls, so the limit is approximate; writes past it
			// are lost, not delayed.
			int queueSize = StringsToOutput.Count;

			if (queueSize > kMaxQueueSize)
			{
				return;
			}
			StringsToOutput.Enqueue(new OutputPacket(_WriteType, _stream, _key, _obj));
		}

		protected void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
		{
			WindowInfo window = new WindowInfo(m_window, "Window");
			window.SaveLayout(_xmlDoc, _layoutNode);
		}

		/// <summary>
		/// Saved bounds are applied only when LoadLayout returns non-null, but dock state is
		/// restored in both cases.
		/// </summary>
		protected void RestoreLayout(XmlNode xmlNode)
		{
			WindowInfo window = new WindowInfo("Window");
			if (window.LoadLayout(xmlNode) != null)
			{
				m_window.Left = window.left;
				m_window.Top = window.top;
				m_window.Width = window.width;
				m_window.Height = window.height;
			}
			m_ide.RestoreDockState(m_window);
		}

		protected virtual void ProcessEvent(TimeSpan _dt)
		{
			// The count is a snapshot capped at 1000, so packets arriving during the loop wait for
			// the next tick; a failed TryDequeue still uses up one iteration.
			int count = Math.Min(StringsToOutput.Count, kMaxOutputCount);
			while (--count >= 0)
			{
				OutputPacket outputPacket;
				if (StringsToOutput.TryDequeue(out outputPacket))
				{
					eOutputStream stream = outputPacket.stream;
					eOutputType writetype = outputPacket.writetype;
					Guid key = outputPacket.key;
					object data = outputPacket.data;

					// A clear packet empties the document and is never displayed itself.
					if (key == StudioConsole.CMD_Clear)
					{
						ClearOutput();
						continue;
					}

					DisplayOutput(outputPacket);
				}
			}
		}

		/// <summary>
		/// Standard output gets a newline after every string, including each entry of a
		/// List&lt;string&gt;; other write types are appended as they are.
		/// </summary>
		protected virtual void DisplayOutput(OutputPacket p)
		{
			object data = p.data;
			List<string> strList = data as List<string>;
			string myString = data as string;
			eOutputType writetype = p.writetype;

			if (m_textPanel == null)
			{
				return;
			}
			DocumentView _doc = m_textPanel.DocumentView;
			if (_doc == null)
			{
				return;
			}
			// Read before appending, so the view keeps following new output only if the cursor was
			// already at the end.
			bool cursorAtEnd = _doc.CursorAtEnd();
			Document document = _doc.GetDocument();

			if (strList != null)
			{
				StringBuilder sb = new StringBuilder();
				foreach (var s in strList)
				{
					if (writetype == eOutputType.output_standard)
					{
						// Adds a \r\n at the end of every line.
						sb.AppendLine(s);
					}
					else
					{
						sb.Append(s);
					}
				}
				myString = sb.ToString();
			}
			else if (writetype == eOutputType.output_standard)
			{
				myString += Environment.NewLine;
			}

			document.AppendText(myString);

			// Trim the oldest lines once the output grows well past the line limit
			int MaxLines = document.GetLineCount();
			if (MaxLines > kMaxLineCount + 1000)
			{
				// With 1,001,001 lines, endLine is 1001 and the oldest 1001 lines are removed,
				// leaving 1,000,000; the 1000-line margin keeps this from running on every append.
				int endLine = MaxLines - kMaxLineCount;
				document.DeleteLines(0, endLine);
			}

			if (cursorAtEnd)
			{
				_doc.SetCursorToEnd();
			}
		}

		protected virtual void ClearOutput()
		{
			TextEditorPanel panel = m_textPanel;
			if (panel != null)
			{
				panel.DocumentView.GetDocument().SetText("");
			}
		}

		/// <summary>
		/// Destroys the context menu and unsubscribes both events; the text panel and document are
		/// left as they are.
		/// </summary>
		protected virtual void Shutdown()
		{
			if (m_contextMenu != null)
			{
				m_contextMenu.Destroy();
			}

			StudioConsole.OnWrite -= Write;
			WindowManager.OnPreProcess -= ProcessEvent;
		}
	}
}
