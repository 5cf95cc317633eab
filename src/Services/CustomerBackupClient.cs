using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using dalsaNo.Configuration;
using dalsaNo.Services.Onboarding;

namespace dalsaNo.Services;

/// <summary>
/// Customer backup through the cloud (base URL <c>SalonCheckinApi:BaseUrl</c>): owner OTP, then
/// upload or download of the store's customer file with the ticket the OTP check returned.
/// </summary>
public sealed class CustomerBackupClient : ICustomerBackupClient
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;

    public CustomerBackupClient(SalonCheckinApiOptions options)
    {
        var configured = options.BaseUrl?.Trim();
        var baseUrl = string.IsNullOrWhiteSpace(configured)
            ? CloudRegistrationApiClient.DefaultBaseUrl
            : configured.TrimEnd('/');
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(Math.Max(30, options.RequestTimeoutSeconds)),
        };
    }

    public async Task<(bool ok, string message)> RequestOtpAsync(string storeId, string storeName, string purpose, CancellationToken cancellationToken = default)
    {
        var (ok, body) = await SendAsync(HttpMethod.Post, "api/pos-backup/request-otp", null,
            new { storeId, storeName, purpose }, cancellationToken).ConfigureAwait(false);
        return (ok, Message(body, ok ? "Code sent to the owner phone." : "Could not send the owner code."));
    }

    public async Task<(bool ok, string message, string ticket)> VerifyOtpAsync(string storeId, string storeName, string purpose, string otp, CancellationToken cancellationToken = default)
    {
        var (ok, body) = await SendAsync(HttpMethod.Post, "api/pos-backup/verify-otp", null,
            new { storeId, storeName, purpose, otp }, cancellationToken).ConfigureAwait(false);
        var ticket = Field(body, "ticket") ?? Field(body, "token") ?? string.Empty;
        return (ok && ticket.Length > 0, Message(body, ok ? "Code accepted." : "That code did not match."), ticket);
    }

    public async Task<(bool ok, string message)> UploadAsync(string storeId, string storeName, string ticket, string filePath, CancellationToken cancellationToken = default)
    {
        var bytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
        var (ok, body) = await SendAsync(HttpMethod.Post, "api/pos-backup/upload", ticket, new
        {
            storeId,
            storeName,
            fileName = Path.GetFileName(filePath),
            contentBase64 = Convert.ToBase64String(bytes),
        }, cancellationToken).ConfigureAwait(false);
        return (ok, Message(body, ok ? "Customers saved in the cloud." : "The cloud did not take the customer file."));
    }

    public async Task<(bool ok, string message, string filePath)> DownloadAsync(string storeId, string storeName, string ticket, CancellationToken cancellationToken = default)
    {
        var path = "api/pos-backup/latest?storeId=" + Uri.EscapeDataString(storeId)
                   + "&storeName=" + Uri.EscapeDataString(storeName);
        var (ok, body) = await SendAsync(HttpMethod.Get, path, ticket, null, cancellationToken).ConfigureAwait(false);
        var content = ok ? Field(body, "contentBase64") : null;
        if (string.IsNullOrWhiteSpace(content))
            return (false, Message(body, "No customer backup found for this store."), string.Empty);

        var name = Path.GetFileName(Field(body, "fileName") ?? string.Empty);
        var ext = Path.GetExtension(name);
        var file = Path.Combine(Path.GetTempPath(),
            "customers-restore-" + Guid.NewGuid().ToString("N") + (string.IsNullOrEmpty(ext) ? ".json" : ext));
        await File.WriteAllBytesAsync(file, Convert.FromBase64String(content), cancellationToken).ConfigureAwait(false);
        return (true, "Customer backup downloaded.", file);
    }

    private async Task<(bool Ok, string Body)> SendAsync(HttpMethod method, string relativePath, string? ticket, object? payload, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(method, relativePath);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("X-Product-Type", CloudRegistrationApiClient.ProductType);
            if (!string.IsNullOrWhiteSpace(ticket))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ticket.Trim());
            if (payload is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return (response.IsSuccessStatusCode, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, string.Empty);
        }
    }

    /// <summary>The server's "message" when it sent one, else the fallback.</summary>
    private static string Message(string body, string fallback) =>
        Field(body, "message") is { Length: > 0 } m ? m : fallback;

    private static string? Field(string body, string name)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(body, Json);
            var hit = map?.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
            return hit is { Value.ValueKind: JsonValueKind.String } found ? found.Value.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
