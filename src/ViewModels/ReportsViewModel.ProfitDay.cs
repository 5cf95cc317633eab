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
	/// <summary>
	/// Builds one day's profit row from the loaded orders; d must carry no time part, since it is
	/// compared to CreatedAt.Date, so a time component matches nothing.
	/// </summary>
	private ProfitReportRow ProfitDay(DateTime d)
	{
		List<SaleOrder> list = _orders.Where((SaleOrder o) => o.CreatedAt.Date == d).ToList();
		List<SaleLine> list2 = list.SelectMany((SaleOrder o) => o.Lines).ToList();
		decimal num = list2.Sum((SaleLine l) => l.LineTotal);
		decimal num2 = list2.Sum(LineCost);
		// Profit goes negative when cost exceeds sales, which sets IsLoss; e.g. sales 100, cost
		// 120 gives -20.
		decimal num3 = num - num2;
		return new ProfitReportRow
		{
			Name = d.ToString("ddd MMM d"),
			Detail = $"{list.Count} tickets · cost {num2:C} · {Pct(num3, num)}% margin",
			Sales = num,
			Cost = num2,
			Profit = num3,
			MarginPercent = Pct(num3, num),
			ValueText = num3.ToString("C"),
			IsLoss = (num3 < 0m)
		};
	}
}
