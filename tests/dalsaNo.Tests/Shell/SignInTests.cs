/*
 * Checks sign-in, clock-out and sign-out by building the app's own service container against a
 * seeded temporary SQLite register, then driving IAuthService and LoginViewModel as the shell
 * would. xUnit makes a new instance of this class for each test, so every test gets its own
 * database file and provider, and Dispose releases both. Tests that need a shared passcode add a
 * second employee with the same hash as the seeded owner's "1000", so a passcode lookup finds two
 * people.
 */
using dalsaNo.Configuration;
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace dalsaNo.Tests.Shell;

/// <summary>Sign-in and sign-out through the services as App's container joins them, on a seeded register.</summary>
public sealed class SignInTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly ServiceProvider _services;

    public SignInTests()
    {
        var services = new ServiceCollection();
        // The default option objects are enough here; _db.Path points the container's database at
        // this test's temporary file.
        AppServices.ConfigureServices(services, (new SalonCheckinApiOptions(), new AppUpdateOptions(), new MotionOptions()), _db.Path);
        _services = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        // The provider goes first, so anything it created is released before TestDb clears the
        // SQLite pools and deletes the files.
        _services.Dispose();
        _db.Dispose();
    }

    [Fact]
    public async Task OwnerPasscodeSignsInAndClocksIn_WrongPasscodeIsRefused()
    {
        var auth = _services.GetRequiredService<IAuthService>();

        // No one in the seed has "9999", so the attempt is refused and no session starts.
        var wrong = await auth.ArriveByPasscodeAsync("9999", StaffLoginIntent.ScanTicket);
        Assert.False(wrong.Ok);
        Assert.Equal("Incorrect passcode.", wrong.Message);
        Assert.False(auth.IsAuthenticated);

        // A login code with the owner's id but not the owner's card token is no key.
        var owner = (await _services.GetRequiredService<IEmployeeRepository>().GetActiveAsync()).Single(e => e.Role == EmployeeRole.Owner);
        // The payload carries the owner's real id but a made-up token, so sign-in must check the
        // token and not only the id.
        var forged = await auth.ArriveWithQrAsync(_services.GetRequiredService<IQrCodeService>().CreateLoginPayload(owner.Id, "guess"), StaffLoginIntent.ScanTicket);
        Assert.False(forged.Ok);
        Assert.False(auth.IsAuthenticated);

        // A sale intent signs in without leaving the login screen (the shell then opens the sale).
        var right = await auth.ArriveByPasscodeAsync("1000", StaffLoginIntent.ScanTicket);
        Assert.True(right.Ok);
        // OpenTicketScan is set because the intent was ScanTicket.
        Assert.True(right.OpenTicketScan);
        Assert.True(auth.IsOwner);
        // A passcode sign-in also records today's login time.
        Assert.NotNull(auth.CurrentDailyStatus?.LoginTime);
    }

    [Fact]
    public async Task SharedPasscode_AsksWhoThenSignsInThePickedPerson()
    {
        var employees = _services.GetRequiredService<IEmployeeRepository>();
        // Mai gets the same passcode hash as the owner, so "1000" now matches two people.
        var cashier = await employees.AddAsync(new Employee
        {
            FullName = "Mai", Role = EmployeeRole.Technician, PasscodeHash = SeedData.HashPasscode("1000")
        });
        var auth = _services.GetRequiredService<IAuthService>();

        var first = await auth.ArriveByPasscodeAsync("1000", StaffLoginIntent.ScanTicket);
        Assert.False(first.Ok);
        // With two matches nobody is signed in, and Ambiguous holds both candidates for the caller
        // to choose from.
        Assert.Equal(2, first.Ambiguous?.Count);

        // Passing the chosen id together with the passcode settles the ambiguity.
        var picked = await auth.ArriveAsync(cashier.Id, "1000", StaffLoginIntent.ScanTicket);
        Assert.True(picked.Ok, picked.Message);
        Assert.Equal(cashier.Id, auth.CurrentEmployee?.Id);
    }

    [Fact]
    public async Task LoginScreen_ClockOutWithASharedPasscode_ListsThePeopleAndClocksOutThePickedOne()
    {
        var employees = _services.GetRequiredService<IEmployeeRepository>();
        var mai = await employees.AddAsync(new Employee
        {
            FullName = "Mai", Role = EmployeeRole.Technician, PasscodeHash = SeedData.HashPasscode("1000")
        });
        // Mai is clocked in first, so clock-out has a shift to end.
        await _services.GetRequiredService<ITimeClockService>().ClockInAsync(mai.Id);
        var login = ActivatorUtilities.CreateInstance<LoginViewModel>(_services);
        // Digits go in one at a time, as the keypad sends them.
        foreach (var digit in "1000") login.AddDigitCommand.Execute(digit.ToString());

        await login.ClockOutCommand.ExecuteAsync(null);
        // A shared passcode lists both people instead of clocking anyone out.
        Assert.Equal(2, login.Matches.Count);

        await login.PickMatchCommand.ExecuteAsync(login.Matches.Single(e => e.Id == mai.Id));

        Assert.Equal("Clocked out.", login.StatusMessage);
        Assert.Empty(login.Matches);
        // Clocking out from the login screen starts no session.
        Assert.False(_services.GetRequiredService<IAuthService>().IsAuthenticated);
        // Today's status row for Mai must now carry a logout time.
        Assert.NotNull((await employees.GetDailyStatusAsync(mai.Id, DateTime.Today))?.LogoutTime);
    }

    [Fact]
    public async Task SignOut_NavigatesToLoginAndEndsTheSession()
    {
        var auth = _services.GetRequiredService<IAuthService>();
        var navigation = _services.GetRequiredService<INavigationService>();
        var navigated = 0;
        navigation.Navigated += (_, _) => navigated++;
        await auth.ArriveByPasscodeAsync("1000", StaffLoginIntent.ScanTicket);

        await auth.LogoutAsync();

        var login = Assert.IsType<LoginViewModel>(navigation.CurrentView);
        // Logout navigates exactly once.
        Assert.Equal(1, navigated);
        Assert.False(auth.IsAuthenticated);
        // As MainViewModel does: the intent is set on the login screen navigation landed on.
        login.LoginIntent = StaffLoginIntent.ClockIn;
        // IntentTitle follows whatever LoginIntent is set to.
        Assert.Equal("Clock in: enter your passcode", login.IntentTitle);
    }

    [Fact]
    public async Task LoginScreen_WrongPasscodeShowsWhyAndClearsTheEntry()
    {
        var login = ActivatorUtilities.CreateInstance<LoginViewModel>(_services);
        foreach (var digit in "4321") login.AddDigitCommand.Execute(digit.ToString());

        await login.SignInCommand.ExecuteAsync(null);

        Assert.Equal("Incorrect passcode.", login.StatusMessage);
        // A failed attempt empties the entry so the next try starts clean.
        Assert.Equal(string.Empty, login.Passcode);
        Assert.False(_services.GetRequiredService<IAuthService>().IsAuthenticated);
    }

    [Fact]
    public void EveryRegisteredClassGetsWhatItsConstructorAsks()
    {
        var services = new ServiceCollection();
        AppServices.ConfigureServices(services, (new SalonCheckinApiOptions(), new AppUpdateOptions(), new MotionOptions()), _db.Path);
        // ValidateOnBuild makes building throw if any registered service's constructor cannot be
        // satisfied, so the test passes simply by not throwing.
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }
}
