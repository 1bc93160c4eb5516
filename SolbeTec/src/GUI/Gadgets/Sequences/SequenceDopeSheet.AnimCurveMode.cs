/*
 * Runs the dope sheet's animation-curve mode. Turning it on reshapes the layout grid: it inserts a
 * collapsible channel column with a splitter and replaces the key editors with a curve editor.
 * Turning it off undoes each of those steps. Selection reaches AnimCurveModeUpdateEditor, which
 * picks one selected parameter track and hands it to AnimCurve_SetCurrentTrack. That method
 * resolves a working curve, moves the "keyframes" change watch to the track, and opens or closes
 * the editor. UpdateAnimCurveOverlay then decides whether a disabled panel covers the track area,
 * which in turn switches on a two-pass blur of the tracks container in PostRenderBlurred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using System.Collections;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets.Sequences {
	public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost {

		/// <summary>
		/// Header layout created when curve mode is entered and destroyed when it is left, so it is
		/// null whenever the mode is off.
		/// </summary>
		private GUIBase m_animCurveToolbar;

		/// <summary>
		/// Depth-first walk that appends every non-creation track whose lowercased resource name
		/// contains _searchStr. Children of creation tracks are still visited. Only the name is
		/// lowercased, so _searchStr must already be lowercase to match. Matches are appended to
		/// the caller's list in tree order.
		/// </summary>
		private void SearchTracksRecursive(IList<IDopeSheetModel> _tracks,string _searchStr,ref IList<IDopeSheetModel> _results)
		{
			foreach (IDopeSheetModel track in _tracks)
			{
				if(!track.IsCreationTrack)
				{
					if (track.Resource.name.ToLower().Contains(_searchStr))
					{
						_results.Add(track);
					}
				}
				
				if (track.HasChildren)
				{
					SearchTracksRecursive(track.Children,_searchStr,ref _results);
				}
			}
		}

		/// <summary>
		/// Acts only when the requested state differs from the current one, and routes the change
		/// through the mode button so it follows the same path as a click. With no button, nothing
		/// happens.
		/// </summary>
		public void EnableAnimCurveMode(bool _bEnable = true)
		{
			if (_bEnable != m_animCurveModeEnabled)
			{
				m_animCurveModeButton?.ClickButton(false);
			}
		}

		public void AnimCurveModeToggle()
		{
			AnimCurveModeUpdate(!m_animCurveModeEnabled);

			if (m_animCurveModeEnabled)
			{
				// The track UI refresh waits, once, for the grid's next post-layout pass, so it
				// runs against the new column sizes.
				m_grid.OnPostLayoutUpdate.DoOnce((_bLayoutDirty, _oldarea, _area) =>
				{
					Tracks.RefeshUI();
				});
			}
		}

		private void AnimCurveModeUpdate(bool _bCurveMode)
		{
			// This guard matters because the column insert and remove below must happen exactly
			// once per transition; a repeat would shift the column indices.
			if (_bCurveMode == m_animCurveModeEnabled)
				return;
			m_animCurveModeEnabled = _bCurveMode;
			if (m_animCurveModeEnabled)
			{
				// move treelist out of grid mode
				Tracks.TrackPanel.RemoveFromParent();

				// hide key editors
				Hierarchy.HideKeyEditors(true);

				// grab current column widths
				float toolbarWidth = m_grid.RetrieveGridCell(0, 0).RelativeContentRect.w;
				// The expanded width constant is converted to pixels before it is used as a pixel
				// column size.
				float expandedcolsize = new GUIAlignmentInput(kCurveCellExpandedSize, eGUIAlignmentMode.Pixel).value;

				// change grid layout
				m_grid.InsertColumn(1, new GridLayout(expandedcolsize, eGridLayoutMode.Pixel));

				// update column proportions
				GridLayout[] columnLayout = m_grid.GridColumnLayout;
				// After the insert, the old tracks column sits at index 2. Column 0 keeps its
				// measured pixel width and column 2 takes the remaining space, so [toolbar,
				// tracks] becomes [toolbar, channels, tracks].
				columnLayout[0] = new GridLayout(toolbarWidth, eGridLayoutMode.Pixel);
				columnLayout[2] = new GridLayout(1f, eGridLayoutMode.RemainderProportion);
				m_grid.GridColumnLayout = columnLayout;

				// add a splitter
				GridSplitter splitter = m_grid.AddSplitter(eGUIDirection.Vertical, 0, 1, 3, 1);
				splitter.StyleName = "dope_sheet_vertical_splitter";
				splitter.SplitterFlags = eGridSplitterFlags.ResizeFirst;

				// expanded column containing the channel stuff
				AnimCurveChannelContainer = m_grid.RetrieveGridCell(1, 1);

				// make toolbar column min size the same as before
				m_grid.FindSplitter(0, 2).MinPixelSize = kCurveCellMinSize * GUILayout.DPIPixelToScreenConversion;

				// insert fake toolbar gadgets
				GUIBase toolbarcolumn = m_grid.RetrieveGridCell(0, 1);

				// This cell becomes the footer host that is handed to the curve editor when it
				// opens.
				GUIBase bottomcell = m_grid.RetrieveGridCell(2, 1);
				bottomcell.StyleName = "dopesheet_grid_bottom_header";
				AnimCurveFooterContainer = bottomcell;

				// The first gadget of the layout is taken as the header. Its collapse button is
				// used without a null check when the mouse handler is hooked below, so the layout
				// must contain it.
				GUIBase toolbar = WindowInterface.CreateLayout("AnimCurveHeader")[0] as GUIBase;
				m_collapseButton = toolbar.FindGadget<Image>("collapse_button");
				toolbarcolumn.AddChildGadget(toolbar);
				m_animCurveToolbar = toolbar;

				m_collapseButton.OnMouseDown.DoEveryTime(CollapseButtonMouseDown);

				// Runs only once the new cells exist, because opening the editor needs the channel
				// and footer containers.
				AnimCurveModeUpdateEditor();
			}
			else
			{
				// Clearing the track first closes the editor and drops the keyframes watch before
				// the cells the editor lives in are torn down.
				AnimCurve_SetCurrentTrack(null);
				ShowNoAnimCurvePanels(false);

				// show key editors
				Hierarchy.HideKeyEditors(false);

				m_animCurveToolbar?.Destroy();
				m_animCurveToolbar = null;

				// remove the splitter
				GridSplitter splitter = m_grid.FindSplitter(0, 2);
				m_grid.RemoveSplitter(splitter);
				// Both references pointed into the removed column and must not outlive it.
				AnimCurveChannelVerticalSplitter = null;
				AnimCurveChannelContainer = null;

				// Removing column 1 moves the tracks column back to index 1, which is why the next
				// layout change targets that index.
				m_grid.RemoveColumn(1);

				// update column proportions
				GridLayout[] columnLayout = m_grid.GridColumnLayout;
				columnLayout[1] = new GridLayout(1f, eGridLayoutMode.RemainderProportion);
				m_grid.GridColumnLayout = columnLayout;

				// move the trackpanel back
				Tracks.TrackPanelContainer.AddChildGadget(Tracks.TrackPanel);
			}
		}

		/// <summary>
		/// Infers the collapsed state from the measured width of the channel column. The value is
		/// truncated to int and compared with the minimum size plus one, so a width up to
		/// kCurveCellMinSize + 1 counts as folded. A dragged splitter can therefore also flip the
		/// icon.
		/// </summary>
		void UpdateCollapseButton()
		{
			if (m_animCurveModeEnabled)
			{
				// get expand column size
				GUIBase expandedcell = m_grid.RetrieveGridCell(1, 1);
				if (expandedcell != null)
				{
					// the folded-up column has a slight margin around it
					bool bFolded = ((int)expandedcell.AbsoluteContentRect.w <= (kCurveCellMinSize + 1));
					SetCollapsedState(bFolded);
				}
			}
		}

		/// <summary>
		/// Swaps the icon only on a real change. It relies on m_collapseButton, which exists only
		/// while curve mode is on.
		/// </summary>
		public void SetCollapsedState(bool bCollapsed)
		{
			if (bCollapsed != m_bCollapsed)
			{
				m_collapseButton.FontIcon = bCollapsed ? kExpandIcon : kCollapseIcon;
				m_bCollapsed = bCollapsed;
			}
		}

		/// <summary>
		/// Flips the channel column between the expanded and minimum pixel widths. Column 2 is
		/// reset to take the remainder, so the tracks column absorbs the difference. The left
		/// button toggles only while curve mode is on.
		/// </summary>
		void CollapseButtonMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (_buttons.HasFlag(eMouseButtons.Left) && m_animCurveModeEnabled)
			{
				m_grid.DirtyLayout();
				if (m_bCollapsed)
				{
					// update column proportions
					GridLayout[] columnLayout = m_grid.GridColumnLayout;
					columnLayout[1] = new GridLayout(kCurveCellExpandedSize, eGridLayoutMode.Pixel);
					columnLayout[2] = new GridLayout(1f, eGridLayoutMode.RemainderProportion);
					m_grid.GridColumnLayout = columnLayout;

					SetCollapsedState(false);
				}
				else
				{
					// update column proportions
					GridLayout[] columnLayout = m_grid.GridColumnLayout;
					columnLayout[1] = new GridLayout(kCurveCellMinSize, eGridLayoutMode.Pixel);
					columnLayout[2] = new GridLayout(1f, eGridLayoutMode.RemainderProportion);
					m_grid.GridColumnLayout = columnLayout;

					SetCollapsedState(true);
				}
			}
		}

		/// <summary>
		/// Keeps the current working curve when the track is unchanged, unless _bForceSet is true.
		/// A track with a curve takes its key start and length from the curve keyframe. A track
		/// without one gets a curve built from its keys, covering the whole sequence.
		/// </summary>
		private void AnimCurve_SetCurrentTrack(GMParameterTrack newTrack, bool _bForceSet = false)
		{
			// find the right curve and update the time values to match the last known values
			GMAnimCurve newWorkingCurve = m_animCurveModeWorkingCurve;
			if (newTrack == null)
			{
				newWorkingCurve = null;
			}
			else if (newTrack != m_animCurveModeCurrentTrack || _bForceSet)
			{
				// get track animCurve
				GMParameterTrackAdapter ptrack = newTrack.adapter<GMParameterTrackAdapter>();
				if (ptrack.hasAnimCurve())
				{
					// read keyframe 
					IKeyframe keyframe = ptrack.getAnimCurveKeyframe();
					GMAnimCurve newCurve = ptrack.getAnimCurve();

					// set curve key values
					m_animCurveModeCurveKey = keyframe.Key;
					m_animCurveModeCurveKeyLength = keyframe.Length;

					// update working curve
					newWorkingCurve = newCurve;
				}
				else
				{
					// make a fake one
					newWorkingCurve = ptrack.createAnimCurveFromKeys(0f, Sequence.length);
					// A key range of 0 to Sequence.length gives the editor a normalized range of 0
					// to 1.
					m_animCurveModeCurveKey = 0;
					m_animCurveModeCurveKeyLength = Sequence.length;
				}
			}

			// [un-]watch things
			if (m_animCurveModeCurrentTrack != newTrack)
			{
				if (m_animCurveModeCurrentTrack != null)
				{
					m_animCurveModeCurrentTrack.StopWatchingForChange(AnimCurveTrackChanged,"keyframes");
				}
				m_animCurveModeCurrentTrack = newTrack;
				if (m_animCurveModeCurrentTrack != null)
				{
					m_animCurveModeCurrentTrack.StartWatchingForChange(AnimCurveTrackChanged, "keyframes");
				}
			}

			// The editor is reopened only when the curve object itself changes. A forced set that
			// resolves to the same curve therefore does no editor work.
			if (m_animCurveModeWorkingCurve != newWorkingCurve)
			{
				m_animCurveModeWorkingCurve = newWorkingCurve;

				if (m_animCurveModeWorkingCurve != null)
				{
					// reopen the editor for the new curve
					AnimCurveModeOpenEditor(m_animCurveModeWorkingCurve);
				}
				else
				{
					// hide it
					AnimCurveModeCloseEditor();
				}
			}

		}

		private void AnimCurveTrackChanged(object _sender, string _property)
		{
			// Notifications raised while this handler is running are dropped through this flag,
			// including any caused by reassigning the track below.
			if (m_bIgnoreAnimCurveChange) return;

			m_bIgnoreAnimCurveChange = true;

			GMParameterTrack track = _sender as GMParameterTrack;
			GMParameterTrackAdapter trackadapter = track?.adapter<GMParameterTrackAdapter>();
			if (trackadapter != null)
			{
				GMAnimCurve newcurve = trackadapter.getAnimCurve();
				// A forced set on the same track bypasses the same-track shortcut in
				// AnimCurve_SetCurrentTrack, so the new curve is picked up.
				if (newcurve != m_animCurveModeWorkingCurve && newcurve != null)
				{
					// reassign the working curve
					AnimCurve_SetCurrentTrack(m_animCurveModeCurrentTrack, true);
				}

				// update overlay
				UpdateAnimCurveOverlay();
			}

			m_bIgnoreAnimCurveChange = false;
		}

		/// <summary>
		/// Exactly one selected parameter track is needed. Zero or several resolve to null, which
		/// closes the editor and shows the empty placeholders. Selected nodes whose tag is not a
		/// dope sheet model, or whose resource is not a parameter track, are filtered out first.
		/// </summary>
		private void AnimCurveModeUpdateEditor()
		{
			GMParameterTrack paramTrack = null;
			if (m_animCurveModeEnabled)
			{
				// find out what's currently selected that is a GMParameterTrack
				List<TreeViewNode> selectedNodes = Hierarchy.SelectedNodes;
				if (selectedNodes != null)
				{
					List<GMParameterTrack> parameterTracks = selectedNodes
						.Select(_node => _node.Tag as IDopeSheetModel)
						.Where(_model => _model != null)
						.Select(_model => _model.Resource as GMParameterTrack)
						.Where(_ptrack => _ptrack != null)
						.ToList();

					if (parameterTracks.Count() == 1)
					{
						paramTrack = parameterTracks.First();
					}
				}
			}

			AnimCurve_SetCurrentTrack(paramTrack);
			// Placeholders show only while the mode is on and no curve was resolved.
			ShowNoAnimCurvePanels(m_animCurveModeEnabled && m_animCurveModeWorkingCurve == null);
		}

		/// <summary>
		/// Picks at most one overlay, in priority order: locked track, then a track without a
		/// curve, then a non-embedded curve with fewer channels than the track needs. For example,
		/// a track needing 4 channels with an external 3-channel curve gets the invalid panel. Any
		/// overlay makes the editor read-only.
		/// </summary>
		private void UpdateAnimCurveOverlay()
		{
			string disabledpanel = null;

			GMParameterTrackAdapter paramTrack = m_animCurveModeCurrentTrack?.adapter<GMParameterTrackAdapter>();
			if (paramTrack != null)
			{
				if (paramTrack.hasModifier<LockedModifier>())
				{
					disabledpanel = "AnimCurve_LockedTrackPanel";
				}
				else if (!paramTrack.hasAnimCurve())
				{
					disabledpanel = "AnimCurve_KeyTrackPanel";
				}
				else if (m_animCurveModeWorkingCurve != null && !m_animCurveModeWorkingCurve.IsEmbedded)
				{
					int channelcount = paramTrack.getAnimCurveChannelCount();
					if (m_animCurveModeWorkingCurve.channels.Count < channelcount)
					{
						disabledpanel = "AnimCurve_InvalidTrackPanel";
					}
				}
			}

			ShowAnimCurveDisabledPanel(disabledpanel);

			// update editor
			m_animCurveModeEditor.SetReadOnlyMode(disabledpanel != null);

			// update buttons
			AnimCurve_UpdateButtons();
		}

		/// <summary>
		/// The panel is rebuilt only when the layout name changes, so repeated calls with the same
		/// name keep the existing gadget. The blur follows whether a panel is shown.
		/// </summary>
		private void ShowAnimCurveDisabledPanel(string _layoutName)
		{
			if (_layoutName != null)
			{
				if (m_animCurveDisabledLayout != _layoutName)
				{
					m_animCurveDisabledPanel?.Destroy();
					m_animCurveDisabledLayout = _layoutName;
					GUIBase panel = WindowInterface.CreateLayout(m_animCurveDisabledLayout)[0] as GUIBase;
					m_animCurveDisabledPanel = panel;
					m_grid.AddChildGadget(panel, 1, 2, 1, 1);

					// add any hackish controls
					if (_layoutName == "AnimCurve_InvalidTrackPanel")
					{
						// The click reads the current track and curve at click time, not when the
						// panel was built.
						Button addChannelButton = panel.FindGadget<Button>("button_add_channels");
						if (addChannelButton != null)
						{
							addChannelButton.OnButtonClick.DoEveryTime(() =>
							{
								GMParameterTrackAdapter ptrack = m_animCurveModeCurrentTrack?.adapter<GMParameterTrackAdapter>();
								if (ptrack != null)
								{
									GMAnimCurve animcurve = ptrack.getAnimCurve();
									if (animcurve != null)
									{
										ptrack?.createDefaultAnimCurveChannelsForTrack(animcurve, animcurve.function, true, true);
									}
								}
							});
						}
					}
				}

				// enable background blur
				EnableTrackPanelBlur(true);
			}
			else
			{
				// disable background blur
				EnableTrackPanelBlur(false);

				// Both fields are cleared so the next call with any layout name rebuilds the
				// panel.
				m_animCurveDisabledPanel?.Destroy();
				m_animCurveDisabledPanel = null;
				m_animCurveDisabledLayout = null;
			}
		}

		/// <summary>
		/// Does nothing unless the state changes. With the shader, the tracks container renders
		/// into its own target for PostRenderBlurred to sample. Without it, only the flat overlay
		/// is drawn.
		/// </summary>
		private void EnableTrackPanelBlur(bool _bEnable)
		{
			// if the state has not changed, return
			if (_bEnable == m_bBlurEnabled) return;

			// hook in rendertarget stuff
			if (_bEnable)
			{
				// grab the shader - we need a blurred version of TracksContainer
				if (m_blurShader == null)
				{
					// The lookup result is cached. A failed lookup is retried on the next enable.
					m_blurShader = ShaderManager.Get("blur");
				}
				if (m_blurShader != null)
				{
					// auto rendertarget and shaded rendering
					m_bBlurFallback = false;
					TracksContainer.UseRenderTarget = true;
					// PostRenderBlurred takes the shader path only while this colour's value is
					// zero, so the two must stay in step.
					TracksContainer.RenderTargetColour = Colour.NOALPHA_Black;
					TracksContainer.ContentColour = Tracks.PanelBGColour;
				}
				else
				{
					// we can't create shaders, so fallback to simple color overlay
					m_bBlurFallback = true;
				}
				// The post-render hook is added on both paths; the fallback flag decides what it
				// draws.
				TracksContainer.OnPostRender.DoEveryTime(PostRenderBlurred);

				m_bBlurEnabled = true;
			}
			else
			{
				// disable rendertarget stuff
				TracksContainer.UseRenderTarget = false;
				TracksContainer.RenderTargetColour = Colour.White;
				TracksContainer.ContentColour = Colour.NOALPHA_Black;
				TracksContainer.OnPostRender.Remove(PostRenderBlurred);
				// The scratch target is released here and recreated lazily on the next blurred
				// frame.
				if (m_blurTarget != null)
				{
					m_blurTarget.Dispose();
					m_blurTarget = null;
				}

				m_bBlurEnabled = false;
			}
		}

		/// <summary>
		/// Splits the content area into three rectangles: the timeline strip at the top and the
		/// scrollbar strip on the right are copied unblurred, and the body between them is blurred.
		/// For example, with 800x600 content, a timeline height of 29 and a Tracks width of 780,
		/// timelineh = 30 and scrollw = 21, so the body is 779x570.
		/// </summary>
		private void PostRenderBlurred(TimeSpan _deltatime, rect _contentarea)
		{
			// get metrics
			// these are absolute positions
			float timelineh = Tracks.TimelineBgHeight.value + 1f; // 1 reaches the border when the datalist is shown
			// The scrollbar width is the container width minus the Tracks content width, plus one.
			float scrollw = _contentarea.w - Tracks.RelativeContentRect.w + 1f;

			// non-blurred region
			rect csblurpanel = new rect(_contentarea.x, _contentarea.y, _contentarea.w, timelineh, true);

			// blurred region, without the vscroll
			rect blurpanel = new rect(_contentarea.x, _contentarea.y + timelineh, _contentarea.w - scrollw, _contentarea.h - timelineh, true);

			// scrollbar overlay
			rect scrolloverlay = new rect(_contentarea.right - scrollw, _contentarea.y + timelineh, scrollw, _contentarea.h - timelineh, true);

			if (m_bBlurFallback)
			{
				Scene.DrawQuad(blurpanel.x, blurpanel.y, blurpanel.w, blurpanel.h, s_overlayColour);
			}
			else if(TracksContainer.UseRenderTarget && TracksContainer.RenderTargetColour.Value == 0)
			{
				// setup textures
				TextureRef fullTexture = TracksContainer.RenderTarget;
				// Before the container has a render target, nothing is drawn this frame.
				if (fullTexture == null) return;
				float panelw = _contentarea.w;
				float panelh = _contentarea.h;
				// These are one-texel steps in U and V; the shader receives them through
				// UserColour.
				float resU = (1f / fullTexture.width);
				float resV = (1f / fullTexture.height);
				Shader renderShader = null;

				// create a scratch target this is rendered in
				if (m_blurTarget == null || m_blurTarget.width != fullTexture.width || m_blurTarget.height != fullTexture.height)
				{
					if (m_blurTarget != null) m_blurTarget.Dispose();
					ImageRef imageref = new ImageRef(fullTexture.width, fullTexture.height, false);
					m_blurTarget = Graphics.TextureManager.CreateRenderTarget(imageref);
				}

				// prepare rendering pass 1
				Scene.PushRenderTarget(m_blurTarget, true);
				States.Set(eRenderState.AlphaBlendEnable, 1);
				States.Set(eRenderState.SeparateAlphaBlendEnable, 1);
				States.Set(eRenderState.DestColourBlend, 0);
				States.Set(eRenderState.DestAlphaBlend, 0);
				renderShader = ShaderManager.SetGlobalTextureShader(m_blurShader);

				// pass 1
				// horizontal blur
				m_blurShader.SetFloats("UserColour", new float[] { 0f, resV });
				Scene.PushTranslationF(-_contentarea.x, -_contentarea.y);
				Scene.DrawTexturedQuadRegion(fullTexture, _contentarea, new rect(0, 0, panelw, panelh));
				Scene.PopMatrix();
				Scene.PopRenderTarget();

				// The shader is set again before the second pass.
				ShaderManager.SetGlobalTextureShader(m_blurShader);

				// pass 2
				// vertical blur
				m_blurShader.SetFloats("UserColour", new float[] { resU, 0f });
				// Pass 2 samples only the body region of the scratch target, offset by the
				// timeline height, and tints it with s_panelColour.
				Scene.DrawTexturedQuadRegion(m_blurTarget, blurpanel, new rect(0, timelineh, panelw - scrollw, panelh - timelineh), s_panelColour);

				// restore texturing shader
				ShaderManager.SetGlobalTextureShader(renderShader);

				// copy the rest from the source RT
				Scene.DrawTexturedQuadRegion(fullTexture, csblurpanel, new rect(0, 0, panelw, timelineh));
				Scene.DrawTexturedQuadRegion(fullTexture, scrolloverlay, new rect(panelw - scrollw, timelineh, scrollw, panelh - timelineh));

				// set state!
				if (!Scene.RenderTargetActive)
				{
					States.Set(eRenderState.AlphaBlendEnable, 4);
					States.Set(eRenderState.SeparateAlphaBlendEnable, 4);
					States.Set(eRenderState.DestColourBlend, 5);
					States.Set(eRenderState.DestAlphaBlend, 5);
				}
				else
				{
					States.Set(eRenderState.AlphaBlendEnable, 4);
					States.Set(eRenderState.SeparateAlphaBlendEnable, 7);
					States.Set(eRenderState.DestColourBlend, 5);
					States.Set(eRenderState.DestAlphaBlend, 1);
				}
			}
		}

		/// <summary>
		/// Each placeholder is created at most once and both are destroyed together. Showing needs
		/// AnimCurveChannelContainer, which is set only while curve mode is on.
		/// </summary>
		private void ShowNoAnimCurvePanels(bool _bShow)
		{
			if (_bShow)
			{
				if (m_emptyAnimCurve_ChannelPanel == null)
				{
					GUIBase emptygadget = WindowInterface.CreateLayout("AnimCurvePanel_Empty")[0] as GUIBase;
					m_emptyAnimCurve_ChannelPanel = emptygadget;
					AnimCurveChannelContainer.AddChildGadget(emptygadget);
				}
				if (m_emptyAnimCurve_TrackPanel == null)
				{
					GUIBase emptygadget = WindowInterface.CreateLayout("AnimCurveTrackPanel_Empty")[0] as GUIBase;
					m_emptyAnimCurve_TrackPanel = emptygadget;
					TracksContainer.AddChildGadget(emptygadget);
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
		/// Any open editor is closed before a new one is created through the command. The key range
		/// is normalized against the sequence length: key 30 with length 60 in a 120-long sequence
		/// gives 0.25 to 0.75.
		/// </summary>
		private void AnimCurveModeOpenEditor(GMAnimCurve _curve)
		{
			if (m_animCurveModeEditor != null)
			{
				AnimCurveModeCloseEditor();
			}

			int channelcount = m_animCurveModeCurrentTrack.adapter<GMParameterTrackAdapter>().getAnimCurveChannelCount();

			m_animCurveModeEditor = (ISeqAnimCurveEditor)SolbeTec.Plugins.Command.execute("open_anim_curve_editor", new List<ResourceBase>() { m_animCurveModeWorkingCurve }, true, null, 1f, Tracks.TrackPanelContainer, AnimCurveChannelContainer, AnimCurveModeEditorMargins, "animcurve_editor_dopesheet_style", AnimCurveFooterContainer, this, channelcount);

			AnimCurve_UpdateDisplayMargins();

			float normKey = m_animCurveModeCurveKey / Sequence.length;
			float normKeyEnd = (m_animCurveModeCurveKey + m_animCurveModeCurveKeyLength) / Sequence.length;
			m_animCurveModeEditor.SetAnimCurveSequenceRange(normKey, normKeyEnd);

			UpdateAnimCurveOverlay();

			// hook into drop gadget events
			string graphpanelname = (m_animCurveDisabledPanel != null ? "graph_panel_overlay" : "pan_area");
			GUIBase graphPanel = Tracks.TrackPanelContainer.FindGadget(graphpanelname);
			if (graphPanel != null)
			{
				graphPanel.OnWillAcceptDragGadget.DoEveryTime(ACGraphPanel_TestDragGadget);
				graphPanel.OnGadgetDropped.DoEveryTime(ACGraphPanel_DragGadgetDropped);
			}
		}

		/// <summary>
		/// Accepts a drag only when there is a single gadget, an unlocked current track, and a tag
		/// holding an anim curve that the track adapter reports as supported.
		/// </summary>
		bool ACGraphPanel_TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
		{
			// only accept if it's a real, embedded GMAnimCurve
			if (_draggadgets.Count == 1)
			{
				if (m_animCurveModeCurrentTrack == null) return false;

				GMParameterTrackAdapter ptrackadapter = m_animCurveModeCurrentTrack.adapter<GMParameterTrackAdapter>();
				if (ptrackadapter == null || ptrackadapter.hasModifier<LockedModifier>()) return false;

				GMAnimCurve draggedcurve = _draggadgets[0].Tag as GMAnimCurve;
				return draggedcurve != null && ptrackadapter.supportsAnimCurve(draggedcurve, true);
			}
			return false;
		}

		void ACGraphPanel_DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
		{
			// only accept if it's a real, embedded GMAnimCurve
			if (_draggadgets.Count == 1 && m_animCurveModeCurrentTrack != null)
			{
				GMAnimCurve draggedcurve = _draggadgets[0].Tag as GMAnimCurve;
				if (draggedcurve != null)
				{
					// The dropped curve is assigned across the whole sequence, from 0 to its
					// length.
					AssignExternalAnimCurve(m_animCurveModeCurrentTrack, draggedcurve, 0, Sequence.length);
				}
			}
		}

		/// <summary>
		/// Aligns the editor with the track area. The left margin is the keyframe offset times the
		/// keyframe width, and the right margin is whatever panel width remains after the sequence.
		/// With a width of 10, an offset of 2, a length of 60 and a 700-pixel panel, the margins
		/// are 20 and 80.
		/// </summary>
		private void AnimCurve_UpdateDisplayMargins()
		{
			if (m_animCurveModeEditor != null && Sequence != null)
			{
				// update display margins
				float keyOffset = Tracks.KeyframeOffsetKey * Tracks.KeyframeWidth.value;
				float length = Tracks.KeyframeWidth.value * Sequence.length;
				float lengthOffset = Tracks.TrackPanelContainer.Width.value - length - keyOffset;

				m_animCurveModeEditor.SetSequencePixelMargins(keyOffset, lengthOffset);
			}
		}

		/// <summary>
		/// Convert-to-keys is offered when the track has no curve or has an external one.
		/// Convert-to-curve is offered when it has a curve. A locked track disables both. An
		/// external curve relabels the curve action as an embed.
		/// </summary>
		private void AnimCurve_UpdateButtons()
		{
			GMParameterTrackAdapter track = m_animCurveModeCurrentTrack.adapter<GMParameterTrackAdapter>();
			bool bHasCurve = track.hasAnimCurve();
			bool bHasExternalCurve = track.hasExternalAnimCurve();
			bool bTrackLocked = track.hasModifier<LockedModifier>();

			bool bConvertToKeysEnabled = !bHasCurve;
			bool bConvertToKeysHasExtra = bHasExternalCurve;
			bool bConvertToCurveEnabled = bHasCurve;

			string convertToCurveMenu = bHasExternalCurve ? "SequenceEditor_AnimCurve_EmbedCurve" : "SequenceEditor_AnimCurve_ConvertToCurve";

			m_animCurveModeEditor?.EnableSequenceButtons((bConvertToKeysEnabled || bConvertToKeysHasExtra) && !bTrackLocked, bConvertToCurveEnabled && !bTrackLocked, convertToCurveMenu);
		}

		/// <summary>
		/// Mouse-up is forwarded only while Tracks is panning, which ends that pan.
		/// </summary>
		public void ACEPanel_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (Tracks?.IsPanning == true)
			{
				Tracks.DopeSheetPanel_MouseUp(_mousex, _mousey, _buttons);
			}
		}

		/// <summary>
		/// The middle button goes to the dope sheet's mouse-down handling. Independently, certain
		/// button flags also request that playback stop.
		/// </summary>
		public void ACEPanel_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (_buttons.HasFlag(eMouseButtons.Middle))
			{
				Tracks.DopeSheetPanel_MouseDown(_mousex, _mousey, _buttons);
			}

			if ((((int)_buttons) & 3) != 0)
			{
				OnRequestStopPlayback.Throw();
			}
		}

		/// <summary>
		/// Movement and wheel events are forwarded unchanged, so the editor panel scrolls and pans
		/// like the track panel.
		/// </summary>
		public void ACEPanel_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			Tracks.DopeSheetPanel_MouseMove(_mousex, _mousey, _buttons);
		}

		public bool ACEPanel_MouseWheel(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
		{
			return Tracks.DopeSheetPanel_MouseWheel(_wheelDelta, _wheelValue, _wheelDeltaX, _wheelValueX, _buttons);
		}

		// Sequence Animation Curve Editor interface
		public bool RequestEdit()
		{
			// A locked track refuses the edit before any warning is raised.
			GMTrackAdapter track = m_animCurveModeCurrentTrack?.adapter<GMTrackAdapter>();
			if (track != null && track.hasModifier<LockedModifier>()) return false;

			bool? result = OnShowSharedAnimCurveWarning.Throw(m_animCurveModeWorkingCurve, m_animCurveModeCurrentTrack) as bool?;
			return !(result.Value); // if any delegate returns true, we cancel the edit operation
		}

		/// <summary>
		/// The two paths differ by curve: a non-embedded curve is embedded, and an embedded one has
		/// the track's keys converted over the full sequence range.
		/// </summary>
		public void AnimCurve_ConvertToCurve()
		{
			if (m_animCurveModeCurrentTrack == null) return;
			if (m_animCurveModeWorkingCurve == null ) return;

			GMParameterTrackAdapter ptrack = m_animCurveModeCurrentTrack.adapter<GMParameterTrackAdapter>();
			if (ptrack != null)
			{
				if (!m_animCurveModeWorkingCurve.IsEmbedded)
				{
					// if the selected curve is an external one, embed it
					Console.WriteLine("Embed external curve");
					ptrack.convertAnimCurveKeysToEmbedded();
				}
				else
				{
					// else just convert keys
					Console.WriteLine("Convert keyed track to curve");
					ptrack.convertKeysToAnimCurve(0, Sequence.length);
					IKeyframeStore keyframes = ptrack.getKeyframeStore();
					ptrack.setKeyframeStore(keyframes);
				}
			}
		}

		/// <summary>
		/// Conversion runs only after the user confirms. Any earlier dialog is closed first, so
		/// only one is open at a time.
		/// </summary>
		public void AnimCurve_ConvertToKeys()
		{
			Console.WriteLine("convert to keys...");
			if (m_animCurveModeCurrentTrack == null) return;

			m_dialog?.Close();
			m_dialog = null;

			string yes = "machine.Sequences.Confirm Dialogs.ConvertKeys";

			m_dialog = ConfirmDialog.ShowDialog("SeqCurveConvertKeysDialog", (result) =>
			{
				if (result == ConfirmDialog.eResult.Yes)
				{
					DoAnimCurve_ConvertToKeys();
				}
			}, "SeqDopeSheet_ConvertToKeysWarning", "ContextMenu_ConvertToKeys", yes);

			if (m_dialog != null)
			{
				// The style is applied only when a dialog was actually shown.
				m_dialog.StyleName = "confirm_dialog_large";
			}
		}
	}
}
