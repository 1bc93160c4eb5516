/*
 * Declares chat services that take a query plus a callback and return a response, and a provider
 * that lists them. It also declares the callback, which carries an auth flag, and the response
 * states.
 */
using System.Collections.Generic;

namespace SolbeTec.User;

public delegate void AIQueryResponse(AIResponse _resp, bool authSuccess);

public enum AIResponseState
{
	Initialised = 0,
	Waiting = 1,
	Partial = 2,
	Success = 3,
	Error = 4,
	Cancelled = 5,
}

public interface IAIChatService
{
	string FriendlyName { get; }

	string Id { get; }

	bool IsPremium { get; }

	bool IsLocal { get; }

	AIResponse SendQuery(string _query, AIQueryResponse _callback);
}

internal interface IAIChatServiceProvider
{
	IEnumerable<IAIChatService> GetChatServices();
}
