/*
 * Code-behind for the main window that turns button, selection and close events into view model
 * calls. It also manages QWS surfaces embedded in the window, one per entry. `OnOpenQws` creates
 * or reuses a surface, gets a bootstrap from the view model, checks its launch URI, binds the
 * session and loads the surface. Every close path ends in `CloseQwsEntryCoreAsync`, which clears
 * and disposes the surface and revokes its session. Open and close share the one-slot gate, so
 * they never interleave. Clipboard copies go through a service made when the window opens and
 * cleared when it closes.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VALLALIO.CyleRa.Client.Mac.Qws;
using VALLALIO.CyleRa.Client.Mac.Security;
using VALLALIO.CyleRa.Client.Mac.ViewModels;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Tracks which entry is active and which native session id is bound to each entry; an id is
    /// bound just before the surface load starts.
    /// </summary>
    private readonly QwsProfileSessions _qwsSessions = new();
    /// <summary>
    /// One-slot gate held for each whole open or close, so a close waits until an open in progress
    /// has finished or failed.
    /// </summary>
    private readonly SemaphoreSlim _qwsOperationGate = new(1, 1);
    /// <summary>
    /// Surfaces keyed by entry name with ordinal comparison, created lazily and removed only by
    /// `CloseQwsEntryCoreAsync`.
    /// </summary>
    private readonly Dictionary<string, QwsNativeSurface> _qwsSurfaces = new(StringComparer.Ordinal);
    private bool _initialized;
    private bool _isClosed;
    private MacClipboardService? _clipboardService;

    public MainWindow()
    {
        InitializeChromeRobustness();
        InitializeComponent();
        InitializeItemTemplates();
        // Setup that needs the view model waits for `Opened`, since that is where `DataContext` is
        // read.
        Opened += OnOpened;
        Closed += OnClosed;
        InitializeAdminControls();
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // Guards against a second `Opened` event, which would subscribe `QwsCloseRequested` twice.
        // If no view model is set yet, nothing is marked initialized, so a later `Opened` can
        // still run setup.
        if (_initialized || DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        _initialized = true;
        viewModel.QwsCloseRequested += OnQwsCloseRequestedAsync;
        var clipboard = Clipboard;
        // Without a clipboard, no service is created, and `OnCopyField` returns early on every
        // copy.
        if (clipboard is not null)
        {
            _clipboardService = new MacClipboardService(
                clipboard,
                TimeSpan.FromSeconds(viewModel.ClipboardClearSeconds));
        }

        await viewModel.InitializeAsync();
    }

    private async void OnEntrySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.LoadSelectedEntryAsync();
        }
    }

    private async void OnClosed(object? sender, EventArgs e)
    {
        // Set first so that a launch failing during shutdown skips `NotifyQwsLaunchFailed`.
        _isClosed = true;
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.QwsCloseRequested -= OnQwsCloseRequestedAsync;
        }

        // Pending navigations are cancelled before `CloseAllQwsAsync` waits on the gate. A launch
        // still awaiting its load therefore gets the request to stop while it holds that gate.
        CancelPendingQwsNavigation();
        await CloseAllQwsAsync();
        if (_clipboardService is not null)
        {
            // The clipboard is cleared at once rather than after its timer, and only then is the
            // service disposed.
            await _clipboardService.ClearNowAsync();
        }

        _clipboardService?.Dispose();
        _clipboardService = null;
        if (DataContext is IAsyncDisposable disposable)
        {
            await disposable.DisposeAsync();
        }
    }

    private async void OnOpenQws(object? sender, RoutedEventArgs e)
    {
        // The entry comes from the button's `Tag` and must resolve through `QwsContract`. Only
        // "treasury" is checked against the treasury permission; any other resolvable entry, such
        // as "legal", is checked against the legal permission.
        if (sender is not Button { Tag: string entry } ||
            DataContext is not MainWindowViewModel viewModel ||
            !QwsContract.TryResolveEntry(entry, out _, out _) ||
            !(entry == "treasury" ? viewModel.CanAccessQwsTreasury : viewModel.CanAccessQwsLegal))
        {
            return;
        }

        await _qwsOperationGate.WaitAsync();
        try
        {
            QwsModuleHost.IsVisible = true;
            QwsLoadingPanel.IsVisible = true;
            QwsCloseButton.IsVisible = false;
            QwsModuleTitle.Text = entry == "treasury" ? "QWS Treasury" : "QWS Legal";
            _qwsSessions.Select(entry);
            // Every other surface is hidden, so only the requested entry's surface can be seen in
            // the shared host.
            foreach (var (surfaceEntry, existingSurface) in _qwsSurfaces)
            {
                existingSurface.IsVisible = surfaceEntry == entry;
            }

            var surface = EnsureQwsSurface(entry, viewModel.QwsPublicOrigin);
            surface.IsVisible = true;
            // A session already bound for this entry means its surface was loaded before, so it is
            // only shown again with no new bootstrap.
            if (_qwsSessions.TryGet(entry, out _))
            {
                QwsLoadingPanel.IsVisible = false;
                QwsCloseButton.IsVisible = true;
                QwsLaunchDiagnostics.Write("embedded-visible");
                return;
            }

            var bootstrap = await viewModel.CreateQwsBootstrapAsync(entry);
            QwsLaunchDiagnostics.Write("bootstrap-received");
            var response = bootstrap.Response;
            // The launch URI must pass the top-level policy for the public origin before any form
            // body is built or a session is bound.
            if (!QwsWebViewPolicy.IsAllowedTopLevelUri(viewModel.QwsPublicOrigin, response.LaunchUri))
            {
                throw new InvalidOperationException("QWS launch URI is outside the trusted origin.");
            }
            QwsLaunchDiagnostics.Write("launch-uri-validated");
            var formBody = QwsWebViewPolicy.CreateBootstrapForm(
                response.BootstrapCode,
                bootstrap.ClientNonce);
            // The session is bound before loading. If the load throws, the catch below still finds
            // the id through `CloseQwsEntryCoreAsync` and revokes it.
            _qwsSessions.Bind(entry, response.NativeSessionId);
            try
            {
                await surface.LoadBootstrapAsync(response.LaunchUri, formBody, CancellationToken.None);
            }
            finally
            {
                // The bootstrap form array is wiped whether the load succeeds or throws.
                Array.Clear(formBody);
            }

            QwsLoadingPanel.IsVisible = false;
            QwsCloseButton.IsVisible = true;
            QwsLaunchDiagnostics.Write("embedded-visible");
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or
            UnauthorizedAccessException or
            HttpRequestException or
            OperationCanceledException or
            TimeoutException or
            DllNotFoundException or
            EntryPointNotFoundException or
            BadImageFormatException)
        {
            QwsLaunchDiagnostics.Write(
                "embedded-failed",
                reason: exception.GetType().Name);
            await CloseQwsEntryCoreAsync(entry);
            if (!_isClosed)
            {
                viewModel.NotifyQwsLaunchFailed();
            }
        }
        finally
        {
            _qwsOperationGate.Release();
        }
    }

    private QwsNativeSurface EnsureQwsSurface(string entry, Uri publicOrigin)
    {
        // The same surface is reused for an entry across opens; the `FatalFailure` handler is
        // attached only when the surface is first created.
        if (_qwsSurfaces.TryGetValue(entry, out var existing))
        {
            return existing;
        }

        var surface = new QwsNativeSurface(entry, publicOrigin);
        surface.FatalFailure += OnQwsSurfaceFatalFailure;
        _qwsSurfaces.Add(entry, surface);
        QwsNativeSurfaceHost.Children.Add(surface);
        return surface;
    }

    private async void OnQwsSurfaceFatalFailure(object? sender, EventArgs e)
    {
        if (sender is QwsNativeSurface surface)
        {
            // This goes through the gate, so a fatal failure raised during a launch is handled
            // after that launch releases it.
            await CloseQwsEntryAsync(surface.Entry);
        }
    }

    private async void OnCloseQws(object? sender, RoutedEventArgs e)
    {
        var entry = _qwsSessions.ActiveEntry;
        if (entry is not null)
        {
            await CloseQwsEntryAsync(entry);
        }
    }

    /// <summary>
    /// The request may come from a non-UI thread, so the work is marshalled to the UI dispatcher
    /// before surfaces are touched. A null entry closes both entries; otherwise only the named one
    /// is closed.
    /// </summary>
    private Task OnQwsCloseRequestedAsync(string? entry)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            CancelPendingQwsNavigation(entry);
            return entry is null
                ? CloseAllQwsAsync()
                : CloseQwsEntryAsync(entry);
        }

        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            CancelPendingQwsNavigation(entry);
            return entry is null
                ? CloseAllQwsAsync()
                : CloseQwsEntryAsync(entry);
        });
    }

    private void CancelPendingQwsNavigation(string? entry = null)
    {
        foreach (var surface in _qwsSurfaces.Values)
        {
            // A null entry matches every surface; otherwise the match is ordinal.
            if (entry is null ||
                string.Equals(
                    surface.Entry,
                    entry,
                    StringComparison.Ordinal))
            {
                surface.CancelPendingNavigation();
            }
        }
    }

    private async Task CloseAllQwsAsync()
    {
        await _qwsOperationGate.WaitAsync();
        try
        {
            // Closes are sequential, by these two fixed names; a name with no session or surface
            // passes through without effect.
            await CloseQwsEntryCoreAsync("treasury");
            await CloseQwsEntryCoreAsync("legal");
        }
        finally
        {
            _qwsOperationGate.Release();
        }
    }

    private async Task CloseQwsEntryAsync(string entry)
    {
        await _qwsOperationGate.WaitAsync();
        try
        {
            await CloseQwsEntryCoreAsync(entry);
        }
        finally
        {
            _qwsOperationGate.Release();
        }
    }

    private async Task CloseQwsEntryCoreAsync(string entry)
    {
        // Whether the entry was active is read before its session is removed.
        var wasActive = string.Equals(
            _qwsSessions.ActiveEntry,
            entry,
            StringComparison.Ordinal);
        var sessionId = _qwsSessions.Remove(entry);
        if (_qwsSurfaces.Remove(entry, out var surface))
        {
            // The handler is detached first, so a failure raised while the profile is cleared does
            // not start a second close.
            surface.FatalFailure -= OnQwsSurfaceFatalFailure;
            surface.IsVisible = false;
            try
            {
                // Profile clearing gets at most six seconds. A timeout or listed failure is only
                // logged, so the surface is still removed from the host and disposed.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                await surface.ClearProfileAsync(timeout.Token);
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or
                OperationCanceledException or
                TimeoutException)
            {
                QwsLaunchDiagnostics.Write(
                    "embedded-failed",
                    reason: exception.GetType().Name);
            }
            QwsNativeSurfaceHost.Children.Remove(surface);
            surface.Dispose();
        }

        if (wasActive)
        {
            // The module host is hidden only when the closed entry was the active one. The loading
            // panel is reset to visible for the next open.
            QwsModuleHost.IsVisible = false;
            QwsCloseButton.IsVisible = false;
            QwsLoadingPanel.IsVisible = true;
        }

        // A session is revoked only when an id was bound, so closing a surface whose bootstrap
        // never arrived revokes nothing.
        if (sessionId is { } id &&
            DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.RevokeQwsSessionAsync(id);
        }
    }

    private async void OnCopyField(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: EditorFieldItem field } ||
            DataContext is not MainWindowViewModel viewModel ||
            _clipboardService is null)
        {
            return;
        }

        var value = await viewModel.GetClipboardValueAsync(field);
        // A null or empty value is not copied; the clipboard keeps its current content.
        if (!string.IsNullOrEmpty(value))
        {
            await _clipboardService.CopyAsync(value, CancellationToken.None);
        }
    }

    private async void OnAcceptServerConflict(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: EditorFieldItem field } &&
            DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.AcceptServerConflictAsync(field);
        }
    }

    private async void OnKeepLocalConflict(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: EditorFieldItem field } &&
            DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.KeepLocalConflictAsync(field);
        }
    }

    private async void OnSaveEntry(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.SaveEntryAsync();
        }
    }

    private async void OnHistoryVersionSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A selection cleared to null does not load a diff.
        if (DataContext is MainWindowViewModel { SelectedHistoryVersion: not null } viewModel)
        {
            await viewModel.LoadSelectedHistoryDiffAsync();
        }
    }

    private async void OnExportMetadata(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The suggested name carries a UTC timestamp: four-digit year, month, day, a literal `T`,
        // hour, minute, second and a literal `Z`.
        var selected = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = viewModel.ExportLabel,
            SuggestedFileName = $"vallalio-cylera-metadata-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssZ}.csv",
            FileTypeChoices =
            [
                new FilePickerFileType("CSV")
                {
                    Patterns = ["*.csv"],
                    MimeTypes = ["text/csv"]
                }
            ]
        });
        // A cancelled picker gives null. `TryGetLocalPath` can also give null for storage without
        // a local path, and in both cases nothing is exported.
        var path = selected?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            await viewModel.ExportMatrixMetadataAsync(path);
        }
    }

    private async void OnImportMetadata(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // With one file allowed, `FirstOrDefault` gives that file, or null when the picker is
        // cancelled.
        var selected = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = viewModel.ImportLabel,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("CSV")
                {
                    Patterns = ["*.csv"],
                    MimeTypes = ["text/csv"]
                }
            ]
        })).FirstOrDefault();
        var path = selected?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            // The chosen file is only previewed here; this handler applies no import.
            await viewModel.PreviewMetadataImportAsync(path);
        }
    }

    private async void OnExportAudit(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Same flow as the metadata export, with the audit label and an audit file-name prefix.
        var selected = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = viewModel.ExportAuditLabel,
            SuggestedFileName = $"vallalio-cylera-audit-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssZ}.csv",
            FileTypeChoices =
            [
                new FilePickerFileType("CSV")
                {
                    Patterns = ["*.csv"],
                    MimeTypes = ["text/csv"]
                }
            ]
        });
        var path = selected?.TryGetLocalPath();
        // A missing or blank path, from cancelling or from non-local storage, skips the audit
        // export.
        if (!string.IsNullOrWhiteSpace(path))
        {
            await viewModel.ExportAuditAsync(path);
        }
    }
}
