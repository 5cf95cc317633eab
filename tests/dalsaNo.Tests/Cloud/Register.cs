using System.Net.Http.Json;
using dalsaNo.Configuration;
using dalsaNo.Helpers;
using dalsaNo.Repositories;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.Services.Onboarding;
using dalsaNo.Services.Payroll;
using dalsaNo.Services.StationSync;
using dalsaNo.Services.Storefront;
using dalsaNo.Services.Subscription;
using dalsaNo.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using StandInServer;
using Xunit;

namespace dalsaNo.Tests.Cloud;

/// <summary>The Cloud tests switch the process's local-app-data folder per register, so they run alone.</summary>
[CollectionDefinition("Cloud", DisableParallelization = true)]
public sealed class CloudCollection;

/// <summary>
/// One register pointed at the stand-in server: its own seeded database and its own local app data folder
/// (XDG_DATA_HOME, which LocalApplicationData and PosPaths.Root follow on Linux), so the session token,
/// device identity and sync cursor it writes never touch a real install. Services are registered by
/// App.xaml.cs's AppServices.
/// </summary>
public sealed class Register : IDisposable
{
    // Read when the register is made, before Use(): a static field would be filled lazily on its first
    // read in Dispose, after Use() had already pointed it at this register's (then deleted) folder.
    private readonly string? _originalDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly ServiceProvider _services;

    public string Home { get; } = Path.Combine(Path.GetTempPath(), $"dalsano-home-{Guid.NewGuid():N}");
    public TestDb Db { get; } = new();
    public SalonCheckinApiOptions Api { get; }

    public Register(string baseUrl)
    {
        Directory.CreateDirectory(Home);
        Use();
        // Nothing is written unless the app's per-user folder really moved into the temp home.
        Assert.StartsWith(Home, PosPaths.Root);
        Api = new SalonCheckinApiOptions { BaseUrl = baseUrl, SmsWalletBaseUrl = baseUrl };

        // The program's own wiring, on this register's database; confirmations answer yes.
        var s = new ServiceCollection();
        AppServices.ConfigureServices(s, (Api, new AppUpdateOptions(), new MotionOptions()), Db.Path);
        s.AddSingleton(Db.Context);
        s.AddSingleton(Db.Gate);
        s.AddSingleton<IKioskConfirmService, AnswerYes>();
        _services = s.BuildServiceProvider();
    }

    /// <summary>Makes this register's folder the local app data folder; call before each of its steps.</summary>
    public void Use() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);

    public T Get<T>() where T : notnull
    {
        Use();
        return _services.GetRequiredService<T>();
    }

    /// <summary>Signs in as the owner (as the services' own token fallback does) and keeps the token.</summary>
    public async Task SignInAsync(string storeId, string username = "owner", string passcode = "4321")
    {
        var login = await Get<CloudRegistrationApiClient>().LoginAsync(storeId, username, passcode);
        Get<CloudSessionStore>().SaveAuthToken(CloudRegistrationApiClient.ReadJsonString(login!, "token")!);
        var settings = await Get<ISalonSettingsRepository>().GetAsync();
        settings.CloudSalonId = storeId;
        await Get<ISalonSettingsRepository>().UpdateAsync(settings);
    }

    public void Dispose()
    {
        _services.Dispose();
        Db.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _originalDataHome);
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }

    /// <summary>The cashier taps Yes on every kiosk question.</summary>
    private sealed class AnswerYes : IKioskConfirmService
    {
        public Task<bool> ConfirmAsync(string title, string message, string yesText, string noText, CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<KioskConfirmResult> ChooseAsync(string title, string message, string yesText, string noText, string cancelText, CancellationToken cancellationToken = default) => Task.FromResult(KioskConfirmResult.Yes);
        public Task AcknowledgeAsync(string title, string message, string okText = "OK", CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}

/// <summary>The stand-in server on a free loopback port, shared by the Cloud tests (each uses its own store).</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public string Url => App.BaseUrl();
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync() => App = await StandIn.StartAsync("http://127.0.0.1:0");

    /// <summary>Seeds a store owner (owner / 4321) without the SMS steps.</summary>
    public async Task SeedStoreAsync(string storeId, string phone = "5550100100") =>
        (await Http.PostAsJsonAsync(Url + "/stand-in/stores", new { storeId, username = "owner", passcode = "4321", phone })).EnsureSuccessStatusCode();

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
