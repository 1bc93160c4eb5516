/*
 * A grid that sizes itself toward the CSS aspect_ratio, measured against the parent's content
 * rectangle, on each layout update that changed something. It then sets the animation scale of
 * each StartPageButton that FindGadgets returns, based on its own content width. InitGrid hooks
 * this handler, and Save writes the ratio back under the same attribute name.
 */
#region Using Statements

using System.Collections.Generic;
using System.Xml;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

using SmartAssembly.Attributes;

#endregion

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
    [DoNotObfuscateType]
    public class StartPageAspectGrid : Grid
    {
        #region Attributes

        [CSS("aspect_ratio", "The width to height aspect ratio of the gadget", eCSSMode.PostLoad)]
        public float AspectRatio { get; set; }

        #endregion

        #region Methods

        protected override void InitGrid(int _defaultW, int _defaultH, string _stylename)
        {
            OnLayoutUpdate += MaintainAspectRatio;
            base.InitGrid(_defaultW, _defaultH, _stylename);
            // Replaces any style that base.InitGrid applied from _stylename, so every instance
            // uses sp_grid_buttons.
            base.StyleName = "sp_grid_buttons";
        }

        void MaintainAspectRatio(bool _updated, SolbeTec.Core.Utils.rect _contentarea, SolbeTec.Core.Utils.rect _cliparea)
        {
            if(!_updated)
                return;

            SolbeTec.Core.Utils.rect parentcontent = parent.RelativeContentRect;

            // A zero parent width leaves the area untouched and also prevents a division by zero
            // just below.
            if(parentcontent.w == 0)
                return;

            // Current aspect ratio
            float currentAR = _contentarea.h / parentcontent.w;

            // Current aspect ratio is out of bounds
            if(System.Math.Abs(AspectRatio - currentAR) > 0.01f)
            {
                // The target is the parent height divided by AspectRatio, capped at the parent
                // width. For example, a parent 400 wide and 1000 high with AspectRatio 2 gives
                // 500, which exceeds 400, so contenth becomes 800 and newHeight becomes 400.
                float contenth = parentcontent.h, newHeight = contenth * (1.0f / AspectRatio);
                if(newHeight > parentcontent.w)
                {
                    contenth = parentcontent.w * AspectRatio;
                    newHeight = parentcontent.w;
                }

                // The arguments are deltas from the current area, not absolute sizes.
                Layout.AdjustAreaDimensions(newHeight - _contentarea.w, contenth - _contentarea.h, true);
            }
            
            // 1038.095 is width of both together
            float newscale = _contentarea.w / 1038.095f;

            // Update buttons
            List<GUIBase> childrenbuttons = new List<GUIBase>(6);
            // The scale is content width divided by the fixed reference width, so a grid 519 wide
            // gives each button a scale of about 0.5.
            FindGadgets(typeof(StartPageButton), childrenbuttons);
            
            foreach(var button in childrenbuttons)
            {
                ((StartPageButton)button).SetAnimationScale(newscale);
            }
        }

        #endregion

        #region Saving

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement result = base.Save(_parentNode, _parentDocument);
            result.SetAttribute("aspect_ratio", AspectRatio.ToString());
            return result;
        }

        #endregion
    }
}
