using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Localization;

/// <summary>
/// Holds the application's ClientLocalization and keeps the chosen language between starts in a small
/// JSON file under the user's local application data; without one, the Windows UI language decides.
/// Its indexer gives the window's fixed texts, {Binding [Key]}, which follow a language change.
/// </summary>
public sealed class ClientLocalizationService : INotifyPropertyChanged
{
    private readonly string _preferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VALLALIO.CyleRa",
        "language.json");

    public ClientLocalizationService()
    {
        Localization = new ClientLocalization(LoadLanguage());
        Localization.LanguageChanged += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ClientLocalization Localization { get; }

    public string this[string key] => Localization.Get(key);

    /// <summary>Switches the language; returns whether the choice was saved for the next start.</summary>
    public bool SetLanguage(ClientLanguage language)
    {
        Localization.SetLanguage(language);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_preferencePath)!);
            var temporaryPath = _preferencePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new LanguagePreference(language)));
            File.Move(temporaryPath, _preferencePath, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private ClientLanguage LoadLanguage()
    {
        try
        {
            if (File.Exists(_preferencePath) &&
                JsonSerializer.Deserialize<LanguagePreference>(File.ReadAllText(_preferencePath)) is { } preference &&
                Enum.IsDefined(preference.Language))
            {
                return preference.Language;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? ClientLanguage.English : ClientLanguage.Russian;
    }

    private sealed record LanguagePreference(ClientLanguage Language);
}
