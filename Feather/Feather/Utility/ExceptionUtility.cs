using System;
using System.Text;

namespace DalroMex.Feather.Utility
{
	/// <summary>
	/// The text block the linter writes to the log for an exception it caught.
	/// </summary>
	public static class ExceptionUtility
	{
		public static string GenerateExceptionBlock(Exception e)
		{
			var sb = new StringBuilder();
			sb.AppendLine("==================== Feather exception ====================");
			for (Exception ex = e; ex != null; ex = ex.InnerException)
			{
				sb.AppendLine(ex.GetType().FullName + ": " + ex.Message);
				sb.AppendLine(ex.StackTrace);
			}
			sb.AppendLine("===========================================================");
			return sb.ToString();
		}
	}
}
