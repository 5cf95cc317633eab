/*
 * Charges a sale amount on a card reader through Stripe's server-driven Terminal API and returns
 * the outcome as a CardCaptureResult. CollectAsync converts the amount to cents, creates a
 * card-present PaymentIntent, and hands it to the reader. It then polls the reader once a second
 * until its action clears, fails, or the deadline passes. Afterwards it reloads the intent with
 * its latest charge, captures it if still pending, and builds a card label for the receipt. Only
 * ApiBase and TimeoutSeconds come from the options; the key and reader id arrive with each call.
 */
using dalsaNo.Configuration;
using Stripe;
using Stripe.Terminal;

namespace dalsaNo.Services;

/// <summary>Result of a card charge on the reader. ReceiptNote is what the sale's card tender records.</summary>
public sealed record CardCaptureResult(bool Ok, string Message, string? ReceiptNote);

/// <summary>
/// Charges a card on a Stripe Terminal reader (server-driven): a card-present PaymentIntent is made,
/// handed to the reader, and the reader is polled until the customer's card is approved or declined.
/// </summary>
public sealed class StripeTerminalClient
{
    private readonly StripeTerminalOptions _options;

    public StripeTerminalClient(StripeTerminalOptions options)
    {
        _options = options;
    }

    public async Task<CardCaptureResult> CollectAsync(string? secretKey, string? readerId, decimal amount,
        string storeName, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(readerId))
            return new CardCaptureResult(false, "Add the Stripe key and reader in Settings → Payments.", null);
        // Halves round away from zero, so 12.345 becomes 1234.5 and then 1235 cents; zero or
        // negative totals return before any Stripe call.
        var cents = (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
        if (cents <= 0)
            return new CardCaptureResult(false, "Nothing to charge.", null);

        var client = new StripeClient(secretKey.Trim(), apiBase: _options.ApiBase);
        var intents = new PaymentIntentService(client);
        var readers = new ReaderService(client);
        var reader = readerId.Trim();

        progress?.Report("Starting the card reader…");
        var intent = await intents.CreateAsync(new PaymentIntentCreateOptions
        {
            Amount = cents,
            Currency = "usd",
            AllowedPaymentMethodTypes = new List<string> { "card_present" },
            CaptureMethod = "automatic",
            Description = string.IsNullOrWhiteSpace(storeName) ? "Register sale" : storeName.Trim() + " sale",
        }, cancellationToken: cancellationToken);

        await readers.ProcessPaymentIntentAsync(reader,
            new ReaderProcessPaymentIntentOptions { PaymentIntent = intent.Id }, cancellationToken: cancellationToken);
        progress?.Report($"Tap, insert or swipe the card · {amount:C}");

        // The wait never drops below 10 seconds, so a TimeoutSeconds of 3 still allows 10, and it
        // is counted from after the reader accepted the intent.
        var deadline = DateTime.UtcNow.AddSeconds(Math.Max(10, _options.TimeoutSeconds));
        try
        {
            while (true)
            {
                await Task.Delay(1000, cancellationToken);
                var state = await readers.GetAsync(reader, cancellationToken: cancellationToken);
                var action = state.Action;
                // A null action or a succeeded one both mean the reader is done with this payment;
                // the intent's own status, checked below, decides the result.
                if (action is null || action.Status == "succeeded") break;
                if (action.Status == "failed")
                    return new CardCaptureResult(false,
                        "Card declined: " + (action.FailureMessage ?? action.FailureCode ?? "try another card."), null);
                if (DateTime.UtcNow > deadline)
                {
                    // The reader's pending action is cleared so it is free for the next charge.
                    await readers.CancelActionAsync(reader, cancellationToken: CancellationToken.None);
                    return new CardCaptureResult(false, "The reader timed out. Charge the card again.", null);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The caller's token is already cancelled here, so the reader cancel runs with None,
            // and any error from it is swallowed.
            try { await readers.CancelActionAsync(reader, cancellationToken: CancellationToken.None); }
            catch { /* the reader may already be idle */ }
            return new CardCaptureResult(false, "Card charge cancelled.", null);
        }

        var paid = await intents.GetAsync(intent.Id, new PaymentIntentGetOptions { Expand = new List<string> { "latest_charge" } },
            cancellationToken: cancellationToken);
        // An intent left in requires_capture is captured here, so only a final status of succeeded
        // counts as paid.
        if (paid.Status == "requires_capture")
            paid = await intents.CaptureAsync(paid.Id, cancellationToken: cancellationToken);
        if (paid.Status != "succeeded")
            return new CardCaptureResult(false, $"The card was not charged ({paid.Status}).", null);

        var card = paid.LatestCharge?.PaymentMethodDetails?.CardPresent;
        // Brand "visa" with last four "4242" gives "Visa •••• 4242"; a missing last four gives
        // "Card". The receipt note adds the PaymentIntent id after the label.
        var label = card is null || string.IsNullOrWhiteSpace(card.Last4)
            ? "Card"
            : $"{(string.IsNullOrWhiteSpace(card.Brand) ? "Card" : char.ToUpperInvariant(card.Brand[0]) + card.Brand[1..])} •••• {card.Last4}";
        return new CardCaptureResult(true, $"Approved {amount:C} · {label}.", $"{label} · {paid.Id}");
    }
}
