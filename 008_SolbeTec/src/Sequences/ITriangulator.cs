using System.Collections.Generic;
using SolbeTec.Resources;

namespace SolbeTec.Sequences;

public interface ITriangulator
{
	/// <summary>
	/// Returns false when triangulation fails; on success the result lists vertex indices into the
	/// contour.
	/// </summary>
	bool Process(List<Point> _contour, bool _fudgetriangulation, out List<int> _result);
}
