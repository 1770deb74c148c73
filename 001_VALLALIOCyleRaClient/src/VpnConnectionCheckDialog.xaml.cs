/*
 * Shows the outcome of a VPN check as a titled list of steps, with localized text looked up
 * through the supplied function. A successful result hides the send button and closes the dialog
 * after five seconds. A failed one lets the user send or save a report through the supplied
 * callbacks. Closing the window cancels one shared token, which stops any pending send, save or
 * auto-close delay.
 */
using System.Windows;
using System.Windows.Controls;
using VALLALIO.CyleRa.Client.Vpn;

namespace VALLALIO.CyleRa.Client;

public partial class VpnConnectionCheckDialog : Window
{
    private readonly Func<CancellationToken, Task> _send;
    private readonly Func<CancellationToken, Task> _save;
    private readonly string _sendFailed;
    private readonly string _sent;
    /// <summary>
    /// Cancelled when the window closes, and observed by the send, save and delay operations.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();

    public VpnConnectionCheckDialog(
        VpnDiagnosticsResult result,
        Func<CancellationToken, Task> send,
        Func<CancellationToken, Task> save,
        Func<string, string> text)
    {
        InitializeComponent();
        _send = send;
        _save = save;
        _sendFailed = text("VpnCheckSendFailed");
        _sent = text("VpnCheckReportSent");
        Title = text("VpnCheckTitle");
        ResultTitle.Text = text(result.Success ? "VpnCheckOk" : "VpnCheckFailed");
        ResultTitle.Foreground = new System.Windows.Media.SolidColorBrush(result.Success
            ? System.Windows.Media.Color.FromRgb(22, 163, 74)
            : System.Windows.Media.Color.FromRgb(185, 28, 28));
        ResultSummary.Text = text(result.Success ? "VpnCheckOkSummary" : "VpnCheckFailedSummary");
        SendButton.Content = text("VpnCheckSendReport");
        SaveButton.Content = text("VpnCheckSaveReport");
        OkButton.Content = text("VpnCheckOkButton");
        // Diagnostic attempts list their recorded phases, while other results list the local check
        // steps plus a control-plane row.
        StepsList.ItemsSource = result.IsDiagnosticAttempt
            ? CreateDiagnosticAttemptSteps(result, text)
            : CreateConnectedCheckSteps(result, text);
        SendButton.Visibility = result.Success ? Visibility.Collapsed : Visibility.Visible;
        if (result.Success)
        {
            // Successful results close themselves after the delay once the window is shown.
            Loaded += async (_, _) => await CloseAfterDelayAsync();
        }
        Closed += (_, _) => _shutdown.Cancel();
    }

    /// <summary>
    /// Buttons stay disabled while sending. On success the dialog confirms, hides both report
    /// buttons and auto-closes.
    /// </summary>
    private async void OnSend(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            await _send(_shutdown.Token);
            ResultTitle.Text = _sent;
            ResultTitle.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74));
            SendButton.Visibility = Visibility.Collapsed;
            SaveButton.Visibility = Visibility.Collapsed;
            SetBusy(false);
            await CloseAfterDelayAsync();
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            // Closing the window cancelled the send, so there is nothing left to update.
            return;
        }
        catch (Exception)
        {
            // A failed send keeps the dialog open and shows the save button so the report can
            // still be saved.
            ResultSummary.Text = _sendFailed;
            SaveButton.Visibility = Visibility.Visible;
            SetBusy(false);
        }
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            // Only cancellation caused by closing is swallowed, and the finally block re-enables
            // the buttons on every exit path.
            await _save(_shutdown.Token);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
        => Close();

    private async Task CloseAfterDelayAsync()
    {
        try
        {
            // Cancelling the shared token ends the wait without closing.
            await Task.Delay(TimeSpan.FromSeconds(5), _shutdown.Token);
            // The window may already be hidden by the time the delay ends.
            if (IsVisible)
            {
                Close();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void SetBusy(bool busy)
    {
        // Disabling OK as well stops the user from closing through that button mid-operation.
        SendButton.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
        OkButton.IsEnabled = !busy;
    }

    /// <summary>
    /// Passed steps are marked ✓, failed required steps ×, and failed optional steps !. The
    /// control-plane result is appended last and always treated as required.
    /// </summary>
    private static IReadOnlyList<StepItem> CreateConnectedCheckSteps(VpnDiagnosticsResult result, Func<string, string> text)
        => result.Report.LocalCheck.Steps
            .Select(step => new StepItem(
                step.Success ? "✓" : step.Required ? "×" : "!",
                step.Detail,
                StepColor(step.Success, step.Required)))
            .Append(new StepItem(
                result.Report.ControlPlane.Success ? "✓" : "×",
                result.Report.ControlPlane.Success
                    ? text("VpnCheckControlPlaneOk")
                    : text("VpnCheckControlPlaneFailed"),
                StepColor(result.Report.ControlPlane.Success, required: true)))
            .ToArray();

    private static IReadOnlyList<StepItem> CreateDiagnosticAttemptSteps(VpnDiagnosticsResult result, Func<string, string> text)
        => (result.Report.Phases ?? [])
            .Select(phase =>
            {
                var mark = phase.Success ? "✓" : "×";
                // Known phase names map to specific texts, with the connection and
                // after-disconnect phases choosing by success. Unknown names get a generic
                // captured text.
                var message = phase.Name switch
                {
                    "before_connection" => text("VpnCheckAttemptBeforeCaptured"),
                    "connection_attempt" => phase.Success
                        ? text("VpnCheckAttemptConnectionOk")
                        : text("VpnCheckAttemptConnectionFailed"),
                    "after_disconnect" => phase.Success
                        ? text("VpnCheckAttemptAfterCaptured")
                        : text("VpnCheckAttemptAfterFailed"),
                    _ => text("VpnCheckAttemptPhaseCaptured")
                };
                return new StepItem(mark, message, StepColor(phase.Success, required: true));
            })
            .ToArray();

    /// <summary>
    /// There are three colors, for success, failed required and failed optional; the success and
    /// failure colors match the ones used for the title.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush StepColor(bool success, bool required)
        => new(success
            ? System.Windows.Media.Color.FromRgb(22, 163, 74)
            : required
                ? System.Windows.Media.Color.FromRgb(185, 28, 28)
                : System.Windows.Media.Color.FromRgb(180, 83, 9));

    /// <summary>
    /// Row data bound through StepsList's item source, made up of a mark symbol, a message and a
    /// brush.
    /// </summary>
    private sealed record StepItem(string Mark, string Text, System.Windows.Media.Brush Color);
}
