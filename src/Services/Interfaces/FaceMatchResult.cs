namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Confidence is carried as given; this record does not bound its range.
/// </summary>
public sealed record FaceMatchResult(int EmployeeId, string FullName, double Confidence);
