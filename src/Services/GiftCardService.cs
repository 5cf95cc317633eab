/*
 * Issues and redeems stored-value gift cards, and records every balance change as a row in the
 * gift card ledger. Issue and redeem run their whole body as a delegate passed to _gate.RunAsync.
 * Lookup also goes through the gate, after it has checked the code. Each write adds the card
 * change and its ledger row to the context before one SaveChangesAsync, so both are saved in the
 * same call. Codes are passed through Normalize before comparison, so typed input with spaces or
 * lower case still matches a generated code such as "GC12345678".
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

public sealed class GiftCardService : IGiftCardService
{
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;

    public GiftCardService(SalonDbContext db, SalonDbGate gate)
    {
        _db = db;
        _gate = gate;
    }

    public Task<GiftCard> IssueAsync(decimal amount, int? customerId, int? soldOrderId, CancellationToken cancellationToken = default)
        => _gate.RunAsync(async () =>
        {
            // Negative amounts become 0, and the result is rounded to cents with Math.Round's
            // default to-even rule: -5 gives 0, 25.456 gives 25.46 and 25.445 gives 25.44.
            var value = Math.Round(Math.Max(0m, amount), 2);
            var card = new GiftCard
            {
                Code = await NextCodeAsync().ConfigureAwait(false),
                IssuedAmount = value,
                Balance = value,
                IsActive = true,
                CustomerId = customerId,
                SoldOrderId = soldOrderId,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.UtcNow,
            };

            await _db.GiftCards.AddAsync(card, cancellationToken).ConfigureAwait(false);
            // The ledger row is linked through the GiftCard navigation rather than GiftCardId,
            // because the new card has no key until SaveChangesAsync assigns one and fixes up the
            // reference.
            await _db.GiftCardLedgers.AddAsync(new GiftCardLedger
            {
                GiftCard = card,
                Amount = value,
                Note = "Issued",
                SaleOrderId = soldOrderId,
                CreatedAt = DateTime.Now,
            }, cancellationToken).ConfigureAwait(false);
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return card;
        });

    public Task<GiftCard?> GetByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        // A null or blank code returns null at once, with no database query and no gate call.
        var key = Normalize(code);
        if (key.Length == 0)
        {
            return Task.FromResult<GiftCard?>(null);
        }

        // AsNoTracking means edits to the returned card are not saved by this context.
        return _gate.RunAsync(() => _db.GiftCards.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Code == key, cancellationToken));
    }

    public Task<(bool Ok, string Message, GiftCard? Card)> RedeemAsync(
        string code,
        decimal amount,
        int? saleOrderId,
        CancellationToken cancellationToken = default)
        => _gate.RunAsync(async () =>
        {
            var key = Normalize(code);
            var take = Math.Round(Math.Max(0m, amount), 2);
            // A zero or negative amount is rejected with the same message as a missing code.
            if (key.Length == 0 || take <= 0)
            {
                return (false, "Enter a gift card code.", (GiftCard?)null);
            }

            // This query is tracked, unlike the one in GetByCodeAsync, so the balance change below
            // is saved by SaveChangesAsync.
            var card = await _db.GiftCards.FirstOrDefaultAsync(c => c.Code == key, cancellationToken)
                .ConfigureAwait(false);
            // An inactive card is reported exactly like a missing one.
            if (card is null || !card.IsActive)
            {
                return (false, "Gift card not found.", (GiftCard?)null);
            }

            // A tenth-of-a-cent tolerance applies. Balance 10.00 with take 10.00 passes, but take
            // 10.01 fails because 10.001 < 10.01. The card is returned on failure so the caller
            // can show it.
            if (card.Balance + 0.001m < take)
            {
                return (false, $"Gift card {card.Code} has {card.Balance:C} left.", card);
            }

            card.Balance = Math.Round(card.Balance - take, 2);
            card.UpdatedAt = DateTime.UtcNow;
            // The card already has an Id here, so the ledger row sets GiftCardId directly and
            // stores the redemption as a negative amount.
            await _db.GiftCardLedgers.AddAsync(new GiftCardLedger
            {
                GiftCardId = card.Id,
                Amount = -take,
                Note = "Redeemed",
                SaleOrderId = saleOrderId,
                CreatedAt = DateTime.Now,
            }, cancellationToken).ConfigureAwait(false);
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return (true, $"Gift {card.Code} · {card.Balance:C} left.", card);
        });

    /// <summary>
    /// Makes up to 20 random "GC" plus 8-digit codes and returns the first one not already in
    /// GiftCards. If all 20 exist, it returns a time-of-day code that is not checked against the
    /// table.
    /// </summary>
    private async Task<string> NextCodeAsync()
    {
        for (var i = 0; i < 20; i++)
        {
            var code = $"GC{RandomNumberGenerator.GetInt32(10_000_000, 99_999_999)}";
            var exists = await _db.GiftCards.AnyAsync(c => c.Code == code).ConfigureAwait(false);
            if (!exists)
            {
                return code;
            }
        }

        return $"GC{DateTime.UtcNow:HHmmssff}";
    }

    /// <summary>
    /// Null becomes empty, and outer whitespace plus every inner space character is removed: " gc
    /// 1234 5678 " becomes "GC12345678".
    /// </summary>
    private static string Normalize(string? code)
        => (code ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
}
