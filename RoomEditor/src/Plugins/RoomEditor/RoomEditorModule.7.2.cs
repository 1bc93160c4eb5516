/*
 * Adds to the partial module class a nested ProportionInfo type and a delegate type for handlers
 * that take a GMRoom and a list of ResourceBase selections.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using CorePlugins;
using CorePlugins.Attributes;
using SolbeTec.Cameras;
using SolbeTec.CodeEditor;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.ImageEditor;
using SolbeTec.Plugins.ObjectEditor;
using SolbeTec.Plugins.TileSetEditor;
using SolbeTec.Plugins.RoomEditor;
using SolbeTec.Resources;
using SolbeTec.Utils;
using AssetManager = SolbeTec.Resources.AssetManager;
using ShaderPair = YYShaderCompiler.ShaderPair;
using UpdaterProgress = SolbeTec.Plugins.UpdaterProgress;

namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        private partial class ProportionInfo
        {
            #region Public Methods

            /// <summary>
            /// Takes no arguments and runs no setup, so an instance gets only default field values.
            /// </summary>
            public ProportionInfo()
            {
            }

            #endregion
        }

        /// <summary>
        /// The list is a reference type, so any handler that changes it changes the caller's list.
        /// </summary>
        public delegate void RoomSelectionChanged(GMRoom _ownerRoom, List<ResourceBase> _selections);
    }
}
