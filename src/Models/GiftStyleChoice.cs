namespace dalsaNo.Models;

/// <summary>A certificate visual theme shown in the designer's style picker, with its selection state for just that card.</summary>
public sealed class GiftStyleChoice
{
    public string Key { get; init; } = "Classic";
    public string Label { get; init; } = "Classic";
    /// <summary>
    /// Init-only, so changing the selection means building a new choice.
    /// </summary>
    public bool IsSelected { get; init; }
}
