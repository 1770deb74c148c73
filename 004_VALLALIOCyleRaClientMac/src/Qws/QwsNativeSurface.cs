// Stand-in for the embedded browser view of a QWS module: no browser engine is built here. It posts
// the bootstrap form to the launch URI with a cookie store of its own, shows the text of the page
// that answered, and can reload that page with the same cookies.
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Mac.Qws;

public sealed partial class QwsNativeSurface : DockPanel, IDisposable
{
    /// <summary>
    /// Each navigation, whether bootstrap or reload, is cancelled after this long even while the
    /// caller's own token stays live.
    /// </summary>
    private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(30);
    private readonly Uri _publicOrigin;
    /// <summary>
    /// Only this surface's client uses this store, so cookies set by the bootstrap response are
    /// sent again on reload, and ClearProfileAsync can expire them.
    /// </summary>
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _client;
    private readonly SelectableTextBlock _page = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new(12) };
    /// <summary>
    /// Non-null only while NavigateAsync runs. OnReload checks it to skip overlapping reloads, and
    /// CancelPendingNavigation cancels through it.
    /// </summary>
    private CancellationTokenSource? _pending;
    /// <summary>
    /// The final address of the last page that loaded in full. It is null before the first success
    /// and after ClearProfileAsync, and while it is null reload does nothing.
    /// </summary>
    private Uri? _address;

    public QwsNativeSurface(string entry, Uri publicOrigin)
    {
        Entry = entry;
        _publicOrigin = publicOrigin;
        _client = new HttpClient(new HttpClientHandler { CookieContainer = _cookies, UseCookies = true });
        var reload = new Button { Content = "↻", HorizontalAlignment = HorizontalAlignment.Right, Margin = new(4) };
        reload.Click += OnReload;
        SetDock(reload, Dock.Top);
        Children.Add(reload);
        Children.Add(new ScrollViewer { Content = _page });
    }

    public string Entry { get; }

    /// <summary>Raised when the module's page can no longer be loaded, for example after its session ended.</summary>
    public event EventHandler? FatalFailure;

    /// <summary>The text of the page shown.</summary>
    public string PageText => _page.Text ?? string.Empty;

    /// <summary>
    /// Sends the prepared form bytes as a URL-encoded POST body. Failures such as a timeout, an
    /// HTTP error status or an address off the public origin are thrown to the caller, unlike on
    /// reload.
    /// </summary>
    public async Task LoadBootstrapAsync(string launchUri, byte[] form, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, launchUri) { Content = new ByteArrayContent(form) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        await NavigateAsync(request, cancellationToken);
    }

    public void CancelPendingNavigation() => _pending?.Cancel();

    public Task ClearProfileAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every cookie in the container is marked expired so that it is no longer sent, and a
        // later bootstrap starts without the old session.
        foreach (Cookie cookie in _cookies.GetAllCookies())
        {
            cookie.Expired = true;
        }

        // The shown text and the address are cleared as well, so reload stays disabled until the
        // next successful load.
        _page.Text = string.Empty;
        _address = null;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _pending?.Cancel();
        _client.Dispose();
    }

    /// <summary>
    /// Sends one request under a linked token, checks the final address and then the status, and
    /// only after both pass replaces the shown text and the remembered address.
    /// </summary>
    private async Task NavigateAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // This source is cancelled by the caller's token, by the timeout or by
        // CancelPendingNavigation, whichever comes first.
        using var pending = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        pending.CancelAfter(NavigationTimeout);
        _pending = pending;
        try
        {
            using var response = await _client.SendAsync(request, pending.Token);
            // After redirects have been followed, the response's request message carries the last
            // URI that was requested. The original URI is used only when that is absent.
            var address = response.RequestMessage?.RequestUri ?? request.RequestUri!;
            // A redirect away from the public origin is not followed into the surface.
            if (!QwsWebViewPolicy.IsAllowedTopLevelUri(_publicOrigin, address.AbsoluteUri))
            {
                throw new InvalidOperationException("QWS navigated outside the trusted origin.");
            }

            // The status is checked after the origin, so an error page served off the origin is
            // reported as an off-origin navigation.
            response.EnsureSuccessStatusCode();
            var html = await response.Content.ReadAsStringAsync(pending.Token);
            // On any failure above, the previous page text and address stay as they were.
            _address = address;
            _page.Text = ToText(html);
        }
        finally
        {
            // Cleared even on failure or cancellation, so a later reload is not blocked.
            _pending = null;
        }
    }

    /// <summary>
    /// This is an async void event handler, so its exceptions are caught here. It does nothing when
    /// no page has loaded yet or while a navigation is running.
    /// </summary>
    private async void OnReload(object? sender, RoutedEventArgs e)
    {
        if (_address is null || _pending is not null)
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _address);
            await NavigateAsync(request, CancellationToken.None);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or OperationCanceledException)
        {
            // Only the exception's type name is logged, not its message.
            QwsLaunchDiagnostics.Write("embedded-failed", reason: exception.GetType().Name);
            FatalFailure?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Removes script, style and head elements together with their content, then every remaining
    /// tag, collapses runs of whitespace to one space, decodes entities last and trims. For
    /// example, "&lt;p&gt;a&amp;amp;b&lt;/p&gt;\n&lt;p&gt;c&lt;/p&gt;" becomes "a&amp;b c".
    /// </summary>
    private static string ToText(string html) =>
        WebUtility.HtmlDecode(Whitespace().Replace(Tags().Replace(Scripts().Replace(html, " "), " "), " ")).Trim();

    /// <summary>
    /// The back-reference \1 needs a closing tag of the same name. The lazy .*? stops at the first
    /// such tag, and Singleline lets the match cross line breaks.
    /// </summary>
    [GeneratedRegex("<(script|style|head)[^>]*>.*?</\\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Scripts();

    /// <summary>
    /// Matches any tag that has at least one character between its angle brackets.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();

    [GeneratedRegex("\\s+")]
    private static partial Regex Whitespace();
}
