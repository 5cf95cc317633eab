/*
 * Runs the owner's home shell, where commands swap the single Workspace object between the
 * analytics board and other desk view models resolved from the service provider. ActiveTool names
 * the selected tool and drives the Is...Active flags. Moving away from a sell workspace first asks
 * it to confirm, and a refusal stops the switch before ActiveTool changes. Auth permission flags
 * gate inventory, staff and settings, and a subscription gate guards promotions and marketing. The
 * change hooks re-raise the derived properties so the staff rail and sale-menu button follow
 * ActiveTool and IsStaffMenuOpen.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;

namespace dalsaNo.ViewModels;

public partial class OwnerHomeViewModel : ViewModelBase
{
    private readonly IServiceProvider _services;
    private readonly IAuthService _auth;

    /// <summary>
    /// These read through to the auth service on every get, and nothing in this class raises change
    /// notifications for them.
    /// </summary>
    public bool CanManageStaff => _auth.CanManageStaff;

    public bool CanOpenSettings => _auth.CanOpenSettings;

    public bool CanOpenInventory => _auth.CanOpenInventory;

    public DashboardViewModel AnalyticsBoard { get; }

    [ObservableProperty]
    private string _welcomeName = string.Empty;

    [ObservableProperty]
    private string _roleLabel = "Owner";

    [ObservableProperty]
    private string _activeTool = "Analytics";

    [ObservableProperty]
    private bool _isStaffMenuOpen;

    [ObservableProperty]
    private object? _workspace;

    /// <summary>
    /// Each flag is an exact, case-sensitive comparison, so these strings must match those assigned
    /// in the commands.
    /// </summary>
    public bool IsAnalyticsActive => ActiveTool == "Analytics";
    public bool IsSellActive => ActiveTool == "Sell";
    public bool IsInventoryActive => ActiveTool == "Inventory";
    public bool IsPromotionsActive => ActiveTool == "Promotions";
    public bool IsCustomersActive => ActiveTool == "Customers";
    public bool IsMarketingActive => ActiveTool == "Marketing";
    public bool IsReportActive => ActiveTool == "Report";
    public bool IsEmployeesActive => ActiveTool == "Employees";
    public bool IsSettingsActive => ActiveTool == "Settings";

    /// <summary>
    /// On any tool other than Sell the rail shows. On Sell it shows only while the staff menu is
    /// open, and the button is its complement. For example, Sell with the menu closed gives a rail
    /// of false and a button of true.
    /// </summary>
    public bool ShowStaffRail => !IsSellActive || IsStaffMenuOpen;
    public bool ShowSaleMenuButton => IsSellActive && !IsStaffMenuOpen;

    public OwnerHomeViewModel(IServiceProvider services, IAuthService auth, DashboardViewModel analyticsBoard)
    {
        _services = services;
        _auth = auth;
        AnalyticsBoard = analyticsBoard;
        // Falls back to "Owner" when there is no current employee.
        WelcomeName = auth.CurrentEmployee?.FullName ?? "Owner";
        RoleLabel = EmployeeRoleDisplay.Name(auth.CurrentRole);
        // The start workspace matches ActiveTool's initial value of "Analytics".
        Workspace = analyticsBoard;
    }

    [RelayCommand]
    private void ToggleStaffMenu() => IsStaffMenuOpen = !IsStaffMenuOpen;

    [RelayCommand]
    private void CloseStaffMenu() => IsStaffMenuOpen = false;

    /// <summary>
    /// Returns true unless the workspace is a sell view model, in which case that screen's
    /// confirmation can veto the navigation.
    /// </summary>
    private async Task<bool> AllowLeaveSellAsync()
    {
        if (Workspace is not SellViewModel sell) return true;
        return await sell.ConfirmSwitchAwayAsync();
    }

    [RelayCommand]
    private async Task ShowAnalyticsAsync()
    {
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Analytics";
        Workspace = AnalyticsBoard;
        // Closes any open profile panel, the reverse of OpenProfileAsync. The refresh is not
        // awaited, so the command can finish before it does.
        AnalyticsBoard.CloseProfileCommand.Execute(null);
        _ = AnalyticsBoard.RefreshIfStaleAsync();
    }

    [RelayCommand]
    private async Task OpenSellAsync()
    {
        // Runs without a leave check, so choosing Sell while already on Sell re-enters the scan
        // lane on whatever instance the provider returns.
        ActiveTool = "Sell";
        var sell = _services.GetRequiredService<SellViewModel>();
        sell.EnterScanLane(_auth.CurrentEmployee, "Scan barcodes or tap a product.");
        Workspace = sell;
        _ = sell.RefreshBehindAsync();
    }

    [RelayCommand]
    private async Task OpenInventoryAsync()
    {
        // The permission check comes before the confirmation, so a denied user is never asked to
        // leave a sale.
        if (!_auth.CanOpenInventory) return;
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Inventory";
        OpenWarm(_services.GetRequiredService<InventoryViewModel>());
    }

    [RelayCommand]
    private async Task OpenPromotionsAsync()
    {
        // The tool name is passed to the gate, and a false result ends the command with nothing
        // changed.
        if (!Services.Subscription.SubscriptionUiGate.EnsureMarketingPromotions("Promotions")) return;
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Promotions";
        OpenWarm(_services.GetRequiredService<PromotionsViewModel>());
    }

    [RelayCommand]
    private async Task OpenCustomersAsync()
    {
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Customers";
        OpenWarm(_services.GetRequiredService<CustomersViewModel>());
    }

    [RelayCommand]
    private async Task OpenMarketingAsync()
    {
        if (!Services.Subscription.SubscriptionUiGate.EnsureMarketingPromotions("Marketing")) return;
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Marketing";
        OpenWarm(_services.GetRequiredService<MarketingViewModel>());
    }

    [RelayCommand]
    private async Task OpenReportAsync()
    {
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Report";
        OpenWarm(_services.GetRequiredService<ReportsViewModel>());
    }

    [RelayCommand]
    private async Task OpenEmployeesAsync()
    {
        if (!_auth.CanManageStaff) return;
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Employees";
        OpenWarm(_services.GetRequiredService<EmployeeViewModel>());
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        if (!_auth.CanOpenSettings) return;
        if (!await AllowLeaveSellAsync()) return;
        ActiveTool = "Settings";
        OpenWarm(_services.GetRequiredService<SettingsViewModel>());
    }

    [RelayCommand]
    private async Task OpenProfileAsync()
    {
        if (!await AllowLeaveSellAsync()) return;
        // The profile lives on the analytics board, so the highlighted tool becomes Analytics.
        ActiveTool = "Analytics";
        Workspace = AnalyticsBoard;
        AnalyticsBoard.OpenProfileCommand.Execute(null);
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // This is the same veto as AllowLeaveSellAsync, written inline. Logout happens only when
        // off Sell or when the sell screen confirms.
        if (Workspace is SellViewModel sell && !await sell.ConfirmSwitchAwayAsync()) return;
        await _auth.LogoutAsync();
    }

    /// <summary>
    /// Shows the page at once and starts a refresh, without awaiting it, only for pages that
    /// implement IDeskRefresh.
    /// </summary>
    private void OpenWarm(object page)
    {
        Workspace = page;
        if (page is IDeskRefresh refreshable)
            _ = refreshable.RefreshIfStaleAsync();
    }

    partial void OnActiveToolChanged(string value)
    {
        OnPropertyChanged(nameof(IsAnalyticsActive));
        OnPropertyChanged(nameof(IsSellActive));
        OnPropertyChanged(nameof(IsInventoryActive));
        OnPropertyChanged(nameof(IsPromotionsActive));
        OnPropertyChanged(nameof(IsCustomersActive));
        OnPropertyChanged(nameof(IsMarketingActive));
        OnPropertyChanged(nameof(IsReportActive));
        OnPropertyChanged(nameof(IsEmployeesActive));
        OnPropertyChanged(nameof(IsSettingsActive));
        // Closing the menu fires OnIsStaffMenuOpenChanged. The two raises below also cover the
        // case where the menu was already closed and no change fires.
        if (value == "Sell")
            IsStaffMenuOpen = false;
        OnPropertyChanged(nameof(ShowStaffRail));
        OnPropertyChanged(nameof(ShowSaleMenuButton));
    }

    partial void OnIsStaffMenuOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowStaffRail));
        OnPropertyChanged(nameof(ShowSaleMenuButton));
    }
}
