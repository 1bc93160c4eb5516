/*
 * Pops up a track's name and options: it builds its content from the "TrackInfoWindow" layout,
 * binds the track, and sizes itself to the content height and to a fixed base width plus the name
 * label's text width. While the name label is resized, such as when its name is edited in place,
 * the window re-widens to match.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class TrackInfoWindow : PopupWindow
{
    private Label m_nameLabel;
    private readonly float m_originalWidth;
    
    public TrackInfoWindow()
    {
        DestroyOnClose = true;
        StyleName = "track_options_window";
        // Base width from the style, or 128 scaled for DPI, kept so each resize adds label width
        // to a fixed base instead of stacking.
        m_originalWidth = Width?.ToPixels(this) ?? 128 * DPIPixelToScreenConversion;
    }

    public void Initialise(IWindowInterface _interface, GMBaseTrack _track)
    {
        IList<IGadget> layout = _interface.CreateLayout("TrackInfoWindow");
        if (layout == null)
        {
            YYDebug.MissingLayout("TrackInfoWindow", "Initialise");
            return;
        }
                
        foreach (GUIBase childGadget in layout.OfType<GUIBase>())
        {
            AddChildGadget(childGadget, true);
        }

        var textLabel = FindGadget<Label>("label_track_name", true);
        if (textLabel != null)
        {
            // A named custom track shows its own name; built-in or unnamed tracks show the
            // adapter's localised display name.
            if (_track.builtinName == eBuiltinTrack.NONE && !string.IsNullOrEmpty(_track.name))
                textLabel.Caption = _track.name;
            else
                textLabel.LocalisationCaption = _track.adapter<GMTrackAdapter>().displayName;
        }
        
        BindModelObject(_track);
        
        // Seeded with opposite extremes so the first child bound replaces them; entries 3 and 1
        // give the content height.
        float[] layout_bounds = {float.MaxValue, float.MaxValue, float.MinValue, float.MinValue};
        foreach (GUIBase childGadget in ChildGadgets)
        {
            // Children are updated first so their bounds are current when measured.
            EarlyUpdateChildGadget(childGadget, true, true);
        }
        GUILayout.CalculateBounds(ChildGadgets, eGUIArea.CONTENT, layout_bounds);

        var newHeight = new GUIMeasurement(layout_bounds[3] - layout_bounds[1] + (Height?.ToPixels(this) ?? 0), eGUIMeasurementMode.PIXELS);
        
        m_nameLabel = FindGadget<Label>("label_name", true);

        var labelWidthIncrease = m_nameLabel.Font.FontForCurrentDPI().GetWidth(m_nameLabel.Caption);

        Resize(Content, new GUIMeasurement(m_originalWidth + labelWidthIncrease, eGUIMeasurementMode.PIXELS), newHeight);
        m_nameLabel.OnResize.DoEveryTime(ToolTip_OnResize);
    }

    public void EditName()
    {
        m_nameLabel?.EditLabelInPlace(true);
    }
    
    private void ToolTip_OnResize(GUIMeasurement[] _anchors, GUIMeasurement _width, GUIMeasurement _height)
    {
        // Measures CaptionIncludeEditBox, so the width follows any text being typed.
        var labelWidth = m_nameLabel.Font.FontForCurrentDPI().GetWidth(m_nameLabel.CaptionIncludeEditBox);

        Resize(Content, new GUIMeasurement(m_originalWidth + labelWidth, eGUIMeasurementMode.PIXELS), Height);
    }
}
