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
        var (ok, body, _) = await SendAsync(HttpMethod.Post, "api/pos-backup/request-otp", null,
            new { storeId, storeName, purpose }, cancellationToken).ConfigureAwait(false);
        return (ok, Message(body, ok ? "Code sent to the owner phone." : "Could not send the owner code."));
    }

    public async Task<(bool ok, string message, string ticket)> VerifyOtpAsync(string storeId, string storeName, string purpose, string otp, CancellationToken cancellationToken = default)
    {
        var (ok, body, _) = await SendAsync(HttpMethod.Post, "api/pos-backup/verify-otp", null,
            new { storeId, storeName, purpose, otp }, cancellationToken).ConfigureAwait(false);
        var ticket = Field(body, "ticket") ?? Field(body, "token") ?? Field(body, "verificationToken") ?? string.Empty;
        return (ok && ticket.Length > 0, Message(body, ok ? "Code accepted." : "That code did not match."), ticket);
    }

    public async Task<(bool ok, string message)> UploadAsync(string storeId, string storeName, string ticket, string filePath, CancellationToken cancellationToken = default)
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent(storeId), "storeId" },
            { new StringContent(storeName), "storeName" },
            { new ByteArrayContent(await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false)), "file", Path.GetFileName(filePath) },
        };
        var (ok, body, _) = await SendAsync(HttpMethod.Post, "api/pos-backup/upload", ticket, form, cancellationToken).ConfigureAwait(false);
        return (ok, Message(body, ok ? "Customers saved in the cloud." : "The cloud did not take the customer file."));
    }

    /// <summary>The stored file comes back as it was uploaded and is written to a temp file.</summary>
    public async Task<(bool ok, string message, string filePath)> DownloadAsync(string storeId, string storeName, string ticket, CancellationToken cancellationToken = default)
    {
        var path = "api/pos-backup/latest?storeId=" + Uri.EscapeDataString(storeId)
                   + "&storeName=" + Uri.EscapeDataString(storeName);
        var (ok, body, bytes) = await SendAsync(HttpMethod.Get, path, ticket, null, cancellationToken).ConfigureAwait(false);
        if (!ok || bytes.Length == 0)
            return (false, Message(body, "No customer backup found for this store."), string.Empty);

        // The importer picks JSON or CSV by extension; the export for the cloud is JSON.
        var file = Path.Combine(Path.GetTempPath(), "customers-restore-" + Guid.NewGuid().ToString("N") + ".json");
        await File.WriteAllBytesAsync(file, bytes, cancellationToken).ConfigureAwait(false);
        return (true, "Customer backup downloaded.", file);
    }

    private Task<(bool Ok, string Body, byte[] Bytes)> SendAsync(HttpMethod method, string relativePath, string? ticket, object? payload, CancellationToken cancellationToken) =>
        SendAsync(method, relativePath, ticket,
            payload is null ? null : new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
            cancellationToken);

    private async Task<(bool Ok, string Body, byte[] Bytes)> SendAsync(HttpMethod method, string relativePath, string? ticket, HttpContent? content, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(method, relativePath) { Content = content };
            request.Headers.TryAddWithoutValidation("X-Product-Type", CloudRegistrationApiClient.ProductType);
            if (!string.IsNullOrWhiteSpace(ticket))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ticket.Trim());
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            return (response.IsSuccessStatusCode, Encoding.UTF8.GetString(bytes), bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, string.Empty, []);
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
