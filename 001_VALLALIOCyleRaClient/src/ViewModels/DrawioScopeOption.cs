/*
 * A scope filter option with a localized label and an unread badge. Both are computed on every
 * read from the localization and the count callback, so the owner must call NotifyChanged after
 * the count or the language changes.
 */
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed class DrawioScopeOption : ObservableObject
{
    public DrawioScopeOption(string labelKey, string automationName, ClientLocalization localization, Func<int> unreadCount)
    { _labelKey = labelKey; _automationName = automationName; _localization = localization; _unreadCount = unreadCount; }

    private string _labelKey;
    private string _automationName;
    private ClientLocalization _localization;
    private Func<int> _unreadCount;
    public string Label => _localization.Get(_labelKey);
    public string AutomationName => _automationName;
    public bool HasUnread => _unreadCount() > 0;
    /// <summary>
    /// Counts above 99 show as 99+, so 150 gives 99+ and 7 gives 7.
    /// </summary>
    public string Badge => _unreadCount() > 99 ? "99+" : _unreadCount().ToString();
    public void NotifyChanged() { OnPropertyChanged(nameof(Label)); OnPropertyChanged(nameof(HasUnread)); OnPropertyChanged(nameof(Badge)); }
}
