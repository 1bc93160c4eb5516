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
		/// A horizontal line keeps y and moves only x. A relative x is added to the current
		/// position.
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
				// Without an open sub-path the command is rejected, and the position is left
				// unchanged.
				if (_currPath == null)
				{
					return false;
				}
				// An empty sub-path is seeded with the current point so the segment has its start.
				// AddPointIfDifferent is used so a repeated position does not add a duplicate.
				if (_currPath.points.Count == 0)
				{
					_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				}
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
		/// A vertical line keeps x and moves only y.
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
				// This seeds the start point the same way as the horizontal line command.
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
				this.startX = _currPosX;
				this.startY = _currPosY;
				if (base.relative)
				{
					// A smooth cubic gives only the second control point and the end point, so
					// x[2]/y[2] are unused in that case.
					if (this.smooth)
					{
						// The first control point is the previous cubic's second control point
						// reflected through the current point. That value is stored in absolute
						// coordinates, so the reflection works the same for relative and absolute
						// commands. After any other command it equals the current point.
						if (_prevCmd != null && _prevCmd is SVGFile.SVGAttribute_d.PathCmd_CubicBezier)
						{
							SVGFile.SVGAttribute_d.PathCmd_CubicBezier pathCmd_CubicBezier =
								_prevCmd as SVGFile.SVGAttribute_d.PathCmd_CubicBezier;
							this.startCPX = this.startX + (this.startX - pathCmd_CubicBezier.endCPX);
							this.startCPY = this.startY + (this.startY - pathCmd_CubicBezier.endCPY);
						}
						else
						{
							this.startCPX = this.startX;
							this.startCPY = this.startY;
						}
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
						SVGFile.SVGAttribute_d.PathCmd_CubicBezier pathCmd_CubicBezier2 =
							_prevCmd as SVGFile.SVGAttribute_d.PathCmd_CubicBezier;
						this.startCPX = this.startX + (this.startX - pathCmd_CubicBezier2.endCPX);
						this.startCPY = this.startY + (this.startY - pathCmd_CubicBezier2.endCPY);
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
				// This is adaptive flattening by de Casteljau splitting at t=0.5. An explicit
				// stack avoids recursion depth limits on long or sharp curves.
				Stack<SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve> stack =
					new Stack<SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve>();
				stack.Push(new SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve(this.startX, this.startY,
					this.startCPX, this.startCPY, this.endCPX, this.endCPY, this.endX, this.endY));
				while (stack.Count > 0)
				{
					SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve cubicCurve = stack.Pop();
					float num = (cubicCurve.p0x + cubicCurve.p3x) * 0.5f;
					float num2 = (cubicCurve.p0y + cubicCurve.p3y) * 0.5f;
					float num3 = (cubicCurve.p0x + cubicCurve.p1x) * 0.5f;
					float num4 = (cubicCurve.p0y + cubicCurve.p1y) * 0.5f;
					float num5 = (cubicCurve.p1x + cubicCurve.p2x) * 0.5f;
					float num6 = (cubicCurve.p1y + cubicCurve.p2y) * 0.5f;
					float num7 = (cubicCurve.p2x + cubicCurve.p3x) * 0.5f;
					float num8 = (cubicCurve.p2y + cubicCurve.p3y) * 0.5f;
					float num9 = (num3 + num5) * 0.5f;
					float num10 = (num4 + num6) * 0.5f;
					float num11 = (num5 + num7) * 0.5f;
					float num12 = (num6 + num8) * 0.5f;
					float num13 = (num9 + num11) * 0.5f;
					float num14 = (num10 + num12) * 0.5f;
					// The flatness test is the distance between the chord midpoint (num, num2) and
					// the curve point at t=0.5 (num13, num14). For (0,0),(0,10),(10,10),(10,0) the
					// curve midpoint is (5,7.5) and the chord midpoint is (5,0), so the distance
					// is 7.5 and the curve is split. _precision must be positive or this test
					// never passes.
					if ((float)Math.Sqrt((double)((num - num13) * (num - num13) +
					                              (num2 - num14) * (num2 - num14))) < _precision)
					{
						// Only each flat piece's end point is emitted. Its start was emitted by
						// the piece before it or by the seeding step.
						_currPath.AddPointIfDifferent(new Vector2(cubicCurve.p3x, cubicCurve.p3y));
					}
					else
					{
						SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve cubicCurve2 =
							new SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve(cubicCurve.p0x,
								cubicCurve.p0y, num3, num4, num9, num10, num13, num14);
						SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve cubicCurve3 =
							new SVGFile.SVGAttribute_d.PathCmd_CubicBezier.CubicCurve(num13, num14, num11, num12,
								num7, num8, cubicCurve.p3x, cubicCurve.p3y);
						// The right half is pushed first so that the left half is popped next.
						// This keeps the emitted points in order along the curve.
						stack.Push(cubicCurve3);
						stack.Push(cubicCurve2);
					}
				}

				// The end point is always in absolute coordinates, so the next command's relative
				// offsets start from here.
				_currPosX = this.endX;
				_currPosY = this.endY;
				return true;
			}


			public float[] x;


			public float[] y;


			public bool smooth;


			public float startX;


			public float startY;


			public float startCPX;


			public float startCPY;


			public float endCPX;


			public float endCPY;


			public float endX;


			public float endY;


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
						// A smooth quadratic reflects the previous quadratic's control point
						// through the current point. After any other command the control point
						// equals the current point, and the segment becomes a straight line.
						if (_prevCmd != null && _prevCmd is SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier)
						{
							SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier pathCmd_QuadraticBezier =
								_prevCmd as SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier;
							this.CPX = this.startX + (this.startX - pathCmd_QuadraticBezier.CPX);
							this.CPY = this.startY + (this.startY - pathCmd_QuadraticBezier.CPY);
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
						SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier pathCmd_QuadraticBezier2 =
							_prevCmd as SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier;
						this.CPX = this.startX + (this.startX - pathCmd_QuadraticBezier2.CPX);
						this.CPY = this.startY + (this.startY - pathCmd_QuadraticBezier2.CPY);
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
					float num = (quadCurve.p0x + quadCurve.p2x) * 0.5f;
					float num2 = (quadCurve.p0y + quadCurve.p2y) * 0.5f;
					// num3/num4 is the curve point at t=0.5, (p0 + 2*p1 + p2)/4. It is compared
					// against the chord midpoint with the same flatness rule as the cubic.
					float num3 = (num + quadCurve.p1x) * 0.5f;
					float num4 = (num2 + quadCurve.p1y) * 0.5f;
					if ((float)Math.Sqrt((double)((num - num3) * (num - num3) + (num2 - num4) * (num2 - num4))) <
					    _precision)
					{
						_currPath.AddPointIfDifferent(new Vector2(quadCurve.p2x, quadCurve.p2y));
					}
					else
					{
						SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve quadCurve2 =
							new SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve(quadCurve.p0x,
								quadCurve.p0y, (quadCurve.p0x + quadCurve.p1x) * 0.5f,
								(quadCurve.p0y + quadCurve.p1y) * 0.5f, num3, num4);
						SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve quadCurve3 =
							new SVGFile.SVGAttribute_d.PathCmd_QuadraticBezier.QuadCurve(num3, num4,
								(quadCurve.p1x + quadCurve.p2x) * 0.5f, (quadCurve.p1y + quadCurve.p2y) * 0.5f,
								quadCurve.p2x, quadCurve.p2y);
						// The right half is pushed first so that the points come out in path
						// order.
						stack.Push(quadCurve3);
						stack.Push(quadCurve2);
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

				// A zero radius turns the arc into a straight line to the end point. This also
				// keeps the scale matrix below from being singular.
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

				// If the end point equals the current point, the arc is dropped. No point is added
				// and the position stays put.
				if (base.relative && this.x == 0f && this.y == 0f || !base.relative && this.x == _currPosX &&
				                                                  this.y == _currPosY)
				{
					return true;
				}

				// The arc is solved in a space where the ellipse is a unit circle. The inverse of
				// scale-then-rotate maps both endpoints there, so rx, ry and angle all fold into
				// one matrix.
				float num = this.angle / 180f * (float)Math.PI;
				Matrix4 matrix = Matrix4.CreateScale(this.rx, this.ry, 1f);
				Matrix4 matrix2 = Matrix4.CreateRotationZ(num);
				Matrix4 matrix3 = Matrix4.Mult(matrix, matrix2);
				Matrix4 matrix4 = Matrix4.Invert(matrix3);
				Vector3 vector =
					new Vector3(_currPosX, _currPosY, 0f);
				Vector3 vector2 = new Vector3(this.x, this.y, 0f);
				if (base.relative)
				{
					vector2.X += _currPosX;
					vector2.Y += _currPosY;
				}

				Vector3 vector3 = Vector3.Transform(vector, matrix4);
				Vector3 vector4 = Vector3.Transform(vector2, matrix4);
				// num5 is the chord length between the endpoints in unit-circle space.
				float num2 = vector4.X - vector3.X;
				float num3 = vector4.Y - vector3.Y;
				float num4 = num2 * num2 + num3 * num3;
				float num5 = 0f;
				float num6 = 1f;
				if (num4 > 0f)
				{
					num5 = (float)Math.Sqrt((double)num4);
				}

				// If the chord is longer than the diameter 2, the circle is grown to radius num6 =
				// chord/2 so the ends still lie on it. For example, a chord of 3 gives a radius of
				// 1.5.
				if (num5 > 2f)
				{
					num6 = num5 * 0.5f;
				}

				// The precision is scaled into unit-circle space so that a larger num6 gives
				// proportionally finer steps.
				_precision /= num6;
				float num7 = num2 / num5;
				float num8 = num3 / num5;
				// num9 is the chord's angle from the x axis. The sign follows the y component
				// because Acos alone only covers 0..pi.
				float num9 = (float)Math.Acos((double)num7);
				if (num8 > 0f)
				{
					num9 *= -1f;
				}

				// This adds a rotation so that the chord lies along the x axis. The center then
				// sits straight above or below the chord midpoint.
				Matrix4 matrix5 = Matrix4.Mult(Matrix4.CreateRotationZ(-num9), matrix3);
				Matrix4 matrix6 = Matrix4.Invert(matrix5);
				vector3 = Vector3.Transform(vector, matrix6);
				vector4 = Vector3.Transform(vector2, matrix6);
				// num10 is the central angle the chord subtends, 2*asin(halfChord/r). num11 is the
				// distance from the chord midpoint to the center, r*cos(num10/2). When the chord
				// equals the diameter, num10 is pi and num11 is 0.
				float num10 = (float)Math.Asin((double)(num5 * 0.5f / num6)) * 2f;
				float num11 = (float)Math.Cos((double)(num10 * 0.5f)) * num6;
				float num12 = (vector3.X + vector4.X) * 0.5f;
				float num13;
				// large_arc_flag picks which side of the chord the center lies on, and so whether
				// the short or the long way round is drawn.
				if (this.large_arc_flag == 1)
				{
					num13 = vector3.Y - num11;
				}
				else
				{
					num13 = vector3.Y + num11;
				}

				float num14 = Math.Abs(this.rx);
				float num15 = Math.Abs(this.ry);
				float num16 = (num14 > num15) ? num14 : num15;
				List<Vector3> list = new List<Vector3>();
				// num17 is the number of segments. It is at least 1, which adds no interior points
				// and leaves a straight line.
				int num17 = 1;
				if (this.large_arc_flag == 0)
				{
					// Each step spans 2*acos(1 - precision/r), which keeps the chord sag within
					// precision at the largest radius. For r=10 and precision 0.1, acos(0.99) is
					// about 0.1415 and the step is about 0.283. A quarter turn then needs
					// ceil(5.55)=6 segments and gives 5 interior points.
					if (num16 > _precision)
					{
						float num18 = _precision / num16;
						float num19 = (float)Math.Acos((double)(1f - num18));
						num17 = (int)Math.Ceiling((double)(num10 / (num19 * 2f)));
					}

					float num20 = num10 / (float)num17;
					float num21 = -(num10 * 0.5f);
					float num22 = 1f;
					float num23 = 0f;
					// With sweep_flag 0, the points are mirrored about the start point's y in the
					// aligned space, which reverses the direction of travel.
					if (this.sweep_flag == 0)
					{
						num22 = -1f;
						num23 = 2f * vector3.Y;
					}

					// The loop starts at 1 and stops before num17, so only interior points are
					// generated. The exact end point is added after the loop, so float error from
					// the matrices does not move it.
					for (int i = 1; i < num17; i++)
					{
						float f = num21 + (float)i * num20;
						Vector3 item = default(Vector3);
						item.X = num12 + (float)Math.Sin((double)f) * num6;
						item.Y = (num13 + -(float)Math.Cos((double)f) * num6) * num22 + num23;
						item.Z = 0f;
						list.Add(item);
					}
				}
				else
				{
					// The long arc covers the remaining 2*pi - num10 of the circle, split the same
					// way.
					if (num16 > _precision)
					{
						float num24 = _precision / num16;
						float num25 = (float)Math.Acos((double)(1f - num24));
						num17 = (int)Math.Ceiling((double)((Math.PI * 2 - num10) / (num25 * 2f)));
					}

					float num26 = (float)((Math.PI * 2 - num10) / (float)num17);
					float num27 = (float)((Math.PI * 2 - num10) * -0.5);
					float num28 = 1f;
					float num29 = 0f;
					if (this.sweep_flag == 0)
					{
						num28 = -1f;
						num29 = 2f * vector3.Y;
					}

					for (int j = 1; j < num17; j++)
					{
						float f2 = num27 + (float)j * num26;
						Vector3 item2 = default(Vector3);
						item2.X = num12 + (float)Math.Sin((double)f2) * num6;
						item2.Y = (num13 + -(float)Math.Cos((double)f2) * num6) * num28 + num29;
						item2.Z = 0f;
						list.Add(item2);
					}
				}

				Vector3 vector5 = default(Vector3);
				for (int k = 0; k < list.Count; k++)
				{
					// The points are mapped back from the aligned unit space into path coordinates
					// through matrix5.
					vector5 = Vector3.TransformPosition(list[k], matrix5);
					_currPath.AddPointIfDifferent(new Vector2(vector5.X, vector5.Y));
				}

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

			public float rx;

			public float ry;

			public float angle;

			public int large_arc_flag;

			public int sweep_flag;

			public float x;

			public float y;
		}

		/// <summary>
		/// The close command moves the current position back to the sub-path's first point and
		/// appends it, so the outline ends where it began. An empty sub-path is left as it is.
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
				if (_currPath.points.Count == 0)
				{
					return true;
				}

				Vector2 vector = _currPath.points[0];
				_currPosX = vector.X;
				_currPosY = vector.Y;
				_currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
				return true;
			}


			public PathCmd_ClosePath()
			{
			}
		}
		
	}

	public class SVGAttribute_points : SVGFile.SVGAttribute
	{
		public SVGAttribute_points(string _value)
		{
			this.type = "points";
			// A null value leaves parseSucceeded at its default and points null.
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

			string[] array = SVGFile.ParseValueList(_str);
			if (array == null)
			{
				return false;
			}

			// Points need a non-empty, even number of values. An odd count or no values fails, and
			// points stays null.
			if (array.Length > 0 && (array.Length & 1) == 0)
			{
				this.points = new List<Vector2>();
				int num = array.Length / 2;
				for (int i = 0; i < num; i++)
				{
					Vector2 item = default(Vector2);
					// float.Parse uses the invariant culture. A bad token throws
					// instead of returning false.
					item.X = float.Parse(array[i * 2], NumberStyles.Float, CultureInfo.InvariantCulture);
					item.Y = float.Parse(array[i * 2 + 1], NumberStyles.Float, CultureInfo.InvariantCulture);
					this.points.Add(item);
				}

				return true;
			}

			return false;
		}

		public List<Vector2> points;
	}

	public class SVGAttribute_x : SVGFile.SVGAttribute
	{
		public SVGAttribute_x(SVGFile.SVGElement _el)
		{
			this.type = "x";
			// The default is chosen by the element's runtime class name, so renaming an element
			// class silently changes which default it gets. Filter primitives default to 0%,
			// filter and mask to -10%, and everything else to 0.
			string text = _el.GetType().Name;
			switch (text)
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
		/// On parse failure x keeps its previous value and parseSucceeded is false. A null input
		/// changes nothing.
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

	public class SVGAttribute_y : SVGFile.SVGAttribute
	{
		public SVGAttribute_y(SVGFile.SVGElement _el)
		{
			this.type = "y";
			// These are the same defaults by class name as for x.
			string text = _el.GetType().Name;
			switch (text)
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

	public class SVGAttribute_x1 : SVGFile.SVGAttribute
	{
		public SVGAttribute_x1(SVGFile.SVGElement _el)
		{
			this.type = "x1";
			string text = _el.GetType().Name;
			// A line defaults to 0, and a linearGradient defaults to 0%.
			switch (text)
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

	public class SVGAttribute_x2 : SVGFile.SVGAttribute
	{
		public SVGAttribute_x2(SVGFile.SVGElement _el)
		{
			this.type = "x2";
			string text = _el.GetType().Name;
			// A linearGradient's x2 defaults to 100%, so a gradient with no attributes runs
			// horizontally across the full box.
			switch (text)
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

	public class SVGAttribute_y1 : SVGFile.SVGAttribute
	{
		public SVGAttribute_y1(SVGFile.SVGElement _el)
		{
			this.type = "y1";
			string text = _el.GetType().Name;
			switch (text)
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

	public class SVGAttribute_y2 : SVGFile.SVGAttribute
	{
		public SVGAttribute_y2(SVGFile.SVGElement _el)
		{
			this.type = "y2";
			string text = _el.GetType().Name;
			// y2 defaults to 0% on a gradient, which together with y1 gives a horizontal gradient.
			switch (text)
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
