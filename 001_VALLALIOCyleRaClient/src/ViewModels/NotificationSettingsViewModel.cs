/*
 * Edits notification preferences stored as notifications.json under the user's local application
 * data folder. Each setter builds a changed copy of the record and passes it to Update, which
 * saves the copy first and adopts it only if saving succeeds.
 */
using System.ComponentModel;
using System.IO;
using System.Security;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed class NotificationSettingsViewModel : INotifyPropertyChanged
{
    public NotificationPreferences Preferences { get; private set; }
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALLALIO.CyleRa", "notifications.json");
    public string Status { get; private set; } = string.Empty;
    public NotificationSettingsViewModel() { Preferences = NotificationPreferences.Load(_path); }
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? Changed;
    public bool WindowsEnabled { get => Preferences.WindowsEnabled; set => Update(Preferences with { WindowsEnabled = value }); }
    public bool ShowDetails { get => Preferences.ShowDetails; set => Update(Preferences with { ShowDetails = value }); }
    public bool DrawioEnabled { get => CategoryEnabled("drawio/sharing"); set => SetCategory("drawio/sharing", value); }
    public bool VpnEnabled { get => CategoryEnabled("vpn/state"); set => SetCategory("vpn/state", value); }
    /// <summary>
    /// A missing list means nothing is disabled, so every category counts as enabled.
    /// </summary>
    private bool CategoryEnabled(string category) => Preferences.DisabledCategories?.Contains(category, StringComparer.Ordinal) != true;
    /// <summary>
    /// Enabling removes every copy of the category; disabling appends it, and Distinct keeps the
    /// list free of duplicates.
    /// </summary>
    private void SetCategory(string category, bool enabled) => Update(Preferences with
    {
        DisabledCategories = enabled
            ? (Preferences.DisabledCategories ?? []).Where(item => item != category).ToArray()
            : (Preferences.DisabledCategories ?? []).Append(category).Distinct().ToArray()
    });
    private void Update(NotificationPreferences next)
    {
        // On an IO or access failure the old preferences stay in effect, Changed is not raised and
        // Status gets a localized failure message; other exceptions propagate.
        try { next.Save(_path); Preferences = next; Status = string.Empty; Changed?.Invoke(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Status = App.LocalizationService.Localization.Get("NotificationSettingsSaveFailed"); }
        // A null property name tells bindings that any property may have changed, which covers
        // Status and every setting after either success or failure.
        PropertyChanged?.Invoke(this, new(null));
    }
}
