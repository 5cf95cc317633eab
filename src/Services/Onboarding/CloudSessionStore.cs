/*
 * Keeps one login token in memory and mirrors it to a JSON file under the user's local application
 * data folder. The file is read once in the constructor; after that, reads come from memory and
 * each save rewrites the whole file, with one lock guarding both.
 */
using System.Text.Json;

namespace dalsaNo.Services.Onboarding;

/// <summary>Persists the auth token returned at cloud login so later web handoffs
/// can reuse it.</summary>
public sealed class CloudSessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Loaded once; a missing, unreadable or null-deserialising file gives a fresh state with an
    /// empty token.
    /// </summary>
    private SessionState _state;

    public CloudSessionStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dalsaNo");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "cloud-session.json");
        _state = Load();
    }

    public string? AuthToken
    {
        get
        {
            lock (_gate)
            {
                // A blank stored token is reported as null, so a never-saved token and a new file
                // look the same to callers.
                return string.IsNullOrWhiteSpace(_state.AuthToken) ? null : _state.AuthToken;
            }
        }
    }

    public void SaveAuthToken(string token)
    {
        // A blank argument is ignored rather than clearing the saved token, so the previous token
        // stays in place.
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }
        lock (_gate)
        {
            _state.AuthToken = token.Trim();
            _state.UpdatedUtc = DateTime.UtcNow;
            try
            {
                File.WriteAllText(_path, JsonSerializer.Serialize(_state, JsonOptions));
            }
            catch
            {
                // Session persistence is best-effort.
            }
        }
    }

    private SessionState Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new SessionState();
            }
            return JsonSerializer.Deserialize<SessionState>(File.ReadAllText(_path), JsonOptions) ?? new SessionState();
        }
        catch
        {
            return new SessionState();
        }
    }

    private sealed class SessionState
    {
        public string AuthToken { get; set; } = string.Empty;

        public DateTime? UpdatedUtc { get; set; }
    }
}
