/*
 * Holds a named mutex so that a second copy of the program can detect the first.
 */
using System.Threading;

namespace dalsaNo;

internal static class SingleInstanceGuard
{
    private static Mutex? _mutex;

    /// <summary>Returns false when another copy is already running.</summary>
    public static bool TryTake(string name)
    {
        // The field keeps the owned mutex referenced for the life of the process.
        _mutex = new Mutex(true, @"Local\" + name, out var created);
        if (created)
            return true;

        _mutex.Dispose();
        _mutex = null;
        return false;
    }
}
