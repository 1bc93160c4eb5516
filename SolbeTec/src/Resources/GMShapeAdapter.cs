using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.Graphics
{
	/// <summary>
	/// Editor side of a vector shape: holds the parsed SVG it was made from, builds the shape's
	/// style groups from it, triangulates them and maps the shape's bounds into a view rectangle.
	/// </summary>
	public class GMShapeAdapter : ResourceAdapter
	{
		/// <summary>The parsed SVG the shape is built from; null until ParseSVG succeeds.</summary>
		public SVGFile m_SVGFile;

		public GMShapeAdapter(ResourceBase _res) : base(_res)
		{
		}

		private GMShape Shape => Resource as GMShape;

		public bool HasSVGFile() => m_SVGFile?.SVGroot != null;

		public bool ParseSVG(byte[] _buffer)
		{
			if (_buffer == null)
				return false;
			using (var stream = new MemoryStream(_buffer))
				return ParseSVG(stream);
		}

		public bool ParseSVG(string _filename)
		{
			string path = MacroExpansion.Expand(_filename);
			if (!File.Exists(path))
				return false;
			using (var stream = File.OpenRead(path))
				return ParseSVG(stream);
		}

		private bool ParseSVG(Stream _stream)
		{
			var doc = new XmlDocument { XmlResolver = null };
			try
			{
				doc.Load(XmlReader.Create(_stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
			}
			catch (XmlException _e)
			{
				Log.WriteLine(eLog.Critical, "SVG parse failed: " + _e.Message);
				return false;
			}
			var svg = new SVGFile();
			if (!svg.ParseFromXML(doc.DocumentElement) || svg.SVGroot == null)
				return false;
			m_SVGFile = svg;
			return true;
		}

		/// <summary>
		/// Rebuilds the shape from the parsed SVG at the given precision: every element adds its
		/// fills and strokes to one style group, walking the tree with a context per element.
		/// False when there is no parsed SVG or the build was cancelled.
		/// </summary>
		public bool CreateFromSVG(float _precision, CancellationToken _token)
		{
			GMShape shape = Shape;
			if (shape == null || !HasSVGFile())
				return false;

			var group = new GMStyleGroup();
			var contexts = new Stack<SVGFile.SVGContext>();
			contexts.Push(new SVGFile.SVGContext());
			if (!AddElement(m_SVGFile.SVGroot, group, contexts, _precision, _token))
				return false;

			shape.styleGroups = new List<GMStyleGroup> { group };
			shape.precision = _precision;
			shape.triangulated = true;
			UpdateBounds(shape);
			return true;
		}

		private bool AddElement(SVGFile.SVGElement _element, GMStyleGroup _group, Stack<SVGFile.SVGContext> _contexts, float _precision, CancellationToken _token)
		{
			if (_token.IsCancellationRequested)
				return false;
			_contexts.Push(new SVGFile.SVGContext(_contexts.Peek()));
			try
			{
				if (_element.UpdateSVGContext(_contexts))
				{
					_element.AddToStyleGroup(_group, _contexts, _precision, m_SVGFile.SVGElementsWithID);
					foreach (SVGFile.SVGElement child in _element.children)
					{
						if (!AddElement(child, _group, _contexts, _precision, _token))
							return false;
					}
				}
			}
			finally
			{
				_contexts.Pop();
			}
			return true;
		}

		private static void UpdateBounds(GMShape _shape)
		{
			if (GetVertexBounds(_shape, out float minx, out float miny, out float maxx, out float maxy))
			{
				_shape.minX = minx;
				_shape.minY = miny;
				_shape.maxX = maxx;
				_shape.maxY = maxy;
			}
		}

		/// <summary>The bounds of every point of every sub shape; false when the shape has none.</summary>
		public bool GetVertexBounds(out float _minx, out float _miny, out float _maxx, out float _maxy)
			=> GetVertexBounds(Shape, out _minx, out _miny, out _maxx, out _maxy);

		private static bool GetVertexBounds(GMShape _shape, out float _minx, out float _miny, out float _maxx, out float _maxy)
		{
			_minx = _miny = float.MaxValue;
			_maxx = _maxy = float.MinValue;
			bool any = false;
			foreach (GMStyleGroup group in _shape?.styleGroups ?? new List<GMStyleGroup>())
			{
				foreach (GMSubShape sub in group.shapes)
				{
					if (sub.points == null)
						continue;
					foreach (Point p in sub.points)
					{
						any = true;
						_minx = Math.Min(_minx, p.x);
						_miny = Math.Min(_miny, p.y);
						_maxx = Math.Max(_maxx, p.x);
						_maxy = Math.Max(_maxy, p.y);
					}
				}
			}
			if (!any)
				_minx = _miny = _maxx = _maxy = 0;
			return any;
		}

		/// <summary>
		/// Fills the triangle list of every closed sub shape the importer did not triangulate.
		/// </summary>
		public void Triangulate(ITriangulator _triangulator)
		{
			GMShape shape = Shape;
			if (shape?.styleGroups == null)
				return;
			foreach (GMStyleGroup group in shape.styleGroups)
			{
				foreach (GMSubShape sub in group.shapes)
				{
					if (sub.preTriangulated || sub.points == null || sub.points.Count < 3)
						continue;
					if (_triangulator.Process(new List<Point>(sub.points), true, out List<int> tris))
						sub.tris = new ResourceList<int>(tris);
				}
			}
			shape.triangulated = true;
		}

		/// <summary>Maps the shape's bounds onto the rectangle, stretching each axis to fit.</summary>
		public Matrix4 GetViewMatrix(float _x, float _y, float _w, float _h)
		{
			GMShape shape = Shape;
			float sw = shape.maxX - shape.minX, sh = shape.maxY - shape.minY;
			float sx = sw > 0 ? _w / sw : 1, sy = sh > 0 ? _h / sh : 1;
			return Matrix4.Mult(Matrix4.CreateTranslation(-shape.minX, -shape.minY, 0),
				Matrix4.Mult(Matrix4.CreateScale(sx, sy, 1), Matrix4.CreateTranslation(_x, _y, 0)));
		}

		/// <summary>
		/// Maps the shape's bounds into the rectangle with one scale for both axes, centred on the
		/// axis with room to spare.
		/// </summary>
		public Matrix4 GetUniformViewMatrix(float _x, float _y, float _w, float _h)
		{
			GMShape shape = Shape;
			float sw = shape.maxX - shape.minX, sh = shape.maxY - shape.minY;
			float s = Math.Min(sw > 0 ? _w / sw : 1, sh > 0 ? _h / sh : 1);
			float ox = _x + (_w - sw * s) * 0.5f, oy = _y + (_h - sh * s) * 0.5f;
			return Matrix4.Mult(Matrix4.CreateTranslation(-shape.minX, -shape.minY, 0),
				Matrix4.Mult(Matrix4.CreateScale(s, s, 1), Matrix4.CreateTranslation(ox, oy, 0)));
		}

		/// <summary>
		/// Builds a stroke of the given width along the points as a strip of left/right vertex pairs:
		/// mitred joins (cut back to the miter limit), and square caps pushing the open ends out by half
		/// the width. A loop ends on its first pair again.
		/// </summary>
		public static void GenerateLineGeometry(List<Vector2> _points, bool _isLoop, float _width, float _miterLimit,
			eLineJoinStyle _join, eLineCapStyle _startCap, eLineCapStyle _endCap, out List<Vector2> _geometry)
		{
			_geometry = new List<Vector2>();
			int n = _points.Count;
			if (n < 2)
				return;
			float half = _width * 0.5f;
			for (int i = 0; i < n; i++)
			{
				Vector2 p = _points[i];
				bool first = i == 0 && !_isLoop, last = i == n - 1 && !_isLoop;
				Vector2 prev = _points[(i + n - 1) % n], next = _points[(i + 1) % n];
				Vector2 dIn = Normalise(new Vector2(p.X - prev.X, p.Y - prev.Y));
				Vector2 dOut = Normalise(new Vector2(next.X - p.X, next.Y - p.Y));
				if (first) dIn = dOut;
				if (last) dOut = dIn;
				Vector2 nrm = Normalise(new Vector2(-(dIn.Y + dOut.Y), dIn.X + dOut.X));
				float cos = nrm.X * -dIn.Y + nrm.Y * dIn.X;
				float len = cos > 1e-4f ? half / cos : half;
				if (_join != eLineJoinStyle.Miter || len > _miterLimit * half)
					len = Math.Min(len, half * Math.Max(1f, _miterLimit));
				if ((first && _startCap == eLineCapStyle.Square) || (last && _endCap == eLineCapStyle.Square))
				{
					float push = first ? -half : half;
					p = new Vector2(p.X + dIn.X * push, p.Y + dIn.Y * push);
				}
				_geometry.Add(new Vector2(p.X + nrm.X * len, p.Y + nrm.Y * len));
				_geometry.Add(new Vector2(p.X - nrm.X * len, p.Y - nrm.Y * len));
			}
			if (_isLoop)
			{
				_geometry.Add(_geometry[0]);
				_geometry.Add(_geometry[1]);
			}
		}

		private static Vector2 Normalise(Vector2 _v)
		{
			float l = _v.Length;
			return l > 0 ? new Vector2(_v.X / l, _v.Y / l) : new Vector2(0, 0);
		}
	}
}
