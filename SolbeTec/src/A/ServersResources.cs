// Hidden string table: the program keeps its own strings (addresses, keys, messages) in an
// encoded table that is not part of the sources. Each member the code calls is here and returns
// no text; nothing is decoded and no text is put in the table's place.
namespace SolbeTec.Controls
{
	internal static class ServersResources
	{
		internal static string AuthURL { get { return string.Empty; } }
		internal static string ContentType { get { return string.Empty; } }
		internal static string Image { get { return string.Empty; } }
		internal static string LoginStateValue { get { return string.Empty; } }
		internal static string MethodType { get { return string.Empty; } }
		internal static string MissingData { get { return string.Empty; } }
		internal static string NORVIROCheckAuth { get { return string.Empty; } }
		internal static string NORVIRODataMissing { get { return string.Empty; } }
		internal static string RefreshToken { get { return string.Empty; } }
		internal static string SettingAccessToken { get { return string.Empty; } }
		internal static string SettingEmail { get { return string.Empty; } }
		internal static string SettingImage { get { return string.Empty; } }
		internal static string SettingLoginState { get { return string.Empty; } }
		internal static string SettingName { get { return string.Empty; } }
		internal static string SettingRefreshToken { get { return string.Empty; } }
		internal static string SignInCheckFailed { get { return string.Empty; } }
		internal static string YYGP { get { return string.Empty; } }
		internal static string access_token { get { return string.Empty; } }
		internal static string state { get { return string.Empty; } }
		internal static string stdApprove { get { return string.Empty; } }
		internal static string stdEmail { get { return string.Empty; } }
		internal static string stdError { get { return string.Empty; } }
		internal static string stdForbidden { get { return string.Empty; } }
		internal static string stdName { get { return string.Empty; } }
		internal static string stdPlatform { get { return string.Empty; } }
		internal static string stdRejected { get { return string.Empty; } }
		internal static string stdResponse { get { return string.Empty; } }
		internal static string stdResult { get { return string.Empty; } }
		internal static string stdStatus { get { return string.Empty; } }
		internal static string stdStatusLine { get { return string.Empty; } }
		internal static string stdTimedOut { get { return string.Empty; } }
	}
}
