/*
 * Network helpers that work out the client and local host addresses and check addresses against an
 * allow list. The list built by InternalNetworkAllowedIPs holds plain addresses or CIDR ranges,
 * which IsIpAllowed matches exactly or through IsInRange. IPv6 addresses are accepted only where
 * supportV6 is true.
 */
using Microsoft.AspNetCore.Http;
using BaseWebApi.AOP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ZalreTix.BaseWebApi.Tools;

public static class HostTool
{
	private static bool IsValid(IPAddress? address, bool supportV6)
	{
		if (address?.AddressFamily == AddressFamily.InterNetwork)
		{
			return true;
		}
		return address?.AddressFamily == AddressFamily.InterNetworkV6 && supportV6;
	}

	public static (IPAddress, int) GetRemoteHostIpAddressUsingXForwardedFor(HttpContext httpContext, bool supportV6 = false)
	{
		string? forwardedFor = httpContext.Request.Headers["X-Forwarded-For"].FirstOrDefault();

		if (!string.IsNullOrEmpty(forwardedFor))
		{
			foreach (var ipStr in forwardedFor.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
			{
				if (IPAddress.TryParse(ipStr, out var candidateIp) && IsValid(candidateIp, supportV6))
				{
					return (candidateIp, 1);
				}
			}
		}

		var hasRealIp = httpContext.Request.Headers.TryGetValue("X-Real-IP", out var realIpStr);
		if (hasRealIp && IPAddress.TryParse(realIpStr, out var ip) && IsValid(ip, supportV6))
		{
			return (ip, 2);
		}

		return (httpContext.Connection.RemoteIpAddress!, 3);
	}

	public static string? GetLocalIPAddress(bool supportV6 = false, bool getPrivateIP = false)
	{
		var localAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

		foreach (var ip in localAddresses)
		{
			string? ipStr = ip?.ToString();
			if (IsValid(ip, supportV6))
			{
				// Takes the first valid address that does not start with 127.0. and whose 10.0.
				// prefix matches getPrivateIP. So false yields a non-10.0. address and true yields
				// a 10.0. one, and null comes back if none qualifies.
				if (!ipStr!.StartsWith("127.0.") && getPrivateIP == ipStr.StartsWith("10.0."))
				{
					return ipStr;
				}
			}
		}
		return null;
	}

	public static bool IsIpAllowed(IPAddress remoteIp, List<string> allowedIpRanges)
	{
		foreach (var allowedRange in allowedIpRanges)
		{
			if ((allowedRange.Contains("/") && IsInRange(remoteIp, allowedRange)) || (!allowedRange.Contains("/") && remoteIp.ToString() == allowedRange))
			{
				return true;
			}
		}
		return false;
	}

	public static bool IsInRange(IPAddress ip, string cidr)
	{
		var parts = cidr.Split('/');
		var baseIp = IPAddress.Parse(parts[0]);
		int prefixLength = int.Parse(parts[1]);

		if (baseIp.AddressFamily != ip.AddressFamily)
		{
			return false;
		}

		byte[] ipBytes = ip.GetAddressBytes();
		byte[] networkBytes = baseIp.GetAddressBytes();

		int numBytes = prefixLength / 8;
		int numBits = prefixLength % 8;

		for (int i = 0; i < numBytes; i++)
		{
			if (ipBytes[i] != networkBytes[i])
			{
				return false;
			}
		}

		if (numBits > 0)
		{
			int mask = (byte)~(255 >> numBits);

			if ((ipBytes[numBytes] & mask) != (networkBytes[numBytes] & mask))
			{
				return false;
			}
		}

		return true;
	}

	[Cache(Name = "InternalNetworkAllowedIPs")]
	public static List<string> InternalNetworkAllowedIPs()
	{
		var allowedIPs = new List<string>(new[] { "::1" });

		string filePath = Path.Combine(Environment.GetEnvironmentVariable("ASPNETCORE_DYNAMIC_DATA_PATH")!, "System", "includes", "white-list-ips.conf");

		if (File.Exists(filePath))
		{
			var lines = File.ReadAllLines(filePath);
			foreach (var line in lines)
			{
				var trimmedLine = line.Trim();

				if (!string.IsNullOrEmpty(trimmedLine) && trimmedLine.StartsWith("allow"))
				{
					var ip = trimmedLine.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
					if (!string.IsNullOrEmpty(ip))
					{
						allowedIPs.Add(ip);
					}
				}
			}
		}

		return allowedIPs;
	}
}
