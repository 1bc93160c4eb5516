/*
 * Builds an in-memory SVG element tree from parsed XML and holds the geometry types and helpers
 * used with it. ParseFromXML finds the svg node and passes it to GenerateSVGElementList, which
 * walks the XML depth-first through CreateSVGElementOfType and links each element to its parent,
 * children and siblings without parsing it. ParseSVGElementList then parses every element in
 * parallel, filling the shared id dictionary and the unsupported-element counts, each under its
 * own lock. The two report methods then turn those counts into messages. The remaining types and
 * static methods cover sub-path polygons, edges with sorted crossings, radial gradient sampling,
 * duplicate-point merging and matrix conversion.
 */
using System;
using SolbeTec.Core.Utils;
using System.Collections.Generic;
using System.Xml;
using SolbeTec;
using SolbeTec.Sequences;
using System.Threading.Tasks;
using System.Threading;


namespace SolbeTec.Resources
{
	// An SVGFile is the top level 'root' of a loaded SVG image
	public partial class SVGFile
	{
		/// <summary>
		/// Public and mutable static. The value 96 matches the CSS ratio of pixels per inch.
		/// </summary>
		public static float SVG_DPI = 96.0f;

		/// <summary>
		/// The dictionaries and their lock objects must exist before ParseSVGElementList runs,
		/// because its parallel body locks on them. Null messages mean no unsupported elements have
		/// been reported.
		/// </summary>
		public SVGFile()
		{
			SVGroot = null;
			SVGElementsWithID = new Dictionary<string, SVGElement>();
			SVGElementsWithIDMutex = new object();
			UnsupportedSVGElements = new Dictionary<SVGElement_unsupported.ElementCategory, Dictionary<string, int>>();
			UnsupportedSVGElementsMutex= new object();
			UnsupportedSVGElementsMessage = null;
			VerboseUnsupportedSVGElementsMessage = null;
		}

		/// <summary>
		/// Writes one header line per category, preceded by a newline, then one line per element
		/// name. A name seen exactly once uses the singular localized string; any other count uses
		/// the plural string with the count. For example, {Filters: {feBlend: 1, feTile: 3}} gives
		/// a Filters header, a "&lt;feBlend&gt;" line with the singular text, and a
		/// "&lt;feTile&gt;" line with the plural text for 3. An empty dictionary gives an empty
		/// string.
		/// </summary>
		public string GenerateVerboseUnsupportedElementReport(Dictionary<SVGFile.SVGElement_unsupported.ElementCategory, Dictionary<string, int>> _unsupportedSVGElements)
		{
			System.Text.StringBuilder resultString = new System.Text.StringBuilder();

			if (_unsupportedSVGElements.Count > 0)
			{
				foreach (KeyValuePair<SVGFile.SVGElement_unsupported.ElementCategory, Dictionary<string, int>> elements in _unsupportedSVGElements)
				{
					// The category name is looked up by the enum's integer value, so
					// ElementCategoryStrings must list names in enum order.
					string categoryStr = SVGFile.SVGElement_unsupported.ElementCategoryStrings[(int)elements.Key];

					resultString.Append("\n" + categoryStr + ":\n");

					foreach (KeyValuePair<string, int> pairing in elements.Value)
					{
						string posStr;
						if (pairing.Value == 1)
						{
							posStr = SolbeTec.Core.Utils.Language.GetString("SpriteEditor_UnsupportedSVGElementsOneInstance");
						}
						else
						{
							posStr = SolbeTec.Core.Utils.Language.GetString("SpriteEditor_UnsupportedSVGElementsManyInstances", pairing.Value);
						}

						resultString.Append("<" + pairing.Key + "> (" + posStr + ")\n");
					}
				}
			}

			return resultString.ToString();
		}

		/// <summary>
		/// Gives only the category names, joined by ", " in dictionary enumeration order, for
		/// example "Animation, Filters". Element names and counts are left out; an empty dictionary
		/// gives an empty string.
		/// </summary>
		public string GenerateUnsupportedElementReport(Dictionary<SVGFile.SVGElement_unsupported.ElementCategory, Dictionary<string, int>> _unsupportedSVGElements)
		{
			System.Text.StringBuilder resultString = new System.Text.StringBuilder();

			if (_unsupportedSVGElements.Count > 0)
			{
				int numElements = 0;

				foreach (KeyValuePair<SVGFile.SVGElement_unsupported.ElementCategory, Dictionary<string, int>> elements in _unsupportedSVGElements)
				{
					if (numElements > 0)
					{
						resultString.Append(", ");
					}

					string categoryStr = SVGFile.SVGElement_unsupported.ElementCategoryStrings[(int)elements.Key];

					resultString.Append(categoryStr);
					numElements++;
				}
			}

			return resultString.ToString();
		}

		/// <summary>
		/// Static, so this table and the lock object beside it are shared by every SVGFile
		/// instance. The table starts out null.
		/// </summary>
		public static Dictionary<string, uint> SVG_colour_table = null;
		private static object m_ColourTableMutex = new object();

		/// <summary>
		/// An ordered polygon outline. Bounds, winding and the closed flag are derived values that
		/// CalcProperties sets from points.
		/// </summary>
		public class SubPath
		{
			public List<Vector2> points;
			public bool closed;
			public bool isHole;
			public bool clockwise;
			public float minX, minY, maxX, maxY;
			public List<Vector2> holepointpairs;

			public SubPath()
			{
				points = new List<Vector2>();
				closed = false;
				isHole = false;
				clockwise = false;
				minX = minY = maxX = maxY = 0.0f;
				holepointpairs = new List<Vector2>();
			}

			/// <summary>
			/// Deep-copies every list element into new Vector2 values. If _other or its points list
			/// is null, nothing is assigned, so points and holepointpairs stay null, unlike with
			/// the parameterless constructor.
			/// </summary>
			public SubPath(SubPath _other)
			{
				if (_other != null && _other.points != null)
				{
					points = new List<Vector2>();
					for (int i = 0; i < _other.points.Count; i++)
					{
						points.Add(new Vector2(_other.points[i].X, _other.points[i].Y));
					}
					closed = _other.closed;
					isHole = _other.isHole;
					clockwise = _other.clockwise;
					minX = _other.minX; minY = _other.minY; maxX = _other.maxX; maxY = _other.maxY;

					holepointpairs = new List<Vector2>();
					if (_other.holepointpairs != null)
					{
						for (int i = 0; i < _other.holepointpairs.Count; i++)
						{
							holepointpairs.Add(new Vector2(_other.holepointpairs[i].X, _other.holepointpairs[i].Y));
						}
					}
				}
			}

			/// <summary>
			/// Skips only an exact repeat of the last point. Adding (1,1) then (1,1) stores one
			/// point, but (1,1), (2,2), (1,1) stores all three.
			/// </summary>
			public void AddPointIfDifferent(Vector2 _point)
			{
				if (points!= null && points.Count > 0)
				{
					Vector2 prevPoint = points[points.Count - 1];
					if (_point.X == prevPoint.X && _point.Y == prevPoint.Y)
					{
						return;
					}
				}
				points.Add(_point);
			}

			/// <summary>
			/// Bounds and winding are recomputed first. The path counts as closed only when the
			/// first and last points are exactly equal; with no points, closed keeps its previous
			/// value.
			/// </summary>
			public void CalcProperties()
			{
				CalcBounds();
				DetermineWindingOrder();

				if (points!= null && points.Count > 0)
				{
					Vector2 firstPoint = points[0];
					Vector2 lastPoint = points[points.Count - 1];

					if (firstPoint.X == lastPoint.X && firstPoint.Y == lastPoint.Y)
					{
						closed = true;
					}
					else
					{
						closed = false;
					}
				}
			}

			/// <summary>
			/// With no points, the bounds stay at float.MaxValue and float.MinValue, so min is
			/// greater than max.
			/// </summary>
			public void CalcBounds()
			{
				minX= float.MaxValue;
				minY= float.MaxValue;
				maxX= float.MinValue;
				maxY= float.MinValue;

				for (int i = 0; i < points.Count; ++i)
				{
					float pX = points[i].X;
					float pY = points[i].Y;

					if (pX < minX) { minX = pX; }
					if (pY < minY) { minY = pY; }
					if (pX > maxX) { maxX = pX; }
					if (pY > maxY) { maxY = pY; }
				}
			}

			// assumes Y axis is flipped, which is standard for SVG image sources
			public void DetermineWindingOrder()
			{

				// Uses the sign of the doubled signed area from Triangulator. A zero-area path
				// counts as not clockwise.
				if (Triangulator.AreaX2_highprecision(points) >= 0.0)
				{
					clockwise = false;
				}
				else
				{
					clockwise = true;
				}
			}
		}

		/// <summary>
		/// Pairs a squared distance with a point index. Squared distances compare in the same order
		/// as real distances without needing a square root.
		/// </summary>
		public class HoleStitchCandidate
		{
			public double sqDist;
			public int index;
		}

		/// <summary>
		/// A position on an edge given as a fraction (ratio) along it, with links to other crossing
		/// entries added through AddCrossingEdgeEntry.
		/// </summary>
		public class CrossingEntry
		{
			public CrossingEntry(float _ratio, EdgeEntry _edge)
			{
				ratio = _ratio;
				edge = _edge;
			}
			
			public void AddCrossingEdgeEntry(CrossingEntry _entry)
			{
				crossingEdgeEntries.Add(_entry);
			}

			public float ratio;
			public EdgeEntry edge;
			public List<CrossingEntry> crossingEdgeEntries = new List<CrossingEntry>();
		}

		/// <summary>
		/// A line segment with its bounding box cached at construction, a sequential id, and a
		/// lazily created list of crossings kept sorted by ratio.
		/// </summary>
		public class EdgeEntry
		{
			/// <summary>
			/// Static counter shared by every EdgeEntry. Each constructor takes the current value
			/// and then advances it, so ids rise in creation order.
			/// </summary>
			static public ulong curr_id = 0;

			public EdgeEntry(float _startPosX, float _startPosY, float _endPosX, float _endPosY)
			{
				startPosX = _startPosX;
				startPosY = _startPosY;
				endPosX = _endPosX;
				endPosY = _endPosY;
				maxX = (startPosX > endPosX) ? startPosX : endPosX;
				maxY = (startPosY > endPosY) ? startPosY : endPosY;
				minX = (startPosX < endPosX) ? startPosX : endPosX;
				minY = (startPosY < endPosY) ? startPosY : endPosY;
				crossings = null;
				id = curr_id++;
			}

			/// <summary>
			/// Keeps crossings in ascending ratio order and merges near-duplicates. If an existing
			/// ratio lies within SVG_default_clip_epsilon, that entry is returned and nothing is
			/// added. Otherwise the scan stops at the first larger ratio and the new entry is
			/// inserted there. For example, with [0.2, 0.6], adding 0.4 breaks at index 1 and gives
			/// [0.2, 0.4, 0.6]. The epsilon test runs before the break, so a ratio just below an
			/// existing one still matches it.
			/// </summary>
			public CrossingEntry AddCrossing(float _ratio)
			{
				if (crossings == null)
				{
					crossings = new List<CrossingEntry>();
				}

				int i;
				for (i = 0; i < crossings.Count; i++)
				{
					if (SVG_default_clip_epsilon > Math.Abs(crossings[i].ratio - _ratio))
					{
						return crossings[i];
					}
					else if (crossings[i].ratio > _ratio)
					{
						break;
					}
				}

				CrossingEntry entry = new CrossingEntry(_ratio, this);
				entry.ratio = _ratio;
				entry.edge = this;
				crossings.Insert(i, entry);

				return entry;
			}

			
			public float startPosX;
			public float startPosY;
			public float endPosX;
			public float endPosY;
			public float maxX;
			public float maxY;
			public float minX;
			public float minY;
			public List<CrossingEntry> crossings;

			public ulong id;
		}

		/// <summary>
		/// Treats edges as undirected: a-&gt;b equals b-&gt;a when the coordinates match exactly.
		/// If either edge is null the result is false, even when both are null.
		/// </summary>
		private class EdgeEntryComparer : EqualityComparer<EdgeEntry>
		{
			public override bool Equals(EdgeEntry _e1, EdgeEntry _e2)
			{
				if (_e1 == null || _e2 == null)
				{
					return false;
				}
				else if ((_e1.startPosX == _e2.startPosX && _e1.startPosY == _e2.startPosY && _e1.endPosX == _e2.endPosX && _e1.endPosY == _e2.endPosY) ||
						(_e1.startPosX == _e2.endPosX && _e1.startPosY == _e2.endPosY && _e1.endPosX == _e2.startPosX && _e1.endPosY == _e2.startPosY))
				{
					return true;
				}
				return false;
			}

			public override int GetHashCode([System.Diagnostics.CodeAnalysis.DisallowNull] EdgeEntry _entry)
			{
				// Needs to be odd-symmetric so that a->b has the same hash as b->a
				UInt32 startX = (UInt32)(int)_entry.startPosX;
				UInt32 startY = (UInt32)(int)_entry.startPosY;
				UInt32 endX = (UInt32)(int)_entry.endPosX;
				UInt32 endY = (UInt32)(int)_entry.endPosY;

				// Swapping the 16-bit halves of the X values stops a coordinate from cancelling
				// its partner. For a point (5,5), plain XOR would give 5^5 = 0. Because XOR is
				// order-free, swapping start and end still gives the same hash.
				startX= ((startX << 16) & 0xFFFF0000) | ((startX >> 16) & 0x0000FFFF);
				endX = ((endX << 16) & 0xFFFF0000) | ((endX >> 16) & 0x0000FFFF);
				
				// Coordinates are truncated to int first, so edges that differ only by fractions
				// share a hash; Equals still tells them apart.
				return (int)(startX ^ startY ^ endX ^ endY);
			}
		}

		public class EdgeRef
		{
			public EdgeRef(EdgeEntry _edge, bool _flipped)
			{
				edge = _edge;
				flipped = _flipped;
			}

			public EdgeEntry edge;
			public bool flipped;
		}

		/// <summary>
		/// Wraps a float position in a class so it can be matched by PointRefComparer on exact
		/// coordinates.
		/// </summary>
		public class PointRef
		{
			public PointRef(float _posX, float _posY)
			{
				posX = _posX;
				posY = _posY;
			}
			public PointRef(Vector2 _pt)
			{
				posX = _pt.X;
				posY = _pt.Y;
			}
			public PointRef(Point _pt)
			{
				posX = _pt.x;
				posY = _pt.y;
			}

			public float posX;
			public float posY;
		}

		private partial class PointRefComparer : EqualityComparer<PointRef>
		{
			/// <summary>
			/// Points are equal only on exact float equality. A null on either side gives false.
			/// </summary>
			public override bool Equals(PointRef _pr1, PointRef _pr2)
			{
				if (_pr1 == null || _pr2 == null)
				{
					return false;
				}
				else if (_pr1.posX == _pr2.posX && _pr1.posY == _pr2.posY)
				{
					return true;
				}
				return false;
			}
		}


		/// <summary>
		/// Appends one colour to _destColours per entry of _srcpoints, in the same order. Each
		/// point is moved into gradient space, its position t between the focal circle (fx, fy, fr)
		/// and the outer circle (cx, cy, r) is found along the ray from the focal point, and the
		/// gradient is sampled at t.
		/// </summary>
		public static void SampleRadialGradientPoints(List<Point> _srcpoints, List<uint> _destColours, Matrix4 _worldToGradMatrix, GradientFillStyleData _gradientData, float _cx, float _cy, float _r, float _fx, float _fy, float _fr, bool _flipped)
		{
			Vector2 focalOffset = new Vector2(_fx - _cx, _fy - _cy);
			float fOffsetLength = focalOffset.Length;
			bool isDegenerate = false;

			// The focal circle must lie inside the outer circle. For example, c=(0,0), r=10,
			// f=(8,0), fr=3 gives 8+3 = 11 > 10, which is degenerate.
			if (fOffsetLength + _fr > _r)
			{
				isDegenerate = true;
			}

			if (!isDegenerate)
			{
				Vector2 adjustedFPos = new Vector2(_fx, _fy);
				// Pushes the focal point outward by 1/(1 - fr/r). For example, r=10, fr=2 and
				// focal offset (4,0) give a divisor of 1.25, so the adjusted focus is (5,0). When
				// fr is 0 the focus stays where it is.
				if (_cx != _fx || _cy != _fy)
				{
					if (_r > 0.0f)
					{
						float tempBut = 1.0f - (_fr / _r);
						float divisor = 1.0f / tempBut;
						adjustedFPos.X = _cx + focalOffset.X * divisor;
						adjustedFPos.Y = _cy + focalOffset.Y * divisor;
					}
				}
				
				Vector2 adjustedFocalOffset = new Vector2(adjustedFPos.X - _cx, adjustedFPos.Y - _cy);
				
				float adjustedfOffsetLength = adjustedFocalOffset.Length;

				// t maps a distance of fr to 0 and the rescaled circle edge to 1.
				float gradientRange = _r - _fr;

				// Only the Pad spread method clamps t; for any other method, t outside [0,1] is
				// passed on to SampleABGR unchanged.
				bool clampToRange = _gradientData.GradientSpreadMethod == eGradientSpreadMethod.Pad;

				for (int j = 0; j < _srcpoints.Count; j++)
				{
					Vector3 pt = new Vector3(_srcpoints[j].x, _srcpoints[j].y, 0.0f);
					Vector3 gradSpacePt = Vector3.TransformPosition(pt, _worldToGradMatrix);

					Vector2 ptOffset = new Vector2(gradSpacePt.X - adjustedFPos.X, gradSpacePt.Y - adjustedFPos.Y);
					float ptOffsetLength = ptOffset.Length;
					Vector2 ptOffsetNorm = ptOffset;
					// A point exactly at the focus keeps a zero direction vector, because
					// normalizing it would divide by zero.
					if (ptOffsetLength > 0.0f)
					{
						ptOffsetNorm.Normalize();
					}
					Vector2 perpOffsetNorm = new Vector2(ptOffsetNorm.Y, -ptOffsetNorm.X);	// right-hand side of the focal reveal edge
					// The distance from the circle centre to the line through the focus in this
					// point's direction.
					float perpDistance = Vector2.Dot(perpOffsetNorm, adjustedFocalOffset);

					if (perpDistance < 0.0f)
					{
						// On the wrong side of the reveal axis - flip to the right hand side
						
						perpOffsetNorm.X = -perpOffsetNorm.X;
						perpOffsetNorm.Y = -perpOffsetNorm.Y;

						perpDistance = - perpDistance;
					} 

					// SVG specification states that due to the angle of the focal reveal- line that radius length from opposite side of the circle from the focal point to the circle edge on the reveal axis is used for interpolation
					// This works out to be the focal reveal line centering point is always half radius, however radial points that come after the focal reveal point will have a dynamic radius length to the opposite side of the circle
					float adjustedRadius = 1.0f;
					float t;

					// When the ray passes through the centre, the distance from the focus to the
					// circle edge, as a fraction of r, is 1 - (direction . offset)/r. For example,
					// r=10, offset (5,0) and direction (1,0) give 0.5, so the edge is 5 units from
					// the focus.
					if (perpDistance == 0.0f)
					{
						adjustedRadius = 1.0f - (Vector2.Dot(ptOffsetNorm, adjustedFocalOffset) / _r);	// don't need to take into account any x/y scale adjustments here
					}
					else
					{
						// Find out what the distance is from this point to the reveal line
						float revealLineHypotenuseLength = (float)Math.Sin((float)Math.Acos(perpDistance / _r)) * _r;
						// Now find out where that hypotenuse passes through the circle origin
						// This is the closest point on the focal reveal line to this point
						Vector2 closestRevealLinePoint = new Vector2(_cx + perpOffsetNorm.X * perpDistance, _cy + perpOffsetNorm.Y * perpDistance);
						// And find out (and subtract) how much further along the focal reveal line it is
						float revealLinePointMag = Vector2.Dot(ptOffsetNorm, adjustedFPos) - Vector2.Dot(ptOffsetNorm, closestRevealLinePoint);

						// The half-chord sqrt(r^2 - d^2) is measured from the foot of the
						// perpendicular dropped from the centre. Subtracting how far the focus
						// lies along the ray from that foot gives the focus-to-edge distance. For
						// example, c=(0,0), r=10, f=(0,6) and direction (1,0) give d=6, a
						// half-chord of 8 and an offset of 0, so the edge is at (8,6) and
						// adjustedRadius is 0.8.
						adjustedRadius = (revealLineHypotenuseLength - revealLinePointMag) / _r;	// don't need to take into account any x/y scale adjustments here
					}

					// Dividing by adjustedRadius rescales the distance so the circle edge lands at
					// r in every direction. Continuing the centred example, a point 5 units out
					// with adjustedRadius 0.5 gives 10, and with fr=0 that is t = 1.
					t = (ptOffsetLength / adjustedRadius - _fr) / gradientRange;

					// Reverses the gradient direction, so t=0 and t=1 swap ends.
					if (_flipped)
					{
						t = 1.0f - t;
					}

					// Clip t so that we don't get weird results on the extremities of the fill pattern, caused by values ending up way outside of the [0.0,1.0] range
					if (clampToRange)
					{
						if (t > 1.0f)
						{
							t = 1.0f;
						}
						else if (t < 0.0f)
						{
							t = 0.0f;
						}
					}

					uint col = _gradientData.SampleABGR(t);
					_destColours.Add(col);
				}
			}
			else
			{
				// Degenerate gradient - fill with opaque white
				for (int j = 0; j < _srcpoints.Count; j++)
				{
					uint col = 0xffffffff;
					_destColours.Add(col);
				}
			}
		}

		/// <summary>
		/// Merges points with exactly equal coordinates, keeping the order of first occurrence, and
		/// remaps triangle indices to the merged list. For example, points A,B,A,C with tris
		/// [0,1,2, 2,1,3] become A,B,C with tris [0,1,0, 0,1,2]. Triangles that collapse this way
		/// are kept. If any per-point or line data is already present, the method logs and returns
		/// with the sub-shape unchanged, since that data indexes the old point list.
		/// </summary>
		public static void RemoveDuplicatePoints(GMSubShape _subShape)
		{
			if ((_subShape.pointColours != null && _subShape.pointColours.Count > 0) ||
				(_subShape.lines != null && _subShape.lines.Count > 0) ||
				(_subShape.lineTris != null && _subShape.lineTris.Count > 0) ||
				(_subShape.linePoints != null && _subShape.linePoints.Count > 0) ||
				(_subShape.AALines != null && _subShape.AALines.Count > 0) ||
				(_subShape.AAVectors != null && _subShape.AAVectors.Count > 0)
				)
			{
				Console.WriteLine("RemoveDuplicatePoints() - called at wrong time (sub shape has extra data)");
				return;
			}

			Dictionary<Vector2, int> pointsToIndexMap = new Dictionary<Vector2, int>();
			List<Point> points = new List<Point>();

			List<int> pointLookup = new List<int>(_subShape.points.Count); ;

			for (int i = 0; i < _subShape.points.Count; i++)
			{
				Vector2 point = new Vector2(_subShape.points[i].x, _subShape.points[i].y);
				int dstIndex = points.Count;

				if (pointsToIndexMap.TryGetValue(point, out int preExistingIndex))
				{
					dstIndex = preExistingIndex;
				}
				else
				{
					points.Add(new Point(point.X, point.Y));
					pointsToIndexMap.Add(point, dstIndex);
				}

				// pointLookup maps each old point index to its merged index, and the triangles are
				// rewritten through it.
				pointLookup.Add(dstIndex);
			}

			List<int> tris= new List<int>(_subShape.tris.Count);

			for (int i = 0; i < _subShape.tris.Count; i++)
			{
				tris.Add(pointLookup[_subShape.tris[i]]);
			}

			_subShape.points = points;
			_subShape.tris =tris;
		}

		/// <summary>
		/// Widens a 2D affine 3x3 matrix into a 4x4. Source rows 0 and 1 are copied as they are,
		/// and source row 2, which holds the translation in row-vector form, goes to row 3. Row 2
		/// of the result stays identity, so Z passes through unchanged.
		/// </summary>
		public static Matrix4 ConstructMatrix4FromMatrix3d(Matrix3d _src)
		{
			Matrix4 dst = Matrix4.Identity;

			dst.Row0.X = (float)_src.Row0.X;
			dst.Row0.Y = (float)_src.Row0.Y;
			dst.Row0.Z = (float)_src.Row0.Z;
			dst.Row1.X = (float)_src.Row1.X;
			dst.Row1.Y = (float)_src.Row1.Y;
			dst.Row1.Z = (float)_src.Row1.Z;
			dst.Row3.X = (float)_src.Row2.X;
			dst.Row3.Y = (float)_src.Row2.Y;
			dst.Row3.Z = (float)_src.Row2.Z;
			
			return dst;
		}



		// The root, the id lookup and the unsupported-element report are declared in SVGFile.cs;
		// SVGElementContainer in SVGFile.BasicShapeElements.cs.
		
		public SVGFile.SVGElement CreateSVGElementOfType(string _type)
		{
			// Maps an element's local name, case-sensitively, to a new element object. Supported
			// shapes, gradients and structural elements get their own classes. Known but
			// unsupported elements get SVGElement_unsupported with a category. Metadata, symbol
			// and title get a plain SVGElement, so they are kept in the tree without being
			// reported. Any other name, including XML text and comment nodes, returns null, and
			// callers then skip that node and its whole subtree.
			SVGElement resultChild = null;
			switch (_type)
			{
				case "a":
					resultChild = new SVGFile.SVGElement_a();
					break;
				case "animate":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Animation);
					break;
				case "animateMotion":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Animation);
					break;
				case "animateTransform":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Animation);
					break;
				case "circle":
					resultChild = new SVGFile.SVGElement_circle();
					break;
				case "clipPath":
					resultChild = new SVGFile.SVGElement_clipPath();
					break;
				case "defs":
					resultChild = new SVGFile.SVGElement_defs();
					break;
				case "desc":
					resultChild = new SVGFile.SVGElement_desc();
					break;
				case "ellipse":
					resultChild = new SVGFile.SVGElement_ellipse();
					break;
				case "feBlend":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feColorMatrix":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feComponentTransfer":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feComposite":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feConvolveMatrix":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feDiffuseLighting":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feDisplacementMap":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feDistantLight":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feDropShadow":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feFlood":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feFuncA":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feFuncB":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feFuncG":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feFuncR":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feGaussianBlur":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feImage":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feMerge":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feMergeNode":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feMorphology":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feOffset":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "fePointLight":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feSpecularLighting":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feSpotLight":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feTile":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "feTurbulence":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "filter":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Filters);
					break;
				case "foreignObject":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.ForeignObjects);
					break;
				case "g":
					resultChild = new SVGFile.SVGElement_g();
					break;
				case "hatch":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Hatching);
					break;
				case "hatchpath":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Hatching);
					break;
				case "image":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Images);
					break;
				case "line":
					resultChild = new SVGFile.SVGElement_line();
					break;
				case "linearGradient":
					resultChild = new SVGFile.SVGElement_linearGradient();
					break;
				case "marker":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Markers);
					break;
				case "mask":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Masks);
					break;
				case "metadata":
					resultChild = new SVGFile.SVGElement();
					break;
				case "mpath":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Animation);
					break;
				case "path":
					resultChild = new SVGFile.SVGElement_path();
					break;
				case "pattern":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Patterns);
					break;
				case "polygon":
					resultChild = new SVGFile.SVGElement_polygon();
					break;
				case "polyline":
					resultChild = new SVGFile.SVGElement_polyline();
					break;
				case "radialGradient":
					resultChild = new SVGFile.SVGElement_radialGradient();
					break;
				case "rect":
					resultChild = new SVGFile.SVGElement_rect();
					break;
				case "script":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Scripts);
					break;
				case "set":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Animation);
					break;
				case "stop":
					resultChild = new SVGFile.SVGElement_stop();
					break;
				case "style":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.StyleElements);
					break;
				case "svg":
					resultChild = new SVGFile.SVGElement_svg();
					break;
				case "switch":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.SwitchElements);
					break;
				case "symbol":
					resultChild = new SVGFile.SVGElement();
					break;
				case "text":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Text);
					break;
				case "textPath":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Text);
					break;
				case "title":
					resultChild = new SVGFile.SVGElement();
					break;
				case "tspan":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Text);
					break;
				case "use":
					resultChild = new SVGFile.SVGElement_use();
					break;
				case "view":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Views);
					break;
				case "vkern":
					resultChild = new SVGFile.SVGElement_unsupported(SVGFile.SVGElement_unsupported.ElementCategory.Text);
					break;
			}

			return resultChild; 
		}

		// Used for threaded parse
		public void AddNodeToList(List<SVGElementContainer> _list, SVGElement _parent, XmlNode _node)
		{
			// Adds elements in depth-first pre-order, so a parent always precedes its children and
			// index 0 holds the element made from the node first passed in. Elements are created
			// and linked here but not parsed.
			if (_node == null)
			{
				return;
			}

			SVGFile.SVGElement resultChild = CreateSVGElementOfType(_node.LocalName);
			if (resultChild != null)
			{
				SVGElementContainer container = new SVGElementContainer();
				container.node = _node;
				container.el = resultChild;
				_list.Add(container);

				// The parent and child links are set now, so the whole tree exists before the
				// parallel parse begins.
				resultChild.parent = _parent;
				if (_parent != null)
				{
					_parent.AddChild(resultChild);
				}

				for (int i = 0; i < _node.ChildNodes.Count; i++)
				{
					XmlNode childNode = _node.ChildNodes[i];
					AddNodeToList(_list, resultChild, childNode);
				}
				// Interior children get both sibling links in the loop, and then the two ends are
				// linked. With three children, the loop sets child 1 to point at children 0 and 2,
				// then child 0's next and child 2's prev are set. The first child's prev and the
				// last child's next are never set, and a single child gets no links at all.
				for (int i = 1; i < resultChild.children.Count - 1; i++)
				{
					resultChild.children[i].prevSibling = resultChild.children[i-1];
					resultChild.children[i].nextSibling= resultChild.children[i + 1];
				}
				if (resultChild.children.Count > 1)
				{
					resultChild.children[0].nextSibling = resultChild.children[1];
					resultChild.children[resultChild.children.Count - 1].prevSibling = resultChild.children[resultChild.children.Count - 2];
				}
			}
		}

		// Used for threaded parse
		public List<SVGElementContainer> GenerateSVGElementList(XmlNode _rootNode)
		{
			// The root node is added with a null parent.
			List<SVGElementContainer> result = new List<SVGElementContainer>();
			AddNodeToList(result, null, _rootNode);
			return result;
		}

		// Used for threaded parse
		public SVGElement ParseSVGElementList(List<SVGElementContainer> _elements)
		{
			// Each iteration parses one element from its own XML node. The id dictionary and the
			// unsupported counts are shared across threads, so they are changed only inside their
			// locks. With duplicate ids, the element processed last replaces earlier ones, and
			// which one that is depends on thread scheduling.
			int numElementsParsed = 0;

			System.Threading.Tasks.Parallel.For(0, _elements.Count, (i) =>
			{
				SVGElementContainer container = _elements[i];
				SVGElement el = container.el;
				el.Parse(container.node);

				// Check to see if the element has an ID, and store in the ID dictionary
				if (el.attribs.Get("id") is SVGAttribute_id idAttrib)
				{
					if (idAttrib.id != null)
					{
						lock (SVGElementsWithIDMutex)
						{
							if (SVGElementsWithID.ContainsKey(idAttrib.id))
							{
								StudioConsole.WriteLine("SVG element with ID {0} exists multiple times in file - replacing with new element", idAttrib.id); 
								SVGElementsWithID.Remove(idAttrib.id);
							}
							SVGElementsWithID.Add(idAttrib.id, el);
						}
					}
				}

				// Keeps a count per element name within each category, creating the inner
				// dictionary on the first hit for that category.
				if (el is SVGElement_unsupported unsupportedEl)
				{
					lock (UnsupportedSVGElementsMutex)
					{
						if (UnsupportedSVGElements.TryGetValue(unsupportedEl.category, out Dictionary<string, int> typeDict))
						{
							if (typeDict.TryGetValue(unsupportedEl.type, out int count))
							{
								typeDict[unsupportedEl.type] = count + 1;
							}
							else
							{
								typeDict.Add(unsupportedEl.type, 1);
							}
						}
						else
						{
							typeDict = new Dictionary<string, int>();
							typeDict.Add(unsupportedEl.type, 1);
							UnsupportedSVGElements.Add(unsupportedEl.category, typeDict);
						}
					}
				}
	
				// Make thread safe (no threads competing for the same memory location)
				Interlocked.Increment(ref numElementsParsed);
			});

			// Returns the root only when the first element is an svg element. ParseFromXML passes
			// a node named "svg", so that holds there.
			if (_elements.Count > 0 && _elements[0].el is SVGElement_svg)
			{
				return _elements[0].el;
			}

			return null;
		}

		/// <summary>
		/// A sequential, recursive alternative to the list-based parse. Each element is parsed and
		/// registered by id before its children, without locks, so on duplicate ids the later one
		/// in document order wins. Unsupported elements are not counted here. Returns null for a
		/// null node or an unrecognized name.
		/// </summary>
		public SVGFile.SVGElement ParseNode(SVGFile.SVGElement _parent, XmlNode _node)
		{
			if (_node == null)
			{
				return null;
			}

			SVGFile.SVGElement resultChild = CreateSVGElementOfType(_node.LocalName);
			if (resultChild != null)
			{
				resultChild.Parse(_node);
				resultChild.parent = _parent;
				if (_parent != null)
				{
					_parent.AddChild(resultChild);
				}

				// Check to see if the element has an ID, and store in the ID dictionary
				if (resultChild.attribs.Get("id") is SVGAttribute_id idAttrib)
				{
					if (idAttrib.id != null)
					{
						if (SVGElementsWithID.ContainsKey(idAttrib.id))
						{
							StudioConsole.WriteLine("SVG element with ID {0} exists multiple times in file - replacing with new element", idAttrib.id); 
							SVGElementsWithID.Remove(idAttrib.id);
						}
						SVGElementsWithID.Add(idAttrib.id, resultChild); 
					}
				}

				for (int i = 0; i < _node.ChildNodes.Count; i++)
				{
					XmlNode childNode = _node.ChildNodes[i];
					ParseNode(resultChild, childNode);
				}
				for (int i = 1; i < resultChild.children.Count - 1; i++)
				{
					resultChild.children[i].prevSibling = resultChild.children[i-1];
					resultChild.children[i].nextSibling= resultChild.children[i + 1];
				}
				if (resultChild.children.Count > 1)
				{
					resultChild.children[0].nextSibling = resultChild.children[1];
					resultChild.children[resultChild.children.Count - 1].prevSibling = resultChild.children[resultChild.children.Count - 2];
				}
			}

			return resultChild;
		}

		/// <summary>
		/// Returns false when given null or when no svg node is found. Otherwise it builds and
		/// parses the tree, replaces SVGroot, rebuilds both unsupported-element messages, or nulls
		/// them when nothing was found, and returns true.
		/// </summary>
		public bool ParseFromXML(XmlNode _node)
		{
			if (_node == null)
			{
				return false;
			}

			// If we were passed the root document, search for the SVG root node
			XmlNode current = _node;
			// Only the given node and its following siblings are checked; children are not
			// searched. An svg element nested deeper is therefore not found.
			while (current != null)
			{
				if (current.LocalName == "svg")
				{
					break;
				}
				current = current.NextSibling;
			}

			if (current != null)
			{
				// Threaded version
				List<SVGElementContainer> elements = GenerateSVGElementList(current);
				SVGroot = ParseSVGElementList(elements);
				
				if (UnsupportedSVGElements.Count > 0)
				{
					UnsupportedSVGElementsMessage = GenerateUnsupportedElementReport(UnsupportedSVGElements);					
					VerboseUnsupportedSVGElementsMessage = GenerateVerboseUnsupportedElementReport(UnsupportedSVGElements);
				}
				else
				{
					UnsupportedSVGElementsMessage = null;
					VerboseUnsupportedSVGElementsMessage = null;
				}

				return true;
			}

			return false;
		}

	}
}
