using dalsaNo.Data;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Tests;

/// <summary>A seeded register database in a temporary SQLite file, opened the way the app opens it.</summary>
public sealed class TestDb : IDisposable
{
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
