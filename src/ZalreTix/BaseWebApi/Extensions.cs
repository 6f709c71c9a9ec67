/*
 * Extension helpers used across the API: an environment classifier, a reader for a request body
 * cached in HttpContext.Items, and copying of an IFormFile to disk.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Proline.CommonUtils.Extensions;

namespace ZalreTix.BaseWebApi;

public static class Extensions
{
	public static bool IsAnyDevelopment(this IHostEnvironment hostEnvironment)
	{
		if (hostEnvironment == null)
		{
			throw new ArgumentNullException(nameof(hostEnvironment));
		}

		// Any name outside these five counts as development, so e.g. Staging returns true.
		return !hostEnvironment.EnvironmentName.In("QA", "Demo", "Sandbox", "Alpha", "Production");
	}

	public static string? CachedBodyText(this HttpContext context)
	{
		string? payload = null;
		if (context.Items.TryGetValue("CachedRequestBody", out object? value) && value is not null)
		{
			// The result is null when the item is missing or is not a string.
			payload = value as string;
		}

		return payload;
	}

	public static void CopyFileTo(this IFormFile sourceFile, string targetFilePath) => sourceFile.CopyFileToAsync(targetFilePath).GetAwaiter().GetResult();

	public static async Task CopyFileToAsync(this IFormFile sourceFile, string targetFilePath)
	{
		using var stream = new FileStream(targetFilePath, FileMode.Create);
		await sourceFile.CopyToAsync(stream);
	}
}
