/*
 * Triangulates a contour into index lists. The integer-point overload is a default member that
 * copies the points into a new Point list and forwards, so implementers write only the Point
 * version.
 */
using System.Collections.Generic;
using SolbeTec.Resources;

namespace SolbeTec.Sequences;

public interface ITriangulator
{
	bool Process(List<Point> _contour, bool _fudgetriangulation, out List<int> _result);

	/// <summary>The same for a contour of whole-number points.</summary>
	bool Process(List<SolbeTec.Core.Utils.ipoint> _contour, bool _fudgetriangulation, out List<int> _result) =>
		Process(_contour.ConvertAll(_p => new Point(_p.x, _p.y)), _fudgetriangulation, out _result);
}
