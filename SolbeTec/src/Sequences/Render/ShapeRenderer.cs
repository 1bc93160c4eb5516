/*
 * Draws a vector shape by pushing its triangulated style groups into primitive builders as
 * coloured triangle lists. Every point is transformed by a matrix, and every colour passes through
 * a ColorTransform. DrawShape triangulates the shape on first use, then runs a solid pass, an
 * overlay pass, or both. Each pass calls DrawStyleGroup once per group, which sends each sub-shape
 * to DrawSubShape along with the fill or line style it indexes. Transformed points and colours are
 * staged in two static buffers shared by all calls, and these grow when a sub-shape needs more
 * room.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Render;

public static class ShapeRenderer
{
	public static void DrawShape(GMShape _shape, Matrix4 _matrix, ColorTransform _colorMatrix, bool _drawSolid = true, bool _drawWireframe = false)
	{
		List<GMStyleGroup> styleGroups = _shape.styleGroups;
		// A shape with no style groups draws nothing and is not triangulated.
		if (styleGroups == null)
		{
			return;
		}

		if (!_shape.triangulated)
		{
			// Triangulation fills the tris and lineTris index lists that DrawSubShape reads.
			// Without those lists the triangle branches have nothing to emit.
			_shape.adapter<GMShapeAdapter>().Triangulate(TriangulatorFactory.Create());
		}

		if (_drawSolid)
		{
			foreach (GMStyleGroup styleGroup in styleGroups)
			{
				DrawStyleGroup(_shape, styleGroup, _matrix, _colorMatrix);
			}
		}

		if (_drawWireframe)
		{
			uint oldBlend = States.GetCurrent().GetRenderState(eRenderState.AlphaBlendEnable);
			uint oldSrc = States.GetCurrent().GetRenderState(eRenderState.SrcColourBlend);
			uint oldDest = States.GetCurrent().GetRenderState(eRenderState.DestColourBlend);

			// Blend state is saved first and restored afterwards so the overlay's blend mode does
			// not leak into later draws. The flush draws the solid pass's batched vertices under the
			// old mode before the new one is set.
			Graphics.VertexManager.Flush();
			States.GetCurrent().SetRenderState( eRenderState.AlphaBlendEnable, (uint)eBlendMode.MultiplyInverse);
			
			if (_drawSolid)
			{
				// When a solid pass sits underneath, the overlay uses a fixed colour. A fully
				// bright channel maps to 1.0 × -128 + 128 = 0 and a zero channel maps to 128, and
				// opaque alpha becomes 64. When there is no solid pass, the caller's transform is
				// kept.
				_colorMatrix = new ColorTransform(-128, -128, -128, 64, 128, 128, 128, 0);
			}

			foreach (GMStyleGroup styleGroup in styleGroups)
			{
				DrawStyleGroup(_shape, styleGroup, _matrix, _colorMatrix);
			}
			
			// Flushes the overlay's vertices while the multiply blend is still set, then restores
			// the three saved states.
			Graphics.VertexManager.Flush();
			States.GetCurrent().SetRenderState( eRenderState.AlphaBlendEnable, oldBlend);
			States.GetCurrent().SetRenderState( eRenderState.SrcColourBlend, oldSrc);
			States.GetCurrent().SetRenderState( eRenderState.DestColourBlend, oldDest);
		}
	}
	#region "Private members"
	
	/// <summary>
	/// Goes through the sub-shapes in order, drawing each one's fill and then its line style into a
	/// shared builder. Fill and line indices that fall outside their lists are skipped.
	/// </summary>
	private static void DrawStyleGroup(GMShape _shape, GMStyleGroup _styleGroup, Matrix4 _matrix, ColorTransform _colorMatrix)
	{
		List<GMSubShape> styleShapes = _styleGroup.shapes;
		if (styleShapes == null)
		{
			return;
		}

		List<FillStyleData> fillStyles = _styleGroup.fillStyles;
		List<LineStyleData> lineStyles = _styleGroup.lineStyleData;
		PrimitiveBuilder<VertexFormatXYC> builder = null;
		int prevBitmapId = -1;
		foreach (GMSubShape styleShape in styleShapes)
		{
			int fillStyle = styleShape.fillStyle1;
			if (fillStyle >= 0 && fillStyle < fillStyles.Count)
			{
				FillStyleData fillStyleObj = fillStyles[fillStyle];
				// A bitmap fill always ends the current builder and starts a new one, so each
				// bitmap-filled sub-shape gets its own batch.
				if (fillStyleObj is BitmapFillStyleData)
				{
					if (builder != null) builder.End();
					builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList);
					prevBitmapId = -1;
				}
				else if (builder == null || prevBitmapId != -1)
				{
					if (builder != null) builder.End();
					builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList);
					prevBitmapId = -1;
				}
				
				DrawSubShape(prevBitmapId == -1 ? null : new rect(_shape.minX, _shape.minY, _shape.maxX, _shape.maxY, false), styleShape, _matrix, builder, fillStyleObj, null, _colorMatrix);
			}
			
			int lineStyle = styleShape.lineStyle;
			if (lineStyle >= 0 && lineStyle < lineStyles.Count)
			{
				if (builder == null || prevBitmapId != -1)
				{
					if (builder != null) builder.End();
					builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList);
					prevBitmapId = -1;
				}
				
				LineStyleData lineStyleObj = lineStyles[lineStyle];
				FillStyleData fillStyleObj = null;
				// A line takes its colour from the fill style it indexes. An out-of-range index
				// passes null, and the line is drawn in white.
				int lineStyleFillStyleIndex = lineStyleObj.FillStyle;
				if (lineStyleFillStyleIndex >= 0 && lineStyleFillStyleIndex < fillStyles.Count)
				{
					fillStyleObj = fillStyles[lineStyleFillStyleIndex];
				}
				DrawSubShape(null, styleShape, _matrix, builder, fillStyleObj, lineStyleObj, _colorMatrix);
			}
		}
		// Ends the last builder. A group whose sub-shapes all had out-of-range styles never starts
		// one.
		if (builder != null) builder.End();
	}
	
	/// <summary>
	/// Fills are drawn only when no stroke style is passed, and DrawStyleGroup always passes one or
	/// the other. In both cases the points are first transformed into the shared buffer. They are
	/// then either emitted in order for a line-list builder, or expanded through the triangle index
	/// list, where each index selects one transformed point.
	/// </summary>
	private static void DrawSubShape(rect _rectForUVs, GMSubShape _subshape, Matrix4 _matrix, PrimitiveBuilder<VertexFormatXYC> _builder, FillStyleData _fillStyle, LineStyleData _strokeStyle, ColorTransform _colorMatrix)
	{
		Vector3 tpt = new Vector3(0);
		
		if(_fillStyle != null && _strokeStyle == null )
		{
			List<Point> points = _subshape.points;
			List<uint> pointColours = _subshape.pointColours;
			if (points != null)
			{
				// The buffer only grows, so entries beyond points.Count may hold values left over
				// from earlier sub-shapes. The tris indices must stay below points.Count.
				if (points.Count > ms_transpoints.Length)
				{
					ms_transpoints = new Vector3[points.Count];
				}
				for (int i = 0; i < points.Count; ++i)
				{
					tpt.X = points[i].x;
					tpt.Y = points[i].y;
					Vector3.TransformPosition( tpt, _matrix, out ms_transpoints[i] );
				}
				
				bool drawPointColours = false;
				// Per-point colours are used only for gradient fills whose colour list has exactly
				// one entry per point. These colours are packed in ABGR order, which is why
				// GetUintColourFromAbgr is used.
				if(_fillStyle is GradientFillStyleData && pointColours != null && pointColours.Count == points.Count )
				{
					if (pointColours.Count > ms_transcolours.Length)
					{
						ms_transcolours = new uint[pointColours.Count];
					}
					for (int i = 0; i < pointColours.Count; ++i)
					{
						ms_transcolours[i] = _colorMatrix.GetUintColourFromAbgr(pointColours[i]);
					}
					
					drawPointColours = true;
				}
				
				if(_builder.GetPrimType() == ePrimType.LineList)
				{
					Colour fillcolour = Colour.White;
					if(_fillStyle is GradientFillStyleData && pointColours != null && pointColours.Count == points.Count)
					{
						// A line list needs at least two points to form a segment.
						if (points.Count > 1)
						{
							if (drawPointColours)
							{
								for (int i = 0; i < points.Count; ++i)
								{
									_builder.AddXYC(ms_transpoints[i].X, ms_transpoints[i].Y, ms_transcolours[i]);
								}
							}
							else
							{
								for (int i = 0; i < points.Count; ++i)
								{
									_builder.AddXYC( ms_transpoints[i].X, ms_transpoints[i].Y, pointColours[i] );
								}
							}
						}
					}
					else
					{
						// Fills that are neither solid nor matching gradients, bitmap fills
						// included, keep the untransformed Colour.White.
						SolidFillStyleData temp = _fillStyle as SolidFillStyleData;
						if(temp != null)
						{
							fillcolour = ColorTransform.GetColourFromRgba(temp.rgba, _colorMatrix);
						}
						if (points.Count > 1)
						{
							for (int i = 0; i < points.Count; ++i)
							{
								_builder.AddXYC(ms_transpoints[i].X, ms_transpoints[i].Y, fillcolour);
							}
						}
					}
				}
				else
				{
					List<int> tris = _subshape.tris;
					if(tris != null)
					{
						Colour fillcolour = Colour.White;
						if(_fillStyle is GradientFillStyleData && pointColours != null && pointColours.Count == points.Count)
						{
							if (drawPointColours)
							{
								for(int i = 0; i < tris.Count; ++i)
								{
									_builder.AddXYC( ms_transpoints[tris[i]].X, ms_transpoints[tris[i]].Y, ms_transcolours[tris[i]] );
								}
							}
							else
							{
								for(int i = 0; i < tris.Count; ++i)
								{
									_builder.AddXYC( ms_transpoints[tris[i]].X, ms_transpoints[tris[i]].Y, pointColours[tris[i]] );
								}
							}
						}
						else
						{
							SolidFillStyleData temp = _fillStyle as SolidFillStyleData;
							if(temp != null)
							{
								fillcolour = ColorTransform.GetColourFromRgba(temp.rgba, _colorMatrix);
							}
							for(int i = 0; i < tris.Count; ++i)
							{
								_builder.AddXYC( ms_transpoints[tris[i]].X, ms_transpoints[tris[i]].Y, fillcolour );
							}
						}
					}
				}
			}
		}
		if(_strokeStyle != null )
		{
			// Strokes use their own outline points and lineTris, overwriting the point buffer used
			// by the fill path. Their colour comes only from a solid fill, and is white otherwise.
			List<Point> linePoints = _subshape.linePoints;
			if (linePoints != null)
			{
				if (linePoints.Count > ms_transpoints.Length)
				{
					ms_transpoints = new Vector3[linePoints.Count];
				}

				for (int i = 0; i < linePoints.Count; ++i)
				{
					tpt.X = linePoints[i].x;
					tpt.Y = linePoints[i].y;
					Vector3.TransformPosition( tpt, _matrix, out ms_transpoints[i] );
				}
				
				if(_builder.GetPrimType() == ePrimType.LineList )
				{
					Colour fillcolour = Colour.White;
					SolidFillStyleData temp = _fillStyle as SolidFillStyleData;
					
					if(temp != null)
					{
						fillcolour = ColorTransform.GetColourFromRgba(temp.rgba, _colorMatrix);
					}
					if (linePoints.Count > 1)
					{
						for (int i = 0; i < linePoints.Count; ++i)
						{
							_builder.AddXYC(ms_transpoints[i].X, ms_transpoints[i].Y, fillcolour);
						}
					}
				}
				else
				{
					List<int> tris = _subshape.lineTris;
					if(tris != null)
					{
						Colour fillcolour = Colour.White;
						SolidFillStyleData temp = _fillStyle as SolidFillStyleData;
						if(temp != null)
						{
							fillcolour = ColorTransform.GetColourFromRgba(temp.rgba, _colorMatrix);
						}
						for(int i = 0; i < tris.Count; ++i)
						{
							_builder.AddXYC( ms_transpoints[tris[i]].X, ms_transpoints[tris[i]].Y, fillcolour );
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Static staging buffers reused across calls so nothing is allocated per sub-shape. They start
	/// empty and are replaced with larger arrays whenever a sub-shape has more points or colours
	/// than they hold.
	/// </summary>
	private static Vector3[] ms_transpoints = [];
	private static uint[] ms_transcolours = [];
	
	#endregion
}
