// Stand-in for the account servers the login code talks to (sign-in, token refresh, licence).
// It is a small local server on 127.0.0.1, reached through the URL macros the signed
// configuration would define (a test sets them to this server's addresses). It never signs
// anyone in and never hands out a licence:
//  - /login answers a well-formed login response that is not a sign-in (code 0, "refused"),
//    so the login code runs its own failure path;
//  - /refresh answers 401 with a refusal message and no tokens;
//  - /licence (and every other path) answers 403 "refused".
// Every request is recorded, so a test can see what the code asked for.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Stubs.AccountServer {
	public sealed class AccountServer : IAsyncDisposable {
		/// <summary>Base address once started, e.g. http://127.0.0.1:41234</summary>
		public string BaseUrl { get; private set; }
		public string LoginUrl => BaseUrl + "/login";
		public string RefreshUrl => BaseUrl + "/refresh";
		public string LicenceUrl => BaseUrl + "/licence";

		/// <summary>The paths asked for, in order.</summary>
		public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

		private WebApplication m_app;

		public async Task StartAsync() {
			var builder = WebApplication.CreateBuilder();
			builder.Logging.ClearProviders();
			builder.WebHost.UseUrls("http://127.0.0.1:0");
			m_app = builder.Build();
			m_app.Run(Handle);
			await m_app.StartAsync();
			BaseUrl = m_app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
		}

		public async ValueTask DisposeAsync() {
			if (m_app != null) {
				await m_app.StopAsync();
				await m_app.DisposeAsync();
			}
		}

		private async Task Handle(HttpContext _context) {
			string path = _context.Request.Path.Value ?? "/";
			using (var reader = new StreamReader(_context.Request.Body)) {
				await reader.ReadToEndAsync();
			}
			Requests.Enqueue(path);

			_context.Response.ContentType = "application/json";
			if (path.StartsWith("/login", StringComparison.OrdinalIgnoreCase)) {
				_context.Response.StatusCode = 200;
				await _context.Response.WriteAsync("{\"code\":0,\"status\":\"refused\",\"message\":\"refused\"}");
			}
			else if (path.StartsWith("/refresh", StringComparison.OrdinalIgnoreCase)) {
				_context.Response.StatusCode = 401;
				await _context.Response.WriteAsync("{\"message\":\"refused\",\"detail\":\"stand-in\"}");
			}
			else {
				_context.Response.StatusCode = 403;
				await _context.Response.WriteAsync("{\"status\":\"refused\"}");
			}
		}
	}
}
