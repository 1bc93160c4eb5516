/*
 * Implements the dope sheet's anim curve mode. It opens a curve editor through commands and keeps
 * the editor's pixel margins and sequence range matched to the track timeline. It sends mouse
 * input from the editor panels back to Tracks, and it builds the context menu that converts
 * between keyframes and curves, embeds or exports curves, and picks external curves. It also draws
 * a two-pass blurred overlay over the tracks area. Most methods share m_animCurveModeCurrentTrack,
 * m_animCurveModeWorkingCurve and m_animCurveModeEditor, and both confirmation dialogs are tracked
 * through the single m_dialog field.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    #region SequenceDopeSheet AnimCurve Mode
    public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
    {
        #region Blurred Overlay

        /// <summary>
        /// Splits the content area into three regions: a header strip one pixel taller than the
        /// timeline background, a right panel, and the content between them. The right panel width
        /// is the part of the content area not covered by Tracks' relative content rect, plus one.
        /// For example, an 800 px area with a 700 px track content width gives a right panel of 101
        /// px and a content region of 699 px.
        /// </summary>
        private void PostRenderBlurred(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentarea)
        {
            float headerWidth = Tracks.TimelineBgHeight.ToPixels(this) + 1;
            float rightWidth = _contentarea.w - Tracks.RelativeContentRect.w + 1;
            SolbeTec.Core.Utils.rect header = new rect(_contentarea.x, _contentarea.y, _contentarea.w, headerWidth, relative: true);
            SolbeTec.Core.Utils.rect content = new rect(left: _contentarea.x, top: _contentarea.y + headerWidth, width: _contentarea.w - rightWidth, _contentarea.h - headerWidth, relative: true);
            SolbeTec.Core.Utils.rect rightPanel = new rect(_contentarea.right - rightWidth, _contentarea.y + headerWidth, rightWidth, _contentarea.h - headerWidth, relative: true);

            // In fallback mode only the content region gets a flat overlay quad. No blur is done,
            // and the header and right panel are not redrawn.
            if (m_bBlurFallback)
            {
                Scene.DrawQuad(
                    content.x, content.y, content.w, content.h,
                    s_overlayColour);
                return;
            }

            // Continues only when the tracks container renders into its own render target and that
            // target's RenderTargetColour value is 0. Otherwise nothing is drawn.
            if (!TracksContainer.UseRenderTarget || TracksContainer.RenderTargetColour.Value != 0)
                return;
            TextureRef colourTexture = TracksContainer.RenderTarget;
            if (colourTexture is null)
                return;

            float panelWidth = _contentarea.w;
            float panelHeight = _contentarea.h;

            // The size of one source texel in texture coordinates is the blur step. For a 1024 px
            // wide texture, texelWidth is 1/1024.
            float texelWidth = 1f / colourTexture.width, texelHeight = 1f / colourTexture.height;

            // If our blur target doesn't exist or isn't suitable, it needs creating
            if (m_blurTarget is null || m_blurTarget.width != colourTexture.width || m_blurTarget.height != colourTexture.height)
            {
                // The old target is disposed before its replacement is created, so a resize leaves
                // only one intermediate target.
                if (m_blurTarget is not null)
                    m_blurTarget.Dispose();

                SolbeTec.Core.Utils.ImageRef imageRef = new ImageRef(colourTexture.width, colourTexture.height, mipmaps: false);
                m_blurTarget = TextureManager.CreateRenderTarget(imageRef, global::Core.CoreOS.Graphics.RendererTextureFlags.Linear);
            }

            Shader prevShader;

            // The vertical pass renders into the intermediate target and not onto the screen.
            Scene.PushRenderTarget(m_blurTarget, true);

            {
                // Blend states used while drawing into the intermediate target; they are set again
                // after the horizontal pass.
                States.Set(eRenderState.AlphaBlendEnable, 1);
                States.Set(eRenderState.SeparateAlphaBlendEnable, 1);
                States.Set(eRenderState.DestColourBlend, 0);
                States.Set(eRenderState.DestAlphaBlend, 0);

                // SetGlobalTextureShader returns the shader it replaces. The later call before the
                // horizontal pass ignores its return value, so prevShader still holds the original
                // shader for the restore.
                prevShader = ShaderManager.SetGlobalTextureShader(m_blurShader);
                // UserColour carries the sample step to the blur shader. Here (0, texelHeight)
                // makes it sample along the vertical axis.
                m_blurShader.SetFloats("UserColour", 0, texelHeight);

                // Moves the content area's origin to (0,0) so the quad lands at the top-left of
                // the intermediate target, which has the source texture's size.
                Scene.PushTranslationF(-_contentarea.x, -_contentarea.y);

                // Vertical pass to temporary target
                Scene.DrawTexturedQuadRegion(
                    texture: colourTexture,
                    destination: _contentarea,
                    source: new rect(0, 0, panelWidth, panelHeight, relative: true)
                );

                // Pops the translation pushed above. It must come before PopRenderTarget so the
                // matrix stack is balanced inside the target scope.
                Scene.PopMatrix();
            }
            Scene.PopRenderTarget();

            // Horizontal pass to screen
            ShaderManager.SetGlobalTextureShader(m_blurShader);
            // Changes the step to (texelWidth, 0) so the second pass blurs horizontally over the
            // vertically blurred result.
            m_blurShader.SetFloats("UserColour", texelWidth, 0);

            // Only the content region of the blurred texture reaches the screen. The source is
            // offset down by headerWidth and narrowed by rightWidth, then tinted with
            // s_panelColour.
            Scene.DrawTexturedQuadRegion(
                texture: m_blurTarget,
                destination: content,
                source: new rect(0, headerWidth, panelWidth - rightWidth, panelHeight - headerWidth, relative: true),
                tint: s_panelColour
            );

            // The original shader is restored before the header and right panel are copied, so
            // those two regions are drawn without blur.
            ShaderManager.SetGlobalTextureShader(prevShader);

            // The header strip is copied straight from the unblurred colour texture and stays
            // sharp above the blurred content.
            Scene.DrawTexturedQuadRegion(
                texture: colourTexture,
                destination: header,
                source: new rect(0, 0, panelWidth, headerWidth, relative: true)
                );

            // The right panel comes from the unblurred texture at the same offsets used to exclude
            // it from the blurred copy.
            Scene.DrawTexturedQuadRegion(
                texture: colourTexture,
                destination: rightPanel,
                source: new rect(panelWidth - rightWidth, headerWidth, rightWidth, panelHeight - headerWidth, relative: true)
                );

            // The blend states left in place afterwards depend on whether another render target is
            // still on the stack.
            if (!Scene.RenderTargetActive)
            {
                // Restore blendstates
                States.Set(eRenderState.AlphaBlendEnable, 4);
                States.Set(eRenderState.SeparateAlphaBlendEnable, 4);
                States.Set(eRenderState.DestColourBlend, 5);
                States.Set(eRenderState.DestAlphaBlend, 5);
            }
            else
            {
                // Strictly speaking we need this to draw into non-fillable rendertargets, for some reason?
                States.Set(eRenderState.AlphaBlendEnable, 4);
                States.Set(eRenderState.SeparateAlphaBlendEnable, 7);
                States.Set(eRenderState.DestColourBlend, 5);
                States.Set(eRenderState.DestAlphaBlend, 1);
            }
        }
        #endregion Blurred Overlay

        #region AnimCurve Mode
        /// <summary>
        /// Placeholder panels are built lazily from their layouts. The null checks mean repeated
        /// show calls never add a second panel. Hiding destroys each panel and clears its field, so
        /// the next show builds fresh ones.
        /// </summary>
        private void ShowNoAnimCurvePanels(bool _bShow)
        {
            if (_bShow)
            {
                if (m_emptyAnimCurve_ChannelPanel == null)
                {
                    GUIBase emptyPanel = WindowInterface.CreateLayout("AnimCurvePanel_Empty")[0] as GUIBase;
                    m_emptyAnimCurve_ChannelPanel = emptyPanel;
                    AnimCurveChannelContainer.AddChildGadget(emptyPanel);
                }
                if (m_emptyAnimCurve_TrackPanel == null)
                {
                    GUIBase emptyPanel = WindowInterface.CreateLayout("AnimCurveTrackPanel_Empty")[0] as GUIBase;
                    m_emptyAnimCurve_TrackPanel = emptyPanel;
                    TracksContainer.AddChildGadget(emptyPanel);
                }
            }
            else
            {
                if (m_emptyAnimCurve_ChannelPanel != null)
                {
                    m_emptyAnimCurve_ChannelPanel.Destroy();
                    m_emptyAnimCurve_ChannelPanel = null;
                }

                if (m_emptyAnimCurve_TrackPanel != null)
                {
                    m_emptyAnimCurve_TrackPanel.Destroy();
                    m_emptyAnimCurve_TrackPanel = null;
                }
            }

        }

        /// <summary>
        /// Any editor that is already open is closed first, so only one editor exists at a time.
        /// The editor always edits m_animCurveModeWorkingCurve, inside the track panel container
        /// and with this dope sheet as its host.
        /// </summary>
        private void AnimCurveModeOpenEditor(GMAnimCurve _curve)
        {
            if (m_animCurveModeEditor != null)
            {
                AnimCurveModeCloseEditor();
            }

            // The channel count comes from the current track's parameter adapter, so
            // m_animCurveModeCurrentTrack must already be set when this runs.
            int requiredChannelCount = m_animCurveModeCurrentTrack.adapter<GMParameterTrackAdapter>().getAnimCurveChannelCount();
            m_animCurveModeEditor = Command.execute("open_anim_curve_editor", (List<ResourceBase>) [m_animCurveModeWorkingCurve],
                /* editable: */ true,
                /* fixedHeight: */ null,
                /* verticalpan: */ 1.0f, Tracks.TrackPanelContainer,
                AnimCurveChannelContainer,
                AnimCurveModeEditorMargins,
                "animcurve_editor_dopesheet_style",
                AnimCurveFooterContainer,
                /* host: */ this,
                /* channelCount: */ requiredChannelCount) as ISeqAnimCurveEditor;

            // Pixel margins are pushed before the range so the editor can map the normalised range
            // onto the right pixels.
            AnimCurve_UpdateDisplayMargins();
            // The curve's key start and length become fractions of the sequence length. For
            // example, key 30 with length 60 in a 120-frame sequence gives a range of 0.25 to
            // 0.75.
            float curveKeyStart = m_animCurveModeCurveKey / Sequence.length;
            float curveKeyEnd = (m_animCurveModeCurveKey + m_animCurveModeCurveKeyLength) / Sequence.length;
            m_animCurveModeEditor.SetAnimCurveSequenceRange(curveKeyStart, curveKeyEnd);

            UpdateAnimCurveOverlay();

            {
                // Enable dragging an animcurve onto this editor (to create a new shared instance on-drop.
                string animPanelOverlayName = m_animCurveDisabledPanel != null ? "graph_panel_overlay" : "pan_area";
                GUIBase animPanel = Tracks.TrackPanelContainer.FindGadget(animPanelOverlayName);
                if (animPanel != null)
                {
                    animPanel.OnWillAcceptDragGadget.DoEveryTime(ACGraphPanel_TestDragGadget);
                    animPanel.OnGadgetDropped.DoEveryTime(ACGraphPanel_DragGadgetDropped);
                }
            }
        }

        /// <summary>
        /// Accepts a drag only when exactly one gadget is dragged, a current track exists, that
        /// track has a parameter adapter and is not locked, and the gadget's tag is a curve the
        /// adapter supports.
        /// </summary>
        private bool ACGraphPanel_TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            if (_draggadgets.Count != 1)
                return false;

            if (m_animCurveModeCurrentTrack is null)
                return false;

            // Obviously not if the track is locked
            GMParameterTrackAdapter trackAdapter = m_animCurveModeCurrentTrack.adapter<GMParameterTrackAdapter>();
            if (trackAdapter == null || trackAdapter.hasModifier<LockedModifier>())
                return false;

            // Does it have a valid tag?
            GMAnimCurve curve = _draggadgets[0].Tag as GMAnimCurve;

            return curve != null && trackAdapter.supportsAnimCurve(curve, true);
        }

        private void ACGraphPanel_DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            // Returns when the drag is not exactly one gadget or when there is no current track.
            if (_draggadgets.Count != 1 || !(m_animCurveModeCurrentTrack is not null))
                return;

            GMAnimCurve curve = _draggadgets[0].Tag as GMAnimCurve;
            if (curve != null)
            {
                // A dropped curve is assigned as external starting at key 0, with the full
                // sequence length as its span.
                AssignExternalAnimCurve(m_animCurveModeCurrentTrack, curve, 0f, Sequence.length);
            }
        }

        /// <summary>
        /// Tells the editor how many pixels lie left and right of the sequence on the timeline.
        /// Example: keyframe width 10 px, offset key 2, length 60, panel width 800 gives left 20,
        /// sequence width 600 and right 180.
        /// </summary>
        private void AnimCurve_UpdateDisplayMargins()
        {
            if (m_animCurveModeEditor != null && Sequence is not null)
            {
                float pixel_left = Tracks.KeyframeOffsetKey * Tracks.KeyframeWidth.ToPixels(this);
                float pixel_width = Tracks.KeyframeWidth.ToPixels(this) * Sequence.length;
                float pixel_right = Tracks.TrackPanelContainer.Width.ToPixels(this) - pixel_width - pixel_left;

                m_animCurveModeEditor.SetSequencePixelMargins(pixel_left, pixel_right);
            }
        }

        private void AnimCurve_UpdateButtons()
        {
            // There is no null check here, so this relies on a current track with a parameter
            // adapter.
            GMParameterTrackAdapter trackAdapter = m_animCurveModeCurrentTrack.adapter<GMParameterTrackAdapter>();

            bool hasCurve = trackAdapter.hasAnimCurve();
            bool isExternal = trackAdapter.hasExternalAnimCurve();
            bool locked = trackAdapter.hasModifier<LockedModifier>();

            // Convert is offered when there is no curve or the curve is external. Convert-to-keys
            // needs a curve. Both are disabled on a locked track. With an external curve, the
            // convert label changes to embed.
            m_animCurveModeEditor?.EnableSequenceButtons(
                bConvert: (!hasCurve || isExternal) && !locked,
                bConvertToKeys: hasCurve && !locked,
                convertStr: isExternal ? "SequenceEditor_AnimCurve_EmbedCurve" : "SequenceEditor_AnimCurve_ConvertToCurve"
                );
        }

        /// <summary>
        /// Mouse-up is forwarded only while Tracks is panning, which ends a pan started by a
        /// middle-button press in the editor.
        /// </summary>
        public void ACEPanel_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (Tracks?.IsPanning == true)
                Tracks.DopeSheetPanel_MouseUp(_mousex, _mousey, _buttons);
        }

        /// <summary>
        /// A middle press starts a pan on Tracks. A left or right press stops playback. When
        /// several buttons are held, both actions can run.
        /// </summary>
        public void ACEPanel_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons.HasFlag(eMouseButtons.Middle))
                Tracks.DopeSheetPanel_MouseDown(_mousex, _mousey, _buttons);
            if ((_buttons & (eMouseButtons.Left | eMouseButtons.Right)) != 0)
                OnRequestStopPlayback.Throw();
        }

        /// <summary>
        /// Moves are always forwarded, so Tracks can keep panning while the pointer is over the
        /// editor.
        /// </summary>
        public void ACEPanel_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            Tracks.DopeSheetPanel_MouseMove(_mousex, _mousey, _buttons);
        }

        /// <summary>
        /// The wheel result from Tracks is returned to the editor unchanged, so Tracks decides
        /// whether the wheel event was consumed.
        /// </summary>
        public bool ACEPanel_MouseWheel(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            return Tracks.DopeSheetPanel_MouseWheel(_wheelDelta, _wheelValue, _wheelDeltaX, _wheelValueX, _buttons);
        }

        #region ISequenceAnimCurveHost
        /// <summary>
        /// Edits are refused on a locked track. Otherwise the shared-curve warning event is raised,
        /// its result is read as a bool, and a true result blocks the edit.
        /// </summary>
        public bool RequestEdit()
        {
            GMTrackAdapter trackAdapter = m_animCurveModeCurrentTrack?.adapter<GMTrackAdapter>();
            if (trackAdapter != null && trackAdapter.hasModifier<LockedModifier>())
                return false;

            return !(OnShowSharedAnimCurveWarning.Throw(m_animCurveModeWorkingCurve, m_animCurveModeCurrentTrack) as bool?).Value;
        }

        /// <summary>
        /// Needs both a current track and a working curve. An external working curve is only
        /// embedded. An embedded one means the track is keyed, so its keys are turned into a curve
        /// spanning the whole sequence.
        /// </summary>
        public void AnimCurve_ConvertToCurve()
        {
            if (m_animCurveModeCurrentTrack == null || m_animCurveModeWorkingCurve == null)
                return;

            if (!(m_animCurveModeCurrentTrack.adapter<GMParameterTrackAdapter>() is GMParameterTrackAdapter trackAdapter))
                return;

            // Has an external anim curve? Embed it E.G don't do the below, don't reapply keys, etc.
            if (!m_animCurveModeWorkingCurve.IsEmbedded)
            {
                Console.WriteLine("Embed external curve");
                trackAdapter.convertAnimCurveKeysToEmbedded();
                return;
            }

            // Otherwise, do the below...
            Console.WriteLine("Convert keyed track to curve");

            trackAdapter.convertKeysToAnimCurve(0f, Sequence.length);

            // Refresh the keystore on the track, since convert keys has created a new one replacing the current
            IKeyframeStore curstore = trackAdapter.getKeyframeStore();

            trackAdapter.setKeyframeStore(curstore);
        }

        /// <summary>
        /// This only asks for confirmation. The track changes only when the user answers Yes,
        /// through DoAnimCurve_ConvertToKeys.
        /// </summary>
        public void AnimCurve_ConvertToKeys()
        {
            Console.WriteLine("convert to keys...");
            if (m_animCurveModeCurrentTrack == null)
                return;

            // there's already a dialog open, close it first
            m_dialog?.Close();
            m_dialog = null;

            string message = "machine.Sequences.Confirm Dialogs.ConvertKeys";
            m_dialog = ConfirmDialog.ShowDialog("SeqCurveConvertKeysDialog",
                (ConfirmDialog.eResult _result) =>
                {
                    if (_result == ConfirmDialog.eResult.Yes)
                    {
                        DoAnimCurve_ConvertToKeys();
                    }
                },
                "SeqDopeSheet_ConvertToKeysWarning",
                "ContextMenu_ConvertToKeys",
                message,
                isExpandable: true);
            // ShowDialog can return null, so the larger style is applied only when a dialog was
            // created.
            if (m_dialog is not null)
                m_dialog.StyleName = "confirm_dialog_large";
        }

        /// <summary>
        /// The menu destroys itself as soon as it becomes inactive, so callers should not use it
        /// after it closes.
        /// </summary>
        public ContextMenu AnimCurve_BuildContextMenu()
        {
            ContextMenu menu = new ContextMenu();

            // Set Range
            {
                menu.AddLocalisedEntry("AnimCurve_SetRange", () =>
                {
                    // The range dialog opens at the top-left corner of the tracks' absolute
                    // content rect.
                    rect content = Tracks.AbsoluteContentRect;
                    point rangepos = new point(content.left, content.top);

                    m_animCurveModeEditor?.ShowRangeDialog(rangepos);
                });
            }

            // Convert & Convert To Keys
            {
                // All four entries are always added and then deactivated as needed, so the menu
                // layout never changes.
                GMParameterTrackAdapter trackAdapter = m_animCurveModeCurrentTrack?.adapter<GMParameterTrackAdapter>();
                bool locked = trackAdapter != null && trackAdapter.hasModifier<LockedModifier>();
                string convertStr = trackAdapter != null && trackAdapter.hasExternalAnimCurve() ?
                    "SequenceEditor_AnimCurve_EmbedCurve" :
                    "SequenceEditor_AnimCurve_ConvertToCurve";

                var embedbutton = menu.AddLocalisedEntry(convertStr, AnimCurve_ConvertToCurve);
                var externalbutton = menu.AddLocalisedEntry("ContextMenu_SetToAnimCurve", Menu_SetToExternalAnimCurve);

                var convertbutton = menu.AddLocalisedEntry("ContextMenu_ConvertToKeys", AnimCurve_ConvertToKeys);
                var exportbutton = menu.AddLocalisedEntry("ContextMenu_ExportEmbeddedAnimCurve", Menu_ExportAnimCurve);

                // Without a parameter adapter, or on a locked track, every conversion and export
                // entry is deactivated.
                if (trackAdapter is null || locked)
                {
                    embedbutton.Deactivated = externalbutton.Deactivated = convertbutton.Deactivated = exportbutton.Deactivated = true;
                }
                else
                {
                    // Embedding is disabled when a curve is already embedded. Convert-to-keys
                    // needs any curve. Export needs an embedded curve. The set-external entry
                    // stays active.
                    embedbutton.Deactivated = trackAdapter.hasEmbeddedAnimCurve();
                    convertbutton.Deactivated = !trackAdapter.hasAnimCurve();
                    exportbutton.Deactivated = !trackAdapter.hasEmbeddedAnimCurve();
                }
            }

            menu.OnActiveStateChange.DoEveryTime((bool _active) =>
            {
                if (!_active)
                {
                    menu.Destroy();
                }
            });

            return menu;
        }

        /// <summary>
        /// Exports the current track's curve over the whole sequence.
        /// </summary>
        private void Menu_ExportAnimCurve()
        {
            ExportEmbeddedAnimCurve(m_animCurveModeCurrentTrack, 0f, Sequence.length);
        }

        /// <summary>
        /// Only an embedded curve is exported. It is renamed, detached from the track's ownership
        /// and added to the project as a resource, then set back on the track over the given range.
        /// </summary>
        internal void ExportEmbeddedAnimCurve(GMBaseTrack Track, float _keyStart, float _keyEnd)
        {
            GMParameterTrackAdapter parameterTrackAdapter = Track?.adapter<GMParameterTrackAdapter>();
            if (parameterTrackAdapter == null)
                return;

            GMAnimCurve embeddedAnimCurve = parameterTrackAdapter.getAnimCurve();
            if (embeddedAnimCurve == null || !embeddedAnimCurve.IsEmbedded)
                return;

            // The base name joins the sequence, parent track and track names with underscores, for
            // example seq_obj_x, and is then made unique for the curve's resource type. The track
            // must have a parent track.
            string newName = Sequence.name + "_" + Track.parentTrack.name + "_" + Track.name;

            GMProject project = Sequence.project;

            embeddedAnimCurve.name = ExtensionsForGMProject.MakeUniqueResourceName(project, newName, embeddedAnimCurve.GetType());
            var oldParent = embeddedAnimCurve.parent;
            var oldProject = embeddedAnimCurve.project;
            // Parent and project are cleared so the project can adopt the curve. The old values
            // are kept so a failed add can restore them.
            embeddedAnimCurve.parent = null;
            embeddedAnimCurve.project = null;

            IResourceContainer parentContainer = Sequence.project;
            // The new resource goes into the sequence's folder when it has one and into the
            // project root otherwise.
            if (Sequence.parent is GMFolder)
                parentContainer = Sequence.parent as GMFolder;

            if (project.AddResourceToProject(embeddedAnimCurve, parentContainer, true, true))
            {
                // PostDeserialise runs before PostDuplicate, and only after a successful add.
                embeddedAnimCurve.PostDeserialise(project);
                embeddedAnimCurve.PostDuplicate(project);
            }
            else
            {
                embeddedAnimCurve.parent = oldParent;
                embeddedAnimCurve.project = oldProject;
                return;
            }

            // The end is clamped to the sequence length before the span is measured. Start 10 and
            // end 200 in a 120-frame sequence give a span of 110.
            float keylen = Math.Min(_keyEnd, Sequence.length) - _keyStart;
            parameterTrackAdapter.setAnimCurve(_keyStart, keylen, embeddedAnimCurve, isExternal: false);

            Command.execute("select_resource_node", (object) embeddedAnimCurve, true);
        }

        /// <summary>
        /// Opens an asset explorer listing anim curves and reports the chosen curve through
        /// _result. Its "new" entry creates a curve named and placed like an exported one, with
        /// channels rebuilt to fit the track. Curves with too few channels stay listed but get a
        /// warning icon.
        /// </summary>
        internal void ShowAnimCurveBrowserForTrack(GMBaseTrack Track, Action<GMAnimCurve> _result)
        {
            IProvideIDE ownerIDE = Owner as IProvideIDE;
            AssetExplorer explorer = new AssetExplorer(ownerIDE, "SequenceEditor_SetTrackAnimCurve");

            ResourceListViewParams viewParams = new ResourceListViewParams(ownerIDE,
                listedtypes: [typeof(GMAnimCurve)], new ResourceBase[] { Sequence });
            viewParams.AddNone = false;
            viewParams.AddNew = true;
            {
                string newName = Sequence.name + "_" + Track.parentTrack.name + "_" + Track.name;
                viewParams.AddNewName = Sequence.project.MakeUniqueResourceName(newName);

                GMFolder root = Sequence?.parent as GMFolder;
                IResourceContainer parentContainer;

                if (root == null)
                {
                    parentContainer = Sequence.project;
                }
                else
                {
                    parentContainer = root;
                }

                viewParams.AddNewContainer = parentContainer;
            }
            viewParams.AddNewResourceCallback = (ResourceBase _newRes) =>
            {
                // Only newly created anim curves are prepared. Any other resource type is ignored.
                if (_newRes is not GMAnimCurve newCurve)
                    return;

                // Clear it first!
                newCurve.channels?.Clear();

                // Create channels to match what the track requires
                {
                    GMParameterTrackAdapter parentTrack = Track.adapter<GMParameterTrackAdapter>();
                    parentTrack?.createDefaultAnimCurveChannelsForTrack(newCurve, eAnimCurveType.SYNC, setDefaultVal: true, copyTrackVal: true);
                }

                // also select it as the resource
                Command.execute("select_resource_node", newCurve, true);
            };

            IList<ListViewItem> items = ResourcesHelper.BuildResourceListView(viewParams);
            foreach (var item in items)
            {
                explorer.AddChildGadget(item, true);
            }

            explorer.FilterLabelCaption = "SequenceEditor_SetTrackAnimCurveFilter";
            explorer.FilterLabelVisible = false;

            // The required channel count is read once when the browser opens and captured by the
            // refresh callback.
            int reqChannels = Track.adapter<GMParameterTrackAdapter>().getAnimCurveChannelCount();
            // Counts every listed curve and flags those with fewer channels than the track needs.
            // For example, with 5 curves of which 2 are short, the label shows 2 of 5 with a
            // warning icon.
            var refreshitems = new AssetExplorer.ItemSetChanged((IList<ListViewItem> _items) =>
            {
                int totalCurves = 0;
                int filteredCount = 0;

                foreach (ListViewItem item in _items)
                {
                    if (item.Tag is not GMAnimCurve curve)
                        continue;

                    ++totalCurves;

                    if (curve.channels.Count < reqChannels)
                    {
                        ++filteredCount;
                        item.AddWarningIcon("listview_warning_icon", "SequenceEditor_IncompatCurveTT");
                    }
                }

                // When nothing is flagged, the label is only hidden and the old counts are left
                // unchanged.
                explorer.FilterLabelVisible = filteredCount > 0;
                explorer.FilterIconStyle = filteredCount > 0 ? "listviewexplorer_warning_icon" : null;
                if (filteredCount > 0)
                {
                    explorer.FilterLabelFilteredCount = filteredCount;
                    explorer.FilterLabelTotalCount = totalCurves;
                }
            });
            explorer.OnItemSetChanged.DoEveryTime(refreshitems);
            // Runs once on the initial items, since the event covers later changes only.
            refreshitems(items);

            // Choosing an item whose tag is not a curve does nothing.
            explorer.OnItemSelected.DoEveryTime((ListViewItem _listItem) =>
            {
                GMAnimCurve selected = _listItem.Tag as GMAnimCurve;
                if (selected != null)
                {
                    _result(selected);
                }
            });

            explorer.ActivateAtMouse(null);
        }

        /// <summary>
        /// The key range comes from the track model captured when the menu was used. The current
        /// track is read again when a curve is chosen.
        /// </summary>
        private void Menu_SetToExternalAnimCurve()
        {
            if (m_animCurveModeCurrentTrack?.adapter<GMParameterTrackAdapter>() != null)
            {
                var trackModel = GetSequenceTrackModel(m_animCurveModeCurrentTrack);

                ShowAnimCurveBrowserForTrack(m_animCurveModeCurrentTrack, curve =>
                {
                    // The span runs from the first key to the last key, with the last key clamped
                    // to the sequence length. First key 10 and last key 50 give a span of 40.
                    float keylen = Math.Min(trackModel.LastKeyOnTrack, Sequence.length) - trackModel.FirstKeyOnTrack;

                    AssignExternalAnimCurve(m_animCurveModeCurrentTrack, curve, trackModel.FirstKeyOnTrack, keylen);
                });
            }
        }

        /// <summary>
        /// After the adapter turns the curve into keys, the current track is set again with a
        /// forced rebuild so the view shows the new keys.
        /// </summary>
        private void DoAnimCurve_ConvertToKeys()
        {
            if (m_animCurveModeCurrentTrack == null || m_animCurveModeWorkingCurve == null)
                return;

            if (m_animCurveModeCurrentTrack.adapter<GMParameterTrackAdapter>() is GMParameterTrackAdapter trackAdapter)
            {
                trackAdapter.convertAnimCurveToKeys();
                AnimCurve_SetCurrentTrack(m_animCurveModeCurrentTrack, forceRebuild: true);
            }
        }

        /// <summary>
        /// The disabled panel is always cleared first. When no editor is open, that is all this
        /// method does.
        /// </summary>
        private void AnimCurveModeCloseEditor()
        {
            ShowAnimCurveDisabledPanel(null);

            if (m_animCurveModeEditor != null)
            {
                Command.execute("close_anim_curve_editor", (object) m_animCurveModeEditor);
                m_animCurveModeEditor = null;
            }
        }

        /// <summary>
        /// Margins depend on the track panel width, so they are recomputed only while the mode is
        /// on and an editor is open.
        /// </summary>
        private void TracksScrollWidthUpdated(float _newWidth)
        {
            if (m_animCurveModeEnabled && m_animCurveModeEditor != null)
            {
                AnimCurve_UpdateDisplayMargins();
            }
        }

        /// <summary>
        /// On Yes, default channels are rebuilt with the curve's own function, but only if the
        /// track and curve are both still valid and the track still holds that same curve.
        /// </summary>
        internal void ShowInvalidCurveDialog(GMBaseTrack _sourceTrack, GMAnimCurve _animCurve)
        {

            // Destroys any dialog already tracked in m_dialog, so only one confirmation dialog is
            // open at a time.
            m_dialog?.Destroy();
            m_dialog = null;

            ConfirmDialog dialog = ConfirmDialog.ShowDialog("SeqCurveInvalidDialog",
                (ConfirmDialog.eResult _result) =>
                {
                    if (_result == ConfirmDialog.eResult.Yes && _sourceTrack.State == ResourceState.Valid && _animCurve.State == ResourceState.Valid)
                    {
                        if (_sourceTrack.adapter<GMParameterTrackAdapter>()?.getAnimCurve() == _animCurve)
                        {
                            _sourceTrack.adapter<GMParameterTrackAdapter>()?.createDefaultAnimCurveChannelsForTrack(_animCurve, _animCurve.function,
                                setDefaultVal: true, copyTrackVal: true);
                        }
                    }
                },
                messageHeaderKey: "SeqDopeSheet_IncompCurveTitle",
                isExpandable: true);

            if (dialog is not null)
            {
                dialog.StyleName = "confirm_dialog_extra_large";
                dialog.ButtonTipMessage_Yes = "SeqDopeSheet_InvalidCurveDetailOK";
                dialog.ButtonTipMessage_Cancel = "SeqDopeSheet_InvalidCurveDetailCancel";

                m_dialog = dialog;

                // The field is cleared only when the destroyed gadget is still the tracked dialog,
                // so destroying an older dialog cannot drop a newer one.
                m_dialog.OnDestroyed.DoEveryTime((_g) =>
                {
                    if (_g == m_dialog)
                        m_dialog = null;
                });
            }
        }
        #endregion ISequenceAnimCurveHost

        #endregion AnimCurve Mode
    }
    #endregion SequenceDopeSheet AnimCurve Mode
}
