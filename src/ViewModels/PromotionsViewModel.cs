/*
 * Backs a promotions screen. It loads every promotion, plus active categories and brand names for
 * the scope pickers, keeps the sorted list in _all, and derives the visible Items from it using
 * the status filter and search text. The Edit* properties form an editor: BeginAdd, BeginEdit and
 * Duplicate fill them, BuildDraft turns them into a Promotion, and SaveAsync either copies that
 * draft onto a freshly loaded row or adds it as new. Commands that write first pass
 * SubscriptionUiGate.EnsureMutation and reload everything afterwards. The computed Is* flags and
 * EditPreview are not generated properties, so they change only when code here raises their names.
 */
#pragma warning disable CommunityToolkit.Mvvm.SourceGenerators

using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

/// <summary>
/// Coupons, codes, auto-apply, BOGO.
/// </summary>
public partial class PromotionsViewModel : ViewModelBase, IDeskRefresh
{
    private readonly IPromotionRepository _promos;
    private readonly ICategoryRepository _categories;
    private readonly IProductRepository _products;
    private readonly IKioskConfirmService _confirm;
    private readonly IAppToastService _toast;
    /// <summary>
    /// Full list as last loaded, live first and then by name. ApplyFilter always starts from it, so
    /// changing the filter or search never queries the repository.
    /// </summary>
    private List<Promotion> _all = [];
    /// <summary>
    /// Id of the promotion open in the editor. Zero makes SaveAsync add a new row instead of
    /// updating one.
    /// </summary>
    private int _editId;
    /// <summary>
    /// Category scope as stored on the promotion being edited. BuildDraft falls back to these when
    /// EditScopeCategory is null, for example when the stored category is not in the active list,
    /// so the promotion keeps its category on save.
    /// </summary>
    private int? _editScopeCategoryId;
    private string? _editScopeCategoryName;
    /// <summary>
    /// UTC time of the last refresh start; RefreshIfStaleAsync passes it to DeskStamp.Due.
    /// </summary>
    private DateTime _deskStamp;

    [ObservableProperty]
    private ObservableCollection<Promotion> _items = [];

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Expected values are "All", "Live", "Scheduled", "Expired" or "Off". ApplyFilter shows every
    /// row for any other value.
    /// </summary>
    [ObservableProperty]
    private string _filter = "All";

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _editorTitle = "New promotion";

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editCode = string.Empty;

    [ObservableProperty]
    private string _editDescription = string.Empty;

    /// <summary>
    /// One of "Percent", "Amount", "Bogo" or "Ship". BuildDraft maps it to PromotionKind and
    /// BeginEdit maps it back.
    /// </summary>
    [ObservableProperty]
    private string _editKind = "Percent";

    /// <summary>
    /// These defaults match the values BeginAdd resets to, so both places need the same change.
    /// </summary>
    [ObservableProperty]
    private decimal _editPercent = 10;

    [ObservableProperty]
    private decimal _editAmount;

    [ObservableProperty]
    private decimal _editMin;

    [ObservableProperty]
    private decimal _editMax;

    [ObservableProperty]
    private decimal _editBuyQty = 2;

    [ObservableProperty]
    private decimal _editGetQty = 1;

    [ObservableProperty]
    private int _editUsageLimit;

    /// <summary>
    /// Dates stay as text while the user types and are parsed only in SaveAsync. The constructor
    /// fills them from today's date.
    /// </summary>
    [ObservableProperty]
    private string _editStartText;

    [ObservableProperty]
    private string _editEndText;

    [ObservableProperty]
    private bool _editAutoApply;

    [ObservableProperty]
    private bool _editStackable;

    [ObservableProperty]
    private bool _editActive = true;

    /// <summary>
    /// One of "All", "Brand" or "Category". BuildDraft writes only the scope field that matches.
    /// </summary>
    [ObservableProperty]
    private string _editScope = "All";

    [ObservableProperty]
    private string _editBrand = string.Empty;

    [ObservableProperty]
    private ProductCategory? _editScopeCategory;

    [ObservableProperty]
    private ObservableCollection<string> _scopeBrands = [];

    [ObservableProperty]
    private ObservableCollection<ProductCategory> _scopeCategories = [];

    /// <summary>
    /// These counts come from _all, not Items, so they do not change with the filter or search.
    /// </summary>
    [ObservableProperty]
    private int _liveCount;

    [ObservableProperty]
    private int _scheduledCount;

    [ObservableProperty]
    private int _redemptionCount;

    [ObservableProperty]
    private int _autoCount;

    public PromotionsViewModel(
        IPromotionRepository promos,
        ICategoryRepository categories,
        IProductRepository products,
        IKioskConfirmService confirm,
        IAppToastService toast)
    {
        _promos = promos;
        _categories = categories;
        _products = products;
        _confirm = confirm;
        _toast = toast;
        var today = DateTime.Today;
        _editStartText = today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        _editEndText = today.AddMonths(1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        // A constructor cannot await, so the first load starts and its task is discarded;
        // exceptions from it are not observed here.
        _ = RefreshAsync();
    }

    /// <summary>Skip while typing in the editor.</summary>
    public Task RefreshIfStaleAsync()
    {
        // Reloading would replace ScopeCategories with new instances while EditScopeCategory may
        // still refer to an old one.
        if (IsEditing || !DeskStamp.Due(_deskStamp)) return Task.CompletedTask;
        return RefreshAsync();
    }

    /// <summary>
    /// These are plain computed properties. They update only when NotifyEditor, OnFilterChanged or
    /// ApplyFilter raise their names.
    /// </summary>
    public bool IsScopeAll => EditScope == "All";
    public bool IsScopeBrand => EditScope == "Brand";
    public bool IsScopeCategory => EditScope == "Category";
    public bool IsFilterAll => Filter == "All";
    public bool IsFilterLive => Filter == "Live";
    public bool IsFilterScheduled => Filter == "Scheduled";
    public bool IsFilterExpired => Filter == "Expired";
    public bool IsFilterOff => Filter == "Off";
    public bool IsKindPercent => EditKind == "Percent";
    public bool IsKindAmount => EditKind == "Amount";
    public bool IsKindBogo => EditKind == "Bogo";
    public bool IsKindShip => EditKind == "Ship";
    public bool HasItems => Items.Count > 0;
    public bool IsEmpty => Items.Count == 0;

    /// <summary>
    /// Tells an empty store apart from a filter with no matches. Any search text, or any filter
    /// other than "All", gives the second message.
    /// </summary>
    public string EmptyHint => string.IsNullOrWhiteSpace(SearchText) && Filter == "All"
        ? "No promotions yet. Tap New to add a coupon, auto-apply, or BOGO."
        : "No promotions match this filter.";

    public string EditPreview
    {
        get
        {
            // Builds a fresh draft on every read, so the preview follows the current editor
            // fields. A fixed basket value of 50 is passed to Preview.
            var draft = BuildDraft();
            return string.IsNullOrWhiteSpace(draft.Name)
                ? "Name this offer to see a basket preview."
                : PromotionOffer.Preview(draft, 50m);
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Set before the awaits, so it records when the load began, not when it finished.
        _deskStamp = DateTime.UtcNow;
        var rows = await _promos.GetAllAsync();
        // OrderByDescending on a bool puts live promotions (true) ahead of the rest.
        _all = rows.OrderByDescending(p => p.IsLive)
            .ThenBy(p => p.Name)
            .ToList();
        LiveCount = _all.Count(p => p.IsLive);
        ScheduledCount = _all.Count(p => p.IsScheduled);
        // Counts redemptions on every promotion, including inactive and expired ones.
        RedemptionCount = _all.Sum(p => p.UsedCount);
        AutoCount = _all.Count(p => p.AutoApply && p.IsActive);
        var categories = await _categories.GetActiveAsync();
        ScopeCategories = new(categories.OrderBy(c => c.Name));
        // Brand rows flagged IsAll or IsUnbranded and blank names are dropped. Duplicates are
        // merged ignoring case (e.g. "Acme" and "ACME" give one entry, the first seen), then the
        // rest are sorted.
        var brandRows = await _products.ListBrandsAsync(activeOnly: false);
        ScopeBrands = new(
            brandRows.Where(b => !b.IsAll && !b.IsUnbranded && !string.IsNullOrWhiteSpace(b.Name))
                .Select(b => b.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n));
        // Runs last so Items reflects the new _all under the current Filter and SearchText.
        ApplyFilter();
    }

    [RelayCommand]
    private void SetScope(string? scope)
    {
        // Null or unknown input becomes "All", so EditScope only ever holds the three known
        // values.
        EditScope = scope switch
        {
            "Brand" => "Brand",
            "Category" => "Category",
            _ => "All",
        };
        // Generated setters skip the change hook when the value is unchanged, so this call raises
        // the flags in every case.
        NotifyEditor();
    }

    [RelayCommand]
    private void SetFilter(string? filter)
    {
        // The trimmed value is stored as given. ApplyFilter runs here because OnFilterChanged only
        // raises the flags.
        Filter = string.IsNullOrWhiteSpace(filter) ? "All" : filter.Trim();
        ApplyFilter();
    }

    [RelayCommand]
    private void BeginAdd()
    {
        // Clears every editor field, including the stored category fallbacks, so an earlier edit's
        // category cannot carry into a new promotion.
        _editId = 0;
        EditorTitle = "New promotion";
        EditName = string.Empty;
        EditCode = string.Empty;
        EditDescription = string.Empty;
        EditKind = "Percent";
        EditPercent = 10;
        EditAmount = 0;
        EditMin = 0;
        EditMax = 0;
        EditBuyQty = 2;
        EditGetQty = 1;
        EditUsageLimit = 0;
        var today = DateTime.Today;
        EditStartText = today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        EditEndText = today.AddMonths(1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        EditAutoApply = false;
        EditStackable = false;
        EditActive = true;
        EditScope = "All";
        EditBrand = string.Empty;
        _editScopeCategoryId = null;
        _editScopeCategoryName = null;
        EditScopeCategory = null;
        IsEditing = true;
        NotifyEditor();
    }

    [RelayCommand]
    private void BeginEdit(Promotion? promo)
    {
        if (promo is null) return;
        _editId = promo.Id;
        EditorTitle = "Edit promotion";
        EditName = promo.Name;
        EditCode = promo.Code ?? string.Empty;
        EditDescription = promo.Description ?? string.Empty;
        // PercentOff and any unlisted kind open as "Percent", and saving stores that as
        // PercentOff.
        EditKind = promo.Kind switch
        {
            PromotionKind.AmountOff => "Amount",
            PromotionKind.BuyXGetY => "Bogo",
            PromotionKind.FreeShipping => "Ship",
            _ => "Percent",
        };
        EditPercent = promo.DiscountPercent;
        EditAmount = promo.BonusAmount;
        EditMin = promo.MinSubtotal;
        EditMax = promo.MaxDiscount;
        // Zero or negative quantities open as 1. For example, BuyQty 0 shows as 1 and is saved as
        // 1 unless changed.
        EditBuyQty = promo.BuyQty <= 0 ? 1 : promo.BuyQty;
        EditGetQty = promo.GetQty <= 0 ? 1 : promo.GetQty;
        EditUsageLimit = promo.UsageLimit;
        EditStartText = promo.StartDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        EditEndText = promo.EndDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        EditAutoApply = promo.AutoApply;
        EditStackable = promo.Stackable;
        EditActive = promo.IsActive;
        EditBrand = promo.ScopeBrand ?? string.Empty;
        _editScopeCategoryId = promo.ScopeCategoryId;
        _editScopeCategoryName = promo.ScopeCategoryName;
        // Looked up by id in the loaded active categories. It is null when the category is not
        // there, and then the stored id and name set above are used.
        EditScopeCategory = promo.ScopeCategoryId is int scopeId
            ? ScopeCategories.FirstOrDefault(c => c.Id == scopeId)
            : null;
        // A non-blank brand wins over a category. A category counts only when its id is greater
        // than 0.
        EditScope = !string.IsNullOrWhiteSpace(promo.ScopeBrand)
            ? "Brand"
            : promo.ScopeCategoryId is > 0
                ? "Category"
                : "All";
        IsEditing = true;
        NotifyEditor();
    }

    [RelayCommand]
    private void Duplicate(Promotion? promo)
    {
        if (promo is null) return;
        // Reuses BeginEdit for every field, then resets the identity. With _editId at 0, saving
        // adds a new row. "SPRING" becomes "SPRING2" and "Sale" becomes "Sale copy". The copy
        // always starts active.
        BeginEdit(promo);
        _editId = 0;
        EditorTitle = "Duplicate promotion";
        EditName = string.IsNullOrWhiteSpace(promo.Name) ? "Copy" : promo.Name + " copy";
        EditCode = string.IsNullOrWhiteSpace(promo.Code) ? string.Empty : promo.Code + "2";
        EditActive = true;
        NotifyEditor();
    }

    [RelayCommand]
    private void SetKind(string? kind)
    {
        EditKind = kind switch
        {
            "Amount" => "Amount",
            "Bogo" => "Bogo",
            "Ship" => "Ship",
            _ => "Percent",
        };
        NotifyEditor();
    }

    [RelayCommand]
    private void Cancel() => IsEditing = false;

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The gate comes first, so nothing is checked or written when it returns false. Each
        // failed check after it sets StatusMessage and returns with the editor still open.
        if (!SubscriptionUiGate.EnsureMutation("Promotions")) return;
        if (string.IsNullOrWhiteSpace(EditName))
        {
            StatusMessage = "Name is required.";
            return;
        }
        if (!TryParseDate(EditStartText, out var start) || !TryParseDate(EditEndText, out var end))
        {
            StatusMessage = "Use dates like 09/17/2026.";
            return;
        }
        if (end.Date < start.Date)
        {
            StatusMessage = "End date must be on or after the start date.";
            return;
        }

        // BuildDraft sets no dates, so the parsed dates are applied here, without their time
        // parts.
        var draft = BuildDraft();
        draft.StartDate = start.Date;
        draft.EndDate = end.Date;

        if (_editId > 0)
        {
            // Loads the stored row and copies the fields onto it instead of saving the draft.
            // Values not copied, such as UsedCount, keep what was stored.
            var tracked = await _promos.GetByIdAsync(_editId);
            if (tracked is null)
            {
                StatusMessage = "That promotion was removed.";
                return;
            }
            tracked.Name = draft.Name;
            tracked.Code = draft.Code;
            tracked.Description = draft.Description;
            tracked.Kind = draft.Kind;
            tracked.DiscountPercent = draft.DiscountPercent;
            tracked.BonusAmount = draft.BonusAmount;
            tracked.MinSubtotal = draft.MinSubtotal;
            tracked.MaxDiscount = draft.MaxDiscount;
            tracked.BuyQty = draft.BuyQty;
            tracked.GetQty = draft.GetQty;
            tracked.UsageLimit = draft.UsageLimit;
            tracked.StartDate = draft.StartDate;
            tracked.EndDate = draft.EndDate;
            tracked.AutoApply = draft.AutoApply;
            tracked.Stackable = draft.Stackable;
            tracked.IsActive = draft.IsActive;
            tracked.ScopeBrand = draft.ScopeBrand;
            tracked.ScopeCategoryId = draft.ScopeCategoryId;
            tracked.ScopeCategoryName = draft.ScopeCategoryName;
            await _promos.UpdateAsync(tracked);
        }
        else
        {
            await _promos.AddAsync(draft);
        }

        // The editor closes before the reload, and the status message is set after RefreshAsync so
        // it appears once the list is current.
        IsEditing = false;
        await RefreshAsync();
        StatusMessage = "Promotion saved. Cashiers can tap it or type the code on Sell.";
        _toast.Show("Promotion saved.");
    }

    [RelayCommand]
    private async Task ToggleAsync(Promotion? promo)
    {
        if (promo is null || !SubscriptionUiGate.EnsureMutation("Promotions")) return;
        // Toggles the freshly loaded row, because the instance passed in comes from the list and
        // may be out of date.
        var tracked = await _promos.GetByIdAsync(promo.Id);
        if (tracked is null) return;
        tracked.IsActive = !tracked.IsActive;
        await _promos.UpdateAsync(tracked);
        await RefreshAsync();
        StatusMessage = tracked.IsActive ? $"{tracked.Name} is on." : $"{tracked.Name} is off.";
    }

    [RelayCommand]
    private async Task DeleteAsync(Promotion? promo)
    {
        if (promo is null || !SubscriptionUiGate.EnsureMutation("Promotions")) return;
        // Asks for confirmation before loading anything and returns if the user picks "Keep".
        var ok = await _confirm.ConfirmAsync(
            "Delete promotion",
            $"Delete {promo.Name}? Codes on past tickets stay on the receipt.",
            "Delete",
            "Keep");
        if (!ok) return;
        var tracked = await _promos.GetByIdAsync(promo.Id);
        if (tracked is null) return;
        await _promos.DeleteAsync(tracked);
        // Closes the editor only when it shows the deleted promotion. An unsaved duplicate has
        // _editId 0 and stays open.
        if (_editId == promo.Id) IsEditing = false;
        await RefreshAsync();
        StatusMessage = $"{promo.Name} deleted.";
        _toast.Show("Promotion deleted.");
    }

    private void ApplyFilter()
    {
        IEnumerable<Promotion> q = _all;
        q = Filter switch
        {
            "Live" => q.Where(p => p.IsLive),
            "Scheduled" => q.Where(p => p.IsScheduled),
            "Expired" => q.Where(p => p.IsExpired),
            "Off" => q.Where(p => !p.IsActive),
            _ => q,
        };
        // Trimmed text is matched case-insensitively as a substring of the name, code,
        // description, offer label or scope label. A null code or description simply does not
        // match, and "spr" finds code "SPRING10".
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var t = SearchText.Trim();
            q = q.Where(p =>
                p.Name.Contains(t, StringComparison.OrdinalIgnoreCase)
                || (p.Code?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false)
                || (p.Description?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false)
                || p.OfferLabel.Contains(t, StringComparison.OrdinalIgnoreCase)
                || p.ScopeLabel.Contains(t, StringComparison.OrdinalIgnoreCase));
        }
        // Replaces the collection rather than changing it, then raises the flags that depend on
        // Items.
        Items = new ObservableCollection<Promotion>(q);
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyHint));
    }

    private Promotion BuildDraft()
    {
        // The result has no Id and no dates. The code is trimmed and upper-cased, so " spring10 "
        // becomes "SPRING10", and a blank code becomes null. A negative usage limit is stored as
        // 0.
        return new Promotion
        {
            Name = EditName.Trim(),
            Code = string.IsNullOrWhiteSpace(EditCode) ? null : EditCode.Trim().ToUpperInvariant(),
            Description = string.IsNullOrWhiteSpace(EditDescription) ? null : EditDescription.Trim(),
            Kind = EditKind switch
            {
                "Amount" => PromotionKind.AmountOff,
                "Bogo" => PromotionKind.BuyXGetY,
                "Ship" => PromotionKind.FreeShipping,
                _ => PromotionKind.PercentOff,
            },
            DiscountPercent = EditPercent,
            BonusAmount = EditAmount,
            MinSubtotal = EditMin,
            MaxDiscount = EditMax,
            BuyQty = EditBuyQty,
            GetQty = EditGetQty,
            UsageLimit = Math.Max(0, EditUsageLimit),
            AutoApply = EditAutoApply,
            Stackable = EditStackable,
            IsActive = EditActive,
            ScopeBrand = EditScope == "Brand"
                ? (string.IsNullOrWhiteSpace(EditBrand) ? null : EditBrand.Trim())
                : null,
            ScopeCategoryId = EditScope == "Category"
                ? (EditScopeCategory is { Id: > 0 } sc ? sc.Id : _editScopeCategoryId)
                : null,
            ScopeCategoryName = EditScope == "Category" ? (EditScopeCategory?.Name ?? _editScopeCategoryName) : null,
        };
    }

    /// <summary>
    /// Raises every kind and scope flag plus the preview. Called after any change that can flip
    /// them.
    /// </summary>
    private void NotifyEditor()
    {
        OnPropertyChanged(nameof(IsKindPercent));
        OnPropertyChanged(nameof(IsKindAmount));
        OnPropertyChanged(nameof(IsKindBogo));
        OnPropertyChanged(nameof(IsKindShip));
        OnPropertyChanged(nameof(IsScopeAll));
        OnPropertyChanged(nameof(IsScopeBrand));
        OnPropertyChanged(nameof(IsScopeCategory));
        OnPropertyChanged(nameof(EditPreview));
    }

    private static bool TryParseDate(string text, out DateTime date)
    {
        // The fixed MM/dd/yyyy form the editor writes is tried first; current culture is the
        // fallback, so 09/10/2026 reads as 10 September on any culture.
        if (DateTime.TryParseExact(text ?? string.Empty, "MM/dd/yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date)) return true;
        // Falls back to the current culture only when the fixed format fails.
        return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Typing in the search box filters the list at once.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Only raises the flags. Setting Filter here does not filter the list; SetFilter does that.
    /// </summary>
    partial void OnFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsFilterAll));
        OnPropertyChanged(nameof(IsFilterLive));
        OnPropertyChanged(nameof(IsFilterScheduled));
        OnPropertyChanged(nameof(IsFilterExpired));
        OnPropertyChanged(nameof(IsFilterOff));
    }

    /// <summary>
    /// Each hook below refreshes the preview. Fields with no hook, such as EditCode or
    /// EditStackable, show in the preview only after a hooked field changes.
    /// </summary>
    partial void OnEditNameChanged(string value) => OnPropertyChanged(nameof(EditPreview));

    /// <summary>
    /// Kind and scope changes call NotifyEditor because they also flip the Is* flags.
    /// </summary>
    partial void OnEditKindChanged(string value) => NotifyEditor();

    partial void OnEditPercentChanged(decimal value) => OnPropertyChanged(nameof(EditPreview));

    partial void OnEditAmountChanged(decimal value) => OnPropertyChanged(nameof(EditPreview));

    partial void OnEditMinChanged(decimal value) => OnPropertyChanged(nameof(EditPreview));

    partial void OnEditMaxChanged(decimal value) => OnPropertyChanged(nameof(EditPreview));

    partial void OnEditBuyQtyChanged(decimal value) => OnPropertyChanged(nameof(EditPreview));

    partial void OnEditGetQtyChanged(decimal value) => OnPropertyChanged(nameof(EditPreview));

    partial void OnEditAutoApplyChanged(bool value) => OnPropertyChanged(nameof(EditPreview));

    partial void OnEditScopeChanged(string value) => NotifyEditor();

    partial void OnEditBrandChanged(string value) => OnPropertyChanged(nameof(EditPreview));

    partial void OnEditScopeCategoryChanged(ProductCategory? value) => OnPropertyChanged(nameof(EditPreview));
}
