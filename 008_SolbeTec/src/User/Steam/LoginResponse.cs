namespace SolbeTec.User.Steam
{
	/// <summary>
	/// The account server's answer to a login, read from its JSON: the account's email and
	/// session token, the server's signature over them, and its answer to the login's challenge.
	/// The login code checks the signature and the answer before it trusts any of it.
	/// </summary>
	public class LoginResponse
	{
		public string email;
		public string token;
		public string signature;
		public string answer;
	}
}
