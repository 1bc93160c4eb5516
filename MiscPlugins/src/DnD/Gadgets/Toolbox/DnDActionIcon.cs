/*
 * A GUI element whose look is set only by swapping its style name. The category renderer keeps one
 * plain and one outline instance, shared by every category, and calls SetState right before
 * drawing each button, so each action state maps to exactly one style.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Toolbox
{
    // ReSharper disable once InconsistentNaming
    internal class DnDActionIcon : GUIBase
    {
        public DnDActionIcon(bool _outline)
        {
            StyleName = "dnd_action";
            if (_outline)
            {
                StyleName = "dnd_action_outline";
            }

            SetState(eActionState.Empty);
        }

        /// <summary>
        /// Each known state maps to one style name. Values outside the listed cases fall to default
        /// and leave the current style name unchanged.
        /// </summary>
        public void SetState(eActionState _state)
        {
            switch (_state)
            {
                case eActionState.Empty:
                    StyleName = "dnd_action_empty";
                    break;
                case eActionState.Unavailable:
                    StyleName = "dnd_action_unavailable";
                    break;
                case eActionState.Normal:
                    StyleName = "dnd_action_normal";
                    break;
                case eActionState.Hover:
                    StyleName = "dnd_action_hover";
                    break;
                case eActionState.Active:
                    StyleName = "dnd_action_active";
                    break;
                default:
                    break;
            }
        }
    }
}
