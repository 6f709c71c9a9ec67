using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ZalreTix.BaseWebApi;

public class AssemblyInfo
{
	public static Dictionary<string, string> GetFullInfo()
	{
		var entryAssembly = Assembly.GetEntryAssembly()!;
		var process = Process.GetCurrentProcess();

		var packageVersion = GetPackageVersionDetails();

		var info = new Dictionary<string, string> {
				{ "EntryAssembly", entryAssembly.GetName().Name ?? "" },
				{ "FullName", entryAssembly.FullName ?? "" },
				{ "ProcessId", process.Id.ToString() },
				{ "Version", entryAssembly.GetName().Version?.ToString()?? "" },
				{ "Environment", Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")  ?? "" },
				{ "Location", entryAssembly.Location },
				{ "LocalPublicIP", Tools.HostTool.GetLocalIPAddress()   ?? "" },
				{ "LocalPrivateIP", Tools.HostTool.GetLocalIPAddress(false, true)    ?? "" }
			};

		info.Add("BuildDate", GetBuildDate(entryAssembly).ToString("yyyy/MM/dd HH:mm:ss"));
		info.Add("StartTime", process.StartTime.ToUniversalTime().ToString("yyyy/MM/dd HH:mm:ss"));
		info.Add("RunningFor", (DateTime.Now - process.StartTime).ToString());

		var combined = info
			.Take(4)
			.Concat(packageVersion.Where(kvp => !info.ContainsKey(kvp.Key) && !string.IsNullOrEmpty(kvp.Value)))
			.Concat(info.Skip(4))
			.ToDictionary(pair => pair.Key, pair => pair.Value);

		return combined;
	}

	private static Dictionary<string, string> GetPackageVersionDetails()
	{
		string packageVersionFilePath = Path.Combine(Environment.CurrentDirectory, "PackageBuildVersion.json");
		string jsonString = (File.Exists(packageVersionFilePath) ? File.ReadAllText(packageVersionFilePath) : string.Empty);

		return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonString) ?? new Dictionary<string, string>();
	}

	private static DateTime GetBuildDate(Assembly assembly)
	{
		var attribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
		if (attribute?.InformationalVersion != null)
		{
			var value = attribute.InformationalVersion;

			var index = value.IndexOf("+build"); //long build string = 14 in YYYYMMddHHmmss 
			if (index > 0)
			{
				value = value.Substring(index + "+build".Length);

				if (DateTime.TryParseExact(value, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result))
				{
					return result;
				}
			}
		}

		return default;
	}
}
