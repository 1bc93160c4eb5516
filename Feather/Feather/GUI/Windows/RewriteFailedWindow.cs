/*
 * Shows a modal dialog listing lint messages in a scrollable table, one row per message with an
 * icon, code, text, resource name, line and column. The constructor attaches the dialog layout
 * first, then puts a header grid and the table into the content panel and adds every message. Show
 * creates the window, registers it with the IDE window manager and focuses it. OK and Escape both
 * close the dialog and hand focus back to the parent, and double-clicking a row jumps to that
 * message in its document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace DalroMex.Feather.GUI.Windows;

public sealed class RewriteFailedWindow : Window {
    private readonly TableListBox errors;
    /// <summary>
    /// Both gadgets are found by name on every access, so they only resolve after the layout is
    /// added in the constructor.
    /// </summary>
    private StackPanel ContentStackPanel => FindGadget<StackPanel>("ContentStackPanel");
    private Button     ButtonOk          => FindGadget<Button>("ButtonOK");

    /// <summary>
    /// Icon paths under the current skin's Feather images, keyed by lint type; Ignore has no entry
    /// and is filtered out in Add before lookup.
    /// </summary>
    private readonly Dictionary<LintType, string> lintIcons = new() {
        {LintType.Error, RalvoVel.Combine("${current_skin}", "Images", "Feather", "LintError.png")},
        {LintType.Warn, RalvoVel.Combine("${current_skin}", "Images", "Feather", "LintWarn.png")},
        {LintType.Suggestion, RalvoVel.Combine("${current_skin}", "Images", "Feather", "LintSuggestion.png")},
    };

    public RewriteFailedWindow(LintMessageCollection messages) {
        if (messages == null) {
            throw new ArgumentNullException(nameof(messages));
        }

        // The layout must be attached before ButtonOk and ContentStackPanel are touched below.
        LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("RefactorFailedDialog"));
        LayoutCreated();

        LocaliseTitle  = "Feather_RefactorFailedDialog_Title";
        AcceptButtonID = "ButtonOK";
        WindowFlags    = eWindowFlags.CloseButton | eWindowFlags.ModalSibling;
        Width          = new GUIAlignmentInput(800f, eGUIAlignmentMode.Pixel, true);
        Height         = new GUIAlignmentInput(360, eGUIAlignmentMode.Pixel, true);
        ButtonOk.OnButtonClick += ButtonOK_OnClick;
        // Escape runs the same close as OK; the handler returns true for every key.
        OnKeyDown += delegate(Key key, Scancode _, KeyModifiers _, bool _) {
            if (key == Key.Escape) {
                ButtonOK_OnClick();
            }

            return true;
        };

        // Message rows go into this table, which scrolls both horizontally and vertically.
        errors = new TableListBox {ScrollPanelFlags = eScrollPanelFlags.HorizontalScroll | eScrollPanelFlags.VerticalScroll};

        // The header is added first so it sits above the table in the stack panel.
        ContentStackPanel.AddGadget(BuildHeaderGadget());
        ContentStackPanel.AddGadget(errors);

        foreach (LintMessage message in messages) {
            Add(message);
        }
    }

    private void ButtonOK_OnClick() {
        Close();
        // parent comes from the base window; focus is handed back to it after closing.
        FeatherModule.Instance.Ide.WindowManager.SetFocus(parent);
    }

    /// <summary>
    /// Seven columns that line up with the row layouts in Add: fixed widths for code, resource,
    /// line and column, and the message column taking the remaining width. Columns 0 and 6 hold
    /// empty labels, and in rows column 0 uses a default layout instead of 36 pixels.
    /// </summary>
    private GUIBase BuildHeaderGadget() {
        Grid grid = new();
        grid.InsertColumn(0, new GridLayout(36f, eGridLayoutMode.Pixel));
        grid.InsertColumn(1, new GridLayout(64, eGridLayoutMode.Pixel));
        grid.InsertColumn(2, new GridLayout(100, eGridLayoutMode.RemainderProportion));
        grid.InsertColumn(3, new GridLayout(120, eGridLayoutMode.Pixel));
        grid.InsertColumn(4, new GridLayout(48, eGridLayoutMode.Pixel));
        grid.InsertColumn(5, new GridLayout(32, eGridLayoutMode.Pixel));
        grid.InsertColumn(6, new GridLayout(16, eGridLayoutMode.Pixel));

        const int row = 0;
        grid.AddGadget(new Label("")                      , row, 0);
        grid.AddGadget(new Label("Code") {StyleName     = "basic_label"}      , row, 1);
        grid.AddGadget(new Label("Message") {StyleName  = "basic_label"}      , row, 2);
        grid.AddGadget(new Label("Resource") {StyleName = "basic_label"}      , row, 3);
        grid.AddGadget(new Label("Line") {StyleName     = "basic_label"}      , row, 4);
        grid.AddGadget(new Label("Column") {StyleName   = "basic_label"}      , row, 5);
        grid.AddGadget(new Label(""), row, 6);

        grid.Height = new GUIAlignmentInput(24f, eGUIAlignmentMode.Pixel, true);
        grid.Width  = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage);

        return grid;
    }

    /// <summary>
    /// Adds one table row per message, and Ignore messages produce none. Cells and their layouts
    /// must keep the same seven-column order as the header grid.
    /// </summary>
    [SuppressMessage("ReSharper", "CanSimplifyDelegateTypeWithConvertToLambda")]
    private void Add(LintMessage message) {
        if (message == null) {
            throw new ArgumentNullException(nameof(message));
        }

        if (message.Type == LintType.Ignore) {
            return;
        }

        // A null context yields an empty resource name instead of a null label.
        string file = FeatherModule.Instance.Project.Contexts[message.StartToken.Resource]?.Name ?? "";
        errors.AddRow(
            new GUIBase[] {
                new Image {
                    // The type must be Error, Warn or Suggestion here, the only keys in lintIcons.
                    ImagePath   = lintIcons[message.Type],
                    WidthFlags  = eGUIAlignmentFlags.None,
                    Margin      = new[] {new GUIMeasurement(5)}
                },
                new Label(message.Code) {StyleName                        = "basic_label"},
                new Label(message.Content) {StyleName                     = "basic_label"},
                new Label(file) {StyleName                                = "basic_label"},
                new Label(message.StartToken.Line.ToString()) {StyleName  = "basic_label"},
                new Label(message.StartToken.Column.ToString()) {StyleName= "basic_label"},
                new Label("") {StyleName= "basic_label"},
            }, new[] {
                new GridLayout(),
                new GridLayout(64, eGridLayoutMode.Pixel),
                new GridLayout(1, eGridLayoutMode.RemainderProportion),
                new GridLayout(120, eGridLayoutMode.Pixel),
                new GridLayout(48, eGridLayoutMode.Pixel),
                new GridLayout(32, eGridLayoutMode.Pixel),
                new GridLayout(16, eGridLayoutMode.Pixel)
            }).OnMouseLeftDoubleClick.DoEveryTime(delegate(float _, float _, eMouseButtons _) {
                                             // Each row's handler captures its own message, so
                                             // double-clicking any row opens that message's
                                             // location.
                                             message.GoToInDocument();
                                         });
    }

    /// <summary>
    /// Builds and displays the dialog; a null messages collection makes the constructor throw
    /// before anything is shown.
    /// </summary>
    public static void Show(LintMessageCollection messages, GUIBase parent) {
        RewriteFailedWindow window = new(messages);
        FeatherModule.Instance.Ide.WindowManager.AddWindow(window, false, false);
        FeatherModule.Instance.Ide.WindowManager.SetFocus(window);
    }
}
