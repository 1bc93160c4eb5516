using SolbeTec.Core.Utils;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.GUI.Gadgets.Containers
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A chain of windows floating over an editor's canvas (the room editor's item windows)
    /// rather than on a workspace; it follows the settings the editor gives it.
    /// </summary>
    public class FloatingWorkspaceArea : GUIBase
    //---------------------------------------------------------------------------
    {
        public WorkspaceChain Chain { get; private set; }
        public WorkspaceChain.IWorkspaceSettings Settings { get; private set; }

        /// <summary>
        /// The canvas gadget the area floats over.
        /// </summary>
        public GUIBase WorkspaceAreaCommonParent { get; set; }

        //---------------------------------------------------------------------------
        public FloatingWorkspaceArea(WorkspaceChain.IWorkspaceSettings _settings)
            : base("floating_workspace_area")
        {
            Settings = _settings;
            HandleMouseEvents = false;
            // placed at its canvas gadget's origin; the room editor rescales these on a zoom
            Left = GUIMeasurement.ZeroNativePixels;
            Top = GUIMeasurement.ZeroNativePixels;
            MarginLeft = GUIMeasurement.ZeroNativePixels;
            Chain = new WorkspaceChain();
            Chain.Left = GUIMeasurement.ZeroNativePixels;
            Chain.Top = GUIMeasurement.ZeroNativePixels;
            AddChildGadget(Chain);
            Chain.OnPostLayoutUpdate.DoEveryTime(FitToChain);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The area is as big as its chain.
        /// </summary>
        private void FitToChain(bool _updated, rect _contentArea, rect _clipArea)
        {
            var r = Chain.Layout.GetRelativeAreaRect((int)eGUIArea.Margin);
            var width = GUIMeasurement.NativePixels(r.right);
            var height = GUIMeasurement.NativePixels(r.bottom);
            if (Width != width) Width = width;
            if (Height != height) Height = height;
        }

        //---------------------------------------------------------------------------
        public void RestoreFloatingWorkspaceAreaInfo(FloatingWorkspaceAreaInfo _info)
        {
            if (_info == null)
                return;
            if (_info.left != null)
                Left = _info.left;
            if (_info.top != null)
                Top = _info.top;
        }
    }
}
