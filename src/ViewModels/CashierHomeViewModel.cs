/*
 * Drives a tabbed home where one Workspace object is shown at a time and ActiveTool names the lit
 * tab. The constructor fills the welcome and role labels from the auth service and opens the sale
 * tab at once. Each switch away asks the current SellViewModel first, so the sale can refuse the
 * change; reopening the sale itself skips that check. Pages are resolved from the service provider
 * on each switch and refreshed in the background, except the profile, whose refresh is awaited.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;

namespace dalsaNo.ViewModels;

/// <summary>
/// Home of staff who are not owners or managers: the sale first, then inventory (stock role),
/// customers, reports and their own profile, each shown in Workspace.
/// </summary>
public partial class CashierHomeViewModel : ViewModelBase
{
    /// <summary>
    /// Source of every page view model; GetRequiredService throws when a type is not registered.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IAuthService _auth;

    [ObservableProperty] private string _welcomeName = string.Empty;
    [ObservableProperty] private string _roleLabel = "Cashier";
    /// <summary>
    /// Starts as "Sell" and feeds the five Is*Active flags through OnActiveToolChanged.
    /// </summary>
    [ObservableProperty] private string _activeTool = "Sell";
    [ObservableProperty] private object? _workspace;

    /// <summary>
    /// Read through from the auth service on each access; nothing here raises a change notification
    /// for it.
    /// </summary>
    public bool CanOpenInventory => _auth.CanOpenInventory;

    public bool IsSellActive => ActiveTool == "Sell";
    public bool IsInventoryActive => ActiveTool == "Inventory";
    public bool IsCustomersActive => ActiveTool == "Customers";
    public bool IsReportActive => ActiveTool == "Report";
    public bool IsProfileActive => ActiveTool == "Profile";

    public CashierHomeViewModel(IServiceProvider services, IAuthService auth)
    {
        _services = services;
        _auth = auth;
        WelcomeName = auth.CurrentEmployee?.FullName ?? string.Empty;
        RoleLabel = EmployeeRoleDisplay.Name(auth.CurrentRole);
        // The home starts on the sale tab with Workspace already set.
        ShowSell();
    }

    /// <summary>
    /// True when the current page is not a sale; otherwise the sale's own confirmation decides, and
    /// a false answer makes each caller return before touching ActiveTool or Workspace.
    /// </summary>
    private async Task<bool> AllowLeaveSellAsync()
    {
        if (Workspace is not SellViewModel sell) return true;
        return await sell.ConfirmSwitchAwayAsync();
    }

    private void ShowSell()
    {
        ActiveTool = "Sell";
        var sell = _services.GetRequiredService<SellViewModel>();
        sell.EnterScanLane(_auth.CurrentEmployee, "Scan barcodes or tap a product.");
        Workspace = sell;
        // Not awaited, so the sale shows at once while it reloads; faults in this task are not
        // observed here.
        _ = sell.RefreshBehindAsync();
    }

    /// <summary>
    /// No AllowLeaveSellAsync call: reopening the sale swaps in the resolved SellViewModel without
    /// asking.
    /// </summary>
    [RelayCommand]
    private void OpenSell() => ShowSell();

    [RelayCommand]
    private async Task OpenInventoryAsync()
    {
        // Checked here as well as through the bound flag, so the command does nothing for a role
        // without stock access even if invoked.
        if (!_auth.CanOpenInventory) return;
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Inventory";
        OpenWarm(_services.GetRequiredService<InventoryViewModel>());
    }

    [RelayCommand]
    private async Task OpenCustomersAsync()
    {
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Customers";
        OpenWarm(_services.GetRequiredService<CustomersViewModel>());
    }

    [RelayCommand]
    private async Task OpenReportAsync()
    {
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Report";
        OpenWarm(_services.GetRequiredService<ReportsViewModel>());
    }

    [RelayCommand]
    private async Task OpenProfileAsync()
    {
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Profile";
        var profile = _services.GetRequiredService<EmployeeProfileViewModel>();
        Workspace = profile;
        // Awaited, unlike OpenWarm's background refresh, so the command keeps running until the
        // profile has loaded.
        await profile.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // The sale can block logout the same way it blocks a tab switch.
        if (!await AllowLeaveSellAsync()) return;
        await _auth.LogoutAsync();
    }

    private void OpenWarm(object page)
    {
        Workspace = page;
        // Only pages implementing IDeskRefresh are refreshed, and only as far as
        // RefreshIfStaleAsync decides; the task is not awaited.
        if (page is IDeskRefresh refreshable)
            _ = refreshable.RefreshIfStaleAsync();
    }

    /// <summary>
    /// The five flags are computed from ActiveTool, so each must be raised again here or the tab
    /// highlights keep their old values.
    /// </summary>
    partial void OnActiveToolChanged(string value)
    {
        OnPropertyChanged(nameof(IsSellActive));
        OnPropertyChanged(nameof(IsInventoryActive));
        OnPropertyChanged(nameof(IsCustomersActive));
        OnPropertyChanged(nameof(IsReportActive));
        OnPropertyChanged(nameof(IsProfileActive));
    }
}
