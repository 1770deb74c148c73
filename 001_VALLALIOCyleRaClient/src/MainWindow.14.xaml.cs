using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow
{
    /// <summary>One WebView2 profile per QWS module, so the modules never share cookies or storage.</summary>
    private async Task EnsureQwsWebViewAsync(Microsoft.Web.WebView2.Wpf.WebView2 webView, string entry)
    {
        if (webView.CoreWebView2 is not null)
            return;
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALLALIO.CyleRa", "WebView2"));
        var options = environment.CreateCoreWebView2ControllerOptions();
        options.ProfileName = entry == "treasury" ? "CyleRaQwsTreasury" : "CyleRaQwsLegal";
        await webView.EnsureCoreWebView2Async(environment, options);
        var core = webView.CoreWebView2
            ?? throw new InvalidOperationException("WebView2 initialization did not complete.");
        _qwsEntriesByCore[core] = entry;
        core.NavigationStarting += OnQwsNavigationStarting;
        core.NavigationCompleted += OnQwsNavigationCompleted;
    }

    private void OnQwsNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // The bootstrap POST is the first navigation after the launch registers; redirects keep its id.
        if (sender is CoreWebView2 core && _qwsPendingNavigations.TryGetValue(core, out var pending))
            pending.NavigationId ??= e.NavigationId;
    }

    private void OnQwsNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (sender is CoreWebView2 core
            && _qwsPendingNavigations.TryGetValue(core, out var pending)
            && pending.NavigationId == e.NavigationId)
            pending.Completion.TrySetResult(e.IsSuccess);
    }

    /// <summary>The bootstrap code is posted only to a page of the configured public origin.</summary>
    private void ValidateQwsLaunchUri(string launchUri)
    {
        if (!QwsWebViewPolicy.IsAllowedTopLevelUri(_viewModel.QwsPublicOrigin, launchUri))
            throw new InvalidOperationException("QWS launch URI is outside the trusted origin.");
    }

    private bool IsAwaitingQwsLaunch(string entry) =>
        _qwsPendingNavigations.Keys.Any(core =>
            _qwsEntriesByCore.TryGetValue(core, out var pendingEntry) && pendingEntry == entry);

    /// <summary>Shows the module as it stands: its page, or the loading panel while its launch is pending.</summary>
    private void ShowQwsModuleHost(string entry)
    {
        ActivateQwsModule(entry);
        _qwsSessions.Select(entry);
        QwsModuleHost.Visibility = Visibility.Visible;
        QwsModuleTitle.Text = entry == "treasury" ? "QWS Treasury" : "QWS Legal";
        QwsTreasuryWebView.Visibility = entry == "treasury" ? Visibility.Visible : Visibility.Collapsed;
        QwsLegalWebView.Visibility = entry == "legal" ? Visibility.Visible : Visibility.Collapsed;
        QwsLoadingPanel.Visibility = IsAwaitingQwsLaunch(entry) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Ends the entry's pending launch, so a launch that holds the gate lets go of it and a close can
    /// take it.
    /// </summary>
    private void CancelPendingQwsLaunch(string entry)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => CancelPendingQwsLaunch(entry));
            return;
        }

        foreach (var (core, pending) in _qwsPendingNavigations)
        {
            if (_qwsEntriesByCore.TryGetValue(core, out var pendingEntry) && pendingEntry == entry)
                pending.Completion.TrySetCanceled();
        }
    }

    private void CancelAllPendingQwsLaunches()
    {
        CancelPendingQwsLaunch("treasury");
        CancelPendingQwsLaunch("legal");
    }

    private async Task CloseAllQwsAsync()
    {
        await _qwsOperationGate.WaitAsync();
        try
        {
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

    /// <summary>Closes the module with the gate held: its page and profile data go, its session is revoked.</summary>
    private async Task CloseQwsEntryCoreAsync(string entry)
    {
        // The active entry is read before Remove changes it, so the shared panels are reset only
        // when the closed module was the one shown.
        var wasActive = string.Equals(_qwsSessions.ActiveEntry, entry, StringComparison.Ordinal);
        var sessionId = _qwsSessions.Remove(entry);
        var webView = entry == "treasury" ? QwsTreasuryWebView : QwsLegalWebView;
        webView.Visibility = Visibility.Collapsed;
        try
        {
            // The page is left and the module's profile cleared, so nothing of the session stays.
            if (webView.CoreWebView2 is { } core)
            {
                core.Navigate("about:blank");
                await core.Profile.ClearBrowsingDataAsync().WaitAsync(TimeSpan.FromSeconds(6));
            }
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or COMException or TimeoutException)
        {
            QwsLaunchDiagnostics.Write("embedded-failed", exception.GetType().Name, null);
        }

        if (wasActive)
        {
            QwsModuleHost.Visibility = Visibility.Collapsed;
            QwsLoadingPanel.Visibility = Visibility.Visible;
        }

        if (sessionId is { } id)
            await _viewModel.RevokeQwsSessionAsync(id);
    }
}
