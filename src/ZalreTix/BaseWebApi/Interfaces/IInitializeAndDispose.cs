namespace ZalreTix.BaseWebApi.Interfaces;

/// <summary>
/// A service that PostStartup initializes once the host has started and disposes when it stops.
/// </summary>
public interface IInitializeAndDispose : IDisposable
{
	Task Initialize();
}
