/*
 * Keeps a single subscription profile as indented JSON in a file under the user's local
 * application data folder, so the last known state survives restarts. Load and Save share a lock
 * held by each instance. That lock serializes them within one instance but not across instances or
 * processes.
 */
using System.IO;
using System.Text.Json;

namespace dalsaNo.Services.Subscription;

/// <summary>Persists the latest POS subscription snapshot on this PC.</summary>
public sealed class SubscriptionStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _filePath;
    private readonly object _gate = new();

    public SubscriptionStateStore()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dalsaNo");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "subscription-salon.json");
    }

    public SalonSubscriptionProfile Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return new SalonSubscriptionProfile();
                }

                var json = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new SalonSubscriptionProfile();
                }

                var loaded = JsonSerializer.Deserialize<SalonSubscriptionProfile>(json, JsonOptions);
                return loaded ?? new SalonSubscriptionProfile();
            }
            catch
            {
                // Any read or parse failure gives a default profile instead of an exception.
                return new SalonSubscriptionProfile();
            }
        }
    }

    public void Save(SalonSubscriptionProfile profile)
    {
        if (profile is null)
        {
            return;
        }

        lock (_gate)
        {
            var json = JsonSerializer.Serialize(profile, JsonOptions);
            // The whole file is overwritten. Unlike Load, I/O errors here reach the caller.
            File.WriteAllText(_filePath, json);
        }
    }
}
