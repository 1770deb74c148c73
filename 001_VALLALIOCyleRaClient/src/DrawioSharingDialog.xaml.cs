/*
 * Hosts the Draw.io sharing dialog and routes every view model operation (load, grant, update,
 * revoke, transfer) through RunAsync, which turns failures into localized messages and reports
 * success as a bool. The first successful load on Loaded starts a 15-second timer that keeps
 * reloading in the background. A 401, 403 or 404 response marks access as revoked and closes the
 * window. Closing stops the timer and unsubscribes from language changes.
 */
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.ViewModels;

namespace VALLALIO.CyleRa.Client;

public partial class DrawioSharingDialog : Window
{
    private readonly DrawioSharingViewModel _viewModel;
    /// <summary>
    /// Polls the share list so lost access is noticed without user action, but only once the first
    /// load has succeeded.
    /// </summary>
    private readonly DispatcherTimer _accessValidationTimer = new()
    {
        Interval = TimeSpan.FromSeconds(15),
    };

    public DrawioSharingDialog(DrawioSharingViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Title = L("DrawioSharingTitle");
        App.LocalizationService.Localization.LanguageChanged += OnLanguageChanged;
        _accessValidationTimer.Tick += OnAccessValidationTick;
        // Removing the handler stops the application-wide localization object from keeping this
        // closed window reachable.
        Closed += (_, _) =>
        {
            _accessValidationTimer.Stop();
            App.LocalizationService.Localization.LanguageChanged -= OnLanguageChanged;
        };
        Loaded += async (_, _) =>
        {
            // If the first load fails, the timer is never started, so a dialog that could not load
            // does no background polling.
            if (await RunAsync(viewModel.LoadAsync))
            {
                _accessValidationTimer.Start();
            }
        };
    }

    /// <summary>
    /// Set just before the dialog closes itself on a 401, 403 or 404 response, so the opener can
    /// read it after the window is gone.
    /// </summary>
    public bool AccessRevoked { get; private set; }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private async void OnRefresh(object sender, RoutedEventArgs e) =>
        await RunAsync(_viewModel.LoadAsync);

    private async void OnGrant(object sender, RoutedEventArgs e) =>
        await RunAsync(_viewModel.GrantAsync);

    private async void OnUpdate(object sender, RoutedEventArgs e) =>
        await RunAsync(_viewModel.UpdateAsync);

    private async void OnRevoke(object sender, RoutedEventArgs e)
    {
        var share = _viewModel.SelectedShare;
        if (share is null)
        {
            return;
        }

        // No is the default button, so pressing Enter does not revoke the share.
        if (MessageBox.Show(
                this,
                L("DrawioRevokeConfirmation", share.DisplayName),
                L("DrawioRevokeConfirmationTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            await RunAsync(_viewModel.RevokeAsync);
        }
    }

    private async void OnTransfer(object sender, RoutedEventArgs e)
    {
        var target = _viewModel.SelectedOwnershipPrincipal;
        if (target is null)
        {
            return;
        }

        var confirmed = MessageBox.Show(
            this,
            L("DrawioTransferConfirmation", target.DisplayName),
            L("DrawioTransferConfirmationTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
        if (confirmed)
        {
            // The flag is reused to mean confirmed and succeeded, so a failed transfer neither
            // shows the completion message nor closes the dialog.
            confirmed = await RunAsync(_viewModel.TransferAsync);
        }

        if (confirmed)
        {
            MessageBox.Show(
                this,
                L("DrawioOwnershipTransferCompleted"),
                L("DrawioTransferConfirmationTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Close();
        }
    }

    /// <summary>
    /// Returns true only when the action finishes without throwing. On a conflict it reloads the
    /// data and then warns, and it still returns false. Any error during that reload goes to
    /// HandleError like any other failure.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task> action)
    {
        try
        {
            await action();
            return true;
        }
        catch (DrawioSharingConflictException)
        {
            try
            {
                await _viewModel.ReloadAfterConflictAsync();
                MessageBox.Show(
                    this,
                    L("DrawioSharingConflict"),
                    L("DrawioSharingConflictTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }

            return false;
        }
        catch (Exception exception)
        {
            HandleError(exception);
            return false;
        }
    }

    private void HandleError(Exception exception)
    {
        // These three statuses are treated as lost access. Any other failure, such as a 500 or a
        // non-HTTP exception, shows a generic message and leaves the dialog open.
        if (exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden
            or HttpStatusCode.NotFound })
        {
            AccessRevoked = true;
            MessageBox.Show(this, L("DrawioAccessRevoked"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }

        MessageBox.Show(this, L("DrawioSharingFailed"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static string L(string key, params object[] arguments) =>
        App.LocalizationService.Localization.Get(key, arguments);

    private void OnLanguageChanged(object? sender, EventArgs e) =>
        _viewModel.NotifyLanguageChanged();

    private async void OnAccessValidationTick(object? sender, EventArgs e)
    {
        // A tick is skipped while the view model reports busy, so the poll never starts a load
        // during a running operation.
        if (!_viewModel.IsBusy)
        {
            await RunAsync(_viewModel.LoadAsync);
        }
    }
}
