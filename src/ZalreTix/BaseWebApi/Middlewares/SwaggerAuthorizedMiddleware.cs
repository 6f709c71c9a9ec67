using ZalreTix.BaseWebApi.Tools;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;


namespace ZalreTix.BaseWebApi.Middlewares
{
    /// <summary>
    /// Middleware para autorizar o acesso ao Swagger
    /// </summary>
    public class SwaggerAuthorizedMiddleware
    {
        private readonly RequestDelegate _next;

        public SwaggerAuthorizedMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, ILogger<SwaggerAuthorizedMiddleware> logger)
        {
            var allowedIPs = HostTool.InternalNetworkAllowedIPs();
            // Segment match covers "/swagger" and anything below it in any case, but not
            // "/swaggerx"; other paths skip the IP check.
            if (context.Request.Path.StartsWithSegments("/swagger", StringComparison.OrdinalIgnoreCase))
            {
                var (remoteIp, remotePort) = HostTool.GetRemoteHostIpAddressUsingXForwardedFor(context, false);
                // A client address that cannot be resolved is refused.
                if (remoteIp == null || !HostTool.IsIpAllowed(remoteIp, allowedIPs))
                {
                    logger?.LogWarning($"Unauthorized access to swagger IP: {remoteIp}  ({remotePort})");
                    logger?.LogWarning($"List of allowed IPs: {string.Join(", ", allowedIPs)}");
                    context.Response.StatusCode = 401;
                    // Not calling _next ends the pipeline here, so the 401 is sent with no body.
                    return;
                }
            }

            await _next.Invoke(context);
        }
    }
}
