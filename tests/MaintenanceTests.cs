/*
 * Drives Program.Main through ServerRunner to check paths that exit without serving: rejected
 * settings, the migrations list and rollback commands, and the design-time context factory. A
 * version mismatch is also checked, in an installed layout started as a separate process. Each
 * migration test uses its own database, which ServerRunner drops first, so an earlier run leaves
 * no applied migrations behind.
 */
using System.Diagnostics;
using Data.Context.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Server.Configuration;
using Xunit;

namespace Server.Tests;

// Runs while no server holds the app directory's lock.
public class MaintenanceTests
{
	[Fact]
	public void BadSettingsExit()
	{
		// With no settings file the defaults have a blank host, so the database section fails and
		// Main returns 1.
		ServerRunner.WriteSettings(null);
		var (code, output) = ServerRunner.Run();
		Assert.Equal(1, code);
		Assert.Contains("Configração Base de Dados inválida", output);

		// Valid database settings with port 65536 isolate the API check, which allows at most
		// 65535.
		ServerRunner.WriteSettings(new AppSettings { Database = ServerRunner.Database("x"), Api = new ApiSettings { Port = 65536 } });
		(code, output) = ServerRunner.Run();
		Assert.Equal(1, code);
		Assert.Contains("Configração Api inválida", output);
		// The log file is named by the date, so both failures from this test land in the same
		// file.
		var log = File.ReadAllText(Path.Combine(ServerRunner.DataDirectory, "Logs", $"log-{DateTime.Now:yyyyMMdd}.txt"));
		Assert.Contains("[ERR] Configração Base de Dados inválida", log);
		Assert.Contains("[ERR] Configração Api inválida", log);
	}

	[Fact]
	public void MigrationsListShowsPendingAndApplied()
	{
		using var context = ServerRunner.UseNewDatabase("server_test_list");
		var (code, output) = ServerRunner.Run("migrations", "list");
		Assert.Equal(0, code);
		// A fresh database lists Initial with an empty box; after Migrate, the box is marked.
		Assert.Matches(@"\n\[ \] \d+_Initial\n", output);

		context.Database.Migrate();
		Assert.Matches(@"\n\[x\] \d+_Initial\n", ServerRunner.Run("migrations", "list").Output);
	}

	[Fact]
	public void MigrationsRollback()
	{
		using var context = ServerRunner.UseNewDatabase("server_test_rollback");
		var initial = context.Database.GetMigrations().Single();
		context.Database.Migrate();

		// With one migration applied, one step back reaches the empty database, because the
		// applied count does not exceed the step count.
		Assert.Equal(0, ServerRunner.Run("migrations", "rollback", "--step", "1").Code);
		Assert.Empty(context.Database.GetAppliedMigrations());
		Assert.Equal(0, ServerRunner.Run("migrations", "rollback", "--to", initial).Code);
		Assert.Equal([initial], context.Database.GetAppliedMigrations());
		// A blank --to leaves the rollback to --step.
		Assert.Equal(0, ServerRunner.Run("migrations", "rollback", "--to", " ", "--step", "1").Code);
		Assert.Empty(context.Database.GetAppliedMigrations());
		context.Database.Migrate();
		// "0" is EF's name for the empty database, so this reverts everything.
		Assert.Equal(0, ServerRunner.Run("migrations", "rollback", "--to", "0").Code);
		Assert.Empty(context.Database.GetAppliedMigrations());

		// --to wins over --step, and an unknown name is an error.
		var (code, output) = ServerRunner.Run("migrations", "rollback", "--to", "NoSuch", "--step", "1");
		Assert.Equal(1, code);
		Assert.Contains("The migration 'NoSuch' was not found.", output);
		Assert.Equal(2, ServerRunner.Run("migrations", "rollback").Code);
	}

	[Fact]
	public void DesignTimeToolsCreateTheContext()
	{
		try
		{
			// Design-time activation sets EF.IsDesignTime, so the finally clears it for later
			// tests in this process.
			using var context = DbContextActivator.CreateInstance(typeof(AppDbContext), typeof(Program).Assembly);
			Assert.Matches(@"^\d+_Initial$", Assert.Single(context.Database.GetMigrations()));
		}
		finally
		{
			EF.IsDesignTime = false;
		}
	}

	// An app installed by Velopack lives in a mounted AppImage's usr/bin with its manifest; a
	// manifest version other than the running one stops the start, and the log records it.
	[Fact]
	public void InstalledVersionMismatchExitsAndIsLogged()
	{
		var root = Directory.CreateTempSubdirectory().FullName;
		var bin = Path.Combine(root, "usr", "bin");
		// Copies the whole build output under root/usr/bin to mimic a mounted AppImage's layout.
		foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
		{
			var copy = Path.Combine(bin, Path.GetRelativePath(AppContext.BaseDirectory, file));
			Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
			File.Copy(file, copy);
		}
		// An empty UpdateNix and a manifest claiming 9.9.9 make the copy look installed at a
		// version other than the running 1.0.0.
		File.WriteAllText(Path.Combine(bin, "UpdateNix"), "");
		File.WriteAllText(Path.Combine(bin, "sq.version"),
			"<package><metadata><id>Server</id><version>9.9.9</version></metadata></package>");
		var appImage = Path.Combine(root, "Server.AppImage");
		File.WriteAllText(appImage, "");

		// A separate process takes APPIMAGE and XDG_DATA_HOME without changing this process's
		// environment, so its data folder becomes root/Server.
		var start = new ProcessStartInfo(Path.Combine(bin, "Server")) { RedirectStandardOutput = true };
		start.Environment["APPIMAGE"] = appImage;
		start.Environment["XDG_DATA_HOME"] = root;
		using var process = Process.Start(start)!;
		var output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();

		Assert.Equal(1, process.ExitCode);
		Assert.Contains("Erro interno, differença de versões (1.0.0 - 9.9.9)", output);
		var log = File.ReadAllText(Path.Combine(root, "Server", "Logs", $"log-{DateTime.Now:yyyyMMdd}.txt"));
		Assert.Contains("[FTL] Erro interno, differença de versões (1.0.0 - 9.9.9)", log);
	}
}
