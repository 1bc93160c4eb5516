/*
 * Declares what a curve editor exposes to the code working with it: whether channels may be added,
 * removed or edited, and whether a channel is disabled. It also exposes the owning IDE module, a
 * scale for displayed values, and the set of selected points, which can be changed one at a time
 * or as a range.
 */
using System.Collections.Generic;
using Core.CoreOS.Input;
using Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AnimCurveEditor
{
    public interface IAnimCurveEditor
    {
        bool AllowAddRemoveChannels { get; }
        bool AllowEdit();
        bool ChannelDisabled(int _channelIx);
        bool SuppressRangeFit { get; set; }

        IProvideIDE ContextModule { get; }
        float ValueDisplayScale { get; }
        HashSet<PointIndex> SelectedPoints { get; }
        void SelectPoint(PointIndex _ptIndex, bool _bClearSelection = true);
        void SelectPointRange(PointIndex _ptIndex);
        void ShowPointContextMenu(GUIBase _focusParent);
    }
}
