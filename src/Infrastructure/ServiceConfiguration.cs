/*
 * Registers the EF Core context and the migration service. The connection string is read from the
 * container's AppSettings each time a context is built, so AppSettings must also be registered.
 */
using Data.Context.DbContexts;
using Data.Context.Interfaces;
using Microsoft.EntityFrameworkCore;
using Server.Configuration;
using Server.Database;

namespace Server.Infrastructure;

public static class ServiceConfiguration
{
	public static void ConfigureServices(IServiceCollection services)
	{
		services.AddDbContext<AppDbContext>((provider, options) =>
			options.UseNpgsql(provider.GetRequiredService<AppSettings>().Database.ConnectionString));
		services.AddScoped<IMigrationService, MigrationService>();
	}
}
