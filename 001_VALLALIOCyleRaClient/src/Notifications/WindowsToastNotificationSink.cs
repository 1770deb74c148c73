/*
 * Shows each notification as a balloon from one NotifyIcon and tracks only the most recent one in
 * _shown. Remove and RemoveModule withdraw the icon only when their arguments match that
 * notification. A click reads its target before withdrawing, queues it as a URI and activates the
 * main window. Withdrawing or closing a balloon hides the icon.
 */
using System.Windows;
using VALLALIO.CyleRa.Client.Startup;
using VALLALIO.CyleRa.Client.Sync;
using Forms = System.Windows.Forms;

namespace VALLALIO.CyleRa.Client.Notifications;

/// <summary>
/// Shows application notifications as Windows toasts (the notification-area balloon, which Windows
/// 10 and later present as a toast). Clicking one queues its target and brings the window forward.
/// </summary>
public sealed class WindowsToastNotificationSink : ISystemNotificationSink, IDisposable
{
    private const string ApplicationName = "VALLALIO CyleRa";
    private readonly Forms.NotifyIcon _icon = new() { Text = ApplicationName };
    /// <summary>
    /// Only the latest notification is tracked; each Show replaces it.
    /// </summary>
    private Shown? _shown;

    public WindowsToastNotificationSink()
    {
        // Falls back to the generic application icon when there is no process path or no
        // associated icon.
        _icon.Icon = (Environment.ProcessPath is { } path ? System.Drawing.Icon.ExtractAssociatedIcon(path) : null)
            ?? System.Drawing.SystemIcons.Application;
        _icon.BalloonTipClicked += OnBalloonTipClicked;
        _icon.BalloonTipClosed += (_, _) => Withdraw();
        // A notification-area icon left visible would outlive the process until the tray is redrawn.
        if (Application.Current is { } application) application.Exit += (_, _) => Dispose();
    }

    public NotificationDelivery Show(ApplicationNotification notification, bool showDetails)
    {
        try
        {
            // The notification is recorded before the balloon appears, so a click can find its
            // target; a failure below resets it.
            _shown = new Shown(notification.Module, KeyOf(notification), notification.Target);
            _icon.Visible = true;
            // Without details the toast names only what happened, never the data.
            if (showDetails && !string.IsNullOrWhiteSpace(notification.Message))
                _icon.ShowBalloonTip(10_000, notification.Title, notification.Message, Forms.ToolTipIcon.Info);
            else
                _icon.ShowBalloonTip(10_000, ApplicationName, notification.Title, Forms.ToolTipIcon.Info);
            return NotificationDelivery.Delivered;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _shown = null;
            // A failure to show returns Suppressed rather than throwing.
            return NotificationDelivery.Suppressed;
        }
    }

    public void Remove(string module, string key)
    {
        if (_shown is { } shown && shown.Module == module && shown.Key == key) Withdraw();
    }

    public void RemoveModule(string module)
    {
        if (_shown?.Module == module) Withdraw();
    }

    public void Clear() => Withdraw();

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>
    /// Uses the replacement key, or else the event id as 32 hex digits without hyphens.
    /// </summary>
    private static string KeyOf(ApplicationNotification notification) =>
        notification.ReplacementKey ?? notification.EventId.ToString("N");

    private void Withdraw()
    {
        _shown = null;
        _icon.Visible = false;
    }

    private void OnBalloonTipClicked(object? sender, EventArgs e)
    {
        // The target is read first because Withdraw clears _shown.
        var target = _shown?.Target;
        Withdraw();
        if (target is not null) NotificationActivationQueue.Enqueue([target.ToUri()]);
        (Application.Current as App)?.ActivateMainWindow();
    }

    private sealed record Shown(string Module, string Key, NotificationTarget? Target);
}
