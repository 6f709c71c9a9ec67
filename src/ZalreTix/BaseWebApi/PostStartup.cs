/*
 * Hosted service that runs every registered IInitializeAndDispose. StartAsync awaits each
 * Initialize one after another in enumeration order, and StopAsync disposes them in that same
 * order.
 */
using ZalreTix.BaseWebApi.Interfaces;
using Microsoft.Extensions.Hosting;

namespace ZalreTix.BaseWebApi;

public class PostStartup : IHostedService
{
	private readonly IEnumerable<IInitializeAndDispose> _hostedServices;

	public PostStartup(IEnumerable<IInitializeAndDispose> hostedServices)
	{
		_hostedServices = hostedServices ?? throw new ArgumentNullException(nameof(hostedServices));
	}

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		foreach (var service in _hostedServices)
		{
			await service.Initialize();
		}
	}

	public async Task StopAsync(CancellationToken cancellationToken)
	{
		foreach (var service in _hostedServices)
		{
			service.Dispose();
		}
		await Task.CompletedTask;
	}
}
