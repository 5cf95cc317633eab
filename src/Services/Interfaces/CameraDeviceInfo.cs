namespace dalsaNo.Services.Interfaces;

/// <summary>
/// Index and Name are carried as given; nothing here checks either value.
/// </summary>
public sealed record CameraDeviceInfo(int Index, string Name);
