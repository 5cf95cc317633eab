/*
 * Runs the shelf-photo download in the background and reports its progress through a sticky toast.
 * Two interlocked flags coordinate the work. _running allows only one RunAsync loop at a time, and
 * _runAgain records that another request arrived, so the loop makes another pass instead of
 * starting a second worker. Each pass hands the downloading to the catalog service and turns its
 * progress reports into toast text, throttled and sent to the UI dispatcher. ResumeIfNeeded starts
 * a run only when some missing-image product is not paused and has an image URL or a usable
 * barcode or SKU.
 */
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Singleton so the background shelf scan keeps going when staff change
/// screens. Toast is the only progress surface — reopening a view replays
/// the latest line if a scan is still in flight.
/// </summary>
public sealed class ShelfPhotoDownloadHost : IShelfPhotoDownloadHost
{
    private readonly IProductCatalogIoService _catalog;
    private readonly IProductRepository _products;
    private readonly ShelfPhotoAttemptStore _attempts;
    private readonly IAppToastService _toast;
    /// <summary>
    /// Both flags hold 0 or 1 and are changed only through Interlocked.
    /// </summary>
    private int _running;
    private int _runAgain;

    public ShelfPhotoDownloadHost(
        IProductCatalogIoService catalog,
        IProductRepository products,
        ShelfPhotoAttemptStore attempts,
        IAppToastService toast)
    {
        _catalog = catalog;
        _products = products;
        _attempts = attempts;
        _toast = toast;
    }

    public void ResumeIfNeeded()
    {
        // Fire-and-forget: any failure inside ResumeAsync is swallowed there.
        _ = ResumeAsync();
    }

    public void Start(bool resetAttempts = false)
    {
        if (resetAttempts)
            _attempts.ClearAll();

        // The request flag is raised before the running check. A call made while a pass is in
        // flight is therefore caught by the loop's while test or by the finally block, even though
        // this call returns early.
        Interlocked.Exchange(ref _runAgain, 1);
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return;

        _toast.ShowSticky("Photos: starting download…");
        // Task.Run keeps the whole loop off the caller's thread.
        _ = Task.Run(RunAsync);
    }

    private async Task ResumeAsync()
    {
        try
        {
            if (await CountEligibleAsync().ConfigureAwait(false) > 0)
                Start(false);
        }
        catch
        {
        }
    }

    private async Task<int> CountEligibleAsync()
    {
        // A product is counted when it is not paused and has an image URL, or a barcode or SKU
        // that HasCatalogKey accepts.
        var need = await _products.ListMissingImagesAsync().ConfigureAwait(false);
        var eligible = 0;
        foreach (var n in need)
        {
            if (_attempts.IsPaused(n.Id))
                continue;
            if (!string.IsNullOrWhiteSpace(n.ImageUrl) || HasCatalogKey(n.Barcode) || HasCatalogKey(n.Sku))
                eligible++;
        }

        return eligible;
    }

    private static bool HasCatalogKey(string value)
    {
        // Only letters and digits are kept, up to 24 of them, and at least four are required.
        // "12-3" reduces to "123" and fails, while "AB-12" reduces to "AB12" and passes.
        var key = new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Take(24).ToArray());
        return key.Length >= 4;
    }

    private async Task RunAsync()
    {
        // The dispatcher is captured once. It is null when no WPF Application exists, and
        // PublishText then calls the toast directly.
        var dispatcher = Application.Current?.Dispatcher;
        var latest = new ShelfImageProgress(0, 0, 0, 0);
        try
        {
            do
            {
                // The flag is cleared before each pass, so any requests made during the pass cause
                // exactly one more pass.
                Interlocked.Exchange(ref _runAgain, 0);
                latest = await DownloadOnceAsync(dispatcher).ConfigureAwait(false);
            }
            while (Interlocked.Exchange(ref _runAgain, 0) == 1);

            // Nothing to do — drop the toast without a lingering "0 saved" echo.
            if (latest.Total == 0 && latest.Saved == 0 && latest.Paused == 0)
            {
                _toast.ClearSticky();
                return;
            }

            Publish(latest, done: true, dispatcher);
            // The summary stays visible for six seconds before the toast is cleared.
            await Task.Delay(6000).ConfigureAwait(false);
            _toast.ClearSticky();
        }
        catch (OperationCanceledException)
        {
            _toast.ClearSticky();
        }
        catch (Exception ex)
        {
            // After progress has been seen, the failure shows the counts under a "stopped"
            // heading. Otherwise it shows the exception message.
            var msg = latest.Total > 0 ? FinishText(latest, stopped: true) : "Photos stopped. " + ex.Message;
            PublishText(msg, dispatcher);
            await Task.Delay(6000).ConfigureAwait(false);
            _toast.ClearSticky();
        }
        finally
        {
            // _running is released first. A request that arrived after the loop's last check then
            // restarts the loop through Start, whose CompareExchange now succeeds.
            Interlocked.Exchange(ref _running, 0);
            if (Interlocked.Exchange(ref _runAgain, 0) == 1)
                Start(false);
        }
    }

    private async Task<ShelfImageProgress> DownloadOnceAsync(Dispatcher dispatcher)
    {
        var latest = new ShelfImageProgress(0, 0, 0, 0);
        long lastUi = 0;
        var progress = new Progress<ShelfImageProgress>(update =>
        {
            latest = update;
            // A report arriving within 400 ms of the last shown one is dropped unless saved,
            // failed and paused together reach the total. With a total of 10, a report of 4 done
            // at 200 ms is skipped, but 10 done is always shown.
            var now = Environment.TickCount64;
            // Skip ultra-fast ticks (cache/local paths have no HTTP delay).
            if (now - lastUi < 400 && update.Saved + update.Failed + update.Paused < update.Total)
                return;
            lastUi = now;
            Publish(update, done: false, dispatcher);
        });

        var saved = await _catalog.FillMissingShelfImagesAsync(progress).ConfigureAwait(false);
        // When no progress report carried a saved count, the service's returned total is used
        // instead, so the summary does not read "0 saved" after photos were saved.
        if (latest.Saved == 0 && saved > 0)
            latest = latest with { Saved = saved };
        return latest;
    }

    private void Publish(ShelfImageProgress update, bool done, Dispatcher dispatcher)
    {
        var toast = done
            ? FinishText(update, stopped: false)
            : ProgressText(update);
        PublishText(toast, dispatcher);
    }

    private static string ProgressText(ShelfImageProgress update)
    {
        // The paused segment appears only when at least one product is paused.
        if (update.Paused > 0)
            return $"Photos: {update.Saved:N0} saved · {update.Failed:N0} could not download · {update.Paused:N0} paused after 3 tries";
        return $"Photos: {update.Saved:N0} saved · {update.Failed:N0} could not download";
    }

    private static string FinishText(ShelfImageProgress update, bool stopped)
    {
        var head = stopped ? "Photos stopped." : "Photos finished.";
        if (update.Paused > 0)
            return $"{head} {update.Saved:N0} saved · {update.Failed:N0} could not download · {update.Paused:N0} paused after 3 tries.";
        return $"{head} {update.Saved:N0} saved · {update.Failed:N0} could not download.";
    }

    private void PublishText(string toast, Dispatcher dispatcher)
    {
        // The toast is shown inline when there is no dispatcher or when already on the UI thread.
        // Otherwise BeginInvoke queues it without waiting.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            _toast.ShowSticky(toast);
            return;
        }

        dispatcher.BeginInvoke(() => _toast.ShowSticky(toast));
    }
}
