using System.Windows.Media.Imaging;
using dalsaNo.Models;

namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Product label layout, preview and printing.
/// </summary>
public interface IProductLabelPrintService
{
    /// <summary>
    /// FromSettings and ApplyToSettings convert label options to and from the settings row.
    /// </summary>
    ProductLabelOptions FromSettings(SalonSettings settings);
    void ApplyToSettings(SalonSettings settings, ProductLabelOptions options);

    /// <summary>Sample label for Settings preview and test print.</summary>
    ProductLabelRequest Sample(SalonSettings settings);

    ProductLabelRequest FromProduct(Product product, SalonSettings settings);
    /// <summary>
    /// Renders an on-screen preview with the same request and options that Print uses.
    /// </summary>
    BitmapSource RenderPreview(ProductLabelRequest request, ProductLabelOptions options);

    /// <returns>A short line for the UI: what was printed, or why nothing was.</returns>
    string Print(ProductLabelRequest request, ProductLabelOptions options, int? copies = null);
}
