/*
 * Keeps a per-product count of failed shelf-photo attempts, capped at MaxAttempts, in memory and
 * mirrored to a JSON file under PosPaths.Root. Every read and write takes the same lock. Each
 * mutator rewrites the whole file, but only when the dictionary actually changed. The file is read
 * once, in the constructor. A product whose count has reached the cap is reported as paused until
 * a success entry or ClearAll removes it.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using dalsaNo.Helpers;

namespace dalsaNo.Services;

/// <summary>
/// Local failure counts for background shelf photos. After
/// <see cref="MaxAttempts"/> misses a product is skipped until the cap is
/// raised (Reset photos) — the scan keeps going meanwhile.
/// </summary>
public sealed class ShelfPhotoAttemptStore
{
    public const int MaxAttempts = 3;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Keys are product ids above zero and values run from 1 to MaxAttempts. An absent id means
    /// zero failures.
    /// </summary>
    private Dictionary<int, int> _attempts = new();

    public ShelfPhotoAttemptStore()
    {
        Directory.CreateDirectory(PosPaths.Root);
        // JSON object keys must be strings, so ids are written as invariant-culture text and
        // parsed back in Load.
        _path = Path.Combine(PosPaths.Root, "shelf-photo-attempts.json");
        Load();
    }

    public bool IsPaused(int productId)
    {
        lock (_gate)
            return _attempts.TryGetValue(productId, out var count) && count >= MaxAttempts;
    }

    public int GetAttempts(int productId)
    {
        lock (_gate)
            return _attempts.TryGetValue(productId, out var count) ? count : 0;
    }

    public void RecordFailure(int productId)
    {
        if (productId <= 0)
            return;
        lock (_gate)
        {
            _attempts.TryGetValue(productId, out var count);
            // The count stops at the cap. A count of 2 becomes 3 and is saved, while a count of 3
            // stays 3 and returns without touching the file.
            var next = Math.Min(MaxAttempts, count + 1);
            if (next == count)
                return;
            _attempts[productId] = next;
            SaveUnlocked();
        }
    }

    /// <summary>
    /// The batch form writes the file once for the whole set. An id listed twice is counted twice,
    /// and the cap check runs on each pass.
    /// </summary>
    public void RecordFailures(IEnumerable<int> productIds)
    {
        var changed = false;
        lock (_gate)
        {
            foreach (var id in productIds)
            {
                if (id <= 0)
                    continue;
                _attempts.TryGetValue(id, out var count);
                if (count >= MaxAttempts)
                    continue;
                _attempts[id] = count + 1;
                changed = true;
            }

            if (changed)
                SaveUnlocked();
        }
    }

    public void ClearSuccess(int productId)
    {
        if (productId <= 0)
            return;
        lock (_gate)
        {
            // Remove resets the product to zero failures, and an id that was never recorded causes
            // no write.
            if (!_attempts.Remove(productId))
                return;
            SaveUnlocked();
        }
    }

    public void ClearSuccess(IEnumerable<int> productIds)
    {
        var changed = false;
        lock (_gate)
        {
            foreach (var id in productIds)
            {
                if (id > 0 && _attempts.Remove(id))
                    changed = true;
            }

            if (changed)
                SaveUnlocked();
        }
    }

    public void ClearAll()
    {
        lock (_gate)
        {
            // An already-empty store skips the file write.
            if (_attempts.Count == 0)
                return;
            _attempts.Clear();
            SaveUnlocked();
        }
    }

    /// <summary>
    /// Ids that were never stored count as not paused. Duplicate ids in the input are counted each
    /// time they appear.
    /// </summary>
    public int CountPaused(IEnumerable<int> productIds)
    {
        lock (_gate)
        {
            var n = 0;
            foreach (var id in productIds)
            {
                if (_attempts.TryGetValue(id, out var count) && count >= MaxAttempts)
                    n++;
            }

            return n;
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
                return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(_path), Json);
            if (loaded is null)
                return;
            var parsed = new Dictionary<int, int>();
            foreach (var pair in loaded)
            {
                // Bad entries are dropped and large counts are trimmed, so
                // {"12":5,"x":1,"-3":2,"7":0} loads as {12:3}.
                if (!int.TryParse(pair.Key, out var id) || id <= 0 || pair.Value <= 0)
                    continue;
                parsed[id] = Math.Min(MaxAttempts, pair.Value);
            }

            lock (_gate)
                _attempts = parsed;
        }
        catch
        {
            // Corrupt or unreadable file — start fresh.
            lock (_gate)
                _attempts = new Dictionary<int, int>();
        }
    }

    /// <summary>
    /// Callers must already hold _gate, because this method reads _attempts without locking. A
    /// failed write leaves the in-memory counts unchanged.
    /// </summary>
    private void SaveUnlocked()
    {
        try
        {
            var payload = _attempts.ToDictionary(
                pair => pair.Key.ToString(CultureInfo.InvariantCulture),
                pair => pair.Value);
            File.WriteAllText(_path, JsonSerializer.Serialize(payload, Json));
        }
        catch
        {
            // Ignore persist failures — in-memory skip still works this session.
        }
    }
}
