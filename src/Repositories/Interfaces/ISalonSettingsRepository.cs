using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

/// <summary>
/// Access to the single settings row.
/// </summary>
public interface ISalonSettingsRepository
{
    /// <summary>
    /// Synchronous and non-blocking. When it returns false, the caller falls back to GetAsync.
    /// </summary>
    bool TryPeek(out SalonSettings settings);
    /// <summary>
    /// Async load of the settings row.
    /// </summary>
    Task<SalonSettings> GetAsync();
    /// <summary>
    /// The general save path. Unlike the methods below, it is not marked local-only or free of a
    /// ChargeTax reseed.
    /// </summary>
    Task UpdateAsync(SalonSettings settings);

    /// <summary>
    /// Store-copy master updated_at pass - our own local row only,
    /// so the per-write-ack publish doesn't bump the stamp (that's what
    /// makes every joiner re-pull every time). No ChargeTax reseed.
    /// </summary>
    Task UpdateKeepingPeerStampAsync(SalonSettings settings);

    /// <summary>
    /// The one ledger-rule choice we trust the register to carry at boot:
    /// isolated, non-draining read in its own context, not the shared
    /// tracked row (that aliased the field with a half-mutated Settings
    /// page and let a boot flusher stamp the wrong rule).
    /// </summary>
    Task SaveChargeTaxAsync(bool chargeTax);

    /// <summary>Store-copy master local-only latch: joiner pulled once, now waits for a Wi-Fi peer. No ChargeTax reseed.</summary>
    Task MarkAwaitingPeerProfileAsync();

    /// <summary>
    /// Mini-shelf stamp: records that this PC shows the managed shelf under
    /// the given UTC shelf time. Local-only, same contract as
    /// MarkAwaitingPeerProfileAsync (peer dedup 3-way: raw ??, master stamp,
    /// this).
    /// </summary>
    Task MarkShelfLoadedAsync(DateTime utc);
}
