using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Newtonsoft.Json;
using NLog;
using ZalreTix.BaseWebApi;
using ZalreTix.BaseWebApi.Interfaces;

namespace Proline.BaseWebApi.Tests;

public class StartupTests
{
	private sealed class Probe : IInitializeAndDispose
	{
		public bool Initialized, Disposed;

		public Task Initialize()
		{
			Initialized = true;
			return Task.CompletedTask;
		}

		public void Dispose() => Disposed = true;
	}

	[Fact]
	public void SetupLoggerWritesToTheGivenFolder()
	{
		var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		var logger = BaseStartup.SetupLogger(folder, "sub");
		logger.Info("logger-probe");
		// Buffered log writes are flushed before the file is read.
		LogManager.Flush();

		var file = Directory.GetFiles(Path.Combine(folder, "sub"), "*.log").Single();
		// FileShare.ReadWrite is needed because the logger still holds the file open for writing.
		using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		Assert.Contains("logger-probe", reader.ReadToEnd());
		// SetupLogger also creates an archive folder next to the log.
		Assert.True(Directory.Exists(Path.Combine(folder, "sub", "archive")));
	}

	[Fact]
	public async Task JsonDefaultsWriteEnumsAndAddressesAsStrings()
	{
		await using var app = await TestApi.StartAsync();
		var body = await app.GetTestClient().GetStringAsync("test/json");
		// API responses are indented and camelCase, with enums written by name and IPAddress
		// written as a string.
		Assert.Equal("{\n  \"day\": \"Monday\",\n  \"ip\": \"10.0.0.1\"\n}", body.ReplaceLineEndings("\n"));

		// Plain Newtonsoft writes enums as numbers, so "Monday" shows the global defaults were
		// changed as well. These keep declared property names and write unindented.
		Assert.Equal("{\"Day\":\"Monday\",\"Ip\":\"10.0.0.1\"}", JsonConvert.SerializeObject(new { Day = DayOfWeek.Monday, Ip = IPAddress.Parse("10.0.0.1") }));
		Assert.Equal(IPAddress.Parse("10.0.0.1"), JsonConvert.DeserializeObject<IPAddress>("\"10.0.0.1\""));
	}

	[Fact]
	public void FullInfoTellsTheProcessAndPackageVersion()
	{
		// GetFullInfo reads PackageVersion from this file in the current directory.
		File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "PackageBuildVersion.json"), "{\"PackageVersion\": \"1.2.3\"}");
		var info = AssemblyInfo.GetFullInfo();

		Assert.Equal(Environment.ProcessId.ToString(), info["ProcessId"]);
		Assert.Equal("1.2.3", info["PackageVersion"]);
		Assert.Contains("RunningFor", info.Keys);
	}

	[Fact]
	public async Task PostStartupInitializesAndDisposesRegisteredServices()
	{
		var probe = new Probe();
		await using var app = await TestApi.StartAsync(configure: builder => builder.Services.AddSingleton<IInitializeAndDispose>(probe));
		Assert.True(probe.Initialized);
		Assert.False(probe.Disposed);

		// Dispose runs only when the host stops, not right after Initialize.
		await app.StopAsync();
		Assert.True(probe.Disposed);
	}

	[Fact]
	public void OnlyServerEnvironmentsAreNotDevelopment()
	{
		Assert.False(new HostingEnvironment { EnvironmentName = "Production" }.IsAnyDevelopment());
		Assert.False(new HostingEnvironment { EnvironmentName = "Sandbox" }.IsAnyDevelopment());
		// Staging counts as development. Only environments like Production and Sandbox do not.
		Assert.True(new HostingEnvironment { EnvironmentName = "Staging" }.IsAnyDevelopment());
	}

	[Fact]
	public async Task UploadIsCopiedToThePath()
	{
		var path = Path.GetTempFileName();
		var upload = new FormFile(new MemoryStream([1, 2, 3]), 0, 3, "file", "a.bin");
		await upload.CopyFileToAsync(path);
		Assert.Equal([1, 2, 3], File.ReadAllBytes(path));
	}
}
