using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace VALLALIO.CyleRa.Client.Mac.Security;

/// <summary>
/// Copies values to the clipboard and clears them after a set time, or at once on ClearNowAsync,
/// but only while the clipboard still holds the value this service put there.
/// </summary>
public sealed class MacClipboardService(IClipboard clipboard, TimeSpan clearAfter) : IDisposable
{
    private readonly object _gate = new();
    private string? _copied;
    private CancellationTokenSource? _pendingClear;

    public async Task CopyAsync(string value, CancellationToken cancellationToken)
    {
        await clipboard.SetTextAsync(value);
        CancellationTokenSource pending;
        lock (_gate)
        {
            _pendingClear?.Cancel();
            _pendingClear?.Dispose();
            _pendingClear = pending = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _copied = value;
        }

        _ = ClearLaterAsync(pending.Token);
    }

    public async Task ClearNowAsync()
    {
        string? copied;
        lock (_gate)
        {
            _pendingClear?.Cancel();
            copied = _copied;
            _copied = null;
        }

        if (copied is not null && string.Equals(await clipboard.TryGetTextAsync(), copied, StringComparison.Ordinal))
        {
            await clipboard.ClearAsync();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _pendingClear?.Cancel();
            _pendingClear?.Dispose();
            _pendingClear = null;
            _copied = null;
        }
    }

    private async Task ClearLaterAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(clearAfter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The clipboard belongs to the UI thread.
        await Dispatcher.UIThread.InvokeAsync(ClearNowAsync);
    }
}
