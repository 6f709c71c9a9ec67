/*
 * Reads the body of each non-GET request into a UTF-8 string and stores it in HttpContext.Items
 * under "CachedRequestBody". Requests whose content type is multipart, binary, media, archive or
 * gRPC are skipped. After reading, it rewinds the body and calls the next middleware, so later
 * code can use either the cached string or the stream itself.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BaseWebApi.Middlewares
{
    public class RequestBodyCachingMiddleware
    {
        private readonly RequestDelegate _next;

        public RequestBodyCachingMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // A missing content type becomes empty and matches none of the prefixes below, so such
            // requests are buffered unless they are GET.
            var contentType = context.Request.ContentType ?? "";

            if (context.Request.Method == HttpMethod.Get.Method
                || contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)
                || contentType.StartsWith("application/octet-stream", StringComparison.OrdinalIgnoreCase)
                || contentType.StartsWith("application/pdf", StringComparison.OrdinalIgnoreCase)
                || contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                || contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
                || contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
                || contentType.StartsWith("application/zip", StringComparison.OrdinalIgnoreCase)
                || contentType.StartsWith("application/gzip", StringComparison.OrdinalIgnoreCase)
                || contentType.StartsWith("application/grpc", StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            // Buffering makes the body seekable. Without it, the rewind below would fail and
            // downstream readers would find the stream already consumed.
            context.Request.EnableBuffering();

            // leaveOpen keeps the request body open when the reader is disposed. The encoding is
            // fixed to UTF-8 with no byte-order-mark detection.
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true))
            {
                var bodyString = await reader.ReadToEndAsync();

                context.Items["CachedRequestBody"] = bodyString;

                // Rewinds so the next middleware reads the body from its first byte.
                context.Request.Body.Position = 0;

                await _next(context);
            }
        }
    }
}
