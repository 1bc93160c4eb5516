namespace A
{
	/// <summary>
	/// The account server's answer to a token refresh, read from its JSON. On a refusal the
	/// server sends message and detail; on success the new tokens.
	/// </summary>
	public class TokenRefreshResponse
	{
		public string message;
		public string detail;
		public string access_token;
		public string refresh_token;

		/// <summary>Holds once ValidateResponse has found both new tokens.</summary>
		public bool ValidResponse { get; private set; }

		/// <summary>
		/// A response is valid when it carries both tokens; otherwise the error names what is
		/// missing.
		/// </summary>
		public bool ValidateResponse(out string error)
		{
			error = string.Empty;
			if (string.IsNullOrEmpty(access_token))
			{
				error = "access_token missing";
			}
			else if (string.IsNullOrEmpty(refresh_token))
			{
				error = "refresh_token missing";
			}
			ValidResponse = error.Length == 0;
			return ValidResponse;
		}
	}
}
