/*
 * Plugin entry for Alice. Initialise reports four plugin commands, each tying a command name to a
 * module type: the sequence editor, animation curve editor, audio emitter editor and shape viewer.
 * It then runs the sequence set-up calls. Unload only tears down the sequence editor module.
 */
using System.Collections.Generic;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Sequences;
using SolbeTec.User;
using SolbeTec.KeyboardShortcuts;

using CorePlugins;
using CorePlugins.Attributes;

namespace Alice
{
    using Modules.Sequence;
    using Modules.AnimCurve;


    public sealed class EntryPoint : global::CorePlugins.IPlugin
    {
        public string           Name            { get { return "Alice"; } }
        public string           FeatureFlag     { get { return ""; } }
        
        public void Initialise(out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands)
        {
            // The out list is replaced with a new one, so any list the caller held before is not
            // added to.
            pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();

            // The second string is the command that code runs to open the editor. For example,
            // ShapeViewerModule calls Command.execute with "yy_open_shape_viewer" for each extra
            // sprite.
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("wonderland_edit_sequence",
                "open_sequence_editor", "Edits a sequence resource", "create", typeof(Modules.Sequence.SequenceEditorModule)));

            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("wonderland_edit_animation_curve",
                "open_curve_editor", "Edits an animation curve resource", "create", typeof(Modules.AnimCurve.AnimationCurveModule)));

            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("wonderland_edit_audio_emitter",
                "open_audio_emitter_editor", "Edits an audio emitter resource", "create", typeof(Modules.AudioEmitter.AudioEmitterModule)));

            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("wonderland_shape_viewer",
                "yy_open_shape_viewer", "View a vector sprite in a window", "create", typeof(Modules.ShapeViewer.ShapeViewerModule)));

            // Needs to be called before any sequence gadgets are created
            SequenceEditorModule.PluginInitialised();
            // The set-up calls run after the commands are listed but still inside Initialise,
            // which meets the ordering rule stated above.
            SequenceExtensionManager.Initialise();
            SequenceFontIcons.Init();
        }
        
        public void Unload()
        {
            // Only the sequence editor module has teardown here. The other three modules get no
            // unload call.
            SequenceEditorModule.Unload();
        }
    }
}
