using System.Collections.Concurrent;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Startup;

/// <summary>
/// Holds the vallalio-cylera:// activations a start received on its command line (toasts and links),
/// read with NotificationTarget.Parse, until the window opens them; other arguments are ignored.
/// </summary>
public static class NotificationActivationQueue
{
    private static readonly ConcurrentQueue<NotificationTarget> Pending = new();

    public static void Enqueue(IEnumerable<string> arguments)
    {
        foreach (var argument in arguments)
        {
            if (NotificationTarget.Parse(argument) is { } target)
                Pending.Enqueue(target);
        }
    }

    public static NotificationTarget? Take() => Pending.TryDequeue(out var target) ? target : null;
}
