using System;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.Resources;

namespace SolbeTec.TextEditor2;

/// <summary>
/// A diagnostic is generated from the StyleCop language processing plugin
/// as well as from the GML compiler when caught.
/// </summary>
public sealed class DocumentDiagnostic
{
    /// <summary>
    /// A direct reference to the source asset (parent) of the diagnostic
    /// </summary>
    public ResourceBase SourceAsset { get; }

    /// <summary>
    /// The diagnostic's severity
    /// </summary>
    public DocumentDiagnosticSeverity Severity { get; }

    /// <summary>
    /// Zero-based order of character in a line/column system
    /// </summary>
    public int StartLine { get; }

    ///<inheritdoc cref="StartLine"/>
    public int StartColumn { get; }

    ///<inheritdoc cref="StartLine"/>
    public int EndLine { get; }

    ///<inheritdoc cref="StartLine"/>
    public int EndColumn { get; }

    /// <summary>
    /// The diagnostic code.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// The diagnostic message
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Display name of the source asset
    /// </summary>
    public string AssetName { get; }

    /// <summary>
    /// Return the LSP's underlying diagnostic
    /// </summary>
    internal Diagnostic LspDiagnostic { get; }

    /// <summary>
    /// Resolves the owning asset from the file path; when nothing resolves, SourceAsset is null and
    /// AssetName shows the unknown-asset text.
    /// </summary>
    internal DocumentDiagnostic(Diagnostic x, string sourceFile)
    {
        ResourceBase am = LanguageManager.ResolveAssetFromPath(sourceFile);

        LspDiagnostic = x;
        SourceAsset = am;
        AssetName = GetResourceBaseName(am);
        // Information and a missing severity both map to None, as does any other value.
        Severity = x.Severity switch
        {
            DiagnosticSeverity.Error => DocumentDiagnosticSeverity.Error,
            DiagnosticSeverity.Warning => DocumentDiagnosticSeverity.Warn,
            DiagnosticSeverity.Hint => DocumentDiagnosticSeverity.Suggestion,
            _ => DocumentDiagnosticSeverity.None
        };
        StartLine = x.Range.Start.Line;
        StartColumn = x.Range.Start.Character;
        EndLine = x.Range.End.Line;
        EndColumn = x.Range.End.Character;
        // Only a string code is kept; a numeric code leaves Code null.
        Code = x.Code?.String;

        Message = x.Message;
    }

    /// <summary>
    /// Columns and the source asset do not feed the hash, so diagnostics differing only there hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Severity, StartLine, EndLine, Code, Message);

    /// <summary>
    /// Opens the document, including the panel and jumping to the location.
    /// </summary>
    public void GoToInDocument()
    {
        ResourceBase topParent;

        // Asset is an event
        GMDnDAction? gda = SourceAsset as GMDnDAction;
        // A drag-and-drop action opens through its parent, and its UniqueHash then finds the code
        // gadget inside the grid.
        if (gda != null)
        {
            topParent = gda.parent;
        }
        // Asset isn't an event
        else
        {
            topParent = SourceAsset;
        }

        // Open asset, if not open, otherwise, switch to the asset tab
        DocumentWorkspace? doc = DocumentWorkspaceManager.OpenExistingOrNew(topParent);
        // Gives up quietly when no workspace or panel exists for the asset.
        if (doc?.GetPanelForAsset<GUIBase>(topParent) is not GUIBase child)
        {
            // Asset isn't in a document anymore
            return;
        }

        // Behavior: Scroll to the location
        TextEditorPanel? tep;

        // Asset is a proper code asset
        if (child is TextEditorPanel tepDirect)
        {
            tep = tepDirect;
        }
        // Asset inside DnD workspace
        else if (child is IDnDWorkspaceGrid && gda != null)
        {
            var (node, dti) = ((IDnDWorkspaceGrid)child).FindDndGadget<DnDCodeInput.DnDCodeInput2>(gda.UniqueHash);
            if (node != null && dti != null)
            {
                ((IDnDWorkspaceGrid)child).PanToNode(node);

                tep = dti.Tep2;
            }
            else
            {
                // Can't find node?
                tep = null;
            }
        }
        else
        {
            tep = null;
        }

        // Move the text cursor
        if (tep != null)
        {
            IDE.WindowManager.SetFocus(tep, true);
            // Runs once on the next window pre-process pass, after the focus change above.
            SolbeTec.GUI.WindowManager.OnPreProcess.DoOnce(_ =>
            {
                // Column int.MaxValue first puts the cursor at the line's far end, then it moves
                // back to StartColumn.
                tep.Cursor.Set(StartLine, int.MaxValue, eCursorMode.Line);
                tep.Cursor.Set(StartLine, StartColumn, eCursorMode.Line);

                // Select the entire error area
                tep.Selection.Set(StartLine, StartColumn, EndLine, EndColumn);

                // Add the selected location to history
                tep.Cursor.PushHistory();
            });
        }
    }

    /// <summary>
    /// Builds "owner : detail" names, with " : UniqueHash" appended for drag-and-drop actions, e.g.
    /// "A : B : C".
    /// </summary>
    private static string GetResourceBaseName(ResourceBase resource)
    {
        if (resource is null)
        {
            return Language.GetString("DiagnosticWindow_UnknownAsset");
        }

        // Fetch moment as top-level asset
        string assetName;

        string? uidForEvent;
        if (resource is GMDnDAction gda)
        {
            // Select the top-level asset
            resource = gda.parent;

            // Store UID for connecting the name
            uidForEvent = gda.UniqueHash;
        }
        else
        {
            uidForEvent = null;
        }

        // A moment's parent is tested before the resource type, so moment children never reach the
        // event or instance branches.
        if (resource.parent is GMMoment mom)
        {
            assetName = mom.parent!.name + " : " + mom.moment.ToString();
        }
        // Fetch event name, if possible.
        else if (resource is GMEvent ev)
        {
            string localizedName = resource.parent!.name + " : ";
            string context = EventNames.GetShortName(ev, out string localizedNamePrefix, out string resourceNameEvData);
            // The localized context is a format template whose {0} takes the event data, or empty
            // when null; the prefix adds a trailing space only when present.
            string supplement = string.Format(
                (string.IsNullOrEmpty(localizedNamePrefix) ? string.Empty : (Language.GetString(localizedNamePrefix) + " ")) +
                Language.GetString(context),
                resourceNameEvData ?? string.Empty);
            assetName = localizedName + supplement;
        }
        // Fetch instance + item name.
        else if (resource is GMRInstance ins)
        {
            assetName = ins.OwnerResource.name + " : " + ins.name;
        }
        // Otherwise, fall back to normal name
        else
        {
            assetName = resource.name;
        }


        // Amend with event UID
        if (uidForEvent != null)
        {
            assetName += " : " + uidForEvent;
        }

        // Empty asset, weird...
        if (string.IsNullOrEmpty(assetName))
        {
            assetName = Language.GetString("DiagnosticWindow_UnknownAsset");
        }
        return assetName;
    }
}
