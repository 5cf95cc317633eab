using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;

namespace dalsaNo.ViewModels;

/// <summary>
/// The sign-in screen: a passcode signs staff in (and clocks them in); LoginIntent, set by the
/// shell, says what opens afterwards (clock in, scan a ticket, manual sale, the dashboard).
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly IAuthService _auth;
    private readonly IServiceProvider _services;

    [ObservableProperty] private StaffLoginIntent _loginIntent = StaffLoginIntent.Auto;
    [ObservableProperty] private string _passcode = string.Empty;
    [ObservableProperty] private string _intentTitle = "Enter your passcode";

    /// <summary>People who share the typed passcode; tapping one signs them in.</summary>
    public ObservableCollection<Employee> Matches { get; } = new();

    public bool HasMatches => Matches.Count > 0;

    /// <summary>Set while Matches lists the people sharing a passcode for a clock-out: tapping one clocks them out.</summary>
    private bool _clockingOut;

    /// <summary>What the screen shows of the passcode: one dot per digit.</summary>
    public string PasscodeDots => new('•', Passcode.Length);

    public LoginViewModel(IAuthService auth, IServiceProvider services)
    {
        _auth = auth;
        _services = services;
    }

    [RelayCommand]
    private void AddDigit(string? digit)
    {
        if (digit is { Length: 1 } && char.IsDigit(digit[0]) && Passcode.Length < 12) Passcode += digit;
    }

    [RelayCommand]
    private void Backspace()
    {
        if (Passcode.Length > 0) Passcode = Passcode[..^1];
    }

    [RelayCommand]
    private void ClearPasscode() => Passcode = string.Empty;

    [RelayCommand]
    private async Task SignInAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            Finish(await _auth.ArriveByPasscodeAsync(Passcode, LoginIntent));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PickMatchAsync(Employee? employee)
    {
        if (employee is null || IsBusy) return;
        if (_clockingOut)
        {
            await ClockOutPersonAsync(employee.Id);
            return;
        }
        IsBusy = true;
        try
        {
            Finish(await _auth.ArriveAsync(employee.Id, Passcode, LoginIntent));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Face sign-in: the camera looks for an enrolled face; a match arrives with the chosen intent.</summary>
    [RelayCommand]
    private async Task SignInWithFaceAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Taken when asked for, so the camera service is only built once someone uses it.
            var face = _services.GetRequiredService<IFaceRecognitionService>();
            var match = await face.IdentifyAsync();
            if (match is null) StatusMessage = face.StatusMessage;
            else Finish(await _auth.ArriveWithFaceAsync(match.EmployeeId, LoginIntent));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Clock out from the login screen: the passcode says who; nobody is signed in.</summary>
    [RelayCommand]
    private async Task ClockOutAsync()
    {
        var who = await _auth.ResolveByPasscodeAsync(Passcode);
        Matches.Clear();
        if (!who.Ok || who.Employee is null)
        {
            StatusMessage = who.Message;
            // A shared passcode lists its people, as sign-in does; the one tapped is clocked out.
            foreach (var employee in who.Ambiguous ?? Array.Empty<Employee>()) Matches.Add(employee);
            _clockingOut = HasMatches;
            OnPropertyChanged(nameof(HasMatches));
            return;
        }

        await ClockOutPersonAsync(who.Employee.Id);
    }

    private async Task ClockOutPersonAsync(int employeeId)
    {
        var (_, message) = await _auth.ClockOutForPayrollAsync(employeeId);
        StatusMessage = message;
        Passcode = string.Empty;
        Matches.Clear();
        _clockingOut = false;
        OnPropertyChanged(nameof(HasMatches));
    }

    /// <summary>The page is going away: nothing typed stays behind.</summary>
    public void Leave()
    {
        Passcode = string.Empty;
        Matches.Clear();
        _clockingOut = false;
        OnPropertyChanged(nameof(HasMatches));
        LoginIntent = StaffLoginIntent.Auto;
        StatusMessage = string.Empty;
    }

    private void Finish(StaffArrivalResult result)
    {
        StatusMessage = result.Message;
        Matches.Clear();
        _clockingOut = false;
        if (!result.Ok)
        {
            foreach (var employee in result.Ambiguous ?? Array.Empty<Employee>()) Matches.Add(employee);
            OnPropertyChanged(nameof(HasMatches));
            if (!HasMatches) Passcode = string.Empty;
            return;
        }

        OnPropertyChanged(nameof(HasMatches));
        Passcode = string.Empty;
        // The sale intents sign in without leaving this screen; the shell opens the sale.
        if (result.OpenTicketScan)
        {
            var main = _services.GetRequiredService<MainViewModel>();
            if (LoginIntent == StaffLoginIntent.ManualSale) main.OpenManualSaleCommand.Execute(null);
            else main.ChooseScanTicketCommand.Execute(null);
        }
    }

    partial void OnPasscodeChanged(string value) => OnPropertyChanged(nameof(PasscodeDots));

    partial void OnLoginIntentChanged(StaffLoginIntent value)
    {
        IntentTitle = value switch
        {
            StaffLoginIntent.ClockIn => "Clock in: enter your passcode",
            StaffLoginIntent.ScanTicket => "Scan a ticket: enter your passcode",
            StaffLoginIntent.ManualSale => "Manual sale: enter your passcode",
            StaffLoginIntent.Dashboard => "Dashboard: enter your passcode",
            _ => "Enter your passcode"
        };
    }
}
