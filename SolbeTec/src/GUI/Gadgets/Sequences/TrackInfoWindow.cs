/*
 * A popup showing a track's details from the "TrackInfoWindow" layout, sized to its content.
 * Initialise builds the gadgets, names the track, binds the track model and measures the children
 * to set the height. It also widens the window by the text width of label_name. That width rule is
 * reapplied whenever the label resizes, using the caption including the in-place edit box, so the
 * window follows the text while EditName is active.
 */
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public class TrackInfoWindow : PopupWindow
	{
		private Label m_nameLabel;

		private readonly float m_originalWidth;

		public TrackInfoWindow()
		{
			DestroyOnClose = true;

			StyleName = "track_options_window";

			// Base width for every resize: the current Width if set, otherwise 128 scaled by the
			// DPI conversion.
			m_originalWidth = Width?.value ?? 128f * GUILayout.DPIPixelToScreenConversion;
		}

		public void Initialise(IWindowInterface _interface, GMBaseTrack _track)
		{
			var ifaceGadgets = _interface.CreateLayout("TrackInfoWindow");
			if (ifaceGadgets == null)
			{
				YYDebug.MissingLayout(nameof(TrackInfoWindow), nameof(Initialise));
				return;
			}
			
			foreach (GUIBase item in ifaceGadgets.OfType<GUIBase>())
				AddChildGadget(item);

			Label nameLabel = this.FindGadget<Label>("label_track_name", true);
			if (nameLabel != null)
			{
				// A user-defined track with a name shows that name literally; any other track
				// shows the adapter's localised display name.
				if (_track.builtinName == eBuiltinTrack.UserDefined && !string.IsNullOrEmpty(_track.name))
					nameLabel.Caption = _track.name;
				else
					nameLabel.LocalisationCaption = _track.adapter<GMTrackAdapter>().displayName;
			}

			BindModelObject(_track);
			
			float[] boundingRect = new float[4] { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
			foreach (GUIBase childGadget in ChildGadgets)
				EarlyUpdateChildGadget(childGadget, true, true);
			GUILayout.CalculateBounds(ChildGadgets, eGUIArea.Margin, boundingRect);
			// Uses entries 1 and 3 of the bounds plus any existing Height, e.g. bounds from 10 to
			// 90 with a Height of 20 give 100 px.
			GUIAlignmentInput height = new GUIAlignmentInput(boundingRect[3] - boundingRect[1] + (Height != null ? Height.value : 0.0f), eGUIAlignmentMode.Pixel, false);

			m_nameLabel = this.FindGadget<Label>("label_name");
			var extraNameWidth = m_nameLabel.Font.GetWidth(m_nameLabel.Caption);

			Resize(Content, new GUIAlignmentInput(m_originalWidth + extraNameWidth, eGUIAlignmentMode.Pixel, false), height);

			m_nameLabel.OnResize.DoEveryTime(ToolTip_OnResize);
		}

		public void EditName()
		{
			m_nameLabel?.EditLabelInPlace();
		}

		private void ToolTip_OnResize(GUIMeasurement[] _anchors, GUIMeasurement _width, GUIMeasurement _height)
		{
			var extraNameWidth = m_nameLabel.Font.GetWidth(m_nameLabel.CaptionIncludeEditBox);
			Resize(Content, new GUIAlignmentInput(m_originalWidth + extraNameWidth, eGUIAlignmentMode.Pixel, false), Height);
		}
	}
}
