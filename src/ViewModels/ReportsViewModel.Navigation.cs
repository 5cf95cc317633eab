/*
 * Navigation and drill-down commands for the reports desk, plus header, chart and empty-state text
 * derived from Period, ProductView and PnlView. Commands switch tab, period or sub-view, lazily
 * fetch product slices, and open overlays for one cashier's tickets, one product's audit, and one
 * receipt. Overlays share _orders (the loaded period's tickets) and the _audit fields, which
 * OpenProductAuditAsync sets and OpenProductTrailTicketAsync reuses. So a trail ticket only opens
 * correctly after an audit has been opened. Opening tickets or an audit closes the other panels
 * first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

/// <summary>
/// Reports desk — calendar period in the header; lazy loads per tab.
/// </summary>
public partial class ReportsViewModel : ViewModelBase, IDeskRefresh
{
    /// <summary>
    /// Month abbreviation and day, no year; From Mar 3 to Mar 9 reads "Mar 3 – Mar 9".
    /// </summary>
    public string PeriodLabel => $"{FromDate:MMM d} – {ToDate:MMM d}";

    /// <summary>
    /// Only "Today" is hourly; every other period, Custom included, gets the daily title.
    /// </summary>
    public string TrendTitle => Period == "Today"
        ? "Sales by hour"
        : "Sales by day";

    public string EmployeeChartTitle => IsEmployeeTotal
        ? "Store pay mix"
        : "Cash, card, check by cashier";

    /// <summary>
    /// Any unmatched ProductView, "LowStock" included, falls through to the low-stock title.
    /// </summary>
    public string ProductChartTitle => ProductView switch
    {
        "MostSold" => "Most sold",
        "AllSold" => "All products",
        "Aging" => "On shelf 6+ months",
        _ => "Low stock",
    };

    public string ProductEmptyHint => ProductView switch
    {
        "AllSold" => HasProductSearch
            ? "No matching products in the catalog."
            : "No products in the catalog.",
        "MostSold" => "No products sold in this range.",
        "Aging" => "No in-stock items sitting 6 months or longer.",
        _ => "No low-stock items right now.",
    };

    /// <summary>
    /// For the two sales views the chart speaks of sales in range, even where the AllSold list hint
    /// speaks of the catalog.
    /// </summary>
    public string ProductChartEmptyHint =>
        ProductView == "MostSold" || ProductView == "AllSold"
            ? "No products sold in this range."
            : ProductEmptyHint;

    public string ProfitEmptyHint => PnlView switch
    {
        "Loss" => "No items sold below cost in this range.",
        "Missing" => "Every active SKU has a cost.",
        "Product" => "No product sales in this range.",
        _ => "No paid sales in this range.",
    };

    public string PnLCompareHint
    {
        get
        {
            var priorLabel = Period switch
            {
                "Today" => "yesterday",
                "Week" => "last week",
                "Month" => "last month",
                _ => "prior period",
            };
            // The sign is picked apart so the currency format gets the absolute value; zero counts
            // as "+". A ProfitDelta of -12.5 with Period "Week" gives "−" then the formatted 12.50
            // and "vs last week".
            var sign = ProfitDelta >= 0m ? "+" : "−";
            return $"{sign}{Math.Abs(ProfitDelta):C} vs {priorLabel}";
        }
    }

    [RelayCommand]
    private void SetTab(string tab)
    {
        // Tab gating compares case-insensitively, yet ReportTab keeps the trimmed text as given.
        // Hidden tabs are ignored without a message.
        if (string.IsNullOrWhiteSpace(tab)) return;
        var next = tab.Trim();
        if (next.Equals("Audit", StringComparison.OrdinalIgnoreCase) && !ShowAuditTab)
            return;
        if (next.Equals("Labor", StringComparison.OrdinalIgnoreCase) && !ShowLaborNav)
            return;
        if (next.Equals("Profit", StringComparison.OrdinalIgnoreCase) && !ShowProfitTab)
            return;
        ReportTab = next;
    }

    [RelayCommand]
    private void SetPeriod(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // ApplyPeriodDates runs after Period is updated. For Custom no refresh starts here;
        // otherwise the task is discarded, so the command returns before the refresh ends.
        Period = value.Trim();
        ApplyPeriodDates();
        if (Period != "Custom")
            _ = RefreshAsync();
    }

    [RelayCommand]
    private void SetEmployeeView(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // No fetch here; visuals are rebuilt from data already loaded.
        EmployeeView = value.Trim();
        BuildEmployeeVisuals();
        RaiseTitles();
    }

    [RelayCommand]
    private async Task SetProductView(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        ProductView = value.Trim();
        // The slice is awaited first so the first build of the new view already has its rows.
        await EnsureProductSliceAsync();
        BuildProductVisuals();
        RaiseTitles();
    }

    [RelayCommand]
    private async Task SetPnLView(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        PnlView = value.Trim();
        // Only the Missing view needs an extra fetch; the other views use loaded data.
        if (PnlView == "Missing")
            await EnsureMissingCostAsync();
        BuildPnLVisuals();
        RaiseTitles();
    }

    private async Task EnsureProductSliceAsync()
    {
        // Each slice is read once and cached behind its flag, capped at 20 rows. The aging cutoff
        // is six months before today, taken at load time.
        if (ProductView == "LowStock" && !_lowLoaded)
        {
            _lowReport = await _products.ReadLowStockReportAsync(20);
            _lowLoaded = true;
        }
        else if (ProductView == "Aging" && !_agingLoaded)
        {
            _agingReport = await _products.ReadAgingReportAsync(DateTime.Today.AddMonths(-6), 20);
            _agingLoaded = true;
        }
        // Most sold and All products rows take their stock from the catalog.
        else if ((ProductView == "AllSold" || ProductView == "MostSold") && !_shelfListLoaded)
        {
            // One catalog read serves both AllSold and MostSold.
            _catalog = await _products.ListReportShelfAsync();
            _shelfListLoaded = true;
        }
    }

    private async Task EnsureMissingCostAsync()
    {
        // Cached like the product slices, so later visits skip the read.
        if (_missingLoaded) return;
        _missingReport = await _products.ReadMissingCostReportAsync(20);
        _missingLoaded = true;
    }

    [RelayCommand]
    private void OpenTickets(EmployeeReportRow? row)
    {
        if (row == null) return;
        // Other overlays and any open receipt are cleared so the ticket list shows alone.
        IsSmsOpen = false;
        IsProductAuditOpen = false;
        IsTicketDetailOpen = false;
        SelectedTicket = null;
        ReceiptPreview = null;
        ReprintStatus = string.Empty;

        TicketStaffName = row.Name;
        IsTicketsOpen = true;

        // With an EmployeeId the period's orders are filtered, and an order with no EmployeeId
        // compares as 0. Without one, every period order is listed.
        var scoped = row.EmployeeId.HasValue
            ? _orders.Where(o => o.EmployeeId.GetValueOrDefault() == row.EmployeeId!.Value)
            : _orders;
        // Newest first, using PaidAt when set, else CreatedAt.
        var tickets = scoped.OrderByDescending(o => o.PaidAt ?? o.CreatedAt).ToList();
        PeriodTickets = new ObservableCollection<EmployeeTicketRow>(
            tickets.Select(EmployeeTicketRow.From));
        TicketListCount = tickets.Count;
        TicketListTotal = tickets.Sum(o => o.Total);
        // One ticket totalling 40 reads "1 ticket · $40.00 · Mar 3 – Mar 9" in a US culture.
        StatusMessage = tickets.Count == 0
            ? $"No tickets for {row.Name} in {PeriodLabel}."
            : $"{tickets.Count} ticket{(tickets.Count == 1 ? "" : "s")} · {TicketListTotal:C} · {PeriodLabel}";
    }

    [RelayCommand]
    private void CloseTickets()
    {
        // Closing the list also closes the audit and any ticket detail above it.
        IsTicketDetailOpen = false;
        IsTicketsOpen = false;
        IsProductAuditOpen = false;
        SelectedTicket = null;
        ReceiptPreview = null;
        ReprintStatus = string.Empty;
    }

    [RelayCommand]
    private void CloseProductAudit()
    {
        // The ticket list state is left as it was.
        IsTicketDetailOpen = false;
        IsProductAuditOpen = false;
    }

    [RelayCommand]
    private async Task OpenProductAuditAsync(ProductReportRow? row)
    {
        // Manual items have no positive ProductId, so they pass only when NamedManual, and are
        // then matched by name.
        if (row == null || (row.ProductId <= 0 && !row.NamedManual)) return;
        IsSmsOpen = false;
        IsTicketsOpen = false;
        IsTicketDetailOpen = false;
        SelectedTicket = null;
        ReceiptPreview = null;
        ReprintStatus = string.Empty;

        // Kept after this method so trail tickets opened later match lines on the same product.
        _auditProductId = row.ProductId;
        _auditSku = row.Sku ?? string.Empty;
        _auditMatchName = string.IsNullOrWhiteSpace(row.MatchName) ? row.Name : row.MatchName!;
        ProductAuditName = row.Name;
        ProductAuditSold = $"{row.QtySold:0.##} sold in {PeriodLabel}";
        ProductAuditStock = $"{row.StockOnHand:0.##} in stock";
        ProductAuditRevenue = row.Amount.ToString("C");
        ProductAuditLifetime = "Loading lifetime activity…";
        ProductAuditManualHint = row.NamedManual
            ? "M on the receipt means this was typed as a manual item."
            : string.Empty;
        OnPropertyChanged(nameof(HasProductAuditManualHint));
        // The panel opens with empty lists and loading text before any await, so it shows at once.
        ProductStaffRows = new ObservableCollection<ProductStaffSoldRow>();
        ProductAuditTrail = new ObservableCollection<ProductAuditTrailRow>();
        IsProductAuditOpen = true;

        IReadOnlyList<SaleOrder> allOrders = Array.Empty<SaleOrder>();
        try
        {
            // Up to 400 history orders; a manual item also passes its match name. A failed read is
            // swallowed into an empty list.
            allOrders = await _sales.GetProductHistoryAsync(
                row.ProductId,
                400,
                row.NamedManual ? _auditMatchName : null);
        }
        catch
        {
            allOrders = Array.Empty<SaleOrder>();
        }

        var hits = allOrders
            .Select(o => (Order: o, Lines: TicketReceiptPreview.MatchingLines(o, _auditProductId, _auditMatchName)))
            .Where(h => h.Lines.Count > 0)
            .OrderByDescending(h => h.Order.PaidAt ?? h.Order.CreatedAt)
            .ToList();
        // With no matching history, the current period's orders stand in, so lifetime figures are
        // at least the period's.
        if (hits.Count == 0)
        {
            hits = _orders
                .Select(o => (Order: o, Lines: TicketReceiptPreview.MatchingLines(o, _auditProductId, _auditMatchName)))
                .Where(h => h.Lines.Count > 0)
                .OrderByDescending(h => h.Order.PaidAt ?? h.Order.CreatedAt)
                .ToList();
        }

        // Lifetime figures count the whole history, leaving out voided tickets as the period does.
        var soldHits = hits.Where(h => h.Order.Status != OrderStatus.Voided).ToList();
        // Two non-voided hits with quantities 2 and 1.5 give "3.5 sold all-time".
        var lifetimeQty = soldHits.Sum(h => h.Lines.Sum(l => l.Quantity));
        var lifetimeAmount = soldHits.Sum(h => h.Lines.Sum(l => l.LineTotal));
        ProductAuditLifetime = $"{lifetimeQty:0.##} sold all-time  ·  {lifetimeAmount:C}";

        // The staff breakdown uses only the loaded period orders, not the fetched history.
        var saleEvents = _orders
            .Select(o => (Order: o, Lines: TicketReceiptPreview.MatchingLines(o, _auditProductId, _auditMatchName)))
            .Where(h => h.Lines.Count > 0)
            .ToList();

        // Orders without an EmployeeId group under key 0. The name comes from the group's first
        // order, and g.Count() counts tickets, not lines.
        var staffLines = saleEvents
            .GroupBy(e => e.Order.EmployeeId ?? 0)
            .Select(g =>
            {
                var lines = g.SelectMany(e => e.Lines).ToList();
                return new ProductStaffSoldRow
                {
                    Name = g.First().Order.Employee?.FullName ?? "Unassigned",
                    QtyText = $"{lines.Sum(l => l.Quantity):0.##} sold · {g.Count()} ticket{(g.Count() == 1 ? "" : "s")}",
                    AmountText = lines.Sum(l => l.LineTotal).ToString("C"),
                    Amount = lines.Sum(l => l.LineTotal),
                };
            })
            .OrderByDescending(r => r.Amount)
            .ThenBy(r => r.Name);
        ProductStaffRows = new ObservableCollection<ProductStaffSoldRow>(staffLines);

        IReadOnlyList<InventoryAdjustment> adjustments = Array.Empty<InventoryAdjustment>();
        try
        {
            // An early fixed start and an end one day past today bring in adjustments dated today.
            // Failures give an empty list.
            adjustments = await _inventory.GetForProductAsync(
                row.ProductId,
                new DateTime(2000, 1, 1),
                DateTime.Today.AddDays(1));
        }
        catch
        {
            adjustments = Array.Empty<InventoryAdjustment>();
        }

        // Sale hits and stock adjustments merge into one trail, newest first by SortAt.
        var trail = hits
            .Select(ProductAuditTrailRow.FromSale)
            .Concat(adjustments.Select(ProductAuditTrailRow.FromAdjustment))
            .OrderByDescending(a => a.SortAt)
            .ToList();
        ProductAuditTrail = new ObservableCollection<ProductAuditTrailRow>(trail);
    }

    [RelayCommand]
    private async Task OpenProductTrailTicketAsync(ProductAuditTrailRow? row)
    {
        // Only sale rows that carry an order open a receipt.
        if (row == null || !row.IsSale || row.Order == null) return;
        // The full ticket is reloaded when found, else the trail's copy is used. Missing Employee
        // and Customer are filled from that copy.
        var full = await _sales.GetByIdAsync(row.TicketId) ?? row.Order;
        full.Employee ??= row.Order.Employee;
        full.Customer ??= row.Order.Customer;
        // The row's own product id wins; otherwise the audited product is used.
        var productId = row.ProductId > 0 ? row.ProductId : _auditProductId;
        // If the loaded ticket has no line matching the product, name or SKU, nothing opens.
        if (TicketReceiptPreview.MatchingLines(full, productId, _auditMatchName, _auditSku).Count == 0)
            return;

        SelectedTicket = full;
        // Unlike OpenTicketDetailAsync, the product id, match name and SKU go to the preview.
        ReceiptPreview = TicketReceiptPreview.From(full, _salon, productId, _auditMatchName, _auditSku);
        ReprintStatus = string.Empty;
        IsTicketDetailOpen = true;
    }

    [RelayCommand]
    private async Task OpenTicketDetailAsync(EmployeeTicketRow? row)
    {
        if (row == null) return;
        // Same reload and fallback as the trail path, but no product filter applies.
        var full = await _sales.GetByIdAsync(row.Id) ?? row.Order;
        full.Employee ??= row.Order.Employee;
        full.Customer ??= row.Order.Customer;

        SelectedTicket = full;
        ReceiptPreview = TicketReceiptPreview.From(full, _salon, null, null, null);
        ReprintStatus = string.Empty;
        IsTicketDetailOpen = true;
    }

    [RelayCommand]
    private void CloseTicketDetail()
    {
        // SelectedTicket and ReceiptPreview stay set, and the list or audit beneath stays open.
        IsTicketDetailOpen = false;
        ReprintStatus = string.Empty;
    }

    [RelayCommand]
    private async Task ReprintTicketAsync()
    {
        if (SelectedTicket == null) return;
        // Settings are read afresh on each reprint. The string Print returns is shown both in the
        // detail and on the desk status line.
        var settings = await _settings.GetAsync();
        ReprintStatus = _receipts.Print(SelectedTicket, settings, null);
        StatusMessage = ReprintStatus;
    }
}
