using System.Windows;
using System.Windows.Threading;

namespace VALLALIO.CyleRa.Client.Security;

/// <summary>
/// Copies a secret and clears the clipboard after the set time, but only while it still holds what
/// this service copied.
/// </summary>
public sealed class ClipboardAutoClearService : IDisposable
{
    private readonly DispatcherTimer _timer;
    private TimeSpan? _clearAfter;
    private string? _copied;

    public ClipboardAutoClearService(Dispatcher dispatcher, TimeSpan? clearAfter)
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
        _timer.Tick += (_, _) => ClearIfOwned();
        _clearAfter = clearAfter;
    }

    /// <exception cref="System.Runtime.InteropServices.ExternalException">The clipboard is busy.</exception>
    public void Copy(string text)
    {
        Clipboard.SetText(text);
        _copied = text;
        Restart();
    }

    public void UpdateClearAfter(TimeSpan? clearAfter)
    {
        _clearAfter = clearAfter;
        if (_copied is not null) Restart();
    }

    public void ClearIfOwned()
    {
        _timer.Stop();
        if (_copied is null) return;
        try
        {
            if (Clipboard.ContainsText() && Clipboard.GetText() == _copied) Clipboard.Clear();
            _copied = null;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // The clipboard is held by another program; try again shortly.
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Start();
        }
    }

    public void Dispose()
    {
        ClearIfOwned();
        _timer.Stop();
    }

    private void Restart()
    {
        _timer.Stop();
        if (_clearAfter is not { } delay) return;
        _timer.Interval = delay;
        _timer.Start();
    }
}
