using System.IO;
using System.IO.Pipes;

namespace IndexWindows;

/// <summary>
/// Keeps one running instance per user: the first holds a named mutex for its whole life and
/// listens on a named pipe, and a later launch hands its argument over that pipe.
/// </summary>
internal sealed class SingleInstanceCoordinator : IDisposable
{
    private static readonly string Name = "Index.Windows." + Environment.UserName;
    private readonly Mutex mutex;
    private readonly CancellationTokenSource listening = new();

    public SingleInstanceCoordinator()
    {
        mutex = new Mutex(true, @"Local\" + Name, out var createdNew);
        IsPrimary = createdNew;
    }

    public bool IsPrimary { get; }

    /// <summary>
    /// Throws TimeoutException when no primary instance answers, or IOException when the pipe breaks.
    /// </summary>
    public async Task ForwardAsync(string argument)
    {
        await using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(3000);
        await using var writer = new StreamWriter(pipe);
        await writer.WriteAsync(argument);
    }

    /// <summary>
    /// Accepts one connection after another and calls back with each argument until disposed.
    /// </summary>
    public void StartListening(Action<string> callback) => _ = ListenAsync(callback, listening.Token);

    private async Task ListenAsync(Action<string> callback, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(cancellationToken);
                using var reader = new StreamReader(pipe);
                var argument = await reader.ReadToEndAsync(cancellationToken);
                if (argument.Length > 0) callback(argument);
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { }
        }
    }

    public void Dispose()
    {
        listening.Cancel();
        if (IsPrimary) mutex.ReleaseMutex();
        mutex.Dispose();
        listening.Dispose();
    }
}
