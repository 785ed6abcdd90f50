/*
 * Starts the server as a single instance. It writes logs to daily rolling files, rejects a
 * mismatch between the runtime version and the installed version, and loads and validates the
 * settings. It then builds the web host and publishes its service provider to ServiceLocator
 * before any command runs. System.CommandLine then dispatches either to the migration maintenance
 * commands or, with no subcommand, to StartServer. StartServer copies the reports, applies pending
 * migrations, installs the middleware from Configure and blocks until shutdown.
 */
using System.CommandLine;
using Data.Context;
using Data.Context.DbContexts;
using Data.Context.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Endpoints;
using Microsoft.AspNetCore.Components.WebAssembly.Server;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.StaticFiles;
using Nerdbank.MessagePack;
using Nerdbank.MessagePack.SignalR;
using PolyType;
using Serilog;
using Serilog.Events;
using Server.Client;
using Server.Components;
using Server.Configuration;
using Server.Database;
using Server.Hubs;
using Server.Infrastructure;
using Shared.Common.Enums;
using Shared.Common.MessagePack;
using Shared.Common.Services;
using Shared.Common.Util;
using Shared.DI.Infrastructure;
using System.Text.Json;
using Velopack;
using Velopack.Locators;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Server;

public static class Program
{
	public static int Main(string[] args)
	{
		// Under EF design-time tooling, an empty generic host is built and run instead, so the
		// lock, logging and settings are all skipped; Main returns 0 once that host stops.
		if (EF.IsDesignTime)
		{
			new HostBuilder().Build().Run();
			return 0;
		}

		// The lock is released only when Main returns, so it is held for the whole server run; a
		// second process exits with code 1.
		using var singleInstanceLock = SingleInstanceLock.CreateForAppDirectory();
		if (!singleInstanceLock.HasOwnership)
		{
			Console.WriteLine("Já existe uma instancia em execução.");
			return 1;
		}

		// The launch directory is kept as the host's content root, while the working directory
		// moves to the binaries' folder so relative paths resolve there.
		var currentPath = Directory.GetCurrentDirectory();
		Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
		IVelopackLocator velopackLocator = VelopackLocator.CreateDefaultForPlatform();
		// The installed flag is true only when Velopack reports a currently installed version.
		var appHelperService = new AppHelperService(ApplicationType.Server, velopackLocator.CurrentlyInstalledVersion is not null, velopackLocator.CurrentlyInstalledVersion);
		// Only Warning and above are written. Files roll daily, each is capped at 1024*1024*1024 =
		// 1,073,741,824 bytes, and the last 31 are retained.
		Log.Logger = new LoggerConfiguration()
			.MinimumLevel.Warning()
			.WriteTo.File(Path.Combine(appHelperService.LogsDirectory, "log-.txt"),
			rollingInterval: RollingInterval.Day,
			outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
			fileSizeLimitBytes: 1024 * 1024 * 1024,
			retainedFileCountLimit: 31
		)
			.CreateLogger();

		// The Velopack-category logger records unhandled exceptions from the try below; the
		// Program logger carries the other messages.
		var loggerFactory = new LoggerFactory().AddSerilog();
		var applicationLogger = loggerFactory.CreateLogger<Velopack.VelopackApp>();
		var programLogger = loggerFactory.CreateLogger(typeof(Program));
		// This check is skipped when the app is not installed; a mismatch exits with 1 before any
		// host exists.
		if (appHelperService.IsInstalled && appHelperService.RuntimeVersion != appHelperService.InstalledVersion)
		{
			programLogger.LogCritical("Erro interno, differença de versões ({RuntimeVersion} - {InstalledVersion})", appHelperService.RuntimeVersion,
				appHelperService.InstalledVersion);
			Console.WriteLine($"Erro interno, differença de versões ({appHelperService.RuntimeVersion} - {appHelperService.InstalledVersion})");
			return 1;
		}

		try
		{
			Console.WriteLine($"Servidor Bralebex v{appHelperService.RuntimeVersion}");
			// Velopack's startup hooks run here, with auto-apply disabled so a downloaded update
			// is not applied during startup; the first-run callback does nothing.
			VelopackApp.Build().SetAutoApplyOnStartup(false).OnFirstRun(v => { }).Run();

			var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = currentPath });

			// Warnings from this category are suppressed; only Error and above pass.
			builder.Logging.AddFilter(typeof(WebAssemblyComponentsEndpointOptions).FullName, LogLevel.Error);

			var settingsManager = new SettingsManager(appHelperService);
			var appSettings = settingsManager.LoadSettings();
			// The database settings are checked before the Api settings; either failure is
			// reported to the console and the log and ends with exit code 1.
			if (!appSettings.Database.IsValid())
			{
				Console.WriteLine("Configração Base de Dados inválida");
				programLogger.LogError("Configração Base de Dados inválida");
				return 1;
			}

			if (!appSettings.Api.IsValid())
			{
				Console.WriteLine("Configração Api inválida");
				programLogger.LogError("Configração Api inválida");
				return 1;
			}

			// A single settings object is shared by every consumer resolved from the container.
			builder.Services.AddSingleton(appSettings);

			builder.WebHost.UseUrls($"http://*:{appSettings.Api.Port}");
			ConfigureServices(builder.Services);

			var app = builder.Build();
			// This is set before parsing, so both the maintenance actions and the server see the
			// root provider through ServiceLocator.
			ServiceLocator.ServiceProvider = app.Services;

			var maintenanceRootCommand = new RootCommand("Bralebex Server maintenance commands");
			var maintenanceMigrationCommand = new Command("migrations", "Database migration commands");
			var maintenanceMigrationListCommand = new Command("list", "List migrations (applied and pending)");
			// Prints applied migrations marked [x], then pending ones marked [ ]; the scope
			// disposes the context afterwards.
			maintenanceMigrationListCommand.SetAction(_ =>
			{
				using var scope = app.Services.CreateScope();
				var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
				var applied = db.Database.GetAppliedMigrations();
				var pending = db.Database.GetPendingMigrations();

				foreach (var m in applied)
					Console.WriteLine("[x] " + m);
				foreach (var m in pending)
					Console.WriteLine("[ ] " + m);
				return 0;
			});
			var maintenanceMigrationRollbackCommand = new Command("rollback", "Rollback database");
			var toOpt = new Option<string?>("--to")
			{
				Description = "Migration name to roll back to"
			};
			var stepOpt = new Option<int?>("--step")
			{
				Description = "Rollback N migrations"
			};

			maintenanceMigrationRollbackCommand.Add(toOpt);
			maintenanceMigrationRollbackCommand.Add(stepOpt);

			maintenanceMigrationRollbackCommand.SetAction(parseResult =>
			{
				var to = parseResult.GetValue(toOpt);
				var step = parseResult.GetValue(stepOpt);

				// Exit codes for this command are 2 for missing options, 1 when the migration
				// service throws, and 0 on success.
				if (string.IsNullOrWhiteSpace(to) && step is null)
				{
					Console.Error.WriteLine("Specify either --to <migration> or --step <n>.");
					return 2;
				}

				try
				{
					using var scope = app.Services.CreateScope();

					var migrationService =
						scope.ServiceProvider.GetRequiredService<IMigrationService>();

					// When both options are given, a non-blank --to wins and --step is ignored.
					if (!string.IsNullOrWhiteSpace(to))
					{
						migrationService.RollbackTo(to);
					}
					else
					{
						// step cannot be null here, because the guard above returns when --to is
						// blank and step is null.
						migrationService.RollbackSteps(step!.Value);
					}
				}
				catch (Exception ex)
				{
					// The failure is written to standard output, not standard error.
					Console.WriteLine(ex.ToString());
					return 1;
				}

				return 0;
			});

			maintenanceMigrationCommand.Add(maintenanceMigrationListCommand);
			maintenanceMigrationCommand.Add(maintenanceMigrationRollbackCommand);

			// When no subcommand is given, the root action runs the server, so a plain launch
			// starts it.
			maintenanceRootCommand.SetAction(parseResult => StartServer(app, appHelperService, programLogger));
			maintenanceRootCommand.Add(maintenanceMigrationCommand);
			// Invoke returns the chosen action's exit code; for example, "migrations list" returns
			// 0 without starting the server.
			return maintenanceRootCommand.Parse(args).Invoke();
		}
		catch (Exception e)
		{
			// Catches exceptions from building the host and from invoking a command.
			applicationLogger.LogError(e, "Unhandled exception");
			Console.WriteLine($"Unhandled exception: {e}");
			return 1;
		}
	}

	private static int StartServer(WebApplication app, AppHelperService appHelperService, ILogger programLogger)
	{
		try
		{
			// A failure here returns 1 before the pipeline is configured or the host runs.
			UpgradeApplication(app.Services, appHelperService, programLogger);
		}
		catch (Exception ex)
		{
			programLogger.LogError(ex, "Erro ao atualizar aplicação");
			Console.WriteLine("Erro ao atualizar aplicação: " + ex.Message);
			return 1;
		}


		// Configure the HTTP request pipeline.
		Configure(app, app.Environment);

		// Runs once the server has bound its addresses. Each address is parsed for its port,
		// unparsable ones become -1 and are dropped, and duplicates are removed, e.g. two
		// addresses on port 5000 print "5000" once.
		app.Lifetime.ApplicationStarted.Register(() =>
		{
			var server = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>();
			var addressesFeature = server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
			if (addressesFeature is not null)
			{
				var ports = addressesFeature.Addresses
					.Select(a => Uri.TryCreate(a, UriKind.Absolute, out var uri) ? uri.Port : -1)
					.Where(p => p > 0)
					.Distinct();
				Console.WriteLine("A utilizar a porta " + string.Join(", ", ports));
			}
		});

		// Blocks until the host shuts down, after which 0 is returned.
		app.Run();
		return 0;
	}

	private static void ConfigureServices(IServiceCollection services)
	{
		// Add services to the container.
		ServiceConfiguration.ConfigureServices(services);

		services.AddResponseCaching();
		services.AddOutputCache();
		services.AddControllersWithViews();
		// 32 * 1024 * 1024 = 33,554,432 bytes per incoming message. Clients are dropped after 120
		// s without messages, pings are sent every 20 s, and each client may run up to 10 hub
		// invocations at once.
		services.AddSignalR(hubOptions =>
			{
				// Configuração para grandes volumes
				hubOptions.EnableDetailedErrors = true;
				hubOptions.MaximumReceiveMessageSize = 32 * 1024 * 1024; // 32MB para requisições grandes
				hubOptions.ClientTimeoutInterval = TimeSpan.FromSeconds(120);
				hubOptions.KeepAliveInterval = TimeSpan.FromSeconds(20);
				hubOptions.MaximumParallelInvocationsPerClient = 10;
			})
			.AddMessagePackProtocol(MessagePackWitness.GeneratedTypeShapeProvider, new MessagePackSerializer
			{
				PerfOverSchemaStability = true, // allows optimized formats for types marked GenerateShapeAttribute.PreferMutable
				PreserveReferences = ReferencePreservationMode.RejectCycles, // prevent stack overflow due to circular references, specially on self referencing EF Entities
				MaxAsyncBuffer = 10 * 1024 * 1024
			}.WithHiFiDateTime()); // enables the OptionalConverters.

		services.AddRazorComponents().AddInteractiveWebAssemblyComponents();
		services.AddResponseCompression(opts =>
		{
			opts.EnableForHttps = true;
			opts.Providers.Add<BrotliCompressionProvider>();
			opts.Providers.Add<GzipCompressionProvider>();
			// These types are added to the default compressible MIME list rather than replacing
			// it.
			opts.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[]
			{
				"application/json",
				"application/wasm", // Para arquivos WASM do Blazor
				"application/octet-stream", // Para arquivos binários
				"application/x-blazor" // Para arquivos comprimidos do Blazor
			});
		});
	}

	public static void Configure(IApplicationBuilder app, IWebHostEnvironment env)
	{
		app.Use((ctx, next) =>
		{
			ctx.Response.OnStarting(() =>
			{
				var ct = ctx.Response.ContentType;
				if (ctx.Response.StatusCode == StatusCodes.Status200OK &&
				    ct is not null &&
				    ct.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
				{
					ctx.Response.Headers.CacheControl = "no-cache";
					ctx.Response.Headers.Remove("Pragma");
					ctx.Response.Headers.Remove("Expires");
				}

				return Task.CompletedTask;
			});
			return next();
		});

		app.UseWebSockets();
		app.UseResponseCompression();

		if (env.IsDevelopment())
		{
			app.UseWebAssemblyDebugging();
		}
		else
		{
			// Outside Development, unhandled exceptions are re-executed against /Error.
			app.UseExceptionHandler("/Error");
		}


		// Requests under /scan-terminal enter this branch with the prefix stripped and never reach
		// the routing and endpoints registered after the Map.
		app.Map("/scan-terminal", appBranch =>
		{
			appBranch.UseBlazorFrameworkFiles();
			appBranch.UseStaticFiles(new StaticFileOptions
			{
				OnPrepareResponse = ctx =>
				{
					// Nunca cachear index.html
					var fileName = ctx.File.Name.ToLowerInvariant();
					// Cache longo para assets imutáveis
					if (
						fileName.EndsWith(".wasm") ||
						fileName.EndsWith(".js") ||
						fileName.EndsWith(".css") ||
						fileName.EndsWith(".dat")
					)
					{
						// max-age=31536000 is 365 days of seconds; files matching neither case get
						// no Cache-Control from this callback.
						ctx.Context.Response.Headers.CacheControl = "public,max-age=31536000,immutable";
					}
					else if (fileName == "index.html")
					{
						ctx.Context.Response.Headers.CacheControl = "no-cache";
					}
				}
			});
			appBranch.UseResponseCaching();
			appBranch.UseWebSockets();
			appBranch.UseRouting();

			appBranch.UseOutputCache();

			appBranch.UseEndpoints(endpoints =>
			{
				// Antiforgery checks are disabled for these component endpoints.
				endpoints.MapRazorComponents<Server.Components.App>()
					.AddInteractiveWebAssemblyRenderMode()
					.AddAdditionalAssemblies(typeof(Server.Client._Imports).Assembly)
					.DisableAntiforgery();
			});
		});

		// The root pipeline serves only the controllers and the SignalR hub.
		app.UseRouting();

		app.UseEndpoints(endpoints =>
		{
			endpoints.MapControllers();
			endpoints.MapHub<ApiHub>("/apiHub", options =>
			{
				options.Transports = HttpTransportType.WebSockets; // obrigatório para funcionar com Nginx
				// Both buffers match the hub's 32 MB maximum receive size.
				options.TransportMaxBufferSize = 32 * 1024 * 1024;
				options.ApplicationMaxBufferSize = 32 * 1024 * 1024;
			});
		});
	}

	private static void UpgradeApplication(IServiceProvider serviceProvider,
		AppHelperService appHelperService, ILogger logger)
	{
		Console.WriteLine("A atualizar relatórios...");
		try
		{
			// A failed report copy is printed and logged, but startup continues.
			DirectoryUtil.CopyDirectory(appHelperService.BaseReportsDirectory,
				appHelperService.PermanentReportsDirectory, true);
		}
		catch (Exception e)
		{
			Console.WriteLine("Erro ao copiar relatórios");
			Console.WriteLine(e.Message);
			logger.LogError(e, "Erro ao copiar relatórios");
		}

		try
		{
			using var scope = serviceProvider.CreateScope();
			var migrationService =
				scope.ServiceProvider.GetRequiredService<IMigrationService>();
			// Any migration failure ends the process through Environment.Exit(1) below instead of
			// returning to StartServer.
			migrationService.ApplyPendingMigrations();
		}
		catch (Exception e)
		{
			Console.WriteLine("Erro ao migrar Base de Dados: " + e.Message);
			logger.LogError(e, "Erro ao migrar Base de Dados");
			if (e.InnerException is not null)
			{
				Console.WriteLine("Inner exception: " + e.InnerException.Message);
			}

			Environment.Exit(1);
		}
	}
}
