using System.Net;
using System.Runtime.CompilerServices;
using BaseWebApi.Middlewares;
using BaseWebApi.OperationFilters;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using ZalreTix.BaseWebApi;
using ZalreTix.BaseWebApi.Middlewares;

namespace Proline.BaseWebApi.Tests;

/// <summary>Builds an in-memory web API wired the way the example wires the library.</summary>
public static class TestApi
{
	/// <summary>
	/// A module initializer runs before any test builds a host. If no ancestor folder holds
	/// DynamicData, Parent becomes null and the loop throws.
	/// </summary>
	[ModuleInitializer]
	internal static void UseShippedDynamicData()
	{
		var dir = new DirectoryInfo(AppContext.BaseDirectory);
		while (!Directory.Exists(Path.Combine(dir.FullName, "DynamicData")))
		{
			dir = dir.Parent!;
		}
		Environment.SetEnvironmentVariable("ASPNETCORE_DYNAMIC_DATA_PATH", Path.Combine(dir.FullName, "DynamicData"));
	}

	public static async Task<WebApplication> StartAsync(string environment = "Development", Action<WebApplicationBuilder>? configure = null)
	{
		var builder = WebApplication.CreateBuilder(new WebApplicationOptions
		{
			EnvironmentName = environment,
			ApplicationName = typeof(TestApi).Assembly.GetName().Name
		});
		builder.WebHost.UseTestServer();
		BaseStartup.JsonConvertDefaultSettings(builder.Services);
		builder.Services.AddSwaggerGen();
		builder.Services.AddHostedService<PostStartup>();
		configure?.Invoke(builder);

		var app = builder.Build();
		// The in-memory server has no connection address: act as a local IPv4 caller.
		app.Use((context, next) =>
		{
			// ??= keeps any address a test server already set.
			context.Connection.RemoteIpAddress ??= IPAddress.Loopback;
			return next(context);
		});
		// Same order as the example: the body is cached first, then Swagger is guarded, then
		// endpoints are mapped.
		app.UseMiddleware<RequestBodyCachingMiddleware>();
		app.UseMiddleware<SwaggerAuthorizedMiddleware>();
		app.AddSwagger();
		app.MapControllers();
		await app.StartAsync();
		return app;
	}
}

public record Note(string Text);

[ApiController]
[Route("test")]
public class ProbeController : ControllerBase
{
	[HttpPost("echo")]
	public object Echo([FromBody] Note note) => new { Bound = note.Text, Cached = HttpContext.CachedBodyText() };

	[HttpGet("cached")]
	[HttpPost("cached")]
	public string Cached() => HttpContext.CachedBodyText() ?? "<none>";

	[ValidateIp]
	[HttpGet("internal")]
	public string Internal() => "ok";

	[HttpGet("json")]
	public object Json() => new { Day = DayOfWeek.Monday, Ip = IPAddress.Parse("10.0.0.1") };
}
