/*
 * Holds the database and API settings, builds the PostgreSQL connection string from them, and lets
 * each section check whether it is usable.
 */
using Npgsql;

namespace Server.Configuration;

public class AppSettings
{
	public DatabaseSettings Database { get; set; } = new();
	public ApiSettings Api { get; set; } = new();
}

public class DatabaseSettings
{
	public string? Host { get; set; }
	public int Port { get; set; } = 5432;
	public string? Name { get; set; }
	public string? User { get; set; }
	public string? Password { get; set; }

	/// <summary>
	/// Rebuilt on each read, so later property changes show up; Port defaults to 5432.
	/// </summary>
	public string ConnectionString => new NpgsqlConnectionStringBuilder
	{
		Host = Host, Port = Port, Database = Name, Username = User, Password = Password
	}.ConnectionString;

	/// <summary>
	/// Password may be blank, and Port is not checked.
	/// </summary>
	public bool IsValid() =>
		!string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(User);
}

public class ApiSettings
{
	public int Port { get; set; }

	/// <summary>
	/// The unset default of 0 fails here, as does 65536.
	/// </summary>
	public bool IsValid() => Port is > 0 and <= 65535;
}
