/*
 * Builds the product section of the reports screen from the loaded orders and catalog. Order lines
 * are grouped under a key that prefers a catalog match by SKU or name, then the line's product id,
 * and otherwise a normalized entered name. The groups become ProductReportRow items for the two
 * sold views. The other two views list products from _agingReport or _lowReport and take sold
 * totals from a lookup by product id. BuildProductVisuals picks the view from the ProductView
 * string, fills ProductRows and a single-column chart's axes and series, and always ends with
 * ApplyProductSearch.
 */
using System.Collections.ObjectModel;
using dalsaNo.Models;
using dalsaNo.ViewModels.Base;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;

namespace dalsaNo.ViewModels;

public partial class ReportsViewModel : ViewModelBase, IDeskRefresh
{
    /// <summary>
    /// Lines with zero quantity are dropped before grouping, and groups whose Qty is not positive
    /// are dropped afterwards. Keys compare case-insensitively.
    /// </summary>
    private List<SoldGroup> SoldGroups()
    {
        return _orders
            .SelectMany(order => order.Lines.Select(line => (Order: order, Line: line)))
            .Where(x => x.Line.Quantity != 0m)
            .GroupBy(x => SoldGroupKey(x.Line), StringComparer.OrdinalIgnoreCase)
            .Select(ToSoldGroup)
            .Where(g => g.Qty > 0m)
            .ToList();
    }

    /// <summary>
    /// Only id-keyed groups with a positive id enter the lookup. Groups that share an id are merged
    /// by summing Qty and Sales, and SoldBy comes from the first of them.
    /// </summary>
    private Dictionary<int, ProductSoldInfo> SoldLookup(IReadOnlyList<SoldGroup> groups)
    {
        return groups
            .Where(g => !g.NamedManual && g.ProductId > 0)
            .GroupBy(g => g.ProductId)
            .ToDictionary(
                g => g.Key,
                g => new ProductSoldInfo(g.Sum(x => x.Qty), g.Sum(x => x.Sales), g.First().SoldBy));
    }

    /// <summary>
    /// The catalog match is checked before the open-item test. So a line with SKU "OPEN" whose name
    /// equals a catalog product's name is still keyed "id:" plus that product's id.
    /// </summary>
    private string SoldGroupKey(SaleLine line)
    {
        var product = MatchCatalogProduct(line);
        if (product is not null)
        {
            return "id:" + product.Id;
        }

        if (IsManualLine(line))
        {
            return "name:" + ManualNameKey(line.ProductName);
        }

        var productId = ResolveSoldProductId(line);
        // A non-manual line with no catalog match and no positive id gets a name key rather than
        // merging with others under "id:0".
        if (productId <= 0)
        {
            return "name:" + ManualNameKey(line.ProductName);
        }

        return "id:" + productId;
    }

    /// <summary>
    /// A line is manual when its trimmed SKU is "OPEN" in any case, or when an open-item id is set
    /// (greater than 0) and equals the line's ProductId.
    /// </summary>
    private bool IsManualLine(SaleLine line)
    {
        return string.Equals((line.Sku ?? string.Empty).Trim(), "OPEN", StringComparison.OrdinalIgnoreCase)
            || (_openItemId > 0 && line.ProductId == _openItemId);
    }

    /// <summary>
    /// The SKU is tried first, and a blank or "OPEN" SKU skips that step. The name match trims only
    /// the line's name and ignores case. When several catalog products match, the first in catalog
    /// order wins.
    /// </summary>
    private Product? MatchCatalogProduct(SaleLine line)
    {
        var sku = DistinctSoldSku(line.Sku);
        if (sku is not null)
        {
            var bySku = _catalog.FirstOrDefault(p =>
                !string.IsNullOrWhiteSpace(p.Sku) && p.Sku.Equals(sku, StringComparison.OrdinalIgnoreCase));
            if (bySku is not null)
            {
                return bySku;
            }
        }

        var name = (line.ProductName ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return null;
        }

        return _catalog.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null or blank names all collapse to "open item", so unnamed manual lines share one group.
    /// </summary>
    private static string ManualNameKey(string? name)
    {
        var key = (name ?? string.Empty).Trim().ToLowerInvariant();
        return key.Length != 0 ? key : "open item";
    }

    private static string? DistinctSoldSku(string? sku)
    {
        var trimmed = (sku ?? string.Empty).Trim();
        if (trimmed.Length == 0 || trimmed.Equals("OPEN", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return trimmed;
    }

    /// <summary>
    /// A manual line never returns its own ProductId, so the open-item id never becomes a product
    /// key. It can still resolve through a catalog match.
    /// </summary>
    private int ResolveSoldProductId(SaleLine line)
    {
        if (!IsManualLine(line) && line.ProductId > 0)
        {
            return line.ProductId;
        }

        return MatchCatalogProduct(line)?.Id ?? 0;
    }

    /// <summary>
    /// Every catalog product gets a row whether sold or not. Sold groups that no product claimed
    /// are then appended after the catalog rows.
    /// </summary>
    private List<ProductReportRow> AllProductRows(IReadOnlyList<SoldGroup> groups)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byId = groups
            .Where(g => !g.NamedManual && g.ProductId > 0)
            .GroupBy(g => g.ProductId)
            .ToDictionary(g => g.Key, g => g.First());
        var byName = groups
            .GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var catalogById = _catalog.ToDictionary(p => p.Id);

        var rows = new List<ProductReportRow>(_catalog.Count);
        foreach (var product in _catalog)
        {
            // A product is matched by id first, then by group name. byName keeps the first group
            // per name, so a manual group named like a product attaches to that product's row.
            if (!byId.TryGetValue(product.Id, out var sold))
            {
                byName.TryGetValue(product.Name, out sold);
            }

            if (sold is not null)
            {
                // The claimed key uses the same "id:"/"name:" form as SoldRowKey, so the second
                // loop skips this group.
                used.Add(SoldRowKey(sold));
            }

            rows.Add(ToProductRow(product.Id, product, sold, product.Name, false));
        }

        // HashSet.Add returns false for keys already claimed or already appended, so each key
        // yields at most one extra row.
        foreach (var group in groups.Where(g => used.Add(SoldRowKey(g))))
        {
            // product stays null for name-keyed groups and uncatalogued ids, and ToProductRow then
            // falls back to the group's name.
            catalogById.TryGetValue(group.ProductId, out var product);
            rows.Add(ToProductRow(group.ProductId, product, group, group.Name, group.NamedManual));
        }

        return rows
            .OrderByDescending(r => r.QtySold)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A null take returns every group. Each row's product is found by a linear search of the
    /// catalog.
    /// </summary>
    private List<ProductReportRow> SoldProductRows(IReadOnlyList<SoldGroup> groups, int? take)
    {
        var ordered = groups
            .Select(g => ToProductRow(g.ProductId, _catalog.FirstOrDefault(p => p.Id == g.ProductId), g, g.Name, g.NamedManual))
            .OrderByDescending(r => r.Quantity)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase);

        return take is int count ? ordered.Take(count).ToList() : ordered.ToList();
    }

    private static string SoldRowKey(SoldGroup group)
    {
        return !group.NamedManual
            ? "id:" + group.ProductId
            : "name:" + ManualNameKey(group.Name);
    }

    private ProductReportRow ToProductRow(int productId, Product? product, SoldGroup? sold, string fallbackName, bool namedManual)
    {
        var qty = sold?.Qty ?? 0m;
        var sales = sold?.Sales ?? 0m;
        // An unsold row reads "Not sold in this range". A sold row whose SoldBy is null reads
        // "Unassigned".
        var soldBy = qty > 0m ? sold?.SoldBy ?? "Unassigned" : "Not sold in this range";
        var soldName = sold?.Name;
        var enteredName = (string.IsNullOrWhiteSpace(soldName) ? fallbackName : soldName) ?? "Item";

        // Manual rows keep the entered name even when a catalog product was found, and are then
        // passed through MarkManual.
        var name = product is null || namedManual ? enteredName : product.Name;
        if (namedManual)
        {
            name = SaleLine.MarkManual(name, true);
        }

        var summary = qty > 0m ? $"{qty:0.##} sold  ·  {soldBy}  ·  {sales:C}" : "Not sold in this range";
        var stock = product?.Quantity ?? 0m;

        // MatchName holds the unmarked, trimmed entered name for manual rows. Manual rows report
        // zero stock and an empty SKU and barcode. For example, qty 3 and sales 12.5 give a
        // summary of "3 sold  ·  Unassigned  ·  " followed by 12.5 in the current culture's
        // currency format.
        return new ProductReportRow
        {
            ProductId = productId,
            Name = name,
            MatchName = namedManual ? enteredName.Trim() : name,
            QtySold = qty,
            StockOnHand = product is not null && !namedManual ? product.Quantity : 0m,
            SoldBy = soldBy,
            Sku = namedManual ? string.Empty : product?.Sku ?? sold?.Sku ?? string.Empty,
            Barcode = namedManual ? string.Empty : product?.Barcode ?? string.Empty,
            NamedManual = namedManual,
            Detail = namedManual ? summary + "  ·  entered as open item" : $"{summary}  ·  {stock:0.##} in stock",
            Quantity = qty,
            Amount = sales,
            ValueText = qty > 0m
                ? sales.ToString("C")
                : namedManual ? "Open item" : $"{stock:0.##} in stock",
        };
    }

    private void BuildProductVisuals()
    {
        var groups = SoldGroups();
        // The lookup is built once and is read only by the aging and remaining views.
        var sold = SoldLookup(groups);
        List<ProductReportRow> rows;
        decimal[] values;
        string[] labels;
        string seriesName;
        SKColor color;
        Axis yAxis;

        if (ProductView == "AllSold")
        {
            rows = AllProductRows(groups);
            // The table keeps every row, while the chart shows only the first 12 with a positive
            // quantity sold.
            var charted = rows.Where(r => r.QtySold > 0m).Take(12).ToList();
            labels = charted.Select(r => ShortLabel(r.Name)).ToArray();
            values = charted.Select(r => r.Quantity).ToArray();
            seriesName = "Qty sold";
            color = Teal;
            yAxis = QtyAxis();
        }
        else if (ProductView == "MostSold")
        {
            // The table is capped at 30 rows and the chart at its first 12.
            rows = SoldProductRows(groups, 30);
            var charted = rows.Take(12).ToList();
            labels = charted.Select(r => ShortLabel(r.Name)).ToArray();
            values = charted.Select(r => r.Quantity).ToArray();
            seriesName = "Qty sold";
            color = Teal;
            yAxis = QtyAxis();
        }
        else if (ProductView == "Aging")
        {
            rows = _agingReport
                .Select(p =>
                {
                    // The start date falls back to UpdatedAt when CreatedAt is null, and time of
                    // day is dropped so the dates compare by day.
                    var born = (p.CreatedAt ?? p.UpdatedAt).Date;
                    var last = p.UpdatedAt.Date;
                    // When the product has no entry in the lookup, info keeps its default value.
                    sold.TryGetValue(p.Id, out var info);
                    return new { Product = p, Born = born, Last = last, Sold = info };
                })
                .OrderBy(x => x.Last)
                .Take(20)
                .Select(x =>
                {
                    // Quantity carries the idle days so the chart plots them. A last update 10
                    // days before today gives 10 and "10 days".
                    var idleDays = (decimal)(DateTime.Today - x.Last).TotalDays;
                    var soldPart = x.Sold.Qty > 0m ? $"{x.Sold.Qty:0.##} sold in range · " : string.Empty;
                    // When the last update falls on the start date, the row reads as never sold.
                    return new ProductReportRow
                    {
                        ProductId = x.Product.Id,
                        Name = x.Product.Name,
                        QtySold = x.Sold.Qty,
                        StockOnHand = x.Product.Quantity,
                        Detail = x.Last == x.Born
                            ? $"{soldPart}On shelf since {x.Born:MMM d, yyyy} · never sold"
                            : $"{soldPart}Last sold {x.Last:MMM d, yyyy} · {x.Product.Quantity:0.##} left",
                        Quantity = idleDays,
                        Amount = x.Sold.Sales,
                        ValueText = $"{idleDays:0} days",
                    };
                })
                .ToList();
            labels = rows.Select(r => ShortLabel(r.Name)).ToArray();
            values = rows.Select(r => r.Quantity).ToArray();
            seriesName = "Days idle";
            color = Coral;
            yAxis = QtyAxis();
        }
        else
        {
            // The 20 products with the lowest quantity on hand are listed, and the chart plots
            // quantity on hand.
            rows = _lowReport
                .OrderBy(p => p.Quantity)
                .Take(20)
                .Select(p =>
                {
                    sold.TryGetValue(p.Id, out var info);
                    var soldPart = info.Qty > 0m ? $"{info.Qty:0.##} sold in range · " : string.Empty;
                    return new ProductReportRow
                    {
                        ProductId = p.Id,
                        Name = p.Name,
                        QtySold = info.Qty,
                        StockOnHand = p.Quantity,
                        Detail = $"{soldPart}{p.Quantity:0.##} on hand · reorder at {p.LowStockThreshold:0.##}",
                        Quantity = p.Quantity,
                        Amount = info.Sales,
                        ValueText = $"{p.Quantity:0.##} left",
                    };
                })
                .ToList();
            labels = rows.Select(r => ShortLabel(r.Name)).ToArray();
            values = rows.Select(r => r.Quantity).ToArray();
            seriesName = "On hand";
            color = Coral;
            yAxis = QtyAxis();
        }

        // _allSoldRows holds rows only for the AllSold view and is emptied for every other view.
        _allSoldRows = ProductView == "AllSold" ? rows : new List<ProductReportRow>();
        ProductRows = new ObservableCollection<ProductReportRow>(rows);
        ProductY = new[] { yAxis };

        // With nothing to chart, the series and x axes are cleared, but the table rows are still
        // set and filtered.
        if (labels.Length == 0)
        {
            ProductSeries = Array.Empty<ISeries>();
            ProductX = Array.Empty<Axis>();
            ApplyProductSearch();
            return;
        }

        ProductX = new[]
        {
            new Axis
            {
                // Labels are rotated 25 degrees when there are more than 5.
                Labels = labels,
                LabelsRotation = labels.Length > 5 ? 25 : 0,
                LabelsPaint = AxisPaint(),
            },
        };
        ProductSeries = new ISeries[]
        {
            new ColumnSeries<decimal>
            {
                Name = seriesName,
                Values = values,
                Fill = Paint(color),
                MaxBarWidth = 32,
            },
        };
        ApplyProductSearch();
    }
}
