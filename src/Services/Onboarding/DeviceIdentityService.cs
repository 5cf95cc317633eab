using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace dalsaNo.Services.Onboarding;

/// <summary>
/// Persists and reuses the per-station identity
/// (<c>deviceId/machineName/osVersion/hardwareHash</c>) on disk so the same PC
/// keeps reporting the same identity to the cloud device registry across restarts.
/// </summary>
public sealed class DeviceIdentityService
{
    public const string StationType = "POS";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly string _path;

    public DeviceIdentityService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dalsaNo");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "device-identity.json");
    }

    public DeviceIdentity LoadOrCreate(string storeId)
    {
        var state = Load();
        // Unreadable state has an empty DeviceId; returning it stops a new id being minted and
        // written over a file that may still hold the real one.
        if (state.Unreadable)
        {
            // Corrupt identity file: return it as-is and do not overwrite the file.
            return state;
        }

        // The machine fields and hash are captured only when the id is minted, so they keep their
        // first values after a rename or OS upgrade.
        var isNew = string.IsNullOrWhiteSpace(state.DeviceId);
        if (isNew)
        {
            state.DeviceId = Guid.NewGuid().ToString("N");
            state.MachineName = Environment.MachineName;
            state.OsVersion = Environment.OSVersion.VersionString;
            state.HardwareHash = ComputeHardwareHash(state.MachineName, state.OsVersion);
        }
        var normalizedStore = (storeId ?? string.Empty).Trim();
        // Role data belongs to one store; moving the station to a different store wipes it.
        // Case-only differences keep it.
        if (!string.Equals(state.StoreId, normalizedStore, StringComparison.OrdinalIgnoreCase))
        {
            state.ThisStationIsMain = null;
            state.MainDeviceId = null;
            state.MainMachineName = null;
        }
        state.StoreId = normalizedStore;
        state.StationType = DeviceIdentityService.StationType;
        // Written on every call, even when nothing changed.
        Save(state);
        return state;
    }

    /// <summary>Station identity from disk without creating or rebinding one
    /// (no deviceId mint, no store rebind, nothing written).</summary>
    public DeviceIdentity Peek()
    {
        return Load();
    }

    public void SaveStationRole(string storeId, bool isMain, string? mainDeviceId, string? mainName)
    {
        var state = LoadOrCreate(storeId);
        if (state.Unreadable)
        {
            return;
        }
        state.ThisStationIsMain = isMain;
        state.MainDeviceId = string.IsNullOrWhiteSpace(mainDeviceId) ? null : mainDeviceId.Trim();
        // A main station never records a main name, since it is the main itself.
        state.MainMachineName = isMain || string.IsNullOrWhiteSpace(mainName) ? null : mainName.Trim();
        Save(state);
    }

    public void MarkJoinedStation(string storeId)
    {
        var state = LoadOrCreate(storeId);
        if (state.Unreadable)
        {
            return;
        }
        state.JoinedStation = true;
        // Joining always marks this station as not main, overriding any earlier role.
        state.ThisStationIsMain = false;
        Save(state);
    }

    public void ClearJoinedStation(string storeId)
    {
        var state = LoadOrCreate(storeId);
        if (!state.JoinedStation)
        {
            return;
        }
        state.JoinedStation = false;
        Save(state);
    }

    public void Persist(DeviceIdentity state) => Save(state);

    private DeviceIdentity Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new DeviceIdentity();
            }
            var raw = File.ReadAllText(_path);
            // Deserialize here uses default options, so property names must match case exactly,
            // while Save writes with the indented options.
            return JsonSerializer.Deserialize<DeviceIdentity>(raw) ?? new DeviceIdentity();
        }
        catch
        {
            return new DeviceIdentity { Unreadable = true };
        }
    }

    private void Save(DeviceIdentity state)
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(state, Json));
        }
        catch
        {
            // Identity persistence is best-effort; a transient file I/O failure must
            // never block registration.
        }
    }

    private static string ComputeHardwareHash(string machineName, string osVersion)
    {
        // The inputs are the same on identical machine builds, so this hash is not unique per PC;
        // it only changes when these inputs change.
        var raw = $"{machineName}|{osVersion}|{Environment.ProcessorCount}|{Environment.Is64BitOperatingSystem}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}

public sealed class DeviceIdentity
{
    public string DeviceId { get; set; } = string.Empty;

    public string MachineName { get; set; } = string.Empty;

    public string OsVersion { get; set; } = string.Empty;

    public string HardwareHash { get; set; } = string.Empty;

    /// <summary>The salon/store this station is bound to. Empty until login.</summary>
    public string StoreId { get; set; } = string.Empty;

    /// <summary>Station type; "POS" for POS clients.</summary>
    public string StationType { get; set; } = DeviceIdentityService.StationType;

    public bool CloudLicensed { get; set; }

    public bool JoinedStation { get; set; }

    /// <summary>Station role: true = main, false = joined, null = unknown.</summary>
    public bool? ThisStationIsMain { get; set; }

    /// <summary>Main-station deviceId.</summary>
    public string? MainDeviceId { get; set; }

    /// <summary>Main-station display name.</summary>
    public string? MainMachineName { get; set; }

    /// <summary>
    /// Runtime-only flag; never written to or read from the identity file.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Unreadable { get; set; }
}
