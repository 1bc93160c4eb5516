/*
 * Supplies go-to results for workspace symbols by asking the language server client registered for
 * the "source.gml" scope, and wraps each returned symbol as a DriverResult. Result rows are drawn
 * with gadgets from a pool that grows as needed. OnNewSearch must run before each search's
 * GetSearchResultGadget calls so that the pool is reused from its start. When the user picks a
 * result, the symbol's file is resolved to a resource, opened through DocumentWorkspaceManager,
 * and the cursor is moved to the symbol's range.
 */
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GoTo;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;

namespace SolbeTec.GUI.Gadgets.TextEditor2;

public sealed class GoToTypeDriver : IGoToDriver
{
    /// <summary>
    /// Holds a created result layout together with its "caption", "type" and "icon" children, found
    /// by name once, so a pooled gadget can be refilled without searching it again.
    /// </summary>
    private class DriverGadget : IDriverGadget
    {
        public readonly GUIBase Gadget;
        public readonly Label NameLabel;
        public readonly Label TypeLabel;
        public readonly Image Icon;

        public GUIBase CategoryCell => TypeLabel.parent;
        public string CategoryTooltip => null;

        public GUIBase NameCell => NameLabel.parent;
        public string NameTooltip { get; set; }

        public DriverGadget(GUIBase _gadget)
        {
            Gadget = _gadget;
            NameLabel = _gadget.FindGadget<Label>("caption", true);
            TypeLabel = _gadget.FindGadget<Label>("type", true);
            Icon = _gadget.FindGadget<Image>("icon", true);
        }
    }

    /// <summary>
    /// The symbol kind's name becomes the result's Category, which GetSearchResultGadget shows in
    /// TypeLabel.
    /// </summary>
    private class DriverResult : GoToResult
    {
        public SymbolInformation Symbol { get; }

        public DriverResult(IGoToDriver driver, SymbolInformation symbol)
            : base(driver, System.DateTime.MinValue, 100, symbol.Name, symbol.Kind.ToString())
        {
            Symbol = symbol;
        }
    }

    public string DriverName => "GoTo_Driver_Types";

    public string DriverDescription => "GoTo_Driver_Types_Description";

    private readonly List<DriverGadget> gadgetPool;
    /// <summary>
    /// Counts how many pooled gadgets the current search has handed out. It is reset at the start
    /// of each search, so the pool is reused from the beginning.
    /// </summary>
    private int createdGadgets;

    public GoToTypeDriver()
    {
        // 64 is only the starting capacity; the pool grows past it when a search needs more
        // gadgets.
        gadgetPool = new List<DriverGadget>(64);
    }

    public void OnNewSearch()
    {
        createdGadgets = 0;
    }

    public IEnumerable<GoToResult> FindResults(string query)
    {
        LspClient lsp = LanguageManager.GetLspClientForTmScope("source.gml");
        if (lsp == null)
        {
            yield break;
        }

        IEnumerable<SymbolInformation> infos;
        try
        {
            // Because this is an iterator, the request is sent only when enumeration begins, and
            // .Result blocks until the server replies. Any exception, including one from a faulted
            // task, ends the sequence with no results.
            infos = lsp.AsyncRequestWorkspaceSymbols(query).Result;
        }
        catch
        {
            yield break;
        }

        if (infos == null)
            yield break;

        foreach (SymbolInformation info in infos)
        {
            yield return new DriverResult(this, info);
        }
    }

    public GUIBase GetSearchResultGadget(GoToResult _result)
    {
        if (_result is not DriverResult result) return null;

        DriverGadget driver;
        // Example: the pool holds 3 gadgets and createdGadgets is 3, so a new layout is created
        // and appended, and the pool grows to 4. After OnNewSearch, index 0 is handed out again.
        if (gadgetPool.Count > createdGadgets)
        {
            driver = gadgetPool[createdGadgets];
        }
        else
        {
            List<IGadget> resultGadgets = LayoutManager.CreateLayout("GoTo_Resource_Driver");
            // On failure this returns before the counter is incremented, so the slot stays free.
            if (resultGadgets == null || !resultGadgets.Any()) return null;

            driver = new DriverGadget(resultGadgets[0] as GUIBase);
            gadgetPool.Add(driver);
        }
        createdGadgets++;

        driver.NameLabel.Caption = result.Name;
        driver.TypeLabel.Caption = result.Category;
        driver.Icon.FontImagePath = SymbolKindToFontImagePath(result.Symbol.Kind);
        driver.NameTooltip = "";

        // Lets code that holds only the returned gadget get back to its DriverGadget.
        driver.Gadget.Tag = driver;
        return driver.Gadget;
    }

    /// <summary>
    /// Field and Property share one path, as do Enum and EnumMember; every other kind falls to the
    /// default path.
    /// </summary>
    private string SymbolKindToFontImagePath(SymbolKind kind)
    {
        switch (kind)
        {
            case SymbolKind.Function: return "[\"intellisense_icon_font\", \"\xE903\"]";
            case SymbolKind.Field: return "[\"intellisense_icon_font\", \"\xE909\"]";
            case SymbolKind.Variable: return "[\"intellisense_icon_font\", \"\xE905\"]";
            case SymbolKind.Property: return "[\"intellisense_icon_font\", \"\xE909\"]";
            case SymbolKind.Class: return "[\"intellisense_icon_font\", \"\xE901\"]";
            case SymbolKind.Enum: return "[\"intellisense_icon_font\", \"\xE902\"]";
            case SymbolKind.EnumMember: return "[\"intellisense_icon_font\", \"\xE902\"]";
            case SymbolKind.Constant: return "[\"intellisense_icon_font\", \"\xE900\"]";
            default: return "[\"intellisense_icon_font\", \"\xE908\"]";
        }
    }

    public void UserSelectedResult(GoToResult _searchResult)
    {
        if (_searchResult is not DriverResult searchResult) return;

        // The symbol's URI is turned into a file system path and then into a resource; if no
        // resource matches, the selection does nothing.
        ResourceBase resource = LanguageManager.ResolveAssetFromPath(searchResult.Symbol.Location.Uri.GetFileSystemPath());
        if (resource == null) return;
        DocumentWorkspace ws = DocumentWorkspaceManager.OpenExistingOrNew(resource, null);
        TextEditorPanel panel = ws.GetPanelForAsset<GUIBase>(resource) as TextEditorPanel;
        if (panel != null)
        {
            Position start = searchResult.Symbol.Location.Range.Start;
            Position end = searchResult.Symbol.Location.Range.End;
            panel.Cursor.Set(start.Line, start.Character, eCursorMode.Line);
            // Only the start and end columns are compared, so a range over several lines that
            // begins and ends at the same column sets no selection.
            if (start.Character != end.Character)
            {
                panel.Selection.Set(start.Line, start.Character, end.Line, end.Character);
            }
        }
    }

    public void Dispose()
    {
    }
}
