namespace dalsaNo.Services;

/// <summary>
/// Talks to the backup server. Every auth/transfer call carries the storeId +
/// storeName. storeName isn't just identification, it's the ledger locator
/// from the client end (server still derives the authoritative folder name
/// from its own registration, never this claim).
/// </summary>
public interface ICustomerBackupClient
{
    /// <summary>Ask the server to email a 6-digit OTP to the store holder.</summary>
    Task<(bool ok, string message)> RequestOtpAsync(string storeId, string storeName, string purpose, CancellationToken cancellationToken = default);

    /// <summary>Verify the OTP; on success the server returns a 15-min single-use ticket.</summary>
    Task<(bool ok, string message, string ticket)> VerifyOtpAsync(string storeId, string storeName, string purpose, string otp, CancellationToken cancellationToken = default);

    /// <summary>Upload an encrypted file with a Backup ticket.</summary>
    Task<(bool ok, string message)> UploadAsync(string storeId, string storeName, string ticket, string filePath, CancellationToken cancellationToken = default);

    /// <summary>Download the stored file with a Transfer ticket.</summary>
    Task<(bool ok, string message, string filePath)> DownloadAsync(string storeId, string storeName, string ticket, CancellationToken cancellationToken = default);
}
