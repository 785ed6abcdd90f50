using Shared.Common.Enums;
using Velopack;

namespace Shared.Common.Services;

// Logs, permanent reports and settings live in a per-user data folder, so an update that replaces
// the binaries keeps them.
public class AppHelperService(ApplicationType applicationType, bool isInstalled, SemanticVersion? installedVersion)
{
	public bool IsInstalled { get; } = isInstalled;
	public SemanticVersion? InstalledVersion { get; } = installedVersion;
	public SemanticVersion RuntimeVersion { get; } =
		SemanticVersion.Parse(typeof(AppHelperService).Assembly.GetName().Version!.ToString(3));

	public string DataDirectory { get; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
		applicationType.ToString());

	public string LogsDirectory => Path.Combine(DataDirectory, "Logs");
	public string BaseReportsDirectory => Path.Combine(AppContext.BaseDirectory, "Reports");
	public string PermanentReportsDirectory => Path.Combine(DataDirectory, "Reports");
}
