/*
 * Drives the real main window headlessly against the class's server fixture to check the admin
 * jobs: taking and releasing the admin lock, signing in before a previewed metadata import is
 * saved, and closing versus exiting the app. Each test opens a fresh window through OpenAsync.
 * OpenAsync also replaces the static App.MacFunction and App.TrayIcon, so every test here depends
 * on that shared static state. Steps are raised with Ui.Click and awaited with Ui.UntilAsync.
 * Results are checked both in the window's toast text and directly on the server over HTTP.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using VALLALIO.CyleRa.Client.Mac.ViewModels;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac.Tests;

/// <summary>
/// xUnit shares one fixture instance across all tests in this class, so server state such as the
/// lock holder, imported banks and audit items carries over from one test to the next.
/// </summary>
public sealed class AdminJobsTests(StandInServer server) : IClassFixture<StandInServer>
{
    [AvaloniaFact]
    public async Task Lock_is_held_on_the_server_refused_while_another_holds_it_and_unlock_frees_it()
    {
        var (window, _) = await OpenAsync();
        var (btnLock, btnUnlock) = (window.FindControl<Button>("BtnLock")!, window.FindControl<Button>("BtnUnlock")!);
        // Builds the toast text and both button states, which Ui.UntilAsync appends to its timeout
        // message when a wait fails.
        string State() => $"toast '{Toast(window)}', lock {btnLock.IsEnabled}, unlock {btnUnlock.IsEnabled}";

        Ui.Click(btnLock);
        // Lock and Unlock toggle: after a successful acquire only Unlock is enabled, and after a
        // release only Lock is.
        await Ui.UntilAsync(() => Toast(window).Contains("Admin lock acquired") && btnUnlock.IsEnabled && !btnLock.IsEnabled, State);
        // The holder stored on the server must equal the holder reported by the MacFunctionService
        // that OpenAsync installed.
        Assert.Equal(App.MacFunction!.Holder, (await LockStateAsync()).Holder);

        Ui.Click(btnUnlock);
        await Ui.UntilAsync(() => Toast(window).Contains("Admin lock released") && btnLock.IsEnabled && !btnUnlock.IsEnabled, State);
        Assert.False((await LockStateAsync()).Held);

        // A separate plain client takes the lock as another user straight through the API, so the
        // window's next attempt must be refused and name that holder.
        using var other = new HttpClient { BaseAddress = server.BaseAddress };
        (await other.PostAsJsonAsync("api/v1/administration/admin-lock", new AdminLockRequest("other.admin"))).EnsureSuccessStatusCode();
        try
        {
            Ui.Click(btnLock);
            await Ui.UntilAsync(() => Toast(window).EndsWith("Lock failed. Lock held by: other.admin"), State);
        }
        finally
        {
            // Runs even if the wait above times out, so the other user's lock does not stay held
            // for later tests in the shared fixture.
            await other.PostAsJsonAsync("api/v1/administration/admin-lock/release", new AdminLockRequest("other.admin"));
        }
    }

    [AvaloniaFact]
    public async Task Save_signs_in_and_applies_the_previewed_csv_on_the_server()
    {
        var (window, viewModel) = await OpenAsync();
        var btnSave = window.FindControl<Button>("BtnSave")!;
        var csv = Path.GetTempFileName();
        try
        {
            await viewModel.ExportMatrixMetadataAsync(csv);
            // Renames one field label in the exported CSV and appends a bank row with an empty id.
            // The import therefore has one change and one addition to apply.
            var renamed = (await File.ReadAllTextAsync(csv)).Replace(",Браузер,", ",Браузер по умолчанию,");
            await File.WriteAllTextAsync(csv, renamed + "bank,,Baltic Cargo Bank,,,3,,,\r\n");
            await viewModel.PreviewMetadataImportAsync(csv);
            // Selecting an entry fills EditorFields, which the final assertions use to see the
            // renamed label after the import.
            viewModel.SelectedEntry = viewModel.Entries[0];
            await Ui.UntilAsync(() => viewModel.EditorFields.Count > 0);

            // Dismissed: nothing is sent and Save stays usable.
            Ui.Click(btnSave);
            // Cancel on the sign-in dialog must send nothing, close the dialog and leave Save
            // enabled.
            Ui.Click((await DialogAsync(window)).GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Cancel")));
            await Ui.UntilAsync(() => btnSave.IsEnabled && window.OwnedWindows.Count == 0);

            // A wrong password must leave the server untouched: the appended bank must still be
            // absent from the schema.
            await SignInAsync(window, btnSave, "admin", "wrong");
            await Ui.UntilAsync(() => Toast(window).StartsWith("!! Sign-in failed"));
            Assert.DoesNotContain((await server.CreateApiClient().GetSchemaAsync(default)).Banks, bank => bank.Name == "Baltic Cargo Bank");

            await SignInAsync(window, btnSave, "admin", "cylera-admin");
            await Ui.UntilAsync(() => Toast(window).StartsWith("OK Imported"));
            Assert.Contains((await server.CreateApiClient().GetSchemaAsync(default)).Banks, bank => bank.Name == "Baltic Cargo Bank");
            Assert.Contains(viewModel.EditorFields, field => field.Label == "Браузер по умолчанию");
            // The service remembers the username of the last successful sign-in.
            Assert.Equal("admin", App.MacFunction!.LastUsername);
        }
        finally
        {
            File.Delete(csv);
        }
    }

    [AvaloniaFact]
    public async Task Closing_hides_the_window_and_exit_closes_it_after_its_cleanup()
    {
        var (window, viewModel) = await OpenAsync();
        // Close on this window hides it instead of closing it, and a toast says the app is still
        // running.
        window.Close();
        Assert.False(window.IsVisible);
        Assert.Contains("still running", Toast(window));

        window.Show();
        // Opens the legal QWS module, so a live QWS session exists when the app exits.
        Ui.Click(window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Tag, "legal")));
        await Ui.UntilAsync(() => window.QwsCloseButton.IsVisible);
        var closed = false;
        // Subscribes before exiting so the Closed event cannot be missed.
        window.Closed += (_, _) => closed = true;
        try
        {
            // Exit must really close the window and also finish disposing the view model; the test
            // waits for both.
            App.ExitApplication();
            await Ui.UntilAsync(() => closed && viewModel.Disposed.IsCompleted);
        }
        finally
        {
            // App.IsShuttingDown is static, so it is set back to false even if the wait fails,
            // keeping it from carrying into later tests.
            App.IsShuttingDown = false;
        }

        var audit = await server.CreateApiClient().GetAuditAsync(0, 500, default);
        // The exit path must have revoked the QWS session opened above, which the server records
        // as a QwsSessionRevoked audit item.
        Assert.Contains(audit.Items, item => item.Action == "QwsSessionRevoked");
    }

    /// <summary>
    /// Opens the window through the fixture, then points App.MacFunction and App.TrayIcon at this
    /// window and view model, replacing the ones from any earlier test.
    /// </summary>
    private async Task<(MainWindow Window, MainWindowViewModel ViewModel)> OpenAsync()
    {
        var (window, viewModel) = await server.OpenWindowAsync();
        App.MacFunction = new MacFunctionService(server.BaseAddress, viewModel);
        App.TrayIcon = new MacTrayIcon(Application.Current!, window);
        return (window, viewModel);
    }

    /// <summary>
    /// Returns an empty string when the toast has no text, so Contains and StartsWith checks never
    /// see null.
    /// </summary>
    private static string Toast(Window window) => window.FindControl<TextBlock>("ToastText")!.Text ?? string.Empty;

    /// <summary>
    /// Reads the lock state with a plain HttpClient, outside the client under test.
    /// </summary>
    private async Task<AdminLockResponse> LockStateAsync() =>
        (await new HttpClient { BaseAddress = server.BaseAddress }.GetFromJsonAsync<AdminLockResponse>("api/v1/administration/admin-lock"))!;

    /// <summary>
    /// Waits until exactly one owned window is open and returns it. Every dialog in these tests is
    /// owned by the main window.
    /// </summary>
    private static async Task<Window> DialogAsync(Window owner)
    {
        await Ui.UntilAsync(() => owner.OwnedWindows.Count == 1);
        return owner.OwnedWindows[0];
    }

    /// <summary>
    /// Clicking Save opens the sign-in dialog. The first TextBox in visual-tree order takes the
    /// username and the second takes the password. The method returns once the dialog has closed,
    /// whether or not the sign-in succeeded.
    /// </summary>
    private static async Task SignInAsync(Window window, Button btnSave, string username, string password)
    {
        Ui.Click(btnSave);
        var dialog = await DialogAsync(window);
        var boxes = dialog.GetVisualDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = username;
        boxes[1].Text = password;
        Ui.Click(dialog.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Sign in")));
        await Ui.UntilAsync(() => window.OwnedWindows.Count == 0);
    }
}
