/*
 * Moves a ticket rung up on a phone into this till and closes it afterwards, through the store
 * cloud's supply-station endpoints. TryParse splits a scanned receipt code into a store id, an
 * order id and an optional order number. LoadAsync fetches the ticket for those ids, and
 * CompleteAsync posts the total, payment and lines once the till has taken payment. Both calls
 * build a fresh HttpClient carrying the product header and, when the cloud session holds a token,
 * a bearer login.
 */
using System.Net.Http.Json;
using System.Text.Json;
using dalsaNo.Configuration;
using dalsaNo.Services.Onboarding;

namespace dalsaNo.Services;

/// <summary>One item of a phone (supply station) ticket.</summary>
public sealed class SupplyHandoffLine
{
    public string? Sku { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public decimal Quantity { get; set; } = 1m;
}

/// <summary>A ticket rung up on the phone and handed to this till by its receipt code.</summary>
public sealed class SupplyHandoffTicket
{
    public int OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string? CustomerName { get; set; }
    public decimal Discount { get; set; }
    public List<SupplyHandoffLine> Lines { get; set; } = new();
}

/// <summary>
/// Supply station handoff: the phone's receipt code (SUPPLY:{storeId}:{orderId}[:{orderNumber}])
/// loads the phone ticket from the store cloud into this till, and Pay marks it completed there.
/// </summary>
public sealed class SupplyStationHandoffService
{
    public const string Prefix = "SUPPLY:";
    /// <summary>
    /// Web defaults read camelCase JSON into these properties without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly SalonCheckinApiOptions _api;
    private readonly CloudSessionStore _session;

    public SupplyStationHandoffService(SalonCheckinApiOptions api, CloudSessionStore session)
    {
        _api = api;
        _session = session;
    }

    public static bool TryParse(string? code, out string storeId, out int orderId, out string orderNumber)
    {
        storeId = string.Empty;
        orderId = 0;
        orderNumber = string.Empty;
        var text = (code ?? string.Empty).Trim();
        if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // "SUPPLY:st42:17:A-9" gives store "st42", order 17 and number "A-9", while
        // "supply:st42:17" also parses, since the prefix ignores case, and leaves the number
        // empty. A non-numeric or zero order id fails.
        var parts = text[Prefix.Length..].Split(':');
        if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0])) return false;
        if (!int.TryParse(parts[1].Trim(), out orderId) || orderId <= 0) return false;
        storeId = parts[0].Trim();
        orderNumber = parts.Length > 2 ? parts[2].Trim() : string.Empty;
        return true;
    }

    public async Task<SupplyHandoffTicket> LoadAsync(string storeId, int orderId, CancellationToken cancellationToken = default)
    {
        using var http = Client();
        using var response = await http.GetAsync(Route(storeId, orderId), cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The phone ticket did not load ({(int)response.StatusCode}).");
        var ticket = await response.Content.ReadFromJsonAsync<SupplyHandoffTicket>(Json, cancellationToken).ConfigureAwait(false)
                     ?? throw new InvalidOperationException("The phone ticket was empty.");
        // When the body omits the order id, the requested one fills it in.
        if (ticket.OrderId <= 0) ticket.OrderId = orderId;
        // A ticket with no lines is treated as an error, not as an empty cart.
        if (ticket.Lines.Count == 0)
            throw new InvalidOperationException("The phone ticket has no items.");
        return ticket;
    }

    public async Task CompleteAsync(string storeId, int orderId, decimal total, string payment,
        IReadOnlyList<SupplyHandoffLine> lines, CancellationToken cancellationToken = default)
    {
        using var http = Client();
        using var response = await http.PostAsJsonAsync(Route(storeId, orderId) + "/complete",
            new { total, payment, lines }, Json, cancellationToken).ConfigureAwait(false);
        // This failure comes after payment was taken, so the message says the sale is paid but the
        // phone ticket stays open.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Paid here, but the phone ticket is still open ({(int)response.StatusCode}).");
    }

    private string Route(string storeId, int orderId)
    {
        // An empty BaseUrl falls back to a built-in host. Trailing slashes are trimmed so the
        // route joins with a single slash, and the store id is URL-escaped.
        var baseUrl = string.IsNullOrWhiteSpace(_api.BaseUrl) ? "https://api.cloudpos.example" : _api.BaseUrl.TrimEnd('/');
        return $"{baseUrl}/api/supply-station/{Uri.EscapeDataString(storeId)}/orders/{orderId}";
    }

    private HttpClient Client()
    {
        // The request timeout never drops below five seconds.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(5, _api.RequestTimeoutSeconds)) };
        http.DefaultRequestHeaders.Add("X-Product-Type", "pos");
        if (_session.AuthToken is { } token)
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return http;
    }
}
