namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Paused defaults to 0, so callers that track only saved and failed can omit it.
/// </summary>
public readonly record struct ShelfImageProgress(int Saved, int Failed, int Total, int Paused = 0);

public sealed class ShelfSeedResult
{
    public bool Ok { get; set; }
    public int Added { get; set; }
    public int Skipped { get; set; }
    public string Message { get; set; } = string.Empty;
}
