/*
 * Draws an editable motion path for each selected sequence canvas item whose track, or any
 * ancestor track, has keyframes on its "position" parameter. Selecting an item walks its track and
 * parent tracks, turns each position key into anchors, samples the item's global position between
 * anchors, and caches the result per track in a static dictionary shared by every plugin instance.
 * Mouse handlers hit-test those cached anchors and interpolated segments: clicking a segment
 * inserts a new position key, and dragging anchors rewrites key values inside an undoable action.
 * OnRender turns each cached path into dash pairs and anchor quads, drawn at a constant on-screen
 * size whatever the zoom.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences.Plugins;

/// <summary>
/// Canvas plugin that keeps a cached TranslationPath for each tracked item and turns mouse input
/// into edits of "position" parameter keys. Event subscriptions made in Initialize are removed in
/// Dispose.
/// </summary>
public class TranslationPathPlugin : ISequenceCanvasPlugin, IDisposable
{
    /// <summary>
    /// Target canvas distance covered by one interpolation sample; longer spans between anchors get
    /// more samples.
    /// </summary>
    private const float LINE_SEGMENT_LENGTH         = 128f;
    /// <summary>
    /// Lower bound on interpolation samples between two anchors, so short spans still curve
    /// smoothly.
    /// </summary>
    private const int   MIN_SEGMENT_COUNT           = 8;
    /// <summary>
    /// Once the closest segment is within this distance of the mouse, the segment search in
    /// OnMouseOver stops early.
    /// </summary>
    private const float CURSOR_CLOSE_ENOUGH_TO_LINE_TO_BAIL = 2f;

    private static readonly TranslationPathStyling m_styling;
    /// <summary>
    /// Paths keyed by track, static and so shared across plugin instances; holds both per-track
    /// paths and the merged path stored for a selected item's track.
    /// </summary>
    private static readonly IDictionary<GMBaseTrack, TranslationPath> m_data;
    /// <summary>
    /// Insertion hit distance in canvas units before zoom, read from preferences and refreshed
    /// whenever they load or change.
    /// </summary>
    private static int ms_lineMargin;

    /// <summary>
    /// Canvas items whose paths are currently built and drawn; an item is added only when
    /// BuildTranslationPath succeeds for it.
    /// </summary>
    private readonly IList<CanvasItem> m_items           = new List<CanvasItem>(16);
    private          PrimitiveBuilder<VertexFormatXYCUV> m_spline;
    private          PrimitiveBuilder<VertexFormatXYCUV> m_anchors;
    /// <summary>
    /// Anchors being dragged; null when no drag is in progress, which makes OnMouseMove do nothing.
    /// </summary>
    private          IList<TranslationKeyframe>          m_selectedAnchors;
    private          TranslationKeyframe                 m_hoverAnchor;
    /// <summary>
    /// Index of the keyframe that starts the segment under the mouse; the anchor created by an
    /// insert is expected at this index plus one.
    /// </summary>
    private          int                                 m_insertSegment;
    /// <summary>
    /// Sequence time, already snapped, at which a click on the hovered segment inserts a key.
    /// </summary>
    private          float                               m_insertTime;
    private          CanvasItem                          m_insertItem;
    /// <summary>
    /// Canvas position of the insertion preview anchor, recomputed from the snapped time.
    /// </summary>
    private          point                               m_insertPos;
    private          SequenceCanvas                      m_canvas;
    private          TextureRef                          m_texAnchor;
    private          TextureRef                          m_texLine;
    /// <summary>
    /// Id of the open undoable action; Guid.Empty means none is open.
    /// </summary>
    private          Guid                                m_undoId;
    /// <summary>
    /// Set once a drag or insert has really written a value, so mouse-up commits instead of
    /// cancelling.
    /// </summary>
    private          bool                                m_hasChanged;
    /// <summary>
    /// While true, OnUpdate returns at once, so writes made by this plugin don't trigger a rebuild
    /// mid-edit.
    /// </summary>
    private          bool                                m_ignore;
    
    public string CurrentCursor { get; private set; } = m_styling.Cursor;

    private CanvasItem InsertItem
    {
        get => m_insertItem;
        // Only a real change of the hovered item requests an editor redraw, since OnMouseOver
        // resets and reassigns this on every call.
        set
        {
            if (m_insertItem == value)
                return;
            
            m_insertItem = value;
            m_canvas.RequireRenderEditor = true;
        }
    }

    /// <summary>
    /// Sets up the shared cache and styling, and keeps the insertion margin in step with the
    /// preference on every load and change.
    /// </summary>
    static TranslationPathPlugin()
    {
        m_data              = new Dictionary<GMBaseTrack, TranslationPath>();
        m_styling           = new TranslationPathStyling();
        m_styling.StyleName = "sequence_translation_path";
        ms_lineMargin       = PreferencesManager.Get<int>("machine.Sequences.Translation Path Insertion");
        
        PreferencesManager.OnLoaded.DoEveryTime(() => { ms_lineMargin = PreferencesManager.Get<int>("machine.Sequences.Translation Path Insertion"); });
        
        PreferencesManager.OnChange.DoEveryTime(_ =>
                                                {
                                                    ms_lineMargin = PreferencesManager.Get<int>("machine.Sequences.Translation Path Insertion");
                                                });
    }

    /// <summary>
    /// Must run before any other member is used, since the mouse and render handlers read m_canvas
    /// and the loaded textures.
    /// </summary>
    public void Initialize(SequenceCanvas _canvas)
    {
        m_canvas = _canvas;
        SequenceExtensionManager.OnSequenceGizmoToggled.DoEveryTime(SequenceGizmoToggled);
        
        m_texAnchor = _canvas.LoadTexture(m_styling.AnchorTextureName);
        m_texLine   = _canvas.LoadTexture(m_styling.LineTextureName);

        _canvas.OnCanvasItemSelected.DoEveryTime(ItemSelected);
        _canvas.OnCanvasItemDeselected.DoEveryTime(ItemDeselected);
        _canvas.OnSelectionCleared.DoEveryTime(SelectionCleared);
    }

    /// <summary>
    /// Turning the translation path gizmo on rebuilds every path, because builds made while it was
    /// off returned early without data.
    /// </summary>
    private void SequenceGizmoToggled(int _key, bool _enabled)
    {
        if (_key == (int)eBuiltinCanvasGizmo.TranslationPath && _enabled)
            OnUpdate();
    }

    /// <summary>
    /// Only items that produce a path are tracked and subscribed to updates; others are ignored.
    /// </summary>
    private void ItemSelected(CanvasItem _item, bool _selected)
    {
        if (!_selected)
            return;
        
        if (BuildTranslationPath(_item))
        {
            m_items.Add(_item);
            _item.OnItemUpdated.DoEveryTime(ItemUpdated);
        }
    }

    /// <summary>
    /// Drops the item, its cached path and its update subscription; ItemUpdated and OnUpdate also
    /// call this to discard items that no longer build.
    /// </summary>
    private void ItemDeselected(CanvasItem _item, bool _selected)
    {
        m_items.Remove(_item);
        
        if (_item.Track != null)
            m_data.Remove(_item.Track);
        
        _item.OnItemUpdated.Remove(ItemUpdated);
    }

    private void SelectionCleared()
    {
        // Iterates a copy because ItemDeselected removes entries from m_items.
        foreach (CanvasItem item in m_items.ToList())
            ItemDeselected(item, false);
    }

    /// <summary>
    /// Rebuilds after any change to the item; an item whose path can no longer be built is dropped.
    /// </summary>
    private void ItemUpdated(CanvasItem _item)
    {
        if (!BuildTranslationPath(_item))
            ItemDeselected(_item, false);
    }

    /// <summary>
    /// Returns true when the item should stay tracked. When the gizmo is off it returns true
    /// without building anything; a null track, a sequence-owned track with a position curve, or a
    /// track chain with no position keys returns false.
    /// </summary>
    private bool BuildTranslationPath(CanvasItem _item)
    {
        if (!SequenceExtensionManager.IsGizmoEnabled((int)eBuiltinCanvasGizmo.TranslationPath))
            return true;
        
        m_canvas.RequireRenderEditor = true;
        
        if (_item.Track == null)
            return false;
        
        // We don't need to evaluate the parent track path if the parent track is a Sequence and it has
        // an animcurve on the position param
        if (_item.Track.Owner is GMSequence && _item.Track.adapter<GMTrackAdapter>().getParameterByName("position")?.adapter<GMParameterTrackAdapter>()?.getAnimCurve() != null)
            return false;
        
        TranslationPath primaryPath = null;
        
        // Removes the item's own cached entry first, so the lookup below can't return the stale
        // merged path for the starting track.
        m_data.Remove(_item.Track);
        
        GMBaseTrack  track    = _item.Track;
        float                sequenceLength = m_canvas.Sequence.length;
        bool                 isActiveTrack  = true;
        
        // Walks from the item's track up through parent tracks; the starting track's path becomes
        // the primary path and each ancestor's anchors are merged into it in time order.
        do
        {
            // A cached path on this track ends the walk: it is merged in as is, on the assumption
            // that it already covers that track.
            if (m_data.TryGetValue(track, out TranslationPath path))
            {
                primaryPath ??= new TranslationPath();
                primaryPath.Union(path);
                
                break;
            }

            // Position keyframes are read from the track's "position" parameter; a track without
            // that parameter yields null and is skipped.
            IReadOnlyList<IKeyframe> keys = track.adapter<GMTrackAdapter>().getParameterByName("position")?.adapter<GMTrackAdapter>().evalGetKeyframes();

            if (keys != null && keys.Count > 0)
            {
                path = new TranslationPath();
                
                foreach (IKeyframe key in keys)
                {
                    // Each key adds an anchor at its start and, when it spans time, another at its
                    // end; a key at 10 with length 5 gives anchors at 10 and 14, while length 1
                    // gives only 10.
                    path.Keyframes.Add(new TranslationKeyframe(key.Key, track));
                    
                    // A stretched key runs to the end of the sequence, so its end anchor sits at
                    // the sequence length.
                    float end = key.Stretch ? sequenceLength : key.Key + key.Length - 1;
                    
                    if (end != key.Key)
                        path.Keyframes.Add(new TranslationKeyframe(end, track));
                }

                // Stores this track's own path so later builds for items sharing this ancestor can
                // reuse it.
                m_data[track] = path;
                
                if (isActiveTrack)
                    primaryPath = path;
                else
                    if (primaryPath == null)
                        primaryPath = path;
                    else
                        primaryPath.Union(path);
            }
            
            // Move to the parent; only the first pass counts as the active track.
            track          = track.adapter<GMTrackAdapter>().parentTrack;
            isActiveTrack  = false;
        }
        while (track != null);

        // The merged path is evaluated into canvas positions and cached under the item's own
        // track, where the mouse and render code look it up.
        if (primaryPath != null && primaryPath.Keyframes.Count > 0)
        {
            EvaluateTranslationPath(primaryPath, _item);
            m_data[_item.Track] = primaryPath;

            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Fills each keyframe's Frame and the Interpolation samples between it and the next keyframe
    /// by evaluating the item's transforms at sequence times.
    /// </summary>
    private static void EvaluateTranslationPath(TranslationPath _path, CanvasItem _item)
    {
        if (_path.Keyframes == null || _path.Keyframes.Count == 0)
            return;
        
        // Appends a sample unless it sits at exactly the same position as the previous one; on a
        // tie, a keyframe sample replaces a non-keyframe one so anchors keep their flag.
        static void AddSampleToInterpolationPath(TranslationKeyframe _key, Frame _frame)
        {
            if (_key.Interpolation.Count == 0)
            {
                _key.Interpolation.Add(_frame);
                
                return;
            }

            Frame last = _key.Interpolation.Last();
            Vector2 diff = _frame.Vector - last.Vector;

            if (diff.X != 0f || diff.Y != 0f)
            {
                _key.Interpolation.Add(_frame);
                
                return;
            }

            // If the frame has the same position then we prefer to add the keyframe
            if (!last.Keyframe && _frame.Keyframe)
            {
                _key.Interpolation.RemoveAt(_key.Interpolation.Count - 1);
                _key.Interpolation.Add(_frame);
            }
        }
        
        // Evaluates the item at a sequence time: the point (0,0) transformed by the
        // global-to-child matrix gives the canvas position, and the global-to-local matrix is kept
        // for turning drag deltas into local offsets.
        Frame EvaluateAt(float _head, bool _isKeyframe)
        {
            Vector2 v;
            
            v.X = 0f;
            v.Y = 0f;
            
            Matrix4 m = _item.EvaluateGlobalToChild(_head);
            
            CanvasItem.Transform(m, ref v.X, ref v.Y);
            
            Matrix4 p = _item.EvaluateGlobalToLocal(_head);
            
            return new Frame(p, v, _head, _isKeyframe);
        }

        // Stores the frame as the keyframe's anchor and also records it as that keyframe's first
        // interpolation sample.
        Frame Eval(int _i, Frame _frame)
        {
            _path.Keyframes[_i].Frame = _frame;
            AddSampleToInterpolationPath(_path.Keyframes[_i], _frame);

            return _frame;
        }
        
        // The first anchor seeds the walk; each loop iteration then samples the span from the
        // previous anchor time up to the next one.
        float head = _path.Keyframes[0].Position;
        Frame frame = EvaluateAt(head, true);
        frame = Eval(0, frame);

        for (int i = 1; i < _path.Keyframes.Count; i++)
        {
            TranslationKeyframe previousSegment      = _path.Keyframes[i - 1];
            float          currentSegmentPosition = _path.Keyframes[i].Position;
            
            // The next anchor is evaluated first so the pixel distance between the two anchors
            // decides how many samples the span needs.
            Frame prev = EvaluateAt(currentSegmentPosition, true);
            Vector2 diff = prev.Vector - frame.Vector;
            
            // If this and the prev anchor are on the same pixel, skip the creation of path
            // interpolation parts (but ensure that the last keyframe is the correct one)
            if (((int)diff.X != 0 || (int)diff.Y != 0))
            {
                // Sample count is the canvas distance divided by LINE_SEGMENT_LENGTH, but at least
                // MIN_SEGMENT_COUNT; 512 units over times 0 to 40 gives max(8, 4) = 8 samples, so
                // increment 5 and samples at 5, 10, up to 40.
                float count = Math.Max(MIN_SEGMENT_COUNT, diff.LengthFast / LINE_SEGMENT_LENGTH);
                float increment = count > 0f ? (currentSegmentPosition - head) / count : 0f;

                if (increment > 0f)
                {
                    float t = head + increment;

                    // These samples belong to the previous keyframe, so its Interpolation list
                    // traces the curve from its anchor to the next one.
                    while (t <= currentSegmentPosition)
                    {
                        AddSampleToInterpolationPath(previousSegment, EvaluateAt(t, false));
                        t += increment;
                    }
                }
            }
            
            // The anchor is evaluated even when the span is skipped, so every keyframe gets a
            // Frame.
            Eval(i, prev);
            
            head  = currentSegmentPosition;
            frame = prev;
        }
        
        // will only add a key at the very end if needed
        int lastInterIndex = _path.Keyframes.Count - 1;
        
        if (head != _path.Keyframes[lastInterIndex].Position)
            Eval(lastInterIndex, EvaluateAt(_path.Keyframes[lastInterIndex].Position, true));
    }
    
    /// <summary>
    /// Rebuilds every tracked item's path from scratch; skipped during playback, with nothing
    /// tracked, with the gizmo off, or while this plugin writes keys.
    /// </summary>
    public void OnUpdate()
    {
        if (m_ignore)
            return;
        
        if (m_canvas.IsSequencePlaying || m_items.Count == 0)
            return;
        
        if (!SequenceExtensionManager.IsGizmoEnabled((int)eBuiltinCanvasGizmo.TranslationPath))
            return;
        
        // Every time we run this we re-build the translation hierarchy just in case something
        // was changed up stream. We then delete the data that we couldn't rebuild (it's likely that
        // the track/object was deleted)
        m_data.Clear();

        // Failed items are collected and removed after the loop, because ItemDeselected changes
        // m_items while it is being enumerated.
        IList<CanvasItem> itemsToDelete = null;

        foreach (CanvasItem item in m_items)
        {
            if (BuildTranslationPath(item))
                continue;
            
            itemsToDelete ??= new List<CanvasItem>(4);
            itemsToDelete.Add(item);
        }
        
        if (itemsToDelete != null)
            foreach (CanvasItem item in itemsToDelete)
                ItemDeselected(item, false);
    }

    /// <summary>
    /// Aborts an in-progress drag or insert: if values were written, the action is closed, undone
    /// and its redo entry discarded so nothing of it remains; otherwise the action is just
    /// cancelled.
    /// </summary>
    public void CancelAction()
    {
        if (m_undoId == Guid.Empty)
            return;
        
        if (m_hasChanged)
        {
            UndoManager.EndUndoableAction(m_undoId);
            UndoManager.UndoLastAction();
            UndoManager.DiscardLastRedoAction();
        }
        else
            UndoManager.CancelUndoableAction(m_undoId);
        
        m_undoId = Guid.Empty;
    }

    /// <summary>
    /// Returns true when an undoable action was opened, meaning the click starts an insert or a
    /// drag that this plugin now owns.
    /// </summary>
    public bool OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        // Without the multi-select hotkey, a new click starts a fresh selection of anchors.
        if (m_selectedAnchors != null && !Hotkey.IsPressed("Select Multiple"))
            m_selectedAnchors = new List<TranslationKeyframe>(4);
        
        // Any action still open from an earlier click is cancelled before a new one starts.
        if (m_undoId != Guid.Empty)
        {
            UndoManager.CancelUndoableAction(m_undoId);
            m_undoId = Guid.Empty;
        }
        
        m_hasChanged = false;

        if (InsertItem != null)
        {
            // We are inserting an anchor! The following data contains the world points
            // where we want to insert. We'll now go ahead and inform components to insert these keyframes
            if (m_data.TryGetValue(InsertItem.Track, out TranslationPath path))
            {
                // The undo action covers the position parameter when the track has one, otherwise
                // the track itself.
                m_undoId = UndoManager.StartUndoableAction("Insert anchor", (InsertItem.Track.adapter<GMTrackAdapter>().getParameterByName("position") as object) ?? InsertItem.Track);

                float sequenceLength = m_canvas.Sequence.length;
                
                // Reads the current base-free position at the insert time and writes it back as a
                // key, which adds an anchor without moving the path.
                float x = InsertItem.Track.adapter<GMTrackAdapter>().getParameterWithoutBaseValue<float>("position", 0, m_insertTime, sequenceLength);
                float y = InsertItem.Track.adapter<GMTrackAdapter>().getParameterWithoutBaseValue<float>("position", 1, m_insertTime, sequenceLength);
                
                // Blocks OnUpdate during the two writes, so the path is rebuilt once afterwards
                // with both components in place.
                m_ignore = true;
                
                InsertItem.Track.adapter<GMTrackAdapter>().setParameter("position", m_insertTime, 0, x);
                InsertItem.Track.adapter<GMTrackAdapter>().setParameter("position", m_insertTime, 1, y);
                
                m_ignore      = false;
                m_hasChanged = true;
                
                OnUpdate();
                
                // OnUpdate will build the path again - so grab the new one
                if (m_data.TryGetValue(InsertItem.Track, out path))
                {
                    // After the rebuild the new key is expected right after the hovered segment's
                    // start, so it is selected at once and the same drag can move it.
                    TranslationKeyframe anchor = path.Keyframes[m_insertSegment + 1];
                    m_selectedAnchors ??= new List<TranslationKeyframe>(4);
                    m_selectedAnchors.Add(anchor);
                    CurrentCursor = m_styling.Cursor;
                    m_canvas.RefreshCursor();
                }
            }
        }
        else
            if (m_hoverAnchor != null)
            {
                m_selectedAnchors ??= new List<TranslationKeyframe>(4);
                m_selectedAnchors.Add(m_hoverAnchor);

                // A drag on an existing anchor records the position parameter, or the track, of
                // every selected anchor in one undo action.
                if (m_selectedAnchors != null && m_selectedAnchors.Count > 0)
                    m_undoId = UndoManager.StartUndoableAction("Move anchor", m_selectedAnchors.Select(a => a.Track.adapter<GMTrackAdapter>().getParameterByName("position") as object ?? a.Track));
            }
        
        return m_undoId != Guid.Empty;
    }

    /// <summary>
    /// Sets the hover state used by OnMouseDown: an anchor under the mouse wins over a segment;
    /// otherwise the closest segment within the margin becomes the insertion target. Returns true
    /// when either is found.
    /// </summary>
    public bool OnMouseOver(float _mousex, float _mousey)
    {
        if (!m_canvas.IsGizmoEnabled(eBuiltinCanvasGizmo.TranslationPath))
            return false;
        
        m_hoverAnchor = null;
        InsertItem = null;
        
        // Dividing by the clip scale keeps the hit box the same size on screen as the anchor drawn
        // at constant screen size.
        point anchorSize = m_styling.AnchorSize / m_canvas.Layout.ClipScale;

        // Change the default cursor, add keyframe cursor if we are over an anchor, overwrite with the
        // insert anchor if hovering over a line segment
        foreach (CanvasItem item in m_items)
        {
            if (!m_data.TryGetValue(item.Track, out TranslationPath path))
                continue;
            
            if (path.Keyframes.Count < 2)
                continue;
            
            foreach (TranslationKeyframe key in path.Keyframes)
            {
                if (key.Frame == null)
                    continue;

                // Only the item's own anchors can be picked; anchors merged in from parent tracks
                // are drawn but not selectable.
                if (key.Track != item.Track)
                    continue;
                
                rect r = new rect(new point(key.Frame.Vector.X, key.Frame.Vector.Y) - anchorSize * 0.5f, anchorSize);
                
                // ReSharper disable once InvertIf
                if (r.Contains(_mousex, _mousey))
                {
                    m_hoverAnchor = key;
                    CurrentCursor = m_styling.Cursor;

                    return true;
                }
            }
        }
        
        // The distance from the mouse of the closest line segment
        float      maxDist         = ms_lineMargin / m_canvas.Layout.ClipScale;
        ipoint     mouse           = new ipoint(_mousex, _mousey);
        // maxDist starts at the insertion margin and shrinks to each closer hit, so later segments
        // win only when they are nearer.
        m_insertSegment            = -1;

        // Tests one segment: the mouse must project within the segment (ratio 0 to 1) and be
        // closer than the best distance so far. On a hit the insert time is interpolated from the
        // two frames' times and snapped.
        Func<CanvasItem, Frame, Frame, int, bool> testLine = (item, first, second, i) =>
        {
            iline segment = new iline(new ipoint(first.Vector.X, first.Vector.Y), new ipoint(second.Vector.X, second.Vector.Y));
            float distance = Math.Abs(segment.PointDistance(mouse, out float ratio));

            // ReSharper disable once InvertIf
            if (ratio >= 0f && ratio <= 1f && distance < maxDist)
            {
                bool snapped = false;
                
                float time = first.Position + (second.Position - first.Position) * ratio;
                time = SequenceUtils.SnapToKey(time, 0.5f, ref snapped);
                
                maxDist          = distance;
                InsertItem       = item;
                m_insertTime     = time;
                // The preview position is recomputed from the snapped time; with frame times 10
                // and 20, a snap to 13 gives percentage 0.3, so the preview sits 30% along the
                // segment.
                float percentage = (m_insertTime - first.Position) / (second.Position - first.Position);

                m_insertPos = new point(first.Vector.X + (second.Vector.X - first.Vector.X) * percentage,
                                        first.Vector.Y + (second.Vector.Y - first.Vector.Y) * percentage);
                
                return true;
            }

            return false;
        };
        
        bool bail = false;
        
        foreach (CanvasItem item in m_items)
        {
            if (!m_data.TryGetValue(item.Track, out TranslationPath path))
                continue;
            
            if (path.Keyframes.Count < 2)
                continue;
            
            // The following collects information about the anchors and their interpolated parts
            // and computes if we are near either of them. Changing the cursor if this is the
            // close. The closest anchor is recorded for the mouse click event too.
            bool intersect = false;
            
            // Per keyframe, the segment back to the previous anchor is tested when that anchor had
            // no sampled segments, then this keyframe's own sample chain.
            for (int i = 0; i < path.Keyframes.Count; i++)
            {
                TranslationKeyframe key = path.Keyframes[i];
                
                // Set when the previous keyframe had at most one sample, so the straight line
                // between the two anchors stands in for its missing curve.
                if (intersect)
                {
                    bool insert = testLine(item, path.Keyframes[i - 1].Frame, key.Frame, i - 1);
                    
                    // ReSharper disable once InvertIf
                    if (insert)
                    {
                        m_insertSegment = i - 1;
                        
                        // A time equal to the segment's start anchor adds no new anchor, so the
                        // index is moved back by one to keep index plus one pointing at the
                        // existing anchor.
                        if (m_insertTime == path.Keyframes[i - 1].Frame.Position)
                            m_insertSegment--;
                        
                        if (maxDist <= CURSOR_CLOSE_ENOUGH_TO_LINE_TO_BAIL)
                        {
                            bail = true;
                            break;
                        }
                    }
                }

                int j;
                
                // Walks consecutive sample pairs; j ends at 0 only when the list holds at most one
                // sample.
                for (j = 0; j < key.Interpolation.Count - 1; j++)
                {
                    Frame f1 = key.Interpolation[j];
                    Frame f2 = key.Interpolation[j + 1];

                    // ReSharper disable once InvertIf
                    if (testLine(item, f1, f2, i))
                    {
                        m_insertSegment = i;
                        
                        if (m_insertTime == key.Interpolation[0].Position)
                            m_insertSegment--;
                        
                        bail = maxDist <= CURSOR_CLOSE_ENOUGH_TO_LINE_TO_BAIL;
                        break;
                    }
                }
                
                if (bail)
                    break;
                
                // Records whether this keyframe had no sampled segments, for the anchor-to-anchor
                // test on the next iteration.
                intersect = j == 0;
            }
            
            if (bail)
                break;
        }

        if (InsertItem != null)
        {
            CurrentCursor = m_styling.AddCursor;
            
            return true;
        }

        return false;
    }

    /// <summary>
    /// Moves every selected anchor by the mouse delta and rebuilds after each one, so later anchors
    /// use freshly evaluated frames.
    /// </summary>
    public void OnMouseMove(float _mousex, float _mousey, float _deltax, float _deltay)
    {
        if (m_selectedAnchors == null)
            return;
        
        if (_deltax == 0f && _deltay == 0f)
            return;
        
        float sequenceLength = m_canvas.Sequence.length;
        
        foreach (TranslationKeyframe key in m_selectedAnchors)
        {
            float x = key.Track.adapter<GMTrackAdapter>().getParameterWithoutBaseValue<float>("position", 0, key.Position, sequenceLength);
            float y = key.Track.adapter<GMTrackAdapter>().getParameterWithoutBaseValue<float>("position", 1, key.Position, sequenceLength);

            float dx = _deltax;
            float dy = _deltay;
            
            // Zeroing the translation part leaves only the rotation and scale of the
            // global-to-local matrix, turning the canvas delta into an offset in the track's local
            // position space.
            Matrix4 matrix = key.Frame.Matrix;
            matrix.M41 = 0f;
            matrix.M42 = 0f;
            CanvasItem.Transform(matrix, ref dx, ref dy);

            // The new value is the current base-free value plus the local delta, written as a key
            // at the anchor's own time.
            m_ignore = true;
            key.Track.adapter<GMTrackAdapter>().setParameter("position", key.Position, 0, x + dx);
            key.Track.adapter<GMTrackAdapter>().setParameter("position", key.Position, 1, y + dy);
            m_ignore = false;
            
            // record that the action has actually changed, so that it can be undone properly
            m_hasChanged = true;
            
            OnUpdate();
        }
    }

    /// <summary>
    /// The local position value of the dragged anchor, only when exactly one is selected; null
    /// otherwise.
    /// </summary>
    public point SelectedPosition
    {
        get
        {
            if (m_selectedAnchors == null || m_selectedAnchors.Count != 1)
                return null;

            TranslationKeyframe keyframe = m_selectedAnchors[0];
            
            float sequenceLength = m_canvas.Sequence.length;
            
            float x = keyframe.Track.adapter<GMTrackAdapter>().getParameterWithoutBaseValue<float>("position", 0, keyframe.Position, sequenceLength);
            float y = keyframe.Track.adapter<GMTrackAdapter>().getParameterWithoutBaseValue<float>("position", 1, keyframe.Position, sequenceLength);

            return new point(x, y);
        }
    }

    /// <summary>
    /// Ends the gesture: a changed action is committed, an unchanged one cancelled, and the anchor
    /// selection cleared.
    /// </summary>
    public void OnMouseUp(float _mousex, float _mousey)
    {
        if (m_undoId != Guid.Empty)
        {
            if (m_hasChanged)
                UndoManager.EndUndoableAction(m_undoId);
            else
                UndoManager.CancelUndoableAction(m_undoId);

            m_undoId          = Guid.Empty;
            m_selectedAnchors = null;
        }
    }
    
    /// <summary>
    /// Positions are multiplied by the clip scale and the pushed matrix scales by its inverse, so
    /// locations match the canvas while line thickness and anchor sizes stay the same on screen.
    /// </summary>
    public void OnRender(TimeSpan _deltatime)
    {
        if (m_canvas.IsSequencePlaying || m_items.Count == 0)
            return;
        
        if (!m_canvas.IsGizmoEnabled(eBuiltinCanvasGizmo.TranslationPath))
            return;

        // When zooming out we want to push a matrix to bring us back to a 1:1 scale
        if (m_canvas.Layout.ClipScale != 1f)
            Scene.PushMatrix(Matrix4.CreateScale(1f / m_canvas.Layout.ClipScale, 1f / m_canvas.Layout.ClipScale, 1f));
        
        // Allocation sized such that potentially the sequence has a path of >64 control points
        m_spline  = m_spline  ?? new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, m_items.Count * 3 * 64, "Translation Path");
        m_anchors = m_anchors ?? new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, m_items.Count * 3 * 6, "Translation Path Anchor");
        
        // Each item's cached path is drawn as dashes, then its anchors; paths with fewer than two
        // anchors are skipped, as in the hit tests.
        foreach (CanvasItem item in m_items)
        {
            if (!m_data.TryGetValue(item.Track, out TranslationPath path))
                continue;
            
            if (path.Keyframes.Count < 2)
                continue;

            if (path.DashedLine == null)
                path.DashedLine = CreateDashedLine(path, m_styling.DashLength);
            
            // The dash list holds start/end pairs, so it is read two points at a time.
            for (int i = 0; i < path.DashedLine.Count - 1; i+= 2)
            {
                Vector2 p2, p1;

                p1.X = path.DashedLine[i].X * m_canvas.Layout.ClipScale;
                p1.Y = path.DashedLine[i].Y * m_canvas.Layout.ClipScale;
                
                p2.X = path.DashedLine[i + 1].X * m_canvas.Layout.ClipScale;
                p2.Y = path.DashedLine[i + 1].Y * m_canvas.Layout.ClipScale;
                
                Scene.DrawPolyLineTextured(new [] { p1, p2 }, m_styling.DashThickness, m_styling.PathColor, new rect(0f, 0f, m_texLine.width, m_texLine.height),
                                           m_texLine, m_spline);
            }

            foreach (TranslationKeyframe key in path.Keyframes)
            {
                if (key.Frame == null)
                    continue;

                point p;
                Colour c;
                

                // The item's own anchors and anchors merged in from parent tracks use separate
                // sizes and colours.
                if (key.Track == item.Track)
                {
                    p = m_styling.AnchorSize;
                    c = m_styling.AnchorColor;
                }
                else
                {
                    p = m_styling.ParentAnchorSize;
                    c = m_styling.ParentAnchorColor;
                }
                
                rect r = new rect(new point(key.Frame.Vector.X * m_canvas.Layout.ClipScale, key.Frame.Vector.Y * m_canvas.Layout.ClipScale) - p * 0.5f, p);
                
                Scene.AddTexturedQuadRegion(m_anchors, m_texAnchor, r, new rect(0f, 0f, m_texAnchor.width, m_texAnchor.height), c);
            }
        }
        
        // The insertion preview is drawn at the snapped point found by OnMouseOver.
        if (InsertItem != null)
        {
            point anchor = m_styling.AnchorPreviewSize;
            rect r = new rect(new point(m_insertPos.x * m_canvas.Layout.ClipScale, m_insertPos.y * m_canvas.Layout.ClipScale) - anchor * 0.5f, anchor);

            Scene.DrawTexturedQuadRegion(m_texAnchor, r, new rect(0f, 0f, m_texAnchor.width, m_texAnchor.height), m_styling.AnchorPreviewColor);
        }
        
        // Flushes both batches, then resets them so the next frame starts empty.
        m_spline.End(false);
        m_anchors.End(false);
        m_spline.Reset();
        m_anchors.Reset();

        // Restore the matrix
        if (m_canvas.Layout.ClipScale != 1f)
            Scene.PopMatrix();
    }

    public bool ConsumeKeyboardShortcut(string _input)
    {
        return false;
    }

    public bool ShowContextMenu()
    {
        return false;
    }

    public bool OnDoubleClick()
    {
        return false;
    }

    /// <summary>
    /// Undoes the subscriptions made in Initialize, ItemSelected and the gizmo hook, and frees the
    /// vertex builders. The shared path cache is cleared as well.
    /// </summary>
    public void Dispose()
    {
        SequenceExtensionManager.OnSequenceGizmoToggled.Remove(SequenceGizmoToggled);
        m_spline?.Free();
        m_anchors?.Free();
        m_data.Clear();
        m_canvas.OnCanvasItemSelected.Remove(ItemSelected);
        m_canvas.OnCanvasItemDeselected.Remove(ItemDeselected);
        m_canvas.OnSelectionCleared.Remove(SelectionCleared);
        
        foreach (CanvasItem item in m_items)
            item.OnItemUpdated.Remove(ItemUpdated);
    }
    
    /// <summary>
    /// Turns a path's interpolation samples into a flat list of dash start/end points, carrying
    /// dash and gap progress across sample boundaries so the pattern runs continuously.
    /// </summary>
    private static IList<Vector2> CreateDashedLine(TranslationPath _path, int _dashLength)
    {
        IList<Vector2> dashedLine = new List<Vector2>(16 * _path.Keyframes.Count); // 16 random guess
        
        // How long are the remainder of the dashes
        float dashLeftOver = _dashLength;
        // d is the distance along the current edge where the next dash starts; dashLeftOver is how
        // much of the current dash is still to be drawn.
        bool  finishOne = false;
        float d         = 0f;
        Frame first     = null;

        foreach (TranslationKeyframe inter in _path.Keyframes)
            foreach (Frame second in inter.Interpolation)
            {
                if (first == null)
                {
                    first = second;
                    continue;
                }
                
                Vector2 p1      = first.Vector;
                Vector2 p2      = second.Vector;
                Vector2 dir     = (p2 - p1).NormalizedFast();
                float  maxLen  = (p2 - p1).LengthFast;

                // With dash length 10 on an edge of length 25: dashes at 0–10 and 20–25, the
                // second cut short, leaving 5 of it for the next edge, which then starts its first
                // dash at 0.
                while (d < maxLen)
                {
                    float next = dashLeftOver;
                    
                    // If we stretched beyond the edge, just make it so that it ends exactly on the edge
                    // and we'll call finishOne := true and keep going around the loop until we find
                    // the next edge to end on
                    if (d + next > maxLen)
                    {
                        next         = maxLen - d;
                        finishOne = true;
                    }
                    
                    Vector2 start = p1 + dir * d;
                    Vector2 end   = start + dir * next;

                    dashedLine.Add(start);
                    dashedLine.Add(end);

                    // Skips past the dash and a gap of the same length; an unfinished dash keeps
                    // its remainder in dashLeftOver.
                    d             += next + _dashLength;
                    dashLeftOver  -= next;
                    
                    if (dashLeftOver <= 0f)
                        dashLeftOver = _dashLength;
                }

                // When we finish off the current edge, we'll keep the 'd' the same, so that we continue
                // the dash where it left off. When we start at another edge, reset it to zero
                if (!finishOne)
                    d -= maxLen;
                else
                    d = 0f;
                
                finishOne = false;
                first     = second;
            }

        return dashedLine;
    }
}

/// <summary>
/// A time-ordered set of anchors for one track, or merged from a track and its parents, plus the
/// dash points built lazily from it for drawing.
/// </summary>
internal class TranslationPath
{
    public IList<Vector2>              DashedLine;
    public IList<TranslationKeyframe>  Keyframes = new List<TranslationKeyframe>(16);

    /// <summary>
    /// Appends copies of the other path's anchors and re-sorts by time; the copies keep only time
    /// and track, so frames must be evaluated again.
    /// </summary>
    public void Union(TranslationPath path)
    {
        if (path.Keyframes == null || path.Keyframes.Count == 0)
            return;
        
        foreach (TranslationKeyframe key in path.Keyframes)
        {
            TranslationKeyframe anchor = new TranslationKeyframe(key);
            Keyframes.Add(anchor);
        }
        
        Keyframes = Keyframes.OrderBy(_arg => _arg.Position).ToList();
    }
}

/// <summary>
/// An anchor at a sequence time on a given track, with its evaluated frame and the samples leading
/// to the next anchor.
/// </summary>
internal class TranslationKeyframe
{
    public readonly float        Position;
    public readonly GMBaseTrack  Track;
    
    /// <summary>
    /// Filled by EvaluateTranslationPath with the anchor's own frame followed by samples up to the
    /// next anchor, consecutive duplicate positions removed.
    /// </summary>
    public readonly IList<Frame> Interpolation = new List<Frame>(32); // 32 random guess
    public Frame                 Frame;

    public TranslationKeyframe(float _position, GMBaseTrack _track)
    {
        Position = _position;
        Track    = _track;
    }

    public TranslationKeyframe(TranslationKeyframe copy)
    {
        Position = copy.Position;
        Track    = copy.Track;
    }
}

/// <summary>
/// One evaluated sample: canvas position, global-to-local matrix, sequence time, and whether it
/// came from an anchor.
/// </summary>
internal class Frame
{
    public readonly Vector2  Vector;
    public readonly Matrix4  Matrix;
    public readonly float    Position;
    public readonly bool     Keyframe;

    public Frame(Matrix4 m, Vector2 v, float pos, bool keyframe)
    {
        Matrix   = m;
        Vector   = v;
        Position = pos;
        Keyframe = keyframe;
    }
}
