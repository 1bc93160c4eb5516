using System;

using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Plugins
{
    /// <summary>
    /// Defines the interface used by canvas plugins.  Canvas plugins are responsible for providing functionality that allows the sequence editor to
    /// implement new editor behaviours.  New behaviours get activated based on what action modes / context menu a user selects in the SequenceViewport.
    /// <para>Canvas plugins must be added to the SequenceViewport's pluginDictionary (<see cref="SequenceCanvas.pluginDictionary"/>) for the SequenceViewport to trigger them / use them
    /// as editor behaviours.  Canvas plugins act as an additional editor behaviour top of the currently existing actions (move sequece origin, scale, rotate, translate etc.)</para>
    /// </summary>
    public interface ISequenceCanvasPlugin : IDisposable
    {
        /// <summary>
        /// Indicates the default cursor to use when the canvas plugin is active.  (the mouse doing the action)
        /// </summary>
        string CurrentCursor { get; }

        /// <summary>
        /// Called when the canvas plugin has been created and associated with a sequence canvas.  Canvas plugins do not need to keep reference to the canvas themselves.  The init function
        /// will be called when necessary by the canvas.
        /// </summary>
        /// <param name="_canvas"> The sequence canvas that this canvas plugin is attached to.</param>
        void Initialize(Sequences.Canvas.SequenceCanvas _canvas);

        /// <summary>
        /// Called when the sequence canvas is updated.
        /// </summary>
        void OnUpdate();

        /// <summary>
        /// Takes no arguments and returns nothing, so the plugin must keep whatever it needs to
        /// abandon an action in progress.
        /// </summary>
        void CancelAction();

        /// <summary>
        /// Called when the user presses downs a mouse button in the sequence editor
        /// </summary>
        /// <param name="_mousex">The x coordinate of the mouse in content space</param>
        /// <param name="_mousey">The y coordinate of the mouse in content space</param>
        /// <param name="_buttons">The bitmask of buttons that were pressed down for this mouse event</param>
        /// <returns>Indicates whether the mouse event "handled", this will take priority events (the sequence canvas supresses any actions for these events)</returns>
        bool OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons);

        /// <summary>
        /// Unlike OnMouseMove, receives no buttons or deltas. Like OnMouseDown, returns a bool.
        /// </summary>
        bool OnMouseOver(float _mousex, float _mousey);

        /// <summary>
        /// Called everytime the mouse moves across the sequence editor canvas.
        /// </summary>
        /// <param name="_mousex"> The x coordinate of the mouse in content space</param>
        /// <param name="_mousey">The y coordinate of the mouse in content space</param>
        /// <param name="_deltax">The delta x movement of the mouse.</param>
        /// <param name="_deltay">The delta y movement of the mouse.</param>
        void OnMouseMove(float _mousex, float _mousey, float _deltax, float _deltay);

        /// <summary>
        /// Called when the user releases the mouse button in the sequence canvas.
        /// </summary>
        /// <param name="_mousex">The x coordinate of the mouse in content space</param>
        /// <param name="_mousey">The y coordinate of the mouse in content space</param>
        void OnMouseUp(float _mousex, float _mousey);

        /// <summary>
        /// Called during the viewport's OnRender function.  All canvas plugin rendering should occur here.  
        /// <remarks><para>NB It is more performant to perform complex rendering operations here, WITHOUT the use of immediate gadgets.  
        /// Avoid using Scissor gadgets and standard widgets to render an item here, this will cause the Editor's UI to update too much when data changes which
        /// will lead to stutters or framerate drop in the sequence editor during operations executed within here.</para></remarks>
        /// </summary>
        /// <param name="_deltatime">The amount of time that passed since the cavnas was last rendered.</param>
        void OnRender(TimeSpan _deltatime);

        /// <summary>
        /// The mouse's position in content space, used as the origin for Plugin Actions.
        /// </summary>
        point SelectedPosition { get; }

        /// <summary>
        /// Used to forward input from the keyboard's KeyDown event.  This is provided in addition to the 'key up' state provided in the KeyboardShortcuts.
        /// <para>Used in cases where a more complex interactino is required to the canvas plugin</para>
        /// </summary>
        /// <param name="_input">the keyboard gesture that was received.</param>
        /// <returns>Indicates whether the key stroke was handled or not by the canvas plugin</returns>
        bool ConsumeKeyboardShortcut(string _input);

        /// <summary>
        /// Used to indicate whether the canvas plugin wants to add on or modify the canvas's context menu.
        /// </summary>
        /// <returns>Indicates whether the context menu was handled by the plugin</returns>
        bool ShowContextMenu();

        /// <summary>
        /// Called when a double click event occurs in the canvas.
        /// </summary>
        /// <returns></returns>
        bool OnDoubleClick();
    }
}
