using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using ZalreTix.BaseWebApi.Tools;

namespace Proline.BaseWebApi.Tests;

public class RequestTests
{
	[Fact]
	public async Task BodyIsCachedAndStillBound()
	{
		await using var app = await TestApi.StartAsync();
		var response = await app.GetTestClient().PostAsJsonAsync("test/echo", new Note("hi"));

		var body = await response.Content.ReadAsStringAsync();
		Assert.Contains("\"bound\": \"hi\"", body);
		// Binding still reads the body after it was cached, so the request stream stays readable.
		// The cached text is the raw JSON as sent, with camelCase "text".
		Assert.Contains("\"cached\": \"{\\\"text\\\":\\\"hi\\\"}\"", body);
	}

	[Fact]
	public async Task GetAndBinaryBodiesAreNotCached()
	{
		await using var app = await TestApi.StartAsync();
		var client = app.GetTestClient();

		Assert.Equal("<none>", await client.GetStringAsync("test/cached"));
		var image = new ByteArrayContent([1, 2, 3]);
		image.Headers.ContentType = new("image/png");
		var response = await client.PostAsync("test/cached", image);
		Assert.Equal("<none>", await response.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task ValidateIpAllowsListedCallersOnly()
	{
		await using var app = await TestApi.StartAsync();
		var client = app.GetTestClient();
		// TestApi stands in loopback as the connection address, and that address is allowed.
		Assert.Equal("ok", await client.GetStringAsync("test/internal"));

		var request = new HttpRequestMessage(HttpMethod.Get, "test/internal");
		request.Headers.Add("X-Forwarded-For", "8.8.8.8");
		var response = await client.SendAsync(request);
		Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
		Assert.Equal("Forbidden: Your IP is not allowed.", await response.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task SwaggerIsClosedToUnlistedCallers()
	{
		await using var app = await TestApi.StartAsync();
		var client = app.GetTestClient();
		Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("swagger/v1/swagger.json")).StatusCode);

		var request = new HttpRequestMessage(HttpMethod.Get, "swagger/v1/swagger.json");
		// The Swagger guard also reads X-Real-IP, and it answers 401 rather than 403.
		request.Headers.Add("X-Real-IP", "8.8.8.8");
		Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(request)).StatusCode);
	}

	[Fact]
	public void RemoteAddressPrefersForwardedForThenRealIpThenConnection()
	{
		var context = new DefaultHttpContext();
		context.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.3");
		// The second item tells where the address came from: 3 is the connection, 2 is X-Real-IP,
		// 1 is X-Forwarded-For.
		Assert.Equal((IPAddress.Parse("192.0.2.3"), 3), HostTool.GetRemoteHostIpAddressUsingXForwardedFor(context));

		context.Request.Headers["X-Real-IP"] = "192.0.2.2";
		// Neither "junk" nor ::1 is taken from X-Forwarded-For, so X-Real-IP wins.
		context.Request.Headers["X-Forwarded-For"] = "junk, ::1";
		Assert.Equal((IPAddress.Parse("192.0.2.2"), 2), HostTool.GetRemoteHostIpAddressUsingXForwardedFor(context));

		context.Request.Headers["X-Forwarded-For"] = "junk, ::1, 192.0.2.1, 192.0.2.9";
		// The first usable X-Forwarded-For entry from the left is chosen, here 192.0.2.1. Later
		// entries are ignored.
		Assert.Equal((IPAddress.Parse("192.0.2.1"), 1), HostTool.GetRemoteHostIpAddressUsingXForwardedFor(context));
	}

	[Fact]
	public void AllowedRangesMatchByPrefixOrExactAddress()
	{
		List<string> allowed = ["::1", "10.0.0.0/8", "172.16.0.0/12", "192.0.2.7"];

		Assert.True(HostTool.IsIpAllowed(IPAddress.Parse("10.200.1.1"), allowed));
		Assert.True(HostTool.IsIpAllowed(IPAddress.Parse("172.31.255.255"), allowed));
		Assert.True(HostTool.IsIpAllowed(IPAddress.Parse("192.0.2.7"), allowed));
		Assert.True(HostTool.IsIpAllowed(IPAddress.IPv6Loopback, allowed));
		Assert.False(HostTool.IsIpAllowed(IPAddress.Parse("172.32.0.1"), allowed));
		Assert.False(HostTool.IsIpAllowed(IPAddress.Parse("11.0.0.1"), allowed));
		Assert.False(HostTool.IsIpAllowed(IPAddress.Parse("192.0.2.70"), allowed));
	}
}
