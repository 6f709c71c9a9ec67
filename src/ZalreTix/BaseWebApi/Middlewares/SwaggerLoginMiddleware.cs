/*
 * Guards the Swagger UI. Requests outside /swagger pass straight through, while those under it
 * need a session value that SwaggerSessionCookie accepts. A POST to /swagger/login reads email and
 * password from the form and asks a BackOffice endpoint whether the user is allowed; on success it
 * sets that cookie and redirects into the UI. The static helpers build the BackOffice login URL
 * from an environment name and report whether an environment counts as guarded. The key,
 * HttpClient, login URL and tenant come in through the constructor and are shared by all requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Proline.CommonUtils.Misc.Crypto;

namespace ZalreTix.BaseWebApi.Middlewares
{
    /// <summary>
    /// Gates the Swagger UI behind a BackOffice login. Every request under /swagger is either answered
    /// by the login form, rejected, or passed on to Swagger carrying a valid session cookie.
    /// </summary>
    internal class SwaggerLoginMiddleware
    {
        private const string BackOfficeLoginPath = "/webapi/api/BackOffice/ValidateLoginToApp";
        private const string DefaultBackOfficeHost = "https://backoffice.example";

        /// <summary>
        /// Environment names are matched ignoring case, and any name not listed falls back to
        /// DefaultBackOfficeHost.
        /// </summary>
        private static readonly Dictionary<string, string> BackOfficeHosts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Demo"]    = "https://backoffice-demo.example",
            ["QA"]      = "https://backoffice-qa.example",
            ["Sandbox"] = "https://backoffice-sandbox.example"
        };

        public static readonly TimeSpan BackOfficeTimeout = TimeSpan.FromSeconds(10);

        private readonly RequestDelegate _next;
        private readonly byte[] _key;
        private readonly ILogger _logger;
        private readonly HttpClient _backOffice;
        private readonly string _backOfficeLoginUrl;
        private readonly string _tenant;

        private static readonly PathString SwaggerPath = new PathString("/swagger");
        /// <summary>
        /// A name in this set, matched ignoring case, makes IsGuarded return true.
        /// </summary>
        private static readonly HashSet<string> ServerEnvironments = new(StringComparer.OrdinalIgnoreCase)
        {
            "Production", "Demo", "QA", "Sandbox", "Alpha"
        };

        /// <summary>
        /// WriteLoginPage replaces the {error} token. The form posts to the relative URL "login",
        /// which from /swagger/login resolves back to the same path.
        /// </summary>
        private const string LoginPage = """
            <!doctype html>
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <title>Swagger sign-in</title>
            <style>
            body { font-family: system-ui, sans-serif; background: #f4f5f7; margin: 0; display: flex; min-height: 100vh; align-items: center; justify-content: center; }
            form { background: #fff; padding: 24px; border-radius: 8px; box-shadow: 0 1px 4px rgba(0,0,0,.15); width: 100%; max-width: 320px; margin: 16px; }
            h1 { font-size: 20px; margin: 0 0 16px; }
            label { display: block; font-size: 14px; margin-bottom: 12px; }
            input { display: block; width: 100%; box-sizing: border-box; padding: 8px; margin-top: 4px; font-size: 14px; }
            button { width: 100%; padding: 10px; font-size: 14px; background: #1f6feb; color: #fff; border: 0; border-radius: 4px; cursor: pointer; }
            .error { color: #b42318; font-size: 14px; margin: 0 0 12px; }
            </style>
            </head>
            <body>
            <form method="post" action="login">
            <h1>Swagger sign-in</h1>
            {error}
            <label>BackOffice email<input name="email" type="email" autocomplete="username" required autofocus></label>
            <label>Password<input name="password" type="password" autocomplete="current-password" required></label>
            <button type="submit">Sign in</button>
            </form>
            </body>
            </html>
            """;

        public SwaggerLoginMiddleware(RequestDelegate next, byte[] key, ILogger logger,
            HttpClient backOffice, string backOfficeLoginUrl, string tenant)
        {
            _next = next;
            _key = key;
            _logger = logger;
            _backOffice = backOffice;
            _backOfficeLoginUrl = backOfficeLoginUrl;
            _tenant = tenant;
        }

        /// <summary>
        /// Example: "qa" maps to the QA host, and the result is that host followed by
        /// BackOfficeLoginPath. Null, "Production" or any other unmapped name uses
        /// DefaultBackOfficeHost.
        /// </summary>
        public static string BackOfficeLoginUrlFor(string environmentName)
        {
            var host = environmentName != null && BackOfficeHosts.TryGetValue(environmentName, out var mapped)
                ? mapped
                : DefaultBackOfficeHost;
            return host + BackOfficeLoginPath;
        }

        public static bool IsGuarded(Microsoft.Extensions.Hosting.IHostEnvironment environment)
        {
            // Fail closed: if the environment is unknown, guard the UI rather than expose it.
            var name = environment?.EnvironmentName;
            // Only a missing name and the listed server environments are guarded; "Development",
            // for example, returns false.
            return string.IsNullOrEmpty(name) || ServerEnvironments.Contains(name);
        }

        public async Task Invoke(HttpContext context)
        {
            // StartsWithSegments matches "/swagger" and "/swagger/..." but not "/swaggerui". It
            // puts the remainder, such as "/index.html", in sub.
            if (!context.Request.Path.StartsWithSegments(SwaggerPath, StringComparison.OrdinalIgnoreCase, out var sub))
            {
                await _next(context);
                return;
            }

            // With no usable key no session can be created or checked, so every Swagger path
            // answers 503 instead of being served.
            if (_key == null)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync("Swagger is not configured.");
                return;
            }

            var subPath = sub.Value ?? "";

            // A bare "/swagger" redirects to "swagger/", which the browser resolves to
            // "/swagger/". That keeps relative targets like "login" under the Swagger path.
            if (subPath.Length == 0)
            {
                context.Response.Redirect("swagger/");
                return;
            }

            // The login path is handled before the cookie check so that users without a session
            // can still reach the form.
            if (subPath.Equals("/login", StringComparison.OrdinalIgnoreCase))
            {
                await HandleLogin(context, _key);
                return;
            }

            var cookie = context.Request.Cookies[SwaggerSessionCookie.Name];
            // The email carried in the cookie is not used here; only a matching signature and an
            // unexpired time matter.
            if (SwaggerSessionCookie.TryValidate(_key, cookie, DateTimeOffset.UtcNow, out _))
            {
                await _next(context);
                return;
            }

            _logger.LogWarning("Swagger access denied: {Path} ({Reason})", context.Request.Path.Value,
                cookie == null ? "no session cookie" : "invalid session cookie");

            // Only the UI entry points redirect, to "login" relative to them, which is
            // /swagger/login. Other assets, such as the JSON document, get a bare 401 with no
            // body.
            if (subPath == "/" || subPath.Equals("/index.html", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Redirect("login");
                return;
            }

            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        }

        /// <summary>
        /// Any method other than POST shows the empty form with status 200. A successful POST ends
        /// with a redirect to "index.html", which relative to /swagger/login is
        /// /swagger/index.html.
        /// </summary>
        private async Task HandleLogin(HttpContext context, byte[] key)
        {
            if (!HttpMethods.IsPost(context.Request.Method))
            {
                await WriteLoginPage(context, failed: false);
                return;
            }

            var email = "";
            var password = "";
            // A non-form or unreadable body leaves both fields empty, which counts as a failed
            // sign-in without calling the BackOffice.
            if (context.Request.HasFormContentType)
            {
                try
                {
                    var form = await context.Request.ReadFormAsync(context.RequestAborted);
                    email = form["email"].ToString().Trim().ToLowerInvariant();
                    password = form["password"].ToString();
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException)
                {
                    _logger.LogWarning("Swagger sign-in: unreadable form ({Error})", ex.GetType().Name);
                }
            }

            // The status text is used only for logging: "not called", the HTTP status code as
            // digits, or "error".
            var (accepted, backOfficeStatus) = email.Length == 0 || password.Length == 0
                ? (false, "not called")
                : await CheckWithBackOffice(_backOfficeLoginUrl, email, password, context.RequestAborted);

            _logger.LogInformation("Swagger sign-in {Result} for {Email} on {Host} ({Tenant}), BackOffice status {Status}",
                accepted ? "succeeded" : "failed", email, context.Request.Host.Value, _tenant, backOfficeStatus);

            if (!accepted)
            {
                await WriteLoginPage(context, failed: true);
                return;
            }

            // The cookie's Expires attribute and the expiry signed into its value both come from
            // this one time, Lifetime from now.
            var expires = DateTimeOffset.UtcNow.Add(SwaggerSessionCookie.Lifetime);
            context.Response.Cookies.Append(SwaggerSessionCookie.Name,
                SwaggerSessionCookie.Create(key, email, expires),
                new CookieOptions
                {
                    Path = "/",
                    HttpOnly = true,
                    Secure = true,
                    SameSite = SameSiteMode.Strict,
                    Expires = expires
                });
            context.Response.Redirect("index.html");
        }

        /// <summary>
        /// Sends the normalized email plus two values derived from "email;password": a SHA-256 hash
        /// from CryptoUtils and the output of EncryptionUtils.Encrypt. It also sends the configured
        /// tenant and fixed application, brand and asUser values.
        /// </summary>
        private async Task<(bool Accepted, string Status)> CheckWithBackOffice(string backOfficeLoginUrl,
            string email, string password, CancellationToken cancellationToken)
        {
            var credentials = email + ";" + password;
            var request = new Dictionary<string, string>
            {
                ["email"] = email,
                ["password"] = await CryptoUtils.GetSha256HashAsync(credentials),
                ["plainText"] = Proline.CommonUtils.Misc.EncryptionUtils.Encrypt(credentials, null),
                ["application"] = "Swagger",
                ["tenant"] = _tenant,
                ["brand"] = "-1",
                ["asUser"] = "swagger"
            };

            try
            {
                using var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                using var response = await _backOffice.PostAsync(backOfficeLoginUrl, content, cancellationToken);
                var status = ((int)response.StatusCode).ToString();

                // Any status other than 200 rejects the sign-in and reports that code, for example
                // "403".
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return (false, status);
                }

                var json = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                // Acceptance needs a JSON property "isAllowd", matched ignoring case, holding the
                // boolean true. A string "true", a missing property or false all reject.
                var isAllowed = json.GetValue("isAllowd", StringComparison.OrdinalIgnoreCase);
                return (isAllowed != null && isAllowed.Type == JTokenType.Boolean && isAllowed.Value<bool>(), status);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
            {
                _logger.LogWarning("Swagger sign-in: BackOffice call failed ({Error})", ex.GetType().Name);
                return (false, "error");
            }
        }

        private static async Task WriteLoginPage(HttpContext context, bool failed)
        {
            context.Response.StatusCode = failed ? StatusCodes.Status401Unauthorized : StatusCodes.Status200OK;
            context.Response.ContentType = "text/html; charset=utf-8";
            // no-store keeps the form and its error message out of caches.
            context.Response.Headers.CacheControl = "no-store";
            await context.Response.WriteAsync(LoginPage.Replace("{error}",
                failed ? """<p class="error">Sign-in failed</p>""" : ""));
        }
    }
}
