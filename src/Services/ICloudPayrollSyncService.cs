namespace dalsaNo.Services;

/// <summary>
/// Publishes the salon labor ledger to store_payroll_blob so the other shop
/// computer pulls identical times + rules. Captured per commit (each PIN)
/// the same way the register flushes its balance, with one manual retry and
/// slow retry so an offline shop still catches the flush. LAN-transport
/// neutral: the publish is one PUT either way.
/// </summary>
public interface ICloudPayrollSyncService
{
    /// <summary>
    /// Starts the background publish and retry loop.
    /// </summary>
    void Start();
    /// <summary>
    /// Stops that loop. Use PushNowAsync for a one-off publish.
    /// </summary>
    void Stop();

    /// <summary>Manual one-shot push (Owner Save path / SOP).</summary>
    Task<(bool ok, string message)> PushNowAsync(CancellationToken cancellationToken = default);
}
