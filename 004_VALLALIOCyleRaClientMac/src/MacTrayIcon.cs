using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace VALLALIO.CyleRa.Client.Mac;

/// <summary>
/// The app's tray icon: its menu reopens the hidden window or exits the app, its tooltip shows the
/// admin lock, and notifications appear on the window.
/// </summary>
public sealed class MacTrayIcon : IDisposable
{
    private readonly Application _application;
    private readonly MainWindow _window;
    private readonly TrayIcon _trayIcon;
    private readonly WindowNotificationManager _notifications;

    public MacTrayIcon(Application application, MainWindow window)
    {
        _application = application;
        _window = window;
        var open = new NativeMenuItem("Open VALLALIO CyleRa");
        open.Click += (_, _) => ShowWindow();
        var exit = new NativeMenuItem("Exit");
        exit.Click += (_, _) => App.ExitApplication();
        _trayIcon = new TrayIcon
        {
            Icon = CreateIcon(),
            ToolTipText = "VALLALIO CyleRa",
            Menu = new NativeMenu { Items = { open, new NativeMenuItemSeparator(), exit } }
        };
        _trayIcon.Clicked += (_, _) => ShowWindow();
        TrayIcon.SetIcons(application, [_trayIcon]);
        _notifications = new WindowNotificationManager(window) { Position = NotificationPosition.TopRight };
    }

    public MainWindow Window => _window;

    /// <summary>Reads the admin lock from the server, then shows it in the tooltip and the window's Lock and Unlock buttons.</summary>
    public void RefreshState() => _ = RefreshStateAsync();

    public void ShowNotification(string title, string message) =>
        _notifications.Show(new Notification(title, message, NotificationType.Information));

    public void ShowWindow()
    {
        _window.Show();
        _window.Activate();
    }

    public void Dispose()
    {
        TrayIcon.SetIcons(_application, []);
        _trayIcon.Dispose();
    }

    internal async Task RefreshStateAsync()
    {
        if (App.MacFunction is null)
        {
            return;
        }

        var held = await App.MacFunction.RefreshLockAsync();
        _trayIcon.ToolTipText = held ? $"VALLALIO CyleRa · admin lock held by {App.MacFunction.Holder}" : "VALLALIO CyleRa";
        // Posted, so the state lands after the Lock or Unlock handler that asked for it has finished.
        Dispatcher.UIThread.Post(() => _window.UpdateAdminState(held), DispatcherPriority.Background);
    }

    private static WindowIcon CreateIcon()
    {
        using var bitmap = new RenderTargetBitmap(new PixelSize(32, 32));
        using (var context = bitmap.CreateDrawingContext())
        {
            context.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8)), null, new Point(16, 16), 15, 15);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream);
        stream.Position = 0;
        return new WindowIcon(stream);
    }
}
