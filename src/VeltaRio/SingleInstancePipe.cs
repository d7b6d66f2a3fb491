using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

using MpcNe.Playback.Output;

namespace VeltaRio;

/// <summary>
/// The signal channel from a later launch to the first instance: a named pipe that a connection
/// of one byte knocks on.
/// </summary>
internal static class SingleInstancePipe
{
    /// <summary>How long a later launch tries to reach the first instance's pipe.</summary>
    private const int SignalConnectTimeoutMs = 500;

    /// <summary>
    /// Pipe names are machine-wide, so the user and session go in the name, matching the
    /// session-local mutex: one first instance per user session.
    /// </summary>
    private static readonly string PipeName =
        $"VeltaRio.SingleInstance.{Environment.UserName}.{Process.GetCurrentProcess().SessionId}";

    /// <summary>
    /// Listens on a background task; each connection calls <paramref name="onSignal"/> on that
    /// task. The loop ends when <paramref name="cancellationToken"/> is cancelled.
    /// </summary>
    public static void StartServer(Action onSignal, CancellationToken cancellationToken)
    {
        // The first listener opens here rather than on the task, so the pipe answers as soon as
        // this returns, however late the thread pool runs the loop.
        NamedPipeServerStream? server = TryCreateServer();
        _ = Task.Run(async () =>
        {
            while (server is not null)
            {
                try
                {
                    await server.WaitForConnectionAsync(cancellationToken);
                    // Reading the byte lets the client's write finish before this end closes.
                    await server.ReadExactlyAsync(new byte[1], cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    await server.DisposeAsync();
                    return;
                }
                catch (IOException)
                {
                    // The client left early; it still knocked.
                }

                // The next listener opens before this one closes, so a knock that comes in
                // between waits in it instead of being dropped with this one.
                NamedPipeServerStream? next = TryCreateServer();
                await server.DisposeAsync();
                server = next;
                onSignal();
            }
        }, CancellationToken.None);
    }

    /// <summary>True when a running first instance took the signal; false when none answers.</summary>
    public static bool TrySignal()
    {
        try
        {
            using NamedPipeClientStream client = new(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(SignalConnectTimeoutMs);
            client.WriteByte(1);
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static NamedPipeServerStream? TryCreateServer()
    {
        try
        {
            return new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        }
        catch (IOException ex)
        {
            // No listener then: a later launch finds no answer and waits for the mutex instead.
            AsioDiagnosticLog.Line($"[MiCo-Instance] pipe server not started: {ex.Message}");
            return null;
        }
    }
}
