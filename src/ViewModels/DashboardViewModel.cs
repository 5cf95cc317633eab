/*
 * Fills the dashboard: today's and this week's revenue, ticket count and average, a low-stock
 * strip, the active customer count, recent orders and an hourly column chart. RefreshAsync awaits
 * three repository reads in turn, then applies them through ApplyDesk on the WPF dispatcher when
 * one exists. ApplyDesk stamps _loadedUtc last, and RefreshIfStaleAsync uses that stamp to skip
 * reloads within 20 seconds. Closing the day is gated on the auth service, asks for confirmation,
 * reports through StatusMessage and a toast, then refreshes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels.Base;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

namespace dalsaNo.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
	private readonly ISaleRepository _sales;
	private readonly IProductRepository _products;
	private readonly ICustomerRepository _customers;
	private readonly IDayCloseService _dayClose;
	private readonly IKioskConfirmService _confirm;
	private readonly IAppToastService _toast;
	private readonly IAuthService _auth;
	/// <summary>
	/// UTC time of the last completed ApplyDesk; default means nothing has been applied yet.
	/// </summary>
	private DateTime _loadedUtc;

	public EmployeeProfileViewModel Profile { get; }
	public bool CanCloseDay => _auth.CanCloseDay;

	[ObservableProperty] private decimal _revenueToday;
	[ObservableProperty] private decimal _revenueWeek;
	[ObservableProperty] private int _ticketsToday;
	[ObservableProperty] private decimal _averageTicket;
	[ObservableProperty] private int _lowStockCount;
	[ObservableProperty] private int _customersCount;
	[ObservableProperty] private ObservableCollection<SaleOrder> _recent = new();
	[ObservableProperty] private ObservableCollection<Product> _lowStock = new();
	[ObservableProperty] private ISeries[] _hourlySeries = Array.Empty<ISeries>();
	[ObservableProperty] private Axis[] _hourlyX = Array.Empty<Axis>();

	public DashboardViewModel(
		ISaleRepository sales,
		IProductRepository products,
		ICustomerRepository customers,
		EmployeeProfileViewModel profile,
		IDayCloseService dayClose,
		IKioskConfirmService confirm,
		IAppToastService toast,
		IAuthService auth)
	{
		_sales = sales;
		_products = products;
		_customers = customers;
		Profile = profile;
		_dayClose = dayClose;
		_confirm = confirm;
		_toast = toast;
		_auth = auth;
		// The first load is started without awaiting, because a constructor can't await; any
		// exception lands on the discarded task.
		RefreshAsync();
	}

	public Task RefreshIfStaleAsync()
	{
		// For example, a load 12 seconds ago returns at once, while a load 25 seconds ago, or none
		// at all, triggers a reload.
		if (_loadedUtc != default
			&& DateTime.UtcNow - _loadedUtc < TimeSpan.FromSeconds(20))
		{
			return Task.CompletedTask;
		}

		return RefreshAsync();
	}

	[RelayCommand]
	public async Task RefreshAsync()
	{
		var today = DateTime.Today;
		// DayOfWeek counts Sunday as 0, so on a Wednesday this subtracts 3 days and weekStart is
		// the latest Sunday at midnight.
		var weekStart = today.AddDays(-(int)today.DayOfWeek);
		var desk = await _sales.LoadDeskAsync(today, weekStart);
		var low = await _products.ReadLowStockStripAsync(8);
		var customers = await _customers.CountActiveAsync();

		var dispatcher = Application.Current?.Dispatcher;
		// Off the UI thread, the apply is queued at Background priority so bound properties change
		// on the dispatcher's thread.
		if (dispatcher is not null && !dispatcher.CheckAccess())
		{
			await dispatcher.InvokeAsync(() => ApplyDesk(desk, low, customers), DispatcherPriority.Background);
			return;
		}

		if (dispatcher is not null)
		{
			await dispatcher.InvokeAsync(() => ApplyDesk(desk, low, customers), DispatcherPriority.Background);
		}
		else
		{
			// With no Application.Current, the values are applied on the calling thread.
			ApplyDesk(desk, low, customers);
		}
	}

	private void ApplyDesk(
		DeskSnapshot desk,
		(IReadOnlyList<Product> Items, int Total) low,
		int customers)
	{
		RevenueToday = desk.TodayTotal;
		RevenueWeek = desk.WeekTotal;
		TicketsToday = desk.TodayTickets;
		// Avoids dividing by zero: no tickets gives 0, otherwise 300 over 4 tickets gives 75.
		AverageTicket = desk.TodayTickets == 0
			? 0
			: desk.TodayTotal / desk.TodayTickets;
		// Assigning new collections raises a property change for each one, so bound lists rebind.
		LowStock = new ObservableCollection<Product>(low.Items);
		// The count comes from the tuple's Total, not Items.Count, so it can differ from the
		// number of items shown.
		LowStockCount = low.Total;
		CustomersCount = customers;
		Recent = new ObservableCollection<SaleOrder>(desk.Recent);

		if (HourlyX.Length == 0)
		{
			// Range(8, 12) yields hours 8 through 19, giving labels 8:00 to 19:00; the axis is
			// built only while it is still empty.
			var labels = Enumerable.Range(8, 12).ToArray();
			HourlyX = new[] { new Axis { Labels = labels.Select(h => $"{h}:00").ToArray() } };
		}

		HourlySeries = new ISeries[]
		{
			new LiveChartsCore.SkiaSharpView.ColumnSeries<decimal>
			{
				Name = "Sales",
				Values = desk.HourlyTotals,
				AnimationsSpeed = TimeSpan.Zero,
			},
		};

		// Stamped only after every assignment succeeds, so an apply that throws leaves the stamp
		// unchanged and the next stale check reloads.
		_loadedUtc = DateTime.UtcNow;
	}

	[RelayCommand]
	private async Task CloseDayAsync()
	{
		// The command checks permission again, so running it without the right only sets a
		// message.
		if (!_auth.CanCloseDay)
		{
			StatusMessage = "Ask a manager to close the day.";
			return;
		}

		if (!await _confirm.ConfirmAsync(
			"Close today",
			"Print the Z tape, back up this register, and push labor if Day close is on?",
			"Close day",
			"Not yet"))
		{
			return;
		}

		// Only the message part of the returned tuple is used, and it goes both to the status line
		// and to the toast.
		var (_, result) = await _dayClose.CloseTodayAsync();
		StatusMessage = result;
		_toast.Show(result);
		await RefreshAsync();
	}

	[RelayCommand]
	private void OpenProfile()
	{
		IsProfileOpen = true;
		if (Profile.RefreshCommand.CanExecute(null))
		{
			// The returned task is not awaited, so the panel opens while the profile is still
			// loading.
			Profile.RefreshCommand.ExecuteAsync(null);
		}
	}

	[RelayCommand]
	private void CloseProfile() => IsProfileOpen = false;

	[ObservableProperty] private bool _isProfileOpen;
}
