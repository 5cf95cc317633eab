/*
 * Keeps a point-of-sale stock count and a cloud storefront in step, in both directions. A
 * background loop ticks every eight seconds. On each tick it pulls pending pickup orders and
 * subtracts their stock once the server accepts an "applied" mark. It then adds back stock for
 * orders the server lists for restoring, and republishes the storefront when stock has changed or
 * a weekly shelf is due. Publishing turns products, promotions and settings into a front-page
 * request and a batched catalog upload. Each part is sent only when its SHA-256 stamp differs from
 * the one saved in settings. The public order actions (ready, paid, hold, cancel, collect card)
 * share one sign-in path and refresh the waiting-orders event after success.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using dalsaNo.Configuration;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;

namespace dalsaNo.Services.Storefront;

/// <summary>
/// Holds no lock around its timers or the waiting-order set: only one loop task reads and writes
/// them, and the semaphore lets only one publish run at a time, whether it comes from the loop or
/// from a button.
/// </summary>
public sealed class StorefrontSyncService : IStorefrontSyncService, IDisposable
{
    /// <summary>
    /// Used for every outgoing request body and for the front-page stamp, so changing these options
    /// changes every stamp and forces one full republish.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWrite = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };
    /// <summary>
    /// Reads server replies without regard to property-name case, so fields such as orderNumber and
    /// OrderNumber both bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonRead = new() { PropertyNameCaseInsensitive = true };

    private readonly ISalonSettingsRepository _settings;
    private readonly IProductRepository _products;
    private readonly ICatalogProductRepository _catalog;
    private readonly ICategoryRepository _categories;
    private readonly IPromotionRepository _promotions;
    private readonly CloudRegistrationApiClient _authApi;
    private readonly CloudSessionStore _session;
    private readonly SalonCheckinApiOptions _apiOptions;
    private readonly IAuditService _audit;
    /// <summary>
    /// Admits one publish at a time, so a manual publish and an automatic one never build or post
    /// requests, or save settings, over each other.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Volatile because NotifyInventoryChanged can set it from any thread while the loop task reads
    /// and clears it.
    /// </summary>
    private volatile bool _publishQueued;
    /// <summary>
    /// Starts at MinValue, so a queued publish is due at once until NotifyInventoryChanged pushes
    /// it eight seconds out.
    /// </summary>
    private DateTime _nextPublishUtc = DateTime.MinValue;
    /// <summary>
    /// Starts at MinValue, so the first loop tick checks the weekly front-page picks immediately
    /// and later ticks check at most hourly.
    /// </summary>
    private DateTime _nextFrontPageCheckUtc = DateTime.MinValue;
    /// <summary>
    /// Receives the whole open-order list, not only the changes; subscribers rebuild their view
    /// from it.
    /// </summary>
    public event Action<IReadOnlyList<StorefrontPickupOrder>>? WaitingPickupOrdersChanged;
    /// <summary>
    /// Order numbers from the last fetch, compared without regard to case; RaiseWaitingIfChanged
    /// uses it to spot arrivals and departures.
    /// </summary>
    private readonly HashSet<string> _knownWaiting = new(StringComparer.OrdinalIgnoreCase);

    public StorefrontSyncService(
        ISalonSettingsRepository settings,
        IProductRepository products,
        ICatalogProductRepository catalog,
        ICategoryRepository categories,
        IPromotionRepository promotions,
        CloudRegistrationApiClient authApi,
        CloudSessionStore session,
        SalonCheckinApiOptions apiOptions,
        IAuditService audit)
    {
        _settings = settings;
        _products = products;
        _catalog = catalog;
        _categories = categories;
        _promotions = promotions;
        _authApi = authApi;
        _session = session;
        _apiOptions = apiOptions;
        _audit = audit;
    }

    public void Start()
    {
        // A second Start while a loop exists does nothing. Stop clears _loop, so a later Start
        // makes a fresh token source and loop.
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        // Task.Run keeps the loop's first awaits off the caller's thread; the task is kept only so
        // Start can tell that a loop is already running.
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // Cancelling ends the loop at its next cancellation check or delay; Stop returns without
        // waiting for the loop task to finish.
        _cts?.Cancel();
        _loop = null;
    }

    public void NotifyInventoryChanged()
    {
        _publishQueued = true;
        // Each call pushes the due time eight seconds past the latest change. A burst of sales
        // therefore gives one publish about eight seconds after the last one, not one per sale.
        _nextPublishUtc = DateTime.UtcNow.AddSeconds(8);
    }

    /// <summary>
    /// Passes manual: true, so this publish ignores the StorefrontEnabled switch (see
    /// PublishInternalAsync) but still waits its turn at the gate.
    /// </summary>
    public Task<(bool Ok, string Message)> PublishNowAsync(CancellationToken cancellationToken = default)
        => PublishInternalAsync(manual: true, cancellationToken);

    public async Task<IReadOnlyList<StorefrontPickupOrder>> GetOpenPickupOrdersAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        // Prefers the store ID saved in settings and falls back to the one in the API options;
        // FirstNonEmpty trims it.
        var storeId = FirstNonEmpty(settings.CloudSalonId, SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions));
        var token = await ResolveTokenAsync(settings, cancellationToken).ConfigureAwait(false);
        // With no store ID or no token the list is empty, not an error, so the loop and the UI
        // treat "not signed in" as "nothing waiting".
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(token))
            return Array.Empty<StorefrontPickupOrder>();

        return await FetchOrdersAsync(storeId, token, "pending=true", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Any failed HTTP status, empty body or body with no "orders" array gives an empty list. A
    /// body that is not valid JSON makes JsonDocument.Parse throw, and the caller sees that
    /// exception.
    /// </summary>
    private async Task<IReadOnlyList<StorefrontPickupOrder>> FetchOrdersAsync(
        string storeId,
        string token,
        string query,
        CancellationToken cancellationToken)
    {
        var baseUrl = ApiBase();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The query string is passed in whole: "pending=true" lists waiting orders and
        // "restore=true" lists orders whose stock goes back.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"{baseUrl}/api/storefront/{Uri.EscapeDataString(storeId.Trim())}/orders?{query}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return Array.Empty<StorefrontPickupOrder>();

        // An empty or whitespace body becomes "{}", so it ends as an empty list at the next check
        // instead of a parse exception.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        if (!doc.RootElement.TryGetProperty("orders", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<StorefrontPickupOrder>();

        var list = new List<StorefrontPickupOrder>();
        foreach (var el in arr.EnumerateArray())
        {
            var row = JsonSerializer.Deserialize<StorefrontPickupOrder>(el.GetRawText(), JsonRead);
            // Rows with no order number are dropped, because every later action (applied,
            // restored, ready) builds its URL from that number.
            if (row is null || string.IsNullOrWhiteSpace(row.OrderNumber)) continue;
            // The flag is set from the raw element only when it is a real JSON true or false. A
            // string or a missing value leaves the deserialized value as it was.
            if (el.TryGetProperty("inventoryApplied", out var inventoryApplied) &&
                (inventoryApplied.ValueKind is JsonValueKind.True or JsonValueKind.False))
                row.InventoryApplied = inventoryApplied.GetBoolean();
            // Lines are deserialized a second time from the raw element, so the list comes from
            // the "lines" array whenever one is present.
            if (el.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
                row.Lines = JsonSerializer.Deserialize<List<StorefrontPickupLine>>(lines.GetRawText(), JsonRead) ?? new();
            // Guarantees a non-null Lines, so the stock loops can run foreach on it without a null
            // check.
            row.Lines ??= Array.Empty<StorefrontPickupLine>();

            list.Add(row);
        }

        return list;
    }

    /// <summary>
    /// Returns a (success, message) pair for the UI instead of throwing on a server error. Network
    /// failures and cancellation still throw from SendAsync.
    /// </summary>
    public async Task<(bool Ok, string Message)> MarkPickupReadyAsync(string orderNumber, CancellationToken cancellationToken = default)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        var storeId = FirstNonEmpty(settings.CloudSalonId, SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions));
        var token = await ResolveTokenAsync(settings, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(token))
            return (false, "Sign in / Cloud store ID required.");
        if (string.IsNullOrWhiteSpace(orderNumber))
            return (false, "Order number required.");

        var baseUrl = ApiBase();
        // This call gets a 45-second timeout, longer than the 30 seconds of the other order
        // actions, because the server sends the ready SMS or email during the request.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{baseUrl}/api/storefront/{Uri.EscapeDataString(storeId.Trim())}/orders/{Uri.EscapeDataString(orderNumber.Trim())}/ready");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Takes the server's "error" field, then its "message" field, then falls back to the
            // status code, for example "HTTP 409".
            var err = CloudRegistrationApiClient.ReadJsonString(text, "error", "message") ?? $"HTTP {(int)response.StatusCode}";
            return (false, err);
        }

        // After the server accepts the change, the open list is fetched again so subscribers see
        // the order's new state without waiting for the next loop tick.
        await RefreshWaitingOrdersAsync(cancellationToken).ConfigureAwait(false);
        return (true, $"Ready SMS/email sent for {orderNumber.Trim()}.");
    }

    /// <summary>
    /// Same steps as MarkPickupReadyAsync, but posts to the "paid" action with a 30-second timeout.
    /// </summary>
    public async Task<(bool Ok, string Message)> MarkOnlinePaidAsync(string orderNumber, CancellationToken cancellationToken = default)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        var storeId = FirstNonEmpty(settings.CloudSalonId, SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions));
        var token = await ResolveTokenAsync(settings, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(token))
            return (false, "Sign in / Cloud store ID required.");
        if (string.IsNullOrWhiteSpace(orderNumber))
            return (false, "Order number required.");

        var baseUrl = ApiBase();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{baseUrl}/api/storefront/{Uri.EscapeDataString(storeId.Trim())}/orders/{Uri.EscapeDataString(orderNumber.Trim())}/paid");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var err = CloudRegistrationApiClient.ReadJsonString(text, "error", "message") ?? $"HTTP {(int)response.StatusCode}";
            return (false, err);
        }

        await RefreshWaitingOrdersAsync(cancellationToken).ConfigureAwait(false);
        return (true, $"Online order {orderNumber.Trim()} is paid.");
    }

    /// <summary>
    /// The minutes value goes into the JSON body as a bare number, for example 20 gives
    /// {"minutes":20}.
    /// </summary>
    public Task<(bool Ok, string Message)> HoldOnlineOrderAsync(string orderNumber, int minutes, CancellationToken cancellationToken = default)
        => PostOrderActionAsync(orderNumber, "hold", $"{{\"minutes\":{minutes}}}",
            $"Order {orderNumber.Trim()} is held.", cancellationToken);

    /// <summary>
    /// The server decides when the cancelled stock comes back; the till adds it only when
    /// RestoreCancelledStockAsync later sees the order with restore=true.
    /// </summary>
    public Task<(bool Ok, string Message)> CancelOnlineOrderAsync(string orderNumber, CancellationToken cancellationToken = default)
        => PostOrderActionAsync(orderNumber, "cancel", "{}",
            $"Order {orderNumber.Trim()} is cancelled. Items go back on the shelf.", cancellationToken);

    /// <summary>
    /// Shared body for hold and cancel: it checks sign-in and the order number, posts the given
    /// JSON to orders/{number}/{action}, and refreshes waiting orders on success. The success text
    /// is chosen by the caller.
    /// </summary>
    private async Task<(bool Ok, string Message)> PostOrderActionAsync(
        string orderNumber, string action, string json, string success, CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        var storeId = FirstNonEmpty(settings.CloudSalonId, SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions));
        var token = await ResolveTokenAsync(settings, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(token))
            return (false, "Sign in / Cloud store ID required.");
        if (string.IsNullOrWhiteSpace(orderNumber))
            return (false, "Order number required.");

        var baseUrl = ApiBase();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{baseUrl}/api/storefront/{Uri.EscapeDataString(storeId.Trim())}/orders/{Uri.EscapeDataString(orderNumber.Trim())}/{action}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var err = CloudRegistrationApiClient.ReadJsonString(text, "error", "message") ?? $"HTTP {(int)response.StatusCode}";
            return (false, err);
        }

        await RefreshWaitingOrdersAsync(cancellationToken).ConfigureAwait(false);
        return (true, success);
    }

    /// <summary>
    /// Starts a card payment on a reader through the server. The call can block while the customer
    /// pays, so it has a three-minute timeout and reports a start message through progress.
    /// </summary>
    public async Task<(bool Ok, string Message)> CollectOnlineCardAsync(
        string orderNumber,
        decimal amount,
        string readerId,
        string connectAccountId,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        var storeId = FirstNonEmpty(settings.CloudSalonId, SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions));
        var token = await ResolveTokenAsync(settings, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(token))
            return (false, "Sign in / Cloud store ID required.");
        if (string.IsNullOrWhiteSpace(orderNumber))
            return (false, "Order number required.");
        // Both the reader ID and the payout account are needed before any request is made; the
        // check runs after sign-in and the order number.
        if (string.IsNullOrWhiteSpace(readerId) || string.IsNullOrWhiteSpace(connectAccountId))
            return (false, "Add the Stripe reader and payout account (acct_…) in Settings → Payments.");

        progress?.Report("Starting the reader. Reader fee is 2.85% + 15¢.");

        // The anonymous object's names are already camelCase, so the body is
        // {"amount":…,"readerId":…,"connectAccountId":…} with both IDs trimmed.
        var body = JsonSerializer.Serialize(new
        {
            amount,
            readerId = readerId.Trim(),
            connectAccountId = connectAccountId.Trim(),
        }, JsonWrite);

        var baseUrl = ApiBase();
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{baseUrl}/api/storefront/{Uri.EscapeDataString(storeId.Trim())}/orders/{Uri.EscapeDataString(orderNumber.Trim())}/collect");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Unlike the other actions this prefers "message" over "error", because a success reply
        // carries a message to show. With neither field, success reads "Card approved." and
        // failure reads "HTTP" plus the status code.
        var message = CloudRegistrationApiClient.ReadJsonString(text, "message", "error")
                      ?? (response.IsSuccessStatusCode ? "Card approved." : $"HTTP {(int)response.StatusCode}");
        if (!response.IsSuccessStatusCode)
            return (false, message);

        await RefreshWaitingOrdersAsync(cancellationToken).ConfigureAwait(false);
        return (true, message);
    }

    /// <summary>
    /// Runs until cancelled. Each pass pulls orders, restores cancelled stock, publishes a queued
    /// stock change that is due, and hourly checks the weekly picks. Any non-cancel exception is
    /// swallowed and the pass is retried after the eight-second delay.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Pull and restore run before the publish check, so stock changes they make this
                // pass queue a publish due eight seconds later, not on this same pass.
                await PullAndApplyOrdersAsync(cancellationToken).ConfigureAwait(false);
                await RestoreCancelledStockAsync(cancellationToken).ConfigureAwait(false);
                // Publishes only when a change is queued and its debounce time has passed.
                if (_publishQueued && DateTime.UtcNow >= _nextPublishUtc)
                {
                    _publishQueued = false;
                    var (published, _) = await PublishInternalAsync(manual: false, cancellationToken).ConfigureAwait(false);
                    // A failed publish is queued again, so the stock change goes out on a later pass.
                    if (!published) _publishQueued = true;
                }

                // The hourly timer moves forward before the check runs, so an exception inside it
                // still waits an hour unless the publish below fails.
                if (DateTime.UtcNow >= _nextFrontPageCheckUtc)
                {
                    _nextFrontPageCheckUtc = DateTime.UtcNow.AddHours(1);
                    if (await FrontPageWeekDueAsync().ConfigureAwait(false))
                    {
                        var (ok, _) = await PublishInternalAsync(manual: false, cancellationToken).ConfigureAwait(false);
                        // A failed weekly publish is retried in 15 minutes instead of an hour; a
                        // successful one or "not due" keeps the one-hour wait.
                        if (!ok) _nextFrontPageCheckUtc = DateTime.UtcNow.AddMinutes(15);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch { /* offline — next tick */ }

            try
            {
                // Cancelling during the delay ends the loop at once instead of waiting out the
                // eight seconds.
                await Task.Delay(TimeSpan.FromSeconds(8), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Runs from the loop only. It removes stock for orders not yet applied, queues a publish if
    /// any stock moved, and passes the fetched list to the waiting-order event.
    /// </summary>
    private async Task PullAndApplyOrdersAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        // Store ID and token are resolved again after this fetch, which resolves them as well; a
        // token saved by that first call is reused from the session.
        var orders = await GetOpenPickupOrdersAsync(cancellationToken).ConfigureAwait(false);
        var storeId = FirstNonEmpty(settings.CloudSalonId, SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions));
        var token = await ResolveTokenAsync(settings, cancellationToken).ConfigureAwait(false);
        var applied = false;

        if (!string.IsNullOrWhiteSpace(storeId) && !string.IsNullOrWhiteSpace(token))
        {
            // Only orders the server has not flagged as applied take stock off the till. Each one
            // is reported back as applied before its stock is taken off, so it is not taken off
            // again on the next pass.
            foreach (var order in orders.Where(o => !o.InventoryApplied))
            {
                // If the server does not accept it, the order is left for the next pass and no
                // stock is taken.
                try
                {
                    // MarkAppliedAsync throws on any non-success status, so reaching the next line
                    // means the server recorded the order as applied.
                    await MarkAppliedAsync(storeId, token, order.OrderNumber, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    continue;
                }

                // Example: lines SKU "A" qty 2 and SKU "B" qty 0 lower A's count by 2 and skip B.
                // An unknown SKU is skipped as well, and the server still counts the order as
                // applied.
                foreach (var line in order.Lines)
                {
                    var sku = (line.Sku ?? string.Empty).Trim();
                    if (sku.Length == 0 || line.Quantity <= 0) continue;
                    // The same trimmed text is given as both lookup arguments, so a line's SKU can
                    // match a product by SKU or by barcode, depending on how the repository uses
                    // them.
                    var product = await _products.FindImportMatchAsync(sku, sku).ConfigureAwait(false);
                    if (product is null) continue;
                    // A negative adjustment takes the ordered quantity off the till's count.
                    await _products.AdjustQuantityAsync(product.Id, -line.Quantity).ConfigureAwait(false);
                    applied = true;
                }

                // Marks the in-memory copy so the list passed to RaiseWaitingIfChanged shows the
                // order as applied on this pass.
                order.InventoryApplied = true;
            }
        }

        // Only a real quantity change queues a publish; orders whose lines matched nothing do not.
        if (applied)
            NotifyInventoryChanged();

        // Runs even when no store ID or token was found; the empty list then clears the known set.
        RaiseWaitingIfChanged(orders);
    }

    /// <summary>
    /// Mirrors PullAndApplyOrdersAsync: the server's "restored" mark must succeed first, and then
    /// each matching line's quantity is added back.
    /// </summary>
    private async Task RestoreCancelledStockAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        var storeId = FirstNonEmpty(settings.CloudSalonId, SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions));
        var token = await ResolveTokenAsync(settings, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(token))
            return;

        // restore=true asks for orders whose stock should go back on the shelf. Each one is
        // answered with "restored" before its lines are added back.
        var restores = await FetchOrdersAsync(storeId, token, "restore=true", cancellationToken).ConfigureAwait(false);
        // Returning early on an empty list avoids the loop and the NotifyInventoryChanged check.
        if (restores.Count == 0) return;

        var restored = false;
        foreach (var order in restores)
        {
            // Sent whether or not any line matched a product. If the server does not accept it,
            // the order is left for the next pass and nothing is added back.
            try
            {
                // PostEmptyAsync throws on a non-success status, so stock is added only for orders
                // the server has marked restored.
                await PostEmptyAsync(storeId, token, order.OrderNumber, "restored", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                continue;
            }

            foreach (var line in order.Lines)
            {
                var sku = (line.Sku ?? string.Empty).Trim();
                if (sku.Length == 0 || line.Quantity <= 0) continue;
                var product = await _products.FindImportMatchAsync(sku, sku).ConfigureAwait(false);
                if (product is null) continue;
                // A positive adjustment returns the order's quantity to the shelf; lines with a
                // blank SKU, a quantity of zero or less, or no matching product are skipped.
                await _products.AdjustQuantityAsync(product.Id, line.Quantity).ConfigureAwait(false);
                restored = true;
            }
        }

        if (restored)
            NotifyInventoryChanged();
    }

    /// <summary>
    /// Posts an empty JSON object to orders/{number}/{action}. The number is escaped but not
    /// trimmed here, unlike the public actions, so it is used exactly as the server returned it.
    /// </summary>
    private async Task PostEmptyAsync(string storeId, string token, string orderNumber, string action, CancellationToken cancellationToken)
    {
        var baseUrl = ApiBase();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{baseUrl}/api/storefront/{Uri.EscapeDataString(storeId.Trim())}/orders/{Uri.EscapeDataString(orderNumber)}/{action}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Throws HttpRequestException on a failed status, so callers tell success from failure by
        // whether an exception comes out.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Used after each successful order action so subscribers see the new open list without waiting
    /// for the loop.
    /// </summary>
    private async Task RefreshWaitingOrdersAsync(CancellationToken cancellationToken)
    {
        var orders = await GetOpenPickupOrdersAsync(cancellationToken).ConfigureAwait(false);
        RaiseWaitingIfChanged(orders);
    }

    /// <summary>
    /// Replaces the known set with the new order numbers. It raises the event when the set changed
    /// and also whenever the list is not empty, so only an empty list after an empty list stays
    /// silent.
    /// </summary>
    private void RaiseWaitingIfChanged(IReadOnlyList<StorefrontPickupOrder> orders)
    {
        // Order numbers that differ only in case count as one, so "ab12" and "AB12" do not
        // register as a change.
        var ids = orders.Select(o => o.OrderNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Equal counts with every new ID already known means the two sets are the same. Example:
        // known {A,B}, new {A,C} has equal counts, but C is unknown, so it counts as changed.
        var changed = ids.Count != _knownWaiting.Count || ids.Any(id => !_knownWaiting.Contains(id));
        _knownWaiting.Clear();
        foreach (var id in ids)
            _knownWaiting.Add(id);

        // Going from waiting orders to none counts as changed and fires once with the empty list.
        if (changed)
            WaitingPickupOrdersChanged?.Invoke(orders);
        else if (orders.Count > 0)
            WaitingPickupOrdersChanged?.Invoke(orders);
    }

    /// <summary>
    /// Tells the server this order's stock has been taken off the till, so the order comes back
    /// flagged inventoryApplied on later fetches.
    /// </summary>
    private async Task MarkAppliedAsync(string storeId, string token, string orderNumber, CancellationToken cancellationToken)
    {
        var baseUrl = ApiBase();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{baseUrl}/api/storefront/{Uri.EscapeDataString(storeId.Trim())}/orders/{Uri.EscapeDataString(orderNumber)}/applied");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Throwing here keeps the caller from subtracting stock for an order the server did not
        // mark.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Builds and sends the storefront. The front-page request and the catalog rows are each hashed
    /// and posted only when their stamp differs from the saved one. The status and stamps are saved
    /// at the end. Every exception, cancellation included, comes back as (false, message), which
    /// the loop treats as a failed publish to queue again.
    /// </summary>
    private async Task<(bool Ok, string Message)> PublishInternalAsync(bool manual, CancellationToken cancellationToken)
    {
        // Waiting happens before the try, so a wait cancelled before the gate is taken never
        // reaches the Release in the finally.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = await _settings.GetAsync().ConfigureAwait(false);

            // Auto publish is throttled by the switch and by real inventory changes. A staff
            // button press is the human saying "I'm happy with the shelf, put it on", so it
            // goes through even with the switch off.
            if (!manual && !settings.StorefrontEnabled)
                return (false, "Online store is turned off.");

            // Without a store ID there is no URL to post to, so publishing stops before any
            // product work.
            var storeId = FirstNonEmpty(settings.CloudSalonId, SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions));
            if (string.IsNullOrWhiteSpace(storeId))
                return (false, "Set Cloud store ID on the Store tab, then Save.");

            // A saved slug is normalized first; when that leaves nothing, one is built from the
            // salon name and store ID.
            var slug = StorefrontSlug.Normalize(settings.StorefrontSlug);
            if (slug.Length == 0)
                slug = StorefrontSlug.FromName(settings.SalonName, storeId);

            // Sign-in is checked before the products are loaded, so a missing login fails fast.
            var token = await ResolveTokenAsync(settings, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
                return (false, "Sign in failed. Open Cloud account, or check username / phone / passcode.");

            // Loads every exported product once; the same list feeds the weekly picks, the photo
            // choice, the rows and the category descriptions.
            var products = await _products.GetExportAsync().ConfigureAwait(false);
            var promotions = await _promotions.GetAllAsync().ConfigureAwait(false);
            // Only live promotions are sent. A promotion with no name falls back to its code, then
            // to "Offer".
            var livePromos = promotions.Where(p => p.IsLive).Select(p => new StorefrontPromotionRow
            {
                Name = string.IsNullOrWhiteSpace(p.Name) ? p.Code ?? "Offer" : p.Name.Trim(),
                Code = string.IsNullOrWhiteSpace(p.Code) ? null : p.Code.Trim(),
                Description = string.IsNullOrWhiteSpace(p.Description) ? null : p.Description.Trim(),
                Kind = p.Kind.ToString(),
                DiscountPercent = p.DiscountPercent,
                AmountOff = p.BonusAmount,
                MinSubtotal = p.MinSubtotal,
                MaxDiscount = p.MaxDiscount,
                BuyQty = p.BuyQty,
                GetQty = p.GetQty,
                ScopeBrand = p.ScopeBrand,
                ScopeCategory = p.ScopeCategoryName,
                AutoApply = p.AutoApply
            }).ToList();

            // Arrivals, On Offer, and Trending move with the calendar instead of with stock
            // changes. Done before the merch blob is read, so the fresh picks ride along with
            // the same push.
            await ApplyWeeklyPicksAsync(settings, products, livePromos, cancellationToken).ConfigureAwait(false);

            // Read after ApplyWeeklyPicksAsync has saved new picks into CustomerMerchJson, so this
            // parsed copy holds them.
            var merch = StorefrontMerch.Read(settings.CustomerMerchJson);
            // IDs of the products that get an embedded photo; every other row carries only a
            // catalog image URL.
            var photoIds = FeaturedPhotoIds(products, merch, livePromos);
            // A failure to load catalog links gives an empty map, so the rows go out without image
            // URLs instead of stopping the publish.
            var photos = await CatalogPhotoMapAsync(cancellationToken).ConfigureAwait(false);
            var allRows = new List<StorefrontProductRow>(products.Count);
            var featuredRows = new List<StorefrontProductRow>();

            foreach (var product in products)
            {
                // The "GIFT" SKU is never listed online; the weekly picks and the featured IDs
                // skip it too.
                if (string.Equals(product.Sku, "GIFT", StringComparison.OrdinalIgnoreCase)) continue;
                // A product with no SKU uses its barcode as the key, and a product with neither is
                // left out, since orders and stock matching depend on this key.
                var sku = FirstNonEmpty(product.Sku, product.Barcode);
                if (string.IsNullOrWhiteSpace(sku)) continue;
                // Featured rows get ImageBase64 from the product's local image; the same row
                // object goes into both lists, so the catalog copy is made separately below.
                var featured = photoIds.Contains(product.Id);
                var row = new StorefrontProductRow
                {
                    Sku = sku.Trim(),
                    Barcode = string.IsNullOrWhiteSpace(product.Barcode) ? null : product.Barcode.Trim(),
                    Name = string.IsNullOrWhiteSpace(product.Name) ? sku : product.Name.Trim(),
                    Brand = string.IsNullOrWhiteSpace(product.Brand) ? null : product.Brand.Trim(),
                    ProductType = string.IsNullOrWhiteSpace(product.ProductType) ? null : product.ProductType.Trim(),
                    Description = ProductDetail(product),
                    Price = product.CatalogSalePrice,
                    WholesalePrice = product.WholesalePrice,
                    Quantity = product.Quantity,
                    IsActive = product.IsActive,
                    CategoryName = string.IsNullOrWhiteSpace(product.Category?.Name) ? null : product.Category!.Name.Trim(),
                    CategorySort = product.Category?.SortOrder ?? 0,
                    ImageUrl = CatalogPhoto(photos, product.Sku, product.Barcode),
                    ImageBase64 = featured ? CustomerAppProfile.ProductJpeg(product.ImagePath) : null
                };
                allRows.Add(row);
                if (featured) featuredRows.Add(row);
            }

            // With no featured products, the first DisplayCount rows of the full list, in export
            // order, stand in as the front page's products.
            if (featuredRows.Count == 0)
                featuredRows = allRows.Take(StorefrontMerch.NormalizeCount(merch.DisplayCount)).ToList();

            // Enabled is sent as it is, so a manual publish with the switch off still reaches the
            // server with Enabled false.
            var request = new StorefrontPublishRequest
            {
                Enabled = settings.StorefrontEnabled,
                StoreId = storeId.Trim(),
                Slug = slug,
                StoreName = string.IsNullOrWhiteSpace(settings.SalonName) ? "Store" : settings.SalonName.Trim(),
                Address = settings.Address,
                Phone = settings.Phone,
                LogoBase64 = CustomerAppProfile.JpegBase64(settings.ReceiptLogoPath),
                PayoutAccountId = PayoutAccount(settings),
                OfferPickup = settings.StorefrontOfferPickup,
                OfferCurbside = settings.StorefrontOfferCurbside,
                OfferShip = settings.StorefrontOfferShip,
                ShipFee = settings.StorefrontShipFee,
                FreeShipMinimum = settings.StorefrontFreeShipMinimum,
                OfferDelivery = settings.StorefrontOfferDelivery,
                DeliveryFee = settings.StorefrontDeliveryFee,
                DeliveryRadiusMiles = settings.StorefrontDeliveryRadiusMiles,
                Hours = CustomerAppProfile.FormatHours(settings),
                Banner = string.IsNullOrWhiteSpace(settings.CustomerBanner) ? null : settings.CustomerBanner.Trim(),
                Privacy = string.IsNullOrWhiteSpace(settings.CustomerPrivacy) ? null : settings.CustomerPrivacy.Trim(),
                ReturnPolicy = CustomerAppProfile.ReturnPolicy(settings),
                Slides = CustomerAppProfile.Slides(settings.CustomerSlideshowJson),
                CategoryBanners = WithCategoryDescriptions(CustomerAppProfile.Banners(settings.CustomerCategoryBannersJson), products),
                CategoryGroups = await BuildCategoryGroupsAsync().ConfigureAwait(false),
                Promotions = livePromos,
                Merch = merch,
                Products = featuredRows
            };

            // Catalog rows are copies without ImageUrl and ImageBase64, so the batched catalog
            // upload carries no photos and its stamp ignores image changes.
            var catalogRows = allRows.Select(row => new StorefrontProductRow
            {
                Sku = row.Sku,
                Barcode = row.Barcode,
                Name = row.Name,
                Brand = row.Brand,
                ProductType = row.ProductType,
                Description = row.Description,
                Price = row.Price,
                WholesalePrice = row.WholesalePrice,
                Quantity = row.Quantity,
                IsActive = row.IsActive,
                CategoryName = row.CategoryName,
                CategorySort = row.CategorySort
            }).ToList();
            // The stamp is a SHA-256 of the exact JSON that would be sent, so any change in
            // settings, promotions, merch or featured rows, embedded photos included, forces a
            // front-page post.
            var homeStamp = Stamp(JsonSerializer.Serialize(request, JsonWrite));
            var catalogStamp = CatalogStamp(catalogRows);
            // Both comparisons are ordinal against stamps from the last successful send; an empty
            // saved stamp never matches, so the first publish sends both parts.
            var homeSame = string.Equals(settings.StorefrontHomeStamp, homeStamp, StringComparison.Ordinal);
            var catalogSame = string.Equals(settings.StorefrontCatalogStamp, catalogStamp, StringComparison.Ordinal);

            var baseUrl = ApiBase();
            string? body = null;
            // Only a changed front page is posted; when it matches, body stays null and the public
            // URL comes from settings.
            if (!homeSame)
            {
                var (ok, err, text) = await PostStorefrontAsync(
                    baseUrl,
                    $"api/storefront/{Uri.EscapeDataString(storeId.Trim())}",
                    token,
                    request,
                    cancellationToken).ConfigureAwait(false);
                // A front-page failure saves the time and a "Failed:" status and returns at once,
                // so the catalog is not sent on this pass.
                if (!ok)
                {
                    settings.StorefrontLastPublishUtc = DateTime.UtcNow;
                    settings.StorefrontLastPublishStatus = "Failed: " + err;
                    await _settings.UpdateAsync(settings).ConfigureAwait(false);
                    return (false, settings.StorefrontLastPublishStatus);
                }
                body = text;
                // Set on the in-memory settings only; it is persisted by the UpdateAsync near the
                // end, together with the catalog stamp.
                settings.StorefrontHomeStamp = homeStamp;
            }

            // Starts true, so a catalog that already matches counts as saved.
            var catalogSaved = true;
            if (!catalogSame)
            {
                catalogSaved = await PostCatalogItemsAsync(
                    baseUrl,
                    storeId,
                    token,
                    string.IsNullOrWhiteSpace(settings.SalonName) ? storeId.Trim() : settings.SalonName.Trim(),
                    catalogRows,
                    cancellationToken).ConfigureAwait(false);
                // A failed batch leaves the old stamp, so the next publish sends the whole catalog
                // again starting from a replacing batch.
                if (catalogSaved)
                    settings.StorefrontCatalogStamp = catalogStamp;
            }

            // When the front page was not posted, "{}" is parsed, so PublicUrl is null and the
            // saved or derived URL is used.
            var publishResult = JsonSerializer.Deserialize<StorefrontPublishResult>(
                string.IsNullOrWhiteSpace(body) ? "{}" : body,
                JsonRead);

            var publicUrl = publishResult?.PublicUrl;
            // The URL comes from the server reply, then the saved URL, then one built from the
            // slug alone.
            if (string.IsNullOrWhiteSpace(publicUrl))
                publicUrl = string.IsNullOrWhiteSpace(settings.StorefrontPublicUrl)
                    ? StorefrontSlug.PublicUrl(slug, null)
                    : settings.StorefrontPublicUrl;

            var homeText = homeSame ? "Front page already matches" : "Front page updated";
            // Example status: "Front page updated · catalog updated · 812 SKUs". A failed catalog
            // still returns success with "catalog sync incomplete", so the loop does not queue it
            // again.
            var catalogText = catalogSame
                ? "catalog already matches"
                : catalogSaved
                    ? $"catalog updated · {allRows.Count} SKUs"
                    : "catalog sync incomplete";
            settings.StorefrontSlug = slug;
            settings.StorefrontPublicUrl = publicUrl;
            settings.StorefrontLastPublishUtc = DateTime.UtcNow;
            settings.StorefrontLastPublishStatus = $"{homeText} · {catalogText}";
            // Saves the slug, URL, status and any new stamps in one update; an exception before
            // this point loses the stamps, and the next publish resends those parts.
            await _settings.UpdateAsync(settings).ConfigureAwait(false);
            await _audit.LogAsync("StorefrontPublish", settings.StorefrontLastPublishStatus).ConfigureAwait(false);
            return (true, $"{settings.StorefrontLastPublishStatus} · {publicUrl}");
        }
        catch (Exception ex)
        {
            // Turns any exception, cancellation included, into a failed result with the
            // exception's message.
            return (false, ex.Message);
        }
        finally
        {
            // Always releases the gate taken at the top, whether the publish returned, failed or
            // threw.
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds a two-level menu: each active top-level category (ParentId null or 0) with the
    /// trimmed names of its active children. A repository failure gives an empty menu so the
    /// publish can go on.
    /// </summary>
    private async Task<IReadOnlyList<StorefrontCategoryGroupRow>> BuildCategoryGroupsAsync()
    {
        IReadOnlyList<ProductCategory> all;
        try
        {
            all = await _categories.GetActiveAsync().ConfigureAwait(false);
        }
        catch
        {
            return Array.Empty<StorefrontCategoryGroupRow>();
        }

        // Only categories that are active and have a name take part, as parents or as children.
        var live = all.Where(c => c.IsActive && !string.IsNullOrWhiteSpace(c.Name)).ToList();
        return live.Where(c => c.ParentId is null or 0)
            .Select(a =>
            {
                var name = a.Name.Trim();
                // Example: parent "Hair" with children "Shampoo", "shampoo" and "Hair" gives
                // ["Shampoo"]; a child named like its parent is dropped and case-insensitive
                // duplicates keep the first spelling.
                var children = live.Where(s => s.ParentId == a.Id)
                    .Select(s => s.Name.Trim())
                    .Where(n => n.Length > 0 &&
                                !n.Equals(name, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return new StorefrontCategoryGroupRow { Name = name, Children = children };
            })
            .Where(g => g.Name.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Fills in a missing banner description with its category's description, taken from the
    /// products' categories. Banners that already have a description are left as they are; the list
    /// is changed in place and returned.
    /// </summary>
    private static IReadOnlyList<StorefrontCategoryBannerRow> WithCategoryDescriptions(
        IReadOnlyList<StorefrontCategoryBannerRow> banners,
        IEnumerable<Product> products)
    {
        var descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in products)
        {
            var category = product.Category?.Name?.Trim();
            var description = product.Category?.Description?.Trim();
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(description))
                continue;
            // The first product seen for a category sets its text, cut to 160 characters; later
            // products with the same category name do not replace it.
            if (!descriptions.ContainsKey(category))
                descriptions[category] = description.Length <= 160 ? description : description[..160];
        }

        foreach (var banner in banners)
        {
            // A null description is filled; an empty string counts as set and is kept.
            if (banner.Description is null && descriptions.TryGetValue(banner.Category, out var description))
                banner.Description = description;
        }

        return banners;
    }

    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 text; used to compare the serialized front page with the
    /// saved stamp.
    /// </summary>
    private static string Stamp(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Hashes rows sorted by SKU, so the same catalog in a different order gives the same stamp.
    /// </summary>
    private static string CatalogStamp(IReadOnlyList<StorefrontProductRow> rows)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var r in rows.OrderBy(r => r.Sku, StringComparer.OrdinalIgnoreCase))
        {
            // One tab-separated line per row, in invariant culture; "0.####" makes 12.50 and 12.5
            // print alike, so trailing zeros alone never change the stamp.
            var line = FormattableString.Invariant(
                $"{r.Sku}\t{r.Barcode}\t{r.Name}\t{r.Brand}\t{r.ProductType}\t{r.Description}\t{r.Price:0.####}\t{r.WholesalePrice:0.####}\t{r.Quantity:0.####}\t{r.IsActive}\t{r.CategoryName}\t{r.CategorySort}\n");
            hash.AppendData(Encoding.UTF8.GetBytes(line));
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Posts a payload as camelCase JSON with a two-minute timeout and returns the body either way.
    /// On failure it also returns the server's "error" or "message" text, or "HTTP" plus the status
    /// code.
    /// </summary>
    private static async Task<(bool Ok, string? Err, string? Body)> PostStorefrontAsync(
        string baseUrl,
        string path,
        string token,
        object payload,
        CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(payload, JsonWrite);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        // Trims the slashes at the join, so a base with or without a trailing slash and a path
        // with or without a leading one give exactly one slash.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            baseUrl.TrimEnd('/') + "/" + path.TrimStart('/'));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return (true, null, text);

        var err = CloudRegistrationApiClient.ReadJsonString(text, "error", "message")
                  ?? $"HTTP {(int)response.StatusCode}";
        return (false, err, text);
    }

    /// <summary>
    /// Sends the catalog in batches of up to 400 rows. Only the first batch has replace true, so
    /// the server can clear the old catalog and then add the rest; totalSkus gives the full count
    /// in each batch.
    /// </summary>
    private static async Task<bool> PostCatalogItemsAsync(
        string baseUrl,
        string storeId,
        string token,
        string storeName,
        IReadOnlyList<StorefrontProductRow> rows,
        CancellationToken cancellationToken)
    {
        // Example: 950 rows go as 400 (replace), 400 and 150; zero rows send no request at all and
        // count as success.
        const int batchRows = 400;
        // Cleared after the first successful batch; a failure at any batch stops the upload and
        // returns false.
        var replace = true;
        for (var start = 0; start < rows.Count; start += batchRows)
        {
            var chunk = rows.Skip(start).Take(batchRows).ToList();
            var (ok, _, _) = await PostStorefrontAsync(
                baseUrl,
                $"api/storefront/{Uri.EscapeDataString(storeId.Trim())}/items",
                token,
                new
                {
                    replace,
                    storeName,
                    totalSkus = rows.Count,
                    products = chunk
                },
                cancellationToken).ConfigureAwait(false);
            if (!ok)
                return false;
            replace = false;
        }

        return true;
    }

    /// <summary>
    /// Uses the session token while CloudJwt.IsUsable accepts it. Otherwise it logs in with the
    /// saved payroll credentials and keeps the new token in the session. Returns null when the
    /// credentials are incomplete or the login reply has no token.
    /// </summary>
    private async Task<string?> ResolveTokenAsync(SalonSettings settings, CancellationToken cancellationToken)
    {
        var active = _session.AuthToken;
        if (CloudJwt.IsUsable(active))
            return active!.Trim();

        // The payroll store ID comes first and the storefront's cloud store ID is the fallback for
        // this login.
        var storeId = FirstNonEmpty(settings.CloudPayrollStoreId, settings.CloudSalonId);
        var username = settings.CloudPayrollUsername?.Trim();
        var passcode = settings.CloudPayrollPasscode?.Trim();
        // Any missing piece means no login attempt, so callers get null and show their sign-in
        // message.
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(username) ||
            string.IsNullOrWhiteSpace(passcode))
            return null;

        var login = await _authApi.LoginAsync(
            storeId,
            username,
            passcode,
            settings.CloudPayrollPhone,
            cancellationToken).ConfigureAwait(false);
        // Accepts the token under "token" or "accessToken" in the login reply.
        var token = CloudRegistrationApiClient.ReadJsonString(login, "token", "accessToken");
        if (!string.IsNullOrWhiteSpace(token))
            _session.SaveAuthToken(token!);
        return token;
    }

    // Arrivals, On Offer, and Trending re-pick each week. Check the clock once an hour:
    // a cheap read that does nothing until the week actually turns.

    private async Task<bool> FrontPageWeekDueAsync()
    {
        // True when the store is on and at least one auto-picking shelf (arrivals, offers,
        // trending) was last picked for a week other than the current one. The week key is built
        // from the local date and the store's first day of the week.
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        if (!settings.StorefrontEnabled) return false;
        var merch = StorefrontMerch.Read(settings.CustomerMerchJson);
        var week = FrontPageWeekPick.WeekKey(DateTime.Today, settings.WeekStartsOn);
        return (merch.ArrivalsAutoPick && !string.Equals(merch.ArrivalsWeek, week, StringComparison.Ordinal))
            || (merch.OffersAutoPick && !string.Equals(merch.OffersWeek, week, StringComparison.Ordinal))
            || (merch.TrendingAutoPick && !string.Equals(merch.TrendingWeek, week, StringComparison.Ordinal));
    }

    /// <summary>
    /// Re-picks each auto-picking shelf whose saved week differs from this week, then saves the
    /// merch JSON once if anything changed. The picked SKUs and categories become the pinned lists
    /// read later by FeaturedPhotoIds.
    /// </summary>
    private async Task ApplyWeeklyPicksAsync(
        SalonSettings settings,
        IReadOnlyList<Product> products,
        IReadOnlyList<StorefrontPromotionRow> promos,
        CancellationToken cancellationToken)
    {
        var merch = StorefrontMerch.Read(settings.CustomerMerchJson);
        // With no shelf on auto-pick, nothing is read or saved.
        if (!merch.ArrivalsAutoPick && !merch.OffersAutoPick && !merch.TrendingAutoPick) return;

        var week = FrontPageWeekPick.WeekKey(DateTime.Today, settings.WeekStartsOn);
        // Candidates must be active, have at least one unit, have an image and not be "GIFT";
        // products without a SKU or barcode key are dropped after the projection.
        var pool = products.Where(product =>
                product.IsActive && product.Quantity >= 1m && product.HasImage &&
                !string.Equals(product.Sku, "GIFT", StringComparison.OrdinalIgnoreCase))
            .Select(product =>
            {
                var key = FirstNonEmpty(product.Sku, product.Barcode);
                return new FrontPageCandidate(
                    key ?? string.Empty,
                    string.IsNullOrWhiteSpace(product.Name) ? key ?? string.Empty : product.Name.Trim(),
                    product.Brand,
                    product.Category?.Name,
                    product.CreatedAt,
                    ProductOnOffer(product, promos));
            })
            .Where(row => row.Key.Length > 0)
            .ToList();

        // DisplayCount is passed through NormalizeCount before use, and each product shelf is
        // picked with this count.
        var count = StorefrontMerch.NormalizeCount(merch.DisplayCount);
        var changed = false;

        // Arrivals and offers are picked separately from the same pool, each under its own label;
        // only stale shelves are redone, so a shelf picked this week keeps its list.
        if (merch.ArrivalsAutoPick && !string.Equals(merch.ArrivalsWeek, week, StringComparison.Ordinal))
        {
            merch.ArrivalsSkus = FrontPageWeekPick
                .PickProducts(pool, count, "arrivals", week, DateTime.Today)
                .ToList();
            merch.ArrivalsWeek = week;
            changed = true;
        }

        if (merch.OffersAutoPick && !string.Equals(merch.OffersWeek, week, StringComparison.Ordinal))
        {
            merch.OffersSkus = FrontPageWeekPick
                .PickProducts(pool, count, "offers", week, DateTime.Today)
                .ToList();
            merch.OffersWeek = week;
            changed = true;
        }

        if (merch.TrendingAutoPick && !string.Equals(merch.TrendingWeek, week, StringComparison.Ordinal))
        {
            // Trending always picks three categories, not DisplayCount; TrendingGroups also stops
            // at three groups.
            merch.TrendingCategories = FrontPageWeekPick
                .PickCategories(pool, 3, week)
                .ToList();
            merch.TrendingWeek = week;
            changed = true;
        }

        // Nothing is saved when every auto shelf is already current for this week.
        if (!changed) return;

        // Written back into the caller's settings object, so the later merch read and the final
        // settings update in PublishInternalAsync both carry the new picks.
        settings.CustomerMerchJson = merch.Write();
        await _settings.UpdateAsync(settings).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks a product as on offer for the weekly pick: it has a sale, or a positive wholesale
    /// price below its catalog price, or a live promotion names its brand or category.
    /// </summary>
    private static bool ProductOnOffer(Product product, IReadOnlyList<StorefrontPromotionRow> promos)
    {
        // Example: wholesale 8 and catalog 12 counts as on offer; a wholesale price of 0 never
        // does.
        if (product.HasSale || (product.WholesalePrice > 0 && product.WholesalePrice < product.CatalogSalePrice))
            return true;
        var brand = product.Brand?.Trim();
        var category = product.Category?.Name?.Trim();
        // Each side of the OR needs a non-blank scope that equals the product's trimmed brand or
        // category name, ignoring case.
        return promos.Any(promo =>
            !string.IsNullOrWhiteSpace(promo.ScopeBrand) &&
            string.Equals(promo.ScopeBrand, brand, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrWhiteSpace(promo.ScopeCategory) &&
            string.Equals(promo.ScopeCategory, category, StringComparison.OrdinalIgnoreCase));
    }

    private string ApiBase()
    {
        var baseUrl = _apiOptions.BaseUrl?.Trim();
        // The configured base URL is trimmed and stripped of trailing slashes; when it is blank, a
        // built-in default base is used.
        return !string.IsNullOrWhiteSpace(baseUrl)
            ? baseUrl.TrimEnd('/')
            : "https://api.storefront-cloud.example";
    }

    private static string? PayoutAccount(SalonSettings settings)
    {
        // The Connect account ID is read from the payment-rails JSON and trimmed.
        var id = PaymentRailsConfig.Parse(settings.PaymentRailsJson).StripeConnectAccountId?.Trim();
        // Only an ID starting with "acct_" (any case) is sent; anything else sends no payout
        // account.
        if (string.IsNullOrWhiteSpace(id) ||
            !id.StartsWith("acct_", StringComparison.OrdinalIgnoreCase))
            return null;
        return id;
    }

    /// <summary>
    /// Maps SKUs and barcodes to catalog image URLs, ignoring case. Load errors give an empty map
    /// instead of throwing, so a publish never fails for want of photos.
    /// </summary>
    private async Task<Dictionary<string, string>> CatalogPhotoMapAsync(CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<CatalogImageLink> links;
        try
        {
            links = await _catalog.ListImageLinksAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            return map;
        }

        foreach (var link in links)
        {
            var url = link.ImageUrl?.Trim();
            // Only values beginning with "http" are kept, which covers both http and https links;
            // local paths and blanks are skipped.
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                continue;
            // Each link is stored under both its SKU and its barcode, so a product can be found by
            // either key.
            RememberPhoto(map, link.Sku, url);
            RememberPhoto(map, link.Barcode, url);
        }

        return map;
    }

    private static string? CatalogPhoto(
        IReadOnlyDictionary<string, string> photos,
        string? sku,
        string? barcode)
    {
        // The SKU is looked up before the barcode, so a product whose two keys map to different
        // links gets the SKU's link.
        if (!string.IsNullOrWhiteSpace(sku) &&
            photos.TryGetValue(sku.Trim(), out var bySku))
            return bySku;
        if (!string.IsNullOrWhiteSpace(barcode) &&
            photos.TryGetValue(barcode.Trim(), out var byBarcode))
            return byBarcode;
        return null;
    }

    private static void RememberPhoto(Dictionary<string, string> photos, string? key, string url)
    {
        var trimmed = key?.Trim();
        // The first link for a key wins; later links with the same key are ignored.
        if (string.IsNullOrWhiteSpace(trimmed) || photos.ContainsKey(trimmed)) return;
        photos[trimmed] = url;
    }

    /// <summary>Every row that gets a full picture upload: exactly the merch shelves and the
    /// trending groups, not all active products.</summary>
    private static HashSet<int> FeaturedPhotoIds(
        IReadOnlyList<Product> products,
        StorefrontMerch merch,
        IReadOnlyList<StorefrontPromotionRow> promos)
    {
        // The same normalized count used for the weekly picks limits each shelf and each trending
        // group.
        var count = StorefrontMerch.NormalizeCount(merch.DisplayCount);
        // Sellable products are active, in stock, not "GIFT" and have a SKU or barcode key, which
        // matches the rule for a product to get a row.
        var sellable = products
            .Where(p => p.IsActive && p.Quantity >= 1m &&
                        !string.Equals(p.Sku, "GIFT", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(FirstNonEmpty(p.Sku, p.Barcode)))
            .ToList();
        // Auto-picking shelves choose only from products with images, matching the weekly pool
        // that picked them.
        var pictured = sellable.Where(product => product.HasImage).ToList();
        var ids = new HashSet<int>();
        // On auto-pick the saved weekly SKUs are already the shelf, so rule filling is off. The
        // Newest rule fills only when ArrivalsAuto is on and auto-pick is off.
        foreach (var product in FillShelf(
            merch.ArrivalsAutoPick ? pictured : sellable,
            merch.ArrivalsSkus,
            merch.ArrivalsAuto && !merch.ArrivalsAutoPick,
            count,
            Newest))
            ids.Add(product.Id);
        // Offers follow the same rule as arrivals, but fill from OnOffer with the live promotions.
        foreach (var product in FillShelf(
            merch.OffersAutoPick ? pictured : sellable,
            merch.OffersSkus,
            merch.OffersAuto && !merch.OffersAutoPick,
            count,
            pool => OnOffer(pool, promos)))
            ids.Add(product.Id);
        // Every product in every trending group counts as featured, so up to three times count
        // photos can come from trending alone.
        foreach (var ranked in TrendingGroups(sellable, merch, count))
            foreach (var product in ranked)
                ids.Add(product.Id);
        return ids;
    }

    /// <summary>Pinned products the POS can still supply first; then, on auto, the chosen
    /// rule fills the rest of the shelf up to <c>count</c>.</summary>
    private static List<Product> FillShelf(
        IReadOnlyList<Product> stocked,
        IReadOnlyList<string> pinned,
        bool auto,
        int count,
        Func<IReadOnlyList<Product>, IEnumerable<Product>> autoRows)
    {
        // Example: pinned ["A","X","A"] with count 3, where X is not stocked, gives [A]. With auto
        // on, the rule's rows then fill two more places, skipping A.
        var picks = new List<Product>();
        foreach (var key in pinned)
        {
            var hit = stocked.FirstOrDefault(p =>
                string.Equals(p.Sku, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Barcode, key, StringComparison.OrdinalIgnoreCase));
            // Pins match on SKU or barcode ignoring case; a pin with no stocked match is skipped,
            // and a product pinned twice is added once.
            if (hit is not null && !picks.Any(p => p.Id == hit.Id))
            {
                picks.Add(hit);
                // A full shelf returns at once, so later pins and the rule are never read.
                if (picks.Count >= count) return picks;
            }
        }

        // Without auto the shelf holds only the pins found, even when that is fewer than count.
        if (!auto) return picks;
        // The rule receives the whole stocked list, and its rows are taken in the rule's order
        // until the shelf is full.
        foreach (var row in autoRows(stocked))
        {
            if (picks.Any(p => p.Id == row.Id)) continue;
            picks.Add(row);
            if (picks.Count >= count) break;
        }

        return picks;
    }

    /// <summary>
    /// Sorts by SKU, or barcode when the SKU is blank, from last to first, ignoring case; creation
    /// dates are not used.
    /// </summary>
    private static IEnumerable<Product> Newest(IReadOnlyList<Product> products)
        => products.OrderByDescending(p => FirstNonEmpty(p.Sku, p.Barcode) ?? string.Empty,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the products a shelf rule treats as on offer, judged by the live promotions and
    /// prices.
    /// </summary>
    private static IEnumerable<Product> OnOffer(
        IReadOnlyList<Product> products,
        IReadOnlyList<StorefrontPromotionRow> promos)
    {
        // A promo scoped to a brand or category names a campaign; storewide promos put
        // every product on offer.
        var scoped = promos
            .Where(p => !string.IsNullOrWhiteSpace(p.ScopeBrand) ||
                        !string.IsNullOrWhiteSpace(p.ScopeCategory))
            .ToList();
        // With no scoped promotion, any live promotion puts every product on the list; with no
        // promotions at all, only products with a positive wholesale price below the catalog price
        // qualify.
        if (scoped.Count == 0)
            return promos.Count > 0
                ? products
                : products.Where(p =>
                    p.WholesalePrice > 0 && p.WholesalePrice < p.CatalogSalePrice);

        // Otherwise a product qualifies when its brand or category name matches a scoped
        // promotion, ignoring case. Unlike ProductOnOffer, names are not trimmed here.
        return products.Where(p => scoped.Any(promo =>
            !string.IsNullOrWhiteSpace(promo.ScopeBrand) &&
            string.Equals(promo.ScopeBrand, p.Brand, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrWhiteSpace(promo.ScopeCategory) &&
            string.Equals(promo.ScopeCategory, p.Category?.Name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Up to three groups of <c>count</c>: pinned categories first, then on auto
    /// the categories with the most stocked products.</summary>
    private static IEnumerable<IEnumerable<Product>> TrendingGroups(
        IReadOnlyList<Product> stocked, StorefrontMerch merch, int count)
    {
        // Groups by trimmed category name ignoring case, largest group first; the key keeps the
        // spelling of the first product seen.
        var categoryGroups = stocked
            .Where(p => !string.IsNullOrWhiteSpace(p.Category?.Name))
            .GroupBy(p => p.Category!.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ToList();

        var chosen = new List<IGrouping<string, Product>>();
        // Pinned names that match a group are taken in pin order; unknown names and repeats are
        // skipped, and the loop stops at three groups.
        foreach (var name in merch.TrendingCategories)
        {
            var group = categoryGroups.FirstOrDefault(row => string.Equals(row.Key, name, StringComparison.OrdinalIgnoreCase));
            if (group is not null && !chosen.Any(row => string.Equals(row.Key, group.Key, StringComparison.OrdinalIgnoreCase)))
            {
                chosen.Add(group);
                if (chosen.Count == 3) break;
            }
        }
        // Auto mode tops the list up to three groups with the largest remaining groups.
        if (merch.TrendingAuto)
            foreach (var group in categoryGroups)
            {
                if (chosen.Count == 3) break;
                if (!chosen.Any(row => string.Equals(row.Key, group.Key, StringComparison.OrdinalIgnoreCase)))
                    chosen.Add(group);
            }

        // On auto-pick only pictured products count in each group, and each group is cut to count
        // products.
        return chosen.Select(group => (IEnumerable<Product>)(merch.TrendingAutoPick
                ? group.Where(product => product.HasImage)
                : group)
            .Take(count));
    }

    /// <summary>
    /// Uses the product's own description when there is one; otherwise joins its brand, type, size,
    /// colour and category. Example: "Luxe", "Shampoo", "250 ml", no colour, category "shampoo"
    /// gives "Luxe · Shampoo · 250 ml".
    /// </summary>
    private static string? ProductDetail(Product product)
    {
        if (!string.IsNullOrWhiteSpace(product.Description))
            return product.Description.Trim();

        var parts = new[]
            {
                product.Brand,
                product.ProductType,
                product.Size,
                product.Color,
                product.Category?.Name
            }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Blank parts are dropped and case-insensitive repeats keep the first spelling; with
        // nothing left the result is null.
        var detail = string.Join(" · ", parts);
        return detail.Length == 0 ? null : detail;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed. Example: ("  ", " 123 ")
    /// gives "123"; all blank gives null.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return null;
    }

    /// <summary>
    /// Cancels the loop, then disposes the token source and the gate; it does not wait for the loop
    /// task to finish.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
        _gate.Dispose();
    }
}
