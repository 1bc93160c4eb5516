/*
 * Builds an editor frame as a one-column, two-row grid. A fixed-height top bar holding three combo
 * boxes and a split button sits above a text editor panel for the given document. The first click
 * on the split button adds a second panel on the same document in a new row, with a horizontal
 * splitter. The IsSplitView flag stops later clicks from adding more, and SplitPanel stays
 * unassigned until that first split.
 */
using SolbeTec.Core.Utils;
using SolbeTec.TextEditor2;
using SolbeTec.TextEditor2.Text;
using SolbeTec.GUI.Gadgets.TextEditor2.Components;
using SolbeTec.GUI;
using SolbeTec.Core.CodeEditing;
using Core.CoreOS.Input;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets.TextEditor2;

public class TextEditorFrame : Grid
{
    /// <summary>
    /// Forwards to the main panel's document; a split panel is built on this same document
    /// instance.
    /// </summary>
    public SolbeTec.TextEditor2.Document Document => Panel.Document;
    public TextEditorPanel Panel { get; private set; } = null!;
    public TextEditorPanel SplitPanel { get; private set; } = null!;
    
    private bool IsSplitView {get;set;}
    
    public TextEditorFrame(SolbeTec.TextEditor2.Document document)
        : base(1, 2, "grid_container")
    {
        Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false);
        Height = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false);
        // Four zero-pixel margins, so nothing insets the frame's full width and height.
        Margin = new[] { new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false), new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false), new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false), new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false) };
        GridResizeMode = eGridResizeMode.None;
        
        this.Panel = new TextEditorPanel(document);
        
        
        {
            var topContainer = new Grid(4, 1, "grid_container");

            // Row 0 sizes to the top bar (Auto), and row 1 takes all the height that remains.
            this.GridColumnLayout[0] = new GridLayout(100, eGridLayoutMode.Percentage);
            this.GridRowLayout[0] = new GridLayout(0, eGridLayoutMode.Auto);
            this.GridRowLayout[1] = new GridLayout(1, eGridLayoutMode.RemainderProportion);

            this[0, 0].AddChildGadget(topContainer);
            this[0, 1].AddChildGadget(this.Panel);
            
            topContainer.Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false);
            // An 18-pixel bar matches the 18-pixel combo heights below.
            topContainer.Height = new GUIAlignmentInput(18f, eGUIAlignmentMode.Pixel, true);
            
            topContainer.InsertRow(0, new GridLayout(0, eGridLayoutMode.Auto));
            
            // Three 33% columns hold the combos, and an Auto column sizes to the 16-pixel split
            // button.
            topContainer.GridColumnLayout[0] = new GridLayout(33, eGridLayoutMode.Percentage);
            topContainer.GridColumnLayout[1] = new GridLayout(33, eGridLayoutMode.Percentage);
            topContainer.GridColumnLayout[2] = new GridLayout(33, eGridLayoutMode.Percentage);
            topContainer.GridColumnLayout[3] = new GridLayout(1, eGridLayoutMode.Auto);
            
            var typesCombo = new ComboBox { Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false), Height = new GUIAlignmentInput(18f, eGUIAlignmentMode.Pixel, false) };
            typesCombo.AddItem(new SolbeTec.GUI.Label("GMLive"));
            topContainer[0, 0].AddChildGadget(typesCombo);
            
            var identifierCombo = new ComboBox { Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false), Height = new GUIAlignmentInput(18f, eGUIAlignmentMode.Pixel, false) };
            identifierCombo.AddItem(new SolbeTec.GUI.Label("gml_std_Date_now"));
            topContainer[1, 0].AddChildGadget(identifierCombo);
            
            var variableCombo = new ComboBox { Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false), Height = new GUIAlignmentInput(18f, eGUIAlignmentMode.Pixel, false) };
            variableCombo.AddItem(new SolbeTec.GUI.Label("l_d"));
            topContainer[2, 0].AddChildGadget(variableCombo);
            
            var splitButton = new SolbeTec.GUI.Label
            {
                Caption = "-",
                Width = new GUIAlignmentInput(16f, eGUIAlignmentMode.Pixel, false),
                Height = new GUIAlignmentInput(16f, eGUIAlignmentMode.Pixel, false)
            };
            // Sets the flag that lets the label take mouse events, so it can act as a button.
            splitButton.GUIFlags |= eGUIFlags.HandleMouseEvents;
            splitButton.OnMouseDown.DoEveryTime(
                (float _1, float _2, Core.Utils.eMouseButtons _3) =>
                {
                    // Only the first click splits, because nothing in this class resets the flag.
                    if (this.IsSplitView)
                        return;
                    // Create a new text editor with the same document and insert it in this frame
                    SplitPanel = new TextEditorPanel(document);
                    // The split panel's row goes in at index 1 with a zero pixel height, so it
                    // takes no space until the splitter resizes it.
                    InsertRow(1, new GridLayout(0, eGridLayoutMode.Pixel));
                    this[0, 1].AddChildGadget(SplitPanel);
                    var splitter = this.AddSplitter(eGUIDirection.Horizontal, 2, 0, 1, 1);
                    splitter.SplitterFlags = eGridSplitterFlags.ResizeFirst;
                    
                    this.IsSplitView = true;
                });
                
            topContainer[3, 0].AddChildGadget(splitButton);
        }
    }
}
