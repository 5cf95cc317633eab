/*
 * Keeps a per-store set of device ids in memory, backed by a JSON list in the local application
 * data folder. UseStore switches the active store and loads that store's file, and Remember
 * switches to the given store, adds an id and rewrites the file only when the id is new. All
 * access to the set happens under _lock.
 */
using System.Text.Json;

namespace dalsaNo.Services.StationSync;

/// <summary>按门店记住收银台座位 id，保存在本机文件中。</summary>
internal sealed class StationSeatMemory
{
    private readonly object _lock = new();
    /// <summary>
    /// Empty means no store is loaded; Remember writes nothing in that state.
    /// </summary>
    private string _storeId = string.Empty;
    private readonly HashSet<string> _ids = new(StringComparer.OrdinalIgnoreCase);

    public int Count
    {
        get
        {
            lock (_lock)
                return _ids.Count;
        }
    }

    public void UseStore(string? storeId)
    {
        var key = (storeId ?? string.Empty).Trim();
        lock (_lock)
        {
            // The same store, ignoring case, keeps the current set without reading the file again.
            if (string.Equals(_storeId, key, StringComparison.OrdinalIgnoreCase))
                return;
            _storeId = key;
            _ids.Clear();
            if (key.Length == 0)
                return;
            foreach (var id in Read(key))
                _ids.Add(id);
        }
    }

    public void Remember(string? storeId, string? deviceId)
    {
        var id = (deviceId ?? string.Empty).Trim();
        if (id.Length == 0)
            return;
        UseStore(storeId);
        lock (_lock)
        {
            if (_storeId.Length == 0 || !_ids.Add(id))
                return;
            Write(_storeId, _ids);
        }
    }

    private static string PathFor(string storeId)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dalsaNo");
        Directory.CreateDirectory(folder);
        // Only letters, digits, '-' and '_' survive; if none do, "store" is used, so such stores
        // share one file.
        var safe = new string(storeId.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        if (safe.Length == 0)
            safe = "store";
        return Path.Combine(folder, $"station-seats-{safe}.json");
    }

    private static List<string> Read(string storeId)
    {
        try
        {
            var path = PathFor(storeId);
            if (!File.Exists(path))
                return [];
            // A missing, unreadable or malformed file yields an empty list; write errors are
            // ignored.
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static void Write(string storeId, IEnumerable<string> ids)
    {
        try
        {
            File.WriteAllText(PathFor(storeId), JsonSerializer.Serialize(ids.ToList()));
        }
        catch
        {
        }
    }
}
