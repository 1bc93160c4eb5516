using System;
using System.IO;
using System.Runtime.Serialization;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// The font functions its controller and view forward to: whether the bitmap may be
	/// regenerated, and when it last was.
	/// </summary>
	public partial class GMFont_Model
	{
		private bool m_canGenerateBitmap = true;

		/// <summary>
		/// False for a font whose bitmap is kept as given (it cannot be rebuilt from the face).
		/// </summary>
		[DataMember]
		public bool canGenerateBitmap
		{
			get { return (bool)GetConfigProperty("canGenerateBitmap", m_canGenerateBitmap); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, canGenerateBitmap)) { SetConfigProperty("canGenerateBitmap", value, ref m_canGenerateBitmap); Throw_OnChange("canGenerateBitmap"); } }
		}

		/// <summary>
		/// Calls _oncomplete with the time the bitmap file was last written, or _doesntexist when
		/// there is no bitmap file.
		/// </summary>
		public void getRegeneratedTimestamp(Action<DateTime> _oncomplete, Action _doesntexist)
		{
			string path = ResourceManager.GetFontBitmapPath(id);
			if (path != null && File.Exists(path))
			{
				_oncomplete?.Invoke(File.GetLastWriteTimeUtc(path));
			}
			else
			{
				_doesntexist?.Invoke();
			}
		}
	}
}
