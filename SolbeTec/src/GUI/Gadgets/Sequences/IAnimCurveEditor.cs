/*
 * Declares the calls an animation curve editor accepts: sequence buttons, sequence range, pixel
 * margins, a range dialog and read-only mode.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences {
    public interface IAnimCurveEditor {
        void EnableSequenceButtons(bool _bCanEmbed, bool _bCanConvertToKeys, string _convertCurveLabel);

        void SetAnimCurveSequenceRange(float _start, float _end);

        void SetSequencePixelMargins(float _left, float _right);

        void ShowRangeDialog(point _screenPos);

        void SetReadOnlyMode(bool _readOnly);
    }
}
