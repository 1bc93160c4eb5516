/*
 * Contract whose bool result tells whether an HTTP status code and response body were handled.
 */
using System.Net;

namespace SolbeTec.Plugins.CorePlugins.Build;

public interface IRequestHandlerStrategy
{
    public bool TryHandle(HttpStatusCode statusCode, string content);
}
