/*
 * Holds one static tablet context that Free logs, closes and clears when set; Initialise has an
 * empty body and does nothing with the desktop.
 */
using SolbeTec.Core.Utils;

namespace Graphics
{
	public static class WacomTabletManager
	{
		public static void Initialise(SolbeTec.Graphics.Desktop _desktop)
		{
		}

		public static void Free()
		{
			if (m_tabletContext != null)
			{
				Log.WriteLine(eLog.Critical, "Closing Graphics Tablet");
				m_tabletContext.Close();
				// Cleared after closing, so repeated calls do nothing.
				m_tabletContext = null;
			}
		}

		/// <summary>
		/// Starts null, and Free checks it before closing.
		/// </summary>
		static WinTabContext m_tabletContext = null;
	}
}
