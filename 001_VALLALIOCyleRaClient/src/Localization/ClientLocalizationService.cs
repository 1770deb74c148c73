using System.ComponentModel;
using System.Globalization;
using VALLALIO.CyleRa.Client.Security;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Localization;

/// <summary>
/// Holds the application's ClientLocalization and keeps the chosen language between starts in a small
/// JSON file under the user's local application data; without one, the Windows UI language decides.
/// Its indexer gives the window's fixed texts, {Binding [Key]}, which follow a language change.
/// </summary>
public sealed class ClientLocalizationService : INotifyPropertyChanged
{
    private readonly string _preferencePath = LocalPreferenceFile.PathFor("language.json");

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
        return LocalPreferenceFile.Save(_preferencePath, new LanguagePreference(language));
    }

    private ClientLanguage LoadLanguage() =>
        LocalPreferenceFile.Load<LanguagePreference>(_preferencePath) is { } preference && Enum.IsDefined(preference.Language)
            ? preference.Language
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? ClientLanguage.English : ClientLanguage.Russian;

    private sealed record LanguagePreference(ClientLanguage Language);
}
