/*
 * Runs the real server once for the test class and checks its startup output, the single-instance
 * lock, the prerendered and compressed client page, and the SignalR hub over WebSockets with
 * MessagePack. RunningServer picks a free port, prepares a fresh database and a stale permanent
 * report, then starts Main on a thread. Tests read the console output it captured.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Shared.DI.Infrastructure;
using Xunit;

namespace Server.Tests;

// Starts the server once through Program.Main on a thread of its own and stops it through the
// IHostApplicationLifetime that Main hands to ServiceLocator.
public sealed class RunningServer : IDisposable
{
	public readonly int Port;
	public readonly StringWriter Output = new();
	public readonly string PermanentTemplate = Path.Combine(ServerRunner.DataDirectory, "Reports", "sub", "template.txt");
	private readonly Thread _thread;

	public RunningServer()
	{
		// Binding port 0 lets the OS choose a free port; the listener is stopped so the server can
		// take that port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		// The port goes into the written settings; only the file is needed, so the context is
		// disposed at once.
		ServerRunner.UseNewDatabase("server_test_start", Port).Dispose();

		// The bundled copy says new and the permanent one old, so a test can see that startup
		// replaced the permanent copy.
		var bundledTemplate = Path.Combine(AppContext.BaseDirectory, "Reports", "sub", "template.txt");
		Directory.CreateDirectory(Path.GetDirectoryName(bundledTemplate)!);
		File.WriteAllText(bundledTemplate, "new");
		Directory.CreateDirectory(Path.GetDirectoryName(PermanentTemplate)!);
		File.WriteAllText(PermanentTemplate, "old");

		// Synchronized because the server thread writes while tests read.
		Console.SetOut(TextWriter.Synchronized(Output));
		_thread = new Thread(() => Program.Main([]));
		_thread.Start();
		// Polls every 100 ms, for up to 60 s, until the port line appears.
		for (var i = 0; i < 600 && !Output.ToString().Contains("A utilizar a porta"); i++)
			Thread.Sleep(100);
	}

	public void Dispose()
	{
		// Stopping the host lets Main return, so Join ends the server thread.
		ServiceLocator.ServiceProvider.GetRequiredService<IHostApplicationLifetime>().StopApplication();
		_thread.Join();
	}
}

public class ServerTests(RunningServer server) : IClassFixture<RunningServer>
{
	[Fact]
	public void StartCopiesReportsMigratesAndListens()
	{
		var output = server.Output.ToString();
		Assert.Contains("Servidor Bralebex v1.0.0", output);
		Assert.Contains($"A utilizar a porta {server.Port}", output);
		Assert.Equal("new", File.ReadAllText(server.PermanentTemplate));
		using var context = ServerRunner.Context("server_test_start");
		Assert.Matches(@"^\d+_Initial$", Assert.Single(context.Database.GetAppliedMigrations()));
	}

	[Fact]
	public void SecondCopyExits()
	{
		// The fixture's server holds the lock, so a second Main in this process exits with code 1.
		Assert.Equal((1, "Já existe uma instancia em execução.\n"), ServerRunner.Run());
	}

	[Fact]
	public async Task ScanTerminalIsPrerenderedAndCompressed()
	{
		using var client = new HttpClient();
		using var request = new HttpRequestMessage(HttpMethod.Get, $"http://localhost:{server.Port}/scan-terminal/");
		request.Headers.AcceptEncoding.ParseAdd("gzip");
		using var response = await client.SendAsync(request);

		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		Assert.Equal("no-cache", response.Headers.CacheControl?.ToString());
		Assert.Equal("gzip", Assert.Single(response.Content.Headers.ContentEncoding));
		var html = await new StreamReader(new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress)).ReadToEndAsync();
		Assert.Contains("<base href=\"/scan-terminal/\">", html);
		Assert.Contains("\"type\":\"webassembly\"", html);
		Assert.Contains("<h1>Scan Terminal</h1>", html);
	}

	[Fact]
	public async Task ApiHubAcceptsMessagePackOverWebSockets()
	{
		await using var connection = new HubConnectionBuilder()
			.WithUrl($"http://localhost:{server.Port}/apiHub", HttpTransportType.WebSockets)
			.AddMessagePackProtocol()
			.Build();
		await connection.StartAsync();
		// The pause gives the server time to drop a connection it rejects before the state is
		// checked.
		await Task.Delay(500);
		Assert.Equal(HubConnectionState.Connected, connection.State);
	}
}
