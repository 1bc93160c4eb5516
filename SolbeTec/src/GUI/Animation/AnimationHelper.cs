using System.Collections.Generic;

namespace SolbeTec.GUI.Animation
{
    /// <summary>
    /// Animates values that are not properties of a gadget: each animated name gets a getter and
    /// a setter here, and the animation reads and writes through them instead of by reflection.
    /// </summary>
    public class AnimationHelper
    {
        public Dictionary<string, AnimationPropertyGetDelegate> GetProperties { get; } = new Dictionary<string, AnimationPropertyGetDelegate>();
        public Dictionary<string, AnimationPropertySetDelegate> SetProperties { get; } = new Dictionary<string, AnimationPropertySetDelegate>();

        /// <summary>
        /// The animation running on this helper, set when it starts.
        /// </summary>
        public AnimationSequence AnimSequence { get; set; }

        /// <summary>
        /// The gadget whose values are animated.
        /// </summary>
        public GUIBase Gadget { get; }

        public AnimationHelper(GUIBase _gadget)
        {
            Gadget = _gadget;
        }
    }
}
