/*
 * Constant keys for sequence preferences, all under one shared dotted prefix: three confirm-dialog
 * entries grouped under a common segment, then curve track height, default text-track text and
 * inspector selection colour.
 */
namespace SolbeTec.Sequences
{
    public static class SequencePrefNames
    {
        public const string ConfirmEmbedCurvePref = "machine.Sequences.Confirm Dialogs.EmbedCurve";
        public const string ConfirmConvertKeysPref = "machine.Sequences.Confirm Dialogs.ConvertKeys";
        public const string ConfirmExternalCurveEditPref = "machine.Sequences.Confirm Dialogs.ExternalCurveEditWarning";
        public const string CurveTrackHeightPref = "machine.Sequences.CurveTrackHeight";
        public const string TextTrackDefaultPref = "machine.Sequences.TextTrackDefaultText";
        public const string InspectorSelectionColourPref = "machine.Sequences.InspectorSelectionColour";
    }
}
