/*
 * Draws and manages the stacked dope sheet tracks, one per model in Items, and keeps the key and
 * track selection in step with mouse input, hotkeys and model changes. Assigning Items runs
 * Rebuild, which reuses existing tracks by their resource, creates missing ones through the track
 * adapter, destroys stale ones and restores the earlier selection. Key and track selection go
 * through the SelectKey and SelectTrack overloads, which honour the Select Multiple and Select
 * Range hotkeys and raise the matching weak events. Rendering shares one lazily built primitive
 * batch across all tracks, and mouse events are forwarded to the owning DopeSheetPanel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Actions;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	public class DopeSheetTrackPanel : StackPanel
	{
		/// <summary>
		/// Keys currently selected across every track; replaced with a new list rather than cleared
		/// when the whole selection is dropped.
		/// </summary>
		private List<DopeSheetKey> m_selectedKeys;
		/// <summary>
		/// Selected tracks in the order they were picked; the last entry is the anchor for range
		/// selection in SelectTrack.
		/// </summary>
		private List<DopeSheetTrack> m_selectedTracks;
		private IEnumerable<IDopeSheetModel> m_items;
		/// <summary>
		/// Maps each model resource to its track view and outlives a single Rebuild, so tracks for
		/// resources that are still present are reused instead of recreated.
		/// </summary>
		private IDictionary<ResourceBase, DopeSheetTrack> m_currentItems;
		/// <summary>
		/// Tracks in the same order as Items, rebuilt from scratch on each Rebuild; null until the
		/// first Rebuild.
		/// </summary>
		private IList<DopeSheetTrack> m_tracks;

		private GUIMeasurement m_keyframeWidth;
		private float m_keyframeOffset;

		private PrimitiveBuilder<VertexFormatXYC> m_builder;
		private float m_length;
		private bool m_readOnly;
		/// <summary>
		/// Set for the length of Rebuild so the mouse-driven selection overloads ignore input and
		/// RaiseUpdated stays quiet until the rebuild is finished.
		/// </summary>
		private bool m_updating;

		private const string SelectChildKeysHotkey = "Select Child Keys";

		public WeakEventStruct<DopeSheetKeySelected> OnKeySelected;
		public WeakEventStruct<DopeSheetKeyDeselected> OnKeyDeselected;
		public WeakEventStruct<EmptyCallback> OnSelectionCleared;
		public WeakEventStruct<DopeSheetKeySelectionRebuild> OnSelectionRebuilt;
		public WeakEventStruct<EmptyCallback> OnUpdated;
		public WeakEventStruct<DopeSheetTrackSelected> OnTrackSelected;
		public WeakEventStruct<DopeSheetTrackSelected> OnTrackDeselected;
		public WeakEventStruct<DopeSheetSelectedTrackListUpdated> OnSelectedTrackListUpdated;
		public WeakEventStruct<DopeSheetExpandTrack> OnRequestExpandTrack;

		public IList<DopeSheetTrack> Tracks => this.m_tracks;

		/// <summary>
		/// Assigning a new collection triggers a full Rebuild, even if it is the same instance.
		/// </summary>
		internal IEnumerable<IDopeSheetModel> Items
		{
			get => this.m_items;
			set
			{
				this.m_items = value;
				this.Rebuild();
			}
		}

		public GUIMeasurement KeyframeWidth
		{
			get => this.m_keyframeWidth;
			set
			{
				// The field is stored before UpdateScrollWidth runs because that method reads the
				// width back through the getter.
				this.m_keyframeWidth = value;
				this.UpdateScrollWidth();
				if (this.m_tracks != null)
				{
					foreach (DopeSheetTrack track in this.m_tracks)
						track.KeyframeWidth = value;
				}
			}
		}

		public float KeyframeOffset
		{
			get => this.m_keyframeOffset;
			set
			{
				this.m_keyframeOffset = value;
				if (this.m_tracks == null)
					return;
				foreach (DopeSheetTrack track in (IEnumerable<DopeSheetTrack>)this.m_tracks)
					track.KeyframeOffset = value;
			}
		}

		public bool ReadOnly
		{
			get => this.m_readOnly;
			set
			{
				// Unchanged values return early so tracks are not touched needlessly.
				if (this.m_readOnly == value)
					return;
				this.m_readOnly = value;
				if (this.m_tracks == null)
					return;
				foreach (DopeSheetTrack track in (IEnumerable<DopeSheetTrack>)this.m_tracks)
					track.ReadOnly = value;
			}
		}

		[CSS("tick_indicator_color","sets the color of the indicator line",eCSSMode.optional)]
		public Colour TickIndicatorColor { get; set; }

		[CSS("track_color", "sets the color of the track line", eCSSMode.optional)]
		public Colour TrackColor { get; set; }

		[CSS("track_highlight_color", "sets the highlight color of the track line", eCSSMode.optional)]
		public Colour TrackHighlightColor { get; set; }

		[CSS("allow_move_to_existing_key", "whether keys can be moved to the location of existing keys", eCSSMode.optional)]
		public bool AllowMoveToExistingKey { get; set; }

		[CSS("push_adjacent_keys", "whether resizing should push other keys", eCSSMode.optional)]
		public bool PushAdjacentKeys { get; set; }

		public float Length
		{
			get => this.m_length;
			set
			{
				this.m_length = value;
				this.UpdateScrollWidth();
				if (this.m_tracks != null)
				{
					foreach (DopeSheetTrack track in this.m_tracks)
						track.Length = value;
				}
				// Changing the length also changes the scroll width, so a redraw is requested.
				this.RequireRender = true;
			}
		}

		public DopeSheetPanel DopeSheetPanel { get; set; }

		public DopeSheetTrackPanel()
		{
			this.m_selectedKeys = new List<DopeSheetKey>();
			this.m_selectedTracks = new List<DopeSheetTrack>();
			this.m_currentItems = new Dictionary<ResourceBase, DopeSheetTrack>();

			this.OnKeySelected = new WeakEventStruct<DopeSheetKeySelected>();
			this.OnKeyDeselected = new WeakEventStruct<DopeSheetKeyDeselected>();
			this.OnSelectionCleared = new WeakEventStruct<EmptyCallback>();
			this.OnSelectionRebuilt = new WeakEventStruct<DopeSheetKeySelectionRebuild>();
			this.OnUpdated = new WeakEventStruct<EmptyCallback>();
			this.OnTrackSelected = new WeakEventStruct<DopeSheetTrackSelected>();
			this.OnTrackDeselected = new WeakEventStruct<DopeSheetTrackSelected>();
			this.OnSelectedTrackListUpdated = new WeakEventStruct<DopeSheetSelectedTrackListUpdated>();
			this.OnRequestExpandTrack = new WeakEventStruct<DopeSheetExpandTrack>();

			this.Type = "dope_sheet_tracks_panel";
			this.Top = GUIMeasurement.NativePixels(0.0f);
			this.Left = GUIMeasurement.NativePixels(0.0f);
			this.Width = GUIMeasurement.Percentage(100f);
			this.ContentColour = Colour.NOALPHA_Black;
			this.StackOrder = eStackOrder.Vertical;
			this.MinHeight = GUIMeasurement.Percentage(100f);
			this.TickIndicatorColor = Colour.DarkGray;
			this.KeyframeWidth = GUIMeasurement.DpiPixels(16f);
			this.StyleName = "dope_sheet_tracks_panel";

			// RenderTracks calls RenderContent itself first, so the default handler is replaced
			// here to keep the base content drawn exactly once and beneath the tracks.
			this.OnRender.Remove(new RenderCallback(this.RenderContent));
			this.OnRender.DoEveryTime(new RenderCallback(this.RenderTracks));
			this.OnPostRender.DoEveryTime(new RenderCallback(this.PostRenderTracks));

			this.OnMouseDown.DoEveryTime(new MouseCallback(this.TrackPanel_MouseDown));
			this.OnMouseUp.DoEveryTime(new MouseCallback(this.TrackPanel_MouseUp));
			this.OnMouseMove.DoEveryTime(new MouseCallback(this.TrackPanel_MouseMove));
		}

		public override void Destroy()
		{
			// The primitive batch is freed and every weak event cleared so no listener is called
			// after the panel is gone.
			base.Destroy();

			this.m_builder?.Free();
			this.m_builder = null;

			this.OnKeySelected.ClearListeners();
			this.OnKeyDeselected.ClearListeners();
			this.OnSelectionCleared.ClearListeners();
			this.OnSelectionRebuilt.ClearListeners();
			this.OnUpdated.ClearListeners();
			this.OnTrackSelected.ClearListeners();
			this.OnTrackDeselected.ClearListeners();
			this.OnSelectedTrackListUpdated.ClearListeners();
			this.OnRequestExpandTrack.ClearListeners();
		}

		public void TrackPanel_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons) 
		{
			// The handler's own coordinates are ignored; the global WindowManager mouse position
			// is forwarded instead, as in the other two mouse handlers.
			this.DopeSheetPanel.SelectionOnMouseDown(_mousex: WindowManager.MouseX, _mousey: WindowManager.MouseY, _buttons: _buttons);
		}

		public void TrackPanel_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			this.DopeSheetPanel.SelectionOnMouseUp(_mousex: WindowManager.MouseX, _mousey: WindowManager.MouseY, _buttons: _buttons, true);
		}

		public void TrackPanel_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			this.DopeSheetPanel.SelectionOnMouseMove(_mousex: WindowManager.MouseX, _mousey: WindowManager.MouseY, _buttons: _buttons);
		}

		private void RenderTracks(TimeSpan _deltatime, rect _contentarea)
		{
			this.RenderContent(_deltatime, _contentarea);

			// The batch is created on the first render pass, sized at six vertices per track for
			// the track count at that moment, and then kept for later frames.
			if (this.m_builder == null)
				this.m_builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6 * this.m_tracks.Count, nameof(DopeSheetTrackPanel) + "::Tracks");

			Scene.PushClipRect(_contentarea);

			foreach (DopeSheetTrack track in this.m_tracks)
			{
				// Each track's RenderRect is relative to the panel, so it is shifted by the
				// content origin and by the current scroll offsets to get its on-screen area.
				rect contentArea = new rect(
					left: _contentarea.x + track.RenderRect.x - this.HorizontalScrollValue, top: _contentarea.y + track.RenderRect.y - this.VerticalScrollValue,
					width: track.RenderRect.w, height: track.RenderRect.h);
				track.RenderTrack(_deltatime, contentArea, this.m_builder);
			}

			Scene.PopClipRect();

			// End submits whatever the tracks queued and Reset empties the batch, because
			// PostRenderTracks refills the same builder.
			this.m_builder.End();
			this.m_builder.Reset();
		}

		private void PostRenderTracks(TimeSpan _deltatime, rect _contentarea)
		{
			// Same lazy creation as RenderTracks, in case post-render runs first; unlike that
			// pass, no clip rect is pushed here.
			if (this.m_builder == null)
				this.m_builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6*this.m_tracks.Count, nameof(DopeSheetTrackPanel) + "::Tracks");

			foreach (DopeSheetTrack track in this.m_tracks)
			{
				rect contentArea = new rect(
					left: _contentarea.x + track.RenderRect.x - this.HorizontalScrollValue, top: _contentarea.y + track.RenderRect.y - this.VerticalScrollValue,
					width: track.RenderRect.w, height: track.RenderRect.h);
				track.PostRenderTrack(_deltatime, contentArea, this.m_builder);
			}

			this.m_builder.End();
			this.m_builder.Reset();
		}

		/// <summary>
		/// The required width is the larger of the nominal length and the last key on any track,
		/// each multiplied by the keyframe width in pixels, plus one keyframe offset on each side.
		/// For example, a 16 px width, Length 10 and a last key at 12 give max(160, 192) = 192, and
		/// KeyframeOffset 1 adds 2 × 16 for a MinWidth of 224.
		/// </summary>
		public void UpdateScrollWidth()
		{
			float pixels = 0.0f;
			if ((double)this.m_length > 0.0)
				pixels = this.KeyframeWidth.ToPixels((GUIBase)this) * this.m_length;
			if (this.m_tracks != null && this.m_tracks.Count > 0)
			{
				float num = this.m_tracks.Max<DopeSheetTrack>((Func<DopeSheetTrack, float>)(t => t.Model.LastKeyOnTrack)) * this.KeyframeWidth.ToPixels((GUIBase)this);
				if ((double)num > (double)pixels)
					pixels = num;
			}
			// With no length and no keys the minimum width is cleared, and the owning panel is
			// then not told about any scroll width.
			if ((double)pixels == 0.0)
				this.MinWidth = (GUIMeasurement)null;
			else
				this.MinWidth = new GUIMeasurement(pixels + (this.KeyframeOffset * this.KeyframeWidth.ToPixels((GUIBase)this) * 2.0f));
			if (this.DopeSheetPanel == null || this.MinWidth == null)
				return;
			this.DopeSheetPanel.UpdateScrollWidth(this.MinWidth.ToPixels((GUIBase)this));
		}

		/// <summary>
		/// Locked and already selected keys are skipped, so a key is never listed twice and locked
		/// keys can never join the selection.
		/// </summary>
		public void SelectKey(DopeSheetKey _key)
		{
			if (_key.IsSelected)
				return;
			if (_key.KeyLocked)
				return;
			this.m_selectedKeys.Add(_key);
			_key.Select(true);
			this.OnKeySelected.Throw(_key);
			this.RequireRender = true;
		}

		/// <summary>
		/// Only selected keys are removed, so a second call raises no second OnKeyDeselected.
		/// </summary>
		public void DeselectKey(DopeSheetKey _key)
		{
			if (!_key.IsSelected)
				return;
			this.m_selectedKeys.Remove(_key);
			_key.Select(false);
			this.OnKeyDeselected.Throw(_key);
			this.RequireRender = true;
		}

		public void SelectTrack(IDopeSheetModel _track, bool _forceAdditive, bool _fromInterop = false)
		{
			DopeSheetTrack track;
			// A model whose resource has no track only raises OnSelectedTrackListUpdated with the
			// selection unchanged.
			if (_track != null && this.m_currentItems.TryGetValue(_track.Resource, out track))
			{
				this.SelectTrack(_track: track, _select: true, _forceAdditive: _forceAdditive, _fromInterop: _fromInterop);
			}

			this.OnSelectedTrackListUpdated.Throw(m_selectedTracks);
		}

		public void DeselectTrack(IDopeSheetModel _track, bool _forceAdditive)
		{
			DopeSheetTrack track;//can't select track that doesn't exist, if handling track removal
			if (_track != null && this.m_currentItems.TryGetValue(_track.Resource, out track))
			{
				this.SelectTrack(_track: track, _select: false, _forceAdditive);
			}
			else
			{
				// When the track no longer exists, for example while it is being removed,
				// listeners still receive the deselection for the model.
				this.OnTrackDeselected.Throw(_track);
			}
			this.OnSelectedTrackListUpdated.Throw(m_selectedTracks);
		}

		/// <summary>
		/// Adds a single track without touching the rest of the selection; returning early on an
		/// already selected track keeps duplicates out of the list.
		/// </summary>
		private void SingleSelectTrack(DopeSheetTrack _track)
		{
			if (_track.IsSelected)
				return;
			this.m_selectedTracks.Add(_track);
			_track.IsSelected = true;
			this.OnTrackSelected.Throw(_track.Model);
			this.RequireRender = true;
			this.OnSelectedTrackListUpdated.Throw(m_selectedTracks);
		}

		private void DeselectTrack(DopeSheetTrack _track)
		{
			if (!_track.IsSelected)
				return;
			this.m_selectedTracks.Remove(_track);
			_track.IsSelected = false;
			this.OnTrackDeselected.Throw(_track.Model);
			this.RequireRender = true;
			this.OnSelectedTrackListUpdated.Throw(m_selectedTracks);
		}

		/// <summary>
		/// Entry point for clicks on keys. Without the Select Multiple or Select Range hotkey and
		/// without the middle button, the existing key selection is dropped first. The clicked key
		/// is always handled last, after any range and child-parameter selection.
		/// </summary>
		public void SelectKey(DopeSheetKey _key, bool _select, float _mouseX, float _mouseY, eMouseButtons _buttons)
		{
			if (this.m_updating)
				return;

			if (!Hotkey.IsPressed("Select Multiple") && !Hotkey.IsPressed("Select Range") && !_buttons.HasFlag((Enum)eMouseButtons.Middle))
			{
				foreach (DopeSheetKey selectedKey in this.m_selectedKeys)
				{
					selectedKey.Select(false);
					this.OnKeyDeselected.Throw(selectedKey);
				}
				this.m_selectedKeys = new List<DopeSheetKey>();
			}

			bool linkKeySelection = PreferencesManager.Get<bool>("cloud.Sequences.SelectKeysTogether",false);
			bool selectChildParameterKeys = Hotkey.IsPressed(SelectChildKeysHotkey);
			// Holding the Select Child Keys hotkey flips the stored preference: with the
			// preference on, the hotkey turns linking off, and the reverse.
			bool LINK = linkKeySelection ^ selectChildParameterKeys;
			if (Hotkey.IsPressed("Select Range"))
			{
				// The range spans every already selected key plus the clicked one, in both time
				// and screen height. Key edges are pulled in by 0.0001 and track edges by 1 pixel
				// so neighbours that merely touch are left out; a key spanning 1 to 2 is not
				// caught by a range starting at a key at 2, since 2.0001 > 2.
				float boundsKeyMin = float.MaxValue, boundsKeyMax = float.MinValue, boundsTrackMin = float.MaxValue, boundsTrackMax = float.MinValue;
				Action<DopeSheetKey> boundsAction = (_currentKey) => 
				{
					boundsKeyMin = Math.Min(boundsKeyMin, _currentKey.Key + 0.0001f);
					boundsKeyMax = Math.Max(boundsKeyMax, _currentKey.Key + _currentKey.Length - 0.0001f);
					if (this.m_currentItems.TryGetValue(_currentKey.OwnerTrack.Resource, out DopeSheetTrack track))
					{
						boundsTrackMin = Math.Min(boundsTrackMin, track.AbsoluteContentRect.top + 1);
						boundsTrackMax = Math.Max(boundsTrackMax, track.AbsoluteContentRect.bottom - 1);
					}
				};
				foreach (DopeSheetKey lastKey in this.m_selectedKeys)
				{
					boundsAction(lastKey);
				}
				boundsAction(_key);
				this.SelectKeysInBounds(_select, boundsKeyMin, boundsKeyMax, boundsTrackMin, boundsTrackMax, LINK);
			}
			// Middle-button clicks never cascade to child parameter keys, even when linking is on.
			if(LINK && !_buttons.HasFlag((Enum)eMouseButtons.Middle))
			{
				SelectChildParameterKeys(_key, _select);
			}
			if (_select)
				this.SelectKey(_key);
			else
				this.DeselectKey(_key);
		}

		///select any keys in a range that belong to parameter tracks, which are children of the key
		private void SelectChildParameterKeys(DopeSheetKey _key, bool _select) 
		{
			// Applies only to sequence tracks whose adapter allows parameters; the owner track is
			// asked to expand so the affected child tracks become visible.
			if (_key.OwnerTrack is SequenceTrackModel && ((SequenceTrackModel)_key.OwnerTrack).Track.adapter<GMTrackAdapter>().allowParameters)
			{
				OnRequestExpandTrack.Throw(((SequenceTrackModel)_key.OwnerTrack).Track);
				float endKeyTime = _key.Key + _key.Length;//get end of key range
				foreach (var track in ((SequenceTrackModel)_key.OwnerTrack).Track.tracks)
				{
					// Only child tracks marked as parameter tracks that also have a track in this
					// panel are searched.
					if (track.adapter<GMTrackAdapter>().isParameterTrack && this.m_currentItems.TryGetValue(track, out DopeSheetTrack dsTrack))
					{
						foreach (DopeSheetKey key in dsTrack.Keys)
						{
							if (key.IsSelected != _select)
							{
								float keyEnd = key.Key + key.Length;
								// A child key matches when its start or its end lies in the parent
								// key's span, ends included. With a parent from 4 to 6, a child
								// from 3 to 4 matches through its end and one from 5 to 5.5
								// through both.
								if ((key.Key >= _key.Key && key.Key <= endKeyTime)
									|| (keyEnd >= _key.Key && keyEnd <= endKeyTime))
								{
									if (_select)
										SelectKey(key);
									else
										DeselectKey(key);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The last selected track is read before any clearing, so a range click still has an
		/// anchor after the old selection has been dropped. Interop calls and forced additive calls
		/// keep the existing selection.
		/// </summary>
		public void SelectTrack(DopeSheetTrack _track, bool _select, bool _forceAdditive, bool _fromInterop=false)
		{
			if (this.m_updating)
				return;
			int count = this.m_selectedTracks.Count;
			DopeSheetTrack dopeSheetTrack = count > 0 ? this.m_selectedTracks[count - 1] : (DopeSheetTrack)null;
			if (!_fromInterop && !_forceAdditive && !Hotkey.IsPressed("Select Multiple"))
			{
				foreach (DopeSheetTrack selectedTrack in this.m_selectedTracks)
				{
					selectedTrack.IsSelected = false;
					this.OnTrackDeselected.Throw(selectedTrack.Model);
				}
				this.m_selectedTracks = new List<DopeSheetTrack>();
			}
			if (!_fromInterop&&_select&&Hotkey.IsPressed("Select Range")&&count > 0)
			{
				// Walks from the anchor towards the clicked track, stopping just before it; the
				// clicked track is selected below. An anchor at index 1 and a click at index 4
				// selects 1, 2 and 3 here, then 4.
				int index1 = this.m_tracks.IndexOf(dopeSheetTrack);
				int index2 = this.m_tracks.IndexOf(_track);
				bool flag = index1 > index2;
				for (; index1 != index2; index1 += flag ? -1 : 1)
					this.SingleSelectTrack(this.m_tracks[index1]);
			}
			if (_select)
				this.SingleSelectTrack(_track);
			else
				this.DeselectTrack(_track);
		}

		public void DeselectAll()
		{
			this.DeselectAllTracks();
			this.DeselectAllKeys();
		}

		public void DeselectAllTracks()
		{
			if (this.m_selectedTracks == null || this.m_selectedTracks.Count == 0)
				return;
			foreach (DopeSheetTrack selectedTrack in this.m_selectedTracks)
			{
				// Destroyed tracks are not modified, but listeners are still told about their
				// deselection.
				if (!selectedTrack.Destroyed)
					selectedTrack.IsSelected = false;
				this.OnTrackDeselected.Throw(selectedTrack.Model);
			}
			this.m_selectedTracks = new List<DopeSheetTrack>();
			this.RequireRender = true;
			this.OnSelectionCleared.Throw();
			this.OnSelectedTrackListUpdated.Throw(m_selectedTracks);
		}

		public void DeselectAllKeys(IDopeSheetModel _track = null)
		{
			if (this.m_selectedKeys == null || this.m_selectedKeys.Count == 0)
				return;
			foreach (DopeSheetKey selectedKey in this.m_selectedKeys)
			{
				// When a track filter is given, only that track's keys are deselected; the others
				// stay in the selection list.
				if (_track == null || selectedKey.OwnerTrack == _track)
				{
					selectedKey.Select(false);
					this.OnKeyDeselected.Throw(selectedKey);
				}
			}
			// With no filter the predicate is always false and the list becomes empty; with a
			// filter only keys of other tracks are kept.
			this.m_selectedKeys = this.m_selectedKeys.Where((k) => _track != null && k.OwnerTrack != _track).ToList();
			this.RequireRender = true;
			this.OnSelectionCleared.Throw();
		}

		/// <summary>
		/// A track is included when its on-screen rows overlap the vertical bounds, and a key when
		/// its span from Key to Key + Length overlaps the time range, all bounds inclusive. Only
		/// selection cascades to child parameter keys, and only for keys on resource tracks;
		/// deselection never does.
		/// </summary>
		public void SelectKeysInBounds(bool _select, float _keyRangeStart, float _keyRangeEnd, float _trackBoundsTop, float _trackBoundsBtm, bool _selectChildParameterKeys = false)
		{
			foreach (DopeSheetTrack track in this.m_tracks)
			{
				float top = track.AbsoluteContentRect.top;
				float bottom = track.AbsoluteContentRect.bottom;
				if ((double)_trackBoundsBtm >= (double)top && (double)_trackBoundsTop <= (double)bottom)
				{
					foreach (DopeSheetKey key in track.Keys)
					{
						if ((double)_keyRangeEnd >= (double)key.Key && (double)_keyRangeStart <= (double)key.Key + (double)key.Length)
						{
							if (_select)
							{
								this.SelectKey(key);
								if (_selectChildParameterKeys)
								{
									if (key.OwnerTrack?.Resource is GMResourceTrack)
										SelectChildParameterKeys(key, true);
								}
							}
							else
								this.DeselectKey(key);
						}
					}
				}
			}
		}

		public void SelectionOnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			DopeSheetPanel.SelectionOnMouseDown(_mousex, _mousey, _buttons);
		}

		public void SelectionOnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			DopeSheetPanel.SelectionOnMouseUp(_mousex, _mousey, _buttons, false);
		}

		public void SelectionOnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			DopeSheetPanel.SelectionOnMouseMove(_mousex, _mousey, _buttons);
		}

		/// <summary>
		/// While this runs, m_updating blocks the mouse-driven selection overloads and
		/// RaiseUpdated; OnUpdated is raised once, at the end. A null Items destroys every track
		/// and empties both track collections.
		/// </summary>
		private void Rebuild()
		{
			this.m_updating = true;
			this.RequireRender = true;
			if (this.m_items == null)
			{
				if (this.m_tracks != null)
				{
					foreach (DopeSheetTrack track in this.m_tracks)
					{
						track.RemoveKeys();
						track.Destroy();
					}
				}
				this.RemoveStackedGadgets(false);
				this.m_tracks = new List<DopeSheetTrack>();
				this.m_currentItems = new Dictionary<ResourceBase, DopeSheetTrack>();
				this.UpdateScrollWidth();
				this.m_updating = false;
				this.RaiseUpdated();
			}
			else
			{
				// The resources of the selected tracks are saved before m_tracks is replaced, so
				// the selection can be restored for tracks that survive the rebuild.
				ResourceBase[] resourceBaseArray = this.m_selectedTracks?.Select<DopeSheetTrack, GMBaseTrack>((Func<DopeSheetTrack, GMBaseTrack>)(t => t.Model.Resource)).ToArray<GMBaseTrack>();
				this.m_tracks = new List<DopeSheetTrack>();
				foreach (IDopeSheetModel _model in this.m_items)
				{
					DopeSheetTrack track;
					if (!this.m_currentItems.TryGetValue(_model.Resource, out track))
					{
						GMTrackAdapter gmTrackAdapter = _model.Resource.adapter<GMTrackAdapter>();
						track = gmTrackAdapter.getDopeSheetTrack((StackPanel)this, _model);
						// A new track copies the panel's current display and editing settings,
						// because the property setters only reach tracks that already exist.
						track.ReadOnly = this.ReadOnly;
						track.Length = this.Length;
						track.KeyframeWidth = this.KeyframeWidth;
						track.KeyframeOffset = this.KeyframeOffset;
						track.AllowMoveToExistingKey = this.AllowMoveToExistingKey;
						track.PushAdjacentKeys = this.PushAdjacentKeys;
						track.IsLocked = _model.IsLocked;
						track.IsHidden = _model.IsHidden;
						track.OnWillAcceptDragGadget.DoEveryTime(_model.TestDragGadget);
						track.OnGadgetDropped.DoEveryTime(_model.DragGadgetDropped);

						// Per-iteration copies so each handler refers to its own model and track.
						var model = _model;
						var track2 = track;
						PropertyChangedEventHandler onUpdated = (_sender, _e) =>
						{
							if (_e.PropertyName == "Keyframes")
							{
								track2.Keys = model.Keyframes;
								this.UpdateScrollWidth();
							}
							else if (_e.PropertyName == "TrackHeight")
							{
								track2.Height = model.TrackHeight;
								track2.UpdateKeyHeight();
							}
						};

						model.PropertyChanged.DoEveryTime(onUpdated);
						// The model handler is detached when the track is destroyed, so the model
						// stops calling into a destroyed track.
						track2.OnDestroyed.DoEveryTime((_ignored) =>
						{
							model.PropertyChanged.Remove(onUpdated);
						});

						this.AddChildGadget((GUIBase)track, this.m_tracks.Count);
						this.m_currentItems.Add(_model.Resource, track);
					}
					else
					{
						// A reused track is detached and reinserted at its new position so the
						// stacked order follows Items; -1 is passed when the position is past the
						// end of StackedGadgets.
						int index = this.m_tracks.Count;
						this.RemoveGadget((GUIBase)track);
						this.AddChildGadget(track, index < this.StackedGadgets.Count ? index : -1);
					}
					this.m_tracks.Add(track);
					track.Height = _model.TrackHeight;
					// Keys and height are reassigned on every rebuild, even for reused tracks.
					track.Keys = _model.Keyframes;
					this.UpdateTrackKeySelection(_model);
				}
				// Iterates over a copy because entries are removed from the dictionary during the
				// loop; tracks absent from the new Items are destroyed.
				foreach (KeyValuePair<ResourceBase, DopeSheetTrack> keyValuePair in this.m_currentItems.ToList())
				{
					if (!this.m_tracks.Contains(keyValuePair.Value))
					{
						this.m_currentItems.Remove(keyValuePair.Key);
						keyValuePair.Value.RemoveKeys();
						keyValuePair.Value.Destroy();
					}
				}
				if (resourceBaseArray != null)
				{
					foreach (ResourceBase index in resourceBaseArray)
					{
						DopeSheetTrack track;
						// Tracks that were still selected return early in SingleSelectTrack, so
						// the selected list gains no duplicates.
						if (this.m_currentItems.TryGetValue(index, out track))
							this.SingleSelectTrack(track);
					}
				}
				this.UpdateScrollWidth();
				this.m_updating = false;
				this.RaiseUpdated();
			}
		}

		/// <summary>
		/// Key objects may be recreated when keyframes change, so selected entries with a matching
		/// Id are swapped for the new instances, which are marked as selected again. Keys of this
		/// model that were not selected are left unchanged, and OnSelectionRebuilt fires even when
		/// nothing matched.
		/// </summary>
		public void UpdateTrackKeySelection(IDopeSheetModel _model)
		{
			foreach (DopeSheetKey key in (IEnumerable<DopeSheetKey>)_model.Keyframes)
			{
				if (this.m_selectedKeys.RemoveAll((Predicate<DopeSheetKey>)(i => i.Id == key.Id)) > 0)
				{
					if (!key.IsSelected)
						key.Select(true);
					this.m_selectedKeys.Add(key);
				}
			}
			this.OnSelectionRebuilt.Throw(this.m_selectedKeys);
		}

		public void RaiseUpdated()
		{
			if (this.m_updating)
				return;
			this.OnUpdated.Throw();
		}

		/// <summary>
		/// Returns null when the resource has no track in this panel.
		/// </summary>
		public DopeSheetTrack GetTrack(ResourceBase _res)
		{
			DopeSheetTrack dopeSheetTrack;
			return this.m_currentItems.TryGetValue(_res, out dopeSheetTrack) ? dopeSheetTrack : (DopeSheetTrack)null;
		}

		public IDopeSheetModel GetTrackModel(ResourceBase _res)
		{
			// Searches Items directly by resource reference, so it can also find models whose
			// track has not been built yet.
			return this.m_items.FirstOrDefault<IDopeSheetModel>((Func<IDopeSheetModel, bool>)(i => i.Resource == _res));
		}
	}
}
