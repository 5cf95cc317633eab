/*
 * Generates an AI product description from name, price and optional attributes. extraPrompt has no
 * default, while language defaults to null.
 */
namespace dalsaNo.Services.Interfaces;

public interface IProductAiCopyService
{
    Task<ProductAiCopyResult> GenerateDescriptionAsync(
        string name,
        string? brand,
        string? productType,
        string? size,
        string? color,
        string? category,
        decimal price,
        string? extraPrompt,
        string? language = null);
}
