using System;
using System.Collections.Generic;

using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    /// <summary>
    /// Shared base for image editor tools. Every member has a do-nothing or neutral default so a
    /// tool overrides only the events and properties it needs.
    /// </summary>
    public class BaseTool : IImageEditorTool
    {
        /// <summary>
        /// Shared by every tool and handed out as-is, so callers must not modify it.
        /// </summary>
        protected static EditResult DefaultEditResult = new EditResult();

        /// <summary>
        /// Warning: you must nore read this value when the preference is changed while the tool
        /// is active because this will cause your drawing to stop and not complete.  Instead
        /// use SnapHotkey.Active which accurately reflects the (possibly changed) state.
        /// </summary>
        protected static SolbeTec.KeyboardShortcuts.Hotkey SnapHotkey { get; } =
            KeyboardShortcutManager.GetHotkeyByName("Snap Tool Modifier");

        /// <summary>
        /// Looked up once by name when the class first loads, so every tool shares the same hotkey
        /// object.
        /// </summary>
        protected static SolbeTec.KeyboardShortcuts.Hotkey DrawRegularShapeHotkey { get; } =
            KeyboardShortcutManager.GetHotkeyByName("Draw Regular Shape");

        protected static SolbeTec.KeyboardShortcuts.Hotkey DrawCentredShapeHotkey { get; } =
            KeyboardShortcutManager.GetHotkeyByName("Draw Centred Shape");

        public IImageEditor m_editor;
        /// <summary>
        /// Static and shared by every tool that keeps the default CommitKeys, so changing its
        /// contents changes the commit keys for all of them.
        /// </summary>
        private static List<Key> ms_commitKeys = new List<Key> { Key.Enter, Key.NumPadEnter };


        public BaseTool()
        {
        }

        /// <summary>
        /// The hotkey used to change to this tool.
        /// Can't be null.
        /// </summary>
        public virtual string Hotkey
        {
            // Routes through the protected HotkeyName, so subclasses override the name rather than
            // this property.
            get { return HotkeyName; }
        }

        public virtual string AltHotkey
        {
            get { return AltHotkeyName; }
        }

        /// <summary>
        /// The hotkey used to change to this tool.
        /// Can't be null.
        /// </summary>
        protected virtual string HotkeyName { get; }

        /// <summary>
        /// A secondary hotkey used to change to this tool.
        /// Can't be null.
        /// </summary>
        protected virtual string AltHotkeyName
        {
            // Empty means there is no secondary hotkey. The documented rule is that it must not be
            // null.
            get { return String.Empty; }
        }

        /// <summary>
        /// The display name of the tool (localised).
        /// Can't be null.
        /// Only used via GetDisplayName() accessor to help default implementation.
        /// </summary>
        public virtual string LocalisedName
        {
            // Returns null even though the documented rule is non-null, so every tool that is
            // shown by name must override it.
            get { return null; }
        }

        /// <summary>
        /// The tool tip of the tool (localised).
        /// Only used via GetToolTip() accessor to help default implementation.
        /// </summary>
        public virtual string LocalisedToolTip
        {
            // By default the tool tip is the display name, so it is also null unless LocalisedName
            // is overridden.
            get { return LocalisedName; }
        }

        /// <summary>
        /// Additional markup to display in the tool's tool tip to indicate what the split button adds/does
        /// </summary>
        public virtual string SplitToolTip
        {
            get { return null; }
        }

        /// <summary>
        /// The icon (localised if needed).
        /// </summary>
        public virtual string IconFile
        {
            get { return "icon_IE_onion.png"; }
        }

        public int Priority { get; set; }

        public string Type { get; set; }

        public ImageToolAttribute.eCategory Category { get; set; }

        /// <summary>
        /// Can be null or the text "resize" in which case the resizing arrows are used.
        /// </summary>
        public virtual string ToolCursor
        {
            get { return null; }
        }

        public virtual bool DisablePinchToZoomOnUse
        {
            get { return false; }
        }

        /// <summary>
        /// Called when the tool is activated.
        /// </summary>
        public virtual bool Activate(int _mode)
        {
            return false;
        }

        /// <summary>
        /// Called when the tool is deactivated (by having a different tool rendering primary, or the image changes).
        /// </summary>
        public virtual EditResult Deactivate(bool _writeChanges)
        {
            return null;
        }

        /// <summary>
        /// Called if/when the tool is hidden so it can
        /// hide some windows if needed.
        /// </summary>
        public virtual void Suspend(bool _bSuspend)
        {
        }

        /// <summary>
        /// Called when the tool is completely destroyed and will never be used again (eg. on close of tab).
        /// </summary>
        public virtual void Destroy()
        {
            // Dropping the delegates releases whatever they hold, so a destroyed tool keeps no
            // subscribers alive.
            OnBeginUse = null;
            OnEndUse = null;
        }

        public virtual void Focus(bool _focus)
        {
        }

        public virtual bool UsesBrush
        {
            get { return true; }
        }

        /// <summary>
        /// Used whether or not the brush cursor should be drawn on the image.
        /// </summary>
        public virtual bool ShowBrushCursor
        {
            // By default the brush cursor is shown exactly when the tool uses a brush.
            get { return UsesBrush; }
        }

        /// <summary>
        /// Prevents this tool from being used on a .disable32 image.
        /// This is the default value.
        /// </summary>
        public virtual bool ReadOnlyTool
        {
            get { return false; }
        }

        /// <summary>
        /// Used whether or not can be set as a secondary tool (will crash if set to one when it cannot).
        /// </summary>
        public virtual bool AllowSecondaryTool
        {
            // Selection tools are refused as secondary tools, because the editor fails when one is
            // set as secondary.
            get { return Category != ImageToolAttribute.eCategory.SELECTION; }
        }

        public virtual bool AllowEraserSwitch
        {
            // Eraser switching only makes sense for a brush tool that writes pixels.
            get { return UsesBrush && !ReadOnlyTool; }
        }

        public virtual bool Eraser
        {
            get { return false; }
        }

        /// <summary>
        /// Returns true when the tool has done it's job and is of no further use, so will need to be deactivated.
        /// </summary>
        public virtual bool OneShotActivate()
        {
            return false;
        }

        public virtual void Initialise(IImageEditor _hostEditor)
        {
            // Must run before any input handler is called, since the handlers dereference m_editor
            // without a null check.
            m_editor = _hostEditor;
        }

        /// <summary>
        /// Tools needs to be able to defined their own input events.
        /// Can't be null unfortunately since we use that as a way to declare a GUI window swallowing the click.
        /// </summary>
        public virtual EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            // Null is the "not handled" default. Tools that handle a click return a result or null
            // depending on the case.
            return null;
        }

        /// <summary>
        /// Tools needs to be able to defined their own input events.
        /// Can't be null unfortunately since we use that as a way to declare a GUI window swallowing the click.
        /// </summary>
        public virtual EditResult MouseInputOver(float _px, float _py, object _params = null)
        {
            return null;
        }

        /// <summary>
        /// Tools needs to be able to defined their own input events.
        /// Can't be null unfortunately since we use that as a way to declare a GUI window swallowing the click.
        /// </summary>
        public virtual EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            return null;
        }

        public virtual EditResult KeyboardInputDown(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat,
            object _params = null)
        {
            return null;
        }

        public virtual EditResult KeyboardInputPressed(char _c, object _params = null)
        {
            return null;
        }

        public virtual EditResult KeyboardInputUp(Key _key, Scancode _scanCode, object _params = null)
        {
            return null;
        }

        /// <summary>
        /// Does this toll swallow keyboards events that came to the image editor?  returning false
        /// passes them to the image editor window.
        /// </summary>
        public virtual bool ConsumeKeyboardInput
        {
            get { return false; }
        }

        public virtual void OnRender(rect _contentArea)
        {
        }

        public virtual void OnBrushUpdated()
        {
        }

        /// <summary>
        /// Called by the core image editor before it has executed the command.
        /// </summary>
        public virtual IImageEditorTool.OnToolUseDelegate OnBeginUse { get; set; }

        /// <summary>
        /// Called by the core image editor after it has executed the command.
        /// </summary>
        public virtual IImageEditorTool.OnToolUseDelegate OnEndUse { get; set; }

        /// <summary>
        /// Called by the core image editor if someone clicks a colour picker widget or this changes the (palette) brush.
        /// </summary>
        public virtual void OnColourUpdated(Colour _colour, int _index)
        {
        }

        public virtual GUIBase GetSettingsGadget(ModulePackage _modulePackage)
        {
            return null;
        }

        public virtual void OnGuiRender(TimeSpan _deltatime, rect _contentArea, float _scale)
        {
        }

        /// <summary>
        /// Called every view (ticks).  Allows the tool to draw a view-space GUI.
        /// </summary>
        public virtual void OnViewRender(TimeSpan _deltatime, rect _contentArea, float _viewScale)
        {
        }

        /// <summary>
        /// Should this tool (sub-class) preserve its changes in the event that it gets deactivated?
        /// If true then CommitChanges() will be called when the tool is changed, or the image
        /// editor is closed.
        /// </summary>
        public virtual bool CommitWaiting() { return false; }

        public virtual List<Key> CommitKeys
        {
            // Enter and keypad Enter commit by default.
            get { return ms_commitKeys; }
        }

        /// <summary>
        /// When CommitWaiting is true this function gets called at those points that the
        /// related tool is deactivated.
        /// </summary>
        public virtual void CommitChanges() { }

        /// <summary>
        /// When CommitWaiting is true this function gets called at those points that the
        /// related tool is deactivated.
        /// </summary>
        public virtual void DiscardChanges() { }

        /// <summary>
        /// Called if the user touches the preferences button, used to check external capabilities are available
        /// set up interactive settings with localisation.
        /// </summary>
        public virtual void SetupPreferences()
        {
        }

        /// <summary>
        /// Called only if a GUI was exposed by GetSettingsGadget and is about to be displayed.
        /// </summary>
        /// <param name="_retLocArgs">Optional additional localisation arguments for the message</param>
        /// <returns>The message, or NULL if non is desired</returns>
        public virtual string GetInfoMessage(ref string[] _retLocArgs)
        {
            return null;
        }

        public virtual bool StopAnimOnEdit { get { return false; } }
    }
}
