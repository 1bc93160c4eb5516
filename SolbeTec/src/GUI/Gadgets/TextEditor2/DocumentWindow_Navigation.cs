/*
 * Builds and maintains a navigation strip for a document workspace, holding an asset picker, a
 * sub-asset picker, a symbol picker, snapping controls and a splitter button. Top and Bottom
 * orientations lay these out as one row of grid columns, and every other orientation lays them out
 * as one 240-pixel-wide column of rows. Setting SnappableOrientation raises
 * OnSnappableOrientationChanged, whose handler removes every row and column, rebuilds all child
 * gadgets for the new orientation and stores that orientation in the editor options. Option
 * changes feed back into the same setter. Panel changes only resize existing cells through
 * UpdateFieldVisibilities, and resource changes only recaption the sub-asset label. Destroy drops
 * the subscriptions that the constructor made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.TextEditor2;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
    /// <summary>
    /// A grid that can be snapped to a side of its container; the grid cells it creates are rebuilt
    /// wholesale on each orientation change rather than edited in place.
    /// </summary>
    public sealed class DocumentWindow_Navigation : Grid, ISnappableWidget
    {
        /// <summary>
        /// The three pickers are recreated on every layout rebuild, so these properties point at
        /// new instances after each orientation change.
        /// </summary>
        public DocumentWindow_AssetComboBox       CbAsset   { get; private set; }
        public DocumentWindow_SubAssetComboBox    CbView    { get; private set; }
        public DocumentWindow_SymbolComboBox      CbSymbols { get; private set; }

        private readonly DocumentWorkspace          documentWorkspace;
        private          eSnappableWidgetOrientation m_snappableOrientation = eSnappableWidgetOrientation.Top;
        private          SnappableControls          m_snappableControls;
        /// <summary>
        /// When this is null, the SnappableControls setter does not attach the controls anywhere,
        /// and the layout code places them in a grid cell itself.
        /// </summary>
        private          GUIBase                    m_snappableControlsContainer;
        /// <summary>
        /// Exists only while the vertical layout is active; each rebuild sets it to null, and only
        /// the vertical branch assigns it again.
        /// </summary>
        private          IconLabel                  mSubassetIconLabel;

        public eSnappableWidgetOrientation SnappableOrientationDefault { get; set; } = eSnappableWidgetOrientation.Top;
        public eSnappableWidgetOrientation SnappableOrientation
        {
            get => m_snappableOrientation;
            set
            {
                // Returning on an unchanged value stops the event, and with it a full layout
                // rebuild, from firing for no-op assignments such as the one that comes back from
                // saved options.
                if (m_snappableOrientation == value) return;
                m_snappableOrientation = value;

                OnSnappableOrientationChanged.Throw(m_snappableOrientation);
            }
        }

        public SnappableControls SnappableControls
        {
            get => m_snappableControls;
            set
            {
                // Reset old
                m_snappableControls?.RemoveFromParent();

                m_snappableControls = value;

                // Create new
                if (m_snappableControls != null && m_snappableControlsContainer != null)
                    m_snappableControlsContainer.AddChildGadget(m_snappableControls);
            }
        }

        public SnappableWidgetContainer SnappableContainer { get; set; }

        private WeakEventStruct<SnappableOrientationChanged> m_OnSnappableOrientationChanged = new WeakEventStruct<SnappableOrientationChanged>();
        private WeakEventStruct<SnappableToggleDisplay>      m_OnSnappableToggleDisplay      = new WeakEventStruct<SnappableToggleDisplay>();
        /// <summary>
        /// These properties return a reference to the stored field, so DoEveryTime and Remove calls
        /// made through them act on this widget's own event field.
        /// </summary>
        public ref WeakEventStruct<SnappableOrientationChanged> OnSnappableOrientationChanged => ref m_OnSnappableOrientationChanged;
        public ref WeakEventStruct<SnappableToggleDisplay>      OnSnappableToggleDisplay      => ref m_OnSnappableToggleDisplay;

        public int          SnappableDesktopId    { get; set; } = -1;
        public string       SnappableDesktopTitle { get; set; }

        public GridLayout SnappableGridLayout { get; set; }

        public GUIBase SplitterButton { get; private set; }

        public DocumentWindow_Navigation(DocumentWorkspace documentWorkspace) : base(0, 0, "grid_container")
        {
            this.documentWorkspace = documentWorkspace ?? throw new ArgumentNullException(nameof(documentWorkspace));

            GridResizeMode = eGridResizeMode.ResizeGrid;

            // The title is null when the workspace has no resource at that moment.
            SnappableDesktopTitle = documentWorkspace.Resource?.name;

            SnappableGridLayout = new GridLayout(1.0f, eGridLayoutMode.Auto, false);

            // Subscribing before the first layout call means an option change arriving later can
            // still move the strip.
            TextEditorPanel.Options.OnChange.DoEveryTime(Options_OnChange);

            OnSnappableOrientationChanged.DoEveryTime(Navigation_OnSnappableOrientationChanged);
            documentWorkspace.OnActivePanelChanged.DoEveryTime(DocumentWindow_OnActivePanelChanged);
            documentWorkspace.OnResourceChanged.DoEveryTime(DocumentWindow_OnResourceChanged);
            // The event is not raised for the initial value, so the first layout is built by
            // calling the handler directly; the field starts at Top, so the Unplaced branch is
            // skipped here.
            Navigation_OnSnappableOrientationChanged(SnappableOrientation);
        }

        /// <summary>
        /// Unsubscribes from the shared options event and the workspace events before the base
        /// teardown, so none of them call back into a destroyed widget.
        /// </summary>
        public override void Destroy()
        {
            TextEditorPanel.Options.OnChange.Remove(Options_OnChange);
            OnSnappableOrientationChanged.Remove(Navigation_OnSnappableOrientationChanged);
            documentWorkspace.OnActivePanelChanged.Remove(DocumentWindow_OnActivePanelChanged);
            documentWorkspace.OnResourceChanged.Remove(DocumentWindow_OnResourceChanged);


            base.Destroy();
        }

        private void DocumentWindow_OnResourceChanged(SolbeTec.Resources.ResourceBase _oldRes, SolbeTec.Resources.ResourceBase _newRes)
        {
            // The label only exists in the vertical layout, so in the horizontal layout a resource
            // change does nothing here.
            if (mSubassetIconLabel != null && documentWorkspace.Resource != null)
            {
                var rtypeData       = SolbeTec.Resources.IDEAssetData.GetData(documentWorkspace.Resource.resourceType);
                // The localisation key is built from the runtime class name, so a resource of a
                // class named X gives the key AssetName_Plural_X; anything that does not provide
                // text falls back to the generic documents string.
                var captionLeftText = documentWorkspace.Resource is SolbeTec.Resources.IProvideText textProvider ? Language.GetString($"AssetName_Plural_{textProvider.GetType().Name}") : Language.GetString("TextEditor_Documents");

                mSubassetIconLabel.Caption = captionLeftText;
            }
        }

        private void DocumentWindow_OnActivePanelChanged(GUIBase _newfocus, GUIBase _oldfocus)
        {
            // Show/Hide GUI based on nodetype
            UpdateFieldVisibilities(SnappableOrientation);
        }

        private void Options_OnChange(List<string> changed)
        {
            // Only a change to the navigation orientation key is acted on, and all other option
            // changes are ignored.
            if (changed.Any(x => x == "cloud.Code Editor 2.NavigationOrientation"))
            {
                eCodeEditorSnappableWidgetOrientation orientation = TextEditorPanel.Options.NavigationOrientation;
                // The cast relies on both orientation enums sharing numeric values; an equal value
                // is ignored by the setter, which closes the save-and-reload loop.
                SnappableOrientation = (eSnappableWidgetOrientation)orientation;
            }
        }

        /// <summary>
        /// Collapses cells instead of removing them, so it needs the grid built by the orientation
        /// handler: at least six columns in the horizontal layout or nine rows in the vertical one.
        /// </summary>
        private void UpdateFieldVisibilities(eSnappableWidgetOrientation orientation)
        {
            bool showProject  = documentWorkspace.Resource is not SolbeTec.Resources.GMNotes;
            // Both flags are currently the same value, so for a GMNotes resource the view and
            // symbol areas collapse together.
            bool showSubasset = showProject;
            bool showSeperatorLeft  = orientation == eSnappableWidgetOrientation.Top || orientation == eSnappableWidgetOrientation.Bottom;

            if (showSeperatorLeft)
            {
                GridColumnLayout[1] = new GridLayout(33, eGridLayoutMode.RemainderProportion);
                // Example for a GMNotes resource: columns 2 to 5 become zero width, and column 1
                // (asset picker) is the only remaining proportional column, so it takes all of the
                // leftover width.
                GridColumnLayout[2] = new GridLayout(showProject || showSubasset ? 2.0f : 0.0f, eGridLayoutMode.Pixel, true);
                GridColumnLayout[3] = showProject ? new GridLayout(33, eGridLayoutMode.RemainderProportion) : new GridLayout(0.0f, eGridLayoutMode.Percentage);
                GridColumnLayout[4] = new GridLayout(showProject ? 2.0f : 0.0f, eGridLayoutMode.Pixel, true);
                GridColumnLayout[5] = showSubasset ? new GridLayout(33, eGridLayoutMode.RemainderProportion) : new GridLayout(0.0f, eGridLayoutMode.Percentage);
            }
            else
            {
                // Rows 3 to 5 are the first spacer, the resource header and the resource list, and
                // rows 6 to 8 are the second spacer, the symbols header and the symbols list; for
                // GMNotes all six become zero pixels, which leaves only the header, the asset
                // header and the tree view.
                GridRowLayout[3] = new GridLayout(showProject ? 8.0f : 0.0f, eGridLayoutMode.Pixel, true);
                GridRowLayout[4] = showProject ? new GridLayout(1.0f, eGridLayoutMode.Auto) : new GridLayout(0.0f, eGridLayoutMode.Pixel);
                GridRowLayout[5] = showProject ? new GridLayout(1.0f, eGridLayoutMode.RemainderProportion) : new GridLayout(0.0f, eGridLayoutMode.Pixel);
                GridRowLayout[6] = new GridLayout(showSubasset ? 8.0f : 0.0f, eGridLayoutMode.Pixel, true);
                GridRowLayout[7] = showSubasset ? new GridLayout(1.0f, eGridLayoutMode.Auto) : new GridLayout(0.0f, eGridLayoutMode.Pixel);
                GridRowLayout[8] = showSubasset ? new GridLayout(1.0f, eGridLayoutMode.RemainderProportion) : new GridLayout(0.0f, eGridLayoutMode.Pixel);
            }
        }

        private void Navigation_OnSnappableOrientationChanged(eSnappableWidgetOrientation orientation)
        {
            // We never want the orientation to be unplaced so ensure it's ok
            if (SnappableOrientation == eSnappableWidgetOrientation.Unplaced)
            {
                // Setting Top raises the event again, and that nested call builds the layout.
                SnappableOrientation = eSnappableWidgetOrientation.Top;
                // The nested call made by the setter has already built the Top layout, so
                // continuing here would build it a second time.
                return;
            }

            // Save orientation changes. This will cause a cycle of changes so it needs to be thrown!
            if (TextEditorPanel.Options.NavigationOrientation != (eCodeEditorSnappableWidgetOrientation)SnappableOrientation)
            {
                // Deferred to the next window pre-process pass and run once, so saving does not
                // change options while the current change notification is still being handled.
                WindowManager.OnPreProcess.DoOnce(_ =>
                {
                    TextEditorPanel.Options.NavigationOrientation = (eCodeEditorSnappableWidgetOrientation)SnappableOrientation;
                    TextEditorPanel.Options.Save();
                });
            }

            // Remove everything
            while (NumColumns > 0)
                RemoveColumn();
            while (NumRows > 0)
                RemoveRow();

            mSubassetIconLabel = null;

            // Add the snappable layer
            SnappableControls = new SnappableControls(this)
            {
                Right = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel),
                Width = new GUIAlignmentInput(38.0f, eGUIAlignmentMode.Pixel, true),
                Height = new GUIAlignmentInput(22.0f, eGUIAlignmentMode.Pixel, true),
                AllowFloatingOrientation = false,
            };
            // Both buttons are looked up by name and used without a null check, so the snappable
            // controls must contain gadgets with exactly these names.
            var dropdown  = SnappableControls.FindGadget<Button>("snappable_dropdown_btn");
            var selection = SnappableControls.FindGadget<Button>("snappable_selection_btn");
            selection.StyleName = "snappable_selection_btn_top";
            selection.Width     = new GUIAlignmentInput(22.0f, eGUIAlignmentMode.Pixel, true);
            selection.Height    = new GUIAlignmentInput(22.0f, eGUIAlignmentMode.Pixel, true);
            selection.Clip = new GUIMeasurement[]
            {
                new GUIAlignmentInput(3.0f, eGUIAlignmentMode.Pixel, true),
                new GUIAlignmentInput(3.0f, eGUIAlignmentMode.Pixel, true),
                new GUIAlignmentInput(3.0f, eGUIAlignmentMode.Pixel, true),
                new GUIAlignmentInput(3.0f, eGUIAlignmentMode.Pixel, true),
            };
            dropdown.Height  = new GUIAlignmentInput(22.0f, eGUIAlignmentMode.Pixel, true);

            // Create comboboxes before we render
            CbAsset   = new DocumentWindow_AssetComboBox(documentWorkspace);        // project asset
            CbView    = new DocumentWindow_SubAssetComboBox(documentWorkspace);     // subasset
            CbSymbols = new DocumentWindow_SymbolComboBox(this, documentWorkspace); // symbols

            // Splitter buttom
            SplitterButton = new Image()
            {
                ImagePath = "Buttons/icon_splitter.png", Width = new GUIAlignmentInput(18.0f, eGUIAlignmentMode.Pixel, true), Height = new GUIAlignmentInput(18.0f, eGUIAlignmentMode.Pixel, true), MarginLeft = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, true), MarginRight = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, true), ImageFlags = eImageFlags.Stretch | eImageFlags.Centre | eImageFlags.KeepAspectRatio,
            };
            SplitterButton.GUIFlags |= eGUIFlags.HandleMouseEvents;
            // The discards ignore the mouse position and buttons; hovering only swaps the icon
            // tint to a fixed colour, and leaving restores white.
            SplitterButton.OnEnter.DoEveryTime((float _, float _, eMouseButtons _) =>
            {
                SplitterButton.ContentColour = new SolbeTec.Core.Utils.Colour(3, 157, 91, 255);
            });
            SplitterButton.OnLeave.DoEveryTime((float _, float _, eMouseButtons _) =>
            {
                SplitterButton.ContentColour = SolbeTec.Core.Utils.Colour.White;
            });
            SplitterButton.ToolTipLocalisationCaption = "CodeEditor2_SplitterButton_Tooltip";
            SplitterButton.ToolTipShowDelay           = 1500.0f;

            documentWorkspace?.AttachSplitterButton(null, SplitterButton);

            // Top and bottom are orientated completely differently
            bool isHorizontal = orientation == eSnappableWidgetOrientation.Top || orientation == eSnappableWidgetOrientation.Bottom;
            if (isHorizontal)
            {
                // Orientated hoizontally
                Width        = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage);
                Height       = new GUIAlignmentInput(22.0f,  eGUIAlignmentMode.Pixel, true);
                MarginBottom = new GUIAlignmentInput(2.0f,   eGUIAlignmentMode.Pixel, true);
                MarginTop    = new GUIAlignmentInput(1.0f,   eGUIAlignmentMode.Pixel, true);
                MarginColour = new SolbeTec.Core.Utils.Colour(24, 24, 24, 255);

                // Remove the scrollbar arrows so it doesn't look awkward
                CbView.SelectionListBox.ScrollBars[0].ScrollBarFlags    &= (eScrollBarFlags)~(eScrollBarFlags.ButtonMin | eScrollBarFlags.ButtonMax);
                CbSymbols.SelectionListBox.ScrollBars[0].ScrollBarFlags &= (eScrollBarFlags)~(eScrollBarFlags.ButtonMin | eScrollBarFlags.ButtonMax);

                // Layout of the single row: 2-pixel margins in columns 0, 2, 4 and 8; the asset,
                // view and symbols pickers in columns 1, 3 and 5; snapping controls in 6 and the
                // splitter in 7.
                Grid grid = this;
                // Create grid rows, columns 
                grid.InsertRow(0, new GridLayout(1, eGridLayoutMode.Auto));
                grid.InsertColumn(0, new GridLayout(2, eGridLayoutMode.Pixel, true));
                // These starting proportions are overwritten by UpdateFieldVisibilities right
                // after, which gives column 1 a value of 33.
                grid.InsertColumn(1, new GridLayout(34, eGridLayoutMode.RemainderProportion));
                grid.InsertColumn(2, new GridLayout(2, eGridLayoutMode.Pixel, true));
                grid.InsertColumn(3, new GridLayout(34, eGridLayoutMode.RemainderProportion));
                grid.InsertColumn(4, new GridLayout(2, eGridLayoutMode.Pixel, true));
                grid.InsertColumn(5, new GridLayout(33, eGridLayoutMode.RemainderProportion));
                // Auto-sized columns take only the width of the controls and the splitter, and the
                // proportional columns share what remains.
                grid.InsertColumn(6, new GridLayout(1, eGridLayoutMode.Auto));
                grid.InsertColumn(7, new GridLayout(1, eGridLayoutMode.Auto));
                grid.InsertColumn(8, new GridLayout(2, eGridLayoutMode.Pixel, true));

                // Must run after all columns exist, because it writes column layouts by index.
                UpdateFieldVisibilities(orientation);

                // Add boxes with 2 pixel gaps 
                // 0
                grid[0, 0].ContentColour = MarginColour;

                // 1
                grid[1, 0].AddChildGadget(CbAsset);

                // 2 
                grid[2, 0].ContentColour = MarginColour;

                // 3
                grid[3, 0].AddChildGadget(CbView);

                // 4 
                grid[4, 0].ContentColour = MarginColour;

                // 5
                grid[5, 0].AddChildGadget(CbSymbols);

                // 6
                grid[6, 0].AddChildGadget(SnappableControls);

                // 7
                grid[7, 0].AddChildGadget(SplitterButton);
            }
            else
            {
                // Orientated vertically
                Width  = new GUIAlignmentInput(240.0f, eGUIAlignmentMode.Pixel, true);
                Height = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage);

                // Fixed width with full height; the nine rows below follow the index plan that
                // UpdateFieldVisibilities expects.
                int row = 0;

                // We need one column and we'll fit everything on it
                InsertColumn(0, new GridLayout(100.0f, eGridLayoutMode.Percentage));

                // GOLDEN RULE - DO NOT PUT GADGETS IN THIS GRID. ADD GRID CONTAINERS TO THIS!
                InsertRow(row++, new GridLayout(1.0f, eGridLayoutMode.Auto));                                   // Top bar (snapping)    
                InsertRow(row++, new GridLayout(1.0f, eGridLayoutMode.Auto));                                   // Tabs (Project)
                InsertRow(row++, new GridLayout(1.0f, eGridLayoutMode.RemainderProportion));                    // Combo box (Project)
                InsertRow(row++, new GridLayout(8.0f, eGridLayoutMode.Pixel, true));                            // Spacer 
                InsertRow(row++, new GridLayout(1.0f, eGridLayoutMode.Auto));                                   // Tabs (Resource)
                InsertRow(row++, new GridLayout(1.0f, eGridLayoutMode.RemainderProportion));                    // Combo box (Resource)
                InsertRow(row++, new GridLayout(8.0f, eGridLayoutMode.Pixel, true));                            // Spacer 
                InsertRow(row++, new GridLayout(1.0f, eGridLayoutMode.Auto));                                   // Tabs (Symbols)
                InsertRow(row++, new GridLayout(1.0f, eGridLayoutMode.RemainderProportion));                    // Combo box (Symbols)

                // Called once the nine rows exist, so the row indices it writes are valid.
                UpdateFieldVisibilities(orientation);

                // Create the header columns
                Grid headerGrid = new Grid(2, 1, "grid_container")
                {
                    Height = new GUIAlignmentInput(24.0f, eGUIAlignmentMode.Pixel, true),
                };
                // Column 0 stretches and column 1 sizes to its content, so whichever gadget lands
                // in column 1 sits at the right edge.
                headerGrid.GridColumnLayout[0] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);
                headerGrid.GridColumnLayout[1] = new GridLayout(1.0f, eGridLayoutMode.Auto);
                headerGrid.GridRowLayout[0]    = new GridLayout(1.0f, eGridLayoutMode.Auto);

                // Add snap controls and splitter button
                SnappableControls.Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, true);

                // Left puts the snapping controls in the stretching cell and the splitter at the
                // right edge; any other orientation swaps them so the splitter sits on the left.
                if (orientation == eSnappableWidgetOrientation.Left)
                {
                    // [][]...
                    SnappableControls.Left    = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Percentage);
                    // The opposite anchor is cleared so that only one horizontal anchor applies
                    // after a previous layout set the other.
                    SnappableControls.Right   = null;
                    SplitterButton.Left       = null;
                    SplitterButton.Right = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, true);

                    headerGrid[0, 0].AddChildGadget(SnappableControls);
                    headerGrid[1, 0].AddChildGadget(SplitterButton);
                }
                else
                {
                    // ...[][]
                    SnappableControls.Right  = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Percentage);
                    SnappableControls.Left   = null;
                    SplitterButton.Right     = null;
                    SplitterButton.Left = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, true);

                    headerGrid[1, 0].AddChildGadget(SnappableControls);
                    headerGrid[0, 0].AddChildGadget(SplitterButton);
                }

                Grid selectionGrid = new Grid(2, 1, "grid_container")
                {
                    ContentColour = new SolbeTec.Core.Utils.Colour(48, 48, 48, 255),
                    Height        = new GUIAlignmentInput(22.0f, eGUIAlignmentMode.Pixel, true),
                };
                selectionGrid.GridColumnLayout[0] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);
                selectionGrid.GridColumnLayout[1] = new GridLayout(1.0f, eGridLayoutMode.Auto);
                selectionGrid.GridRowLayout[0]    = new GridLayout(1.0f, eGridLayoutMode.Auto);
                // Row 1 holds this header: an assets label on the left and the asset picker's add
                // gadget on the right.
                Grid  gad                             = selectionGrid;
                
                // Create Control room
                // ===================================================================
                // This is awful and we need to implement a way to make navigational 
                // tools seperate from the documentwindow entirely - ultimately reducing 
                // the amount of work that needs to be done. 
                // --------------------------------------------
                // Assets
                gad[0, 0].AddChildGadget(new IconLabel()
                {
                    Top = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, true), Left = new GUIAlignmentInput(5.0f, eGUIAlignmentMode.Pixel, true), LocalisationCaption = "WorkspaceMenu_Resources", FontImagePath = "icon_RE_openfolder.png",
                });
                gad[1, 0].AddChildGadget(CbAsset.AddFlowGadget);
                CbAsset.AddFlowGadget.Right = new GUIAlignmentInput(3.0f, eGUIAlignmentMode.Pixel, true);
                // The tree view made from the asset picker goes into row 2, the proportional row
                // that takes the remaining height.
                GUIBase tv = CbAsset.CreateTreeView();

                // --------------------------------------------
                // Project view
                // --------------------------------------------
                Grid viewGrid = new Grid(2, 1, "grid_container")
                {
                    Height = new GUIAlignmentInput(22.0f, eGUIAlignmentMode.Pixel, true),
                };
                viewGrid.GridColumnLayout[0] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);
                viewGrid.GridColumnLayout[1] = new GridLayout(1.0f, eGridLayoutMode.Auto);
                viewGrid.GridRowLayout[0]    = new GridLayout(1.0f, eGridLayoutMode.Auto);
                viewGrid.ContentColour       = new SolbeTec.Core.Utils.Colour(48, 48, 48, 255);
                Grid gvd                   = viewGrid;

                var provideText = documentWorkspace.Resource as SolbeTec.Resources.IProvideText;
                // The same caption rule is used here as in the resource-change handler, so the
                // label stays consistent when the resource changes later.
                var captionLeft = provideText is not null ? Language.GetString($"AssetName_Plural_{provideText.GetType().Name}") : Language.GetString("TextEditor_Documents");
                mSubassetIconLabel = new IconLabel()
                {
                     Top                    = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, true)
                    ,Left                   = new GUIAlignmentInput(5.0f, eGUIAlignmentMode.Pixel, true)
                    ,Caption                = captionLeft
                    ,FontImagePath          = "MenuIcons/icon_IDE_events.png"
                };
                gvd[0, 0].AddChildGadget(mSubassetIconLabel);
                // The add gadget is placed only when the resource provides text and has a
                // new-document command; its anchors below are still set either way.
                if (provideText is not null && provideText.CreateNewDocumentCommand is not null)
                    gvd[1, 0].AddChildGadget(CbView.AddFlowGadget);
                CbView.AddFlowGadget.Right = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, true);
                CbView.AddFlowGadget.Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, true);

                // The vertical lists keep their scrollbar always present, whereas the horizontal
                // layout only strips the arrow buttons.
                CbView.SelectionListBox.ScrollBars[0].ScrollBarFlags |= eScrollBarFlags.Required;
                CbSymbols.SelectionListBox.ScrollBars[0].ScrollBarFlags |= eScrollBarFlags.Required;

                // --------------------------------------------
                // Symbols
                // --------------------------------------------
                Grid viewGrid2 = new Grid(1, 1, "grid_container")
                {
                    Height = new GUIAlignmentInput(22.0f, eGUIAlignmentMode.Pixel, true),
                };
                viewGrid2.GridColumnLayout[0] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);
                viewGrid2.GridRowLayout[0]    = new GridLayout(1.0f, eGridLayoutMode.Auto);
                viewGrid2.ContentColour       = new SolbeTec.Core.Utils.Colour(48, 48, 48, 255);
                Grid gv              = viewGrid2;
                gv[0, 0].AddChildGadget(new IconLabel()
                {
                    Top           = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, true),
                    Left          = new GUIAlignmentInput(5.0f, eGUIAlignmentMode.Pixel, true),
                    LocalisationCaption = "TextEditor_Declarations",
                    FontImagePath = @"[""intellisense_icon_font"", ""\uE905""]",
                });

                // Add everything on the right spots
                row = 0;
                this[0, row++].AddChildGadget(headerGrid);
                this[0, row++].AddChildGadget(selectionGrid);
                this[0, row++].AddChildGadget(tv);
                row++;
                this[0, row++].AddChildGadget(gvd);
                // The resource list fills row 5 and the symbols list fills row 8, the two
                // proportional rows that UpdateFieldVisibilities may collapse.
                this[0, row++].AddChildGadget(CbView);
                row++;
                this[0, row++].AddChildGadget(gv);
                this[0, row++].AddChildGadget(CbSymbols);

                // Called after both pickers have been placed in their rows.
                CbView.SetListBoxMode();
                CbSymbols.SetListBoxMode();

                // Right gives the splitter a left offset and every other vertical orientation a
                // right offset, matching the header cell it was placed in above.
                if (orientation == eSnappableWidgetOrientation.Right)
                {
                    SplitterButton.Left = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, true);
                }
                else
                {
                    SplitterButton.Right = new GUIAlignmentInput(2.0f, eGUIAlignmentMode.Pixel, true);
                }
            }
        }
    }
}
