/*
 * Persists user preferences as indented JSON in settings.json under the per-user local application
 * data folder. Load returns defaults (no LastPort, ShowDetailedLog true) when the file is missing,
 * unreadable or deserialises to null. Save creates the folder first and silently drops any I/O or
 * serialisation failure.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SELRIVANConsole.Services;

public sealed class AppSettings
{
	public string? LastPort { get; set; }
	public bool ShowDetailedLog { get; set; } = true;

	private static string PathFile => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"WELRETEC", "SELRIVANConsole", "settings.json");

	public static AppSettings Load()
	{
		try
		{
			if (File.Exists(PathFile))
			{
				var raw = File.ReadAllText(PathFile);
				var settings = JsonSerializer.Deserialize<AppSettings>(raw);
				if (settings != null)
					return settings;
			}
		}
		catch
		{
		}
		return new AppSettings();
	}

	public void Save()
	{
		try
		{
			var dir = Path.GetDirectoryName(PathFile)!;
			Directory.CreateDirectory(dir);
			File.WriteAllText(PathFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
		}
		catch
		{
		}
	}
}
