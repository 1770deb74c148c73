/*
 * Holds the user's notification settings and persists them as JSON. Defaults are used when the
 * file is missing, unreadable or invalid.
 */
using System.IO;
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Sync;

public sealed record NotificationPreferences(
	bool WindowsEnabled = true,
	bool ShowDetails = false,
	string[]? DisabledCategories = null)
{
	/// <summary>
	/// Disabled entries match exact, case-sensitive "module/category" strings.
	/// </summary>
	public bool Allows(string module, string category) =>
		WindowsEnabled
		&& !(DisabledCategories ?? []).Contains(
			module + "/" + category,
			StringComparer.Ordinal);

	public static NotificationPreferences Load(string path)
	{
		try
		{
			// A file containing JSON null also yields defaults.
			return JsonSerializer.Deserialize<NotificationPreferences>(
				File.ReadAllText(path)) ?? new();
		}
		catch (Exception exception) when (
			exception is IOException or UnauthorizedAccessException or JsonException)
		{
			return new();
		}
	}

	public void Save(string path)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// Writes a sibling temp file and moves it over the target, replacing it whole rather than
		// rewriting it in place.
		var pending = path + ".tmp";
		File.WriteAllText(pending, JsonSerializer.Serialize(this));
		File.Move(pending, path, overwrite: true);
	}
}
