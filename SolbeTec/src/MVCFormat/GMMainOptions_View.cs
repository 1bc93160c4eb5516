/*
 * Exposes the view's bound model as GMMainOptions_Model; the cast yields null when the bound model
 * is of another type.
 */
using SolbeTec.MVC;
using System.Windows.Forms;
using SolbeTec.Utils;
using SolbeTec.Forms;
using SolbeTec.Utils.Procs;
using SolbeTec.Utils.GFXUtil;
using SolbeTec.YYComponents;


namespace SolbeTec.MVCFormat
{
    public class GMMainOptions_View : ViewBase
    {
        #region private members
        #endregion

        #region public methods

        public GMMainOptions_Model model
        {
            get { return GetModel as GMMainOptions_Model; }
        }

        #endregion
    }
}
