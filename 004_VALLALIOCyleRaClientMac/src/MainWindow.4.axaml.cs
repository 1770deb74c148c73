/*
 * Wires the window's admin controls (Lock, Unlock and Save) to asynchronous calls on
 * App.MacFunction and reports each outcome in one toast that hides itself after six seconds.
 * InitializeAdminControls must run first: it finds the named controls and attaches the click
 * handlers, and until then ShowMessage and UpdateAdminState do nothing. Lock and unlock results
 * set which of the two buttons is enabled, and successes also refresh the tray icon. ShowMessage
 * and AutoHideAsync share a generation counter, so a newer message is not hidden early by an older
 * timer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac;

public sealed partial class MainWindow : Window
{
    private Button? _btnLock, _btnUnlock, _btnSave;
    private StackPanel? _lockList;
    private Border? _toast;
    private TextBlock? _toastText;
    private TextBox? _commitComment;
    private TextBlock? _statusText;
    /// <summary>
    /// Each ShowMessage increments this and hands the new value to its timer, so only the latest
    /// message's timer matches. Example: messages at 0s and 4s get 1 and 2; at 6s timer 1 sees 2
    /// and leaves the toast, and at 10s timer 2 hides it.
    /// </summary>
    private int _toastGeneration;

    /// <summary>
    /// Controls are found by their names in the window markup, and the handlers below assume the
    /// three buttons exist. The Loaded handler shows the first status once the window is loaded.
    /// </summary>
    private void InitializeAdminControls()
    {
        _btnLock = this.FindControl<Button>("BtnLock");
        _btnUnlock = this.FindControl<Button>("BtnUnlock");
        _btnSave = this.FindControl<Button>("BtnSave");
        _lockList = this.FindControl<StackPanel>("LockList");
        _toast = this.FindControl<Border>("Toast");
        _toastText = this.FindControl<TextBlock>("ToastText");
        _commitComment = this.FindControl<TextBox>("CommitComment");
        _statusText = this.FindControl<TextBlock>("StatusText");
        _btnLock!.Click += async (_, _) => await OnLockAsync();
        _btnUnlock!.Click += async (_, _) => await OnUnlockAsync();
        _btnSave!.Click += async (_, _) => await OnSaveAsync();
        Loaded += (_, _) => ShowMessage("*", StatusLevel.Info, "Initializing...");
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // During shutdown the close goes ahead and the application exits; otherwise the close is
        // cancelled and the window only hidden, so the tray icon can reopen it.
        if (App.IsShuttingDown) { App.ExitApplication(); return; }
        e.Cancel = true; Hide(); ShowMessage("*", StatusLevel.Info, "VALLALIO.CyleRa is still running. Click the tray icon to reopen.");
    }

    private async Task OnLockAsync()
    {
        if (App.MacFunction is null) return;
        // The button stays disabled while the request is in flight so repeated clicks cannot send
        // overlapping lock requests. Afterwards the Lock and Unlock buttons follow the result.
        _btnLock!.IsEnabled = false; ShowMessage("*", StatusLevel.Info, "Acquiring admin lock on the server...");
        var r = await App.MacFunction.LockAsync();
        if (r.Success) { ShowMessage("*", StatusLevel.Success, r.Message ?? "Locked."); App.TrayIcon?.RefreshState(); App.TrayIcon?.ShowNotification("Admin Lock Acquired", r.Message ?? ""); }
        else
        {
            // On failure, the holder of the conflicting lock is added to the message if one is
            // known.
            var holder = App.MacFunction.LastLockConflictHolder;
            ShowMessage("*", StatusLevel.Error, (r.Message ?? "Lock failed.") + (string.IsNullOrEmpty(holder) ? "" : $" Lock held by: {holder}"));
        }
        // Success disables Lock and enables Unlock; failure enables Lock again and leaves Unlock
        // disabled.
        UpdateAdminState(r.Success);
    }

    private async Task OnUnlockAsync()
    {
        if (App.MacFunction is null) return;
        _btnUnlock!.IsEnabled = false;
        var r = await App.MacFunction.UnlockAsync();
        if (r.Success) { ShowMessage("-", StatusLevel.Info, r.Message ?? "Released."); App.TrayIcon?.RefreshState(); App.TrayIcon?.ShowNotification("Admin Lock Released", "Admin configuration editing is now available."); }
        else ShowMessage("*", StatusLevel.Error, r.Message ?? "Unlock failed.");
        // The argument is inverted here: a successful release marks admin inactive so Lock is
        // enabled again, while a failed release keeps Unlock enabled for a retry.
        UpdateAdminState(!r.Success);
    }

    private async Task OnSaveAsync()
    {
        if (App.MacFunction is null) return;
        _btnSave!.IsEnabled = false;
        // The dialog is filled in with the last username only when credentials are stored;
        // otherwise it starts empty.
        var display = App.MacFunction.HasCredentials ? App.MacFunction.LastUsername ?? "" : "";
        var input = await LoginDialog.ShowAsync(this, "Sign in to Server", null, display);
        // A null result means the dialog returned no input, so the button is enabled again and no
        // import is attempted.
        if (input is null) { _btnSave.IsEnabled = true; ShowMessage("*", StatusLevel.Info, "Credentials changed. Click Save to First App Server to import to the server."); return; }
        var (username, password) = input.Value;
        ShowMessage("*", StatusLevel.Info, "Importing files to the server...");
        var r = await App.MacFunction.ImportToFirstAppServerAsync(username, password);
        // Icon, level and fallback text all follow r.Success; the server's message wins when
        // present.
        ShowMessage(r.Success ? "OK" : "!!", r.Success ? StatusLevel.Success : StatusLevel.Error, r.Message ?? (r.Success ? "Imported." : "Import failed."));
        _btnSave.IsEnabled = true;
    }

    public void UpdateAdminState(bool adminActive)
    {
        // Returns without change if the buttons were not found.
        if (_btnLock is null || _btnUnlock is null) return;
        _btnLock.IsEnabled = !adminActive;
        _btnUnlock.IsEnabled = adminActive;
    }

    public void ShowMessage(string icon, StatusLevel level, string text)
    {
        if (_toast is null || _toastText is null) return;
        // Clearing first leaves exactly one level class on the toast; any level other than Success
        // or Error is styled as "info".
        _toast.Classes.Clear();

        _toast.Classes.Add(level switch { StatusLevel.Success => "success", StatusLevel.Error => "error", _ => "info" });
        _toastText.Text = $"{icon} {text}"; _toast.IsVisible = true;
        // The hide timer is started without awaiting it, so the caller returns at once.
        _ = AutoHideAsync(++_toastGeneration);
    }

    /// <summary>
    /// Hides the toast six seconds after a message, unless a newer message has been shown since:
    /// then only the newer message's own timer hides it.
    /// </summary>
    private async Task AutoHideAsync(int generation) { await Task.Delay(6000); if (_toast is not null && generation == _toastGeneration) _toast.IsVisible = false; }

    // Item layout: a semibold title line followed by two small, muted detail lines.
    private static FuncDataTemplate<object> CreateEntryTemplate(string titlePath, string detailPath, string notePath) =>
        new FuncDataTemplate<object>((_, _) => new StackPanel
        {
            Margin = new Thickness(8, 6, 8, 6),
            Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    // Title, detail and note text come from bindings to the given property paths,
                    // resolved against each item shown with this template.
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.TextProperty] = new Binding(titlePath)
                },
                new TextBlock
                {
                    FontSize = 11,
                    Foreground = new ImmutableSolidColorBrush(0xFF657086),
                    [!TextBlock.TextProperty] = new Binding(detailPath)
                },
                new TextBlock
                {
                    FontSize = 11,
                    Foreground = new ImmutableSolidColorBrush(0xFF8792A5),
                    [!TextBlock.TextProperty] = new Binding(notePath)
                }
            }
        });
}
