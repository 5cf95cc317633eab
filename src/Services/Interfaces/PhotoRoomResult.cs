namespace dalsaNo.Services.Interfaces;

public sealed class PhotoRoomResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? Path { get; init; }

    /// <summary>
    /// Path is set only on success; Fail leaves it null.
    /// </summary>
    public static PhotoRoomResult Fail(string message) => new() { Ok = false, Message = message };
    public static PhotoRoomResult Done(string path, string message) => new() { Ok = true, Path = path, Message = message };
}
