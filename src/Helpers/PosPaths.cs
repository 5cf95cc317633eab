/*
 * Centralizes per-user file locations. The database, logs and product images sit under the local
 * application-data folder, while the default backup and transfer folders sit under Documents. Each
 * path is recomputed on every access, and nothing here creates directories.
 */
using System.IO;

namespace dalsaNo.Helpers;

public static class PosPaths
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "dalsaNo");

    public static string Database => Path.Combine(Root, "dalsaNo.db");
    public static string Logs => Path.Combine(Root, "logs");
    public static string ProductImages => Path.Combine(Root, "ProductImages");
    public static string DefaultBackupFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "dalsaNoBackups");

    public static string DefaultTransferFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "dalsaNoTransfers");
}
