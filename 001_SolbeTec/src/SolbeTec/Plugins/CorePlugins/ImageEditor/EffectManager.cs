/*
 * Runs image effects for the image editor. Each type in the calling assembly that implements
 * IImageEffect, other than BaseEffect, is instantiated and given a menu entry. When chosen, it
 * becomes the single active effect with its settings window open. While active, the effect is
 * previewed on the selected frame through the image manager's preview frame, and editor events
 * either refresh that preview or cancel the effect. Applying runs the effect over the chosen
 * frames and target layers, either synchronously or, when m_bAsyncEffects is set, as a chain of
 * one-layer operations fed one at a time into an async queue whose completed results are
 * dispatched from Tick. Initialise must run before anything else, since it builds the effect list
 * and hooks the events.
 */
using System.Collections.Generic;
using System.Reflection;

using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.ExtensionMethods;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Effects;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Tools;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor
{
    internal class EffectManager
    {
        #region Members
        private ImageEditorModule               m_editor;
        /// <summary>
        /// Filled by RegisterEffects in assembly type order; menu entries and effect initialisation
        /// follow the same order.
        /// </summary>
        private List<IImageEffect>              m_effects;
        /// <summary>
        /// Settings window of the active effect; closing it starts cancellation through the
        /// OnCloseBegin handler added in ActivateEffect.
        /// </summary>
        private Window                          m_effectSettingsDialog;
        /// <summary>
        /// Non-null exactly while an effect is active; most handlers test it before touching
        /// preview state.
        /// </summary>
        private IImageEffect                    m_activeEffect;
        /// <summary>
        /// Whether the preview is currently wanted: the effect's ShowPreview and at least one
        /// usable target layer.
        /// </summary>
        private bool                            m_bShowPreview;
        /// <summary>
        /// Set by layer visibility changes and consumed by the next Process call, which defers the
        /// preview rebuild.
        /// </summary>
        private bool                            m_bRefreshPreview;

        /// <summary>
        /// Sub-menus created so far, keyed by path section name; it exists only during Initialise
        /// and is null afterwards, so AddMenuEntry can't be called later.
        /// </summary>
        private Dictionary<string, ContextMenu> m_menuNodes;

        /// <summary>
        /// Per-layer operations not yet started; each is dequeued only after the previous one's
        /// result arrives.
        /// </summary>
        private Queue<AsyncEffectData>          m_layerQueue = new Queue<AsyncEffectData>();
        private IAsyncQueue                     m_asyncQueue = new AsyncQueue(1);
        /// <summary>
        /// Results for the frame being processed, held until its final layer finishes so that
        /// frame's layers are swapped in together.
        /// </summary>
        private List<EffectResult>              m_effectResults = new List<EffectResult>();
        /// <summary>
        /// The async run's own clone of the selection mask, passed to every operation the run
        /// starts.
        /// </summary>
        private Bitmap8                         m_selectionMask;
        private irect                           m_effectRegion;
        /// <summary>
        /// True when the current async run targets the preview frame rather than the image.
        /// </summary>
        private bool                            m_bPreviewUpdate;

        /// <summary>
        /// Static, so it selects the synchronous or queued path for every EffectManager at once.
        /// </summary>
        private static bool                     m_bAsyncEffects = true;
        #endregion

        public bool EffectActive
        {
            get { return m_activeEffect != null; }
        }

        public EffectManager(ImageEditorModule _editor)
        {
            m_editor = _editor;
        }

        public void Initialise(MenuBarEntry _menuBar)
        {
            // RegisterEffects must run first, because the loop below reads m_effects.
            RegisterEffects(Assembly.GetCallingAssembly());

            // Build the menu
            m_menuNodes = new Dictionary<string, ContextMenu>();
            foreach (IImageEffect effect in m_effects)
            {
                effect.Initialise(m_editor, m_editor.ModulePackage);
                AddMenuEntry(_menuBar, effect);
            }
            m_menuNodes = null;

            // Hook up events to receive image change updates
            m_editor.Gallery.OnFrameSelected += OnSelectedFrameChanged;
            m_editor.LayerView.OnLayerSelected += OnSelectedLayerChanged;
            m_editor.ToolBox.OnToolSelected += OnToolSelected;
            m_editor.Selection.OnSelectionChanged += OnSelectionChanged;

            ImageData imgData = m_editor.ImageManager.GetImageData();
            // Each of these events cancels any active effect, discarding pending async work and
            // the preview.
            imgData.OnPreFrameOrderChange += CancelEffect;
            imgData.OnPreLayerOrderChange += CancelEffect;
            m_editor.ImageManager.OnFrameTextureCreated += (ImageData _imgData, int _frameIndex) => { CancelEffect(); };
            m_editor.OnUndoRedoEvent += (bool _bUndo) => { CancelEffect(); };
            // A visibility change only flags a refresh; the rebuild happens in Process.
            imgData.OnLayerVisibilityChange += LayerVisibilityChangeEvent;
        }

        void LayerVisibilityChangeEvent(int _layerIndex, bool _bVisible)
        {
            if (m_activeEffect != null && m_activeEffect.ShowPreview)
            {
                m_bRefreshPreview = true;
            }
        }

        public void Process(System.TimeSpan _deltaTime)
        {
            // Rebuilds at most once per Process call, no matter how many visibility changes
            // happened since the last one.
            if (m_bRefreshPreview)
            {
                HandleSelectedImageChange();
                m_bRefreshPreview = false;
            }
        }

        private void AddMenuEntry(MenuBarEntry _menu, IImageEffect _effect)
        {
            string strMenuPath = _effect.MenuPath;
            string strMenuName = _effect.EffectName;

            // Find the root menu to attach this effect to
            ContextMenu rootMenu = _menu.ContextMenu;
            // Path sections are separated by '/'. For example, "A/B" walks or creates sub-menu A
            // under the menu-bar menu, then B under A, and the entry goes into B.
            if (!string.IsNullOrEmpty(strMenuPath))
            {
                string[] aMenuSections = strMenuPath.Split(new char[]{'/'});
                foreach (string section in aMenuSections)
                {
                    // Does this section already exist?
                    ContextMenu menu = null;
                    // Lookup is by section name alone, so a name reused under a different parent
                    // resolves to the sub-menu already created for that name.
                    if (!m_menuNodes.TryGetValue(section, out menu))
                    {
                        // Create new sub-menu
                        menu = rootMenu.AddLocalisedSubMenu(section);
                        m_menuNodes.Add(section, menu);
                    }
                    rootMenu = menu;
                }
            }

            // Append the entry to the end of the menu
            rootMenu.AddLocalisedEntry(strMenuName, () => { ActivateEffect(_effect); });
        }

        /// <summary>
        /// Traverses the given assembly and automatically creates effect instances from all classes implementing IImageEffect
        /// </summary>
        /// <param name="_assembly"></param>
        private void RegisterEffects(Assembly _assembly)
        {
            m_effects = new List<IImageEffect>();

            // Each defined type that implements an interface named IImageEffect is instantiated
            // with its parameterless constructor; BaseEffect is skipped explicitly.
            foreach (System.Type type in _assembly.DefinedTypes)
            {
                if (type.GetInterface("IImageEffect") != null
                       && type != typeof(BaseEffect))
                {
                    IImageEffect effect = (IImageEffect)System.Activator.CreateInstance(type);
                    if (effect !=  null)
                    {
                        m_effects.Add(effect);
                    }
                }
            }
        }

        private void ActivateEffect(IImageEffect _effect)
        {
            // Only one effect can be active; the previous one is cancelled, which also closes its
            // settings window.
            if (m_activeEffect != null)
            {
                CancelEffect();
            }

            m_editor.Gallery.StopPlayback();

            // Configure the user settings form
            Window settingsPanel = _effect.CreateSettingsPanel() as Window;
            // An effect whose CreateSettingsPanel result is not a Window is never activated, and
            // nothing changes beyond the stopped playback and the cancelled previous effect.
            if (settingsPanel != null)
            {
                // Initialise the effect
                m_activeEffect = _effect;
                m_activeEffect.Activate();

                // Update the preview image data if so configured
                if (m_activeEffect.ShowPreview)
                {
                    EnablePreview(true);
                }

                // Suspend active tool processing
                m_editor.ToolBox.SuspendActiveTool();

                // Initial preview update
                m_bShowPreview = m_activeEffect.ShowPreview;
                // m_bShowPreview must be set first, because UpdateEffectPreview does nothing while
                // it is false.
                UpdateEffectPreview();

                // Add the dialog to the editor window
                m_editor.EditorWindow.AddWindow(settingsPanel);
                m_editor.ModulePackage.WindowManager.SetFocus(settingsPanel, true, false, true);  // Focus without snapping ("activate")

                m_effectSettingsDialog = settingsPanel;
                // Closing the dialog from the UI cancels the effect. DeactivateEffect clears
                // m_activeEffect before calling Close, so if Close raises this handler,
                // CancelEffect finds no active effect and returns.
                m_effectSettingsDialog.OnCloseBegin += () =>
                {
                    CancelEffect();
                    m_effectSettingsDialog = null;
                };
            }
        }

        /// <summary>
        /// Recomputes whether the preview is shown after the effect's settings change, then
        /// re-renders it. Example: ShowPreview is true, but the Selected target layer is locked, so
        /// the target list is empty; the preview is switched off and nothing is rendered.
        /// </summary>
        internal void EffectUpdated()
        {
            // Update preview (if active)
            if (m_activeEffect == null)
            {
                // Abandoned
                return;
            }

            // Previous state, used in async mode to switch the preview only on a transition.
            bool bPreview = m_bShowPreview;

            // Check the selected layer(s) -- if none are valid we clear the preview
            bool bValidLayersSelected = (GetLayerTargetList(m_activeEffect.LayerTargetType).Count > 0);
            m_bShowPreview = m_activeEffect.ShowPreview && bValidLayersSelected;

            if (m_bAsyncEffects)
            {
                // Kick off a preview update
                if (bPreview != m_bShowPreview)
                {
                    // Pending work is discarded before the preview is turned back on.
                    if (m_bShowPreview)
                    {
                        CancelAsyncEffect();
                    }
                    EnablePreview(m_bShowPreview);
                }
            }
            else
            {
                // The synchronous path reapplies the preview state on every update.
                EnablePreview(m_bShowPreview);
            }

            if (m_bShowPreview)
            {
                UpdateEffectPreview();
            }
        }

        /// <summary>
        /// Order matters: pending async work is dropped, then the preview, then the effect is
        /// deactivated and its dialog closed. Does nothing when no effect is active.
        /// </summary>
        internal void CancelEffect()
        {
            if (m_activeEffect != null)
            {
                CancelAsyncEffect();
                EnablePreview(false);
                DeactivateEffect();
            }
        }

        /// <summary>
        /// Assumes m_activeEffect and m_effectSettingsDialog are set, which ActivateEffect does
        /// together. It also resumes the tool that ActivateEffect suspended.
        /// </summary>
        private void DeactivateEffect()
        {
            m_activeEffect.Deactivate();
            m_activeEffect = null;
            m_effectSettingsDialog.Close(eWindowCloseReason.STL);
            m_editor.ToolBox.ResumeActiveTool();
        }

        /// <summary>
        /// Applies the active effect to real image data. With no unlocked target layer, nothing
        /// happens and the effect stays active.
        /// </summary>
        internal void ApplyEffect()
        {
            if (m_activeEffect == null)
            {
                return;
            }

            IImageEffect effect = m_activeEffect;
            ImageData imgData = m_editor.ImageManager.GetImageData();
            // No selection region means the whole image; for example, a 64x32 image gives irect(0,
            // 0, 64, 32). Only the synchronous path uses this value; the async path computes its
            // own.
            irect effectRegion = m_editor.SelectionMaskRegion;
            if (effectRegion == null)
            {
                effectRegion = new irect(0, 0, imgData.Width, imgData.Height);
            }

            IList<int> frameIndices;
            // ApplyToAllFrames with 3 frames gives [0, 1, 2]; otherwise the gallery's selected
            // frames are used.
            if (m_activeEffect.ApplyToAllFrames)
            {
                // All frames
                frameIndices = new List<int>();
                for (int i = 0; i < imgData.FrameCount; ++i)
                {
                    frameIndices.Add(i);
                }
            }
            else
            {
                // Selected frames
                frameIndices = m_editor.Gallery.SelectedFrames;
            }

            List<int> layerList = GetLayerTargetList(effect.LayerTargetType);
            if (layerList.Count > 0)
            {
                if (m_bAsyncEffects)
                {
                    // The async path closes the effect itself once the last queued layer finishes.
                    ApplyEffectAsync(frameIndices, layerList, false);
                }
                else
                {
                    // Process each frame synchronously
                    if (layerList.Count > 0)
                    {
                        // The edit is begun before any layer bitmap is written and committed over
                        // effectRegion afterwards.
                        m_editor.BeginBitmapEdit(frameIndices, layerList);
                        foreach (int frameId in frameIndices)
                        {
                            ImageFrame frame = imgData.GetFrame(frameId);

                            foreach(int layerIndex in layerList)
                            {
                                // The effect reads from a clone taken before the call and writes
                                // into the layer bitmap itself.
                                Bitmap32 imgSrc = frame.GetLayerBitmap(layerIndex).Clone();
                                effect.ApplyEffect(imgSrc, frame.GetLayerBitmap(layerIndex), m_editor.SelectionMask);
                                m_editor.ImageManager.SetDirty(frameId, layerIndex, null);
                            }
                        }
                        m_editor.CommitBitmapEdit(effectRegion);
                    }

                    // Clear the effect as we want the UI to be responsive to new user input
                    CancelEffect();
                }
            }
        }

        // Enable/disable a preview frame
        private void EnablePreview(bool _bEnable)
        {
            // The preview follows the gallery's currently selected frame.
            if (_bEnable)
            {
                int selectedFrame = m_editor.Gallery.SelectedFrame;
                m_editor.ImageManager.EnablePreview(selectedFrame);
            }
            else
            {
                // Disable the preview data
                m_editor.ImageManager.DisablePreview();
            }
        }

        private void DisablePreview()
        {
            // Disable the preview data
            m_editor.ImageManager.DisablePreview();
        }

        /// <summary>
        /// Builds the layer indices the effect targets, then removes locked ones. Example with four
        /// layers where layer 1 is hidden and layer 2 is locked: Visible gives [0, 2, 3], then [0,
        /// 3]; All gives [0, 1, 3]; Selected with layer 2 selected gives []. A target type not
        /// handled below yields an empty list.
        /// </summary>
        private List<int> GetLayerTargetList(eLayerTargetType _layerTargetType)
        {
            ImageData imgData = m_editor.ImageManager.GetImageData();
            List<int> layerIndices = new List<int>();

            ImageFrame frame = imgData.GetFrame(m_editor.Gallery.SelectedFrame);

            switch(_layerTargetType)
            {
                case eLayerTargetType.Selected:
                    int layerIndex = m_editor.LayerView.SelectedLayerIndex;
                    if (layerIndex >= 0)
                    {
                        layerIndices.Add(layerIndex);
                    }
                    break;
                case eLayerTargetType.All:
                    // All layers
                    int layercount = m_editor.SpriteResource.adapter<GMSpriteAdapter>().flatLayerCount;
                    for (int i = 0; i < layercount; ++i)
                    {
                        layerIndices.Add(i);
                    }
                    break;
                case eLayerTargetType.Visible:
                    // Visible layers
                    int vlayercount = m_editor.SpriteResource.adapter<GMSpriteAdapter>().flatLayerCount;
                    for (int i = 0; i < vlayercount; ++i)
                    {
                        if (imgData.GetLayerVisible(i))
                        {
                            layerIndices.Add(i);
                        }
                    }
                    break;
            }

            // Trim the list to unlocked layers
            List<int> layers = new List<int>();
            foreach (int i in layerIndices)
            {
                if (!imgData.GetLayerLocked(i))
                {
                    layers.Add(i);
                }
            }
            return layers;
        }

        /// <summary>
        /// Renders the active effect for the selected frame only. It does nothing unless
        /// m_bShowPreview is set, and it needs an active effect.
        /// </summary>
        private void UpdateEffectPreview()
        {
            if (m_bShowPreview)
            {
                int selectedFrame = m_editor.Gallery.SelectedFrame;
                List<int> layerIndices = GetLayerTargetList(m_activeEffect.LayerTargetType);

                if (m_bAsyncEffects)
                {
                    // Process the selected frame
                    List<int> frameList = new List<int>();
                    frameList.Add(selectedFrame);

                    // Async previews go through the same queue as real applies, flagged as
                    // preview.
                    ApplyEffectAsync(frameList, layerIndices, true);
                }
                else
                {
                    // Process the selected frame
                    ImageFrame srcFrame = m_editor.ImageManager.GetFrame(selectedFrame);
                    ImageFrame previewFrame = m_editor.ImageManager.GetPreviewFrame();

                    foreach (int layerIndex in layerIndices)
                    {
                        Bitmap32 imgSrc = srcFrame.GetLayerBitmap(layerIndex);
                        Bitmap32 imgPreview = previewFrame.GetLayerBitmap(layerIndex);
                        // Reads the source layer and writes into the matching preview layer,
                        // leaving the image's own layer bitmaps as they are.
                        m_activeEffect.ApplyEffect(imgSrc, imgPreview, m_editor.SelectionMask);
                        m_editor.ImageManager.SetPreviewDirty(layerIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Drops queued layer work, pending requests and partial results. Needs m_activeEffect to
        /// be set; in synchronous mode it does nothing.
        /// </summary>
        private void CancelAsyncEffect()
        {
            // Clear any pending operations
            if (m_bAsyncEffects)
            {
                m_asyncQueue.Clear();
                m_layerQueue.Clear();
                m_activeEffect.SetInProgress(false, false);
                m_effectResults.Clear();
                m_bPreviewUpdate = false;
            }
        }

        private void ApplyEffectAsync(IList<int> _frameList, IList<int> _layerIndices, bool _bPreview)
        {
            // Any earlier run is cancelled first, even when the new run turns out empty and
            // returns at once.
            CancelAsyncEffect();

            if (_frameList.Count == 0 || _layerIndices.Count == 0)
            {
                return;
            }

            m_bPreviewUpdate = _bPreview;
            ImageData imgData = m_editor.ImageManager.GetImageData();

            Bitmap8 selectionMask = m_editor.SelectionMask;
            m_selectionMask = (selectionMask != null) ? selectionMask.Clone() : null;
            m_effectRegion = m_editor.SelectionMaskRegion;
            if (m_effectRegion == null)
            {
                m_effectRegion = new irect(0, 0, imgData.Width, imgData.Height);
            }

            // Process all layers on all selected frames
            foreach (int frameIndex in _frameList)
            {
                // Work items refer to frames by id, which is looked up again when each layer
                // starts.
                IdReference frameId = imgData.GetFrameId(frameIndex);
                for (int i = 0; i < _layerIndices.Count; i++)
                {
                    // Marks the last layer of each frame. Example: frames [0, 2] and layers [1, 3]
                    // queue (0,1), (0,3,final), (2,1), (2,3,final).
                    bool bFinal = (i == _layerIndices.Count - 1);
                    m_layerQueue.Enqueue(new AsyncEffectData(frameId, _layerIndices[i], bFinal));
                }
            }

            if (!_bPreview)
            {
                // Notify the editor that the selected frames (and layers) are about to be changed
                m_editor.BeginBitmapEdit(_frameList, _layerIndices);
                m_editor.CommitBitmapEdit(m_effectRegion);
            }

            // Queue up the first few layers
            BeginNextOperation();

            // Only one operation has been started; each result starts the next in
            // OnAsyncEffectResult.
            m_activeEffect.SetInProgress(true, _bPreview);
        }

        /// <summary>
        /// Starts the next queued layer, returning false when none remain.
        /// </summary>
        private bool BeginNextOperation()
        {
            if (m_layerQueue.Count > 0)
            {
                ImageData imgData = m_editor.ImageManager.GetImageData();

                AsyncEffectData currentLayer = m_layerQueue.Dequeue();

                // The layer bitmap is read when the operation starts, not when it was queued. It
                // is cloned twice: one copy as input, one as the output the effect writes.
                Bitmap32 bitmap = imgData.GetFrame(currentLayer.FrameId).GetLayerBitmap(currentLayer.LayerIndex);
                currentLayer.SrcBitmap = bitmap.Clone();
                currentLayer.ResultBitmap = bitmap.Clone();

                AsyncEffectOp asyncEditOp = new AsyncEffectOp(m_activeEffect, currentLayer, m_selectionMask, OnAsyncEffectResult);
                m_asyncQueue.QueueRequest(asyncEditOp);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles each finished layer. One operation runs at a time in queue order, so when the
        /// final layer arrives, m_effectResults holds only the current frame's layers. These are
        /// written into the preview frame or the image frame and then cleared. Example: with the
        /// queue above, the result for (0,3,final) writes layers 1 and 3 of frame 0, then (2,1)
        /// starts.
        /// </summary>
        private void OnAsyncEffectResult(AsyncEffectData _data)
        {
            // Store the result for application once all layers are done
            m_effectResults.Add(new EffectResult(_data.LayerIndex, _data.ResultBitmap));

            ImageData imgData = m_editor.ImageManager.GetImageData();

            if (_data.FinalLayer)
            {
                // Apply the result
                ImageFrame srcFrame;
                if (m_bPreviewUpdate)
                {
                    srcFrame = m_editor.ImageManager.GetPreviewFrame();
                    // Preview state is reapplied from m_bShowPreview before the results are
                    // written.
                    EnablePreview(m_bShowPreview);
                }
                else
                {
                    srcFrame = imgData.GetFrame(_data.FrameId);
                }

                if (srcFrame != null)
                {
                    foreach (EffectResult result in m_effectResults)
                    {
                        srcFrame.ChangeLayerBitmap(result.LayerIndex, result.ResultBitmap, false);
                    }
                }

                m_effectResults.Clear();
            }

            // Queue up any more operations
            if (!BeginNextOperation())
            {
                // No active images -- done
                m_activeEffect.SetInProgress(false, false);

                // A finished real apply closes the effect; a finished preview leaves it active for
                // further setting changes.
                if (!m_bPreviewUpdate)
                {
                    // Disable the preview data
                    EnablePreview(false);

                    // Clear the effect as we want the UI to be responsive to new user input
                    DeactivateEffect();
                }
            }
        }

        /// <summary>
        /// Pairs a layer index with its processed bitmap until the frame's final layer is done.
        /// </summary>
        private class EffectResult
        {
            public int LayerIndex;
            public Bitmap32 ResultBitmap;

            public EffectResult(int _layerIndex, Bitmap32 _resultBitmap)
            {
                LayerIndex = _layerIndex;
                ResultBitmap = _resultBitmap;
            }
        }

        /// <summary>
        /// Completed async operations are dispatched from here, so queued effects only advance
        /// while Tick is called.
        /// </summary>
        public void Tick()
        {
            // Check for async results
            m_asyncQueue.DispatchCompletedRequests(-1);
        }

        private void OnToolSelected(IImageEditorTool _tool)
        {
            // Choosing any tool cancels the effect; a null tool leaves it active.
            if (_tool != null)
            {
                CancelEffect();
            }
        }

        private void OnSelectedFrameChanged(int _frameIndex)
        {
            HandleSelectedImageChange();
        }

        private void OnSelectedLayerChanged(int _layerIndex)
        {
            // A layer change only affects effects that target the selected layer.
            if (m_activeEffect != null && (m_activeEffect.LayerTargetType == eLayerTargetType.Selected))
            {
                HandleSelectedImageChange();
            }
        }

        private void OnSelectionChanged(bool _bSelectionActive)
        {
            if (m_activeEffect != null)
            {
                // The selection mask feeds the effect, so the preview is rendered again;
                // UpdateEffectPreview skips this when no preview is shown.
                UpdateEffectPreview();
            }
        }

        /// <summary>
        /// Recomputes m_bShowPreview for the current frame and layers, then either switches the
        /// preview on and renders it or switches it off.
        /// </summary>
        private void HandleSelectedImageChange()
        {
            // Update preview
            if (m_activeEffect != null)
            {
                // Check the selected layer(s) -- if none are valid we clear the preview
                bool bValidLayersSelected = (GetLayerTargetList(m_activeEffect.LayerTargetType).Count > 0);
                m_bShowPreview = m_activeEffect.ShowPreview && bValidLayersSelected;

                if (m_bShowPreview)
                {
                    EnablePreview(true);
                    UpdateEffectPreview();
                }
                else
                {
                    EnablePreview(false);
                }
            }
        }
    }
}
