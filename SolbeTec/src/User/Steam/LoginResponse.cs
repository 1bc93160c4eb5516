namespace SolbeTec.User.Steam
{
	/// <summary>
	/// The account server's answer to a login, read from its JSON: a result code (the login
	/// code takes 48 as signed in; others are refusals, expiries or a second step), the account's
	/// details and tokens, the server's signature over them and its answer to the login's
	/// challenge. The login code checks the signature and the answer before it trusts any of it.
	/// </summary>
	public class LoginResponse
	{
		public int code;
		public string status;
		public string message;
		public string id;
		public string user_id;
		public string username;
		public string email;
		public string token;
		public string access;
		public string refresh;
		public string licence_update;
		public bool staff;
		public string seat_type;
		public string ide_feed;
		public string runtime_feed;
		public string signature;
		public string answer;
	}
}
