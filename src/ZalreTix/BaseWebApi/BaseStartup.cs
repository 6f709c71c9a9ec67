/*
 * Shared startup helpers for the web API hosts. SetupLogger loads an NLog configuration chosen by
 * operating system and creates the folders its file targets write to. AddSwagger wires the Swagger
 * JSON and UI into the pipeline, placing a login middleware ahead of them when guarded.
 * JsonConvertDefaultSettings gives MVC and the global JsonConvert one set of converters.
 * SetupLogger reads ASPNETCORE_DYNAMIC_DATA_PATH, so that variable must be set before it is
 * called.
 */
using ZalreTix.BaseWebApi.Middlewares;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using NLog.Config;
using NLog.Targets;
using Proline.CommonUtils.Extensions;
using Proline.CommonUtils.Misc.JsonUtils;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerUI;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Mvc;

namespace ZalreTix.BaseWebApi;

public static class BaseStartup
{
	/// <summary>
	/// One HttpClient is shared by every guarded Swagger pipeline built in this process, and its
	/// timeout comes from the login middleware.
	/// </summary>
	private static readonly HttpClient SwaggerBackOfficeClient = new() { Timeout = SwaggerLoginMiddleware.BackOfficeTimeout };

	public static Logger SetupLogger(string? logFolder = null, string subFolder = "")
	{
		// Frame 1 is the caller of SetupLogger, so when no logFolder is passed the folder defaults
		// to the calling assembly's name, falling back to Logs.
		var method = new StackTrace().GetFrame(1)!.GetMethod();
		var assembly = method!.ReflectedType!.Assembly;

		var assemblyName = Path.Combine(logFolder ?? assembly.GetName().Name ?? "Logs", subFolder);

		var osPlatformName = (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OSPlatform.Windows : OSPlatform.Linux).ToString().ToLower();
		string? logConfigPath = Path.Combine(Environment.GetEnvironmentVariable("ASPNETCORE_DYNAMIC_DATA_PATH")!, "System", "logConfig");
		// This is set before the configuration loads so that layouts using the logFolder variable
		// render this value, e.g. MyApi/sub for a caller in MyApi with subFolder sub.
		GlobalDiagnosticsContext.Set("logFolder", assemblyName);
		var configFile = Path.Combine(logConfigPath, $"nlog.{osPlatformName}.config");

		var logger = LogManager.Setup().LoadConfigurationFromFile(configFile).GetCurrentClassLogger();
		// Each file target's path is rendered with an empty event so that its directory, and its
		// archive directory if one is set, exists before the first write.
		foreach (var target in LogManager.Configuration.AllTargets.OfType<FileTarget>())
		{
			LogEventInfo logEventInfo = LogEventInfo.CreateNullEvent();
			var fileName = target.FileName.Render(logEventInfo);
			var directoryPath = Path.GetDirectoryName(fileName);
			if (!string.IsNullOrEmpty(directoryPath))
			{
				Directory.CreateDirectory(directoryPath);
			}

			var archiveFileName = target.ArchiveFileName?.Render(logEventInfo);
			var archiveDirectoryPath = Path.GetDirectoryName(archiveFileName);
			if (!string.IsNullOrEmpty(archiveDirectoryPath))
			{
				Directory.CreateDirectory(archiveDirectoryPath);
			}
		}

		logger.Info(new string('=', 100));
		logger.Debug("SetupLogger");
		logger.Debug($"osPlatformName: {osPlatformName}");
		logger.Debug($"assemblyName: {assemblyName}");
		logger.Debug($"configFile: {configFile}");

		return logger;
	}

	public static void AddSwagger(this IApplicationBuilder app, Action<SwaggerOptions>? swaggerOptionsFunc = null, Action<SwaggerUIOptions>? swaggerUIOptionsFunc = null)
	{
		var hostingEnvironment = app.ApplicationServices.GetService<IWebHostEnvironment>();
		var configuration = app.ApplicationServices.GetService<IConfiguration>();

		// The guard middleware is added before UseSwagger, so it sees requests ahead of the
		// Swagger endpoints. A missing or unparsable session key is only logged, and the
		// middleware is still registered with a null key.
		if (SwaggerLoginMiddleware.IsGuarded(hostingEnvironment))
		{
			var swaggerLogger = app.ApplicationServices.GetRequiredService<ILogger<SwaggerLoginMiddleware>>();
			byte[]? sessionKey = SwaggerSessionCookie.ParseKey(Environment.GetEnvironmentVariable(SwaggerSessionCookie.KeyVariable));
			if (sessionKey is null)
			{
				swaggerLogger.LogError("{KeyVariable} is missing or invalid (Base64, at least 32 bytes): Swagger returns 503.", SwaggerSessionCookie.KeyVariable);
			}

			string backOfficeLoginUrl = SwaggerLoginMiddleware.BackOfficeLoginUrlFor(hostingEnvironment?.EnvironmentName);
			string tenant = $"{hostingEnvironment?.EnvironmentName}:{hostingEnvironment?.ApplicationName}";

			app.Use(next => new SwaggerLoginMiddleware(next, sessionKey, swaggerLogger, SwaggerBackOfficeClient, backOfficeLoginUrl, tenant).Invoke);
		}

		var swaggerBasePath = configuration?.GetSection("AppSettings")?.GetSection("Params")?.GetValue<string>("SwaggerBasePath") ?? "";
		app.UseSwagger(c =>
		{
			if (!string.IsNullOrEmpty(swaggerBasePath))
			{
				c.RouteTemplate = "swagger/{documentName}/swagger.json";
				c.PreSerializeFilters.Add((swaggerDoc, httpReq) =>
				{
					var host = httpReq.Host.Value.Split(":")[0];

					if (!(host == "localhost" || System.Net.IPAddress.TryParse(host, out _)))
					{
						swaggerDoc.Servers = [new OpenApiServer { Url = "https://" + httpReq.Host.Value + swaggerBasePath }];
					}
				});
			}

			swaggerOptionsFunc?.Invoke(c);
		});

		app.UseSwaggerUI(c =>
		{
			// This is compared with false so that a missing environment (null) skips the
			// stylesheet; it is injected only for environments that IsAnyDevelopment treats as
			// non-development.
			if (hostingEnvironment?.IsAnyDevelopment() == false)
			{
				c.InjectStylesheet(swaggerBasePath + "/_content/Proline.BaseWebApi/css/custom-swagger." + hostingEnvironment.EnvironmentName + ".css", "screen");
			}

			swaggerUIOptionsFunc?.Invoke(c);
		});
	}

	public static void JsonConvertDefaultSettings(IServiceCollection services)
	{
		services.AddMvc()
		  .AddNewtonsoftJson(options =>
		  {
			  options.AllowInputFormatterExceptionMessages = false;
			  options.SerializerSettings.Converters.Add(new StringEnumConverter());
			  options.SerializerSettings.Converters.Add(new IPAddressConverter());
			  options.SerializerSettings.Formatting = Formatting.Indented;
		  });

		// The global defaults share the converters but not the indented formatting used for MVC
		// responses.
		JsonConvert.DefaultSettings = () => new JsonSerializerSettings
		{
			Converters = new List<JsonConverter>
			{
				new StringEnumConverter(),
				new IPAddressConverter()
			}
		};
	}
}
