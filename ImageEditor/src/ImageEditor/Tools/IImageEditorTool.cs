using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.ImageEditor.Tools;

/// <summary>
/// The contract every image editor drawing tool implements. The host initialises, activates, feeds
/// input to, commits and deactivates each tool through these members.
/// </summary>
public interface IImageEditorTool
{
    /// <summary>
    /// Both OnBeginUse and OnEndUse use this delegate and receive the tool that raised them, so one
    /// handler can serve several tools.
    /// </summary>
    public delegate void OnToolUseDelegate(IImageEditorTool tool);

    #region Gadget Properties

    public string LocalisedName { get; }
    public string LocalisedToolTip { get; }
    public string SplitToolTip { get; }
    public string IconFile { get; }
    public int Priority { get; set; }
    public string Type { get; set; }
    public ImageToolAttribute.eCategory Category { get; set; }
    public string Hotkey { get; }
    public string AltHotkey { get; }
    public string ToolCursor { get; }
    public bool ShowBrushCursor { get; }
    public bool UsesBrush { get; }
    public bool ReadOnlyTool { get; }
    public bool AllowSecondaryTool { get; }
    public bool AllowEraserSwitch { get; }
    public bool Eraser { get; }
    public bool DisablePinchToZoomOnUse { get; }

    #endregion

    // Whether or not to activate this tool in one shot mode (ie, activate, then immediately deactivate after drawing).
    bool OneShotActivate();

    // Initialise this tool and hook up to the host editor
    void Initialise(IImageEditor _hostEditor);

    // Activate the tool and changes to the current cell, or uploads the current cell changes so it can begin to be manipulated.
    // Returns True if a successful activation is made, or false if activation is not possible
    bool Activate(int _mode = 0);

    // Commit any changes made to the current cell after an Idle period
    bool CommitWaiting();

    // Commit changes to the current cell following a continuous editing period
    void CommitChanges();

    // Return a list of keys that triggers an immediate commit
    List<Key> CommitKeys { get; }

    // Discard any changes made to the current cell following a continuous editing period
    void DiscardChanges();

    // Deactivate the tool and perform subsequent cleanup
    EditResult Deactivate(bool _writeChanges);

    // Suspend or unsuspend the tool. Used to temporarily deactivate tools while another tool is in use
    void Suspend(bool _bSuspend);

    // Destroy the tool, freeing up and resources it has created
    void Destroy();

    void SetupPreferences();

    // Focus the tool's UI, unfocus if _focus is false
    void Focus(bool _focus);

    // Handle mouse input relative to the current cell
    EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null);

    // Handle mouse input relative to the current cell
    EditResult MouseInputOver(float _px, float _py, object _params = null);

    // Handle mouse input relative to the current cell
    EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null);

    // Handle keyboard input
    EditResult KeyboardInputDown(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat, object _params = null);

    // Handle text input
    EditResult KeyboardInputPressed(char _c, object _params = null);

    // Handle text input
    EditResult KeyboardInputUp(Key _key, Scancode _scanCode, object _params = null);

    // Returns whether or not this tool wants to consume Keyboard Input events (for typing purposes e.g. via text tool).
    bool ConsumeKeyboardInput { get; }

    // Callback used when tool is initially used
    OnToolUseDelegate OnBeginUse { get; set; }

    // Callback used when tool is no longer used
    OnToolUseDelegate OnEndUse { get; set; }

    // Draw tool specific overlay (e.g. selections)
    void OnRender(SolbeTec.Core.Utils.rect _contentArea);

    /// <summary>
    /// Receives the frame's elapsed time and the GUI scale, for overlays drawn in GUI space.
    /// </summary>
    void OnGuiRender(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea, float _scale);

    /// <summary>
    /// Receives the frame's elapsed time and the view's zoom scale, for overlays drawn over the
    /// image view.
    /// </summary>
    void OnViewRender(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea, float _viewScale);

    // Tell the tool that the brush has updated
    void OnBrushUpdated();

    /// <summary>
    /// _index says which colour slot changed along with the new colour.
    /// </summary>
    void OnColourUpdated(SolbeTec.Core.Utils.Colour _colour, int _index);

    // Get a gadget for the tool settings
    GUIBase GetSettingsGadget(ModulePackage _modulePackage);

    /// <summary>
    /// Returns the info text, and may replace _retLocArgs with the arguments for that text, since
    /// the array is passed by reference.
    /// </summary>
    string GetInfoMessage(ref string[] _retLocArgs);

    /// <summary>
    /// Whether animation playback should stop while this tool edits.
    /// </summary>
    bool StopAnimOnEdit { get; }
}
