namespace SolbeTec.GUI.Gadgets.SplineEditor
{
    //Short little class to record values that need to show on the rulers. 
    //X,Y are in terms of the text box, value is what should be printed out, and if flag is set its a vertical ruler
    sealed internal class SplineEditorRulerLabel
    {
        /// <summary>
        /// The leading-underscore parameters copy straight into the properties; nothing is
        /// validated, so Value may be null and X, Y may be any float.
        /// </summary>
        public SplineEditorRulerLabel(float _x, float _y, string _value, bool _isVetical)
        {
            X = _x;
            Y = _y;
            Value = _value;
            IsVerticalRuler = _isVetical;
        }
        public bool IsVerticalRuler
        {
            get;
            set;
        }
        public float X
        {
            get;
            set;
        }
        public float Y
        {
            get;
            set;
        }
        public string Value
        {
            get;
            set;
        }  
    }
}
