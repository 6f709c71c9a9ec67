/*
 * Blocks a controller action unless the caller's address, resolved by HostTool from the request
 * (X-Forwarded-For handling), is in HostTool's internal allow list. On rejection it sets a 403
 * result, then logs the requested URL, the caller's address and port, and the allowed list,
 * falling back to console output if logging throws.
 */
using ZalreTix.BaseWebApi.Tools;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using System.Net;

namespace BaseWebApi.OperationFilters;

public class ValidateIpAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            List<string> internalNetworkAllowedIPs = HostTool.InternalNetworkAllowedIPs();

            (IPAddress remoteIp, int remotePort) = HostTool.GetRemoteHostIpAddressUsingXForwardedFor(context.HttpContext, false);

            // Reject if the IP is unknown or not allowed
            if (remoteIp == null || HostTool.IsIpAllowed(remoteIp, internalNetworkAllowedIPs) == false)
            {
                // Setting Result in OnActionExecuting short-circuits the pipeline, so the action
                // method does not run.
                context.Result = new ContentResult
                {
                    StatusCode = 403,
                    Content = "Forbidden: Your IP is not allowed."
                };

                // Wrapped so an error while building the message or resolving a logger cannot
                // replace the 403 with a server error.
                try
                {
                    string requestedPath =
                        $"{context.HttpContext.Request.Host}{context.HttpContext.Request.PathBase}{context.HttpContext.Request.Path}/{context.HttpContext.Request.QueryString}";

                    ILogger logger = GetLogger(context, context.Controller.GetType());

                    logger?.LogWarning($"Unauthorized access to: {requestedPath}; From IP: {remoteIp}  ({remotePort})");
                    logger?.LogWarning("List of allowed IPs: " + string.Join(", ", internalNetworkAllowedIPs));
                }
                catch (Exception)
                {
                    Console.WriteLine($"Unauthorized access from IP: {remoteIp}");
                }
            }

            base.OnActionExecuting(context);
        }

        /// <summary>
        /// Returns null when the request's service provider has no matching logger, which is why
        /// callers use ?.
        /// </summary>
        private ILogger<T> GetLogger<T>(FilterContext context, T type)
        {
            var serviceProvider = context.HttpContext.RequestServices;
            return serviceProvider.GetService(typeof(ILogger<T>)) as ILogger<T>;
        }
    }
