/*
 * Checks that a new TestDb is already seeded with an owner, the open item, categories and exactly
 * one settings row. It also checks that running SeedData.EnsureSeededAsync again adds no products
 * and no second owner.
 */
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Repositories;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace dalsaNo.Tests.Data;

public class SeedDataTests
{
    [Fact]
    public async Task FreshDatabaseSeedsOwnerOpenItemAndCategories_AndSecondRunKeepsIt()
    {
        using var db = new TestDb();
        var employees = new EmployeeRepository(db.Context, db.Gate);

        // The owner is found by the hash of "1000", so the lookup compares stored hashes and not
        // raw passcodes.
        var owner = await employees.GetByPasscodeHashAsync(SeedData.HashPasscode("1000"));
        Assert.NotNull(owner);
        Assert.Equal(EmployeeRole.Owner, owner!.Role);
        Assert.True(await db.Context.Products.AnyAsync(p => p.CloudId == SeedData.OpenItemCloudId));
        Assert.True(await db.Context.ProductCategories.AnyAsync());
        Assert.Single(await db.Context.SalonSettings.ToListAsync());

        // The product count is taken before the second seed run so it can be compared after that
        // run.
        int products = await db.Context.Products.CountAsync();
        await SeedData.EnsureSeededAsync(db.Context);
        Assert.Equal(products, await db.Context.Products.CountAsync());
        Assert.Single(await db.Context.Employees.Where(e => e.Role == EmployeeRole.Owner).ToListAsync());
    }
}
