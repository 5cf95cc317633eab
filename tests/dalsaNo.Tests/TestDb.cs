using dalsaNo.Data;
using Microsoft.EntityFrameworkCore;

// The Cloud tests point the user data folder (PosPaths.Root) at a temporary one through an
// environment variable; other tests read the same process-wide paths, so test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace dalsaNo.Tests;

/// <summary>A seeded register database in a temporary SQLite file, opened the way the app opens it.</summary>
public sealed class TestDb : IDisposable
{
    /// <summary>
    /// Local app data (PosPaths.Root follows XDG_DATA_HOME on Linux) points at a folder of the test
    /// run, so no test writes into a real install and the folder always exists.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTemporaryDataHome()
    {
        var home = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"dalsano-home-{Environment.ProcessId}");
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"dalsano-{Guid.NewGuid():N}.db");
    public SalonDbContext Context { get; }
    public SalonDbGate Gate { get; } = new();

    public TestDb(bool seed = true)
    {
        Context = Open();
        if (seed) SeedData.EnsureSeededAsync(Context).GetAwaiter().GetResult();
    }

    public SalonDbContext Open() => new(new DbContextOptionsBuilder<SalonDbContext>()
        .UseSqlite(SalonSqlite.ConnectionString(Path)).Options);

    public void Dispose()
    {
        Context.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var f in new[] { Path, Path + "-wal", Path + "-shm" })
            if (File.Exists(f)) File.Delete(f);
    }
}
