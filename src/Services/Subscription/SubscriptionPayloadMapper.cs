/*
 * Merges a subscription JSON reply, either bare or inside a data, result, subscription or payload
 * wrapper, into an existing profile. Dates and ids missing from the reply mostly keep their stored
 * values. Statuses are folded into a smaller set, with paused and canceling treated as active and
 * in-trial problems treated as trialing. Plans are mapped to three tiers, and limits come from the
 * reply or a tier fallback. The same profile rules also answer whether a profile is in its trial
 * phase and which status label to show. The readers match property names ignoring case and treat
 * wrong JSON types as absent.
 */
using System.Globalization;
using System.Text.Json;

namespace dalsaNo.Services.Subscription;

/// <summary>Maps POS subscription JSON into <see cref="SalonSubscriptionProfile"/>.</summary>
public static class SubscriptionPayloadMapper
{
    /// <summary>
    /// Text that is not valid JSON makes JsonDocument.Parse throw. Only blank text or a null
    /// profile returns false here.
    /// </summary>
    public static bool Apply(SalonSubscriptionProfile profile, string payload)
    {
        if (string.IsNullOrWhiteSpace(payload) || profile == null)
        {
            return false;
        }

        using var doc = JsonDocument.Parse(payload);
        // The wrapper is stripped here and again in the overload, so a wrapper nested one level
        // deeper, such as data inside result, is also unwrapped.
        return Apply(profile, ResolvePayloadRoot(doc.RootElement));
    }

    public static bool Apply(SalonSubscriptionProfile profile, JsonElement root)
    {
        root = ResolvePayloadRoot(root);
        // A reply flagged runtimeFallback with status expired is ignored: false is returned and
        // the profile keeps every stored value.
        if (ReadBool(root, "runtimeFallback")
            && string.Equals(ReadString(root, "status"), "expired", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var plan = ReadString(root, "plan");
        if (string.IsNullOrWhiteSpace(plan))
        {
            plan = ReadString(root, "tier");
        }

        var status = SubscriptionAccessRules.NormalizeStatus(ReadString(root, "status"));

        var currentPeriodEnd = ReadDateTime(root, "currentPeriodEndUtc")
                               ?? ReadDateTime(root, "currentPeriodEnd");
        // Period end and trial end are overwritten only when the payload sends them. The grace end
        // below is different: it is cleared when absent.
        if (currentPeriodEnd.HasValue)
        {
            profile.CurrentPeriodEndUtc = currentPeriodEnd.Value;
        }

        // IsPaused is reset on every apply. A paused status becomes active with the flag set, and
        // a canceling status becomes plain active.
        profile.IsPaused = ReadBool(root, "isPaused");
        if (status == "paused")
        {
            status = "active";
            profile.IsPaused = true;
        }

        if (status == "canceling")
        {
            status = "active";
        }

        var trialEnd = ReadDateTime(root, "trialEndUtc")
                       ?? ReadDateTime(root, "trialEndsUtc")
                       ?? ReadDateTime(root, "trialEndsAtUtc");
        if (trialEnd.HasValue)
        {
            profile.TrialEndsAtUtc = trialEnd.Value;
        }

        profile.GraceEndsAtUtc = ReadDateTime(root, "graceEndUtc")
                                 ?? ReadDateTime(root, "graceEndsAtUtc");

        var subscriptionId = ReadString(root, "subscriptionId");
        if (string.IsNullOrWhiteSpace(subscriptionId))
        {
            subscriptionId = ReadString(root, "stripeSubscriptionId");
        }

        if (!string.IsNullOrWhiteSpace(subscriptionId))
        {
            profile.SubscriptionId = subscriptionId.Trim();
        }

        // An expired status is overridden when the profile, including the period end just merged,
        // still has a current paid period.
        if (status == "expired" && SubscriptionAccessRules.HasCurrentPaidPeriod(profile))
        {
            status = "active";
        }

        var trialPhaseForProfile = SubscriptionAccessRules.IsWithinTrialPeriod(profile)
            && status is "grace" or "pastdue" or "expired";

        // profile.Status still holds the previous sync's status here, because the new status is
        // stored only further down. HasDistinctPaidBillingPeriod therefore judges by the old
        // status at this point.
        if (trialPhaseForProfile && !HasDistinctPaidBillingPeriod(profile))
        {
            status = "trialing";
        }

        // When a paid period is current and the payload sent no trial end, any trial end kept from
        // earlier syncs is cleared to default.
        if (trialEnd is null
            && status == "active"
            && SubscriptionAccessRules.HasCurrentPaidPeriod(profile))
        {
            profile.TrialEndsAtUtc = default;
        }

        if (!string.IsNullOrWhiteSpace(plan))
        {
            // pro and growth, in any case, keep their name. Everything else, including trial and
            // unknown names, becomes starter. A blank plan leaves Plan and Tier as stored.
            var normalized = plan.Trim().ToLowerInvariant() switch
            {
                "pro" => "pro",
                "growth" => "growth",
                "trial" or "trialing" => "starter",
                _ => "starter",
            };
            profile.Plan = normalized;
            profile.Tier = normalized;
        }

        // This runs after the tier update so that the catalog fallback uses the new tier.
        ApplyPlanLimits(profile, root);

        profile.Status = status;
        profile.LastSyncUtc = DateTime.UtcNow;
        var isTrial = ReadBool(root, "isTrial");
        // From here on, HasDistinctPaidBillingPeriod sees the new status. Without a distinct paid
        // period, the trial flag is set only inside the trial window and only when isTrial is sent
        // or the status is trialing, grace, pastdue or empty.
        if (HasDistinctPaidBillingPeriod(profile))
        {
            profile.IsTrialActive = false;
        }
        else
        {
            profile.IsTrialActive = SubscriptionAccessRules.IsWithinTrialPeriod(profile)
                                    && (isTrial || status == "trialing" || status is "grace" or "pastdue" or "");
        }
        // The is pattern binds tighter than &&, so the status must be active or pastdue and a
        // distinct paid period must also exist.
        profile.IsPackageAcknowledged = status is "active" or "pastdue" && HasDistinctPaidBillingPeriod(profile);

        var portal = ReadString(root, "billingPortalUrl");
        // A portal URL sent in the payload replaces the stored one. The fixed default is used only
        // when none was ever stored.
        if (!string.IsNullOrWhiteSpace(portal))
        {
            profile.BillingPortalUrl = portal.Trim();
        }
        else if (string.IsNullOrWhiteSpace(profile.BillingPortalUrl))
        {
            profile.BillingPortalUrl = "https://posvendor.example";
        }

        return true;
    }

    /// <summary>
    /// A distinct paid period overrides both a trialing status and the trial flags.
    /// </summary>
    public static bool IsTrialPhase(SalonSubscriptionProfile? subscription)
    {
        if (HasDistinctPaidBillingPeriod(subscription))
        {
            return false;
        }

        if (SubscriptionAccessRules.NormalizeStatus(subscription!.Status) == "trialing")
        {
            return true;
        }

        return subscription!.IsTrialActive
               || SubscriptionAccessRules.IsWithinTrialPeriod(subscription);
    }

    public static string GetDisplayStatusLabel(SalonSubscriptionProfile? subscription)
    {
        if (IsTrialPhase(subscription))
        {
            return "trialing";
        }

        var normalized = SubscriptionAccessRules.NormalizeStatus(subscription?.Status);
        return string.IsNullOrWhiteSpace(normalized) ? "unknown" : normalized;
    }

    /// <summary>
    /// A paid period counts as distinct only when it is current, the stored status is active or
    /// pastdue, and it does not end on or before the trial end while the trial runs. For example, a
    /// period ending at the same moment as the trial is treated as the trial itself.
    /// </summary>
    private static bool HasDistinctPaidBillingPeriod(SalonSubscriptionProfile? subscription)
    {
        if (!SubscriptionAccessRules.HasCurrentPaidPeriod(subscription))
        {
            return false;
        }

        var normalized = SubscriptionAccessRules.NormalizeStatus(subscription!.Status);
        if (normalized is not ("active" or "pastdue"))
        {
            return false;
        }

        if (SubscriptionAccessRules.IsWithinTrialPeriod(subscription)
            && subscription.CurrentPeriodEndUtc is { } periodEnd
            && subscription.TrialEndsAtUtc != default
            && periodEnd <= subscription.TrialEndsAtUtc)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Payload limits win. Stored positive limits are kept when the payload sends none, and the
    /// tier fallback fills only zero or negative values.
    /// </summary>
    private static void ApplyPlanLimits(SalonSubscriptionProfile profile, JsonElement root)
    {
        var unlimitedFromPayload = ReadBool(root, "unlimitedEmployees") || ReadBool(root, "unlimitedStaff");
        var devicesFromPayload = ReadInt(root, "devicesAllowed");
        if (devicesFromPayload <= 0)
        {
            devicesFromPayload = ReadInt(root, "maxDevices");
        }

        var maxStaffFromPayload = ReadInt(root, "maxStaff");
        if (maxStaffFromPayload <= 0)
        {
            maxStaffFromPayload = ReadInt(root, "includedEmployees");
        }

        var fallback = SalonPlanCatalog.FallbackForTier(profile.Tier);

        if (devicesFromPayload > 0)
        {
            profile.DevicesAllowed = devicesFromPayload;
        }
        else if (profile.DevicesAllowed <= 0)
        {
            profile.DevicesAllowed = fallback.DevicesAllowed;
        }

        if (maxStaffFromPayload > 0 || unlimitedFromPayload)
        {
            // A staff count of 999 or more also means unlimited: maxStaff 999 gives MaxStaff
            // int.MaxValue, while 5 gives 5 with UnlimitedStaff false.
            profile.UnlimitedStaff = unlimitedFromPayload || maxStaffFromPayload >= 999;
            profile.MaxStaff = profile.UnlimitedStaff ? int.MaxValue : maxStaffFromPayload;
            return;
        }

        if (profile.MaxStaff <= 0)
        {
            profile.UnlimitedStaff = fallback.UnlimitedStaff;
            profile.MaxStaff = fallback.UnlimitedStaff ? int.MaxValue : fallback.MaxStaff;
        }
    }

    private static JsonElement ResolvePayloadRoot(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return root;
        }

        // Wrapper names are checked in this order, and the first one holding an object wins.
        // Wrappers holding non-object values are skipped.
        foreach (var wrapper in new[] { "data", "result", "subscription", "payload" })
        {
            if (TryGetPropertyIgnoreCase(root, wrapper, out var inner)
                && inner.ValueKind == JsonValueKind.Object)
            {
                return inner;
            }
        }

        return root;
    }

    private static bool ReadBool(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
        {
            return false;
        }

        // Strings go through bool.TryParse, so True or false in any case is read, while 1 or yes
        // reads as false.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var parsed) && parsed,
            _ => false,
        };
    }

    private static string ReadString(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
        {
            return string.Empty;
        }

        // Numbers come back as their raw JSON text, so 1.50 stays 1.50 rather than becoming 1.5.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty,
        };
    }

    private static DateTime? ReadDateTime(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
        {
            return null;
        }

        // Strings are parsed with the invariant culture. An offset or Z suffix is honoured, while
        // a time with neither is taken as local before conversion to UTC.
        if (value.ValueKind == JsonValueKind.String
            && DateTime.TryParse(
                value.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            return parsed.ToUniversalTime();
        }

        // Integer numbers are read as Unix milliseconds; for example, 86400000 gives midnight UTC
        // one day after the epoch. Fractional numbers give null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var unixMs))
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(unixMs).UtcDateTime;
        }

        return null;
    }

    private static int ReadInt(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
        {
            return 0;
        }

        // Missing, non-integer or out-of-range values give 0, which callers treat as not sent.
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var parsed) => parsed,
            JsonValueKind.String when int.TryParse(value.GetString(), out var parsed) => parsed,
            _ => 0,
        };
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        // An exact-name lookup is tried first. If it fails, the first property whose name matches
        // ignoring case is used.
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out value))
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
