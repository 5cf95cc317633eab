/*
 * Holds one storefront row's editor state: a list of search results and a list of picks capped at
 * MaxPicks, kept in step by matching keys without regard to case. Search, suggest and auto-pick
 * are delegated to the functions passed to the constructor, which receive the editor itself so
 * they can call ReplacePicks or ShowResults on it. The Add and Remove commands check the cap, skip
 * duplicate keys and flip IsPicked on matching results. Lowering MaxPicks trims picks from the
 * end.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace dalsaNo.ViewModels;

/// <summary>
/// One searchable choice: brand, product, or category.
/// </summary>
public partial class StorefrontPickChoice : ObservableObject
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// Set by the editor whenever results are shown, added or removed, so it mirrors whether a pick
    /// with the same key exists.
    /// </summary>
    [ObservableProperty]
    private bool isPicked;
}

/// <summary>
/// The same editor used for every storefront row: search or suggest, then pick up to the row's limit.
/// </summary>
public partial class StorefrontShelfEditor : ObservableObject
{
    private readonly Func<StorefrontShelfEditor, Task> _search;
    private readonly Func<StorefrontShelfEditor, Task> _suggest;
    private readonly Func<StorefrontShelfEditor, Task> _autoPick;

    public ObservableCollection<StorefrontPickChoice> Results { get; } = new();
    public ObservableCollection<StorefrontPickChoice> Picks { get; } = new();

    [ObservableProperty]
    private bool autoFill = true;

    [ObservableProperty]
    private bool autoPick;

    [ObservableProperty]
    private string query = string.Empty;

    [ObservableProperty]
    private string status = string.Empty;

    [ObservableProperty]
    private string pickedWeek = null!;

    public StorefrontShelfEditor(
        string title,
        string autoLabel,
        string searchPrompt,
        string hint,
        bool picksCategories,
        int pickLimit,
        Func<StorefrontShelfEditor, Task> search,
        Func<StorefrontShelfEditor, Task> suggest,
        Func<StorefrontShelfEditor, Task> autoPick)
    {
        Title = title;
        AutoLabel = autoLabel;
        SearchPrompt = searchPrompt;
        Hint = hint;
        PicksCategories = picksCategories;
        MaxPicks = pickLimit;
        _search = search;
        _suggest = suggest;
        _autoPick = autoPick;
        // CountLabel reads Picks.Count, so every add, remove or clear of Picks has to raise it;
        // the attribute on maxPicks only covers limit changes.
        Picks.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CountLabel));
    }

    public string Title { get; }
    public string AutoLabel { get; }
    public string SearchPrompt { get; }
    public string Hint { get; }
    public bool PicksCategories { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountLabel))]
    private int maxPicks;

    partial void OnMaxPicksChanged(int value)
    {
        // Trims from the end, so the newest picks go first; with five picks and a new limit of 3,
        // the fourth and fifth are removed and their results unticked. The Picks.Count > 0 check
        // stops the loop when the limit is negative.
        var dropped = false;
        while (Picks.Count > value && Picks.Count > 0)
        {
            var last = Picks[^1];
            Picks.RemoveAt(Picks.Count - 1);
            MarkResult(last.Key, false);
            dropped = true;
        }
        if (dropped)
            Status = PicksCategories
                ? $"Trending keeps 3 categories. Extra picks were removed."
                : $"This row shows {value}. Extra picks were removed.";
        OnPropertyChanged(nameof(CountLabel));
    }

    public string CountLabel => PicksCategories
        ? $"{Picks.Count} of {MaxPicks} categories"
        : $"{Picks.Count} of {MaxPicks} selected";

    public string AutoPickNote => AutoPick
        ? "On. A new mix from different brands is chosen every week."
        : "Off. Search or Suggest to choose this row.";

    partial void OnAutoPickChanged(bool value) => OnPropertyChanged(nameof(AutoPickNote));

    /// <summary>Replace what is on the row with the given rows, up to the limit.</summary>
    public void ReplacePicks(IEnumerable<StorefrontPickChoice> rows)
    {
        // Rows past MaxPicks are dropped, and a key repeated in any case is kept only once, first
        // one wins; the given row objects are added as they are, not copied.
        Picks.Clear();
        foreach (var row in rows)
        {
            if (Picks.Count >= MaxPicks)
                break;
            if (!Picks.Any(pick => string.Equals(pick.Key, row.Key, StringComparison.OrdinalIgnoreCase)))
                Picks.Add(row);
        }

        Results.Clear();
        Status = string.Empty;
        Query = string.Empty;
    }

    /// <summary>Show matches to tap and add.</summary>
    public void ShowResults(IEnumerable<StorefrontPickChoice> rows, string status)
    {
        Results.Clear();
        foreach (var row in rows)
        {
            // Recomputed from Picks for every incoming row, so a reused choice object never keeps
            // a stale tick.
            row.IsPicked = Picks.Any(pick => string.Equals(pick.Key, row.Key, StringComparison.OrdinalIgnoreCase));
            Results.Add(row);
        }

        Status = status;
    }

    /// <summary>
    /// Keys come back in pick order.
    /// </summary>
    public IReadOnlyList<string> Keys() => Picks.Select(pick => pick.Key).ToList();

    [RelayCommand]
    private Task SearchAsync() => _search(this);

    [RelayCommand]
    private Task SuggestAsync() => _suggest(this);

    [RelayCommand]
    private Task ToggleAutoPick()
    {
        // The flag flips before the delegate runs, so the callback sees the new value.
        AutoPick = !AutoPick;
        return _autoPick(this);
    }

    [RelayCommand]
    private void Add(StorefrontPickChoice? row)
    {
        // Rows with a blank key are ignored.
        if (row is null || string.IsNullOrWhiteSpace(row.Key))
            return;
        if (Picks.Any(pick => string.Equals(pick.Key, row.Key, StringComparison.OrdinalIgnoreCase)))
        {
            // Already on the row: only the tick is restored, nothing is added and the status is
            // left as it was.
            row.IsPicked = true;
            return;
        }
        if (Picks.Count >= MaxPicks)
        {
            Status = PicksCategories
                ? "This row already has 3 categories."
                : $"This row already has {MaxPicks} products.";
            return;
        }

        // A fresh copy goes into Picks, so the result row and the pick are separate objects.
        Picks.Add(new StorefrontPickChoice { Key = row.Key, Title = row.Title, Detail = row.Detail });
        row.IsPicked = true;
        Status = string.Empty;
    }

    [RelayCommand]
    private void Remove(StorefrontPickChoice? row)
    {
        if (row is null)
            return;
        // Matching by key rather than by reference lets this accept either a pick or a result row.
        var hit = Picks.FirstOrDefault(pick => string.Equals(pick.Key, row.Key, StringComparison.OrdinalIgnoreCase));
        if (hit is null)
            return;
        Picks.Remove(hit);
        MarkResult(hit.Key, false);
        Status = string.Empty;
    }

    /// <summary>
    /// Changes every result with that key, ignoring case, since results may hold more than one row
    /// with it.
    /// </summary>
    private void MarkResult(string key, bool picked)
    {
        foreach (var row in Results)
        {
            if (string.Equals(row.Key, key, StringComparison.OrdinalIgnoreCase))
                row.IsPicked = picked;
        }
    }
}
