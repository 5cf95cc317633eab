/*
 * Converts customers and their sale history between the repository and JSON files, CSV files or a
 * SQL Server database. File export groups history by customer sync id and writes either a JSON
 * array of CustomerFileRow objects or a CSV that follows the fixed Headers order. File import
 * parses the file into CustomerFileRow objects and turns each one into a Customer. It upserts
 * those customers before importing any sales, which it gathers from each row's structured Sales
 * list and from its SaleHistory text. Number and date text is parsed with the invariant culture
 * first and the current culture second.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.DataTransfer;

namespace dalsaNo.Services;

/// <summary>Moves customers plus imported sale history through JSON, CSV, or SQL Server.</summary>
public sealed class CustomerTransferService : ICustomerTransferService
{
    /// <summary>
    /// The repository is the only state the service holds; every helper below is static and works
    /// only on its arguments.
    /// </summary>
    private readonly ICustomerRepository _customers;

    public CustomerTransferService(ICustomerRepository customers)
    {
        _customers = customers;
    }

    /// <summary>
    /// Sets the CSV column order on export; Field maps each of these names to a value, and any
    /// other name gives an empty string.
    /// </summary>
    private static readonly string[] Headers =
    [
        "FullName", "Phone", "Email", "Address", "Notes", "Birthday", "LoyaltyPoints", "StoreCredit",
        "HouseBalance", "CreditLimit", "TermsDays", "Tier", "TaxExemptNumber", "MarketingOptIn",
        "IsActive", "PreferredContact", "SaleHistory"
    ];
    /// <summary>
    /// Case-insensitive names let a JSON file with "fullname" or "FULLNAME" still fill FullName on
    /// import.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// Keeps every scalar as text so JSON and CSV rows go through the same lenient parsing in
    /// ToCustomer; unparseable values fall back to defaults instead of failing the import.
    /// </summary>
    private sealed class CustomerFileRow
    {
        public string? FullName { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? Notes { get; set; }
        public string? Birthday { get; set; }
        public string? LoyaltyPoints { get; set; }
        public string? StoreCredit { get; set; }
        public string? HouseBalance { get; set; }
        public string? CreditLimit { get; set; }
        public string? TermsDays { get; set; }
        public string? Tier { get; set; }
        public string? TaxExemptNumber { get; set; }
        public string? MarketingOptIn { get; set; }
        public string? IsActive { get; set; }
        public string? PreferredContact { get; set; }
        public string? SaleHistory { get; set; }
        /// <summary>
        /// Only JSON fills this list; CSV rows carry history in SaleHistory. An explicit JSON null
        /// can replace the empty default, which is why the import loop reads it with ?? [].
        /// </summary>
        public List<CustomerHistorySale> Sales { get; set; } = [];
    }

    public async Task<string> ExportFileAsync(string path)
    {
        var rows = await _customers.ListAllAsync().ConfigureAwait(false);
        var history = await _customers.ListHistoryAsync().ConfigureAwait(false);
        // Sales with a null CustomerSyncId are grouped under the empty key, and SalesFor looks up
        // a customer whose SyncId is null under that same key.
        var salesBySync = history.GroupBy(s => s.CustomerSyncId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            // Each JSON object carries both the structured Sales list and the one-line SaleHistory
            // summary built in ToDto.
            var data = rows.Select(row => ToDto(row, SalesFor(salesBySync, row))).ToList();
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(data, Json)).ConfigureAwait(false);
        }
        else
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", Headers));
            // ParseCsv splits lines before quotes, so a line break in a cell is written as a space.
            foreach (var row in rows)
                sb.AppendLine(string.Join(",", Headers.Select(h => Csv(Field(row, h, SalesFor(salesBySync, row)).ReplaceLineEndings(" ")))));
            // Encoding.UTF8 writes a byte-order mark; ReadAllTextAsync detects and drops it on
            // import, so the first header still matches by name.
            await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8).ConfigureAwait(false);
        }

        // The sales count is the whole history list, including sales that match no exported
        // customer.
        return $"Exported {rows.Count:N0} customers and {history.Count:N0} sales.";
    }

    public async Task<string> ImportFileAsync(string path)
    {
        // Any path not ending in .json is read as CSV. A JSON file whose content is null
        // deserializes to null and becomes an empty list.
        var rows = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? JsonSerializer.Deserialize<List<CustomerFileRow>>(await File.ReadAllTextAsync(path).ConfigureAwait(false), Json) ?? []
            : ParseCsv(await File.ReadAllTextAsync(path).ConfigureAwait(false));

        // Rows whose trimmed name is empty are dropped here, and their sales are dropped with
        // them.
        var pairs = rows.Select(row => (Row: row, Customer: ToCustomer(row))).Where(pair => pair.Customer.FullName.Length > 0).ToList();
        var customers = pairs.Select(pair => pair.Customer).ToList();
        // Customers are upserted before any history is built, and the same Customer objects are
        // later passed to ImportHistoryAsync.
        var result = await _customers.UpsertImportedAsync(customers).ConfigureAwait(false);
        var imported = new List<CustomerHistorySale>();
        foreach (var pair in pairs)
        {
            foreach (var sale in pair.Row.Sales ?? [])
            {
                // ??= fills contact details only where the sale has none, so values already
                // present in the file win.
                sale.Phone ??= pair.Row.Phone;
                sale.Email ??= pair.Row.Email;
                if (string.IsNullOrWhiteSpace(sale.CustomerSyncId))
                    sale.CustomerSyncId = pair.Customer.SyncId;
                imported.Add(sale);
            }
            // Text history is added after the structured sales of the same row, and each parsed
            // sale is tied to that row's customer.
            imported.AddRange(ParseHistory(pair.Row.SaleHistory, pair.Customer));
        }

        var added = await _customers.ImportHistoryAsync(imported, customers).ConfigureAwait(false);
        return $"Imported {result.Added:N0} new, updated {result.Updated:N0}, and added {added:N0} sales. Notes, credit, and debit are kept when the file has them.";
    }

    public async Task<string> ExportSqlAsync(PosSqlLogin login)
    {
        var rows = await _customers.ListAllAsync().ConfigureAwait(false);
        var history = await _customers.ListHistoryAsync().ConfigureAwait(false);
        // The returned count comes from the SQL writer, while the sales figure is the size of the
        // history list that was handed to it.
        var count = await PosSqlServerTransfer.WriteCustomersAsync(login, rows, history).ConfigureAwait(false);
        return $"Exported {count:N0} customers and {history.Count:N0} sales to {login.Server} / {login.Database}.";
    }

    public async Task<string> ImportSqlAsync(PosSqlLogin login)
    {
        var package = await PosSqlServerTransfer.ReadCustomerPackageAsync(login).ConfigureAwait(false);
        // SQL import keeps the same order as file import: upsert the customers, then import sales
        // against them.
        var result = await _customers.UpsertImportedAsync(package.Customers).ConfigureAwait(false);
        var added = await _customers.ImportHistoryAsync(package.Sales, package.Customers).ConfigureAwait(false);
        return $"Imported {result.Added:N0} new, updated {result.Updated:N0}, and added {added:N0} sales. Notes, credit, and debit are kept when SQL Server has them.";
    }

    /// <summary>
    /// Returns the shared grouped list itself, or a new empty list when the customer has no sales.
    /// </summary>
    private static List<CustomerHistorySale> SalesFor(Dictionary<string, List<CustomerHistorySale>> bySync, Customer row)
        => bySync.TryGetValue(row.SyncId ?? string.Empty, out var sales) ? sales : [];

    /// <summary>
    /// Amounts use "0.##", so 10 becomes "10" and 12.5 becomes "12.5". The SaleHistory summary is
    /// null when there are no sales, so an empty summary cell is not written.
    /// </summary>
    private static CustomerFileRow ToDto(Customer row, IReadOnlyList<CustomerHistorySale> sales) => new()
    {
        FullName = row.FullName, Phone = row.Phone, Email = row.Email, Address = row.Address, Notes = row.Notes,
        Birthday = row.Birthday?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        LoyaltyPoints = row.LoyaltyPoints.ToString("0.##", CultureInfo.InvariantCulture),
        StoreCredit = row.StoreCredit.ToString("0.##", CultureInfo.InvariantCulture),
        HouseBalance = row.HouseBalance.ToString("0.##", CultureInfo.InvariantCulture),
        CreditLimit = row.CreditLimit.ToString("0.##", CultureInfo.InvariantCulture),
        TermsDays = row.TermsDays.ToString(CultureInfo.InvariantCulture),
        Tier = row.Tier.ToString(),
        TaxExemptNumber = row.TaxExemptNumber,
        MarketingOptIn = row.MarketingOptIn ? "true" : "false",
        IsActive = row.IsActive ? "true" : "false",
        PreferredContact = row.PreferredContact,
        Sales = [.. sales],
        SaleHistory = sales.Count == 0
            ? null
            : string.Join(" | ", sales.Select(s => $"{s.CreatedAt:yyyy-MM-dd} #{s.OrderNumber} {s.Total.ToString("0.00", CultureInfo.InvariantCulture)}"))
    };

    private static Customer ToCustomer(CustomerFileRow row)
    {
        // If parsing fails, tier keeps the enum's default value. Matching ignores case, and
        // Enum.TryParse also accepts numeric text.
        _ = Enum.TryParse<CustomerTier>(row.Tier, true, out var tier);
        // Defaults applied here: TermsDays becomes 30 when missing, unparseable or not positive.
        // MarketingOptIn and IsActive are true unless the text is a false word. PreferredContact
        // becomes "SMS" when blank.
        return new Customer
        {
            FullName = (row.FullName ?? string.Empty).Trim(),
            Phone = Blank(row.Phone), Email = Blank(row.Email), Address = Blank(row.Address), Notes = Blank(row.Notes),
            Birthday = ParseDate(row.Birthday), LoyaltyPoints = ParseDec(row.LoyaltyPoints),
            StoreCredit = ParseDec(row.StoreCredit), HouseBalance = ParseDec(row.HouseBalance),
            CreditLimit = ParseDec(row.CreditLimit), TermsDays = int.TryParse(row.TermsDays, CultureInfo.InvariantCulture, out var terms) && terms > 0 ? terms : 30,
            Tier = tier, TaxExemptNumber = Blank(row.TaxExemptNumber), MarketingOptIn = !IsFalse(row.MarketingOptIn),
            IsActive = !IsFalse(row.IsActive), PreferredContact = Blank(row.PreferredContact) ?? "SMS"
        };
    }

    private static List<CustomerFileRow> ParseCsv(string text)
    {
        // Lines are split outside quotes only, so a quoted cell holding a line break stays in one
        // row; blank lines are skipped.
        var lines = SplitRecords(text.Replace("\r\n", "\n").Replace('\r', '\n'));
        // A file with no non-empty records gives no rows and so no customers.
        if (lines.Length == 0) return [];
        var headers = SplitCsv(lines[0]);
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Header names are trimmed, and if a name appears twice the later column wins.
        for (var i = 0; i < headers.Count; i++) map[headers[i].Trim()] = i;
        var rows = new List<CustomerFileRow>();
        for (var i = 1; i < lines.Length; i++)
        {
            var cells = SplitCsv(lines[i]);
            rows.Add(new CustomerFileRow
            {
                FullName = Cell(map, cells, "FullName", "Name", "CustomerName"),
                Phone = Cell(map, cells, "Phone", "PhoneNumber", "Mobile"),
                Email = Cell(map, cells, "Email", "EmailAddress"),
                Address = Cell(map, cells, "Address", "Address1"),
                Notes = Cell(map, cells, "Notes", "Note"),
                Birthday = Cell(map, cells, "Birthday"),
                LoyaltyPoints = Cell(map, cells, "LoyaltyPoints", "Points"),
                StoreCredit = Cell(map, cells, "StoreCredit", "Credit"),
                HouseBalance = Cell(map, cells, "HouseBalance", "Balance"),
                CreditLimit = Cell(map, cells, "CreditLimit"),
                TermsDays = Cell(map, cells, "TermsDays"),
                Tier = Cell(map, cells, "Tier"),
                TaxExemptNumber = Cell(map, cells, "TaxExemptNumber"),
                MarketingOptIn = Cell(map, cells, "MarketingOptIn"),
                IsActive = Cell(map, cells, "IsActive", "Active"),
                PreferredContact = Cell(map, cells, "PreferredContact"),
                SaleHistory = Cell(map, cells, "SaleHistory", "Sales", "Tickets")
            });
        }
        return rows;
    }

    /// <summary>
    /// Quote state flips on every double quote, so an escaped "" flips it twice and leaves it
    /// unchanged. In "a\nb",c the newline falls inside quotes and the text stays one record.
    /// </summary>
    private static string[] SplitRecords(string text)
    {
        var records = new List<string>();
        var record = new StringBuilder();
        var quoted = false;
        foreach (var ch in text)
        {
            if (ch == '"') quoted = !quoted;
            if (ch == '\n' && !quoted)
            {
                // Empty records are skipped, so blank lines vanish. A line holding only spaces is
                // not empty and is kept.
                if (record.Length > 0) records.Add(record.ToString());
                record.Clear();
            }
            else record.Append(ch);
        }
        if (record.Length > 0) records.Add(record.ToString());
        return records.ToArray();
    }

    /// <summary>
    /// Matches the CSV header names exactly; the SaleHistory text uses the same "date #order total"
    /// pieces, joined by " | ", that ParseHistory reads back.
    /// </summary>
    private static string Field(Customer row, string header, IReadOnlyList<CustomerHistorySale> sales) => header switch
    {
        "FullName" => row.FullName, "Phone" => row.Phone ?? string.Empty, "Email" => row.Email ?? string.Empty,
        "Address" => row.Address ?? string.Empty, "Notes" => row.Notes ?? string.Empty,
        "Birthday" => row.Birthday?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
        "LoyaltyPoints" => row.LoyaltyPoints.ToString("0.##", CultureInfo.InvariantCulture),
        "StoreCredit" => row.StoreCredit.ToString("0.##", CultureInfo.InvariantCulture),
        "HouseBalance" => row.HouseBalance.ToString("0.##", CultureInfo.InvariantCulture),
        "CreditLimit" => row.CreditLimit.ToString("0.##", CultureInfo.InvariantCulture),
        "TermsDays" => row.TermsDays.ToString(CultureInfo.InvariantCulture), "Tier" => row.Tier.ToString(),
        "TaxExemptNumber" => row.TaxExemptNumber ?? string.Empty,
        "MarketingOptIn" => row.MarketingOptIn ? "true" : "false", "IsActive" => row.IsActive ? "true" : "false",
        "PreferredContact" => row.PreferredContact,
        "SaleHistory" => sales.Count == 0
            ? string.Empty
            : string.Join(" | ", sales.Select(s => $"{s.CreatedAt:yyyy-MM-dd} #{s.OrderNumber} {s.Total.ToString("0.00", CultureInfo.InvariantCulture)}")),
        _ => string.Empty
    };

    /// <summary>
    /// Missing headers, short rows and blank cells all give null, which ToCustomer treats as
    /// absent.
    /// </summary>
    private static string? Cell(Dictionary<string, int> map, List<string> cells, params string[] names)
    {
        foreach (var name in names)
        {
            if (map.TryGetValue(name, out var index) && index >= 0 && index < cells.Count)
            {
                var value = cells[index].Trim();
                if (value.Length > 0) return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Inside quotes, "" becomes one quote and a lone quote ends the quoted part. For example "a
    /// ""b""",c splits into [a "b"] and [c]. A trailing comma adds an empty final cell.
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(ch);
        }
        // The last cell is added after the loop, so an empty line still yields one empty cell.
        cells.Add(cell.ToString());
        return cells;
    }

    private static string Csv(string? value)
    {
        var text = value ?? string.Empty;
        // Only a comma, a quote or \n triggers quoting. Export has already turned line breaks into
        // spaces, so a lone carriage return never reaches this check.
        return text.Contains(',') || text.Contains('"') || text.Contains('\n') ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }

    /// <summary>
    /// Each " | "-separated part is read as a date, then #, then an order number, then an optional
    /// amount. Parts without # or with an empty order number are skipped. An amount like $12.50
    /// loses its $ and parses to 12.50.
    /// </summary>
    private static IEnumerable<CustomerHistorySale> ParseHistory(string? text, Customer customer)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        foreach (var part in text.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var marker = part.IndexOf('#');
            if (marker < 0) continue;
            var date = part[..marker].Trim();
            var rest = part[(marker + 1)..].Trim();
            var split = rest.IndexOf(' ');
            var order = split < 0 ? rest : rest[..split];
            var money = split < 0 ? string.Empty : rest[(split + 1)..].Trim().TrimStart('$');
            if (order.Length == 0) continue;
            var amount = ParseDec(money);
            // The order number is cut to 32 characters, but SyncId uses the full order text. A
            // missing or unreadable date becomes the current time.
            yield return new CustomerHistorySale
            {
                CustomerSyncId = customer.SyncId, Phone = customer.Phone, Email = customer.Email,
                OrderNumber = order.Length > 32 ? order[..32] : order, SyncId = "csv-" + order,
                CreatedAt = ParseDate(date) ?? DateTime.Now, Subtotal = amount, Total = amount, Notes = "Imported sale",
                Lines = [new CustomerHistoryLine { Name = "Sale", Quantity = 1, UnitPrice = amount, LineTotal = amount }]
            };
        }
    }

    /// <summary>
    /// Whitespace-only text becomes null; any other value is trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// The first try rejects thousands separators, so "1,5" fails under the invariant culture and
    /// can then parse as 1.5 under a comma-decimal current culture. Text that fails both tries
    /// becomes 0.
    /// </summary>
    private static decimal ParseDec(string? text)
        => decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value)
           || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value)
            ? value : 0m;
    /// <summary>
    /// The time of day is dropped. Null, blank or unparseable text gives null.
    /// </summary>
    private static DateTime? ParseDate(string? text)
        => string.IsNullOrWhiteSpace(text)
           || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date)
           && !DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out date)
            ? null : date.Date;
    /// <summary>
    /// Only "0", "false", "no" and "n" count as false, ignoring case and surrounding spaces, so a
    /// missing value reads as true.
    /// </summary>
    private static bool IsFalse(string? text) => (text ?? string.Empty).Trim().ToLowerInvariant() is "0" or "false" or "no" or "n";
}
