using System;
using System.Collections.Generic;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    /// <summary>
    /// Replace is 0 and is the default combining mode for a new selection.
    /// </summary>
    internal enum eImageSelectionMode
    {
        Replace = 0,
        Add,
        Subtract
    }

    /// <summary>
    /// Contract between the image editor and each drawing or selection tool.
    /// </summary>
    public interface IImageEditorTool
    {
        // Constant values.
        string LocalisedName { get; }
        string LocalisedToolTip { get; }
        string SplitToolTip { get; }
        string IconFile { get; }
        /// <summary>
        /// Priority, Type and Category can be set, so the host can assign them after the tool is
        /// constructed.
        /// </summary>
        int Priority { get; set; }
        string Type { get; set; }
        ImageToolAttribute.eCategory Category { get; set; }
        ToolKeybinding[] DefaultKeyBindings { get; }

        /// <summary>
        /// Cursor to display when active
        /// </summary>
        string ToolCursor { get; }

        /// <summary>
        /// Show the brush as a cursor
        /// </summary>
        bool ShowBrushCursor { get; }

        /// <summary>
        /// Does this tool use a brush in normal operation? If so, the tool is
        /// responsible for detecting sprite changes and other behaviour.
        /// </summary>
        bool UsesBrush { get; }

        /// <summary>
        /// Read-only tools can operate on read-only frames
        /// </summary>
        bool ReadOnlyTool { get; }

        /// <summary>
        /// Allow, if a mouse button is already down and a tool is active, another tool
        /// to be activated on the system. Only set to true for tools that use a single
        /// mouse button otherwise input can be passed to the tool incorrectly.
        /// </summary>
        bool AllowSecondaryTool { get; }

        /// <summary>
        /// Does this tool allow the automatic triggering of the
        /// eraser target with a right mouse button click
        /// </summary>
        bool AllowEraserSwitch { get; }

        bool Eraser { get; }
        /// <summary>
        /// Returns true when the tool does its work straight away on activation and does not stay
        /// active.
        /// </summary>
        bool OneShotActivate();

        void Initialise(IImageEditor _hostEditor);
        /// <summary>
        /// _mode chooses a sub-mode. Compare it with SplitToolTip and ToolSplitModeChanged.
        /// </summary>
        bool Activate(int _mode = 0);

        /// <summary>
        /// Should return true if this tool is able to commit a change. If false,
        /// the IDE will not call CommitChanges and use down the standard update
        /// mechanism.
        /// </summary>
        bool CommitWaiting();

        //The user has edited an image - the tool needs to commit
        // these changes see the image being edited manually.
        //the tool should bring any active effect size etc into the
        // main sprite and be set ready to carry on editing the main image
        void CommitChanges();

        /// <summary>
        /// Keys that cause the tool's pending changes to be committed.
        /// </summary>
        List<Key> CommitKeys { get; }

        //Abandon operations in the current mouse movement
        void DiscardChanges();

        // Destroy all resources while active as if deactivating
        EditResult Deactivate(bool _writeChanges);

        // Suspend or resume tool based on focus
        void Suspend(bool _bSuspend);

        // Destroy resources for upcoming deconstruction
        void Destroy();

        // Display settings
        void SetupPreferences();

        // Focus notification
        void Focus(bool _focus);

        // Input handling
        EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null);
        EditResult MouseInputMove(float _px, float _py, object _params = null);
        EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null);

        EditResult KeyboardInputDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat, object _params = null);
        EditResult KeyboardInputPressed(char _c, object _params = null);
        EditResult KeyboardInputUp(Key _key, uint _scanCode, object _params = null);

        /// <summary>
        /// When true, keys are kept by the tool and not passed on to the editor shortcuts.
        /// </summary>
        bool ConsumeKeyboardInput { get; }

        // Render additional content in the editor's overlay
        void OnRender(rect _contentArea);

        // Render OpenGL content in sprite space to be blended onto the sprite preview
        void OnGuiRender(TimeSpan _deltatime, rect _contentArea, float _scale);

        void OnViewRender(TimeSpan _deltatime, rect _contentArea, float _viewScale);

        // Update notification
        void OnBrushUpdated();
        void OnColourUpdated(Colour _colour, int _index);

        // Retrieve settings gadget
        GUIBase GetSettingsGadget(ModulePackage _modulePackage);

        /// <summary>
        /// Localisation arguments are handed back through _retLocArgs.
        /// </summary>
        string GetInfoMessage(ref string[] _retLocArgs);

        bool StopAnimOnEdit { get; }
    }
}
