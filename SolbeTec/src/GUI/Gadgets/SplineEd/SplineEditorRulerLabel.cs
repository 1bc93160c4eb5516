/*
 * A plain value holder for one ruler label: where it sits, the text it shows, and whether it
 * belongs to the vertical ruler.
 */
namespace SolbeTec.GUI.Gadgets.SplineEd
{
    internal class SplineEditorRulerLabel
    {
        public SplineEditorRulerLabel(float _x, float _y, string _value, bool _isVetical)
        {
            X = _x;
            Y = _y;
            Value = _value;
            IsVerticalRuler = _isVetical;
        }

        public bool IsVerticalRuler { get; set; }

        public float X { get; set; }

        public float Y { get; set; }

        public string Value { get; set; }
    }
}
