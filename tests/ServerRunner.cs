using System.Text.Json;
using Data.Context.DbContexts;
using Microsoft.EntityFrameworkCore;
using Server.Configuration;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

// Calls Program.Main in this process, with the per-user data folder under a temporary XDG_DATA_HOME
// and the database on the local PostgreSQL role that .ci/run creates.
public static class ServerRunner
{
	public static readonly string DataHome = Directory.CreateTempSubdirectory().FullName;
	public static readonly string DataDirectory = Path.Combine(DataHome, "Server");

	static ServerRunner() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

	public static DatabaseSettings Database(string name) =>
		new() { Host = "localhost", Name = name, User = "server", Password = "server" };

	public static void WriteSettings(AppSettings? settings)
	{
		var path = Path.Combine(DataDirectory, "settings.json");
		Directory.CreateDirectory(DataDirectory);
		File.Delete(path);
		if (settings is not null)
			File.WriteAllText(path, JsonSerializer.Serialize(settings));
	}

	public static AppDbContext Context(string name) =>
		new(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(Database(name).ConnectionString).Options);

	// Writes settings for a database of the test's own and drops what an earlier run left in it.
	public static AppDbContext UseNewDatabase(string name, int apiPort = 1)
	{
		WriteSettings(new AppSettings { Database = Database(name), Api = new ApiSettings { Port = apiPort } });
		var context = Context(name);
		context.Database.EnsureDeleted();
		return context;
	}

	public static (int Code, string Output) Run(params string[] args)
	{
		var output = new StringWriter();
		Console.SetOut(output);
		var code = Program.Main(args);
		return (code, output.ToString());
	}
}
