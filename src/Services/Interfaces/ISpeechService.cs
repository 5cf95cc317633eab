/*
 * Speech output and input: speak async, listen for a given phrase list with matches raised as
 * SpeechRecognized, and dispose.
 */
namespace dalsaNo.Services.Interfaces;

public interface ISpeechService : IDisposable
{
    bool IsSpeaking { get; }
    bool IsListening { get; }

    event EventHandler<string>? SpeechRecognized;

    Task SpeakAsync(string text, CancellationToken cancellationToken = default);
    void StartListening(IEnumerable<string> phrases);
    void StopListening();
    void StopAll();
}
