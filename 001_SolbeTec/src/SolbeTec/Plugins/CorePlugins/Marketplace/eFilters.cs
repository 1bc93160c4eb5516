/*
 * Bit flags: Downloaded is bit 0, and VersionsMask combines the three version bits, 2 + 4 + 8 =
 * 14.
 */
using System;
using System.Security.Policy;

namespace SolbeTec.Plugins.CorePlugins.Marketplace;

[Flags]
internal enum eFilters
{
	None = 0,

	Downloaded = 1 << 0,

	Gms2 = 1 << 1,
	Gms1 = 1 << 2,
	Gms2_3 = 1 << 3,
	VersionsMask = Gms2 | Gms1 | Gms2_3,
}
