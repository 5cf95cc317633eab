namespace dalsaNo.Helpers;

/// <summary>What a search or scan box asks the shelf for.</summary>
public static class ShelfQuery
{
    private static readonly char[] Wildcards = { '*', '%', '?' };

    /// <summary>
    /// The box text without surrounding blanks, scanner control characters or wildcards, inner
    /// runs of blanks made one space; empty when nothing is left.
    /// </summary>
    public static string ForShelf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var clean = new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim().Trim(Wildcards).Trim();
        return string.Join(' ', clean.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
