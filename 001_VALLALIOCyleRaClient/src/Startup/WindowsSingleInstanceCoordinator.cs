using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Windows.Threading;

namespace VALLALIO.CyleRa.Client.Startup;

/// <summary>
/// Keeps one client per Windows user. The first start owns a named mutex and listens on a pipe only
/// this user can open; a later start sends its pending activations (one URI a line) over that pipe
/// and exits, and the first one queues them, comes to the front and opens them.
/// </summary>
public sealed class WindowsSingleInstanceCoordinator : IDisposable
{
    private readonly string _name;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _shutdown = new();

    public WindowsSingleInstanceCoordinator()
    {
        _name = "VALLALIO.CyleRa.Client." + (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);
        _mutex = new Mutex(true, @"Local\" + _name, out var createdNew);
        IsPrimaryInstance = createdNew;
    }

    public bool IsPrimaryInstance { get; }

    public void SignalPrimaryInstance()
    {
        var message = new StringBuilder();
        while (NotificationActivationQueue.Take() is { } target)
            message.AppendLine(target.ToUri());
        try
        {
            using var pipe = new NamedPipeClientStream(".", _name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(2000);
            pipe.Write(Encoding.UTF8.GetBytes(message.ToString()));
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The first instance is still starting or already closing; this start exits either way.
        }
    }

    /// <summary>Runs activate on the calling thread's dispatcher after each later start.</summary>
    public void StartActivationListener(Action activate)
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        _ = Task.Run(() => ListenAsync(dispatcher, activate, _shutdown.Token));
    }

    private async Task ListenAsync(Dispatcher dispatcher, Action activate, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(cancellationToken);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                var message = await reader.ReadToEndAsync(cancellationToken);
                NotificationActivationQueue.Enqueue(message.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                _ = dispatcher.BeginInvoke(activate);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A start that disconnected early; wait for the next one.
            }
        }
    }

    public void Dispose()
    {
        _shutdown.Cancel();
        if (IsPrimaryInstance)
            _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
