/*
 * Manages the customer storefront settings: three merchandising shelves (arrivals, offers,
 * trending), slideshow photos, category banners, category descriptions, and the website's publish
 * and pickup status. Each shelf is either filled by a weekly automatic pick or edited by hand
 * through search and suggestion results. Shelf state is gathered into a StorefrontMerch payload
 * and written as JSON onto the settings record by SaveMerchAsync, which the auto-pick paths call
 * after changing a shelf. Automatic picks flow from LoadPickInventoryAsync, which builds candidate
 * rows from products and live promotions, into FillWeekPick, which stores the chosen keys and the
 * week key on the shelf so RefreshDuePicksAsync can find rows whose week has rolled over. Image
 * commands copy the chosen file into a folder under local application data and keep only the path
 * of the copy.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Printing;
using dalsaNo.Services.Storefront;
using dalsaNo.ViewModels.Base;
using Microsoft.Win32;

namespace dalsaNo.ViewModels;

public partial class SettingsViewModel : ViewModelBase, IDeskRefresh
{
    /// <summary>Build the shop-front merchandising payload from the current fields.</summary>
    private StorefrontMerch CurrentMerch() => new()
    {
        ThemeColor = string.IsNullOrWhiteSpace(StorefrontThemeColor) ? null : StorefrontThemeColor.Trim(),
        DisplayCount = StorefrontMerch.NormalizeCount(StorefrontDisplayCount),
        ArrivalsAuto = ArrivalsShelf.AutoFill,
        ArrivalsAutoPick = ArrivalsShelf.AutoPick,
        ArrivalsWeek = ArrivalsShelf.PickedWeek,
        ArrivalsSkus = ArrivalsShelf.Keys().ToList(),
        OffersAuto = OffersShelf.AutoFill,
        OffersAutoPick = OffersShelf.AutoPick,
        OffersWeek = OffersShelf.PickedWeek,
        OffersSkus = OffersShelf.Keys().ToList(),
        TrendingAuto = TrendingShelf.AutoFill,
        TrendingAutoPick = TrendingShelf.AutoPick,
        SlideStyle = StorefrontMerch.NormalizeStyle(SlideStyle),
        TrendingWeek = TrendingShelf.PickedWeek,
        TrendingCategories = TrendingShelf.Keys().ToList()
    };

    private async Task SaveMerchAsync()
    {
        // Loads the stored settings record fresh, so the merch JSON is written onto the latest
        // stored values rather than onto a record built from the form.
        var settings = await _settings.GetAsync();
        settings.CustomerMerchJson = CurrentMerch().Write();
        await PersistSettingsAsync(settings);
    }

    /// <summary>Turning auto-pick on re-picks immediately; turning it off just stops rotation.</summary>
    private async Task ToggleAutoPickAsync(StorefrontShelfEditor shelf)
    {
        // When auto-pick has just been turned off, the shelf's current picks stay as they are and
        // only the flag change is saved.
        if (!shelf.AutoPick)
        {
            shelf.Status = "Auto pick is off. This row keeps the products already selected.";
            await SaveMerchAsync();
            return;
        }
        // Auto-pick is on: the shelf is filled for the current week before saving, so the stored
        // picks and PickedWeek match what the shelf shows, and NotifyInventoryChanged runs only
        // after the save.
        await ApplyWeekPickAsync(shelf);
        await SaveMerchAsync();
        _storefront.NotifyInventoryChanged();
    }

    /// <summary>Re-pick any auto row whose week has rolled over.</summary>
    private async Task RefreshDuePicksAsync()
    {
        // A shelf is due when its stored PickedWeek differs from today's week key by ordinal
        // comparison, so a shelf with no PickedWeek yet also counts as due.
        var week = FrontPageWeekPick.WeekKey(DateTime.Today, WeekStartsOn);
        var due = new[] { ArrivalsShelf, OffersShelf, TrendingShelf }
            .Where(s => s.AutoPick && !string.Equals(s.PickedWeek, week, StringComparison.Ordinal))
            .ToList();
        // When no auto shelf is due, nothing is loaded, saved or notified.
        if (due.Count == 0)
        {
            return;
        }
        // The inventory is loaded once and shared by every due shelf, and the settings are saved
        // once after all of them are filled.
        var inventory = await LoadPickInventoryAsync();
        foreach (var shelf in due)
        {
            FillWeekPick(shelf, inventory, week);
        }
        await SaveMerchAsync();
        _storefront.NotifyInventoryChanged();
    }

    private async Task ApplyWeekPickAsync(StorefrontShelfEditor shelf)
    {
        // Uses the same week key as RefreshDuePicksAsync, so a shelf filled here is not seen as
        // due again until the week changes.
        var week = FrontPageWeekPick.WeekKey(DateTime.Today, WeekStartsOn);
        var inventory = await LoadPickInventoryAsync();
        FillWeekPick(shelf, inventory, week);
    }

    /// <summary>
    /// A product is a candidate only if it is active, has a quantity of at least 1, has an image,
    /// is not SKU "GIFT" (any letter case) and has a non-blank key. Its name falls back to the key,
    /// and its offer flag comes from OnOffer.
    /// </summary>
    private async Task<IReadOnlyList<FrontPageCandidate>> LoadPickInventoryAsync()
    {
        var products = await _products.GetExportAsync();
        var live = await _promotions.GetActiveAsync();
        // GetActiveAsync results are narrowed further to promotions whose IsLive is true.
        var promos = live.Where(promo => promo.IsLive).ToList();
        return products
            .Where(product => product.IsActive && product.Quantity >= 1 && product.HasImage
                              && !string.Equals(product.Sku, "GIFT", StringComparison.OrdinalIgnoreCase)
                              && !string.IsNullOrWhiteSpace(ProductKey(product)))
            .Select(product => new FrontPageCandidate(
                ProductKey(product),
                string.IsNullOrWhiteSpace(product.Name) ? ProductKey(product) : product.Name.Trim(),
                product.Brand,
                product.Category?.Name,
                product.CreatedAt,
                OnOffer(product, promos)))
            .ToList();
    }

    private void FillWeekPick(StorefrontShelfEditor shelf, IReadOnlyList<FrontPageCandidate> inventory, string week)
    {
        // Category shelves pick category names instead of products, with a fixed argument of 3
        // rather than the shelf's MaxPicks.
        if (shelf.PicksCategories)
        {
            var categories = FrontPageWeekPick.PickCategories(inventory, 3, week);
            shelf.ReplacePicks(categories.Select(name => new StorefrontPickChoice
            {
                Key = name,
                Title = name,
                Detail = "Weekly category"
            }));
            shelf.PickedWeek = week;
            // The next week start is shown as an abbreviated month and a day number.
            var nextMix = FrontPageWeekPick.NextWeekStart(DateTime.Today, WeekStartsOn).ToString("MMM d");
            shelf.Status = categories.Count == 0
                ? "No in-stock categories to pick."
                : $"{categories.Count} categories for this week. Next mix {nextMix}.";
            return;
        }

        // Every product shelf other than OffersShelf is treated as the arrivals kind when it is
        // passed to PickProducts.
        var kind = ReferenceEquals(shelf, OffersShelf) ? "offers" : "arrivals";
        var picked = FrontPageWeekPick.PickProducts(inventory, shelf.MaxPicks, kind, week, DateTime.Today);
        // Lookup by key, ignoring letter case. Grouping first keeps the first row for a repeated
        // key, where ToDictionary on the raw rows would throw on the duplicate.
        var byKey = inventory
            .GroupBy(row => row.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        shelf.ReplacePicks(picked.Select(key =>
        {
            // A picked key missing from the inventory leaves row null, so the title falls back to
            // the key and the detail to "Weekly pick".
            byKey.TryGetValue(key, out var row);
            return new StorefrontPickChoice
            {
                Key = key,
                Title = string.IsNullOrWhiteSpace(row?.Name) ? key : row!.Name,
                Detail = string.IsNullOrWhiteSpace(row?.Brand) ? "Weekly pick" : row!.Brand!.Trim()
            };
        }));
        shelf.PickedWeek = week;

        // Counts distinct brands among the picks, ignoring case after trimming, with blank brands
        // merged into one "Unbranded" entry. For example, brands "Acme", "acme ", null and ""
        // count as 2.
        var brands = picked
            .Select(key => byKey.TryGetValue(key, out var row) ? row.Brand : null)
            .Select(brand => string.IsNullOrWhiteSpace(brand) ? "Unbranded" : brand!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        var nextStart = FrontPageWeekPick.NextWeekStart(DateTime.Today, WeekStartsOn).ToString("MMM d");
        shelf.Status = picked.Count == 0
            ? (kind == "offers"
                ? "No in-stock sale items with a photo to pick."
                : "No in-stock products with a photo to pick.")
            : $"{picked.Count} products from {brands} brands. Next mix {nextStart}.";
    }

    /// <summary>On sale or covered by a live promotion's brand or category — the Offers shelf's source.</summary>
    private static bool OnOffer(Product product, IReadOnlyList<Promotion> promos)
    {
        // A product counts as on offer by its own pricing when HasSale is set or its wholesale
        // price is positive and below the catalog sale price. Otherwise it must match a live
        // promotion's brand or category scope.
        if (product.HasSale || (product.WholesalePrice > 0 && product.WholesalePrice < product.CatalogSalePrice))
        {
            return true;
        }
        var brand = product.Brand?.Trim();
        var category = product.Category?.Name?.Trim();
        // Promotions with a blank scope field never match on that field. Brand and category names
        // are trimmed on the product side only and compared ignoring case.
        return promos.Any(promo =>
            (!string.IsNullOrWhiteSpace(promo.ScopeBrand)
             && string.Equals(promo.ScopeBrand, brand, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(promo.ScopeCategoryName)
                && string.Equals(promo.ScopeCategoryName, category, StringComparison.OrdinalIgnoreCase)));
    }

    private async Task<List<StorefrontPickChoice>> ResolveProductsAsync(IReadOnlyList<string> keys)
    {
        var rows = new List<StorefrontPickChoice>();
        foreach (var key in keys)
        {
            // The key is passed as both arguments to FindImportMatchAsync. A key with no match
            // becomes a placeholder row, so the result keeps the count and order of the keys.
            var product = await _products.FindImportMatchAsync(key, key);
            rows.Add(product is null ? MissingPick(key) : ProductPick(product));
        }
        return rows;
    }

    [RelayCommand]
    private void SetSlideMotion(string? style)
    {
        // The three computed properties below depend on SlideStyle, so each change is raised
        // explicitly after it is set.
        SlideStyle = StorefrontMerch.NormalizeStyle(style);
        OnPropertyChanged(nameof(SlideMotionHint));
        OnPropertyChanged(nameof(IsSlideMotion));
        OnPropertyChanged(nameof(IsFadeMotion));
    }

    /// <summary>
    /// Only "fade" (any letter case) counts as fade; every other value, including null, shows as
    /// slide.
    /// </summary>
    public bool IsSlideMotion => !string.Equals(SlideStyle, "fade", StringComparison.OrdinalIgnoreCase);
    public bool IsFadeMotion => string.Equals(SlideStyle, "fade", StringComparison.OrdinalIgnoreCase);

    public string SlideMotionHint => IsFadeMotion
        ? "Photos fade from one to the next."
        : "Photos slide from one to the next.";

    [RelayCommand]
    private void SetStorefrontCount(string? count)
    {
        // A value that is not an integer is ignored and leaves every count unchanged.
        if (!int.TryParse(count, out var value))
        {
            return;
        }
        // The normalized count becomes the limit for the arrivals and offers shelves; the trending
        // shelf's limit is not changed here.
        StorefrontDisplayCount = StorefrontMerch.NormalizeCount(value);
        ArrivalsShelf.MaxPicks = StorefrontDisplayCount;
        OffersShelf.MaxPicks = StorefrontDisplayCount;
    }

    private async Task SearchShelfAsync(StorefrontShelfEditor shelf)
    {
        if (shelf.PicksCategories)
        {
            // Only leaf categories are searched. A blank query matches all of them, and results
            // stop at 12.
            var categories = Leaves(await _categories.GetActiveAsync());
            var query = shelf.Query.Trim();
            var matches = categories
                .Where(row => query.Length == 0
                    || row.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || row.AssignLabel.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Take(12)
                .Select(CategoryPick)
                .ToList();
            shelf.ShowResults(matches, matches.Count == 0 ? "No categories match." : "Add a category.");
        }
        else
        {
            // Product search is capped at 12 rows and uses the shelf's raw query text.
            var matches = await _products.SearchAsync(shelf.Query, null, true, false, 12, ProductBrowseSort.Name, null, false, true, true);
            var rows = matches.Select(ProductPick).ToList();
            shelf.ShowResults(rows, rows.Count == 0 ? "No in-stock products match." : "Add a product.");
        }
    }

    private async Task SuggestShelfAsync(StorefrontShelfEditor shelf)
    {
        if (shelf.PicksCategories)
        {
            // Category suggestions are the names of up to 8 categories with the most in-stock
            // products.
            var names = await _products.TopStockedCategoryNamesAsync(8);
            var rows = names.Select(name => new StorefrontPickChoice
            {
                Key = name, Title = name, Detail = "Most in stock"
            }).ToList();
            shelf.ShowResults(rows, rows.Count == 0
                ? "Add products in Inventory before suggesting categories."
                : "These categories have the most in-stock products. Add the ones to feature.");
        }
        else if (ReferenceEquals(shelf, OffersShelf))
        {
            var rows = await SuggestOffersAsync(shelf.MaxPicks);
            shelf.ShowResults(rows, rows.Count == 0
                ? "No in-stock sale or promo items to suggest."
                : "Sale and promo items in stock. Add the ones to feature.");
        }
        else
        {
            // Arrivals suggestions are the newest products, asking for at least 8 rows or MaxPicks
            // if that is larger.
            var matches = await _products.SearchAsync(null, null, true, false, Math.Max(shelf.MaxPicks, 8), ProductBrowseSort.Recent, null, false, true, false);
            var rows = matches.Select(ProductPick).ToList();
            shelf.ShowResults(rows, rows.Count == 0
                ? "No in-stock products to suggest."
                : "Newest in-stock products. Add the ones to feature.");
        }
    }

    /// <summary>
    /// Builds offer suggestions from the first 4 live promotions that have a scope, searching each
    /// one by its scope category and brand.
    /// </summary>
    private async Task<List<StorefrontPickChoice>> SuggestOffersAsync(int take)
    {
        var live = await _promotions.GetActiveAsync();
        var promos = live.Where(promo => promo.IsLive).ToList();
        var found = new List<Product>();
        foreach (var promo in promos.Where(promo => promo.HasScope).Take(4))
        {
            var matches = await _products.SearchAsync(null, promo.ScopeCategoryId, true, false, take,
                ProductBrowseSort.Name, promo.ScopeBrand, false, true, false);
            found.AddRange(matches);
        }
        // When no scoped promotion yields products, falls back to the 80 most recent products.
        // With any live promotion all of them are kept; with none, only those on sale or with a
        // positive wholesale price below Price are kept.
        if (found.Count == 0)
        {
            var recent = await _products.SearchAsync(null, null, true, false, 80, ProductBrowseSort.Recent, null, false, true, false);
            found.AddRange(promos.Count > 0
                ? recent
                : recent.Where(product => product.HasSale || (product.WholesalePrice > 0 && product.WholesalePrice < product.Price)));
        }
        // Removes duplicate keys (ignoring case) and returns at most the larger of take and 8. For
        // example, take 5 yields up to 8 rows.
        return found
            .GroupBy(product => ProductKey(product), StringComparer.OrdinalIgnoreCase)
            .Select(group => ProductPick(group.First()))
            .Take(Math.Max(take, 8))
            .ToList();
    }

    /// <summary>
    /// Detail joins the non-blank parts from brand, SKU, currency price and stock text with " · ".
    /// Quantity shows up to two decimals, so 2.5 gives "Qty 2.5" and 3 gives "Qty 3".
    /// </summary>
    private static StorefrontPickChoice ProductPick(Product product) => new()
    {
        Key = ProductKey(product),
        Title = string.IsNullOrWhiteSpace(product.Name) ? ProductKey(product) : product.Name.Trim(),
        Detail = string.Join(" · ", new[]
        {
            product.Brand,
            product.Sku,
            product.Price.ToString("C"),
            product.IsOutOfStock ? "Out of stock" : $"Qty {product.Quantity:0.##}"
        }.Where(part => !string.IsNullOrWhiteSpace(part)))
    };

    /// <summary>
    /// Placeholder for a stored key that no longer matches a product.
    /// </summary>
    private static StorefrontPickChoice MissingPick(string key) => new()
    {
        Key = key,
        Title = key,
        Detail = "Not on this shelf"
    };

    /// <summary>
    /// Detail shows the category's AssignLabel unless it equals the name, ignoring case.
    /// </summary>
    private static StorefrontPickChoice CategoryPick(ProductCategory category) => new()
    {
        Key = category.Name.Trim(),
        Title = category.Name.Trim(),
        Detail = string.Equals(category.AssignLabel, category.Name, StringComparison.OrdinalIgnoreCase)
            ? "Category"
            : category.AssignLabel
    };

    /// <summary>
    /// The key is the trimmed SKU, else the trimmed barcode, else an empty string;
    /// LoadPickInventoryAsync drops candidates whose key is blank.
    /// </summary>
    private static string ProductKey(Product product) =>
        string.IsNullOrWhiteSpace(product.Sku) ? (product.Barcode ?? string.Empty).Trim() : product.Sku.Trim();

    /// <summary>Only active, named leaf categories (those without child categories).</summary>
    private static IEnumerable<ProductCategory> Leaves(IReadOnlyList<ProductCategory> categories) =>
        categories.Where(category => category.IsActive
            && !string.IsNullOrWhiteSpace(category.Name)
            && !categories.Any(child => child.ParentId == category.Id));

    [RelayCommand]
    private void AddCustomerSlide()
    {
        // Does nothing for users who cannot open settings.
        if (!_auth.CanOpenSettings)
        {
            return;
        }
        // The slide list is capped at 6 before any file is chosen.
        if (CustomerSlides.Count >= 6)
        {
            StatusMessage = "The customer app shows up to 6 slides.";
            _toast.Show(StatusMessage);
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Customer app slideshow photo",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp"
        };
        // A cancelled or closed dialog adds nothing.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "dalsaNo", "CustomerSlides");
            Directory.CreateDirectory(folder);
            // A file without an extension is saved with ".jpg".
            var extension = Path.GetExtension(dialog.FileName);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".jpg";
            }
            // Each copy gets a new GUID name in "N" form (32 hex digits, no hyphens), so copies
            // never overwrite one another and the slide does not depend on the source file staying
            // in place.
            var target = Path.Combine(folder, $"{Guid.NewGuid():N}{extension}");
            File.Copy(dialog.FileName, target, overwrite: true);
            CustomerSlides.Add(new CustomerAppSlideRow { Path = target });
        }
        catch (Exception ex)
        {
            // A failure creating the folder or copying the file is shown as status and toast, and
            // no slide is added.
            StatusMessage = ex.Message;
            _toast.Show(StatusMessage);
        }
    }

    [RelayCommand]
    private void RemoveCustomerSlide(CustomerAppSlideRow? row)
    {
        if (row is null)
        {
            return;
        }
        // Only the row is taken out of the list here.
        CustomerSlides.Remove(row);
    }

    [RelayCommand]
    private void UploadCategoryBanner()
    {
        if (!_auth.CanOpenSettings)
        {
            return;
        }
        // The banner is attached to the currently selected category row, so one must be chosen
        // first.
        var row = SelectedCategoryBanner;
        if (row is null)
        {
            StatusMessage = "Pick a category first.";
            _toast.Show(StatusMessage);
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Category banner",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "dalsaNo", "CategoryBanners");
            Directory.CreateDirectory(folder);
            var extension = Path.GetExtension(dialog.FileName);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".jpg";
            }
            // Builds a file-name prefix from the category name's letters and digits in lower case,
            // with "category" if none remain and a cap of 40 characters. For example, "Hair &
            // Nails" gives "hairnails".
            var safe = new string(row.Name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(safe))
            {
                safe = "category";
            }
            if (safe.Length > 40)
            {
                safe = safe[..40];
            }
            var target = Path.Combine(folder, $"{safe}-{Guid.NewGuid():N}{extension}");
            File.Copy(dialog.FileName, target, overwrite: true);
            // The row now points at the copy, not at the chosen file.
            row.Path = target;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            _toast.Show(StatusMessage);
        }
    }

    [RelayCommand]
    private void RemoveCategoryBanner()
    {
        if (SelectedCategoryBanner is null)
        {
            return;
        }
        // Clearing sets an empty path rather than null.
        SelectedCategoryBanner.Path = string.Empty;
    }

    /// <summary>Save the descriptions typed in the Categories tab onto their category rows.</summary>
    private async Task SyncCategoryDescriptionsAsync()
    {
        // Skipped until the banner rows have been loaded and while there are none, so no
        // description map is sent from an empty tab.
        if (!_categoryBannersLoaded || CategoryBanners.Count == 0)
        {
            return;
        }
        // Keys ignore case, so a later row whose trimmed name repeats an earlier one overwrites
        // it. Blank descriptions are sent as null.
        var descriptions = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in CategoryBanners)
        {
            if (!string.IsNullOrWhiteSpace(row.Name))
            {
                descriptions[row.Name.Trim()] = string.IsNullOrWhiteSpace(row.Description)
                    ? null
                    : row.Description.Trim();
            }
        }
        await _categories.SetDescriptionsAsync(descriptions);
    }

    private static string FormatStorefrontStatus(SalonSettings settings)
    {
        // Never published: shows the stored status if there is one, otherwise setup guidance.
        if (!settings.StorefrontLastPublishUtc.HasValue)
        {
            return !string.IsNullOrWhiteSpace(settings.StorefrontLastPublishStatus)
                ? settings.StorefrontLastPublishStatus!
                : "Not published yet. Turn on, Save, then Publish catalog.";
        }
        // The UTC publish time is shown in local time, in the general short date and time format.
        var when = settings.StorefrontLastPublishUtc.Value.ToLocalTime().ToString("g");
        var status = string.IsNullOrWhiteSpace(settings.StorefrontLastPublishStatus)
            ? "Published"
            : settings.StorefrontLastPublishStatus;
        return $"{status} · {when}";
    }

    private async Task RefreshWebsiteStatusAsync()
    {
        try
        {
            var settings = await _settings.GetAsync();
            StorefrontLastPublishText = FormatStorefrontStatus(settings);
            // A blank stored URL leaves the current StorefrontPublicUrl unchanged.
            if (!string.IsNullOrWhiteSpace(settings.StorefrontPublicUrl))
            {
                StorefrontPublicUrl = settings.StorefrontPublicUrl;
            }
            // With the store turned off, pickup orders are not loaded at all.
            if (!settings.StorefrontEnabled)
            {
                StorefrontPickupHint = "Turn the online store on, Save, then Publish catalog.";
                return;
            }
            var orders = await _storefront.GetOpenPickupOrdersAsync();
            // Lists at most 8 open orders, one per line.
            StorefrontPickupHint = orders.Count == 0
                ? "No open website pickup orders."
                : string.Join(Environment.NewLine, orders.Take(8).Select(o =>
                    $"{o.OrderNumber} · {o.Delivery} · {o.Total:C} · {o.CustomerName}"));
        }
        catch
        {
            // Any failure only replaces the pickup hint. The publish text may already have been
            // updated if the failure came after it.
            StorefrontPickupHint = "Could not load website pickup orders.";
        }
    }
}
