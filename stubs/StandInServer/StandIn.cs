// Stand-in for the outside servers the POS talks to: the cloud account/licensing API
// (activation and sign-in codes, login, devices, station setup, POS and customer backup),
// subscription status, store sync, payroll push, storefront, supply station, SMS wallet, sample
// catalog, catalog books, AI copy, Stripe's payment-intent and Terminal reader API, the PhotoRoom
// segment API and the update manifest. No real service is
// reproduced: each route answers only what the app's own clients send and read, with state kept in
// memory while the process runs. Routes under /stand-in/ exist only for tests (see README.md).
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using StbImageSharp;

namespace StandInServer;

public static class Program
{
    /// <summary>Run with: dotnet run -- --urls http://127.0.0.1:PORT</summary>
    public static Task Main(string[] args) => StandIn.Build(args).RunAsync();
}

public static class StandIn
{
    /// <summary>Starts the stand-in in-process on <paramref name="url"/> (port 0 picks a free port;
    /// read the bound address with <see cref="BaseUrl"/>). Stop it with StopAsync/DisposeAsync.</summary>
    public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:0", CancellationToken cancellationToken = default)
    {
        var app = Build([], url);
        await app.StartAsync(cancellationToken).ConfigureAwait(false);
        return app;
    }

    /// <summary>The address the server is bound to, e.g. http://127.0.0.1:53127 (no trailing slash).</summary>
    public static string BaseUrl(this WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');

    /// <summary>Direct access to the in-memory state (OTP codes, sent SMS, orders…) for in-process tests.</summary>
    public static StandInState State(this WebApplication app) => app.Services.GetRequiredService<StandInState>();

    public static WebApplication Build(string[] args, string? url = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (url is not null)
            builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        builder.Services.AddSingleton<StandInState>();

        var app = builder.Build();
        MapAccount(app);
        MapStoreData(app);
        MapStorefront(app);
        MapSupplyStation(app);
        MapServices(app);
        MapStripe(app);
        MapTestRoutes(app);
        return app;
    }

    // ============================================================================================
    // Cloud account API (CloudRegistrationApiClient and the services built on it)
    // ============================================================================================

    private static void MapAccount(WebApplication app)
    {
        // The client tries one spelling and falls back to the other, so both are answered.
        void Both(string method, string path, Delegate handler)
        {
            app.MapMethods("/" + path, [method], handler);
            app.MapMethods("/api/" + path, [method], handler);
        }

        Both("POST", "activation/request-otp", async (HttpContext ctx, StandInState s) =>
        {
            var b = await ReadObject(ctx.Request);
            var storeId = Str(b, "salonId", "storeId");
            var phone = Str(b, "phone", "phoneNumber");
            if (storeId is null || StandInState.Digits(phone).Length < 7)
                return Error(400, "Store ID and a phone number are required.");
            lock (s.Gate)
            {
                if (s.Owners.ContainsKey(storeId))
                    return Error(409, "This Salon ID already exists. Switch to Link account and use the phone on file.");
                if (TooManyCodes(s, "activation", phone!))
                    return Error(429, "Too many codes. Wait a minute and try again.");
                var otp = s.NewOtp("activation", storeId, phone!);
                return Ok(new JsonObject
                {
                    ["ok"] = true,
                    ["challengeId"] = otp.Id,
                    ["expiresInSeconds"] = (int)s.OtpLifetime.TotalSeconds,
                    ["message"] = $"Code sent to the phone ending {Tail(phone)}.",
                });
            }
        });

        Both("POST", "activation/verify-otp", async (HttpContext ctx, StandInState s) =>
        {
            var b = await ReadObject(ctx.Request);
            var challengeId = Str(b, "challengeId");
            lock (s.Gate)
            {
                var otp = s.Otps.FirstOrDefault(o => o.Id == challengeId && o.Purpose == "activation");
                if (!s.CheckOtp(otp, Str(b, "code", "otp")))
                    return Error(400, "Invalid or expired code. Request a new SMS code.");
                s.VerifiedPhones.Add(otp!.StoreId + "|" + StandInState.Digits(otp.Phone));
                return Ok(new JsonObject
                {
                    ["ok"] = true,
                    ["verified"] = true,
                    ["verificationToken"] = s.IssueToken(otp.StoreId, "", "activation"),
                    ["storeId"] = otp.StoreId,
                    ["phone"] = otp.Phone,
                });
            }
        });

        Both("POST", "auth/register-store-owner", async (HttpContext ctx, StandInState s) =>
        {
            var b = await ReadObject(ctx.Request);
            var storeId = Str(b, "salonId", "storeId");
            var username = Str(b, "username");
            var phone = Str(b, "phone", "phoneNumber");
            var passcode = Str(b, "passcode");
            if (storeId is null || username is null || phone is null || passcode is null)
                return Error(400, "Store ID, username, phone and passcode are required.");
            lock (s.Gate)
            {
                if (s.Owners.ContainsKey(storeId))
                    return Error(409, "This Salon ID is already registered.");
                if (!s.VerifiedPhones.Contains(storeId + "|" + StandInState.Digits(phone)))
                    return Error(403, "Verify this phone with the SMS code first.");
                s.Owners[storeId] = new Owner
                {
                    StoreId = storeId,
                    Username = username,
                    Phone = phone,
                    Passcode = passcode,
                    FullName = Str(b, "fullName") ?? username,
                };
                s.Log($"store {storeId} registered for owner {username}");
                return Ok(new JsonObject { ["ok"] = true, ["storeId"] = storeId, ["username"] = username });
            }
        });

        Both("POST", "auth/login", async (HttpContext ctx, StandInState s) =>
        {
            var b = await ReadObject(ctx.Request);
            var storeId = Str(b, "salonId", "storeId") ?? "";
            var username = Str(b, "username");
            var phone = Str(b, "phone", "identifier");
            var passcode = Str(b, "passcode");
            lock (s.Gate)
            {
                var ok = s.Owners.TryGetValue(storeId, out var owner)
                         && passcode == owner.Passcode
                         && (username is not null
                             ? string.Equals(username, owner.Username, StringComparison.OrdinalIgnoreCase)
                             : StandInState.SamePhone(phone, owner.Phone));
                if (!ok)
                    return Error(401, "Wrong store ID, username or passcode.");
                return Ok(new JsonObject
                {
                    ["ok"] = true,
                    ["token"] = s.IssueToken(owner!.StoreId, owner.Username, "session"),
                    ["tokenType"] = "Bearer",
                    ["expiresAtUtc"] = DateTime.UtcNow.Add(s.TokenLifetime),
                    ["storeId"] = owner.StoreId,
                    ["username"] = owner.Username,
                    ["role"] = "owner",
                });
            }
        });

        Both("POST", "pos-login/request-otp", async (HttpContext ctx, StandInState s) =>
        {
            var b = await ReadObject(ctx.Request);
            var storeId = Str(b, "salonId", "storeId") ?? "";
            var phone = Str(b, "phoneNumber", "phone");
            var username = Str(b, "username");
            lock (s.Gate)
            {
                if (!s.Owners.TryGetValue(storeId, out var owner) || !StandInState.SamePhone(phone, owner.Phone)
                    || (username is not null && !string.Equals(username, owner.Username, StringComparison.OrdinalIgnoreCase)))
                    return Error(404, "No account matches that Salon ID and phone.");
                if (TooManyCodes(s, "pos-login", phone!))
                    return Error(429, "Too many codes. Wait a minute and try again.");
                s.NewOtp("pos-login", owner.StoreId, phone!);
                return Ok(new JsonObject
                {
                    ["ok"] = true,
                    ["message"] = $"Code sent to the phone ending {Tail(phone)}. Enter the SMS code below.",
                    ["expiresInSeconds"] = (int)s.OtpLifetime.TotalSeconds,
                });
            }
        });

        Both("POST", "pos-login/verify-otp", async (HttpContext ctx, StandInState s) =>
        {
            var b = await ReadObject(ctx.Request);
            var storeId = Str(b, "salonId", "storeId") ?? "";
            var phone = Str(b, "phoneNumber", "phone");
            lock (s.Gate)
            {
                var otp = s.Otps.LastOrDefault(o => o.Purpose == "pos-login" && !o.Used
                    && string.Equals(o.StoreId, storeId, StringComparison.OrdinalIgnoreCase)
                    && StandInState.SamePhone(o.Phone, phone));
                if (!s.CheckOtp(otp, Str(b, "otp", "code")))
                    return Error(400, "Invalid or expired code. Request a new SMS code.");
                return Ok(new JsonObject
                {
                    ["ok"] = true,
                    ["storeId"] = otp!.StoreId,
                    ["verificationToken"] = s.IssueToken(otp.StoreId, "", "pos-login"),
                });
            }
        });

        Both("POST", "device/register", async (HttpContext ctx, StandInState s) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            var b = await ReadObject(ctx.Request);
            var deviceId = Str(b, "deviceId");
            if (deviceId is null)
                return Error(400, "deviceId is required.");
            if (!SameStore(who, Str(b, "storeId", "salonId") ?? who.StoreId))
                return OtherStore();
            lock (s.Gate)
            {
                var list = GetOrAdd(s.Devices, who.StoreId);
                var device = list.Find(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
                var limit = s.SeatLimit(who.StoreId);
                var active = list.Count(d => d.Status == "active");
                if ((device is null || device.Status != "active") && active >= limit)
                    return Error(409, $"This store already uses all {limit} register seat(s). Remove an old register or change the plan.", "device_limit");
                if (device is null)
                    list.Add(device = new Device { DeviceId = deviceId, FirstSeenUtc = DateTime.UtcNow });
                device.MachineName = Str(b, "machineName") ?? device.MachineName;
                device.OsVersion = Str(b, "osVersion") ?? device.OsVersion;
                device.HardwareHash = Str(b, "hardwareHash") ?? device.HardwareHash;
                device.StationType = Str(b, "stationType") ?? device.StationType;
                device.Status = "active";
                device.LastSeenUtc = DateTime.UtcNow;
                if (!list.Any(d => d.IsMain && d.Status == "active"))
                    device.IsMain = true;
                return Ok(new JsonObject
                {
                    ["ok"] = true,
                    ["deviceId"] = device.DeviceId,
                    ["status"] = device.Status,
                    ["isMain"] = device.IsMain,
                    ["seatsUsed"] = list.Count(d => d.Status == "active"),
                    ["seatsAllowed"] = limit,
                });
            }
        });

        app.MapGet("/api/devices", (HttpContext ctx, StandInState s) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            var thisDeviceId = ctx.Request.Query["thisDeviceId"].ToString();
            lock (s.Gate)
            {
                var list = s.Devices.GetValueOrDefault(who.StoreId) ?? [];
                var main = list.Find(d => d.IsMain && d.Status == "active");
                var me = list.Find(d => string.Equals(d.DeviceId, thisDeviceId, StringComparison.OrdinalIgnoreCase));
                var o = new JsonObject
                {
                    ["storeId"] = who.StoreId,
                    ["devices"] = new JsonArray(list.Select(d => (JsonNode)DeviceJson(d)).ToArray()),
                    ["mainDeviceId"] = main?.DeviceId,
                    ["seatsAllowed"] = s.SeatLimit(who.StoreId),
                };
                // Left out when this PC is not listed and no register is main, so an empty store
                // lets the first PC take the main role.
                if (me is not null)
                    o["thisDeviceIsMain"] = me.IsMain && me.Status == "active";
                else if (main is not null)
                    o["thisDeviceIsMain"] = false;
                return Ok(o);
            }
        });

        app.MapPost("/api/devices/make-main", async (HttpContext ctx, StandInState s) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            var deviceId = Str(await ReadObject(ctx.Request), "deviceId");
            lock (s.Gate)
            {
                var list = s.Devices.GetValueOrDefault(who.StoreId) ?? [];
                var device = list.Find(d => d.Status == "active" && string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
                if (device is null)
                    return Error(404, "This register is not on the store account.");
                foreach (var d in list)
                    d.IsMain = d == device;
                return Ok(new JsonObject { ["ok"] = true, ["mainDeviceId"] = device.DeviceId });
            }
        });

        app.MapPost("/api/devices/{deviceId}/deactivate", (HttpContext ctx, StandInState s, string deviceId) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            lock (s.Gate)
            {
                var device = (s.Devices.GetValueOrDefault(who.StoreId) ?? [])
                    .Find(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
                if (device is null)
                    return Error(404, "No register with that id on this store.");
                device.Status = "inactive";
                device.IsMain = false;
                return Ok(new JsonObject { ["ok"] = true, ["deviceId"] = device.DeviceId, ["status"] = device.Status });
            }
        });

        app.MapPost("/api/station-setup/{storeId}", async (HttpContext ctx, StandInState s, string storeId) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            try { JsonDocument.Parse(text).Dispose(); }
            catch (JsonException) { return Error(400, "The station setup must be JSON."); }
            lock (s.Gate)
                s.StationSetups[storeId] = text;
            return Ok(new JsonObject { ["ok"] = true, ["storeId"] = storeId, ["savedUtc"] = DateTime.UtcNow });
        });

        app.MapGet("/api/station-setup/{storeId}", (HttpContext ctx, StandInState s, string storeId) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            lock (s.Gate)
                return s.StationSetups.TryGetValue(storeId, out var json)
                    ? Results.Text(json, "application/json")
                    : Error(404, "The main register has not saved this store yet.");
        });

        // --- customer backup (CustomerBackupClient): a code to the owner phone opens the customer file
        app.MapPost("/api/pos-backup/request-otp", async (HttpContext ctx, StandInState s) =>
        {
            var b = await ReadObject(ctx.Request);
            var storeId = Str(b, "storeId", "salonId") ?? "";
            var purpose = Str(b, "purpose");
            if (purpose is not ("export" or "import"))
                return Error(400, "purpose must be export or import.");
            lock (s.Gate)
            {
                if (!s.Owners.TryGetValue(storeId, out var owner) || StandInState.Digits(owner.Phone).Length == 0)
                    return Error(404, "No owner phone is on file for this store ID.");
                if (TooManyCodes(s, "backup-" + purpose, owner.Phone))
                    return Error(429, "Too many codes. Wait a minute and try again.");
                s.NewOtp("backup-" + purpose, owner.StoreId, owner.Phone);
                return Ok(new JsonObject
                {
                    ["ok"] = true,
                    ["message"] = $"Code sent to the owner phone ending {Tail(owner.Phone)}.",
                    ["expiresInSeconds"] = (int)s.OtpLifetime.TotalSeconds,
                });
            }
        });

        app.MapPost("/api/pos-backup/verify-otp", async (HttpContext ctx, StandInState s) =>
        {
            var b = await ReadObject(ctx.Request);
            var storeId = Str(b, "storeId", "salonId") ?? "";
            var purpose = "backup-" + Str(b, "purpose");
            lock (s.Gate)
            {
                var otp = s.Otps.LastOrDefault(o => o.Purpose == purpose && !o.Used
                    && string.Equals(o.StoreId, storeId, StringComparison.OrdinalIgnoreCase));
                if (!s.CheckOtp(otp, Str(b, "otp", "code")))
                    return Error(400, "That code did not match. Request a new owner code.");
                // The ticket is a token of kind backup-export / backup-import: upload and latest
                // then use the store's customer file, not its register backup.
                return Ok(new JsonObject
                {
                    ["ok"] = true,
                    ["ticket"] = s.IssueToken(otp!.StoreId, "", purpose),
                    ["message"] = "Code accepted.",
                });
            }
        });

        async Task<IResult> UploadBackup(HttpContext ctx, StandInState s)
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!ctx.Request.HasFormContentType)
                return Error(400, "Send the backup as multipart/form-data.");
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
            if (file is null)
                return Error(400, "The form has no file part.");
            var storeId = form["storeId"].ToString().Trim();
            if (storeId.Length == 0)
                storeId = who.StoreId;
            if (!SameStore(who, storeId))
                return OtherStore();
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var blob = new StoredBlob(buffer.ToArray(), "application/octet-stream", file.FileName, DateTime.UtcNow);
            lock (s.Gate)
                (who.Kind.StartsWith("backup-", StringComparison.Ordinal) ? s.CustomerBackups : s.Backups)[storeId] = blob;
            return Ok(new JsonObject
            {
                ["ok"] = true,
                ["storeId"] = storeId,
                ["fileName"] = blob.FileName,
                ["bytes"] = blob.Bytes.Length,
                ["uploadedUtc"] = blob.SavedUtc,
            });
        }
        app.MapPost("/api/pos-backup/upload", UploadBackup);
        app.MapPost("/api/backup/upload", UploadBackup);

        app.MapGet("/api/pos-backup/latest", (HttpContext ctx, StandInState s) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            var storeId = ctx.Request.Query["storeId"].ToString().Trim();
            if (storeId.Length == 0)
                storeId = who.StoreId;
            if (!SameStore(who, storeId))
                return OtherStore();
            lock (s.Gate)
                return (who.Kind.StartsWith("backup-", StringComparison.Ordinal) ? s.CustomerBackups : s.Backups).TryGetValue(storeId, out var blob)
                    ? Results.File(blob.Bytes, "application/octet-stream", blob.FileName)
                    : Error(404, "No backup for this store yet.");
        });

        // --- subscription status (SubscriptionApiClient): billing is never granted here ----------
        Both("POST", "subscription/verify", async (HttpContext ctx, StandInState s) =>
            SubscriptionAnswer(s, Str(await ReadObject(ctx.Request), "storeId", "salonId")));
        Both("GET", "subscription-status", (HttpContext ctx, StandInState s) =>
            SubscriptionAnswer(s, ctx.Request.Query["storeId"].ToString()));
        app.MapGet("/api/subscription-status/{storeId}", (StandInState s, string storeId) => SubscriptionAnswer(s, storeId));
        app.MapGet("/api/subscription-status/{storeId}/{productType}", (StandInState s, string storeId) => SubscriptionAnswer(s, storeId));
    }

    /// <summary>Unpaid / no active plan unless a test set one with POST /stand-in/subscription/{storeId}.</summary>
    private static IResult SubscriptionAnswer(StandInState s, string? storeId)
    {
        storeId = storeId?.Trim();
        if (string.IsNullOrEmpty(storeId))
            return Error(400, "storeId is required.");
        var o = new JsonObject
        {
            ["storeId"] = storeId,
            ["productType"] = "pos",
            ["status"] = "none",
            ["active"] = false,
            ["hasActiveSubscription"] = false,
            ["isTrial"] = false,
            ["message"] = "No active plan.",
        };
        lock (s.Gate)
        {
            if (s.Subscriptions.TryGetValue(storeId, out var set))
            {
                o.Remove("message");
                foreach (var (key, value) in set)
                    o[key] = value?.DeepClone();
                var active = string.Equals(Str(o, "status"), "active", StringComparison.OrdinalIgnoreCase);
                if (!set.ContainsKey("active"))
                    o["active"] = active;
                if (!set.ContainsKey("hasActiveSubscription"))
                    o["hasActiveSubscription"] = active;
            }
        }
        return Ok(o);
    }

    // ============================================================================================
    // Store sync between registers (StoreCloudSyncService) and the payroll push (CloudPayrollSyncService)
    // ============================================================================================

    private static void MapStoreData(WebApplication app)
    {
        app.MapPost("/api/storesync/{storeId}", async (HttpContext ctx, StandInState s, string storeId) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            var b = await ReadObject(ctx.Request);
            // A register is told apart by its session token (or an explicit X-Register-Id header).
            var register = ctx.Request.Headers["X-Register-Id"].ToString();
            if (register.Length == 0)
                register = who.Jti;
            lock (s.Gate)
            {
                var store = GetOrAdd(s.Sync, storeId);
                Merge(store, "products", b["products"], register, "updatedAtUtc", false,
                    r => Key(r, ("id", "syncId"), ("sku", "sku"), ("barcode", "barcode"), ("name", "name")));
                Merge(store, "customers", b["customers"], register, "updatedAtUtc", false,
                    r => Key(r, ("id", "syncId"), ("phone", "phone"), ("name", "fullName")));
                Merge(store, "discounts", b["discounts"], register, "updatedAtUtc", false,
                    r => Key(r, ("id", "syncId"), ("code", "code"), ("name", "name")));
                Merge(store, "movements", b["movements"], register, "createdAtUtc", true,
                    r => Key(r, ("id", "syncId")));

                // The other registers' changes this register has not been sent yet.
                var since = store.LastSeqByRegister.GetValueOrDefault(register);
                var answer = new JsonObject { ["serverUtc"] = DateTime.UtcNow };
                foreach (var name in new[] { "products", "customers", "discounts", "movements" })
                {
                    var rows = store.Collections.GetValueOrDefault(name)?.Values ?? Enumerable.Empty<SyncRow>();
                    answer[name] = new JsonArray(rows.Where(r => r.Seq > since && r.Source != register)
                        .OrderBy(r => r.Seq).Select(r => r.Data.DeepClone()).ToArray());
                }
                answer["removedProductSyncIds"] = new JsonArray();
                answer["removedCustomerSyncIds"] = new JsonArray();
                store.LastSeqByRegister[register] = store.Seq;
                return Ok(answer);
            }
        });

        // CloudPayrollSyncService PUTs the labor package (JSON) here; the last one is kept per store.
        async Task<IResult> PutPayroll(HttpContext ctx, StandInState s, string storeId)
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            try { JsonDocument.Parse(buffer.ToArray()).Dispose(); }
            catch (JsonException) { return Error(400, "The labor package must be JSON."); }
            var blob = new StoredBlob(buffer.ToArray(), ctx.Request.ContentType ?? "application/octet-stream", "payroll", DateTime.UtcNow);
            lock (s.Gate)
                s.PayrollBlobs[storeId] = blob;
            return Ok(new JsonObject { ["ok"] = true, ["storeId"] = storeId, ["bytes"] = blob.Bytes.Length, ["savedUtc"] = blob.SavedUtc });
        }
        app.MapMethods("/api/payroll/{storeId}", ["PUT", "POST"], PutPayroll);
    }

    /// <summary>Last writer wins on the row's time stamp; a row identical to the stored one changes
    /// nothing, so the overlap window a register resends does not bounce back to the others.</summary>
    private static void Merge(SyncStore store, string name, JsonNode? incoming, string register, string stampField,
        bool insertOnly, Func<JsonObject, string?> key)
    {
        if (incoming is not JsonArray array)
            return;
        var rows = GetOrAdd(store.Collections, name);
        foreach (var row in array.OfType<JsonObject>())
        {
            if (key(row) is not { } k)
                continue;
            if (rows.TryGetValue(k, out var existing)
                && (insertOnly || Stamp(row, stampField) < Stamp(existing.Data, stampField) || JsonNode.DeepEquals(existing.Data, row)))
                continue;
            rows[k] = new SyncRow { Data = (JsonObject)row.DeepClone(), Seq = ++store.Seq, Source = register };
        }
    }

    private static string? Key(JsonObject row, params (string Prefix, string Field)[] fields)
    {
        foreach (var (prefix, field) in fields)
            if (Str(row, field) is { } value)
                return prefix + ":" + value;
        return null;
    }

    private static DateTime Stamp(JsonObject row, string field) =>
        DateTime.TryParse(Str(row, field), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
            ? t.ToUniversalTime()
            : DateTime.UtcNow;

    // ============================================================================================
    // Storefront (StorefrontSyncService)
    // ============================================================================================

    private static void MapStorefront(WebApplication app)
    {
        app.MapPost("/api/storefront/{storeId}", async (HttpContext ctx, StandInState s, string storeId) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            var page = await ReadObject(ctx.Request);
            var slug = Str(page, "slug") ?? storeId;
            lock (s.Gate)
            {
                var front = GetOrAdd(s.Storefronts, storeId);
                front.Page = page;
                front.PublishedUtc = DateTime.UtcNow;
            }
            return Ok(new JsonObject
            {
                ["ok"] = true,
                ["publicUrl"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/store/{Uri.EscapeDataString(slug)}",
                ["productCount"] = (page["products"] as JsonArray)?.Count ?? 0,
                ["message"] = "Front page saved.",
            });
        });

        app.MapPost("/api/storefront/{storeId}/items", async (HttpContext ctx, StandInState s, string storeId) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            var b = await ReadObject(ctx.Request);
            var rows = (b["products"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            lock (s.Gate)
            {
                var front = GetOrAdd(s.Storefronts, storeId);
                if (b["replace"] is JsonValue v && v.GetValueKind() == JsonValueKind.True)
                    front.Items.Clear();
                foreach (var row in rows)
                    if (Str(row, "sku") is { } sku)
                        front.Items[sku] = (JsonObject)row.DeepClone();
                return Ok(new JsonObject
                {
                    ["ok"] = true,
                    ["received"] = rows.Count,
                    ["stored"] = front.Items.Count,
                    ["totalSkus"] = b["totalSkus"]?.DeepClone(),
                });
            }
        });

        app.MapGet("/api/storefront/{storeId}/orders", (HttpContext ctx, StandInState s, string storeId) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            var pending = ctx.Request.Query["pending"] == "true";
            var restore = ctx.Request.Query["restore"] == "true";
            lock (s.Gate)
            {
                var orders = s.Storefronts.GetValueOrDefault(storeId)?.Orders ?? [];
                var picked = orders.Where(o =>
                    (!pending || !o.IsClosed)
                    && (!restore || (o.Status == "Cancelled" && o.InventoryApplied && !o.Restored)));
                return Ok(new JsonObject { ["orders"] = new JsonArray(picked.Select(o => (JsonNode)OrderJson(o)).ToArray()) });
            }
        });

        app.MapPost("/api/storefront/{storeId}/orders/{orderNumber}/{action}",
            async (HttpContext ctx, StandInState s, string storeId, string orderNumber, string action) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            var b = await ReadObject(ctx.Request);
            lock (s.Gate)
            {
                var order = s.Storefronts.GetValueOrDefault(storeId)?.Orders
                    .Find(o => string.Equals(o.OrderNumber, orderNumber, StringComparison.OrdinalIgnoreCase));
                if (order is null)
                    return Error(404, "Order not found.");
                var now = DateTime.UtcNow;
                string? message = null;
                switch (action.ToLowerInvariant())
                {
                    case "ready":
                        if (order.IsClosed)
                            return Error(409, $"Order {order.OrderNumber} is already {order.Status.ToLowerInvariant()}.");
                        order.Status = "ReadyForPickup";
                        order.ReadyNotifiedUtc = now;
                        s.Log($"storefront {storeId}: order {order.OrderNumber} ready, customer notified");
                        break;
                    case "paid":
                        if (order.Status == "Cancelled")
                            return Error(409, $"Order {order.OrderNumber} was cancelled.");
                        order.Status = "Completed";
                        order.Paid = true;
                        order.PaidUtc ??= now;
                        order.PaymentMethod ??= "online";
                        break;
                    case "hold":
                        var minutes = Dec(b, "minutes");
                        if (minutes is null or <= 0)
                            return Error(400, "minutes must be above zero.");
                        if (order.IsClosed)
                            return Error(409, $"Order {order.OrderNumber} is already {order.Status.ToLowerInvariant()}.");
                        order.HoldUntilUtc = now.AddMinutes((double)minutes.Value);
                        break;
                    case "cancel":
                        if (order.Status == "Completed")
                            return Error(409, $"Order {order.OrderNumber} is already completed.");
                        order.Status = "Cancelled";
                        order.CancelledUtc ??= now;
                        break;
                    case "collect":
                        var amount = Dec(b, "amount") ?? 0m;
                        if (order.IsClosed)
                            return Error(409, $"Order {order.OrderNumber} is already {order.Status.ToLowerInvariant()}.");
                        if (Str(b, "readerId") is null)
                            return Error(400, "readerId is required.");
                        if (amount <= 0m || amount < order.Total - 0.005m)
                            return Error(400, $"The amount must cover the order total {order.Total:0.00}.");
                        order.Status = "Completed";
                        order.Paid = true;
                        order.PaidUtc = now;
                        order.PaymentMethod = "card_present";
                        order.AmountCollected = amount;
                        message = "Card approved.";
                        break;
                    case "applied":
                        order.InventoryApplied = true;
                        break;
                    case "restored":
                        order.Restored = true;
                        order.RestoredUtc ??= now;
                        break;
                    default:
                        return Error(404, $"Unknown order action '{action}'.");
                }
                var answer = new JsonObject { ["ok"] = true, ["order"] = OrderJson(order) };
                if (message is not null)
                    answer["message"] = message;
                return Ok(answer);
            }
        });
    }

    private static JsonObject OrderJson(StorefrontOrder o) => new()
    {
        ["orderNumber"] = o.OrderNumber,
        ["customerName"] = o.CustomerName,
        ["phone"] = o.Phone,
        ["vehicle"] = o.Vehicle,
        ["delivery"] = o.Delivery,
        ["spot"] = o.Spot,
        ["shipAddress"] = o.ShipAddress,
        ["total"] = o.Total,
        ["status"] = o.Status,
        ["createdUtc"] = o.CreatedUtc,
        ["holdUntilUtc"] = o.HoldUntilUtc,
        ["inventoryApplied"] = o.InventoryApplied,
        ["paid"] = o.Paid,
        ["paidUtc"] = o.PaidUtc,
        ["paymentMethod"] = o.PaymentMethod,
        ["amountCollected"] = o.AmountCollected,
        ["readyNotifiedUtc"] = o.ReadyNotifiedUtc,
        ["cancelledUtc"] = o.CancelledUtc,
        ["restored"] = o.Restored,
        ["lines"] = new JsonArray(o.Lines.Select(l => l.DeepClone()).ToArray()),
    };

    // ============================================================================================
    // Supply station (SupplyStationHandoffService): a phone ticket handed to a till by its code
    // SUPPLY:{storeId}:{orderId}:{orderNumber}
    // ============================================================================================

    private static void MapSupplyStation(WebApplication app)
    {
        app.MapGet("/api/supply-station/{storeId}/orders/{orderId:int}", (HttpContext ctx, StandInState s, string storeId, int orderId) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            lock (s.Gate)
            {
                var order = s.SupplyOrders.GetValueOrDefault(storeId)?.Find(o => o.OrderId == orderId);
                if (order is null)
                    return Error(404, "No phone ticket with that number.");
                return order.Status == "Completed"
                    ? Error(409, $"Phone ticket {order.OrderNumber} is already paid.")
                    : Ok(SupplyJson(order));
            }
        });

        app.MapPost("/api/supply-station/{storeId}/orders/{orderId:int}/complete",
            async (HttpContext ctx, StandInState s, string storeId, int orderId) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            var b = await ReadObject(ctx.Request);
            lock (s.Gate)
            {
                var order = s.SupplyOrders.GetValueOrDefault(storeId)?.Find(o => o.OrderId == orderId);
                if (order is null)
                    return Error(404, "No phone ticket with that number.");
                if (order.Status == "Completed")
                    return Error(409, $"Phone ticket {order.OrderNumber} is already paid.");
                order.Status = "Completed";
                order.CompletedUtc = DateTime.UtcNow;
                order.PaidTotal = Dec(b, "total");
                order.Payment = Str(b, "payment");
                s.Log($"supply station {storeId}: ticket {order.OrderNumber} paid at the till ({order.PaidTotal:0.00}, {order.Payment})");
                return Ok(new JsonObject { ["ok"] = true, ["order"] = SupplyJson(order) });
            }
        });
    }

    private static JsonObject SupplyJson(SupplyOrder o) => new()
    {
        ["orderId"] = o.OrderId,
        ["orderNumber"] = o.OrderNumber,
        ["customerName"] = o.CustomerName,
        ["discount"] = o.Discount,
        ["status"] = o.Status,
        ["createdUtc"] = o.CreatedUtc,
        ["completedUtc"] = o.CompletedUtc,
        ["paidTotal"] = o.PaidTotal,
        ["payment"] = o.Payment,
        ["lines"] = new JsonArray(o.Lines.Select(l => l.DeepClone()).ToArray()),
    };

    // ============================================================================================
    // SMS wallet, sample catalog, catalog books, AI copy, PhotoRoom, update manifest
    // ============================================================================================

    private static readonly Lazy<List<JsonObject>> Catalog = new(() =>
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("StandInServer.sample-products.json")
                           ?? throw new InvalidOperationException("sample-products.json is not embedded.");
        var root = JsonNode.Parse(stream, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        return (root?["products"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
    });

    private static void MapServices(WebApplication app)
    {
        app.MapGet("/api/sms/wallet", (HttpContext ctx, StandInState s) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            lock (s.Gate)
                return Ok(WalletJson(ctx, s, who.StoreId));
        });

        app.MapPost("/api/sms/send", async (HttpContext ctx, StandInState s) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            var b = await ReadObject(ctx.Request);
            var storeId = Str(b, "storeId") ?? who.StoreId;
            if (!SameStore(who, storeId))
                return SmsError(403, "This token belongs to another store.");
            var to = Str(b, "toPhoneE164", "to");
            var message = Str(b, "message");
            if (to is null || message is null)
                return SmsError(400, "Phone and message are required.");
            var credits = Math.Max(1, (int)Math.Ceiling(message.Length / 160.0));
            lock (s.Gate)
            {
                var wallet = s.Wallet(who.StoreId);
                if (wallet.Credits < credits)
                {
                    var error = SmsError(402, "Out of SMS credit. Buy more credits to keep texting.", wallet.Credits);
                    s.Log($"SMS to {to} refused: store {who.StoreId} is out of credit");
                    return error;
                }
                wallet.Credits -= credits;
                wallet.TotalSent += credits;
                wallet.LastSentUtc = DateTime.UtcNow;
                var sent = new SentSms(StandInState.NewId("sms_"), who.StoreId, to, message, credits, DateTime.UtcNow);
                s.SentMessages.Add(sent);
                s.Log($"SMS to {to} ({credits} credit(s), {wallet.Credits} left): {message}");
                return Ok(new JsonObject
                {
                    ["success"] = true,
                    ["messageId"] = sent.Id,
                    ["creditsUsed"] = credits,
                    ["creditsRemaining"] = wallet.Credits,
                });
            }
        });

        app.MapGet("/api/products/catalog", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            var take = int.TryParse(q["take"], out var t) ? Math.Clamp(t, 1, 100) : 20;
            var barcode = StandInState.Digits(q["barcode"]).TrimStart('0');
            var rawBarcode = q["barcode"].ToString().Trim();
            var terms = q["q"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var hits = Catalog.Value.Where(p =>
            {
                if (rawBarcode.Length > 0)
                {
                    var code = Str(p, "barcode") ?? "";
                    if (!(barcode.Length > 0 ? StandInState.Digits(code).TrimStart('0') == barcode
                                             : string.Equals(code, rawBarcode, StringComparison.OrdinalIgnoreCase)))
                        return false;
                }
                var text = string.Join(' ', new[] { "name", "brand", "sku", "description", "productType", "category" }.Select(f => Str(p, f)));
                return terms.All(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
            }).ToList();
            return Ok(new JsonObject
            {
                ["products"] = new JsonArray(hits.Take(take).Select(p => p.DeepClone()).ToArray()),
                ["count"] = Math.Min(take, hits.Count),
                ["total"] = hits.Count,
            });
        });

        // Manufacturer catalog books (ManufacturerCatalogClient): one CSV per store, replaced by the
        // next multipart publish (file field "file"). Nothing the program runs publishes the public
        // book, so it is never there.
        async Task<IResult> PublishBook(HttpContext ctx, StandInState s, string storeId)
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            if (!ctx.Request.HasFormContentType)
                return Error(400, "Send the catalog as multipart/form-data.");
            var file = (await ctx.Request.ReadFormAsync()).Files.GetFile("file");
            if (file is null)
                return Error(400, "The form has no file part.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var blob = new StoredBlob(buffer.ToArray(), "text/csv", file.FileName, DateTime.UtcNow);
            lock (s.Gate)
                s.CatalogBooks[storeId] = blob;
            s.Log($"catalog book {storeId} published ({blob.Bytes.Length} bytes)");
            return Ok(new JsonObject { ["ok"] = true, ["storeId"] = storeId, ["bytes"] = blob.Bytes.Length, ["savedUtc"] = blob.SavedUtc });
        }
        app.MapPost("/api/catalog/books/{storeId}", (HttpContext ctx, StandInState s, string storeId) => PublishBook(ctx, s, storeId));

        app.MapGet("/api/catalog/books/public", () => Error(404, "No public catalog is published yet."));

        app.MapGet("/api/catalog/books/{storeId}", (HttpContext ctx, StandInState s, string storeId) =>
        {
            if (Who(ctx, s) is not { } who)
                return Unauthorized();
            if (!SameStore(who, storeId))
                return OtherStore();
            lock (s.Gate)
                return s.CatalogBooks.TryGetValue(storeId, out var blob)
                    ? Results.File(blob.Bytes, blob.ContentType, blob.FileName)
                    : Error(404, "No catalog is published for this store yet.");
        });

        app.MapPost("/api/ai/chat", async (HttpContext ctx) =>
        {
            var b = await ReadObject(ctx.Request);
            var arrival = b["arrival"] as JsonObject ?? [];
            var name = Str(arrival, "name") ?? Str(b, "message") ?? "This product";
            var brand = Str(arrival, "brand");
            var hints = string.Join(", ", new[] { Str(arrival, "productType"), Str(arrival, "size") }.Where(h => h is not null));
            var reply = $"{(brand is null ? "" : brand + " ")}{name}{(hints.Length > 0 ? $" ({hints})" : "")} for the salon and the retail shelf. A dependable pick for everyday nail work.";
            return Ok(new JsonObject
            {
                ["reply"] = reply.Length <= 220 ? reply : reply[..220].Trim(),
                ["language"] = Str(b, "language") ?? "en",
                ["model"] = "stand-in",
            });
        });

        // PhotoRoom segment: the picture (a JPEG snap or a PNG) comes back as PNG with its
        // edge-connected plain background made transparent.
        app.MapPost("/v1/segment", async (HttpContext ctx) =>
        {
            // Any non-blank x-api-key is accepted in this stub. The PhotoRoom API checks the key
            // against an account and refuses an unknown one.
            if (string.IsNullOrWhiteSpace(ctx.Request.Headers["x-api-key"]))
                return Results.Json(new JsonObject { ["error"] = "Missing x-api-key header." }, statusCode: 401);
            if (!ctx.Request.HasFormContentType)
                return Results.Json(new JsonObject { ["error"] = "Send the image as multipart/form-data." }, statusCode: 400);
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files.GetFile("image_file") ?? form.Files.FirstOrDefault();
            if (file is null)
                return Results.Json(new JsonObject { ["error"] = "image_file is required." }, statusCode: 400);
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            try
            {
                var decoded = ImageResult.FromMemory(buffer.ToArray(), ColorComponents.RedGreenBlueAlpha);
                var image = new RgbaImage(decoded.Width, decoded.Height, decoded.Data);
                // The cut is a colour flood fill from the border, not a model. A subject that
                // touches the edge in a colour within 40 per channel of the top-left pixel loses
                // those pixels too. Background that the subject encloses keeps its alpha.
                var cleared = Png.RemoveEdgeBackground(image);
                ctx.Response.Headers["X-Stand-In-Cleared-Pixels"] = cleared.ToString(CultureInfo.InvariantCulture);
                // Every other form field is ignored, and the answer is always a PNG at the decoded
                // size. PhotoRoom's segment endpoint honours options such as format, bg_color and
                // size.
                return Results.File(Png.Encode(image), "image/png");
            }
            catch (InvalidOperationException e)
            {
                return Results.Json(new JsonObject { ["error"] = e.Message }, statusCode: 400);
            }
        });

        // Sideload update manifest (AppUpdateOptions.SideloadUpdateManifestUrl path), as AppUpdateCheckService
        // reads it: the version set by --StandIn:AppVersion and the link to its download.
        app.MapGet("/downloads/pos-update.json", (HttpContext ctx, StandInState s) => Ok(new JsonObject
        {
            ["version"] = s.AppVersion,
            ["url"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/downloads/",
        }));
    }

    private static JsonObject WalletJson(HttpContext ctx, StandInState s, string storeId)
    {
        var wallet = s.Wallet(storeId);
        return new JsonObject
        {
            ["storeId"] = storeId,
            ["creditsRemaining"] = wallet.Credits,
            ["totalPurchased"] = wallet.TotalPurchased,
            ["totalSent"] = wallet.TotalSent,
            ["welcomeFreeCredits"] = s.InitialSmsCredits,
            ["lastPurchaseUtc"] = wallet.LastPurchaseUtc,
            ["lastSentUtc"] = wallet.LastSentUtc,
            ["purchaseUrl"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/sms/purchase",
        };
    }

    private static IResult SmsError(int status, string error, int? creditsRemaining = null)
    {
        var o = new JsonObject { ["success"] = false, ["error"] = error, ["outOfCredit"] = status == 402 };
        if (creditsRemaining is not null)
            o["creditsRemaining"] = creditsRemaining;
        return Results.Json(o, statusCode: status);
    }

    // ============================================================================================
    // Stripe payment intents and Terminal readers (form-encoded, as Stripe.net sends them)
    // ============================================================================================

    private static void MapStripe(WebApplication app)
    {
        app.MapPost("/v1/payment_intents", async (HttpContext ctx, StandInState s) =>
        {
            if (!HasStripeKey(ctx))
                return StripeError(401, "You did not provide an API key.");
            var form = await Form(ctx);
            // Any positive whole amount is accepted, and the currency is only checked for being
            // non-blank. Stripe also refuses amounts under the currency's minimum charge and codes
            // that are not supported currencies.
            if (!long.TryParse(form["amount"], out var amount) || amount <= 0)
                return StripeError(400, "Missing required param: amount.", "parameter_missing", "amount");
            var currency = form["currency"].ToString().Trim().ToLowerInvariant();
            if (currency.Length == 0)
                return StripeError(400, "Missing required param: currency.", "parameter_missing", "currency");
            var id = StandInState.NewId("pi_");
            // Older Stripe.net sends payment_method_types[n]; the current one allowed_payment_method_types[n].
            var types = form.Keys.Where(k => k.StartsWith("payment_method_types[", StringComparison.Ordinal)
                                             || k.StartsWith("allowed_payment_method_types[", StringComparison.Ordinal))
                .Select(k => form[k].ToString()).Distinct().ToList();
            if (types.Count == 0)
                types.Add("card");
            var metadata = new JsonObject();
            foreach (var k in form.Keys.Where(k => k.StartsWith("metadata[", StringComparison.Ordinal) && k.EndsWith(']')))
                metadata[k["metadata[".Length..^1]] = form[k].ToString();
            // Any capture_method text is stored as sent, while Stripe rejects values outside its
            // own list. CompleteReaderAction treats every value except "manual" as an immediate
            // capture.
            var captureMethod = form["capture_method"].ToString();
            var pi = new JsonObject
            {
                ["id"] = id,
                ["object"] = "payment_intent",
                ["amount"] = amount,
                ["amount_capturable"] = 0,
                ["amount_received"] = 0,
                ["currency"] = currency,
                ["status"] = "requires_payment_method",
                ["capture_method"] = captureMethod.Length > 0 ? captureMethod : "automatic",
                ["payment_method_types"] = new JsonArray(types.Select(t => (JsonNode)JsonValue.Create(t)!).ToArray()),
                ["allowed_payment_method_types"] = new JsonArray(types.Select(t => (JsonNode)JsonValue.Create(t)!).ToArray()),
                ["payment_method"] = null,
                ["latest_charge"] = null,
                ["description"] = form["description"].ToString() is { Length: > 0 } d ? d : null,
                ["metadata"] = metadata,
                ["client_secret"] = id + "_secret_" + Guid.NewGuid().ToString("N")[..16],
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["livemode"] = false,
            };
            lock (s.Gate)
                s.PaymentIntents[id] = pi;
            return Stripe(s, pi);
        });

        app.MapGet("/v1/payment_intents/{id}", (HttpContext ctx, StandInState s, string id) =>
        {
            if (!HasStripeKey(ctx))
                return StripeError(401, "You did not provide an API key.");
            lock (s.Gate)
                return s.PaymentIntents.TryGetValue(id, out var pi) ? Stripe(s, pi) : NoSuch("payment_intent", id);
        });

        app.MapPost("/v1/payment_intents/{id}/capture", async (HttpContext ctx, StandInState s, string id) =>
        {
            if (!HasStripeKey(ctx))
                return StripeError(401, "You did not provide an API key.");
            var form = await Form(ctx);
            lock (s.Gate)
            {
                if (!s.PaymentIntents.TryGetValue(id, out var pi))
                    return NoSuch("payment_intent", id);
                if (Str(pi, "status") != "requires_capture")
                    return StripeError(400, $"This PaymentIntent could not be captured because it has a status of {Str(pi, "status")}.", "payment_intent_unexpected_state");
                var amount = pi["amount"]!.GetValue<long>();
                pi["status"] = "succeeded";
                // Here an amount_to_capture above the intent's amount silently captures the full
                // amount. Stripe answers an error when amount_to_capture is larger than
                // amount_capturable.
                pi["amount_received"] = long.TryParse(form["amount_to_capture"], out var part) && part > 0 && part <= amount ? part : amount;
                pi["amount_capturable"] = 0;
                return Stripe(s, pi);
            }
        });

        app.MapPost("/v1/terminal/readers/{id}/process_payment_intent", async (HttpContext ctx, StandInState s, string id) =>
        {
            if (!HasStripeKey(ctx))
                return StripeError(401, "You did not provide an API key.");
            var piId = (await Form(ctx))["payment_intent"].ToString();
            lock (s.Gate)
            {
                if (!s.PaymentIntents.TryGetValue(piId, out var pi))
                    return piId.Length == 0
                        ? StripeError(400, "Missing required param: payment_intent.", "parameter_missing", "payment_intent")
                        : NoSuch("payment_intent", piId);
                if (Str(pi, "status") is not ("requires_payment_method" or "requires_confirmation"))
                    return StripeError(400, $"This PaymentIntent's status is {Str(pi, "status")}.", "payment_intent_unexpected_state");
                // Reader ids are never checked: the first use of any id creates an online reader.
                // Stripe answers 404 resource_missing for a reader that is not on the account.
                var reader = Reader(s, id);
                reader["action"] = new JsonObject
                {
                    ["type"] = "process_payment_intent",
                    ["status"] = "in_progress",
                    ["failure_code"] = null,
                    ["failure_message"] = null,
                    ["process_payment_intent"] = new JsonObject { ["payment_intent"] = piId },
                };
                return Stripe(s, reader);
            }
        });

        // Looking at the reader counts as the customer tapping the card, so a client that only polls
        // sees the action succeed.
        app.MapGet("/v1/terminal/readers/{id}", (HttpContext ctx, StandInState s, string id) =>
        {
            if (!HasStripeKey(ctx))
                return StripeError(401, "You did not provide an API key.");
            lock (s.Gate)
            {
                var reader = Reader(s, id);
                // An action can only end as succeeded here, with no decline, timeout or
                // failure_code. A real reader can finish an action as failed.
                CompleteReaderAction(s, reader);
                return Stripe(s, reader);
            }
        });

        app.MapPost("/v1/terminal/readers/{id}/cancel_action", (HttpContext ctx, StandInState s, string id) =>
        {
            if (!HasStripeKey(ctx))
                return StripeError(401, "You did not provide an API key.");
            lock (s.Gate)
            {
                var reader = Reader(s, id);
                reader["action"] = null;
                return Stripe(s, reader);
            }
        });
    }

    private static JsonObject Reader(StandInState s, string id)
    {
        if (!s.Readers.TryGetValue(id, out var reader))
            s.Readers[id] = reader = new JsonObject
            {
                ["id"] = id,
                ["object"] = "terminal.reader",
                ["device_type"] = "bbpos_wisepos_e",
                ["label"] = "Stand-in reader",
                ["status"] = "online",
                ["serial_number"] = "STANDIN-" + id.GetHashCode().ToString("X8", CultureInfo.InvariantCulture),
                ["ip_address"] = "127.0.0.1",
                ["device_sw_version"] = "stand-in",
                ["location"] = null,
                ["livemode"] = false,
                ["metadata"] = new JsonObject(),
                ["action"] = null,
            };
        return reader;
    }

    private static void CompleteReaderAction(StandInState s, JsonObject reader)
    {
        if (reader["action"] is not JsonObject action || Str(action, "status") != "in_progress")
            return;
        var piId = Str(action["process_payment_intent"] as JsonObject ?? [], "payment_intent");
        if (piId is null || !s.PaymentIntents.TryGetValue(piId, out var pi))
            return;
        var amount = pi["amount"]!.GetValue<long>();
        var manual = Str(pi, "capture_method") == "manual";
        pi["status"] = manual ? "requires_capture" : "succeeded";
        pi["amount_capturable"] = manual ? amount : 0;
        pi["amount_received"] = manual ? 0 : amount;
        pi["payment_method"] = StandInState.NewId("pm_");
        pi["latest_charge"] = StandInState.NewId("ch_");
        action["status"] = "succeeded";
    }

    /// <summary>
    /// Any Authorization header of "Bearer " plus at least one more character passes. For example,
    /// "Bearer x" has 8 characters and is accepted, while "Bearer " trims to 6 and is refused.
    /// Stripe checks the secret key itself and also accepts it as an HTTP Basic user name, which
    /// this check refuses.
    /// </summary>
    private static bool HasStripeKey(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.ToString().Trim() is { Length: > 7 } auth
        && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);

    private static async Task<IFormCollection> Form(HttpContext ctx) =>
        ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;

    private static IResult Stripe(StandInState s, JsonObject o) => Results.Json(o.DeepClone());

    private static IResult NoSuch(string kind, string id) =>
        StripeError(404, $"No such {kind}: '{id}'", "resource_missing", "id");

    private static IResult StripeError(int status, string message, string? code = null, string? param = null) =>
        Results.Json(new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["type"] = "invalid_request_error",
                ["message"] = message,
                ["code"] = code,
                ["param"] = param,
            },
        }, statusCode: status);

    // ============================================================================================
    // Stand-in-only routes for tests
    // ============================================================================================

    private static void MapTestRoutes(WebApplication app)
    {
        app.MapGet("/stand-in/health", () => Ok(new JsonObject { ["ok"] = true, ["name"] = "stand-in" }));

        // Latest one-time code matching every filter given: phone, storeId, email, challengeId, purpose.
        app.MapGet("/stand-in/otp", (HttpContext ctx, StandInState s) =>
        {
            string? Q(string name) => ctx.Request.Query[name].ToString().Trim() is { Length: > 0 } v ? v : null;
            string? phone = Q("phone"), storeId = Q("storeId"), email = Q("email"), challengeId = Q("challengeId"), purpose = Q("purpose");
            if (phone is null && storeId is null && email is null && challengeId is null)
                return Error(400, "Give phone, storeId, email or challengeId.");
            lock (s.Gate)
            {
                var otp = s.Otps.LastOrDefault(o =>
                    (phone is null || StandInState.SamePhone(o.Phone, phone))
                    && (storeId is null || string.Equals(o.StoreId, storeId, StringComparison.OrdinalIgnoreCase))
                    && (email is null || string.Equals(o.Email, email, StringComparison.OrdinalIgnoreCase))
                    && (challengeId is null || o.Id == challengeId)
                    && (purpose is null || string.Equals(o.Purpose, purpose, StringComparison.OrdinalIgnoreCase)));
                return otp is null
                    ? Error(404, "No code was sent for that yet.")
                    : Ok(new JsonObject
                    {
                        ["code"] = otp.Code,
                        ["purpose"] = otp.Purpose,
                        ["storeId"] = otp.StoreId,
                        ["phone"] = otp.Phone,
                        ["email"] = otp.Email,
                        ["challengeId"] = otp.Id,
                        ["expiresUtc"] = otp.ExpiresUtc,
                        ["used"] = otp.Used,
                    });
            }
        });

        // Seeds a store owner (as if activation and register-store-owner had run).
        app.MapPost("/stand-in/stores", async (HttpContext ctx, StandInState s) =>
        {
            var b = await ReadObject(ctx.Request);
            var storeId = Str(b, "storeId", "salonId");
            var username = Str(b, "username");
            var passcode = Str(b, "passcode");
            var phone = Str(b, "phone") ?? "";
            if (storeId is null || username is null || passcode is null)
                return Error(400, "storeId, username and passcode are required.");
            lock (s.Gate)
            {
                s.Owners[storeId] = new Owner { StoreId = storeId, Username = username, Passcode = passcode, Phone = phone, FullName = Str(b, "fullName") ?? username };
                s.VerifiedPhones.Add(storeId + "|" + StandInState.Digits(phone));
            }
            return Ok(new JsonObject { ["ok"] = true, ["storeId"] = storeId, ["username"] = username });
        });

        // The only way to give a store a plan: the fields posted are what the subscription routes answer.
        app.MapPost("/stand-in/subscription/{storeId}", async (HttpContext ctx, StandInState s, string storeId) =>
        {
            var b = await ReadObject(ctx.Request);
            lock (s.Gate)
                s.Subscriptions[storeId] = b;
            return SubscriptionAnswer(s, storeId);
        });
        app.MapDelete("/stand-in/subscription/{storeId}", (StandInState s, string storeId) =>
        {
            lock (s.Gate)
                s.Subscriptions.Remove(storeId);
            return SubscriptionAnswer(s, storeId);
        });

        // Places a customer order on the storefront. Lines need a sku; name and unitPrice come from
        // the published catalog when left out.
        app.MapPost("/stand-in/storefront/{storeId}/orders", async (HttpContext ctx, StandInState s, string storeId) =>
        {
            var b = await ReadObject(ctx.Request);
            lock (s.Gate)
            {
                var front = GetOrAdd(s.Storefronts, storeId);
                var lines = new List<JsonObject>();
                foreach (var line in (b["lines"] as JsonArray)?.OfType<JsonObject>() ?? [])
                {
                    var sku = Str(line, "sku");
                    var item = sku is null ? null : front.Items.GetValueOrDefault(sku);
                    var name = Str(line, "name") ?? (item is null ? null : Str(item, "name"));
                    var price = Dec(line, "unitPrice") ?? (item is null ? null : Dec(item, "price"));
                    var quantity = (int)(Dec(line, "quantity") ?? 1m);
                    if (sku is null || name is null || price is null || quantity <= 0)
                        return Error(400, $"Line '{sku}' is not in the published catalog; give sku, name, unitPrice and a positive quantity.");
                    lines.Add(new JsonObject { ["sku"] = sku, ["name"] = name, ["quantity"] = quantity, ["unitPrice"] = price });
                }
                if (lines.Count == 0)
                    return Error(400, "An order needs at least one line.");
                var number = Str(b, "orderNumber") ?? $"W{front.NextOrder++}";
                if (front.Orders.Any(o => string.Equals(o.OrderNumber, number, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, $"Order {number} already exists.");
                var order = new StorefrontOrder
                {
                    OrderNumber = number,
                    CustomerName = Str(b, "customerName"),
                    Phone = Str(b, "phone"),
                    Vehicle = Str(b, "vehicle"),
                    Delivery = Str(b, "delivery") ?? "Pickup",
                    Spot = Str(b, "spot"),
                    ShipAddress = Str(b, "shipAddress"),
                    Status = Str(b, "status") ?? "Placed",
                    CreatedUtc = DateTime.UtcNow,
                    Lines = lines,
                    Total = lines.Sum(l => l["unitPrice"]!.GetValue<decimal>() * l["quantity"]!.GetValue<int>()),
                };
                front.Orders.Add(order);
                s.Log($"storefront {storeId}: order {order.OrderNumber} placed ({order.Total:0.00})");
                return Results.Json(OrderJson(order), statusCode: 201);
            }
        });

        // Rings up a ticket on the supply-station phone. Lines need a name and unitPrice (sku and
        // quantity optional); the answer carries the receipt code a till scans.
        app.MapPost("/stand-in/supply-station/{storeId}/orders", async (HttpContext ctx, StandInState s, string storeId) =>
        {
            var b = await ReadObject(ctx.Request);
            var lines = new List<JsonObject>();
            foreach (var line in (b["lines"] as JsonArray)?.OfType<JsonObject>() ?? [])
            {
                var name = Str(line, "name");
                var price = Dec(line, "unitPrice");
                var quantity = Dec(line, "quantity") ?? 1m;
                if (name is null || price is null or < 0 || quantity <= 0)
                    return Error(400, "Each line needs a name, a unitPrice and a positive quantity.");
                lines.Add(new JsonObject { ["sku"] = Str(line, "sku"), ["name"] = name, ["unitPrice"] = price, ["quantity"] = quantity });
            }
            if (lines.Count == 0)
                return Error(400, "A ticket needs at least one line.");
            lock (s.Gate)
            {
                var orders = GetOrAdd(s.SupplyOrders, storeId);
                var order = new SupplyOrder
                {
                    OrderId = orders.Count + 1,
                    OrderNumber = $"P{1001 + orders.Count}",
                    CustomerName = Str(b, "customerName"),
                    Discount = Dec(b, "discount") ?? 0m,
                    Lines = lines,
                    CreatedUtc = DateTime.UtcNow,
                };
                orders.Add(order);
                var answer = SupplyJson(order);
                answer["code"] = $"SUPPLY:{storeId}:{order.OrderId}:{order.OrderNumber}";
                s.Log($"supply station {storeId}: ticket {order.OrderNumber} rung up, code {answer["code"]}");
                return Results.Json(answer, statusCode: 201);
            }
        });

        app.MapGet("/stand-in/storefront/{storeId}", (StandInState s, string storeId) =>
        {
            lock (s.Gate)
            {
                var front = s.Storefronts.GetValueOrDefault(storeId);
                return Ok(new JsonObject
                {
                    ["storeId"] = storeId,
                    ["page"] = front?.Page?.DeepClone(),
                    ["publishedUtc"] = front?.PublishedUtc,
                    ["items"] = new JsonArray(front?.Items.Values.Select(i => i.DeepClone()).ToArray() ?? []),
                    ["orders"] = new JsonArray(front?.Orders.Select(o => (JsonNode)OrderJson(o)).ToArray() ?? []),
                });
            }
        });

        app.MapGet("/stand-in/sms", (HttpContext ctx, StandInState s) =>
        {
            var storeId = ctx.Request.Query["storeId"].ToString().Trim();
            lock (s.Gate)
                return Ok(new JsonObject
                {
                    ["messages"] = new JsonArray(s.SentMessages
                        .Where(m => storeId.Length == 0 || string.Equals(m.StoreId, storeId, StringComparison.OrdinalIgnoreCase))
                        .Select(m => (JsonNode)new JsonObject
                        {
                            ["id"] = m.Id,
                            ["storeId"] = m.StoreId,
                            ["to"] = m.To,
                            ["message"] = m.Message,
                            ["credits"] = m.Credits,
                            ["sentUtc"] = m.SentUtc,
                        }).ToArray()),
                });
        });

        app.MapPost("/stand-in/sms/credits", async (HttpContext ctx, StandInState s) =>
        {
            var b = await ReadObject(ctx.Request);
            var storeId = Str(b, "storeId");
            var credits = Dec(b, "credits");
            if (storeId is null || credits is null or < 0)
                return Error(400, "storeId and credits (0 or more) are required.");
            lock (s.Gate)
            {
                var wallet = s.Wallet(storeId);
                wallet.TotalPurchased += Math.Max(0, (int)credits.Value - wallet.Credits);
                wallet.Credits = (int)credits.Value;
                wallet.LastPurchaseUtc = DateTime.UtcNow;
                return Ok(WalletJson(ctx, s, storeId));
            }
        });

        app.MapGet("/stand-in/storesync/{storeId}", (StandInState s, string storeId) =>
        {
            lock (s.Gate)
            {
                var store = s.Sync.GetValueOrDefault(storeId);
                var o = new JsonObject { ["storeId"] = storeId, ["seq"] = store?.Seq ?? 0 };
                foreach (var name in new[] { "products", "customers", "discounts", "movements" })
                    o[name] = new JsonArray(store?.Collections.GetValueOrDefault(name)?.Values
                        .OrderBy(r => r.Seq).Select(r => r.Data.DeepClone()).ToArray() ?? []);
                return Ok(o);
            }
        });
    }

    // ============================================================================================
    // helpers
    // ============================================================================================

    private static IResult Ok(JsonObject body) => Results.Json(body);

    private static IResult Error(int status, string message, string? code = null)
    {
        var o = new JsonObject { ["ok"] = false, ["error"] = message, ["message"] = message };
        if (code is not null)
            o["code"] = code;
        return Results.Json(o, statusCode: status);
    }

    private static IResult Unauthorized() =>
        Error(401, "Sign in again: the stand-in did not issue this token or it has expired.");

    private static IResult OtherStore() => Error(403, "This token belongs to another store.");

    private static TokenClaims? Who(HttpContext ctx, StandInState s)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? s.ReadToken(header[7..]) : null;
    }

    private static bool SameStore(TokenClaims who, string? storeId) =>
        string.Equals(who.StoreId, storeId?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool TooManyCodes(StandInState s, string purpose, string phone)
    {
        var since = DateTime.UtcNow.Add(s.OtpLifetime).AddMinutes(-1);
        return s.Otps.Count(o => o.Purpose == purpose && o.ExpiresUtc > since && StandInState.SamePhone(o.Phone, phone)) >= 5;
    }

    private static string Tail(string? phone)
    {
        var digits = StandInState.Digits(phone);
        return digits.Length <= 4 ? digits : digits[^4..];
    }

    private static JsonObject DeviceJson(Device d) => new()
    {
        ["deviceId"] = d.DeviceId,
        ["machineName"] = d.MachineName,
        ["osVersion"] = d.OsVersion,
        ["stationType"] = d.StationType,
        ["status"] = d.Status,
        ["isMain"] = d.IsMain,
        ["firstSeenUtc"] = d.FirstSeenUtc,
        ["lastSeenUtc"] = d.LastSeenUtc,
    };

    private static async Task<JsonObject> ReadObject(HttpRequest request)
    {
        try
        {
            var text = await new StreamReader(request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? [] : JsonNode.Parse(text) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>First non-blank string (or number, as text) among <paramref name="names"/>, trimmed.</summary>
    private static string? Str(JsonObject o, params string[] names)
    {
        foreach (var name in names)
        {
            if (o[name] is not JsonValue v)
                continue;
            var text = v.GetValueKind() switch
            {
                JsonValueKind.String => v.GetValue<string>(),
                JsonValueKind.Number => v.ToJsonString(),
                _ => null,
            };
            if (!string.IsNullOrWhiteSpace(text))
                return text.Trim();
        }
        return null;
    }

    private static decimal? Dec(JsonObject o, string name) =>
        o[name] is JsonValue v && v.GetValueKind() is JsonValueKind.Number or JsonValueKind.String
        && decimal.TryParse(v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d
            : null;

    private static TValue GetOrAdd<TValue>(Dictionary<string, TValue> map, string key) where TValue : new()
    {
        if (!map.TryGetValue(key, out var value))
            map[key] = value = new TValue();
        return value;
    }
}
