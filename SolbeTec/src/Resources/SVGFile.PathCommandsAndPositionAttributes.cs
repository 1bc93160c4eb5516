/*
 * Turns path commands into polyline points and defines attribute types for point lists and x/y
 * coordinates. Each PathCmd's AddToSubPath receives the current subpath and the current position
 * by reference. It appends points to the subpath and moves the position to where the command ends,
 * so the next command starts there. Curves are split at their midpoint until each piece is flat
 * within _precision. Arcs are laid out in a unit-circle space and mapped back into path
 * coordinates. Smooth curve commands read control points stored on the previous command instance,
 * so commands must be processed in order. The attribute classes parse a string or take a default
 * picked by element type, and record the outcome in parseSucceeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources;

public partial class SVGFile
{
	public partial class SVGAttribute_d : SVGFile.SVGAttribute
	{
		/// <summary>
		/// Horizontal line segment. x is the target X coordinate, or an offset from the current X
		/// when relative is set.
		/// </summary>
		public class PathCmd_LineHorizontal : SVGFile.SVGAttribute_d.PathCmd
		{
			public PathCmd_LineHorizontal()
			{
				this.x = 0f;
			}
			
			public override bool AddToSubPath(List<SVGFile.SubPath> _subPaths, ref SVGFile.SubPath _currPath,
				ref float _currPosX, ref float _currPosY, SVGFile.SVGAttribute_d.PathCmd _prevCmd, float _precision)
			{
				// With no current subpath the command fails and changes neither the path nor the
				// position.
				if (_currPath == null)
				{
					return false;
				}
				// A subpath with no points first gets the current position as its start point, so
				// the segment has somewhere to begin. Every drawing command here opens with the
				// same step.
				if (_currPath.points.Count == 0)
				{
					_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				}
				// Relative mode adds to the current X. For example, at (2,5) with x = 3 the new
				// position is (5,5), while absolute mode would give (3,5).
				if (base.relative)
				{
					_currPosX += this.x;
				}
				else
				{
					_currPosX = this.x;
				}
				_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				return true;
			}

			
			public float x;
		}
		
		/// <summary>
		/// Vertical counterpart of the horizontal line: only Y changes and X is kept.
		/// </summary>
		public class PathCmd_LineVertical : SVGFile.SVGAttribute_d.PathCmd
		{
			public PathCmd_LineVertical()
			{
				this.y = 0f;
			}
			
			public override bool AddToSubPath(List<SVGFile.SubPath> _subPaths, ref SVGFile.SubPath _currPath,
				ref float _currPosX, ref float _currPosY, SVGFile.SVGAttribute_d.PathCmd _prevCmd, float _precision)
			{
				if (_currPath == null)
				{
					return false;
				}
				if (_currPath.points.Count == 0)
				{
					_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				}
				if (base.relative)
				{
					_currPosY += this.y;
				}
				else
				{
					_currPosY = this.y;
				}
				_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				return true;
			}

			public float y;
		}

		/// <summary>
		/// Cubic Bezier segment. Without smooth, x and y hold the first control point, second
		/// control point and end at indices 0, 1 and 2. With smooth, only indices 0 and 1 are read,
		/// as second control point and end, and the first control point is derived.
		/// </summary>
		public class PathCmd_CubicBezier : SVGFile.SVGAttribute_d.PathCmd
		{
			public PathCmd_CubicBezier()
			{
				this.x = new float[3];
				this.y = new float[3];
				for (int i = 0; i < 3; i++)
				{
					this.x[i] = 0f;
					this.y[i] = 0f;
				}
				this.smooth = false;
			}

			public override bool AddToSubPath(List<SVGFile.SubPath> _subPaths, ref SVGFile.SubPath _currPath,
				ref float _currPosX, ref float _currPosY, SVGFile.SVGAttribute_d.PathCmd _prevCmd, float _precision)
			{
				if (_currPath == null)
				{
					return false;
				}
				if (_currPath.points.Count == 0)
				{
					_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				}
				// The start and all control points are kept on this instance in absolute
				// coordinates. A following smooth cubic reads endCPX/endCPY from here.
				this.startX = _currPosX;
				this.startY = _currPosY;
				if (base.relative)
				{
					if (this.smooth)
					{
						// The first control point is the previous cubic's second control point
						// reflected through the start. Example: start (10,0) and previous
						// endCPX/endCPY (8,2) give (12,-2). After any other command it collapses
						// onto the start.
						if (_prevCmd != null && _prevCmd is SVGFile.SVGAttribute_d.PathCmd_CubicBezier)
						{
							SVGFile.SVGAttribute_d.PathCmd_CubicBezier prevCubic =
								_prevCmd as SVGFile.SVGAttribute_d.PathCmd_CubicBezier;
							this.startCPX = this.startX + (this.startX - prevCubic.endCPX);
							this.startCPY = this.startY + (this.startY - prevCubic.endCPY);
						}
						else
						{
							this.startCPX = this.startX;
							this.startCPY = this.startY;
						}
						// Relative offsets are all measured from the position at the start of this
						// command, not chained from one point to the next.
						this.endCPX = _currPosX + this.x[0];
						this.endCPY = _currPosY + this.y[0];
						this.endX = _currPosX + this.x[1];
						this.endY = _currPosY + this.y[1];
					}
					else
					{
						this.startCPX = _currPosX + this.x[0];
						this.startCPY = _currPosY + this.y[0];
						this.endCPX = _currPosX + this.x[1];
						this.endCPY = _currPosY + this.y[1];
						this.endX = _currPosX + this.x[2];
						this.endY = _currPosY + this.y[2];
					}
				}
				else if (this.smooth)
				{
					if (_prevCmd != null && _prevCmd is SVGFile.SVGAttribute_d.PathCmd_CubicBezier)
					{
						SVGFile.SVGAttribute_d.PathCmd_CubicBezier prevCubic =
							_prevCmd as SVGFile.SVGAttribute_d.PathCmd_CubicBezier;
						this.startCPX = this.startX + (this.startX - prevCubic.endCPX);
						this.startCPY = this.startY + (this.startY - prevCubic.endCPY);
					}
					else
					{
						this.startCPX = this.startX;
						this.startCPY = this.startY;
					}
					this.endCPX = this.x[0];
					this.endCPY = this.y[0];
					this.endX = this.x[1];
					this.endY = this.y[1];
				}
				else
				{
					this.startCPX = this.x[0];
					this.startCPY = this.y[0];
					this.endCPX = this.x[1];
					this.endCPY = this.y[1];
					this.endX = this.x[2];
					this.endY = this.y[2];
				}
				// The curve is flattened with an explicit stack instead of recursion. Each popped
				// piece is either emitted or split at t = 0.5.
				Stack<SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve> stack =
					new Stack<SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve>();
				stack.Push(new SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve(this.startX, this.startY,
					this.startCPX, this.startCPY, this.endCPX, this.endCPY, this.endX, this.endY));
				while (stack.Count > 0)
				{
					SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve cubicCurve = stack.Pop();
					float chordMidX = (cubicCurve.p0x + cubicCurve.p3x) * 0.5f;
					float chordMidY = (cubicCurve.p0y + cubicCurve.p3y) * 0.5f;
					// De Casteljau midpoints: p01, p12 and p23, then p012 and p123, then
					// midX/midY. midX/midY is both the curve point at t = 0.5 and the shared end
					// of the two halves.
					float p01x = (cubicCurve.p0x + cubicCurve.p1x) * 0.5f;
					float p01y = (cubicCurve.p0y + cubicCurve.p1y) * 0.5f;
					float p12x = (cubicCurve.p1x + cubicCurve.p2x) * 0.5f;
					float p12y = (cubicCurve.p1y + cubicCurve.p2y) * 0.5f;
					float p23x = (cubicCurve.p2x + cubicCurve.p3x) * 0.5f;
					float p23y = (cubicCurve.p2y + cubicCurve.p3y) * 0.5f;
					float p012x = (p01x + p12x) * 0.5f;
					float p012y = (p01y + p12y) * 0.5f;
					float p123x = (p12x + p23x) * 0.5f;
					float p123y = (p12y + p23y) * 0.5f;
					float midX = (p012x + p123x) * 0.5f;
					float midY = (p012y + p123y) * 0.5f;
					// The flatness test is the distance between the chord midpoint (chordMidX, chordMidY) and
					// the curve point at t=0.5 (midX, midY). For (0,0),(0,10),(10,10),(10,0) the
					// curve midpoint is (5,7.5) and the chord midpoint is (5,0), so the distance
					// is 7.5 and the curve is split. _precision must be positive or this test
					// never passes.
					if ((float)Math.Sqrt((double)((chordMidX - midX) * (chordMidX - midX) +
					                              (chordMidY - midY) * (chordMidY - midY))) < _precision)
					{
						// A flat piece contributes only its end point. Its start is already on the
						// path, from the previous piece or from the opening point.
						_currPath.AddPointIfDifferent(new Vector2(cubicCurve.p3x, cubicCurve.p3y));
					}
					else
					{
						SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve leftHalf =
							new SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve(cubicCurve.p0x,
								cubicCurve.p0y, p01x, p01y, p012x, p012y, midX, midY);
						SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve rightHalf =
							new SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve(midX, midY, p123x, p123y,
								p23x, p23y, cubicCurve.p3x, cubicCurve.p3y);
						// The right half is pushed first so the left half pops first, which keeps
						// the emitted points in order from start to end.
						stack.Push(rightHalf);
						stack.Push(leftHalf);
					}
				}

				// The position becomes the absolute end point, whichever mode computed it.
				_currPosX = this.endX;
				_currPosY = this.endY;
				return true;
			}


			/// <summary>
			/// Raw parameters as parsed, in absolute or relative coordinates depending on relative.
			/// </summary>
			public float[] x;


			public float[] y;


			public bool smooth;


			/// <summary>
			/// Resolved absolute geometry of the most recent AddToSubPath call on this instance.
			/// </summary>
			public float startX;


			public float startY;


			public float startCPX;


			public float startCPY;


			public float endCPX;


			public float endCPY;


			public float endX;


			public float endY;


			/// <summary>
			/// Four control points of one piece of the curve while it waits on the subdivision
			/// stack.
			/// </summary>
			public class CubicCurve
			{
				public CubicCurve(float _p0x, float _p0y, float _p1x, float _p1y, float _p2x, float _p2y, float _p3x,
					float _p3y)
				{
					this.p0x = _p0x;
					this.p0y = _p0y;
					this.p1x = _p1x;
					this.p1y = _p1y;
					this.p2x = _p2x;
					this.p2y = _p2y;
					this.p3x = _p3x;
					this.p3y = _p3y;
				}

				public float p0x;
				public float p0y;
				public float p1x;
				public float p1y;
				public float p2x;
				public float p2y;
				public float p3x;
				public float p3y;
			}
		}

		/// <summary>
		/// Quadratic Bezier segment. Without smooth, index 0 is the control point and index 1 the
		/// end. With smooth, index 0 is the end and the control point is reflected from the
		/// previous quadratic's CPX/CPY.
		/// </summary>
		public class PathCmd_QuadraticBezier : SVGFile.SVGAttribute_d.PathCmd
		{
			public PathCmd_QuadraticBezier()
			{
				this.x = new float[2];
				this.y = new float[2];
				for (int i = 0; i < 2; i++)
				{
					this.x[i] = 0f;
					this.y[i] = 0f;
				}

				this.smooth = false;
			}

			public override bool AddToSubPath(List<SVGFile.SubPath> _subPaths, ref SVGFile.SubPath _currPath,
				ref float _currPosX, ref float _currPosY, SVGFile.SVGAttribute_d.PathCmd _prevCmd, float _precision)
			{
				if (_currPath == null)
				{
					return false;
				}
				if (_currPath.points.Count == 0)
				{
					_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				}

				this.startX = _currPosX;
				this.startY = _currPosY;
				if (base.relative)
				{
					if (this.smooth)
					{
						if (_prevCmd != null && _prevCmd is SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier)
						{
							SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier prevQuad =
								_prevCmd as SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier;
							// Example: start (4,4) and previous control point (2,6) give the
							// reflected control point (6,2).
							this.CPX = this.startX + (this.startX - prevQuad.CPX);
							this.CPY = this.startY + (this.startY - prevQuad.CPY);
						}
						else
						{
							this.CPX = this.startX;
							this.CPY = this.startY;
						}

						this.endX = _currPosX + this.x[0];
						this.endY = _currPosY + this.y[0];
					}
					else
					{
						this.CPX = _currPosX + this.x[0];
						this.CPY = _currPosY + this.y[0];
						this.endX = _currPosX + this.x[1];
						this.endY = _currPosY + this.y[1];
					}
				}
				else if (this.smooth)
				{
					if (_prevCmd != null && _prevCmd is SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier)
					{
						SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier prevQuad =
							_prevCmd as SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier;
						this.CPX = this.startX + (this.startX - prevQuad.CPX);
						this.CPY = this.startY + (this.startY - prevQuad.CPY);
					}
					else
					{
						this.CPX = this.startX;
						this.CPY = this.startY;
					}

					this.endX = this.x[0];
					this.endY = this.y[0];
				}
				else
				{
					this.CPX = this.x[0];
					this.CPY = this.y[0];
					this.endX = this.x[1];
					this.endY = this.y[1];
				}

				Stack<SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve> stack =
					new Stack<SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve>();
				stack.Push(new SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve(this.startX, this.startY,
					this.CPX, this.CPY, this.endX, this.endY));
				while (stack.Count > 0)
				{
					SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve quadCurve = stack.Pop();
					// Example: (0,0),(5,10),(10,0) gives chord midpoint (5,0) and curve midpoint
					// (5,5). The distance is 5, so any precision at or below 5 splits the curve.
					float chordMidX = (quadCurve.p0x + quadCurve.p2x) * 0.5f;
					float chordMidY = (quadCurve.p0y + quadCurve.p2y) * 0.5f;
					// midX/midY is the curve point at t=0.5, (p0 + 2*p1 + p2)/4. It is compared
					// against the chord midpoint with the same flatness rule as the cubic.
					float midX = (chordMidX + quadCurve.p1x) * 0.5f;
					float midY = (chordMidY + quadCurve.p1y) * 0.5f;
					if ((float)Math.Sqrt((double)((chordMidX - midX) * (chordMidX - midX) + (chordMidY - midY) * (chordMidY - midY))) <
					    _precision)
					{
						_currPath.AddPointIfDifferent(new Vector2(quadCurve.p2x, quadCurve.p2y));
					}
					else
					{
						// The halves come from de Casteljau at t = 0.5. The left half keeps p0
						// with control point mid(p0,p1), the right keeps p2 with control point
						// mid(p1,p2), and both meet at midX/midY.
						SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve leftHalf =
							new SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve(quadCurve.p0x,
								quadCurve.p0y, (quadCurve.p0x + quadCurve.p1x) * 0.5f,
								(quadCurve.p0y + quadCurve.p1y) * 0.5f, midX, midY);
						SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve rightHalf =
							new SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve(midX, midY,
								(quadCurve.p1x + quadCurve.p2x) * 0.5f, (quadCurve.p1y + quadCurve.p2y) * 0.5f,
								quadCurve.p2x, quadCurve.p2y);
						// Same ordering as the cubic, so points are emitted from start to end.
						stack.Push(rightHalf);
						stack.Push(leftHalf);
					}
				}

				_currPosX = this.endX;
				_currPosY = this.endY;
				return true;
			}


			public float[] x;


			public float[] y;


			public bool smooth;


			public float startX;


			public float startY;


			/// <summary>
			/// Resolved absolute control point, read by a following smooth quadratic for its
			/// reflection.
			/// </summary>
			public float CPX;


			public float CPY;


			public float endX;


			public float endY;


			public class QuadCurve
			{
				public QuadCurve(float _p0x, float _p0y, float _p1x, float _p1y, float _p2x, float _p2y)
				{
					this.p0x = _p0x;
					this.p0y = _p0y;
					this.p1x = _p1x;
					this.p1y = _p1y;
					this.p2x = _p2x;
					this.p2y = _p2y;
				}

				public float p0x;

				public float p0y;

				public float p1x;

				public float p1y;

				public float p2x;

				public float p2y;
			}
		}

		/// <summary>
		/// Elliptical arc to (x, y) with radii rx and ry, a rotation angle and two flags, flattened
		/// into points.
		/// </summary>
		public class PathCmd_EllipticalArcCurve : SVGFile.SVGAttribute_d.PathCmd
		{
			public PathCmd_EllipticalArcCurve()
			{
				this.rx = 0f;
				this.ry = 0f;
				this.angle = 0f;
				this.large_arc_flag = 0;
				this.sweep_flag = 0;
				this.x = 0f;
				this.y = 0f;
			}

			public override bool AddToSubPath(List<SVGFile.SubPath> _subPaths, ref SVGFile.SubPath _currPath,
				ref float _currPosX, ref float _currPosY, SVGFile.SVGAttribute_d.PathCmd _prevCmd, float _precision)
			{
				if (_currPath == null)
				{
					return false;
				}
				if (_currPath.points.Count == 0)
				{
					_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				}

				// A zero radius turns the arc into a straight line to the end point, in either
				// mode.
				if (this.rx == 0f || this.ry == 0f)
				{
					if (base.relative)
					{
						_currPosX += this.x;
						_currPosY += this.y;
					}
					else
					{
						_currPosX = this.x;
						_currPosY = this.y;
					}

					_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
					return true;
				}

				// An arc that ends where it starts adds nothing and leaves the position unchanged.
				// This also keeps identical endpoints from producing a zero chord that is divided
				// by further down.
				if (base.relative && this.x == 0f && this.y == 0f || !base.relative && this.x == _currPosX &&
				                                                  this.y == _currPosY)
				{
					return true;
				}

				// The angle is in degrees, so 90 becomes pi/2. The ellipse matrix scales by the
				// radii and rotates by that angle, and its inverse maps path coordinates into a
				// space where the ellipse is a unit circle.
				float angleRadians = this.angle / 180f * (float)Math.PI;
				Matrix4 scaleMatrix = Matrix4.CreateScale(this.rx, this.ry, 1f);
				Matrix4 rotationMatrix = Matrix4.CreateRotationZ(angleRadians);
				Matrix4 ellipseMatrix = Matrix4.Mult(scaleMatrix, rotationMatrix);
				Matrix4 toUnitSpace = Matrix4.Invert(ellipseMatrix);
				Vector3 startPos =
					new Vector3(_currPosX, _currPosY, 0f);
				// In relative mode the end point is made absolute before it is transformed.
				Vector3 endPos = new Vector3(this.x, this.y, 0f);
				if (base.relative)
				{
					endPos.X += _currPosX;
					endPos.Y += _currPosY;
				}

				Vector3 startLocal = Vector3.Transform(startPos, toUnitSpace);
				Vector3 endLocal = Vector3.Transform(endPos, toUnitSpace);
				// chordLength is the chord length between the endpoints in unit-circle space.
				float chordX = endLocal.X - startLocal.X;
				float chordY = endLocal.Y - startLocal.Y;
				float chordLengthSq = chordX * chordX + chordY * chordY;
				float chordLength = 0f;
				float arcRadius = 1f;
				if (chordLengthSq > 0f)
				{
					chordLength = (float)Math.Sqrt((double)chordLengthSq);
				}

				// If the chord is longer than the diameter 2, the circle is grown to radius arcRadius =
				// chord/2 so the ends still lie on it. For example, a chord of 3 gives a radius of
				// 1.5.
				if (chordLength > 2f)
				{
					arcRadius = chordLength * 0.5f;
				}

				// The precision is scaled into unit-circle space so that a larger arcRadius gives
				// proportionally finer steps.
				_precision /= arcRadius;
				float chordDirX = chordX / chordLength;
				float chordDirY = chordY / chordLength;
				// chordAngle is the chord's angle from the x axis. The sign follows the y component
				// because Acos alone only covers 0..pi.
				float chordAngle = (float)Math.Acos((double)chordDirX);
				if (chordDirY > 0f)
				{
					chordAngle *= -1f;
				}

				// A rotation by the chord angle is added in front of the ellipse matrix. Start and
				// end are then recomputed in the inverse of that combined matrix, and arc points
				// built there are mapped back through alignedToPath.
				Matrix4 alignedToPath = Matrix4.Mult(Matrix4.CreateRotationZ(-chordAngle), ellipseMatrix);
				Matrix4 toAlignedSpace = Matrix4.Invert(alignedToPath);
				startLocal = Vector3.Transform(startPos, toAlignedSpace);
				endLocal = Vector3.Transform(endPos, toAlignedSpace);
				// arcAngle is the central angle the chord subtends, 2*asin(halfChord/r). centerDistance is the
				// distance from the chord midpoint to the center, r*cos(arcAngle/2). When the chord
				// equals the diameter, arcAngle is pi and centerDistance is 0.
				float arcAngle = (float)Math.Asin((double)(chordLength * 0.5f / arcRadius)) * 2f;
				float centerDistance = (float)Math.Cos((double)(arcAngle * 0.5f)) * arcRadius;
				// centerX sits at the midpoint of the aligned endpoints. The large arc flag picks
				// which side of the start's Y the center lies on, at distance centerDistance.
				float centerX = (startLocal.X + endLocal.X) * 0.5f;
				float centerY;
				if (this.large_arc_flag == 1)
				{
					centerY = startLocal.Y - centerDistance;
				}
				else
				{
					centerY = startLocal.Y + centerDistance;
				}

				float absRx = Math.Abs(this.rx);
				float absRy = Math.Abs(this.ry);
				// maxRadius uses absolute radii, so negative rx or ry give the same step count as
				// positive ones.
				float maxRadius = (absRx > absRy) ? absRx : absRy;
				List<Vector3> arcPoints = new List<Vector3>();
				// segmentCount is the number of segments. It is at least 1, which adds no interior points
				// and leaves a straight line.
				int segmentCount = 1;
				// large_arc_flag 0 sweeps over arcAngle. Any other value sweeps the remaining part
				// of the circle.
				if (this.large_arc_flag == 0)
				{
					// When maxRadius does not exceed the precision, segmentCount stays 1 and no
					// interior points are added.
					if (maxRadius > _precision)
					{
						// halfStep is chosen so that each segment's sagitta, r(1 - cos halfStep),
						// equals precision/maxRadius scaled by r. Example: with arcRadius 1,
						// maxRadius 10, precision 0.1 and arcAngle pi, halfStep is about 0.1415
						// and ceil(pi / 0.283) gives 12 segments.
						float sagRatio = _precision / maxRadius;
						float halfStep = (float)Math.Acos((double)(1f - sagRatio));
						segmentCount = (int)Math.Ceiling((double)(arcAngle / (halfStep * 2f)));
					}

					float stepAngle = arcAngle / (float)segmentCount;
					// Each point is center + (sin f, -cos f) * arcRadius, so f = 0 lands at
					// (centerX, centerY - arcRadius). Angles run from -arcAngle/2 across the arc.
					float startAngle = -(arcAngle * 0.5f);
					float mirrorScale = 1f;
					float mirrorOffset = 0f;
					// sweep_flag 0 mirrors each point's Y about the start's aligned Y, so y
					// becomes 2*startLocal.Y - y. Example: startLocal.Y 1 and y 3 give -1.
					if (this.sweep_flag == 0)
					{
						mirrorScale = -1f;
						mirrorOffset = 2f * startLocal.Y;
					}

					// The loop starts at 1 and stops before segmentCount, so only interior points are
					// generated. The exact end point is added after the loop, so float error from
					// the matrices does not move it.
					for (int i = 1; i < segmentCount; i++)
					{
						float f = startAngle + (float)i * stepAngle;
						Vector3 arcPoint = default(Vector3);
						arcPoint.X = centerX + (float)Math.Sin((double)f) * arcRadius;
						arcPoint.Y = (centerY + -(float)Math.Cos((double)f) * arcRadius) * mirrorScale + mirrorOffset;
						arcPoint.Z = 0f;
						arcPoints.Add(arcPoint);
					}
				}
				else
				{
					// The long arc covers the remaining 2*pi - arcAngle of the circle, split the same
					// way.
					if (maxRadius > _precision)
					{
						float sagRatio = _precision / maxRadius;
						float halfStep = (float)Math.Acos((double)(1f - sagRatio));
						segmentCount = (int)Math.Ceiling((double)((Math.PI * 2 - arcAngle) / (halfStep * 2f)));
					}

					float stepAngle = (float)((Math.PI * 2 - arcAngle) / (float)segmentCount);
					// Starting at -(2*pi - arcAngle)/2 centers the long sweep on f = 0, just as
					// the short arc is centered.
					float startAngle = (float)((Math.PI * 2 - arcAngle) * -0.5);
					float mirrorScale = 1f;
					float mirrorOffset = 0f;
					if (this.sweep_flag == 0)
					{
						mirrorScale = -1f;
						mirrorOffset = 2f * startLocal.Y;
					}

					for (int j = 1; j < segmentCount; j++)
					{
						float f = startAngle + (float)j * stepAngle;
						Vector3 arcPoint = default(Vector3);
						arcPoint.X = centerX + (float)Math.Sin((double)f) * arcRadius;
						arcPoint.Y = (centerY + -(float)Math.Cos((double)f) * arcRadius) * mirrorScale + mirrorOffset;
						arcPoint.Z = 0f;
						arcPoints.Add(arcPoint);
					}
				}

				Vector3 pathPoint = default(Vector3);
				for (int k = 0; k < arcPoints.Count; k++)
				{
					// The points are mapped back from the aligned unit space into path coordinates
					// through alignedToPath.
					pathPoint = Vector3.TransformPosition(arcPoints[k], alignedToPath);
					_currPath.AddPointIfDifferent(new Vector2(pathPoint.X, pathPoint.Y));
				}

				// The position is advanced from the raw x and y, not from the last computed arc
				// point.
				if (base.relative)
				{
					_currPosX += this.x;
					_currPosY += this.y;
				}
				else
				{
					_currPosX = this.x;
					_currPosY = this.y;
				}

				_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				return true;
			}

			/// <summary>
			/// Radii as parsed. Zero in either radius turns the arc into a line, and the sign is
			/// carried into the scale matrix.
			/// </summary>
			public float rx;

			public float ry;

			public float angle;

			/// <summary>
			/// Flags are compared against the integers 0 and 1 as read.
			/// </summary>
			public int large_arc_flag;

			public int sweep_flag;

			public float x;

			public float y;
		}

		/// <summary>
		/// Close path: moves the position back to the subpath's first point and appends that point,
		/// so the polyline ends where it began.
		/// </summary>
		public class PathCmd_ClosePath : SVGFile.SVGAttribute_d.PathCmd
		{
			public override bool AddToSubPath(List<SVGFile.SubPath> _subPaths, ref SVGFile.SubPath _currPath,
				ref float _currPosX, ref float _currPosY, SVGFile.SVGAttribute_d.PathCmd _prevCmd, float _precision)
			{
				if (_currPath == null)
				{
					return false;
				}
				// An empty subpath has nothing to close. The call succeeds and the position stays
				// where it was.
				if (_currPath.points.Count == 0)
				{
					return true;
				}

				Vector2 firstPoint = _currPath.points[0];
				_currPosX = firstPoint.X;
				_currPosY = firstPoint.Y;
				_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				return true;
			}


			public PathCmd_ClosePath()
			{
			}
		}
		
	}

	/// <summary>
	/// Holds the coordinate list of a points attribute as Vector2 pairs.
	/// </summary>
	public class SVGAttribute_points : SVGFile.SVGAttribute
	{
		public SVGAttribute_points(string _value)
		{
			this.type = "points";
			// A null value skips parsing, which leaves points null.
			if (_value != null)
			{
				this.parseSucceeded = this.ParsePoints(_value);
			}
		}

		private bool ParsePoints(string _str)
		{
			if (_str == null)
			{
				return false;
			}

			string[] values = SVGFile.ParseValueList(_str);
			if (values == null)
			{
				return false;
			}

			// Only a nonempty, even count of numbers is accepted. Example: four values give points
			// (v0,v1) and (v2,v3), while three values return false and leave points unassigned.
			if (values.Length > 0 && (values.Length & 1) == 0)
			{
				this.points = new List<Vector2>();
				int pointCount = values.Length / 2;
				for (int i = 0; i < pointCount; i++)
				{
					Vector2 point = default(Vector2);
					// float.Parse uses the invariant culture. A bad token throws
					// instead of returning false.
					point.X = float.Parse(values[i * 2], NumberStyles.Float, CultureInfo.InvariantCulture);
					point.Y = float.Parse(values[i * 2 + 1], NumberStyles.Float, CultureInfo.InvariantCulture);
					this.points.Add(point);
				}

				return true;
			}

			return false;
		}

		public List<Vector2> points;
	}

	/// <summary>
	/// The x attribute stored as a length. It is built either from a given string or with a default
	/// chosen by element type.
	/// </summary>
	public class SVGAttribute_x : SVGFile.SVGAttribute
	{
		public SVGAttribute_x(SVGFile.SVGElement _el)
		{
			this.type = "x";
			// The default depends on the runtime class name of _el. Example: SVGElement_filter and
			// SVGElement_mask start at -10%, the listed filter primitives at 0%, and any other
			// type at 0.
			switch (_el.GetType().Name)
			{
				case "SVGElement_feBlend":
				case "SVGElement_feColorMatrix":
				case "SVGElement_feComponentTransfer":
				case "SVGElement_feComposite":
				case "SVGElement_feConvolveMatrix":
				case "SVGElement_feDiffuseLighting":
				case "SVGElement_feDisplacementMap":
				case "SVGElement_feDropShadow":
				case "SVGElement_feFlood":
				case "SVGElement_feFuncA":
				case "SVGElement_feFuncB":
				case "SVGElement_feFuncG":
				case "SVGElement_feFuncR":
				case "SVGElement_feGaussianBlur":
				case "SVGElement_feImage":
				case "SVGElement_feMerge":
				case "SVGElement_feMergeNode":
				case "SVGElement_feMorphology":
				case "SVGElement_feOffset":
				case "SVGElement_feSpecularLighting":
				case "SVGElement_feTile":
				case "SVGElement_feTurbulence":
					this.Parse("0%");
					return;
				case "SVGElement_filter":
				case "SVGElement_mask":
					this.Parse("-10%");
					return;
				case "SVGElement_fePointLight":
				case "SVGElement_feSpotLight":
				case "SVGElement_foreignObject":
				case "SVGElement_glyphRef":
				case "SVGElement_image":
				case "SVGElement_pattern":
				case "SVGElement_rect":
				case "SVGElement_svg":
				case "SVGElement_text":
				case "SVGElement_tref":
				case "SVGElement_tspan":
				case "SVGElement_use":
					this.Parse("0");
					return;
				default:
					this.Parse("0");
					return;
			}
		}

		public SVGAttribute_x(string _value)
		{
			this.type = "x";
			this.Parse(_value);
		}

		/// <summary>
		/// A failed parse sets parseSucceeded to false and keeps the earlier x. A null value leaves
		/// both untouched.
		/// </summary>
		public void Parse(string _value)
		{
			if (_value != null)
			{
				SVGFile.SVGLength svglength = new SVGFile.SVGLength();
				this.parseSucceeded = svglength.ParseFromString(_value);
				if (this.parseSucceeded)
				{
					this.x = svglength;
				}
			}
		}

		public SVGFile.SVGLength x;
	}

	/// <summary>
	/// Same as SVGAttribute_x for the y attribute, with the same per-type defaults.
	/// </summary>
	public class SVGAttribute_y : SVGFile.SVGAttribute
	{
		public SVGAttribute_y(SVGFile.SVGElement _el)
		{
			this.type = "y";
			switch (_el.GetType().Name)
			{
				case "SVGElement_feBlend":
				case "SVGElement_feColorMatrix":
				case "SVGElement_feComponentTransfer":
				case "SVGElement_feComposite":
				case "SVGElement_feConvolveMatrix":
				case "SVGElement_feDiffuseLighting":
				case "SVGElement_feDisplacementMap":
				case "SVGElement_feDropShadow":
				case "SVGElement_feFlood":
				case "SVGElement_feFuncA":
				case "SVGElement_feFuncB":
				case "SVGElement_feFuncG":
				case "SVGElement_feFuncR":
				case "SVGElement_feGaussianBlur":
				case "SVGElement_feImage":
				case "SVGElement_feMerge":
				case "SVGElement_feMergeNode":
				case "SVGElement_feMorphology":
				case "SVGElement_feOffset":
				case "SVGElement_feSpecularLighting":
				case "SVGElement_feTile":
				case "SVGElement_feTurbulence":
					this.Parse("0%");
					return;
				case "SVGElement_filter":
				case "SVGElement_mask":
					this.Parse("-10%");
					return;
				case "SVGElement_fePointLight":
				case "SVGElement_feSpotLight":
				case "SVGElement_foreignObject":
				case "SVGElement_glyphRef":
				case "SVGElement_image":
				case "SVGElement_pattern":
				case "SVGElement_rect":
				case "SVGElement_svg":
				case "SVGElement_text":
				case "SVGElement_tref":
				case "SVGElement_tspan":
				case "SVGElement_use":
					this.Parse("0");
					return;
				default:
					this.Parse("0");
					return;
			}
		}

		public SVGAttribute_y(string _value)
		{
			this.type = "y";
			this.Parse(_value);
		}

		/// <summary>
		/// Same outcome rules as SVGAttribute_x.Parse, applied to y.
		/// </summary>
		public void Parse(string _value)
		{
			if (_value != null)
			{
				SVGFile.SVGLength svglength = new SVGFile.SVGLength();
				this.parseSucceeded = svglength.ParseFromString(_value);
				if (this.parseSucceeded)
				{
					this.y = svglength;
				}
			}
		}

		public SVGFile.SVGLength y;
	}

	/// <summary>
	/// x1 attribute length. Line and unlisted element types default to 0, and linearGradient
	/// defaults to 0%.
	/// </summary>
	public class SVGAttribute_x1 : SVGFile.SVGAttribute
	{
		public SVGAttribute_x1(SVGFile.SVGElement _el)
		{
			this.type = "x1";
			switch (_el.GetType().Name)
			{
				case "SVGElement_line":
					this.Parse("0");
					return;
				case "SVGElement_linearGradient":
					this.Parse("0%");
					return;
				default:
					this.Parse("0");
					return;
			}
		}

		public SVGAttribute_x1(string _value)
		{
			this.type = "x1";
			this.Parse(_value);
		}

		public void Parse(string _value)
		{
			if (_value != null)
			{
				SVGFile.SVGLength svglength = new SVGFile.SVGLength();
				this.parseSucceeded = svglength.ParseFromString(_value);
				if (this.parseSucceeded)
				{
					this.x1 = svglength;
				}
			}
		}

		public SVGFile.SVGLength x1;
	}

	/// <summary>
	/// x2 attribute length. It differs from x1 only in the linearGradient default, 100%.
	/// </summary>
	public class SVGAttribute_x2 : SVGFile.SVGAttribute
	{
		public SVGAttribute_x2(SVGFile.SVGElement _el)
		{
			this.type = "x2";
			switch (_el.GetType().Name)
			{
				case "SVGElement_line":
					this.Parse("0");
					return;
				case "SVGElement_linearGradient":
					this.Parse("100%");
					return;
				default:
					this.Parse("0");
					return;
			}
		}

		public SVGAttribute_x2(string _value)
		{
			this.type = "x2";
			this.Parse(_value);
		}

		public void Parse(string _value)
		{
			if (_value != null)
			{
				SVGFile.SVGLength svglength = new SVGFile.SVGLength();
				this.parseSucceeded = svglength.ParseFromString(_value);
				if (this.parseSucceeded)
				{
					this.x2 = svglength;
				}
			}
		}

		public SVGFile.SVGLength x2;
	}

	/// <summary>
	/// y1 attribute length, with the same defaults as x1.
	/// </summary>
	public class SVGAttribute_y1 : SVGFile.SVGAttribute
	{
		public SVGAttribute_y1(SVGFile.SVGElement _el)
		{
			this.type = "y1";
			switch (_el.GetType().Name)
			{
				case "SVGElement_line":
					this.Parse("0");
					return;
				case "SVGElement_linearGradient":
					this.Parse("0%");
					return;
				default:
					this.Parse("0");
					return;
			}
		}

		public SVGAttribute_y1(string _value)
		{
			this.type = "y1";
			this.Parse(_value);
		}

		public void Parse(string _value)
		{
			if (_value != null)
			{
				SVGFile.SVGLength svglength = new SVGFile.SVGLength();
				this.parseSucceeded = svglength.ParseFromString(_value);
				if (this.parseSucceeded)
				{
					this.y1 = svglength;
				}
			}
		}

		public SVGFile.SVGLength y1;
	}

	/// <summary>
	/// y2 attribute length. Unlike x2, linearGradient defaults to 0% here.
	/// </summary>
	public class SVGAttribute_y2 : SVGFile.SVGAttribute
	{
		public SVGAttribute_y2(SVGFile.SVGElement _el)
		{
			this.type = "y2";
			switch (_el.GetType().Name)
			{
				case "SVGElement_line":
					this.Parse("0");
					return;
				case "SVGElement_linearGradient":
					this.Parse("0%");
					return;
				default:
					this.Parse("0");
					return;
			}
		}

		public SVGAttribute_y2(string _value)
		{
			this.type = "y2";
			this.Parse(_value);
		}

		public void Parse(string _value)
		{
			if (_value != null)
			{
				SVGFile.SVGLength svglength = new SVGFile.SVGLength();
				this.parseSucceeded = svglength.ParseFromString(_value);
				if (this.parseSucceeded)
				{
					this.y2 = svglength;
				}
			}
		}

		public SVGFile.SVGLength y2;
	}

	public partial class SVGAttribute_width : SVGFile.SVGAttribute
	{
		public SVGFile.SVGLength width;
	}
}
