/*
 * Offers to text a paid sale's receipt and sends it through the store wallet SMS client.
 * TrySendAsync returns false with an empty note when the setting is off, the phone cannot be
 * normalized to E.164, the cloud token or store id is missing, or the user skips. The user is
 * asked only after every earlier check passes.
 */
namespace dalsaNo.Services;

using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;

/// <summary>Optional SMS after a paid sale when the customer has a phone and ask is on.</summary>
public sealed class ReceiptSmsService : IReceiptSmsService
{
    private readonly ISalonSettingsRepository _settings;
    private readonly IKioskConfirmService _confirm;
    private readonly SmsStoreWalletClient _sms;
    private readonly CloudSessionStore _session;

    public ReceiptSmsService(
        ISalonSettingsRepository settings,
        IKioskConfirmService confirm,
        SmsStoreWalletClient sms,
        CloudSessionStore session)
    {
        _settings = settings;
        _confirm = confirm;
        _sms = sms;
        _session = session;
    }

    public async Task<(bool Sent, string Note)> TrySendAsync(
        SaleOrder order,
        Customer? customer,
        CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(true) keeps the following confirm dialog on the captured context.
        var settings = await _settings.GetAsync().ConfigureAwait(true);
        if (!settings.SmsReceiptAsk)
            return (false, string.Empty);

        var phone = customer?.Phone;
        if (!PhoneNumbers.TryNormalizeE164(phone, out var e164))
            return (false, string.Empty);

        var token = _session.AuthToken;
        var storeId = (settings.CloudSalonId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(storeId))
            return (false, string.Empty);

        // When the customer's FullName is null, the raw phone is shown instead.
        var ask = await _confirm.ConfirmAsync(
                "Text receipt?",
                $"Send receipt {order.OrderNumber} to {customer?.FullName ?? phone}?",
                "Text receipt",
                "Skip")
            .ConfigureAwait(true);
        if (!ask)
            return (false, string.Empty);

        var body = ReceiptSmsBuilder.Build(order, settings);
        // After the send, only the result tuple is built, so this continuation need not return to
        // the captured context.
        var result = await _sms.SendAsync(token, storeId, e164, body, cancellationToken).ConfigureAwait(false);
        // A failure with no error text still gets a note.
        return result.Success
            ? (true, "Receipt texted.")
            : (false, result.Error ?? "SMS receipt failed.");
    }
}
