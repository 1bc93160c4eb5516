using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.ComponentModel;

using SolbeTec.Core.Utils;
using SolbeTec.User.UserPrefs;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
using SolbeTec.GUI.Layout;
using SolbeTec.TextEditor;
using SolbeTec.TextEditor.Preferences;
using FendaRen;
using CorePlugins.Attributes;


namespace SolbeTec.Plugins.MiscPlugins.OutputWindows
{
  /// <summary>
  /// The base class of the output window module
  /// </summary>
  public class OutputWindowBase
  {
    protected ModulePackage m_ide; // IDE interface
    protected bool disposed;

    /// <summary>
    /// Class used to queue output packets
    /// </summary>
    protected class OutputPacket
    {
      public OutputPacket(eOutputType _writetype, eOutputStream _stream, Guid _key, object _data)
      {
        writetype = _writetype;
        stream = _stream;
        key = _key;
        data = _data;
      }
      public eOutputType writetype;
      public eOutputStream stream;
      public Guid key;
      public object data;
    }
    public ModulePackage Package => m_ide;

    protected ConcurrentQueue<OutputPacket> StringsToOutput;
    private eOutputStream m_streamType;

    protected TextEditorPanel m_textPanel;

    #region Plugin Functions

    /// <summary>
    /// Closes the output window.
    /// </summary>
    [PluginFunction("close_output_window", "close_project_layout", "Close the output window")]
    public void close_output_window()
    {
      if (m_window != null)
      {
        m_window.Close(eWindowCloseReason.Cancel);
      }
    }

    #endregion

    private Window m_window;
    private ContextMenu m_contextMenu;

    public OutputWindowBase()
    {
    }

    /// <summary>
    /// Initialise this window
    /// </summary>
    protected bool Init(ModulePackage _ide, eOutputStream _stream, ref Window _window, string _dockTabTitle = null)
    {
      // Find the current layout and get the editor panel
      m_ide = _ide;
      m_streamType = _stream;

      if (_window != null)
      {
        _ide.WindowManager.SetFocus(_window);
        return false;
      }

      var gadgets = m_ide.WindowManager.CreateLayout("OutputPanel");
      m_window = gadgets[0] as Window;
      if (m_window == null)
        return false;

      _window = m_window;
      // hookup to the output mechanism
      StringsToOutput = new ConcurrentQueue<OutputPacket>();
      // Every handler hooked up here is removed in Shutdown, and the two must stay paired.
      // Otherwise a destroyed panel would keep receiving writes and ticks.
      StudioConsole.OnWrite.DoEveryTime(Write);

      // Receive Pre TimeStep handler to make sure things are ok to do
      WindowManager.OnPreProcess.DoEveryTime(ProcessEvent);

      // Register for shutdown
      m_window.OnDestroyed.DoEveryTime((_g) => { Shutdown(); return; });

      // Add the window to the layout
      m_ide.WindowManager.AddWindow(m_window);

      // Find the ide layout window
      XmlNode layout = null;
      if ((_ide.Params != null) && (_ide.Params.Length > 0))
      {
        layout = _ide.Params[0] as XmlNode;
        if (layout != null)
        {
          RestoreLayout(layout);
        }
      }

      // The panel is docked into the lower bar only when no saved layout was restored and a tab
      // title was supplied.
      if ((layout == null) && (_dockTabTitle != null))
      {
        IDockContainer docker = m_ide.WindowManager.GetDock(eDockContainerType.eBottom);
        int tab = docker.CreateTab(_dockTabTitle, null);
        docker.DockGadget(m_window, tab, true);
      }
      return true;
    }

    
    protected void CreateTextEditorPanel(Window _window, TextStyle _style = null, Document _existingDoc = null)
    {
      string docName = m_streamType.ToString();
      IDocumentSettings docSettings = GetTextEditorSettings(_style);

      CodeEditor codeEditor = TextEditorManager.TheCodeEditor;
      // A supplied document is reused. Otherwise a new one is created and named after the stream
      // flags.
      Document doc = _existingDoc ?? codeEditor.AddDocument(docName, null, null, string.Empty, docSettings, null);

      DocumentView docView = codeEditor.AddDocumentView(doc, null);
      // The view is read-only, so the only text that reaches it is appended here.
      docView.ReadOnly = true;

      m_textPanel = new TextEditorPanel();
      m_textPanel.LayoutID = new LayoutID("output_panel");
      m_textPanel.DocumentView = docView;
      m_textPanel.ShowGutter = false;
      docView.Viewer = m_textPanel;
      _window.AddChildGadget(m_textPanel, true);

      m_contextMenu = new ContextMenu();

      // Adds standard text editor one
      foreach (var menuEntry in TextEditorManager.TheCodeEditor.GetContextMenu(docView, true).MenuEntries)
      {
        TextEditorManager.AddContextMenuEntry(m_contextMenu, menuEntry);
      }

      m_textPanel.AddMenuOptions(m_contextMenu);

      // Add output windows options
      m_contextMenu.AddSeparator();
      m_contextMenu.AddLocalisedEntry("TextEditor_Clear", new ButtonClick(ClearOutput));
      m_contextMenu.AttachToGadget(m_textPanel, true);
    }

    protected IDocumentSettings GetTextEditorSettings(TextStyle _textStyle = null)
    {
      CodeEditorSettings settings = new CodeEditorSettings();
      settings.Options.ShowLineNumbers = false;
      settings.Options.EnableColourCoding = false;
      settings.Options.EnableCodeCompletion = false;
      settings.Options.AllowBlockComment = false;
      settings.Options.EnableContextMenu = true;
      // With an undo stack of 0, appended output is never recorded for undo.
      settings.Options.UndoStackSize = 0;

      if (_textStyle != null)
      {
        // Copy settings
        settings.Colours.NormalText.aa = _textStyle.aa;
        settings.Colours.NormalText.colour = _textStyle.colour;
        settings.Colours.NormalText.name = _textStyle.name;
        settings.Colours.NormalText.size = _textStyle.size;
        settings.Colours.NormalText.style = _textStyle.style;
      }

      IDocumentSettings editorSettings = new DocumentSettings(settings);
      return editorSettings;
    }

    /// <summary>
    /// outputs pieces of data to the output window using queueing and thresholding.  Not 100% safe as other
    /// threads may start outputing in the middle of output but good enough 99% of the time
    /// Threadsafe.
    /// </summary>
    /// <param name="_WriteType"></param>
    /// <param name="_key"></param>
    /// <param name="_obj"></param>
    protected void Write(eOutputType _WriteType, eOutputStream _stream, Guid _key, object _obj)
    {
      // Not interested
      if ((m_streamType & _stream) == 0) return;

      // We are just running too slowly so don't queue any more data
      if (StringsToOutput.Count > kMaxQueueSize) return;

      // The cap check and the enqueue are separate steps, so writers on other threads can take the
      // queue slightly past kMaxQueueSize. Once it is over the cap, new packets are dropped and
      // queued ones are kept.
      OutputPacket p = new OutputPacket(_WriteType, _stream, _key, _obj);
      StringsToOutput.Enqueue(p);
    }
    protected void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
    {
      WindowInfo windowInfo = new WindowInfo(m_window, "Window");
      windowInfo.SaveLayout(_xmlDoc, _layoutNode);
    }

    protected void RestoreLayout(XmlNode xmlNode)
    {
      // Assumes we're just restoring the window position

      WindowInfo info = new WindowInfo("Window");
      // When LoadLayout returns null, the window keeps its current position, but the dock state is
      // still restored.
      if (info.LoadLayout(xmlNode) != null)
      {
        m_window.Left = info.left;
        m_window.Top = info.top;
        m_window.Width = info.width;
        m_window.Height = info.height;
      }
      m_ide.RestoreDockState(m_window);
    }

    /// <summary>
    /// Max number of packets held in the output queue
    /// </summary>
    private const int kMaxQueueSize = 10000;
    // Max amount of output we'll every do per frame (so we don't freeze IDE)
    // This is because it's possible to overload the queue
    private const int kMaxOutputCount = 1000;

    /// <summary>
    /// Runs every pre-process tick. The count is taken once and capped at kMaxOutputCount, so
    /// packets that arrive during the loop wait for a later frame. For example, with 2,500 queued,
    /// 1,000 are shown now and the rest over the next two frames.
    /// </summary>
    protected virtual void ProcessEvent(TimeSpan _dt)
    {
      // Appending to the code editor can be SLOW, so we need to limit how much output we can
      // handle per frame or the IDE appears frozen.
      int processcount = Math.Min(StringsToOutput.Count, kMaxOutputCount);

      // Insert up to the permitted number of lines this update
      while (--processcount >= 0)
      {
        OutputPacket outputpacket;
        if (StringsToOutput.TryDequeue(out outputpacket))
        {
          Guid key = outputpacket.key;

          // A clear is handled in queue order, so it removes only output that was queued before
          // it.
          if (key == StudioConsole.CMD_Clear)
          {
            ClearOutput();
          }
          else
          {
            DisplayOutput(outputpacket);
          }
        }
      }
    }

    /// <summary>
    /// Data is either a List&lt;string&gt; or a string. Standard output gets a newline after every
    /// line, while other types are appended as given.
    /// </summary>
    protected virtual void DisplayOutput(OutputPacket p)
    {
      object obj = p.data;
      List<string> strData = obj as List<string>;
      string strSingleData = obj as string;
      eOutputType WriteType = p.writetype;

      if (m_textPanel == null) return;

      // Get the doc view
      DocumentView view = m_textPanel.DocumentView;
      if (view == null) return;

      // In the code editor - Is the cursor at the end?  If not, we should then not move it when we append more data (to simulate Visual Studio/Delphi type output)
      bool IsCursorAtEnd = view.CursorAtEnd();

      Document doc = view.GetDocument();

      string totalOutputString;
      if (strData != null)
      {
        var docBuilder = new StringBuilder();
        foreach (string line in strData)
        {
          if (WriteType == eOutputType.WriteLine)
          {
            docBuilder.AppendLine(line);
          }
          else
          {
            docBuilder.Append(line);
          }
        }
        totalOutputString = docBuilder.ToString();
      }
      else
      {
        // Debug Windows Don't append .. and always add a new line
        if (WriteType == eOutputType.WriteLine)
          totalOutputString = strSingleData + Environment.NewLine;
        else
          totalOutputString = strSingleData;
      }

      doc.AppendText(totalOutputString);

      // Now we just limit the output to about 1 million - This is better for performance of the code editor.
      var linecount = doc.GetLineCount();

      // Trimming starts only once the document passes 1,001,000 lines and then cuts it back to
      // 1,000,000. For example, 1,001,500 lines deletes the first 1,500. The kMaxOutputCount
      // margin means this runs once per overflow instead of on every append.
      if (linecount > 1000000 + kMaxOutputCount)
      {
        int linesToClear = linecount - 1000000;
        doc.DeleteLines(0, linesToClear);
      }

      // Point the cursor back at the end so the user sees the output they've just sent
      if (IsCursorAtEnd)
        view.SetCursorToEnd();
    }

    /// <summary>
    /// Only the document is cleared, and packets still in the queue are shown afterwards.
    /// </summary>
    protected virtual void ClearOutput()
    {
      var panel = m_textPanel;
      panel?.DocumentView.GetDocument().SetText("");
    }

    /// <summary>
    /// Return the output contained in this window as a string.
    /// </summary>
    public string GetOutput()
    {
        // This returns an empty string when the panel, view or document is missing.
        return m_textPanel?.DocumentView?.GetDocument()?.GetText() ?? "";
    }

    protected virtual void Shutdown()
    {
      if (m_contextMenu != null)
        m_contextMenu.Destroy();

      StudioConsole.OnWrite.Remove(Write);
      WindowManager.OnPreProcess.Remove(ProcessEvent);
    }
  }
}
