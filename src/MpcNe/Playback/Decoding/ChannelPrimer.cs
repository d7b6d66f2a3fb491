/*
 * Waits up to 15 seconds for the channel to have an item to read, then logs one line saying
 * whether data arrived, the channel completed empty, the wait timed out or the producer faulted,
 * with the elapsed milliseconds.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

internal static class ChannelPrimer
{
    public static async Task WaitAsync<T>(ChannelReader<T> reader, CancellationToken cancellationToken)
    {
        const int DiagSourcePrimeTimeoutMs = 15000;
        var sw = Stopwatch.StartNew();
        // The linked source adds the timeout without cancelling the caller's token.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(DiagSourcePrimeTimeoutMs);
        string outcome;
        try
        {
            var hasData = await reader.WaitToReadAsync(bounded.Token).ConfigureAwait(false);
            outcome = hasData ? "ready" : "completed without data";
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The caller's own cancellation is not caught here, so it propagates and nothing is
            // logged.
            outcome = $"timed out ({DiagSourcePrimeTimeoutMs}ms)";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A writer that completed with an exception makes the wait throw; it is logged, not
            // rethrown.
            outcome = "producer faulted (" + ex.GetType().Name + ")";
        }

        AsioDiagnosticLog.Line($"[DiagSourcePrime] {outcome} after {sw.ElapsedMilliseconds}ms");
    }
}
