using BaseWebApi.Middlewares;
using BaseWebApi.OperationFilters;
using Microsoft.AspNetCore.Mvc;
using ZalreTix.BaseWebApi;
using ZalreTix.BaseWebApi.Middlewares;

var logger = BaseStartup.SetupLogger("Logs", "ExampleApi");

var builder = WebApplication.CreateBuilder(args);
// Serves the library's _content/Proline.BaseWebApi/css files outside Development too.
builder.WebHost.UseStaticWebAssets();
BaseStartup.JsonConvertDefaultSettings(builder.Services);
builder.Services.AddSwaggerGen();
builder.Services.AddHostedService<PostStartup>();

var app = builder.Build();
app.UseStaticFiles();
// The body is cached before the Swagger guard and the controllers run, so CachedBodyText already
// has it. GET requests and binary bodies such as image/png are not cached and read as null.
app.UseMiddleware<RequestBodyCachingMiddleware>();
app.UseMiddleware<SwaggerAuthorizedMiddleware>();
app.AddSwagger();
app.MapControllers();

logger.Info($"ExampleApi starts in {app.Environment.EnvironmentName}");
app.Run();

[ApiController]
[Route("api/[controller]")]
public class EchoController : ControllerBase
{
	/// <summary>
	/// Callers whose address is not on the allowed list get 403 before Post runs.
	/// </summary>
	[ValidateIp]
	[HttpPost]
	public string? Post() => HttpContext.CachedBodyText();
}
