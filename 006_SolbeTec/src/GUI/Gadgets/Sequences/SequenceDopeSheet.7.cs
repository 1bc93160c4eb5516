/*
 * Assigns an externally chosen animation curve to a parameter track, and tears the dope sheet
 * down. When the curve has enough channels for the track, it is set directly as one undoable
 * action. Otherwise a confirmation dialog is shown, and default channels are added only if the
 * user confirms. The dialog is tracked in m_dialog, which is shared with Destroy so an open dialog
 * is closed with the sheet.
 */
using SolbeTec.Core.Editor.Preferences;
using SolbeTec.Core.File_IO;
using SolbeTec.Core.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Components;
using SolbeTec.GUI.Gadgets.AssetBrowser;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Menu;
using SolbeTec.GUI.QFind;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public partial class SequenceDopeSheet
		: DopeSheet
		, ISnappableWidget
		, ISequenceAnimCurveHost
	{
		internal void AssignExternalAnimCurve(
			GMBaseTrack _track,
			GMAnimCurve _curve,
			float _key,
			float _length
		)
		{
			// Only tracks with a parameter adapter that allows anim curves can take one; any other
			// track, or a null curve, is ignored.
			var tme = _track?.adapter<GMParameterTrackAdapter>();
			if (tme == null || _curve == null || !tme.allowAnimCurve)
				return;

			var numChannels = tme.getAnimCurveChannelCount();
			// Example: a track needing 3 channels takes a 3- or 4-channel curve directly, but a
			// 2-channel curve goes through the dialog.
			if (_curve.channels.Count >= numChannels) {
				UndoManager.DoUndoableAction(
					"Assign external anim curve",
					_track,
					() => {
						tme.setAnimCurve(_key, _length, _curve, false);
					},
					Owner
				);
			}
			else {
				// Needs more curve channels to be compatible with this track's required channel count:
				m_dialog?.Destroy();
				// Any earlier dialog is closed first so m_dialog tracks at most one.
				m_dialog = null;
				ConfirmDialog dlgResult = ConfirmDialog.ShowDialog(
					"SeqCurveIncompatDialog",
					_result => {
						// On confirm...
						if (_result == ConfirmDialog.eResult.Yes
							&& _track.State == ResourceState.Alive
							&& _curve.State == ResourceState.Alive) {
							// Track and curve are rechecked as alive because either may have been
							// deleted while the dialog was open.
							UndoManager.DoUndoableAction(
								"Assign external anim curve",
								_track,
								() => {
									// Channels are added before the curve is set so it meets the
									// track's count, and both happen in a single undo step.
									tme.createDefaultAnimCurveChannelsForTrack(_curve, _curve.function, true, true);
									tme.setAnimCurve(_key, _length, _curve, false);
								},
								Owner
							);
						}
					},
					"SeqDopeSheet_IncompCurveMsg1",
					"SeqDopeSheet_IncompCurveTitle",
					null,
					true,
					-1,
					new[] { _curve.name },
					false,
					null
				);
				if (dlgResult != null) {
					dlgResult.StyleName = "confirm_dialog_extra_large";
					dlgResult.ButtonTipMessage_Yes = "SeqDopeSheet_InvalidCurveDetailOK";
					dlgResult.ButtonTipMessage_Cancel = "SeqDopeSheet_IncompatCurveDetailCancel";
					m_dialog = dlgResult;
					m_dialog.OnDestroyed.DoEveryTime(
						_g => {
							// m_dialog is cleared only if it still refers to this dialog, so a
							// newer dialog stored there is kept.
							if (_g == m_dialog)
								m_dialog = null;
						}
					);
				}
			}
		}

		#region " Inherited "

		public override void Destroy()
		{
			AnimCurve_SetCurrentTrack(null, false);
			Tracks?.TrackPanel?.Destroy();
			if (m_blurTarget != null) {
				m_blurTarget.Dispose();
				m_blurTarget = null;
			}
			m_dialog?.Destroy();
			m_dialog = null;
			m_menuTimeUnits?.Destroy();
			base.Destroy();
			// Track models are disposed and the map emptied after the base teardown.
			foreach (var trackModel in m_modelMap.Values)
				trackModel.Dispose();
			m_modelMap.Clear();

			// Listeners are cleared last so subscribers are released from the destroyed sheet.
			OnBeginTrackLink.ClearListeners();
			OnCompleteTrackLink.ClearListeners();
			OnAbortTrackLink.ClearListeners();
			OnAnimationCurveUpdated.ClearListeners();
			OnTracksUpdated.ClearListeners();
			OnPinSelected.ClearListeners();
			OnAnimationCurveUpdated.ClearListeners();
			OnTracksUpdated.ClearListeners();
			OnPinSelected.ClearListeners();
			OnBeforeModifySequence.ClearListeners();
			OnAfterModifySequence.ClearListeners();
			OnSnappableOrientationChanged.ClearListeners();
		}

		#endregion

		private static Colour s_overlayColour = new Colour(0x80_00_00_00u);
		private static Colour s_panelColour = new Colour(0xFF_80_80_80u);
	}
}
