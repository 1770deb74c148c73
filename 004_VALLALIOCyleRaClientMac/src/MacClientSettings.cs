/*
 * Reads the settings record from JSON at the given path. A file that cannot be read throws, and a
 * JSON null document throws InvalidDataException.
 */
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Mac;

/// <summary>appsettings.json beside the executable.</summary>
public sealed record MacClientSettings(Uri ApiBaseUrl, Uri QwsPublicOrigin, int ClipboardClearSeconds)
{
    public static MacClientSettings Load(string path) =>
        JsonSerializer.Deserialize<MacClientSettings>(File.ReadAllText(path))
        ?? throw new InvalidDataException("appsettings.json is empty.");
}
