/*
 * Enumeration of four test values numbered 0 through 3.
 */
using SolbeTec.MVC;
using SolbeTec.Core.Collections;

namespace SolbeTec.MVCFormat
{
	public enum eTestEnum
	{
		eTest1 = 0,
		eTest2 = 1,
		eTest3 = 2,
		eTest4 = 3,
	}
}
