using dalsaNo.Services.DataTransfer;

namespace dalsaNo.Services;

/// <summary>
/// Customer-data transfer: encrypted .ptc file, and a direct MySQL/SQL Server
/// move. Separate from the whole-POS backup (which keeps products/sales/
/// employees). Restore is safe: duplicates skip, existing rows never overwritten.
/// Companion message logs and upsells are NOT part of customer data.
/// </summary>
public interface ICustomerTransferService
{
    /// <summary>
    /// The returned string is a message for the user.
    /// </summary>
    Task<string> ExportFileAsync(string path);
    /// <summary>
    /// An import only adds rows. Duplicates are skipped and existing rows are left unchanged.
    /// </summary>
    Task<string> ImportFileAsync(string path);
    /// <summary>
    /// A direct move to a SQL server using the given login, with no intermediate file.
    /// </summary>
    Task<string> ExportSqlAsync(PosSqlLogin login);
    /// <summary>
    /// Pulls customer rows from the SQL login, with the same skip-duplicates rule as a file import.
    /// </summary>
    Task<string> ImportSqlAsync(PosSqlLogin login);
}
