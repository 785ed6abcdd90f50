/*
 * Reads settings.json from the per-user data folder with camelCase, case-insensitive JSON options.
 * A missing file or a null document gives defaults, which fail the database check.
 */
using System.Text.Json;
using Shared.Common.Services;

namespace Server.Configuration;

public class SettingsManager(AppHelperService appHelperService)
{
	public AppSettings LoadSettings()
	{
		var path = Path.Combine(appHelperService.DataDirectory, "settings.json");
		if (!File.Exists(path))
			return new AppSettings();

		return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path),
			new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new AppSettings();
	}
}
