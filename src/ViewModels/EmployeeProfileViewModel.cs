/*
 * Loads the signed-in employee's name, role, today's clock state and today's paid tickets into
 * bindable properties, and offers a clock-out from the same screen. RefreshAsync does all the
 * loading and is rerun after a clock-out so the shift text picks up the new logout time.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

/// <summary>The signed-in employee's own day: shift times and the tickets they rang today.</summary>
public partial class EmployeeProfileViewModel : ViewModelBase
{
    private readonly IAuthService _auth;
    private readonly IEmployeeRepository _employees;
    private readonly ISaleRepository _sales;

    [ObservableProperty] private string _fullName = string.Empty;
    [ObservableProperty] private string _roleLabel = string.Empty;
    [ObservableProperty] private string _shiftText = string.Empty;
    [ObservableProperty] private int _ticketsToday;
    [ObservableProperty] private decimal _salesToday;
    [ObservableProperty] private ObservableCollection<SaleOrder> _tickets = new();

    public EmployeeProfileViewModel(IAuthService auth, IEmployeeRepository employees, ISaleRepository sales)
    {
        _auth = auth;
        _employees = employees;
        _sales = sales;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var employee = _auth.CurrentEmployee;
        // With nobody signed in, the earlier fields stay as they were and only the status message
        // changes.
        if (employee is null)
        {
            StatusMessage = "Sign in to see your day.";
            return;
        }

        // The finally block clears IsBusy even when a repository call throws; the exception still
        // propagates.
        IsBusy = true;
        try
        {
            FullName = employee.FullName;
            RoleLabel = EmployeeRoleDisplay.Name(employee.Role);
            var status = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today);
            // Three outcomes: login and logout both present give a range such as "Clocked 9:00 AM
            // – 5:00 PM"; login only gives "Clocked in since"; no status or no login time gives
            // the not-clocked-in text. Times use the current culture's short time format.
            ShiftText = status?.LoginTime is { } clockIn
                ? status.LogoutTime is { } clockOut
                    ? $"Clocked {clockIn:t} – {clockOut:t}"
                    : $"Clocked in since {clockIn:t}"
                : "Not clocked in today.";
            // Fetches all sales from midnight today to midnight tomorrow, then keeps this
            // employee's Paid orders, newest first; refunded, voided or open tickets count toward
            // neither the number nor the sum.
            var mine = (await _sales.GetRangeAsync(DateTime.Today, DateTime.Today.AddDays(1)))
                .Where(o => o.EmployeeId == employee.Id && o.Status == OrderStatus.Paid)
                .OrderByDescending(o => o.CreatedAt)
                .ToList();
            TicketsToday = mine.Count;
            SalesToday = mine.Sum(o => o.Total);
            // A new collection replaces the old one so the Tickets property raises its change to
            // the view.
            Tickets = new ObservableCollection<SaleOrder>(mine);
            StatusMessage = string.Empty;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ClockOutAsync()
    {
        if (_auth.CurrentEmployee is not { } employee) return;
        var (_, message) = await _auth.ClockOutForPayrollAsync(employee.Id);
        // Refresh runs first because it blanks StatusMessage; setting the clock-out message
        // afterwards keeps it on screen.
        await RefreshAsync();
        StatusMessage = message;
    }
}
