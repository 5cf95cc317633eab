using dalsaNo.Models;

namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Confidence is carried as given; this record does not bound it.
/// </summary>
public sealed record ProductImageMatch(Product Product, double Confidence);
