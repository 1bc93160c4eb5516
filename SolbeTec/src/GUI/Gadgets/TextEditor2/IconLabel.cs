using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets.TextEditor2 {
    /// <summary>
    /// The hover label used for the toolbar buttons
    /// </summary>
    /// <seealso cref="GUI.Gadgets.Grid" />
    public sealed class IconLabel : Grid {
        /// <summary>
        /// The label portion of the gadget
        /// </summary>
        private readonly Label label;
        /// <summary>
        /// The icon portion of the gadget
        /// </summary>
        private readonly Image icon;

        /// <summary>
        /// Sets the font path of the icon
        /// </summary>
        /// <value>Path to the font icon</value>
        public string FontImagePath {
            // Write-only. The icon keeps the path, so no getter is exposed.
            set => icon.FontImagePath = value;
        }

        /// <summary>
        /// The label's caption
        /// </summary>
        public string Caption {
            get => label.Caption;
            set => label.Caption = value;
        }
        
        /// <summary>
        /// Localisation keys that should appear in the caption
        /// </summary>
        public string LocalisationCaption {
            get => label.LocalisationCaption;
            set => label.LocalisationCaption = value;
        }

        /// <summary>
        /// The arguments used to populate keywords in the localised caption
        /// </summary>
        public string[] LocalisationArguments {
            get => label.LocalisationArguments;
            set => label.LocalisationArguments = value;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="IconLabel"/> class.
        /// </summary>
        public IconLabel() : base(rows: 1, cols: 2, styleName: "grid_container") {
            GridResizeMode = eGridResizeMode.ResizeGrid;
            GridColumnLayout[0] = new GridLayout(1, eGridLayoutMode.Auto);
            GridColumnLayout[1] = new GridLayout(1, eGridLayoutMode.Auto);
            // The single row fills the full height. The two auto columns hold the icon first and
            // then the label.
            GridRowLayout[0] = new GridLayout(100, eGridLayoutMode.Percentage);

            label = new Label {
                Top = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel),
                Left = new GUIAlignmentInput(8, eGUIAlignmentMode.Pixel),
                Height = new GUIAlignmentInput(22, eGUIAlignmentMode.Pixel),
                MarginRight = new GUIAlignmentInput(8, eGUIAlignmentMode.Pixel),
                HAlignment = eFontAlign.Left | eFontAlign.Bottom,
                VAlignment = eFontAlign.Middle,
                ContentColour = new Colour(250, 250, 250, 255)
            };

            icon = new Image {
                ContentColour = new Colour(250, 250, 250, 255),
                Left = new GUIAlignmentInput(8, eGUIAlignmentMode.Pixel),
                MarginRight = new GUIAlignmentInput(8, eGUIAlignmentMode.Pixel),
                Top = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel),
                Width = new GUIAlignmentInput(14, eGUIAlignmentMode.Pixel),
                Height = new GUIAlignmentInput(14, eGUIAlignmentMode.Pixel),
                VectorIconSize = new GUIAlignmentInput(38/3f, eGUIAlignmentMode.Pixel),
                ImageFlags = eImageFlags.Stretch | eImageFlags.Centre | eImageFlags.KeepAspectRatio | eImageFlags.Downscale
            };

            this[0, 0].AddChildGadget(icon);
            // The indexer takes the column first, so [1, 0] is the second column, which places the
            // label to the right of the icon.
            this[1, 0].AddChildGadget(label);
        }
    }
}
