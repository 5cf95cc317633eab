namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Text starts empty, FromAi false and Error null until a caller sets them.
/// </summary>
public sealed class ProductAiCopyResult
{
    public string Text { get; set; } = string.Empty;
    public bool FromAi { get; set; }
    public string? Error { get; set; }
}
