/*
 * Builds triangle geometry for stroked polylines. Segments are index pairs into _points, with x as
 * the start and y as the end. AddLineJoin and AddLineCap append vertices to _outPoints and index
 * triples to _outTris. Both rely on one convention: each call ends by appending a vertex pair
 * across the line width, and the next call forms a quad from those last two vertices and its own
 * new pair, using Count - 4 to Count - 1. A start cap or first join therefore only lays down a
 * pair, and a later call closes the quad.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Vector
{
	public static class VectorHelper
	{
		/// <summary>
		/// Emits the corner where the previous segment (A to B) meets the current one (C to D),
		/// centred on B. Bevel is turned into a limited Miter, and Round builds a short arc. Each
		/// path finishes with a vertex pair across the width for the next quad. _startOfLine skips
		/// the triangles that link back to a previous pair. In the Round and limited Miter paths,
		/// _endOfLine emits only a pair that closes the previous segment with one quad.
		/// </summary>
		public static void AddLineJoin(
			List<ipoint> _points,
			List<ipoint> _lines,
			List<ipoint> _outPoints,
			List<int> _outTris,
			int _lineIDPrev,
			int _lineIDCurr,
			bool _startOfLine,
			bool _endOfLine,
			int _lineWidth,
			float _miterLimitFactor,
			eLineJoinStyle _joinStyle,
			float _curvePrecision)
		{
			Vector2 posA, posB, posC, posD;

			posA = new Vector2(_points[_lines[_lineIDPrev].x]);
			posB = new Vector2(_points[_lines[_lineIDPrev].y]);
			posC = new Vector2(_points[_lines[_lineIDCurr].x]);
			posD = new Vector2(_points[_lines[_lineIDCurr].y]);

			Vector2 lineAB, lineCD;

			lineAB = new Vector2(posB.X - posA.X, posB.Y - posA.Y);
			lineCD = new Vector2(posD.X - posC.X, posD.Y - posC.Y);

			lineAB.Normalize();
			lineCD.Normalize();

			Vector2 lineNormAB, lineNormCD;

			// Each normal is the direction turned a quarter turn, (x, y) to (y, -x), so both lie
			// on the same side of their segments.
			lineNormAB = new Vector2(lineAB.Y, -lineAB.X);
			lineNormCD = new Vector2(lineCD.Y, -lineCD.X);

			Vector2 halfAngle;

			// Bisector of the two normals; every miter tip and inner point lies along it from B.
			halfAngle = new Vector2(lineNormAB.X + lineNormCD.X, lineNormAB.Y + lineNormCD.Y);
			halfAngle.Normalize();

			// Cosine of half the angle between the normals. Example: a 90-degree turn gives about
			// 0.707, and a straight run gives 1.
			float cosHalfAngle = Vector2.Dot(halfAngle, lineNormAB);

			float miterLength = 1.0f;

			// Rounding can push the dot product just over 1 on nearly collinear segments. The
			// clamp also forces an unlimited Miter, so the straight case is a plain pair.
			if (cosHalfAngle > 1.0f)
			{
				cosHalfAngle = 1.0f;

				_joinStyle = eLineJoinStyle.Miter;
				_miterLimitFactor = 0.0f;
			}

			// Tip distance for a unit half-width; it stays 1 when the cosine is zero or negative.
			// Example: 0.707 gives about 1.414.
			if (cosHalfAngle > 0.0f)
			{
				miterLength = 1.0f / cosHalfAngle;
			}

			// Tip distance in point units, capped at twice the width. Example: width 10 at 90
			// degrees gives 7.07, while a sharp turn with cosine 0.1 would give 50 and is cut to
			// 20.
			float miterLimit = miterLength * 0.5f * _lineWidth;
			float miterMaximum = 4f;

			if (miterLimit > miterMaximum * 0.5f * _lineWidth)
			{
				miterLimit = miterMaximum * 0.5f * _lineWidth;
			}

			Vector2 miterNormal = new Vector2(halfAngle.X * miterLimit, halfAngle.Y * miterLimit);

			// True when the current segment has no component along the previous normal. Then the
			// outer corner is on the +normal side and the inner point is B minus miterNormal;
			// otherwise the sides swap.
			bool doInsideMiterLoop = (Vector2.Dot(lineNormAB, lineCD) <= 0f);

			// This is B, the shared joint; every vertex below is an offset from it.
			Vector2 insideMiter = new Vector2(_points[_lines[_lineIDPrev].y]);
			// Bevel becomes a Miter with limit 2 - miterLength, floored at 0.1. Example: at 90
			// degrees miterLength is 1.414 and the limit is 0.586, below miterDot, so the limited
			// path cuts the tip. On a straight run both are 1 and nothing is cut.
			if (_joinStyle == eLineJoinStyle.Bevel)
			{
				_miterLimitFactor = 2.0f - miterLength;

				if (_miterLimitFactor < 0.1f)
				{
					_miterLimitFactor = 0.1f;
				}

				_joinStyle = eLineJoinStyle.Miter;
			}

			switch (_joinStyle)
			{
				case eLineJoinStyle.Round:
					{
						// Three arc points, each half a width from B: the two edge offsets and one
						// between them.
						int numPoints = 3;
						// Angle between the normals, split into numPoints - 1 equal steps; at 90
						// degrees each step is 45 degrees.
						float fullAngle = (float)System.Math.Acos(cosHalfAngle) * 2.0f;
						List<Vector2> outsideMiter = new List<Vector2>();

						float angleIncrement = fullAngle / (numPoints - 1);
						Vector2 pointPos;

						// The arc starts on the outer side of B, and the sign of the step sets
						// which way it sweeps.
						if (doInsideMiterLoop)
						{
							pointPos = new Vector2(lineNormAB.X, lineNormAB.Y);
							angleIncrement = -angleIncrement;
						}
						else
						{
							pointPos = new Vector2(-lineNormAB.X, -lineNormAB.Y);
						}

						pointPos.X *= 0.5f * _lineWidth;
						pointPos.Y *= 0.5f * _lineWidth;

						float currentAngle = angleIncrement;
						float[] rotMatrix = new float[4];

						outsideMiter.Add(new Vector2(insideMiter.X + pointPos.X, insideMiter.Y + pointPos.Y));

						for (int i = 1; i < numPoints; i++)
						{
							// Each step rotates the original pointPos by the accumulated angle
							// instead of rotating the previous result, so rounding does not build
							// up.
							rotMatrix[0] = (float)System.Math.Cos(currentAngle);
							rotMatrix[1] = (float)System.Math.Sin(currentAngle);

							rotMatrix[2] = -rotMatrix[1];
							rotMatrix[3] = rotMatrix[0];

							Vector2 pointPosRot = new Vector2(pointPos.X * rotMatrix[0] + pointPos.Y * rotMatrix[1], pointPos.X * rotMatrix[2] + pointPos.Y * rotMatrix[3]);

							outsideMiter.Add(new Vector2(insideMiter.X + pointPosRot.X, insideMiter.Y + pointPosRot.Y));

							currentAngle += angleIncrement;
						}

						// At the line's end only the first arc point and the inner point are kept,
						// closing the previous segment with one quad; the arc itself is not drawn.
						if (_endOfLine)
						{
							if (doInsideMiterLoop)
							{
								_outPoints.Add(new ipoint(insideMiter.X - miterNormal.X, insideMiter.Y - miterNormal.Y));
								_outPoints.Add(new ipoint(outsideMiter[0].X, outsideMiter[0].Y));
							}
							else
							{
								_outPoints.Add(new ipoint(outsideMiter[0].X, outsideMiter[0].Y));
								_outPoints.Add(new ipoint(insideMiter.X + miterNormal.X, insideMiter.Y + miterNormal.Y));
							}

							_outTris.Add(_outPoints.Count - 4);
							_outTris.Add(_outPoints.Count - 3);
							_outTris.Add(_outPoints.Count - 2);
							_outTris.Add(_outPoints.Count - 2);
							_outTris.Add(_outPoints.Count - 3);
							_outTris.Add(_outPoints.Count - 1);
						}
						else
						{
							// All arc points except the last go first. The inner point and last
							// arc point follow, so those two end the list as the pair for the next
							// quad.
							int baseID = _outPoints.Count;

							for (int i = 0; i < outsideMiter.Count - 1; i++)
							{
								_outPoints.Add(new ipoint(outsideMiter[i].X, outsideMiter[i].Y));
							}

							if (doInsideMiterLoop)
							{
								_outPoints.Add(new ipoint(insideMiter.X - miterNormal.X, insideMiter.Y - miterNormal.Y));
								_outPoints.Add(new ipoint(outsideMiter[outsideMiter.Count - 1].X, outsideMiter[outsideMiter.Count - 1].Y));

								// Two triangles join the previous pair (baseID - 2, baseID - 1) to
								// the first arc point and the inner point.
								if (!_startOfLine)
								{
									_outTris.Add(baseID - 2); //# previous line, end, outer corner;
									_outTris.Add(baseID - 1); //# previous line, end, inner corner;
									_outTris.Add(baseID + (outsideMiter.Count - 1)); //# corner tip;

									_outTris.Add(baseID + (outsideMiter.Count - 1)); //# corner tip;
									_outTris.Add(baseID - 1);
									_outTris.Add(baseID);
								}
								// Fan from the inner point across the arc. With three arc points
								// this loop adds one triangle, and the lines after it add the
								// last.
								for (int i = 0; i < outsideMiter.Count - 2; i++)
								{
									_outTris.Add(baseID + (outsideMiter.Count - 1));
									_outTris.Add(baseID + i);
									_outTris.Add(baseID + i + 1);
								}

								_outTris.Add(baseID + (outsideMiter.Count - 1));
								_outTris.Add(baseID + (outsideMiter.Count - 2));
								_outTris.Add(baseID + outsideMiter.Count);; //# next line, end, outer corner;
							}
							else
							{
								// Here all three arc points come before the inner point, so the
								// pair left at the end is (last arc point, inner point).
								_outPoints.Add(new ipoint(outsideMiter[outsideMiter.Count - 1].X, outsideMiter[outsideMiter.Count - 1].Y));
								_outPoints.Add(new ipoint(insideMiter.X + miterNormal.X, insideMiter.Y + miterNormal.Y));

								if (!_startOfLine)
								{
									_outTris.Add(baseID - 2); //# previous line, end, inner corner;
									_outTris.Add(baseID - 1); //# previous line, end, outer corner;
									_outTris.Add(baseID); //# corner tip;

									_outTris.Add(baseID); //# corner tip;
									_outTris.Add(baseID - 1);
									_outTris.Add(baseID + outsideMiter.Count); //# next line, end, inner corner;
								}

								// Fan from the inner point, at baseID + 3 with three arc points,
								// across each pair of neighbouring arc points.
								for (int i = 0; i < outsideMiter.Count - 1; i++)
								{
									_outTris.Add(baseID + i);
									_outTris.Add(baseID + outsideMiter.Count);
									_outTris.Add(baseID + i + 1);
								}
							}
						}

						break;
					}

				case eLineJoinStyle.Miter:
					{
						// miterDot starts as miterLength and is cut to _miterLimitFactor when that
						// is positive and smaller; a zero factor means no limit.
						float miterDot = 1.0f;
						bool miterLimited = false;

						if (cosHalfAngle > 0f)
						{
							miterDot = 1.0f / cosHalfAngle;

							if (_miterLimitFactor > 0f && miterDot > _miterLimitFactor)
							{
								miterDot = _miterLimitFactor;
								miterLimited = true;
							}
						}

						// Full miter: one pair at B minus and plus miterNormal, plus a quad back
						// to the previous pair unless this is the first join.
						if (!miterLimited)
						{
							_outPoints.Add(new ipoint(insideMiter.X - miterNormal.X, insideMiter.Y - miterNormal.Y));
							_outPoints.Add(new ipoint(insideMiter.X + miterNormal.X, insideMiter.Y + miterNormal.Y));

							if (!_startOfLine)
							{
								_outTris.Add(_outPoints.Count - 4);
								_outTris.Add(_outPoints.Count - 3);
								_outTris.Add(_outPoints.Count - 2);
								_outTris.Add(_outPoints.Count - 2);
								_outTris.Add(_outPoints.Count - 3);
								_outTris.Add(_outPoints.Count - 1);
							}
						}
						else
						{
							if (doInsideMiterLoop)
							{
								// Unit-width construction. miterStretchFactor is the fraction of
								// the way from outAngleMitterEnd toward halfAngleMitterStart. It
								// is 1 when miterDot equals miterLength, and smaller limits pull
								// the cut points back from the tip.
								Vector2 halfAngleMitterStart = new Vector2(halfAngle.X * miterLength * 0.5f, halfAngle.Y * miterLength * 0.5f);
								Vector2 outAngleMitterStart = new Vector2(-halfAngleMitterStart.X, -halfAngleMitterStart.Y);
								Vector2 outAngleMitterEnd = new Vector2(outAngleMitterStart.X + lineNormAB.X, outAngleMitterStart.Y + lineNormAB.Y);
								Vector2 outAngleMitterVector = new Vector2(halfAngleMitterStart.X - outAngleMitterEnd.X, halfAngleMitterStart.Y - outAngleMitterEnd.Y);
								float halfAngleTandPrev = Vector2.Dot(halfAngle, outAngleMitterEnd);
								float miterStretchFactor = (((miterDot * 0.5f) - halfAngleTandPrev) / (miterLength * 0.5f - halfAngleTandPrev));
								Vector2 outMiterPos = new Vector2(outAngleMitterEnd.X + (outAngleMitterVector.X * miterStretchFactor), outAngleMitterEnd.Y + (outAngleMitterVector.Y * miterStretchFactor));
								// Matching cut point on the current segment's side: lineNormCD
								// replaces lineNormAB, and the fraction is the same.
								Vector2 inMiterPos = new Vector2((outAngleMitterStart.X + lineNormCD.X) + ((halfAngleMitterStart.X - (outAngleMitterStart.X + lineNormCD.X)) * miterStretchFactor), (outAngleMitterStart.Y + lineNormCD.Y) + ((halfAngleMitterStart.Y - (outAngleMitterStart.Y + lineNormCD.Y)) * miterStretchFactor));

								// At the line's end only the previous-side cut point is kept with
								// the inner point, so the segment closes without a bevel.
								if (_endOfLine)
								{
									_outPoints.Add(new ipoint(insideMiter.X - miterNormal.X, insideMiter.Y - miterNormal.Y));
									_outPoints.Add(new ipoint(insideMiter.X + outMiterPos.X * _lineWidth, insideMiter.Y + outMiterPos.Y * _lineWidth));
								}
								else
								{
									// Otherwise three vertices: previous-side cut, inner point,
									// current-side cut. The last two become the pair for the next
									// quad.
									_outPoints.Add(new ipoint(insideMiter.X + (outMiterPos.X * _lineWidth), insideMiter.Y + (outMiterPos.Y * _lineWidth)));
									_outPoints.Add(new ipoint(insideMiter.X - miterNormal.X, insideMiter.Y - miterNormal.Y));
									_outPoints.Add(new ipoint(insideMiter.X + inMiterPos.X * _lineWidth, insideMiter.Y + inMiterPos.Y * _lineWidth));
								}

								if (_endOfLine)
								{
									_outTris.Add(_outPoints.Count - 4);
									_outTris.Add(_outPoints.Count - 3);
									_outTris.Add(_outPoints.Count - 2);
									_outTris.Add(_outPoints.Count - 2);
									_outTris.Add(_outPoints.Count - 3);
									_outTris.Add(_outPoints.Count - 1);
								}
								else
								{
									if (!_startOfLine)
									{
										// Quad from the previous pair to the previous-side cut and
										// the inner point.
										_outTris.Add(_outPoints.Count - 5);
										_outTris.Add(_outPoints.Count - 4);
										_outTris.Add(_outPoints.Count - 2);

										_outTris.Add(_outPoints.Count - 2);
										_outTris.Add(_outPoints.Count - 4);
										_outTris.Add(_outPoints.Count - 3);
									}

									// Bevel triangle across the cut tip.
									_outTris.Add(_outPoints.Count - 1);
									_outTris.Add(_outPoints.Count - 2);
									_outTris.Add(_outPoints.Count - 3);
								}
							}
							else
							{
								// Mirror of the branch above for a turn the other way: the
								// bisector and normal terms change sign, and the inner point is B
								// plus miterNormal.
								Vector2 halfAngleMitterStart = new Vector2(-halfAngle.X * miterLength * 0.5f, -halfAngle.Y * miterLength * 0.5f);
								Vector2 outAngleMitterStart = new Vector2(-halfAngleMitterStart.X, -halfAngleMitterStart.Y);
								Vector2 outAngleMitterEnd = new Vector2(outAngleMitterStart.X - lineNormAB.X, outAngleMitterStart.Y - lineNormAB.Y);

								Vector2 outAngleMitterVector = new Vector2(halfAngleMitterStart.X - outAngleMitterEnd.X, halfAngleMitterStart.Y - outAngleMitterEnd.Y);

								float halfAngleTandPrev = -Vector2.Dot(halfAngle, outAngleMitterEnd);

								float miterStretchFactor = (((miterDot * 0.5f) - halfAngleTandPrev) / (miterLength * 0.5f - halfAngleTandPrev));

								Vector2 outMiterPos = new Vector2(outAngleMitterEnd.X + (outAngleMitterVector.X * miterStretchFactor), outAngleMitterEnd.Y + (outAngleMitterVector.Y * miterStretchFactor));
								Vector2 inMiterPos = new Vector2((outAngleMitterStart.X - lineNormCD.X) + ((halfAngleMitterStart.X - (outAngleMitterStart.X - lineNormCD.X)) * miterStretchFactor), (outAngleMitterStart.Y - lineNormCD.Y) + ((halfAngleMitterStart.Y - (outAngleMitterStart.Y - lineNormCD.Y)) * miterStretchFactor));

								if (_endOfLine)
								{
									_outPoints.Add(new ipoint(insideMiter.X + outMiterPos.X * _lineWidth, insideMiter.Y + outMiterPos.Y * _lineWidth));
									_outPoints.Add(new ipoint(insideMiter.X + miterNormal.X, insideMiter.Y + miterNormal.Y));
								}
								else
								{
									// Order is previous-side cut, current-side cut, inner point,
									// so the pair left for the next quad is (current-side cut,
									// inner point).
									_outPoints.Add(new ipoint(insideMiter.X + (outMiterPos.X * _lineWidth), insideMiter.Y + (outMiterPos.Y * _lineWidth)));
									_outPoints.Add(new ipoint(insideMiter.X + (inMiterPos.X * _lineWidth), insideMiter.Y + (inMiterPos.Y * _lineWidth)));
									_outPoints.Add(new ipoint(insideMiter.X + miterNormal.X, insideMiter.Y + miterNormal.Y));
								}

								if (_endOfLine)
								{
									_outTris.Add(_outPoints.Count - 4);
									_outTris.Add(_outPoints.Count - 3);
									_outTris.Add(_outPoints.Count - 2);
									_outTris.Add(_outPoints.Count - 2);
									_outTris.Add(_outPoints.Count - 3);
									_outTris.Add(_outPoints.Count - 1);
								}
								else
								{
									if (!_startOfLine)
									{
										// Quad from the previous pair to the previous-side cut and
										// the inner point, the last of the three new vertices.
										_outTris.Add(_outPoints.Count - 5);
										_outTris.Add(_outPoints.Count - 4);
										_outTris.Add(_outPoints.Count - 3);

										_outTris.Add(_outPoints.Count - 3);
										_outTris.Add(_outPoints.Count - 4);
										_outTris.Add(_outPoints.Count - 1);
									}
									// Bevel triangle across the cut tip.
									_outTris.Add(_outPoints.Count - 2);
									_outTris.Add(_outPoints.Count - 3);
									_outTris.Add(_outPoints.Count - 1);
								}
							}
						}

						break;
					}
			}
		}

		/// <summary>
		/// Closes one end of segment _lineID at its start (x) or end (y) point. Start caps add
		/// vertices that finish with a pair for the segment's body. End caps first close the body
		/// with a quad from the previous pair, then add the cap shape. None and unknown styles add
		/// nothing.
		/// </summary>
		public static void AddLineCap(
			List<ipoint> _points,
			List<ipoint> _lines,
			List<ipoint> _outPoints,
			List<int> _outTris,
			int _lineID,
			bool _capAtStart,
			int _lineWidth,
			eLineCapStyle _capStyle,
			float _curvePrecision)
		{
			Vector2 pos;

			if (_capAtStart)
				pos = new Vector2(_points[_lines[_lineID].x]);
			else
				pos = new Vector2(_points[_lines[_lineID].y]);

			Vector2 lineStart = new Vector2(_points[_lines[_lineID].x]);
			Vector2 lineEnd = new Vector2(_points[_lines[_lineID].y]);

			//## Get the line direction to orient ourselves for the cap
			Vector2 lineDir = new Vector2(lineEnd.X - lineStart.X, lineEnd.Y - lineStart.Y);
			lineDir.Normalize();

			//## Rotate it 90 degress to get a vector perpendicular to the line for the line width
			float X_copy = lineDir.X;

			lineDir.X = lineDir.Y;
			lineDir.Y = -X_copy;

			//## and Scale by half - since we will mirror it about the origin and we want uncessary multplications.
			lineDir.X *= 0.5f;
			lineDir.Y *= 0.5f;

			// lineDir now holds the half-width offset across the line at pos.
			lineDir.X *= _lineWidth;
			lineDir.Y *= _lineWidth;

			switch (_capStyle)
			{
				case eLineCapStyle.None:

					{
						return;
					}

				// Flat cap at pos: at the start it only lays down the pair, and at the end it also
				// closes the quad from the previous pair.
				case eLineCapStyle.Butt:

					{
						_outPoints.Add(new ipoint((pos.X - lineDir.X), (pos.Y - lineDir.Y)));
						_outPoints.Add(new ipoint((pos.X + lineDir.X), (pos.Y + lineDir.Y)));

						if (!_capAtStart)
						{
							_outTris.Add(_outPoints.Count - 4);
							_outTris.Add(_outPoints.Count - 3);
							_outTris.Add(_outPoints.Count - 2);

							_outTris.Add(_outPoints.Count - 2);
							_outTris.Add(_outPoints.Count - 3);
							_outTris.Add(_outPoints.Count - 1);
						}

						break;
					}

				case eLineCapStyle.Square:
					{
						Vector2 v0 = new Vector2((pos.X - lineDir.X), (pos.Y - lineDir.Y));
						Vector2 v1 = new Vector2((pos.X + lineDir.X), (pos.Y + lineDir.Y));
						// A quarter turn back of the offset points along the segment with
						// half-width length, so the cap extends half the width beyond the point.
						// Example: width 10 extends 5 units, backward at the start and forward at
						// the end.
						Vector2 faceDir = new Vector2(-lineDir.Y, lineDir.X);

						if (_capAtStart)
						{
							_outPoints.Add(new ipoint((v0.X - faceDir.X), (v0.Y - faceDir.Y)));
							_outPoints.Add(new ipoint((v1.X - faceDir.X), (v1.Y - faceDir.Y)));
						}
						else
						{
							_outPoints.Add(new ipoint((v0.X + faceDir.X), (v0.Y + faceDir.Y)));
							_outPoints.Add(new ipoint((v1.X + faceDir.X), (v1.Y + faceDir.Y)));

							_outTris.Add(_outPoints.Count - 4);
							_outTris.Add(_outPoints.Count - 3);
							_outTris.Add(_outPoints.Count - 2);

							_outTris.Add(_outPoints.Count - 2);
							_outTris.Add(_outPoints.Count - 3);
							_outTris.Add(_outPoints.Count - 1);
						}

						break;
					}
				case eLineCapStyle.Round:
					{

						// Five points over half a turn (45-degree steps): the two side offsets and
						// three arc points between them.
						int numPoints = 5;
						float angleIncrement = (3.14159265f / (numPoints - 1)); //# 180 degrees(PI)
						Vector2 pointPos;

						// End caps negate the start vector, so the same side pair comes out in the
						// same order at either end.
						if (_capAtStart)
						{
							pointPos = new Vector2(lineDir.X, lineDir.Y);
						}
						else
						{
							pointPos = new Vector2(-lineDir.X, -lineDir.Y);
						}

						float currentAngle = angleIncrement;
						float[] rotMatrix = new float[4];

						List<Vector2> fanPoints = new List<Vector2>();

						fanPoints.Add(new Vector2(pos.X + pointPos.X, pos.Y + pointPos.Y));

						for (int i = 1; i < numPoints - 1; i++)
						{
							rotMatrix[0] = (float)System.Math.Cos(currentAngle);
							rotMatrix[1] = (float)System.Math.Sin(currentAngle);

							rotMatrix[2] = -rotMatrix[1];
							rotMatrix[3] = rotMatrix[0];

							Vector2 pointPosRot = new Vector2(pointPos.X * rotMatrix[0] + pointPos.Y * rotMatrix[1], pointPos.X * rotMatrix[2] + pointPos.Y * rotMatrix[3]);

							fanPoints.Add(new Vector2(pos.X + pointPosRot.X, pos.Y + pointPosRot.Y));

							currentAngle += angleIncrement;
						}

						// The last point is the exact mirror of the first instead of a fifth
						// rotation, so it lands on the opposite side offset.
						fanPoints.Add(new Vector2(pos.X - pointPos.X, pos.Y - pointPos.Y));

						if (_capAtStart)
						{
							// The start cap builds outward from the tip. half is 2, giving apex
							// fanPoints[2] and one triangle with its neighbours, then quads out to
							// the sides.
							int half = (numPoints / 2);

							_outPoints.Add(new ipoint(fanPoints[half].X, fanPoints[half].Y));
							_outPoints.Add(new ipoint(fanPoints[half + 1].X, fanPoints[half + 1].Y));
							_outPoints.Add(new ipoint(fanPoints[half - 1].X, fanPoints[half - 1].Y));

							_outTris.Add(_outPoints.Count - 1);
							_outTris.Add(_outPoints.Count - 2);
							_outTris.Add(_outPoints.Count - 3);

							// With five points this runs once (i = 2). It ends on the side pair
							// pos - lineDir, pos + lineDir, the same order Butt lays down.
							for (int i = 2; i <= half; i++)
							{
								_outPoints.Add(new ipoint(fanPoints[half + i].X, fanPoints[half + i].Y));
								_outPoints.Add(new ipoint(fanPoints[half - i].X, fanPoints[half - i].Y));

								_outTris.Add(_outPoints.Count - 4);
								_outTris.Add(_outPoints.Count - 3);
								_outTris.Add(_outPoints.Count - 2);

								_outTris.Add(_outPoints.Count - 2);
								_outTris.Add(_outPoints.Count - 3);
								_outTris.Add(_outPoints.Count - 1);
							}
						}
						else
						{
							// End cap: the side pair (pos - lineDir, pos + lineDir after the
							// negation) first closes the body quad, then strips move inward to the
							// apex.
							int half = (numPoints / 2);

							_outPoints.Add(new ipoint(fanPoints[0].X, fanPoints[0].Y));
							_outPoints.Add(new ipoint(fanPoints[fanPoints.Count - 1].X, fanPoints[fanPoints.Count - 1].Y));

							_outTris.Add(_outPoints.Count - 4);
							_outTris.Add(_outPoints.Count - 3);
							_outTris.Add(_outPoints.Count - 2);

							_outTris.Add(_outPoints.Count - 2);
							_outTris.Add(_outPoints.Count - 3);
							_outTris.Add(_outPoints.Count - 1);

							// Runs once with five points, pairing fanPoints[1] with fanPoints[3].
							for (int i = 1; i < half; i++)
							{
								_outPoints.Add(new ipoint(fanPoints[i].X, fanPoints[i].Y));
								_outPoints.Add(new ipoint(fanPoints[fanPoints.Count - 1 - i].X, fanPoints[fanPoints.Count - 1 - i].Y));

								_outTris.Add(_outPoints.Count - 4);
								_outTris.Add(_outPoints.Count - 3);
								_outTris.Add(_outPoints.Count - 2);

								_outTris.Add(_outPoints.Count - 2);
								_outTris.Add(_outPoints.Count - 3);
								_outTris.Add(_outPoints.Count - 1);
							}

							// Apex last, closed with one triangle against the final pair.
							_outPoints.Add(new ipoint(fanPoints[half].X, fanPoints[half].Y));

							//# to join our half of the line, use the factor of half [ie(pos - h) 0 =new mid point] - fansize as our tri indices to make a fan. Don't use 1 as we would have cached the final mirrored point... (ie in the start of the cap, 5/2 = 2 -> top three verts, [3][2] to 3[1] pair to make a loop with 4!)
							_outTris.Add(_outPoints.Count - 3);
							_outTris.Add(_outPoints.Count - 2);
							_outTris.Add(_outPoints.Count - 1);
						}

						break;
					}

				default:
					{
						break;
					}
			}
		}
	}
}
