using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using dalsaNo.Configuration;

namespace dalsaNo.Services.Onboarding;

/// <summary>
/// HTTP client for the cloud licensing/auth API.
/// The backend exposes routes both with and without an <c>/api</c> prefix, so each
/// client method tries one spelling and falls back to the other.
/// </summary>
public sealed class CloudRegistrationApiClient
{
    /// <summary>
    /// Product identifier sent to the cloud API. The hosted backend is shared
    /// across several applications, so every POS request declares its product explicitly.
    /// </summary>
    public const string ProductType = "pos";

    /// <summary>Default API origin; used only when the POS has no saved cloud URL yet.</summary>
    public const string DefaultBaseUrl = "https://api.cymerex.com";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    /// <summary>
    /// Base URL this client uses: the configured one, or <see cref="DefaultBaseUrl"/>
    /// when none is configured.
    /// </summary>
    public string BaseUrl => _baseUrl;

    public CloudRegistrationApiClient(HttpClient http, SalonCheckinApiOptions options)
    {
        _http = http;
        var configured = options?.BaseUrl?.Trim();
        // Trailing slashes are stripped so BaseUrl compares and prints consistently whatever was
        // configured.
        _baseUrl = string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.TrimEnd('/');
        // A preset BaseAddress wins over the configured URL; requests are resolved against it, not
        // against _baseUrl.
        if (_http.BaseAddress is null)
        {
            _http.BaseAddress = new Uri(_baseUrl.EndsWith('/') ? _baseUrl : _baseUrl + "/");
        }
    }

    // --- POS activation (SMS OTP) ---------------------------------------------------
    // The activation endpoints are tried at the bare path first and fall back to the
    // /api-prefixed path.

    public async Task<(bool Ok, int StatusCode, string Payload)> RequestActivationOtpAsync(
        string storeId,
        string deviceId,
        string phoneNumber,
        CancellationToken cancellationToken = default)
    {
        // Trim is called directly on every argument, so a null storeId, deviceId or phoneNumber
        // throws here.
        var json = JsonSerializer.Serialize(new
        {
            salonId = storeId.Trim(),
            deviceId = deviceId.Trim(),
            phone = phoneNumber.Trim(),
            product = ProductType,
            purpose = "activation",
        });
        var r = await PostWithStatusAsync("activation/request-otp", json, cancellationToken).ConfigureAwait(false);
        // A real status code (even 4xx/5xx) means this is the activation service; only a
        // transport-level failure (status 0) justifies trying the /api-prefixed variant.
        return (r.Ok || r.StatusCode != 0)
            ? r
            : await PostWithStatusAsync("api/activation/request-otp", json, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> VerifyActivationOtpAsync(
        string challengeId,
        string code,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(new
        {
            challengeId = challengeId.Trim(),
            code = code.Trim(),
        });
        // PostAsync returns null on any non-success status, so unlike the status-aware methods a
        // 4xx from the bare path still triggers the /api retry.
        var payload = await PostAsync("activation/verify-otp", json, cancellationToken).ConfigureAwait(false)
            ?? await PostAsync("api/activation/verify-otp", json, cancellationToken).ConfigureAwait(false);
        return payload;
    }

    public async Task<(bool Ok, int StatusCode, string Payload)> RegisterStoreOwnerAsync(
        string storeId,
        string username,
        string phoneNumber,
        string passcode,
        string fullName,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(new
        {
            salonId = storeId.Trim(),
            username = username.Trim(),
            phone = phoneNumber.Trim(),
            passcode = passcode.Trim(),
            fullName = string.IsNullOrWhiteSpace(fullName) ? username.Trim() : fullName.Trim(),
        });
        return await PostWithStatusAsync("auth/register-store-owner", json, cancellationToken).ConfigureAwait(false);
    }

    public Task<string?> LoginAsync(
        string storeId,
        string username,
        string passcode,
        CancellationToken cancellationToken = default)
    {
        return LoginAsync(storeId, username, passcode, phone: null, cancellationToken);
    }

    public async Task<string?> LoginAsync(
        string storeId,
        string username,
        string passcode,
        string? phone,
        CancellationToken cancellationToken = default)
    {
        // `identifier` mirrors the phone value; salonId, username and passcode are
        // always sent.
        var json = JsonSerializer.Serialize(new
        {
            salonId = storeId.Trim(),
            username = username.Trim(),
            passcode = passcode.Trim(),
            phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
            identifier = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
            product = ProductType,
        });
        // Same fallback rule as the OTP verify: any failure, including a rejected passcode, is
        // retried on the /api route before null comes back.
        return await PostAsync("auth/login", json, cancellationToken).ConfigureAwait(false)
            ?? await PostAsync("api/auth/login", json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Authenticated GET against the API, passing the stored JWT as a Bearer header.
    /// </summary>
    public Task<(bool Ok, int StatusCode, string Payload)> GetAuthorizedAsync(string relativePath, string authToken, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, relativePath, json: null, authToken, cancellationToken);

    /// <summary>Authenticated POST (Bearer) to the given API path.</summary>
    public Task<(bool Ok, int StatusCode, string Payload)> PostAuthorizedAsync(string relativePath, string json, string authToken, CancellationToken cancellationToken = default)
        => PostWithStatusAsync(relativePath, json, cancellationToken, authToken);

    // --- Secondary-PC station join (POST /api/pos-login/request-otp) ----------
    // The /api route is tried first, then the bare path.

    public async Task<(bool Ok, int StatusCode, string Payload)> RequestPosLoginOtpAsync(
        string storeId,
        string phoneNumber,
        string? username = null,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(new
        {
            salonId = storeId.Trim(),
            phoneNumber = phoneNumber.Trim(),
            username = string.IsNullOrWhiteSpace(username) ? null : username.Trim(),
        });
        // Fall back to the bare path only when the first attempt got no HTTP answer (status 0).
        var r = await PostWithStatusAsync("api/pos-login/request-otp", json, cancellationToken).ConfigureAwait(false);
        // A 4xx/5xx is returned as is; retrying then could send a second text message for one
        // request.
        return (r.Ok || r.StatusCode != 0)
            ? r
            : await PostWithStatusAsync("pos-login/request-otp", json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>POST the <see cref="DeviceIdentity"/> to the cloud device registry
    /// (<c>POST /api/device/register</c>, bare-path fallback), authenticated with the
    /// salon JWT. A connection/DNS failure (<c>StatusCode == 0</c>) falls back to the
    /// bare path and is never treated as an Ok registration.</summary>
    public async Task<(bool Ok, int StatusCode, string Payload)> RegisterDeviceAsync(
        string authToken,
        DeviceIdentity device,
        CancellationToken cancellationToken = default)
    {
        // Missing inputs report status 0, the same as a transport failure, so callers cannot tell
        // the two apart by status.
        if (device is null || string.IsNullOrWhiteSpace(device.DeviceId) || string.IsNullOrWhiteSpace(authToken))
        {
            return (false, 0, string.Empty);
        }
        var json = JsonSerializer.Serialize(new
        {
            deviceId = device.DeviceId.Trim(),
            machineName = device.MachineName ?? string.Empty,
            osVersion = device.OsVersion ?? string.Empty,
            hardwareHash = device.HardwareHash ?? string.Empty,
            // salonId carries the same value as storeId.
            storeId = device.StoreId ?? string.Empty,
            salonId = device.StoreId ?? string.Empty,
            stationType = device.StationType ?? DeviceIdentityService.StationType,
            product = ProductType,
        });
        var r = await PostWithStatusAsync("api/device/register", json, cancellationToken, authToken).ConfigureAwait(false);
        // Fall back to the unprefixed route only on a transport failure (status 0).
        return (r.Ok || r.StatusCode != 0)
            ? r
            : await PostWithStatusAsync("device/register", json, cancellationToken, authToken).ConfigureAwait(false);
    }

    public async Task<(bool Ok, int StatusCode, string Payload)> VerifyPosLoginOtpAsync(
        string storeId,
        string phoneNumber,
        string otp,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(new
        {
            salonId = storeId.Trim(),
            phoneNumber = phoneNumber.Trim(),
            otp = otp.Trim(),
        });
        // Try the prefixed route first, then the bare path on a transport failure.
        var r = await PostWithStatusAsync("api/pos-login/verify-otp", json, cancellationToken).ConfigureAwait(false);
        return (r.Ok || r.StatusCode != 0)
            ? r
            : await PostWithStatusAsync("pos-login/verify-otp", json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pull a non-empty string off the top level of <paramref name="payload"/> by
    /// trying each <paramref name="propertyNames"/> in order.
    /// Returns null for any parse failure or a missing/empty property; never throws.
    /// </summary>
    public static string? ReadJsonString(string payload, params string[] propertyNames)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(payload);
            foreach (var name in propertyNames)
            {
                if (doc.RootElement.TryGetProperty(name, out var prop))
                {
                    // GetString throws for a non-string property such as a number; that is caught
                    // below and ends the whole search with null rather than trying later names.
                    var value = prop.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
        }
        catch
        {
            // Not valid JSON / unexpected payload shape — caller decides how to surface it.
        }
        return null;
    }

    /// <summary>
    /// Drops the status code, so callers of this helper cannot tell a rejection from a network
    /// failure.
    /// </summary>
    private async Task<string?> PostAsync(string relativePath, string json, CancellationToken cancellationToken)
    {
        // Only a success status counts; anything else returns null.
        var (ok, _, payload) = await PostWithStatusAsync(relativePath, json, cancellationToken).ConfigureAwait(false);
        return ok ? payload : null;
    }

    /// <summary>
    /// POST that returns the numeric HTTP status too, so callers can tell a genuine
    /// cloud API response (any status) apart from a connection/DNS failure that never
    /// reached the cloud API.
    /// </summary>
    private Task<(bool Ok, int StatusCode, string Payload)> PostWithStatusAsync(
        string relativePath,
        string json,
        CancellationToken cancellationToken,
        string? authToken = null)
        => SendAsync(HttpMethod.Post, relativePath, json, authToken, cancellationToken);

    private async Task<(bool Ok, int StatusCode, string Payload)> SendAsync(
        HttpMethod method,
        string relativePath,
        string? json,
        string? authToken,
        CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(method, Combine(relativePath));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Sent as a header as well as in the body so the shared backend can route requests
            // that have no JSON body, such as GETs.
            request.Headers.TryAddWithoutValidation("X-Product-Type", ProductType);
            if (!string.IsNullOrWhiteSpace(authToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken.Trim());
            }
            if (json is not null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read for error statuses as well, so callers get the server's error
            // payload alongside the status.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return ((response.IsSuccessStatusCode), (int)response.StatusCode, body);
        }
        catch (HttpRequestException)
        {
            return (false, 0, string.Empty);
        }
        catch (TaskCanceledException)
        {
            // Timeouts and caller cancellation both land here as status 0, which makes the methods
            // above retry the other route even after the caller cancelled.
            return (false, 0, string.Empty);
        }
    }

    private Uri Combine(string relativePath)
    {
        var basePath = _http.BaseAddress ?? new Uri(_baseUrl.EndsWith('/') ? _baseUrl : _baseUrl + "/");
        // A leading slash would make the path absolute and drop any path on the base address.
        return new Uri(basePath, relativePath.TrimStart('/'));
    }
}
