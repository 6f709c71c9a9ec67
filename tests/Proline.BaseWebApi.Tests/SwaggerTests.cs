using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using ZalreTix.BaseWebApi.Middlewares;

namespace Proline.BaseWebApi.Tests;

/// <summary>Answers the BackOffice sign-in call for a@b.c / secret over https, reached through HttpClient.DefaultProxy.</summary>
public sealed class BackOfficeListener : IAsyncLifetime
{
	public int Calls;
	private WebApplication? _app;
	/// <summary>
	/// Port 0 lets the OS pick a free port for the proxy.
	/// </summary>
	private readonly TcpListener _proxy = new(IPAddress.Loopback, 0);
	private readonly X509Certificate2 _certificate = TlsTunnel.CreateCertificate();
	private readonly X509Store _roots = new(StoreName.Root, StoreLocation.CurrentUser);

	public async Task InitializeAsync()
	{
		// The certificate is trusted through the current user's root store so HTTPS clients accept
		// it. DisposeAsync removes it again.
		_roots.Open(OpenFlags.ReadWrite);
		_roots.Add(_certificate);

		var builder = WebApplication.CreateBuilder();
		builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(_certificate)));
		_app = builder.Build();
		var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("a@b.c;secret")));
		_app.MapPost("/webapi/api/BackOffice/ValidateLoginToApp", (JsonElement body) =>
		{
			Interlocked.Increment(ref Calls);
			return new { isAllowd = body.GetProperty("email").GetString() == "a@b.c" && body.GetProperty("password").GetString() == hash };
		});
		await _app.StartAsync();
		_proxy.Start();
		// The tunnel task is discarded and keeps running in the background until the proxy stops.
		_ = TlsTunnel.Run(_proxy, new Uri(_app.Urls.First()).Port);
		// DefaultProxy is process-wide, so every HttpClient without its own proxy goes through it.
		// BypassOnLocal keeps local addresses direct.
		HttpClient.DefaultProxy = new WebProxy("http://" + _proxy.LocalEndpoint, BypassOnLocal: true);
	}

	public async Task DisposeAsync()
	{
		_proxy.Stop();
		_roots.Remove(_certificate);
		_roots.Dispose();
		await _app!.DisposeAsync();
	}
}

public class SwaggerTests(BackOfficeListener backOffice) : IClassFixture<BackOfficeListener>
{
	/// <summary>
	/// The variable is process-wide and must be set before the host starts. Passing null removes
	/// it.
	/// </summary>
	private static Task<WebApplication> StartQa(string? key = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")
	{
		Environment.SetEnvironmentVariable("SWAGGER_SESSION_KEY", key);
		return TestApi.StartAsync("QA");
	}

	private static Task<HttpResponseMessage> SignIn(HttpClient client, string email, string password) =>
		client.PostAsync("swagger/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["password"] = password }));

	[Fact]
	public async Task SignInOpensSwaggerWithItsCookie()
	{
		await using var app = await StartQa();
		var client = app.GetTestClient();
		// Both login URLs are https, which is why the listener serves TLS.
		Assert.All(new[] { "QA", "Demo" }, name => Assert.StartsWith("https://", SwaggerLoginMiddleware.BackOfficeLoginUrlFor(name)));
		var response = await client.GetAsync("swagger/index.html");
		Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
		// Redirects are relative, so they resolve under /swagger/.
		Assert.Equal("login", response.Headers.Location!.OriginalString);

		response = await SignIn(client, " A@B.C ", "secret");
		Assert.Equal("index.html", response.Headers.Location!.OriginalString);
		var cookie = response.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
		Assert.StartsWith(".t360.swagger=", cookie);

		var index = new HttpRequestMessage(HttpMethod.Get, "swagger/index.html");
		index.Headers.Add("Cookie", cookie);
		response = await client.SendAsync(index);
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		Assert.Contains("_content/Proline.BaseWebApi/css/custom-swagger.QA.css", await response.Content.ReadAsStringAsync());

		// The test client keeps no cookies, so without one swagger.json stays closed in QA even
		// for a loopback caller.
		Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("swagger/v1/swagger.json")).StatusCode);
	}

	[Fact]
	public async Task EmptyOrRefusedSignInAnswersTheFailedForm()
	{
		await using var app = await StartQa();
		var client = app.GetTestClient();
		var calls = backOffice.Calls;
		// An empty password is refused without calling BackOffice, so the call count stays
		// unchanged.
		var response = await SignIn(client, "a@b.c", "");
		Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
		Assert.Contains("Sign-in failed", await response.Content.ReadAsStringAsync());
		Assert.Equal(calls, backOffice.Calls);

		response = await SignIn(client, "a@b.c", "wrong");
		Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
		Assert.Equal(calls + 1, backOffice.Calls);
	}

	[Fact]
	public async Task MissingSessionKeyClosesSwagger()
	{
		// Without a session key no cookie can be checked, so Swagger answers 503.
		await using var app = await StartQa(null);
		var client = app.GetTestClient();
		Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("swagger/index.html")).StatusCode);
	}

	[Fact]
	public void SessionCookieRefusesChangedOrExpiredValues()
	{
		var key = new byte[32];
		var now = DateTimeOffset.UtcNow;
		var cookie = SwaggerSessionCookie.Create(key, "a@b.c", now.AddHours(1));
		Assert.True(SwaggerSessionCookie.TryValidate(key, cookie, now, out var email));
		Assert.Equal("a@b.c", email);

		Assert.False(SwaggerSessionCookie.TryValidate(key, "x" + cookie, now, out _));
		// Changing the last character must break the signature.
		Assert.False(SwaggerSessionCookie.TryValidate(key, cookie[..^1] + (cookie[^1] == '0' ? '1' : '0'), now, out _));
		// The cookie expires one hour ahead, so validating at two hours is refused.
		Assert.False(SwaggerSessionCookie.TryValidate(key, cookie, now.AddHours(2), out _));
	}

	[Fact]
	public async Task SwaggerBasePathSetsServersForRealHostsOnly()
	{
		await using var app = await TestApi.StartAsync(configure: builder =>
			builder.Configuration["AppSettings:Params:SwaggerBasePath"] = "/base");
		var client = app.GetTestClient();

		// A real host gets a servers entry of https plus the host plus the base path, even for an
		// http request. localhost gets none.
		Assert.Contains("\"url\": \"https://api.example.com/base\"", await client.GetStringAsync("http://api.example.com/swagger/v1/swagger.json"));
		Assert.DoesNotContain("\"servers\"", await client.GetStringAsync("http://localhost/swagger/v1/swagger.json"));
	}
}
