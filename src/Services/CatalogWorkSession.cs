using System.Windows;
using dalsaNo.Helpers;

namespace dalsaNo.Services;

/// <summary>
/// The one long catalogue load (download, import, shelf load) running on this register. The
/// inventory and setup screens begin and end it, the busy bar's Stop asks it to stop, and the
/// main window asks it before the app closes. Shared as a singleton.
/// </summary>
public sealed class CatalogWorkSession
{
    private readonly object _gate = new();
    private CancellationTokenSource _cts = new();

    /// <summary>True between Begin and End.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>The user tapped Stop during this load.</summary>
    public bool StopRequested { get; private set; }

    /// <summary>The user chose to close the app during a load; the load stops without messages.</summary>
    public bool QuitConfirmed { get; private set; }

    /// <summary>Cancelled by Stop or by a confirmed quit.</summary>
    public CancellationToken Token
    {
        get
        {
            lock (_gate)
                return _cts.Token;
        }
    }

    /// <summary>
    /// Starts a load. A second Begin inside the same load (download, then import) keeps its token
    /// and its stop request.
    /// </summary>
    public void Begin()
    {
        lock (_gate)
        {
            if (IsRunning)
                return;
            if (_cts.IsCancellationRequested && !QuitConfirmed)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
            }
            StopRequested = false;
            IsRunning = true;
        }
    }

    public void End()
    {
        lock (_gate)
            IsRunning = false;
    }

    /// <returns>False when no load runs or a stop is already pending.</returns>
    public bool RequestStop()
    {
        lock (_gate)
        {
            if (!IsRunning || StopRequested)
                return false;
            StopRequested = true;
            _cts.Cancel();
            return true;
        }
    }

    /// <summary>
    /// Asked when the main window closes. With no load running the answer is yes at once;
    /// otherwise the user chooses, and quitting stops the load (rows already written stay).
    /// </summary>
    public bool ConfirmLeave()
    {
        if (!IsRunning)
            return true;
        var answer = MessageBox.Show(
            "A catalog load is still running. Quit anyway? Products already written stay saved, and the next load can continue.",
            "Catalog load running",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
            return false;
        lock (_gate)
        {
            QuitConfirmed = true;
            _cts.Cancel();
        }
        return true;
    }
}

/// <summary>
/// A downloaded catalogue file kept on this register so a stopped load can continue from it.
/// </summary>
public static class CatalogResume
{
    public static string Path => System.IO.Path.Combine(PosPaths.Root, "catalog-resume.csv");

    public static bool Exists => File.Exists(Path);

    /// <summary>Copies the downloaded file to the resume place (the download itself may be deleted).</summary>
    public static void Keep(string downloadedPath)
    {
        Directory.CreateDirectory(PosPaths.Root);
        if (!string.Equals(System.IO.Path.GetFullPath(downloadedPath), System.IO.Path.GetFullPath(Path), StringComparison.OrdinalIgnoreCase))
            File.Copy(downloadedPath, Path, overwrite: true);
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(Path))
                File.Delete(Path);
        }
        catch
        {
            // A locked file is cleared on the next successful load.
        }
    }
}
