/*
 * Wraps an animation-curve resource for the editor. It watches the curve for property changes,
 * marks the affected per-channel adapters dirty and throws AnimCurveHelper.OnAnyAnimCurveChanged.
 * Editing calls for adding channels, moving, inserting or removing points and rescaling X are
 * passed on to each channel's GMAnimCurveChannelAdapter, and some are wrapped in UndoManager
 * actions. After editing a point list in place, the code assigns chan.points to itself so the
 * setter runs again. The class also merges the channels' value ranges into one range and draws the
 * graph's background grid and axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
	public class GMAnimCurveAdapter : IDEResourceAdapter
	{
		private GMAnimCurve mAnimCurve = null;
		private Curve m_curve = null;

		private bool m_dontThrowGlobalEvent = false;

		/// <summary>
		/// Static, so every adapter shares these pixel spacings; RenderGrid truncates them to whole
		/// pixels.
		/// </summary>
		private static GUIAlignmentInput m_gridSpacingX = new GUIAlignmentInput(52.0f, eGUIAlignmentMode.Pixel);
		private static GUIAlignmentInput m_gridSpacingY = new GUIAlignmentInput(22.0f, eGUIAlignmentMode.Pixel);

		public int curveIterations { get; set; } = 16;
		public WeakEventStruct<Action> OnCurvePointsComputed = new WeakEventStruct<Action>();

		private static readonly Colour[] DEFAULT_CHANNEL_COLOURS = new Colour[] {
			new Colour(0xFFC0690C),
			new Colour(0xFF2C26CE),
			new Colour(0xFF0CC03F),
			new Colour(0xFF0FF0ED),
			new Colour(0xFF0C98F1),
			new Colour(0xFFE90CF1),
			new Colour(0xFFE93CAE),
		};

		public Colour[] DefaultChannelColours => DEFAULT_CHANNEL_COLOURS;

		public GMAnimCurveAdapter(ResourceBase _res) : base(_res)
		{
			mAnimCurve = _res as GMAnimCurve;
			mAnimCurve.StartWatchingForChange(AnimCurve_OnChanged);
		}

		/// <summary>
		/// A change to graphType or function marks every channel dirty, and seeds Bezier tangents
		/// when the function is now Bezier2D. A change to points or controlPoints marks only the
		/// sending channel dirty.
		/// </summary>
		private void AnimCurve_OnChanged(object _sender, string _propertyName)
		{
			switch (_propertyName)
			{
				case "graphType":
				case "function":
					foreach (var chan in mAnimCurve.channels)
						chan.adapter<GMAnimCurveChannelAdapter>().SetDirty();
					if (mAnimCurve.function == eAnimCurveType.Bezier2D)
						ConvertToBezier();
					AnimCurveHelper.OnAnyAnimCurveChanged.Throw();
					break;
				case "channels":
					AnimCurveHelper.OnAnyAnimCurveChanged.Throw();
					break;
				case "points":
				case "controlPoints":
					if (_sender is GMAnimCurveChannel senderChan)
						senderChan.adapter<GMAnimCurveChannelAdapter>().SetDirty();
					AnimCurveHelper.OnAnyAnimCurveChanged.Throw();
					break;
			}

			// Runs after the switch whatever the property name, so edits raised by a point list
			// itself reach the channel that owns it.
			if (_sender is ResourceList<CurvePoint>) {
				if (((IChangeable)_sender).Owner is GMAnimCurveChannel ownChan)
					ownChan.adapter<GMAnimCurveChannelAdapter>().SetDirty();
				AnimCurveHelper.OnAnyAnimCurveChanged.Throw();
			}
		}

		// create a new channel, append it to the end if curve's channel list, and return it to calling code
		public GMAnimCurveChannel AddNewChannel()
		{
			// The channel is fully built before the undoable action, so only the AddChannel call
			// is recorded.
			GMAnimCurveChannel chan = new GMAnimCurveChannel();
			// This is the count before the add, which is the new channel's index and picks its
			// colour.
			int chanNum = mAnimCurve.channels.Count;
			chan.name = MakeChannelName(mAnimCurve);
			chan.colour = GetDefaultChannelColour(chanNum).Value;
			// Two starting points at x 0 and x 1 make the channel span the whole normalized range.
			ResourceList<CurvePoint> newPoints = new ResourceList<CurvePoint>()
			{
				new CurvePoint(0.0f, 0.0f, -0.1f, 0.0f, 0.1f, 0.0f),
				new CurvePoint(1.0f, 0.0f, -0.1f, 0.0f, 0.1f, 0.0f)
			};
			chan.points = newPoints;

			UndoManager.DoUndoableAction("Add Channel", mAnimCurve, () =>
			{
				mAnimCurve.AddChannel(chan);
			});
			return chan;
		}

		/// <summary>
		/// Colours cycle by index: with the seven defaults, channel 9 gets index 9 % 7 = 2. A null
		/// or empty array falls back to LightBlue.
		/// </summary>
		private Colour GetDefaultChannelColour(int _index)
		{
			Colour[] colours = DefaultChannelColours;
			if (colours != null && colours.Any())
			{
				int colourIndex = _index % colours.Length;
				return colours[colourIndex];
			} else
				return Colour.LightBlue;
		}

		/// <summary>
		/// Tries the numbers 1, 2, 3 and so on in the localized format until a name is free. If the
		/// names for 1 and 2 are taken, the name for 3 is returned.
		/// </summary>
		private static string MakeChannelName(GMAnimCurve _animCurve)
		{
			int num = 0;
			string format = Language.GetString("AnimCurve_DefaultChannelName");
			string newName;
			do
			{
				newName = string.Format(format, (++num).ToString());
			}
			while (!ValidateChannelName(_animCurve, newName));
			return newName;
		}

		/// <summary>
		/// Returns the base name as is when it is free; otherwise it appends _1, _2 and so on. With
		/// "Alpha" and "Alpha_1" taken, the result is "Alpha_2". A null or empty base never
		/// validates, so the result is "_1" or a later suffix.
		/// </summary>
		public static string MakeUniqueChannelName(GMAnimCurve _animCurve, string _baseName)
		{
			if (ValidateChannelName(_animCurve, _baseName))
				return _baseName;

			// find a name that ain't taken
			string newName = _baseName;
			int num = 0;
			do
			{
				newName = _baseName + "_" + (++num).ToString();
			}
			while (!ValidateChannelName(_animCurve, newName));
			return newName;
		}

		/// <summary>
		/// The name comparison uses string ==, which is exact and case-sensitive. A null channel
		/// list counts as having no clashes.
		/// </summary>
		public static bool ValidateChannelName(GMAnimCurve _animCurve, string _name)
		{
			if (string.IsNullOrEmpty(_name))
				return false;

			// make sure name doesn't already exist
			if (_animCurve.channels != null && _animCurve.channels.Any(_ch => _ch.name == _name)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Unlike getChannel, this also rejects an index whose slot holds null.
		/// </summary>
		public bool hasChannel(int _channelIdx) => _channelIdx >= 0 && mAnimCurve.channels != null && mAnimCurve.channels.Count > _channelIdx
				&& mAnimCurve.channels[_channelIdx] != null;

		public GMAnimCurveChannel getChannel(int _channelIdx)
		{
			if (_channelIdx >= 0 && mAnimCurve.channels != null && mAnimCurve.channels.Count > _channelIdx)
			{
				return mAnimCurve.channels[_channelIdx];
			}
			return null;
		}

		/// <summary>
		/// An out-of-range index returns a new empty list, not null.
		/// </summary>
		public List<point> getChannelPoints(int _channel)
		{
			if (_channel < 0 || _channel >= mAnimCurve.channels.Count)
				return new List<point>();
			return mAnimCurve.channels[_channel].adapter<GMAnimCurveChannelAdapter>().CurvePoints;
		}

		/// <summary>
		/// X is clamped so points keep their order. The first point is pinned to 0 and the last to
		/// 1. An inner point stays between its neighbours: with neighbours at 0.2 and 0.6, a
		/// request of 0.9 becomes 0.6. A channel with one point takes the first branch, so its x is
		/// clamped to 0.
		/// </summary>
		public void UpdateChannelPoint(int _channelIndex, int _ptIndex, float _px, float _py)
		{
			mAnimCurve = this.Resource as GMAnimCurve;
			GMAnimCurveChannel chan = getChannel(_channelIndex);
			if (chan == null)
				return;
			if (_ptIndex < 0 || _ptIndex >= chan.points.Count)
				return;
			float minRange = 0.0f;
			float maxRange = 1.0f;
			if (_ptIndex == 0)
			{
				maxRange = 0.0f;
			}
			else if (_ptIndex == chan.points.Count - 1)
			{
				minRange = 1.0f;
			}
			else
			{
				minRange = chan.points[_ptIndex - 1].x;
				maxRange = chan.points[_ptIndex + 1].x;
			}
			_px = MathHelper.Clamp(_px, minRange, maxRange);
			ResourceList<CurvePoint> newPoints = chan.points;
			var pt = newPoints[_ptIndex];
			if (_px != pt.x || _py != pt.y)
			{
				// A new CurvePoint is built from the old one plus the new x and y and replaces it.
				// Tangent constraints are then applied before the reassignment.
				CurvePoint newPt = new CurvePoint(newPoints[_ptIndex], _px, _py);
				newPoints[_ptIndex] = newPt;
				ApplyTangentConstraints(_ptIndex, _channelIndex);

				// update
				chan.points = newPoints;
			}
		}

		/// <summary>
		/// Sets the y value at x. If x is farther than 0.001 from both ends of its segment, a point
		/// is inserted. Otherwise the nearer end point is updated, and a tie goes to the left
		/// point.
		/// </summary>
		public void setOrUpdateChannelPoint(float _pointX, float _pointY, int _channel)
		{
			GMAnimCurveChannel channel = getChannel(_channel);
			if (channel == null)
				return;

			_pointX = MathHelper.Clamp(_pointX, 0.0f, 1.0f);

			var adapter = channel.adapter<GMAnimCurveChannelAdapter>();
			int index;
			float frac;
			adapter.GetGraphValue(_pointX, out index, out frac);
			// index is min element in interpRange, so it's always < last point
			if (index < 0 || index >= (channel.points.Count - 1))
			{
				return;
			}

			float xdiff0 = System.Math.Abs(_pointX - channel.points[index].x);
			float xdiff1 = System.Math.Abs(channel.points[index + 1].x - _pointX);
			float minDiff = System.Math.Min(xdiff0, xdiff1);

			// When an undo action is open, copies of every point are taken before and after the
			// edit. The callbacks restore those copies, but only while the channel's State is
			// Undone.
			UndoAction undoAction = UndoManager.CurrentAction;

			ResourceList<CurvePoint> originalCurvePoints = null!;
			if (undoAction != null)
			{
				originalCurvePoints = channel.points.Select(_pt => new CurvePoint(_pt)).ToResourceList();
			}

			if (minDiff > 0.001f)
			{
				// insert if it's far enough from the left and right points, i.e. not 'close'
				index = adapter.InsertCurvePoint(_pointX, false);
			}
			else
			{
				// otherwise just update one of the two
				index = minDiff == xdiff0 ? index : index + 1;
			}

			channel.points[index].y = _pointY;
			channel.points = channel.points;

			if (undoAction != null)
			{
				ResourceList<CurvePoint> newCurvePoints = channel.points.Select(_pt => new CurvePoint(_pt)).ToResourceList();

				undoAction.OnUndoActionComplete.DoEveryTime(() =>
				{
					if (channel.State == ResourceState.Undone)
						channel.points = originalCurvePoints;
				});
				undoAction.OnRedoActionComplete.DoEveryTime(() =>
				{
					if (channel.State == ResourceState.Undone)
						channel.points = newCurvePoints;
				});
			}
		}

		/// <summary>
		/// Merges per-channel results. For next, it keeps the smallest value, starting from 1. For
		/// previous, it keeps the largest, starting from 0. With no channels it returns 1 or 0.
		/// Channels reporting 0.4 and 0.7 for next give 0.4.
		/// </summary>
		public float GetNextPrevPoint(float _pointX, bool _bNext)
		{
			float newX = _bNext ? 1.0f : 0.0f;

			foreach (var chan in mAnimCurve.channels)
			{
				var adapter = chan.adapter<GMAnimCurveChannelAdapter>();
				float val = adapter.GetNextPrevPoint(_pointX, _bNext);
				if (_bNext)
					newX = System.Math.Min(val, newX);
				else
					newX = System.Math.Max(val, newX);
			}
			return newX;
		}

		public List<CurvePoint> getPointsAtPosition(float _pointX, int _channel)
		{
			GMAnimCurveChannel chan = getChannel(_channel);
			if (chan == null)
				return null;
			return chan.adapter<GMAnimCurveChannelAdapter>().GetPointsAtPosition(_pointX);
		}

		/// <summary>
		/// Removes interior points within 0.001 of x in every channel; first and last points are
		/// kept. Decrementing i after RemoveAt makes sure the point that shifts into slot i is
		/// checked too. Points are reassigned only if something was removed.
		/// </summary>
		public void removePointsAtPosition(float _pointX)
		{
			bool changed = false;
			foreach (var chan in mAnimCurve.channels)
			{
				// skip the first and last points
				for (int i = 1; i < chan.points.Count - 1; i++)
				{
					if (System.Math.Abs(chan.points[i].x - _pointX) <= 0.001f)
					{
						chan.points.RemoveAt(i);
						i--;
						changed = true;
					}
				}
			}

			if (changed)
			{
				foreach (var chan in mAnimCurve.channels)
					chan.points = chan.points;
			}
		}

		public bool hasAnyAnimCurvePointsAtPosition(float _pointX)
		{
			for (int chanIndex = 0; chanIndex < mAnimCurve.channels.Count; chanIndex++)
			{
				if (mAnimCurve.channels[chanIndex].adapter<GMAnimCurveChannelAdapter>().HasPointsAtPosition(_pointX))
					return true;
			}
			return false;
		}

		public void offsetAndScalePointsX(float _offset, float _scale)
		{
			for (int chanIndex = 0; chanIndex < mAnimCurve.channels.Count; chanIndex++)
			{
				mAnimCurve.channels[chanIndex].adapter<GMAnimCurveChannelAdapter>()
					.OffsetAndScalePointsX(_offset, _scale);
			}
		}

		/// <summary>
		/// Returns -1 when the channel does not exist. The index is set inside the undoable lambda.
		/// </summary>
		public int InsertCurvePoint(float _h, int _channelIndex, bool _throwChange = true)
		{
			int newPtIndex = -1;
			var chanAd = getChannel(_channelIndex)?.adapter<GMAnimCurveChannelAdapter>();
			if (chanAd != null)
				UndoManager.DoUndoableAction("Add Point", mAnimCurve.channels, () => newPtIndex = chanAd.InsertCurvePoint(_h, _throwChange));
			return newPtIndex;
		}

		/// <summary>
		/// Indices are grouped by channel. Indices whose channelIndex matches no channel are
		/// ignored.
		/// </summary>
		public void DeleteCurvePoints(IEnumerable<PointIndex> _ptIndices)
		{
			UndoManager.DoUndoableAction("Delete Points", mAnimCurve.channels, () =>
			{
				for (int chan = 0; chan < mAnimCurve.channels.Count; ++chan)
				{
					var chanPtIndices = _ptIndices.Where(_pi => _pi.channelIndex == chan)
							.Select(_pi => _pi.pointIndex);
					if (chanPtIndices.Any())
					{
						getChannel(chan)?.adapter<GMAnimCurveChannelAdapter>()?.DeleteCurvePoints(chanPtIndices);
					}
				}
			});
		}

		public void ApplyTangentConstraints(int ptIndex, int channelIndex)
		{
			GMAnimCurveChannelAdapter amcc = getChannel(channelIndex)?.adapter<GMAnimCurveChannelAdapter>();
			if (amcc != null)
			{
				amcc.ApplyTangentConstraints(ptIndex);
			}
		}

		/// <summary>
		/// Points with th0 of 1 or th1 of -1 get horizontal tangents of 20% of the x distance to
		/// each neighbour, with zero vertical parts. For a point at 0.5 with neighbours at 0.25 and
		/// 1.0, th0 is -0.05 and th1 is 0.1. An end point uses itself on its open side, which gives
		/// a zero-length tangent there.
		/// </summary>
		private void ConvertToBezier()
		{
			int chanCount = mAnimCurve.channels.Count;
			for (int chanIndex = 0; chanIndex < chanCount; chanIndex++)
			{
				var chan = mAnimCurve.channels[chanIndex];
				ResourceList<CurvePoint> pts = chan.points;
				int idx = 0;
				// Field assignments on pt in this foreach compile only for a reference type, so
				// the list's own CurvePoint objects are edited.
				foreach (var pt in pts)
				{
					if ((pt.th0 == 1.0f) || (pt.th1 == -1.0f))
					{
						// compute angle slopes
						CurvePoint prevPt = (idx > 0) ? pts[idx - 1] : pts[idx];
						CurvePoint nextPt = (idx < (pts.Count - 1)) ? pts[idx + 1] : pts[idx];
						point pt0 = new point(prevPt.x - pt.x, prevPt.y - pt.y);
						point pt1 = new point(nextPt.x - pt.x, nextPt.y - pt.y);
						pt.th0 = pt0.x * 0.2f;
						pt.th1 = pt1.x * 0.2f;
						pt.tv0 = 0.0f;
						pt.tv1 = 0.0f;
					}
					ApplyTangentConstraints(idx, chanIndex);
					++idx;
				}
			}
			foreach (var chan in mAnimCurve.channels)
				chan.points = chan.points;
		}

		/// <summary>
		/// Maps normalized x onto key to key + length. With key 10 and length 4, x 0.5 becomes 12;
		/// y is unchanged.
		/// </summary>
		public List<point> computeChannel(int _channel, float _key, float _length) =>
			getChannelPoints(_channel).Select(_pt => new point(_key + _pt.x * _length, _pt.y)).ToList();

		// this is called when a channel that belongs to the GMAnimCurve we're editing has other property
		// changes.
		public void ChannelChanged(object sender, string property)
		{
			if (!m_dontThrowGlobalEvent)
				AnimCurveHelper.OnAnyAnimCurveChanged.Throw();

			// Passes the channel's change on to the curve, prefixed with "channels.", so
			// curve-level watchers see it.
			mAnimCurve.Throw_Change("channels." + property);
		}

		/// <summary>
		/// When the span is below _minRange, it is widened evenly about its own range. If every
		/// value is 0.3, the range becomes 0.05 to 0.55.
		/// </summary>
		public GMAnimCurveChannelAdapter.SRange GetGraphRange(bool _visibleOnly = true, float _minRange = 0.5f)
		{
			// If no channel is counted, min and max are reset to zero below, so the minimum-range
			// step gives a finite span around zero.
			float min = float.MaxValue;
			float max = float.MinValue;

			foreach (var chan in mAnimCurve.channels)
			{
				if (_visibleOnly && !chan.visible)
					continue;

				var adapter = chan.adapter<GMAnimCurveChannelAdapter>();
				// Each channel's own range is requested with false, since visibility was already
				// checked here.
				var r = adapter.GetGraphRange(false);
				min = System.Math.Min(r.min, min);
				max = System.Math.Max(r.max, max);
			}

			if (min > max)
			{
				min = 0f;
				max = 0f;
			}

			if (System.Math.Abs(max - min) < _minRange)
			{
				max += _minRange * 0.5f;
				min -= _minRange * 0.5f;
			}

			return new GMAnimCurveChannelAdapter.SRange(min, max);
		}

		public class RenderStyle
		{
			[CSS("graph_bg_colour", "", eCSSMode.Style)]
			public Colour GraphBGColour { get; set; } = new Colour(0xFF2E2E2E);
			[CSS("graph_line_colour", "", eCSSMode.Style)]
			public Colour GraphGridLineColour { get; set; } = new Colour(0xFF232323);
			[CSS("axis_colour", "", eCSSMode.Style)]
			public Colour AxisColour { get; set; } = new Colour(0xFF727272);

			/// <summary>
			/// The property initializers have set the default colours before StyleManager.Set
			/// applies the named style.
			/// </summary>
			public RenderStyle(string _styleName)
			{
				StyleManager.Set(this, _styleName);
			}
		}

		public void RenderGrid(rect _area, RenderStyle _rstyle)
		{
			// Line-list primitives: every two AddXYC calls make one segment.
			var pb = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 100, "AnimCurveEditor:RenderGrid");

			float arrowSize = 3.0f * SolbeTec.GUI.GUILayout.DPIPixelToScreenConversion;

			Scene.DrawQuad(_area.x, _area.y, _area.w, _area.h, _rstyle.GraphBGColour, null);

			var gxSpace = (int)m_gridSpacingX.value;
			var gySpace = (int)m_gridSpacingY.value;

			// horizontal
			var gridColour = _rstyle.GraphGridLineColour;
			var axisColour = _rstyle.AxisColour;
			// Lines start one spacing in from the bottom and left, and the loops compare strictly,
			// so no grid line is drawn on the area's edges; the axes cover those edges.
			for (int yy = (int)_area.bottom - gySpace; yy > _area.top; yy -= gySpace)
			{
				pb.AddXYC(_area.left, yy, gridColour);
				pb.AddXYC(_area.right, yy, gridColour);
			}
			// vertical
			for (int xx = (int)_area.x + gxSpace; xx < _area.right; xx += gxSpace)
			{
				pb.AddXYC(xx, _area.top, gridColour);
				pb.AddXYC(xx, _area.bottom, gridColour);
			}
			
			// axis
			pb.AddXYC(_area.x, _area.y, axisColour);
			pb.AddXYC(_area.x, _area.bottom, axisColour);
			pb.AddXYC(_area.x, _area.y, axisColour);
			pb.AddXYC(_area.x - arrowSize, _area.y, axisColour);
			pb.AddXYC(_area.x, _area.bottom, axisColour);
			pb.AddXYC(_area.right, _area.bottom, axisColour);
			pb.AddXYC(_area.right, _area.bottom, axisColour);
			pb.AddXYC(_area.right, _area.bottom + arrowSize, axisColour);

			pb.End();
		}
	}
}
