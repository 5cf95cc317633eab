using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Speech stub; speaking and listening are off.
/// </summary>
public sealed class SpeechService : ISpeechService, IDisposable
{
    public bool IsSpeaking => false;

    public bool IsListening => false;

    /// <summary>
    /// Never raised, since listening never starts.
    /// </summary>
    public event EventHandler<string>? SpeechRecognized;

    /// <summary>
    /// Finishes at once without speaking, so callers awaiting speech never wait.
    /// </summary>
    public Task SpeakAsync(string text, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public void StartListening(IEnumerable<string>? phrases)
    {
        // Intentionally off — no phone-mic recognition.
    }

    public void StopListening()
    {
    }

    public void StopAll()
    {
    }

    public void Dispose()
    {
    }
}
