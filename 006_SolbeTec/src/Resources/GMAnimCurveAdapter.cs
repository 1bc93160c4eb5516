using System.Collections.Generic;
using System.Linq;
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Resources
{
    /// <summary>Adapter for the GMAnimCurveResource</summary>
    public class GMAnimCurveAdapter : IDEResourceAdapter
    {
        private GMAnimCurve mAnimCurve;
        private Curve m_curve;

        // For bulk operations, we have other means of detecting change. This prevents double-updates from being sent. 
        private bool m_dontThrowGlobalEvent;

		/// <summary>Horizontal grid spacing in pixels</summary>
		private static GUIMeasurement m_gridSpacingX = new GUIMeasurement( 52.0f, eGUIMeasurementMode.PIXELS );
		/// <summary>Vertical grid spacing in pixels</summary>
		private static GUIMeasurement m_gridSpacingY = new GUIMeasurement( 22.0f, eGUIMeasurementMode.PIXELS );

		/// <summary>Colours used when drawing the graph.</summary>
		public class RenderStyle
		{
			public RenderStyle( string _styleName )
			{
				StyleManager.Set( this, _styleName );
			}

			[CSS( "graph_bg_colour" )]
			public Colour GraphBGColour { get; set; } = new Colour( 0xff2e2e2e );

			[CSS( "graph_line_colour" )]
			public Colour GraphGridLineColour { get; set; } = new Colour( 0xff232323 );

			[CSS( "axis_colour" )]
			public Colour AxisColour { get; set; } = new Colour( 0xff727272 );
		}

        /// <summary>
        /// Number of iterations to use when computing the curve for this channel
        /// </summary>
        public int curveIterations { get; set; } = 16;

		public WeakEventStruct<Action> OnCurvePointsComputed = new WeakEventStruct<Action>();

		public GMAnimCurveAdapter( ResourceBase _res )
			: base( _res )
        {
            mAnimCurve = _res as GMAnimCurve;
            mAnimCurve.StartWatchingForChange(AnimCurve_OnChanged);
        }

        void AnimCurve_OnChanged(object _sender, string _propertyName)
        {
            switch (_propertyName)
            {
                // Changing the function or type throws a change and causes channel sub-changed events.
                case "graphType":
                case "function":
                    {
                        foreach (var chan in mAnimCurve.channels)
                        {
                            chan.adapter<GMAnimCurveChannelAdapter>().SetDirty();
                        }
                        if (mAnimCurve.function == eAnimCurveType.AT_BEZIER)
                        {
                            ConvertToBezier();
                        }
                        AnimCurveHelper.OnAnyAnimCurveChanged.Throw();
                    }
                    break;
                case "channels":
                    {
                        AnimCurveHelper.OnAnyAnimCurveChanged.Throw();
                    }
                    break;
                case "points":
                case "controlPoints":
                    {
                        // Ctrl param change events are not aggregated with other changes, we need to know precisely if a points event has been sent
                        GMAnimCurveChannel chan = _sender as GMAnimCurveChannel;
                        if (chan != null)
                        {
                            chan.adapter<GMAnimCurveChannelAdapter>().SetDirty();
                        }
                        AnimCurveHelper.OnAnyAnimCurveChanged.Throw();
                    }
                    break;
            }
            if (_sender is ResourceList<CurvePoint>)
            {
                // Ensure Undo/Redo gets a change event, and also ensure we're checking from the RL to the channel object, not the curve object
                var chan = ((ResourceList<CurvePoint>)_sender).Owner as GMAnimCurveChannel;
                if (chan != null)
                {
                    chan.adapter<GMAnimCurveChannelAdapter>().SetDirty();
                }
                AnimCurveHelper.OnAnyAnimCurveChanged.Throw();
            }
        }

        // Functions for manipulating the channels

        public GMAnimCurveChannel AddNewChannel()
        {
            GMAnimCurveChannel chan = new GMAnimCurveChannel();
            int chanCount = mAnimCurve.channels.Count;
            chan.name = MakeChannelName(mAnimCurve);
            chan.colour = GetDefaultChannelColour(chanCount);
            // Every new channel starts flat at zero with one point at each end; the x range is
            // always 0..1 and these end points pin it.
            ResourceList<CurvePoint> newPoints = new ResourceList<CurvePoint>() { new CurvePoint(0f, 0f, -0.1f), new CurvePoint(1f, 0f, -0.1f) };
            // The channel's points are assigned before it joins the curve, so adding it inside the
            // undo action is the first change the curve sees for it.
            chan.points = newPoints;    // Must be set before addition, or internal change counters will be confused
            UndoManager.DoUndoableAction("Add Channel", mAnimCurve, () =>
            {
                mAnimCurve.AddChannel(chan);
            });
            return chan;
        }

        private uint GetDefaultChannelColour(int _index)
        {
            uint[] colours = mAnimCurve.DefaultChannelColours;
            if (colours != null && colours.Any())
            {
                // Colours wrap around by index; for example, with 4 shades, channel 5 takes shade
                // 1.
                int colIdx = _index % colours.Length; // for when the number of channels exceeds the number of shades in the range
                return colours[colIdx];
            }
            else
            {
                return Colour.LightBlue.Value;
            }
        }
        private static string MakeChannelName(GMAnimCurve _animCurve)
        {
            int idx = 0;
            string baseName = Language.GetString("AnimCurve_DefaultChannelName");
            string candName;
            // Numbering starts at 1 and goes up until a name matches no existing channel; the
            // format string from the language table receives the counter.
            do
            {
                candName = string.Format(baseName, ++idx);
            } while (!ValidateChannelName(_animCurve, candName));
            return candName;
        }
        public static string MakeUniqueChannelName(GMAnimCurve _animCurve, string _baseName)
        {
            if (ValidateChannelName(_animCurve, _baseName))
            {
                return _baseName;
            }
            string candName = _baseName;
            int idx = 0;
            do
            {
                candName = ResourceBase.GetCandidateRenamedName(_baseName, ++idx);
            } while (!ValidateChannelName(_animCurve, candName));
            return candName;
        }
        public static bool ValidateChannelName(GMAnimCurve _animCurve, string _name)
        {
            // Empty names are rejected, as are exact, case-sensitive duplicates of an existing
            // channel name.
            if (string.IsNullOrEmpty(_name))
            {
                return false;
            }
            if (_animCurve.channels != null && _animCurve.channels.Any(_ch => _ch.name == _name))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether a channel exists at the given index
        /// </summary>
        /// <param name="_channelIdx">Channel index</param>
        public bool hasChannel(int _channelIdx)
        {
            return _channelIdx >= 0 && mAnimCurve.channels != null && mAnimCurve.channels.Count > _channelIdx && mAnimCurve.channels[_channelIdx] != null;
        }

        /// <summary>
        /// Return a channel, if index is invalid return null
        /// </summary>
        public GMAnimCurveChannel getChannel(int _channelIdx)
        {
            if (_channelIdx >= 0 && mAnimCurve.channels != null && mAnimCurve.channels.Count > _channelIdx)
            {
                return mAnimCurve.channels[_channelIdx];
            }
            return null;
        }

        public List<point> getChannelPoints(int _channel)
        {
            // An out-of-range channel gives an empty list rather than null, so callers can iterate
            // it directly.
            if (_channel < 0 || _channel >= mAnimCurve.channels.Count)
            {
                return new List<point>();
            }
            return mAnimCurve.channels[_channel].adapter<GMAnimCurveChannelAdapter>().CurvePoints;
        }

        /// <summary>
        /// Update a channel point by index. Rolled into a func to make undo actions easy
        /// </summary>
        public void UpdateChannelPoint(int _channelIndex, int _ptIndex, float _px, float _py)
        {
            // The field is read again from Resource before use, because this method runs as a
            // replayed undo action.
            mAnimCurve = Resource as GMAnimCurve;
            GMAnimCurveChannel curveSelectedChannel = getChannel(_channelIndex);
            if (curveSelectedChannel == null)
            {
                return;
            }
            if (_ptIndex < 0 || _ptIndex >= curveSelectedChannel.points.Count)
            {
                return;
            }

            // End points are locked in x: point 0 may only sit at 0 and the last point only at 1.
            // Interior points are clamped between their neighbours, so x order is kept and points
            // never cross.
            float minX = 0f;
            float maxX = 1f;
            if (_ptIndex == 0)
            {
                maxX = 0f;
            }
            else if (_ptIndex == curveSelectedChannel.points.Count - 1)
            {
                minX = 1f;
            }
            else
            {
                minX = curveSelectedChannel.points[_ptIndex - 1].x;
                maxX = curveSelectedChannel.points[_ptIndex + 1].x;
            }
            _px = MathHelper.Clamp(_px, minX, maxX);
            var pts = curveSelectedChannel.points;
            Point pt = pts[_ptIndex];
            // Nothing is written when the clamped position equals the current one, so a drag held
            // against a limit raises no change event and no undo entry.
            if (_px != pt.x || _py != pt.y)
            {
                CurvePoint newPoint = new CurvePoint(pts[_ptIndex], _px, _py);
                pts[_ptIndex] = newPoint;
                ApplyTangentConstraints(_ptIndex, _channelIndex);
                // Assigning the same list back raises the change that dirties the channel adapter
                // and refreshes the computed curve points.
                curveSelectedChannel.points = pts;
            }
        }

        /// <summary>
        /// Alter channel curve
        /// </summary>
        /// <param name="_pointX">Key</param>
        /// <param name="_pointY">Value</param>
        /// <param name="_channel">Channel index</param>
        public void setOrUpdateChannelPoint(float _pointX, float _pointY, int _channel)
        {
            GMAnimCurveChannel chan = getChannel(_channel);
            if (chan == null)
            {
                return;
            }
            _pointX = MathHelper.Clamp(_pointX, 0f, 1f);
            var chanAd = chan.adapter<GMAnimCurveChannelAdapter>();
			chanAd.GetGraphValue(_pointX, out int idx, out float rx);

            // No edit when the lookup gives no segment; idx must have a right-hand neighbour
            // because both idx and idx + 1 are read below.
            if (idx < 0 || idx >= chan.points.Count - 1)
            {
                return;
            }
            float distP0 = Math.Abs(_pointX - chan.points[idx].x);
            float distP1 = Math.Abs(chan.points[idx + 1].x - _pointX);
            float dist = Math.Min(distP0, distP1);

            // Do undo action if required
            UndoAction currentUndoAction = UndoManager.CurrentAction;
            ResourceList<CurvePoint> originalCurvePoints = null;
            if (currentUndoAction != null)
            {
                // Copies are taken before and after the edit, so undo and redo restore whole point
                // lists instead of depending on the live objects that this edit changes.
                originalCurvePoints = chan.points.Select(_pt => new CurvePoint(_pt)).ToResourceList();
            }

			// units are 0..1 floats, so this is close enough, and we don't need to account for DPI
			if ( dist > 0.001f ) 
				idx = chanAd.InsertCurvePoint( _pointX, false );
			else 
				idx = ( dist == distP0 ) ? idx : ( idx + 1 );
            chan.points[idx].y = _pointY;
            chan.points = chan.points;  // Tell curve that we changed it!

            if (currentUndoAction != null)
            {
                var newCurvePoints = chan.points.Select(_pt => new CurvePoint(_pt)).ToResourceList();
                // Use closures here to keep everything in scope.
                currentUndoAction.OnUndoActionComplete.DoEveryTime(
                    () =>
                    {
                        // Every time the undo action completes is indeterminate, it can happen repeatedly, so check that the resource is currently switched over. If it is not, the undo action has completed, but changes are disabled. 
                        if (chan.State == ResourceState.Dirty)
                        {
                            chan.points = originalCurvePoints;
                        }
                    }
                    );
                currentUndoAction.OnRedoActionComplete.DoEveryTime(
                    () =>
                    {
                        if (chan.State == ResourceState.Dirty)
                        {
                            chan.points = newCurvePoints;
                        }
                    }
                    );
            }
        }

        public float GetNextPrevPoint(float _pointX, bool _bNext)
        {
            float ret = _bNext ? 1f : 0f;
            foreach (GMAnimCurveChannel chan in mAnimCurve.channels)
            {
                var chanAd = chan.adapter<GMAnimCurveChannelAdapter>();
                float retX = chanAd.GetNextPrevPoint(_pointX, _bNext);
                // The result starts at the range end (1 for next, 0 for previous) and keeps the
                // nearest candidate over all channels; with no channels it stays at that end.
                float comp = _bNext ? Math.Min(retX, ret) : Math.Max(retX, ret);
                ret = comp;
            }
            return ret;
        }

        public List<CurvePoint> getPointsAtPosition(float _pointX, int _channel)
        {
            GMAnimCurveChannel chan = getChannel(_channel);
            return chan?.adapter<GMAnimCurveChannelAdapter>().GetPointsAtPosition(_pointX);
        }

        public void removePointsAtPosition(float _pointX)
        {
            // With current channel, if (key>0 && key <1) remove point. if multiple channels, remove on all channels.
            bool bPointsAreBeingRemoved = false;
            foreach (GMAnimCurveChannel chan in mAnimCurve.channels)
            {
                // The first and last points are skipped, so the 0 and 1 end points are never
                // removed. The index is stepped back after a removal so the point that moves into
                // this slot is still checked.
                for (int i = 1; i < chan.points.Count - 1; ++i)
                {
                    var pt = chan.points[i];
                    // Points within 0.001 of the key count as at that position, the same tolerance
                    // used for insertion.
                    if (Math.Abs(pt.x - _pointX) <= 0.001f)
                    {
                        chan.points.RemoveAt(i);
                        --i;
                        bPointsAreBeingRemoved = true;
                    }
                }
            }
            // We must force a change on the channels so that the curve.points reference refreshes (as it is generated not referenced up to this point), as well as the sub-widgets like pt sliders.
            if (bPointsAreBeingRemoved)
            {
                foreach (GMAnimCurveChannel chan in mAnimCurve.channels)
                {
                    chan.points = chan.points;
                }
            }
        }


        public bool hasAnyAnimCurvePointsAtPosition(float _pointX)
        {
            for (int i = 0; i < mAnimCurve.channels.Count; i++)
            {
                if (mAnimCurve.channels[i].adapter<GMAnimCurveChannelAdapter>().HasPointsAtPosition(_pointX))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Offset and scale curve in x.
        /// Don't allow points to 'wrap around' the ends.
        /// </summary>
        public void offsetAndScalePointsX(float _offset, float _scale)
        {
            for (int i = 0; i < mAnimCurve.channels.Count; i++)
            {
                var chanAd = mAnimCurve.channels[i].adapter<GMAnimCurveChannelAdapter>();
                chanAd.OffsetAndScalePointsX(_offset, _scale);
            }
        }

        public int InsertCurvePoint(float _h, int _channelIndex, bool _throwChange = true)
        {
            int newPtIndex = -1;
            GMAnimCurveChannelAdapter chanAd = getChannel(_channelIndex)?.adapter<GMAnimCurveChannelAdapter>();
            if (chanAd != null)
            {
                UndoManager.DoUndoableAction("Add Point", mAnimCurve.channels, () => { newPtIndex = chanAd.InsertCurvePoint(_h, _throwChange); });
            }
            return newPtIndex;
        }

        public void DeleteCurvePoints(IEnumerable<PointIndex> _ptIndices)
        {
            UndoManager.DoUndoableAction("Delete Points", mAnimCurve.channels, () =>
            {
                for (int chan = 0; chan < mAnimCurve.channels.Count; chan++)
                {
                    // The query is deferred, so it is evaluated against _ptIndices separately for
                    // each channel; channels with no selected points are left untouched.
                    var pts = from _pi in _ptIndices where _pi.channelIndex == chan select _pi.pointIndex;
                    if (pts.Any())
                    {
                        getChannel(chan).adapter<GMAnimCurveChannelAdapter>().DeleteCurvePoints(pts);
                    }
                }
            });
        }

        public void ApplyTangentConstraints(int ptIndex, int channelIndex)
        {
            var chan = getChannel(channelIndex);
            chan?.adapter<GMAnimCurveChannelAdapter>().ApplyTangentConstraints(ptIndex);
        }

        /// <summary>
        /// Gives the points of every channel bezier tangents
        /// </summary>
        private void ConvertToBezier()
        {
            for (int cidx = 0; cidx < mAnimCurve.channels.Count; ++cidx)
            {
                ResourceList<CurvePoint> cpoints = mAnimCurve.channels[cidx].points;
                for (int i = 0; i < cpoints.Count; ++i)
                {
                    CurvePoint cpoint = cpoints[i];
                    // Convert old linear curves to bezier, which we do by setting flat tangents a fifth of the way towards their adjacent neighbours.
                    if (cpoint.th0 == 1f || cpoint.th1 == -1f)
                    {
                        // doing modification during enumeration - hence the int idx, not foreach
                        CurvePoint prev = (i > 0) ? cpoints[i - 1] : cpoints[i];
                        CurvePoint next = (i < cpoints.Count - 1) ? cpoints[i + 1] : cpoints[i];
                        point vecToPrev = new point(prev.x - cpoint.x, prev.y - cpoint.y);
                        point vecToNext = new point(next.x - cpoint.x, next.y - cpoint.y);
                        cpoint.th0 = vecToPrev.x * 0.2f;
                        cpoint.th1 = vecToNext.x * 0.2f;
                        cpoint.tv0 = 0f;
                        cpoint.tv1 = 0f;
                    }
                    // Constraints run on every point, converted or not, so existing bezier
                    // tangents are also kept within range.
                    ApplyTangentConstraints(i, cidx);
                }
            }
            // We must force a change on the channels so that the curve.points reference refreshes (as it is generated not referenced up to this point), as well as the sub-widgets like pt sliders.
            foreach (GMAnimCurveChannel chan in mAnimCurve.channels)
            {
                chan.points = chan.points;
            }
        }

        public List<point> computeChannel(int _channel, float _key, float _length)
        {
            // Maps the 0..1 keys onto [_key, _key + _length]; for example, x = 0.5 with key 2 and
            // length 4 gives 4. Values are left unchanged.
            List<point> ret = getChannelPoints(_channel).Select(_pt => new point(_key + (_pt.x * _length), _pt.y)).ToList();
            return ret;
        }
        public void ChannelChanged(object sender, string property)
        {
            if (!m_dontThrowGlobalEvent)
            {
                AnimCurveHelper.OnAnyAnimCurveChanged.Throw();
            }

            // A property change on a channel is always forwarded as "channels.<property>", even
            // when the global event is suppressed.
            mAnimCurve.Throw_Change("channels." + property, null);
        }
        #region Visuals
		public GMAnimCurveChannelAdapter.SRange GetGraphRange( bool _visibleOnly = true, float _minRange = 0.5f )
		{
			// With no visible channels, min and max start out reversed; the minimum-range step
			// below still returns a finite span around zero.
			float min = float.MaxValue;
            float max = float.MinValue;
            foreach (GMAnimCurveChannel chan in mAnimCurve.channels)
            {
                if (_visibleOnly && chan.visible == false)
                {
                    continue;
                }
                var range = chan.adapter<GMAnimCurveChannelAdapter>().GetGraphRange(false);
                min = Math.Min(range.min, min);
                max = Math.Max(range.max, max);
            }
            if (min > max)
            {
                min = 0f;
                max = 0f;
            }
            // A flat range is widened evenly; for example, min = max = 1 with _minRange 0.5 gives
            // a span from 0.75 to 1.25.
            if (Math.Abs(max - min) < _minRange)
            { // Preserve a good minimum range so that you can still see something for flat lines
                max += _minRange * 0.5f;
                min -= _minRange * 0.5f;
            }
            return new GMAnimCurveChannelAdapter.SRange(min, max);
        }
		
        public void RenderGrid( rect _area, RenderStyle _rstyle, float dpiPixelToScreenConversion )
        {
			// The primitive type is LINES, so every pair of vertices added is one segment.
			PrimitiveBuilder<VertexFormatXYC> pb = new PrimitiveBuilder<VertexFormatXYC>( ePrimType.LineList ,100, "AnimCurveEditor:RenderGrid" );
            // The arrow tick length is 3 pixels, scaled by DPI.
            float width = 3 * dpiPixelToScreenConversion;
            Scene.DrawQuad(_area.x, _area.y, _area.w, _area.h, _rstyle.GraphBGColour);
            // Spacing is truncated to whole pixels; a spacing of 0 at a tiny DPI factor would make
            // these loops run forever.
            int gridSpacingPixelsX = (int)m_gridSpacingX.ToPixelsWithSpecificDpi(dpiPixelToScreenConversion);
            int gridSpacingPixelsY = (int)m_gridSpacingY.ToPixelsWithSpecificDpi(dpiPixelToScreenConversion);

            // Horizontal lines start one spacing above the bottom edge and move upward, so the
            // bottom line is left to the axis drawn below.
            int firstXleft = (int)_area.bottom - gridSpacingPixelsY;
            Colour gridLineColour = _rstyle.GraphGridLineColour;
			Colour axisColour = _rstyle.AxisColour;

            for (int i = firstXleft; i > _area.top; i -= gridSpacingPixelsY)
            {
                // DRAW
                pb.AddXYC(_area.left, i, gridLineColour);
                pb.AddXYC(_area.right, i, gridLineColour);
            }

            for (int i = (int)_area.x + gridSpacingPixelsX; i < _area.right; i += gridSpacingPixelsX)
            {
                // DRAW
                pb.AddXYC(i, _area.top, gridLineColour);
                pb.AddXYC(i, _area.bottom, gridLineColour);
            }


            //  Draw in the axes
            // Descending arrow on the left hand side
            pb.AddXYC(_area.x, _area.y, axisColour);
            pb.AddXYC(_area.x, _area.bottom, axisColour);

            pb.AddXYC(_area.x, _area.y, axisColour);
            pb.AddXYC(_area.x - width, _area.y, axisColour);

            pb.AddXYC(_area.x, _area.bottom, axisColour);
            pb.AddXYC(_area.right, _area.bottom, axisColour);

            // Use degenerate lines to draw individual arrow parts
            pb.AddXYC(_area.right, _area.bottom, axisColour);
            pb.AddXYC(_area.right, _area.bottom + width, axisColour);

            pb.End();
        }
        #endregion

    }
}
