/*
 * Async kiosk prompts for a PIN, a decimal amount and an int count. Each result is nullable, and
 * only the amount's suggestion is optional.
 */
namespace dalsaNo.Services;

public interface IKioskPadService
{
    Task<string?> PromptPinAsync(string title, string message, CancellationToken cancellationToken = default);
    Task<decimal?> PromptAmountAsync(string title, string message, decimal? suggested = null, CancellationToken cancellationToken = default);
    Task<int?> PromptCountAsync(string title, string message, int suggested, CancellationToken cancellationToken = default);
}
