/*
 * Collects the settings for cutting an image into frames. The public constructors reduce an image
 * reference, a file or a shape to a width and height. The private constructor builds one integer
 * field per StripImportParams member and registers each in m_inputs under its name. Accept reads
 * every field back through that same name, so each name used in AddInput and Accept must match.
 * Until Accept runs, Params holds only the starting values and the whole-image frame size.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using Core.CoreOS.FileAPI;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Asks how an image strip is cut into frames (frame count, frames per row, frame size, cell
    /// and pixel offsets, separation) over a pan area that shows the strip. OK throws OnResult with
    /// the StripImportParams and closes; Cancel only closes.
    /// </summary>
    public class StripImportDialog : Window
    {
        public WeakEventStruct<Action<StripImportParams>> OnResult = new WeakEventStruct<Action<StripImportParams>>();

        /// <summary>The view the image editor's zoom commands act on while the dialog is open.</summary>
        public PanArea PanArea { get; private set; }
        public StripImportParams Params { get; } = new StripImportParams();
        public int ImageWidth { get; private set; }
        public int ImageHeight { get; private set; }

        /// <summary>
        /// Keys are the field names given to AddInput, which also serve as the layout IDs and the
        /// suffixes of the localisation keys.
        /// </summary>
        private readonly Dictionary<string, NumericTextBox> m_inputs = new Dictionary<string, NumericTextBox>();

        /// <summary>
        /// A null image gives a size of 0 by 0.
        /// </summary>
        public StripImportDialog(ImageRef _image)
            : this(_image?.width ?? 0, _image?.height ?? 0)
        {
        }

        /// <summary>
        /// The file is loaded through TelvoTia.FromFilename and passed on as its width and height.
        /// </summary>
        public StripImportDialog(string _file)
            : this(TelvoTia.FromFilename(_file))
        {
        }

        /// <summary>
        /// The shape's bounding box is rounded up to whole pixels: minX 0.5 and maxX 10.2 give a
        /// width of 10.
        /// </summary>
        public StripImportDialog(GMShape _shape)
            : this(_shape == null ? 0 : (int)Math.Ceiling(_shape.maxX - _shape.minX), _shape == null ? 0 : (int)Math.Ceiling(_shape.maxY - _shape.minY))
        {
        }

        private StripImportDialog(TelvoTia _image)
            : this(_image?.Width ?? 0, _image?.Height ?? 0)
        {
        }

        private StripImportDialog(int _width, int _height)
            : base("window", "window")
        {
            ImageWidth = _width;
            ImageHeight = _height;
            // The frame fields start out covering the whole image.
            Params.FrameWidth = _width;
            Params.FrameHeight = _height;
            LocaliseTitle = "StripImportDialog_Title";

            var stack = new StackPanel();
            AddChildGadget(stack);
            PanArea = new PanArea();
            stack.AddChildGadget(PanArea);
            // Counts and frame sizes have a minimum of 1, and offsets and separations a minimum of
            // 0; the other starting values come from Params.
            AddInput(stack, "NumFrames", Params.NumFrames, 1);
            AddInput(stack, "FramesPerRow", Params.FramesPerRow, 1);
            AddInput(stack, "FrameWidth", Params.FrameWidth, 1);
            AddInput(stack, "FrameHeight", Params.FrameHeight, 1);
            AddInput(stack, "CellOffsetX", Params.CellOffsetX, 0);
            AddInput(stack, "CellOffsetY", Params.CellOffsetY, 0);
            AddInput(stack, "PixelOffsetX", Params.PixelOffsetX, 0);
            AddInput(stack, "PixelOffsetY", Params.PixelOffsetY, 0);
            AddInput(stack, "SeparationX", Params.SeparationX, 0);
            AddInput(stack, "SeparationY", Params.SeparationY, 0);

            var ok = new Button(eButtonFlags.None, "button") { LayoutID = new LayoutID("ok_button") };
            ok.LocalisedLabel = "StripImportDialog_OK";
            ok.OnButtonClick.DoEveryTime(Accept);
            stack.AddChildGadget(ok);
            var cancel = new Button(eButtonFlags.None, "button") { LayoutID = new LayoutID("cancel_button") };
            cancel.LocalisedLabel = "StripImportDialog_Cancel";
            cancel.OnButtonClick.DoEveryTime(() => Close(eWindowCloseReason.Cancel));
            stack.AddChildGadget(cancel);
        }

        private void AddInput(StackPanel _stack, string _name, int _value, int _min)
        {
            var label = new Label();
            label.LocalisationCaption = "StripImportDialog_" + _name;
            _stack.AddChildGadget(label);
            var input = new NumericTextBox();
            input.InputType = eNumericInputType.Integer;
            input.MinValue = _min;
            input.MaxValue = int.MaxValue;
            input.Value = _value;
            input.LayoutID = new LayoutID(_name);
            // Indexing instead of Add means a repeated name replaces the earlier entry rather than
            // throwing.
            m_inputs[_name] = input;
            _stack.AddChildGadget(input);
        }

        /// <summary>Reads the fields into Params, throws OnResult and closes.</summary>
        public void Accept()
        {
            // Every field is read by the name it was registered under; a name that was never added
            // would throw KeyNotFoundException.
            Params.NumFrames = (int)m_inputs["NumFrames"].Value;
            Params.FramesPerRow = (int)m_inputs["FramesPerRow"].Value;
            Params.FrameWidth = (int)m_inputs["FrameWidth"].Value;
            Params.FrameHeight = (int)m_inputs["FrameHeight"].Value;
            Params.CellOffsetX = (int)m_inputs["CellOffsetX"].Value;
            Params.CellOffsetY = (int)m_inputs["CellOffsetY"].Value;
            Params.PixelOffsetX = (int)m_inputs["PixelOffsetX"].Value;
            Params.PixelOffsetY = (int)m_inputs["PixelOffsetY"].Value;
            Params.SeparationX = (int)m_inputs["SeparationX"].Value;
            Params.SeparationY = (int)m_inputs["SeparationY"].Value;
            // OnResult is thrown before Close, so handlers get Params while the dialog is still
            // open.
            OnResult.Throw(Params);
            Close(eWindowCloseReason.Confirm);
        }
    }
}
