/*
 * Shows a popup that previews curve presets from a JSON library and applies one to the active
 * channel of the animation curve being edited. The library is loaded once into a static curve
 * whose channel names may end in an ease suffix. PopulateLibraryCurves groups those channels into
 * one list entry per base name. Hovering an entry sets m_channelIndex, which GraphPanelRender
 * draws with a marker that TickAnimation moves each frame. Clicking runs an undoable action that
 * restores the snapshot taken at open and then reshapes the selected segments in Overwrite or
 * Between mode, using the segment set built by UpdateSegmentSelection; Destroy detaches every
 * handler Init and ApplyPreset attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using FileIO = SolbeTec.Resources.FileIO;

using Newtonsoft.Json;

namespace SolbeTec.Plugins.CorePlugins.AnimCurveEditor
{
	internal class AnimCurveLibraryWindow : PopupWindow
	{	
		const string kHelpTag = "animation_curve_library";

		
		private IWindowInterface		WindowInterface			{ get { return m_animCurveEditor.Ide.WindowManager; } }
		private IModule					ContextModule			{ get { return m_animCurveEditor.ContextModule; } }


		AnimCurveEditorModule			m_animCurveEditor;

		ToggleButton					m_button_overwrite;
		ToggleButton					m_button_between;
		ToggleButton					m_button_ease_in;
		ToggleButton					m_button_ease_out;
		ToggleButton					m_button_ease_inout;
		GUIBase							m_previewPanel;
		ListBox							m_listbox_curvetype;
		ListBox							m_listbox_presets;
		GUIBase							m_overlayPanel;

		Grid							m_mainGrid;
		Label							m_previewLabel;
		
		GMAnimCurve						m_animCurve;
		/// <summary>
		/// Shared by every window instance and loaded at most once; it stays null if loading
		/// failed, and then no presets are listed.
		/// </summary>
		static GMAnimCurve				m_libraryCurve;
		PresetInfo						m_currentPreset;
		/// <summary>
		/// Snapshot of the active channel's points, taken only when the edited curve is Bezier;
		/// each apply and each reset starts from it, so presets replace one another instead of
		/// stacking.
		/// </summary>
		List<CurvePoint>				m_storedPoints;
		/// <summary>
		/// Point selection captured at open; RestoreInitialCurve puts it back together with the
		/// points.
		/// </summary>
		List<int>						m_storedSelection;

		/// <summary>
		/// Static, so the chosen ease mode carries over to the next window opened.
		/// </summary>
		static eEaseMode				m_easeMode				= eEaseMode.Out;
		[CSS("libgraph_bgcol", "bg colour", eCSSMode.Set)]
		public Colour					BGColour				{ get; set; } = new Colour(0xff151515);
		[CSS("libgraph_boxcol", "graph surround colour", eCSSMode.Set)]
		public Colour					BoxColour				{ get; set; } = new Colour(0xff303030);
		[CSS("libgraph_axiscol1", "axis colour", eCSSMode.Set)]
		public Colour					AxisColour1				{ get; set; } = new Colour(0xff414141);
		[CSS("libgraph_axiscol2", "axis colour", eCSSMode.Set)]
		public Colour					AxisColour2				{ get; set; } = new Colour(0xff777221);
		[CSS("libgraph_graphcol", "graph line colour", eCSSMode.Set)]
		public Colour					GraphColour				{ get; set; } = new Colour(0xff969696);
		/// <summary>
		/// Index into the library channels of the curve being previewed; -1 means nothing is drawn
		/// but the grid.
		/// </summary>
		int								m_channelIndex			= -1;
		
		/// <summary>
		/// Parallel to kCurveTypeIcons, and the list index is cast straight to eAnimCurveType, so
		/// entry order must follow that enum's values.
		/// </summary>
		static readonly string[]		kCurveTypeLabels		= { "AnimCurve_Linear", "AnimCurve_Smooth", "AnimCurve_2DBezier"};
		static readonly string[]		kCurveTypeIcons			= { "icon_ac_linear", "icon_ac_smooth", "icon_ac_ease_in_out" }; 
		

		/// <summary>
		/// Lets Destroy detach the undo and redo handlers that ApplyPreset added to each undo
		/// action.
		/// </summary>
		Dictionary<UndoAction, Tuple<Action, Action>>	m_undoDelegates	= new Dictionary<UndoAction, Tuple<Action, Action>>();


		/// <summary>
		/// Flag values let one preset gather several variants: a base name with _in, _out and
		/// _inout channels ends up with EaseFlags 1|2|4 = 7.
		/// </summary>
		[Flags]
		public enum eEaseMode
		{
			None	= 0,
			In		= 1,
			Out		= 2,
			InOut	= 4,
		}
		/// <summary>
		/// Channel-name suffixes for each ease variant; GetPresetCurveIndex appends them and
		/// PopulateLibraryCurves strips them.
		/// </summary>
		static KeyValuePair<string, eEaseMode>[] m_easeTags	=
		{
			new KeyValuePair<string,eEaseMode>("_in", eEaseMode.In),
			new KeyValuePair<string,eEaseMode>("_out", eEaseMode.Out),
			new KeyValuePair<string,eEaseMode>("_inout", eEaseMode.InOut)
		};

		public enum eApplyMode
		{
			Overwrite,
			Between,
		}
		public eApplyMode				ApplyMode				{ get; private set; }


		/// <summary>
		/// Pixel margins around the background and the data area; GraphPanelRender multiplies both
		/// by the DPI factor.
		/// </summary>
		static point					m_BGMargin				= new point(6, 6);
		static point					m_GraphMargin			= new point(16, 16);
		static SRange					m_previewRange			= new SRange(-0.275f, 1.275f);

		/// <summary>
		/// The marker sweeps across in 2 seconds, then rests at the right edge for 0.5 seconds,
		/// giving a 2.5 second cycle.
		/// </summary>
		private const float				ms_animTime				= 2f;
		private const float				ms_animDelay			= 0.5f; // Extra time where the cursor stays over the right hand side of the preview graph.
		private float					m_animTimer				= 0f;
		
		IconTTF							m_blobIcon;
		/// <summary>
		/// Vertical grid divisions across the data width, and horizontal lines per unit of value.
		/// </summary>
		const int						graphLinesX		= 8;
		const int						graphLinesY		= 7;


		/// <summary>
		/// One list entry: the channel name without its ease suffix plus the ease variants found
		/// for it in the library.
		/// </summary>
		private class PresetInfo
		{
			public string Name;
			public eEaseMode EaseFlags;

			public PresetInfo(string _name, eEaseMode _flags)
			{
				Name = _name;
				EaseFlags = _flags;
			}
		}
		
        /// <summary>
        /// DestroyOnClose is set so that Destroy runs on close and unhooks the handlers Init
        /// attaches.
        /// </summary>
        public AnimCurveLibraryWindow(AnimCurveEditorModule _module, GMAnimCurve _animCurve, bool _bHideCurveType)
		{
			m_animCurve = _animCurve;
			DestroyOnClose = true;
			Init(_module, _bHideCurveType);
		}

		/// <summary>
		/// Order matters here: the layout must exist before gadgets are looked up,
		/// LoadLibraryCurves must run before PopulateLibraryCurves, and SetEaseMode and
		/// SetApplyMode need the toggle buttons already found.
		/// </summary>
		void Init(AnimCurveEditorModule _module, bool _bHideCurveType)
		{
			m_animCurveEditor = _module;
			StyleName		= "ab_drop_shadow";
			m_clientStyle	= "ab_borderless_client_panel";
			StyleName		= _bHideCurveType ? "animcurvelib_window_small" : "animcurvelib_window";
			LocaliseTitle	= "AnimCurveLib_Title";
			StyleName		= "animcurvelib_style";
			HelpTag         = kHelpTag;

			ILayoutDefinition titleFrameLayout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("ABBorderlessWindowFrame"));
			AddLayout(titleFrameLayout);
			OnLayoutCreated.Throw();
			
			StackPanel titleStack = TitleButtonStack;
			if (titleStack != null)
			{
				Button helpButton = new Button();
				helpButton.StyleName			= "title_button_style";
				helpButton.StyleName			= "title_info_button";
				titleStack.AddChildGadget(helpButton);
				helpButton.OnButtonClick		+= () =>
												 {
													 Command.execute("show_ide_help", kHelpTag);
												 };
			}

			// The layout call returns a collection; its first element is the root that all later
			// FindGadget calls search.
			GUIBase layoutRoot					= WindowInterface.CreateLayout("AnimCurveLibPanel")[0] as GUIBase;
			m_mainGrid							= layoutRoot.FindGadget<Grid>("main_grid", true);

			if (_bHideCurveType)
			{
				// Hides the curve-type column by giving it zero width; UpdateOverlay reads this
				// width, so the overlay then starts at the left edge.
				m_mainGrid.GridColumnLayout[0]	= new GridLayout(0.0f, eGridLayoutMode.Fixed_Px, false);
			}

			ClientPanel.AddChildGadget(layoutRoot);

			m_button_overwrite					= layoutRoot.FindGadget<ToggleButton>("btn_mode_overwrite", true);
			m_button_between					= layoutRoot.FindGadget<ToggleButton>("btn_mode_between", true);
			m_button_ease_in					= layoutRoot.FindGadget<ToggleButton>("btn_ease_in", true);
			m_button_ease_out					= layoutRoot.FindGadget<ToggleButton>("btn_ease_out", true);
			m_button_ease_inout					= layoutRoot.FindGadget<ToggleButton>("btn_ease_inout", true);
			m_button_ease_in.OnButtonClick		+= () => { SetEaseMode(eEaseMode.In); };
			m_button_ease_out.OnButtonClick		+= () => { SetEaseMode(eEaseMode.Out); };
			m_button_ease_inout.OnButtonClick	+= () => { SetEaseMode(eEaseMode.InOut); };
			m_button_overwrite.OnButtonClick	+= () => { SetApplyMode(eApplyMode.Overwrite); };
			m_button_between.OnButtonClick		+= () => { SetApplyMode(eApplyMode.Between); };

			m_previewPanel						= layoutRoot.FindGadget("graph_preview", true);
			m_listbox_curvetype					= layoutRoot.FindGadget<ListBox>("list_curve_type", true);
			m_listbox_presets					= layoutRoot.FindGadget<ListBox>("list_presets", true);

			m_previewLabel						= layoutRoot.FindGadget<Label>("preview_label", true);
			// Starts disabled; PresetsMouseOver enables it only while the pointer is over the
			// Reset entry.
			if (m_previewLabel != null)
			{
				m_previewLabel.RequestDisabled	= true;
			}

			LoadLibraryCurves();

			ListBox animCurveList				= m_listbox_curvetype;
			// Populate curve type dropdown.
			for (int i = 0; i < kCurveTypeLabels.Length; ++i)
			{
				layoutRoot						= WindowInterface.CreateLayout("ACListItem")[0] as GUIBase;
				Image icon						= layoutRoot.FindGadget<Image>("icon", true);
				Label label						= layoutRoot.FindGadget<Label>("label", true);
				animCurveList.AddListItem(layoutRoot);

				String label_string				= kCurveTypeLabels[i];
				String icon_string				= kCurveTypeIcons[i];
				label.LocalisationCaption		= label_string;
				icon.FontIcon					= new IconTTF("anim_curve_icon_font", icon_string);
			}

			// Shows the curve's current function, which depends on the list order matching
			// eAnimCurveType.
			animCurveList.SelectListItem((int)m_animCurve.function, true);
			// The function change goes through the undo manager; switching to Bezier with no
			// snapshot yet takes one, so Reset and later applies have points to return to.
			animCurveList.OnGadgetSelected		+= (_gadget, _listIndex) => 
			{
				UndoManager.DoUndoableAction
				(
					"CurveFunction",
					m_animCurve,
					() => 
					{
						m_animCurve.function = (eAnimCurveType)_listIndex; 
						if (m_storedPoints == null
							&& m_animCurve.function == eAnimCurveType.Bezier)
						{
							m_storedPoints = m_animCurveEditor.ActiveChannel?.points?.Select(_cp => new CurvePoint(_cp)).ToList();
						}

					},
					ContextModule
				);
			};

			PopulateLibraryCurves();

			// Watching the function property keeps the overlay right however the function changes,
			// undo included.
			m_animCurve.StartWatchingForChange(AnimCurve_FunctionChanged, "function");
			UpdateOverlay();
			//---------------------------------------------------
			m_previewPanel.OnClientRender		+= GraphPanelRender;
			//---------------------------------------------------

			SetEaseMode(m_easeMode);

			// With the curve-type column hidden the window opens in Between mode, otherwise in
			// Overwrite mode.
			if (_bHideCurveType)
			{
				ApplyMode						= eApplyMode.Between;
			}
			else
			{
				ApplyMode						= eApplyMode.Overwrite;
			}
			SetApplyMode(ApplyMode);

			// Built from a new CurvePoint per point and taken only for Bezier curves, matching the
			// snapshot taken when the function is switched to Bezier.
			m_storedPoints						= (m_animCurveEditor.ActiveChannel?.points != null && m_animCurve.function == eAnimCurveType.Bezier)
													? m_animCurveEditor.ActiveChannel?.points.Select(_cp => new CurvePoint(_cp)).ToList()
													: null;
			m_storedSelection					= m_animCurveEditor.GetSelectedPtIndices(m_animCurveEditor.ActiveChannelIndex);

			m_blobIcon							= new IconTTF("dope_sheet_icon_font", "ds_keyframe_indicator");
			m_blobIcon.FontSize					= 5;

			// Runs every frame to advance the preview marker; Destroy removes it.
			WindowManager.OnProcess				+= TickAnimation;
		}
		
		/// <summary>
		/// Fields are cleared after the handlers are detached; the undo and redo handlers test
		/// m_animCurveEditor for null before using it.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();
			WindowManager.OnProcess				-= TickAnimation;
			m_animCurve?.StopWatchingForChange(AnimCurve_FunctionChanged, "function");
			DiscardUndoDelegates();
			m_animCurve							= null;
			m_animCurveEditor					= null;
		}

		/// <summary>
		/// Wraps the timer to 0 once it reaches 2.5 s. For example at 2.2 s the renderer uses
		/// min(2.2 / 2, 1) = 1, so the marker sits at the right end until the wrap.
		/// </summary>
		void TickAnimation(TimeSpan _delta)
		{
			m_animTimer							+= (float)_delta.TotalSeconds;
			if (m_animTimer >= ms_animTime + ms_animDelay)
			{
				m_animTimer						= 0f;
			}
			m_previewPanel.RequireRender		= true;
		}
		
		//---------------------------------------------------
		int GetPresetCurveIndex(PresetInfo _info, eEaseMode _easeMode)
		{
			if (_info == null)
			{
				return -1;
			}
			
			String channelName					= _info.Name;
			
			bool hasEase						= _info.EaseFlags != eEaseMode.None;
			if (hasEase)
			{
				int easeIndex					= Array.FindIndex(m_easeTags, (_kvp) => _kvp.Value == _easeMode);
				if (easeIndex != -1)
				{
					var easeTagInfo				= m_easeTags[easeIndex];
					channelName					+= easeTagInfo.Key;
				}
			}
			// Only called with presets built from m_libraryCurve, so the library is loaded
			// whenever this line is reached.
			return m_libraryCurve.channels.FindIndex(_c => _c.name == channelName);
		}


		/// <summary>
		/// Fills the preset list with a Reset entry followed by one entry per base name; if the
		/// library failed to load, the list stays empty and no mouse handlers are attached.
		/// </summary>
		void PopulateLibraryCurves()
		{
			if (m_libraryCurve == null)
			{
				return;
			}

			//-------------------------------------------------------------------------------
			// Prepend "Reset" list item.
			Label lbl							= new Label();
			lbl.StyleName = "ab_resource_list_label";
			lbl.LocalisationCaption				= "AnimCurveLib_Reset";
			m_listbox_presets.AddListItem(lbl);

			//-------------------------------------------------------------------------------
			// Process and collect the library curve entries into their own respective category 
			// structures for easy enumeration in the next step.
			var presetInfoDict					= new Dictionary<string, PresetInfo>();

			foreach (GMAnimCurveChannel eachCurveInLibrary in m_libraryCurve.channels)
			{
				string processedCurveName		= eachCurveInLibrary.name;
				
				eEaseMode easeFlag				= eEaseMode.None;
				// Suffixes are tested in order against the already shortened name, and a later
				// match replaces the flag rather than adding to it.
				foreach (var kvp in m_easeTags)
				{
					if (processedCurveName.EndsWith(kvp.Key))
					{
						easeFlag				= kvp.Value;
						processedCurveName		= processedCurveName.Substring(0, processedCurveName.Length - kvp.Key.Length);
					}
				}

				PresetInfo presetInfo			= null;
				if (presetInfoDict.TryGetValue(processedCurveName, out presetInfo))
				{
					presetInfo.EaseFlags		|= easeFlag;
				}
				else
				{
					presetInfoDict[processedCurveName] = new PresetInfo(processedCurveName, easeFlag);
				}
			}

			//-------------------------------------------------------------------------------
			// Populate the preset list box with the processed curve entries in the library.
			foreach (var kvp in presetInfoDict)
			{
				lbl								= new Label();
				lbl.StyleName = "ab_resource_list_label";
				string processedCurveName		= kvp.Key;
				// Uses a localised caption when an "ACL_" key exists for the base name, otherwise
				// the raw name.
				string localisationKey			= "ACL_" + processedCurveName;
				if (Language.HasString(localisationKey))
				{
					lbl.LocalisationCaption		= localisationKey;
				}
				else
				{
					lbl.Caption					= processedCurveName;
				}
				// The mouse handlers read this PresetInfo back from the hovered gadget.
				lbl.Tag							= kvp.Value;
				m_listbox_presets.AddListItem(lbl);
			}
			
			//---------------------------------------------------
			m_listbox_presets.OnMouseOver		+= PresetsMouseOver;
			m_listbox_presets.OnMouseDown		+= PresetsMouseDown;
		}
		//---------------------------------------------------
		void PresetsMouseDown(float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons)
		{
			var chosenGadget					= m_listbox_presets.MouseOverGadget;
			if (chosenGadget != null)
			{
				PresetInfo info					= chosenGadget.Tag as PresetInfo;
				ApplyPreset(info);
			}
		}

		//---------------------------------------------------
		void PresetsMouseOver(float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons)
		{
			var chosenGadget					= m_listbox_presets.MouseOverGadget;
			PresetInfo info						= chosenGadget?.Tag as PresetInfo;

			bool resetGadget					= chosenGadget != null && info == null;
			m_previewLabel.RequestDisabled		= !resetGadget;
			
			if (info != m_currentPreset)
			{
				DisplayPresetCurve(info);
				m_currentPreset					= info;
				m_listbox_presets.SelectSingleGadget(m_listbox_presets.MouseOverGadget);

				// Ease buttons are only dimmed by colour for presets without variants; they can
				// still be clicked and still change the mode.
				bool bEnableEase				= info != null && info.EaseFlags != eEaseMode.None;
				EnableEaseButtons(bEnableEase);
			}
		}
		
		//---------------------------------------------------
		void DisplayPresetCurve(PresetInfo _info)
		{
			int newIx = -1;
			if (_info != null)
			{
				newIx							= GetPresetCurveIndex(_info, m_easeMode);
			}
			if (newIx != m_channelIndex)
			{
				m_channelIndex					= newIx;
				m_previewPanel.RequireRender	= true;
			}
		}

		/// <summary>
		/// Copies the snapshot again on every call so it stays reusable for repeated applies, then
		/// reselects the original points, which also rebuilds the segment set.
		/// </summary>
		void RestoreInitialCurve()
		{
			if (m_storedPoints != null && m_animCurveEditor.ActiveChannel != null)
			{
				// We know the index of the channel that the editing animation curve was
				// opened over, so its change should apply to that.
				int channelIndex				= m_animCurveEditor.ActiveChannelIndex;
				ResourceList<CurvePoint> pts	= m_storedPoints.Select(_pt => new CurvePoint(_pt)).ToResourceList();
				m_animCurveEditor.ActiveChannel.points	= pts;

				m_animCurveEditor.SelectChannelPoints(m_storedSelection, channelIndex);
				UpdateSegmentSelection();
			}
		}
		
		//---------------------------------------------------
		void ApplyPreset(PresetInfo info)
		{
			Guid setAnimCurveAction				= Guid.Empty;
			int chanIndex						= m_animCurveEditor.ActiveChannelIndex;
			List<int> selBefore					= m_animCurveEditor.GetSelectedPtIndices(chanIndex);

			// A reset is recorded only when a snapshot exists; otherwise no action is created and
			// no handlers are attached.
			if (info == null) // Reset click.
			{
				if (m_storedPoints != null && m_animCurveEditor.ActiveChannel != null)
				{
					setAnimCurveAction			= UndoManager.DoUndoableAction
					(
						"ACL Reset ",
						m_animCurve.channels,
						() =>
						{
							RestoreInitialCurve();
							
						},
						ContextModule
					);
				}
			}
			else
			{
				int actualChannelIndex			= GetPresetCurveIndex(info, m_easeMode);
				// Rejects -1, which occurs when the chosen ease variant is missing for this
				// preset, so such a click changes nothing.
				if (actualChannelIndex >= 0
					&& actualChannelIndex < m_libraryCurve.channels.Count)
				{
					var preset					= m_libraryCurve.channels[actualChannelIndex];

					setAnimCurveAction			= UndoManager.DoUndoableAction
					(
						"apply preset",
						m_animCurve.channels,
						() =>
						{
							RestoreInitialCurve();
							if (ApplyMode == eApplyMode.Overwrite)
							{
								ApplyOverWrite(preset);
							}
							else
							{
								ApplyBetween(preset);
							}
						},
						ContextModule
					);
				}
			}
			// Read after the action call so that redo can restore the selection the apply
			// produced.
			List<int> selAfter					= m_animCurveEditor.GetSelectedPtIndices(chanIndex);
			if (setAnimCurveAction != Guid.Empty)
			{
				//-----------------------------------
				// Scrub the undo-link action that contains the animation curve change to update the watcher for
				// the state of the animation curve and restore the point selection post undo.
				UndoAction completeAction		= UndoManager.GetAction(setAnimCurveAction);

				Action undoDelegate				= () =>
				{
					if (m_animCurveEditor != null)
					{
						m_animCurveEditor.SelectChannelPoints(selBefore, chanIndex);
						UpdateSegmentSelection();
					}
				};

				Action redoDelegate				= () =>
				{
					if (m_animCurveEditor != null)
					{
						m_animCurveEditor.SelectChannelPoints(selAfter, chanIndex);
						UpdateSegmentSelection();
					}
				};

				completeAction.OnUndoActionComplete += undoDelegate;
				completeAction.OnRedoActionComplete	+= redoDelegate;

				// Kept so DiscardUndoDelegates can detach these handlers when the window is
				// destroyed.
				m_undoDelegates[completeAction]	= new Tuple<Action, Action>(undoDelegate, redoDelegate);
			}
		}

		/// <summary>
		/// Sets the map to null afterwards, so a second call does nothing.
		/// </summary>
		void DiscardUndoDelegates()
		{
			if (m_undoDelegates != null)
			{
				foreach (var kvp in m_undoDelegates)
				{
					var completeAction			= kvp.Key;
					completeAction.OnUndoActionComplete	-= kvp.Value.Item1;
					completeAction.OnRedoActionComplete	-= kvp.Value.Item2;
				}
				m_undoDelegates					= null;
			}
		}

		/// <summary>
		/// Replaces the points from the start of the first selected segment to the end of the last
		/// one with the preset, scaled so that preset (0,0) lands on the first point and (1,1) on
		/// the last. For example with points p0..p4 and segments {1,2}, minSelIx 1 and maxSelIx 3
		/// give p0, the mapped preset points, then p4.
		/// </summary>
		void ApplyOverWrite(GMAnimCurveChannel _srcChannel)
		{
			//--------------------------------
			// overwrite the selected segment ( or segments ) with the preset	
			GMAnimCurveChannel active			= m_animCurveEditor.ActiveChannel;
			if (active == null
				|| _srcChannel == null
				|| !_srcChannel.points.Any())
			{
				return;
			}
			HashSet<int> selSegments			= m_animCurveEditor.SelectedSegments;
			if (!selSegments.Any())
			{
				return;
			}
			int chanIndex						= this.m_animCurve.channels.IndexOf(active);
			int minSelIx						= selSegments.Min() + 0;
			// Clamped because UpdateSegmentSelection can list segments up to the last point index.
			int maxSelIx						= Math.Min(selSegments.Max() + 1, active.points.Count - 1);
			// A selection starting at the last point has no segment to replace.
			if (minSelIx >= active.points.Count - 1)
			{
				return;
			}

			CurvePoint minSelPt					= active.points[minSelIx];
			CurvePoint maxSelPt					= active.points[maxSelIx];
			point scale							= new point(maxSelPt.x - minSelPt.x, maxSelPt.y - minSelPt.y);
			point offset						= new point(minSelPt.x, minSelPt.y);

			ResourceList<CurvePoint> scaleOffsetPoints
												= ScaleOffsetPoints(_srcChannel.points, scale, offset);
	
			List<int> newSelection;
			// When the span covers the whole channel the preset points are used as they are, with
			// no tangents carried over from the old ends.
			if (minSelIx == 0 && maxSelIx == active.points.Count - 1)
			{
				active.points					= scaleOffsetPoints;
			}
			else
			{
				ResourceList<CurvePoint> pts	= active.points; 
				List<CurvePoint> newPts			= new List<CurvePoint>();
				for (int i = 0; i < minSelIx; ++i)
				{
					newPts.Add(pts[i]);
				}

				for (int i = 0; i < scaleOffsetPoints.Count; ++i)
				{
					CurvePoint srcPt			= scaleOffsetPoints[i];
					// The first inserted point keeps the incoming tangent of the point it
					// replaces, so the curve before the span keeps its shape.
					if (i == 0)
					{
						CurvePoint firstPt		= pts[minSelIx];
						srcPt.th0				= firstPt.th0;
						srcPt.tv0				= firstPt.tv0;
					}
					newPts.Add(srcPt);
				}

				CurvePoint lastNewPt			= newPts.Last();
				for (int i = maxSelIx; i < pts.Count; ++i)
				{
					CurvePoint appendPt			= pts[i];
					// The point at maxSelIx is dropped because the preset's last point takes its
					// place; that point only takes over its outgoing tangent.
					if (i == maxSelIx)
					{
						lastNewPt.th1			= appendPt.th1;
						lastNewPt.tv1			= appendPt.tv1;
					}
					else
					{
						newPts.Add(appendPt);
					}
				}
				active.points					= newPts.ToResourceList();
			}

			// Select entire result
			newSelection						= ( Enumerable.Range( minSelIx, scaleOffsetPoints.Count-1 ) ).ToList();

			m_animCurveEditor.SelectChannelPoints(newSelection, chanIndex );
			UpdateSegmentSelection();
		}

		/// <summary>
		/// Inserts the scaled preset into each selected segment while keeping the shared end points
		/// in place. For example with points A,B,C, segment {0} and a 3-point preset, the result is
		/// A', P1', B', C, and indices 0 and 1 are selected.
		/// </summary>
		void ApplyBetween(GMAnimCurveChannel _srcChannel)
		{
			GMAnimCurveChannel active			= m_animCurveEditor.ActiveChannel;
			if (active == null
				|| _srcChannel == null)
			{
				return;
			}
			int chanIndex						= this.m_animCurve.channels.IndexOf(active);
			// Selected segments are the gaps bwteen points.
			// Write new points in those gaps, adjusting everything else.
			if (!m_animCurveEditor.SelectedSegments.Any())
			{
				return;
			}

			ResourceList<CurvePoint> origPoints	= active.points;
			List<CurvePoint> adjustedPoints		= new List<CurvePoint>();
			CurvePoint preceeding				= null;

			// Record point indicies for selection.
			List<int> newSelection				= new List<int>();

			// Goes over segments, so i runs to Count - 2; a selected index equal to the last point
			// never matches.
			for (int i = 0; i < origPoints.Count - 1; ++i)
			{
				bool segSelected				= m_animCurveEditor.SelectedSegments.Contains(i);
				var currentPt					= origPoints[i];
				var nextPt						= origPoints[i+1];

				if (segSelected)
				{
					// Scale and shift the modifier curve so it fits between the two
					// points of the selected segment.
					point scale					= new point(nextPt.x - currentPt.x, nextPt.y - currentPt.y);
					point offset				= new point(currentPt.x, currentPt.y);

					ResourceList<CurvePoint> newPts
												= ScaleOffsetPoints(_srcChannel.points, scale, offset);

					for (int j = 0; j < newPts.Count; ++j)
					{
						
						var addMe				= newPts[j];

						// Remove the end tangent points - To be overwritten.
						if (j == 0 && preceeding != null)
						{
							adjustedPoints.RemoveAt(adjustedPoints.Count - 1);
							addMe.th0			= preceeding.th0;
							addMe.tv0			= preceeding.tv0;
						}

						adjustedPoints.Add(addMe);

						// Record every adjustedPoints index except for the last as being selected
						// so the inserted keyframes are selected after the modification.
						if (j < newPts.Count - 1)
						{
							newSelection.Add(adjustedPoints.Count - 1);
						}
					}
				}
				else
				{
					// The segment is not selected so the points are just copied over.
					// The preceding point gets its tangent end on the way out.
					if (preceeding != null)
					{
						preceeding.th1			= currentPt.th1;
						preceeding.tv1			= currentPt.tv1;
					}
					else
					{
						adjustedPoints.Add(currentPt);
					}
					adjustedPoints.Add(nextPt);
				}

				// Remembered so the next segment can replace this point or give it an outgoing
				// tangent.
				preceeding						= adjustedPoints.Last();
			}

			active.points						= adjustedPoints.ToResourceList();
			m_animCurveEditor.SelectChannelPoints(newSelection, chanIndex );
			UpdateSegmentSelection();
		}

		/// <summary>
		/// Maps preset points into a span: positions are scaled and then offset, tangents are
		/// scaled by the same axis only. For example scale (2, 0.5) and offset (10, 1) move (0.5,
		/// 1) to (11, 1.5) and turn th0 0.2 into 0.4.
		/// </summary>
		private static ResourceList<CurvePoint> ScaleOffsetPoints(IReadOnlyList<CurvePoint> _srcPts, point _scale, point _offset)
		{
			return _srcPts.Select
			(
				srcPt => new CurvePoint
				{
					x = srcPt.x * _scale.x + _offset.x,
					y = srcPt.y * _scale.y + _offset.y,
					th0	= srcPt.th0 * _scale.x,
					tv0	= srcPt.tv0 * _scale.y,
					th1	= srcPt.th1 * _scale.x,
					tv1	= srcPt.tv1 * _scale.y
				}
			).ToResourceList();
		}

		/// <summary>
		/// Handler for the watched "function" property; it just refreshes the overlay.
		/// </summary>
		void AnimCurve_FunctionChanged(object _sender, string _property)
		{
			UpdateOverlay();
		}

		/// <summary>
		/// Covers the presets and preview with a translucent panel that takes mouse events whenever
		/// the curve is not Bezier, and removes it for Bezier; it is created only once while it
		/// exists.
		/// </summary>
		void UpdateOverlay()
		{
			if (m_mainGrid == null
				|| m_animCurve == null)
			{
				return;
			}

			if (m_animCurve.function == eAnimCurveType.Bezier)
			{
				m_overlayPanel?.Destroy();
				m_overlayPanel	= null;
			}
			else if (m_overlayPanel == null)
			{
				m_overlayPanel	= new ScrollPanel();
				
				// Starts the overlay after the curve-type column, so the type list stays usable
				// for switching back to Bezier.
				float contentX	= m_mainGrid.GridColumnLayout[0].value;
				m_overlayPanel.Left	= new GUIAlignmentInput(contentX, eGUIAlignmentMode.Fixed_Px, false);
				m_overlayPanel.Right= new GUIAlignmentInput(0, eGUIAlignmentMode.Fixed_Px, false);
				Colour overlayOverlayCol	= new Colour(StyleManager.DefaultBGColour);
				overlayOverlayCol.alpha		= 160;
				m_overlayPanel.ContentColour= overlayOverlayCol;
				m_overlayPanel.HandleMouseEvents	= true;
				m_mainGrid.parent.AddChildGadget(m_overlayPanel);
			}
		}

		/// <summary>
		/// Reads the JSON library into a Bezier curve with one named channel per entry. Because the
		/// result is static, this runs once per process after a success; an exception is only
		/// logged and leaves the field null, so the next window tries again.
		/// </summary>
		private void LoadLibraryCurves()
		{
			if (m_libraryCurve != null)
			{
				return;
			}

			try
			{
				// Load json as CurveLibrary objects.
				string jsonText					= FileIO.ReadTextFile("AnimCurveEditor/animcurve_library.json");

				var settings					= JSONSerialiseInfo.DefaultSettings;
				CurveLibrary serialisedCurve	= JsonConvert.DeserializeObject<CurveLibrary>(jsonText, settings);

				if (serialisedCurve != null)
				{
					// Convert to curve library
					m_libraryCurve				= new GMAnimCurve();
					m_libraryCurve.function		= eAnimCurveType.Bezier;
					foreach (var curve in serialisedCurve.curves)
					{
						GMAnimCurveChannel tgtCurveChan	= new GMAnimCurveChannel();
						tgtCurveChan.name			= curve.name;
						m_libraryCurve.AddChannel(tgtCurveChan);

						tgtCurveChan.points			= curve.points.Select(_pt => new CurvePoint(_pt.x, _pt.y, _pt.th0, _pt.tv0, _pt.th1, _pt.tv1) ).ToResourceList();
					}
				}
					
			}
			catch (Exception exc)
			{
				Log.WriteLine(eLog.Developer, "LoadLibraryCurves:Exception: {0}", exc.Message);
			}
		}

		/// <summary>
		/// The three ease buttons act as a radio group, and the current preview switches to the
		/// matching variant.
		/// </summary>
		private void SetEaseMode(eEaseMode _mode)
		{
			m_button_ease_in.Pressed		= _mode == eEaseMode.In;
			m_button_ease_out.Pressed		= _mode == eEaseMode.Out;
			m_button_ease_inout.Pressed		= _mode == eEaseMode.InOut;

			m_easeMode						= _mode;
			DisplayPresetCurve(m_currentPreset);
		}

		/// <summary>
		/// Dims the icons by using the default icon colour with alpha 64 in place of the full
		/// colour.
		/// </summary>
		private void EnableEaseButtons(bool _bEnable)
		{
			Colour baseCol					= StyleManager.DefaultFontIconColour;
			Colour disabledCol				= new Colour(baseCol.red, baseCol.green, baseCol.blue, 64);

			Colour desiredCol				= _bEnable ? baseCol : disabledCol;

			m_button_ease_in.IconColour		= desiredCol;
			m_button_ease_out.IconColour	= desiredCol;
			m_button_ease_inout.IconColour	= desiredCol;
		}
		
		/// <summary>
		/// When a snapshot exists, switching mode restores it, which also rebuilds segments for the
		/// new mode and drops any applied preset; otherwise only the segments are rebuilt.
		/// </summary>
		private void SetApplyMode(eApplyMode _mode)
		{
			m_button_overwrite.Pressed		= _mode == eApplyMode.Overwrite;
			m_button_between.Pressed		= _mode == eApplyMode.Between;

			ApplyMode						= _mode;
			if (m_storedPoints != null)
			{
				RestoreInitialCurve();
			}
			else
			{
				UpdateSegmentSelection();
			}

		}

		/// <summary>
		/// Turns the point selection on the active channel into segment indices for the apply
		/// methods. No selection, or only the last point, selects 0..Count-1. Overwrite takes one
		/// run from the lowest to the highest index: {1,3} gives Range(1, 3) = {1,2,3}, and {2}
		/// gives {2}. Between uses the selected point indices as they are.
		/// </summary>
		private void UpdateSegmentSelection()
		{
			int activeIx					= m_animCurve.channels.IndexOf(m_animCurveEditor.ActiveChannel);
			List<int> chosenIndices			= m_animCurveEditor.SelectedPoints
													.Where(_pi => _pi.channelIndex == activeIx)
													.Select(_pi => _pi.pointIndex)
													.ToList();
			int lastPointIx					= m_animCurveEditor.ActiveChannel.points.Count - 1;

			if (!chosenIndices.Any()
				|| (chosenIndices.Count == 1 && chosenIndices[0] == lastPointIx))
			{
				m_animCurveEditor.SelectedSegments	= new HashSet<int>( Enumerable.Range(0, m_animCurveEditor.ActiveChannel.points.Count) );
			}
			else if (ApplyMode == eApplyMode.Overwrite)
			{
				int minIx		= chosenIndices.Min();
				// Make segment indices size 1 range, unless result was the last index.
				int maxIx		= Math.Max(chosenIndices.Max() - minIx + 1, 1);

				// Overwrite mode (change curve animation by overwriting the selected range)
				// Works on segments ( ranges between keyframes ) Select the
				// segment that begins ( and doesnt end the channel ) on the selected index.
				m_animCurveEditor.SelectedSegments = new HashSet<int>( Enumerable.Range(minIx, maxIx) );
			}
			else
			{
				// Between mode (insert between selected points)
				// Adds a new curve after each selected point.
				m_animCurveEditor.SelectedSegments = new HashSet<int>(chosenIndices);
			}
		}

		/// <summary>
		/// Draws the preview: background, grid, axes, the previewed curve, and a marker that moves
		/// along the curve over time. Without a valid m_channelIndex only the background and grid
		/// are drawn, over a 0..1 range.
		/// </summary>
		private void GraphPanelRender(TimeSpan _deltatime, rect _contentArea)
		{
			//--------------------------------------
			// Gather preset curve to display.
			ResourceList<GMAnimCurveChannel> channels			= m_libraryCurve?.channels;
			GMAnimCurveChannelAdapter animCurveAdaptor			= null;

			var graphRange										= new GMAnimCurveChannelAdapter.SRange(0f, 1f);

			if (channels != null
				&& m_channelIndex >= 0
				&& m_channelIndex < channels.Count)
			{
				animCurveAdaptor								= m_libraryCurve.channels[m_channelIndex].adapter<GMAnimCurveChannelAdapter>();
				graphRange										= animCurveAdaptor.GetGraphRange(false);
			}

			//--------------------------------------
			// Compute render zone, leaving graphmargin px around the data.
			float dpi							= GUILayout.DPIPixelToScreenConversion;
			float dmx							= m_GraphMargin.x * dpi;
			float dmy							= m_GraphMargin.y * dpi;
			rect dataRect						= new rect(
													dmx,
													dmy,
													_contentArea.right - dmx,
													_contentArea.bottom - dmy);

			// Transform value range to pixel range
			float dvr							= dataRect.h / (graphRange.max - graphRange.min);

			// Pixel for value situated at the range limits
			float dmin							= dataRect.bottom + graphRange.min * dvr;
			float dmax							= dataRect.top + (graphRange.max - 1f) * dvr;

			float bgMarginX						= m_BGMargin.x * dpi;
			float bgMarginY						= m_BGMargin.y * dpi;

			//--------------------------------------
			// Compute background zone, leaving bgmargin px around the content.
			rect backRect						= new rect	(
													bgMarginX,
													bgMarginY,
													_contentArea.right - bgMarginX,
													_contentArea.bottom - bgMarginY);

			// Background
			Scene.DrawQuad(backRect.left, backRect.top, backRect.w, backRect.h, BGColour);
			
			//--------------------------------------
			Colour gridCol						= m_animCurveEditor.GraphGridLineColour;
			var gridBuilder						= new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 100, "AnimCurveLibraryWindow:GraphPanelRender");

			// Vertical grid lines
			float gridSpaceX					= dataRect.w / graphLinesX;
			for (int i = 0; i <= graphLinesX; ++i)
			{
				float px = dataRect.left + i * gridSpaceX;
				gridBuilder.Position(px, backRect.top);	gridBuilder.Colour(gridCol);
				gridBuilder.Position(px, backRect.bottom); gridBuilder.Colour(gridCol);
			}

			// Horizontal grid lines
			float val							= dvr / graphLinesY;
			float valOfs						= (backRect.bottom - dmin) % val;

			float desiredLinePos				= backRect.bottom - valOfs;

			float cleft = backRect.left;
			float cright = backRect.right;

			while (desiredLinePos > backRect.top)
			{
				gridBuilder.Position(cleft,  desiredLinePos);
				gridBuilder.Colour(gridCol);

				gridBuilder.Position(cright, desiredLinePos);
				gridBuilder.Colour(gridCol);

				desiredLinePos					-= val;
			}

			gridBuilder.End();

			if (animCurveAdaptor != null)
			{
				//--------------------------------------
				// Full axis lines
				Scene.DrawLine(backRect.left, dmax, backRect.right, dmax, 1, AxisColour1);
				Scene.DrawLine(dataRect.right, backRect.top, dataRect.right, backRect.bottom, 1, AxisColour1);

				// The thicker lines mark value 0 and the left edge of the data area.
				Scene.DrawLine(backRect.left + 2*dpi, dmin, backRect.right - 2*dpi, dmin, 2, AxisColour1);
				Scene.DrawLine(dataRect.left, backRect.top + 4*dpi, dmx, backRect.bottom - 2*dpi, 2, AxisColour1);


				Scene.DrawBox(bgMarginX, bgMarginY, _contentArea.w - bgMarginX * 2f, _contentArea.h - bgMarginY * 2f, BoxColour, null, 1);

				//--------
				// Animation curve line.
				animCurveAdaptor.RenderCurve(dataRect, graphRange.min, graphRange.max, GraphColour, m_animCurveEditor.m_texLine, 8);
				
				// Clamped to 1 during the extra 0.5 s so the marker rests at the right end before
				// the timer wraps.
				float animTime			= Math.Min(m_animTimer / ms_animTime, 1.0f);
				float animValue			= animCurveAdaptor.GetGraphValue(animTime);

				// Turns the curve value into a height between the value-0 and value-1 lines, and
				// the time into a position across the data area.
				float animY				= MathHelper.Lerp(dmin, dmax, animValue);
				float animX				= MathHelper.Lerp(dataRect.left, dataRect.right, animTime);
						
				// Axis guides for anim-curve-preview point.
				Scene.DrawLine(backRect.left, animY, backRect.right, animY, 1, AxisColour2); // y-value
				Scene.DrawLine(animX, backRect.top,  animX, backRect.bottom, 1, AxisColour2); // x-pos

				// Blobs are drawn from centre, so half size should be half way through the marker line.
				m_blobIcon.Draw(animX, animY, true, null);
				// A second marker on the right edge shows the same value at full height for
				// comparison.
				m_blobIcon.Draw(backRect.right, animY, true, null);
			}
		}
	};
}
