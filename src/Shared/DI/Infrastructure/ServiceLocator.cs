/*
 * Global holder for the app's service provider, null until it is assigned.
 */
namespace Shared.DI.Infrastructure;

public static class ServiceLocator
{
	public static IServiceProvider ServiceProvider { get; set; } = null!;
}
