using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalsaNo.Services.Onboarding;

/// <summary>
/// Prepaid SMS wallet — credits are bought on the website; the POS reads the balance and sends.
/// </summary>
public sealed class SmsStoreWalletClient
{
    public const string DefaultWebsiteBaseUrl = "https://smswallet.example";
    public const string DefaultPurchasePath = "/sms/purchase";
    /// <summary>Free credits granted to a new wallet.</summary>
    public const int WelcomeFreeCredits = 200;
    public const int SegmentLength = 160;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    /// <summary>
    /// Trailing slashes are trimmed so appended paths such as /api/sms/send never produce a double
    /// slash.
    /// </summary>
    public SmsStoreWalletClient(HttpClient? http = null, string? websiteBaseUrl = null)
    {
        // A caller-supplied HttpClient keeps its own timeout; only the fallback client gets 30
        // seconds.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _baseUrl = (string.IsNullOrWhiteSpace(websiteBaseUrl) ? DefaultWebsiteBaseUrl : websiteBaseUrl.Trim()).TrimEnd('/');
    }

    public string PurchaseUrl => _baseUrl + DefaultPurchasePath;

    public sealed class SmsWalletSnapshot
    {
        public string StoreId { get; set; } = string.Empty;
        public int CreditsRemaining { get; set; }
        public int TotalPurchased { get; set; }
        public int TotalSent { get; set; }
        /// <summary>
        /// Keeps the client constant when the wallet JSON omits this field.
        /// </summary>
        public int WelcomeFreeCredits { get; set; } = SmsStoreWalletClient.WelcomeFreeCredits;
        public DateTime? LastPurchaseUtc { get; set; }
        public DateTime? LastSentUtc { get; set; }
        public string PurchaseUrl { get; set; } = string.Empty;
    }

    public sealed class SmsWalletSendResult
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public bool OutOfCredit { get; init; }
        public string? PurchaseUrl { get; init; }
        public int CreditsRemaining { get; init; }
        public int CreditsUsed { get; init; }

        public static SmsWalletSendResult Ok(int remaining, int used) =>
            new() { Success = true, CreditsRemaining = remaining, CreditsUsed = used };

        public static SmsWalletSendResult Fail(string error, bool outOfCredit = false, string? purchaseUrl = null) =>
            new() { Success = false, Error = error, OutOfCredit = outOfCredit, PurchaseUrl = purchaseUrl };
    }

    /// <summary>
    /// Blank messages count as length 1, so every send costs at least one credit. Length is UTF-16
    /// chars of the trimmed text, e.g. 161 chars gives ceil(161/160) = 2 credits.
    /// </summary>
    public static int EstimateCredits(string message)
    {
        var len = string.IsNullOrWhiteSpace(message) ? 1 : message.Trim().Length;
        return Math.Max(1, (int)Math.Ceiling(len / (double)SegmentLength));
    }

    /// <summary>
    /// Returns null for a blank token, a non-success status or a null body. Network, cancellation
    /// and JSON errors are not caught here.
    /// </summary>
    public async Task<SmsWalletSnapshot?> GetWalletAsync(string authToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(authToken))
            return null;

        using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/api/sms/wallet");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken.Trim());

        using var response = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;

        var wallet = await response.Content.ReadFromJsonAsync<SmsWalletSnapshot>(JsonOptions, cancellationToken).ConfigureAwait(false);
        if (wallet == null)
            return null;

        // Falls back to this client's purchase URL when the server sends none.
        if (string.IsNullOrWhiteSpace(wallet.PurchaseUrl))
            wallet.PurchaseUrl = PurchaseUrl;
        return wallet;
    }

    public async Task<SmsWalletSendResult> SendAsync(
        string authToken,
        string storeId,
        string toPhoneE164,
        string message,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(authToken))
            return SmsWalletSendResult.Fail("Sign in to cloud account to send SMS.");

        if (string.IsNullOrWhiteSpace(storeId))
            return SmsWalletSendResult.Fail("Salon ID is required.");

        if (string.IsNullOrWhiteSpace(toPhoneE164) || string.IsNullOrWhiteSpace(message))
            return SmsWalletSendResult.Fail("Phone and message are required.");

        // Values are trimmed before sending; a blank token, store ID, phone or message is refused
        // before any request is made.
        using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sms/send");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken.Trim());
        req.Content = JsonContent.Create(
            new
            {
                storeId = storeId.Trim(),
                toPhoneE164 = toPhoneE164.Trim(),
                message = message.Trim()
            },
            options: JsonOptions);

        // Transport errors and cancellation propagate; only an HTTP response is turned into a
        // result.
        using var response = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // The body may be empty or not JSON; parse failures are swallowed so the status-code
        // message below still applies.
        SmsSendApiResponse? parsed = null;
        try
        {
            parsed = JsonSerializer.Deserialize<SmsSendApiResponse>(raw, JsonOptions);
        }
        catch
        {
        }

        // Success needs both a 2xx status and success true in the body; either alone counts as
        // failure.
        if (response.IsSuccessStatusCode && parsed?.Success == true)
        {
            return SmsWalletSendResult.Ok(parsed.CreditsRemaining, parsed.CreditsUsed);
        }

        // A server-supplied error takes precedence over the status-based text, even on 402.
        var error = parsed?.Error ?? (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired
            ? "Out of SMS credit. Buy more on smswallet.example."
            : $"SMS failed ({(int)response.StatusCode}).");

        // OutOfCredit follows only the 402 status, not the body, and the purchase URL is attached
        // to every failure.
        var outOfCredit = response.StatusCode == System.Net.HttpStatusCode.PaymentRequired;
        return SmsWalletSendResult.Fail(error, outOfCredit, PurchaseUrl);
    }

    private sealed class SmsSendApiResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public int CreditsUsed { get; set; }
        public int CreditsRemaining { get; set; }
    }
}
