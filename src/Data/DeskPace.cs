namespace dalsaNo.Data;

/// <summary>
/// Cooperative pacing for the desk database: a count of live background holds, and a wait
/// that defers while any hold exists.
/// </summary>
internal static class DeskPace
{
    private static int _holds;

    public static void Hold()
    {
        System.Threading.Interlocked.Increment(ref _holds);
    }

    public static void Release()
    {
        // Release never drives the count below zero, though the read and decrement are separate
        // steps.
        if (System.Threading.Volatile.Read(ref _holds) > 0)
        {
            System.Threading.Interlocked.Decrement(ref _holds);
        }
    }

    public static async System.Threading.Tasks.Task WaitTurnAsync(System.Threading.CancellationToken cancellationToken)
    {
        // Waits in 40 ms steps until no holds remain; cancellation raises
        // OperationCanceledException.
        while (System.Threading.Volatile.Read(ref _holds) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await System.Threading.Tasks.Task.Delay(40, cancellationToken).ConfigureAwait(false);
        }
    }
}
