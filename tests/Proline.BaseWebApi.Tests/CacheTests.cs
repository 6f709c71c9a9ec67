using System.Net;
using BaseWebApi.AOP;
using Microsoft.AspNetCore.TestHost;
using Newtonsoft.Json.Linq;

namespace Proline.BaseWebApi.Tests;

/// <summary>
/// Side has no ToString override, so Area's cache has to key on Length. Otherwise Side(2) and
/// Side(3) would share one entry.
/// </summary>
public class Side(int length)
{
	public int Length { get; } = length;
}

public class Squares
{
	/// <summary>
	/// Static and never reset, and other tests also call Square. Tests therefore compare against a
	/// baseline read first rather than zero.
	/// </summary>
	public static int Calls;

	/// <summary>
	/// A one-second expiry lets a test watch an entry go stale within a short wait.
	/// </summary>
	[Cache(Name = "TestSquares", ExpirySeconds = 1)]
	public static int Square(int x)
	{
		Calls++;
		return x * x;
	}

	[Cache(Name = "TestAreas")]
	public static int Area(Side side) => side.Length * side.Length;

	[Cache(Name = "TestGreetings")]
	public string Greet(string name) => "hello " + name;
}

public class CacheTests
{
	private static async Task<JObject> CacheNames(HttpClient client) =>
		JObject.Parse(await client.GetStringAsync("api/Cache/GetCacheNames"));

	[Fact]
	public async Task CachedMethodComputesOncePerArgumentsUntilExpiry()
	{
		var calls = Squares.Calls;
		Assert.Equal(9, Squares.Square(3));
		Assert.Equal(9, Squares.Square(3));
		Assert.Equal(calls + 1, Squares.Calls);

		Assert.Equal(16, Squares.Square(4));
		Assert.Equal(calls + 2, Squares.Calls);

		// Objects without their own ToString are told apart by their values.
		Assert.Equal(4, Squares.Area(new Side(2)));
		Assert.Equal(9, Squares.Area(new Side(3)));

		// 1100 ms is past the 1 s expiry, so Square(3) is computed again and Calls reaches
		// baseline + 3.
		await Task.Delay(1100);
		Assert.Equal(9, Squares.Square(3));
		Assert.Equal(calls + 3, Squares.Calls);
	}

	[Fact]
	public async Task ExpiredEntriesAreSweptByTheCleanupTimer()
	{
		Squares.Square(5);
		Assert.NotEqual(0, CacheAttribute.GetCacheNames()["TestSquares"]);

		// The timer sweeps once a minute from the cache's first use.
		await Task.Delay(TimeSpan.FromSeconds(62));
		Assert.Equal(0, CacheAttribute.GetCacheNames()["TestSquares"]);
	}

	[Fact]
	public async Task CacheApiListsAndClearsEveryNamedCache()
	{
		await using var app = await TestApi.StartAsync();
		var client = app.GetTestClient();
		new Squares().Greet("a");
		// GetCacheNames maps each cache name to its entry count. One Greet call gives 1.
		Assert.Equal(1, (int)(await CacheNames(client))["TestGreetings"]!);

		var response = await client.DeleteAsync("api/Cache/ClearCacheByName?cacheNames=Unknown,TestGreetings");
		// Clearing answers false because Unknown is no cache, yet TestGreetings is still cleared.
		// Its name then drops out of the listing instead of showing 0.
		Assert.Equal("false", await response.Content.ReadAsStringAsync());
		Assert.Null((await CacheNames(client))["TestGreetings"]);

		response = await client.DeleteAsync("api/Cache/ClearCacheByName");
		// Leaving out cacheNames is a 400, not an empty clear.
		Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
	}

	[Fact]
	public async Task ClearInAllInstancesClearsLocallyWithoutListAndFailsOnUnreachableInstance()
	{
		await using var app = await TestApi.StartAsync();
		var client = app.GetTestClient();
		new Squares().Greet("b");

		// With no instance address list, only the local cache is cleared and the answer is true.
		var response = await client.DeleteAsync("api/Cache/ClearCacheByNameInAllInstances?cacheNames=TestGreetings");
		Assert.Equal("true", await response.Content.ReadAsStringAsync());
		Assert.Null((await CacheNames(client))["TestGreetings"]);

		// Nothing listens on port 1 of loopback, so the remote clear fails. The list is static, so
		// it is reset in finally for the other tests.
		CacheAttribute.CacheInstancesAddressList = ["127.0.0.1:1"];
		try
		{
			Assert.False(await CacheAttribute.ClearCacheByNameInAllInstances(["TestGreetings"]));
		}
		finally
		{
			CacheAttribute.CacheInstancesAddressList = null;
		}
	}
}
