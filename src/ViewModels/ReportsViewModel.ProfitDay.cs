/*
 * Builds one report row for a calendar day by totalling that day's order lines into sales, cost,
 * profit and margin.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Data;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.Payroll;
using dalsaNo.ViewModels.Base;
using dalsaNo.Views;
using dalsaNo.Views.Dialogs;
using Microsoft.EntityFrameworkCore;
namespace dalsaNo.ViewModels;

public partial class ReportsViewModel : ViewModelBase, IDeskRefresh
{
	private ProfitReportRow ProfitDay(DateTime d)
	{
		// d must have no time part, because it is compared with each order's creation date; a time
		// such as 3 PM matches nothing and gives an all-zero row.
		List<SaleOrder> dayOrders = _orders.Where((SaleOrder o) => o.CreatedAt.Date == d).ToList();
		List<SaleLine> lines = dayOrders.SelectMany((SaleOrder o) => o.Lines).ToList();
		decimal sales = lines.Sum((SaleLine l) => l.LineTotal);
		decimal cost = lines.Sum(LineCost);
		// When costs exceed sales, profit is negative: sales 100 and cost 120 give -20, which sets
		// IsLoss.
		decimal profit = sales - cost;
		return new ProfitReportRow
		{
			Name = d.ToString("ddd MMM d"),
			Detail = $"{dayOrders.Count} tickets · cost {cost:C} · {Pct(profit, sales)}% margin",
			Sales = sales,
			Cost = cost,
			Profit = profit,
			MarginPercent = Pct(profit, sales),
			ValueText = profit.ToString("C"),
			IsLoss = (profit < 0m)
		};
	}
}
