/*
 * Builds a per-staff labor and sales sheet for a date period from local clock records and sale
 * orders, and repackages it as an upload payload. BuildPrintBoardAsync loads salon settings,
 * employees, daily statuses and orders for the period's whole days. It groups them by employee and
 * produces one row each with hours, a weekly regular/overtime split, sales and commission.
 * ToDayRow turns each daily status into a day row, measuring open shifts against the current time
 * and the store close time. ExportAsync calls BuildPrintBoardAsync and maps every row onto a tech
 * line payload.
 */
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;

namespace dalsaNo.Services.Payroll;

/// <summary>Phiếu In Lương — giờ chấm công (clock) + bán hàng theo kỳ, tính thẳng từ POS offline.
///  Giờ ca đang mở được cắt tại giờ đóng cửa; OT tách theo tuần.</summary>
public sealed class PayrollLaborExportService : IPayrollLaborExportService
{
    private readonly IEmployeeRepository _employees;
    private readonly ISaleRepository _sales;
    private readonly ISalonSettingsRepository _settings;
    public PayrollLaborExportService(IEmployeeRepository employees, ISaleRepository sales, ISalonSettingsRepository settings)
    { _employees = employees; _sales = sales; _settings = settings; }

    /// <summary>Cùng logic LOCAL như Phiếu In Lương nhưng đóng gói theo shape upload hub.</summary>
    public async Task<SalonPayrollExportPayload> ExportAsync(DateTime periodStart, DateTime periodEnd)
    {
        // Reusing the print board keeps the export's figures identical to the printed sheet, and
        // the period dates come from its day-truncated From and To.
        var board = await BuildPrintBoardAsync(periodStart, periodEnd).ConfigureAwait(false);
        return new SalonPayrollExportPayload
        {
            PeriodStart = DateOnly.FromDateTime(board.From),
            PeriodEnd = DateOnly.FromDateTime(board.To),
            SalonTimeZoneId = TimeZoneInfo.Local.Id,
            ExportedUtc = DateTimeOffset.UtcNow,
            Technicians = board.Staff.Select(row => new SalonPayrollTechLinePayload
            {
                NailTechId = row.EmployeeId, Name = row.Name,
                Phone = string.IsNullOrWhiteSpace(row.Phone) ? null : row.Phone,
                RegularHours = row.RegularHours, OvertimeHours = row.OvertimeHours,
                HourlyRate = row.HourlyRate, MonthlySalary = row.MonthlySalary,
                PayType = row.PayType,
                // Naming boundary: iRalbelor "Tickets" = business invoices; hub/web "visits" = business invoices.
                CompletedVisits = row.Tickets,
                // Legacy alias echoes the same business-invoice count.
                CompletedAppointments = row.Tickets,
                ServiceRevenueTotal = row.Sales,
                CommissionAmount = row.Commission,
                TipCashTotal = 0m,
                TipCardTotal = 0m,
                Source = "dalsaNo",
            }).ToList(),
        };
    }

    /// <summary>Dựng Phiếu In Lương từ dữ liệu local.</summary>
    public async Task<LaborPrintBoard> BuildPrintBoardAsync(DateTime periodStart, DateTime periodEnd, string? storeName = null)
    {
        var from = periodStart.Date;
        var to = periodEnd.Date;
        // This is an exclusive upper bound that covers all of the last day, so a period from the
        // 1st to the 15th queries from the 1st at 00:00 up to, but not including, the 16th at
        // 00:00.
        var endEx = to.AddDays(1);
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        var storeClose = settings.CloseTime;
        var defaultWeekStart = settings.WeekStartsOn;
        // Taken once so that every open shift in this board is measured against the same instant.
        var now = DateTime.Now;
        var employees = (await _employees.GetAllAsync().ConfigureAwait(false)).ToList();
        var daily = (await _employees.GetDailyStatusesInRangeAsync(from, endEx).ConfigureAwait(false)).ToList();
        var orders = (await _sales.GetRangeAsync(from, endEx).ConfigureAwait(false)).ToList();

        // Records with an employee id of zero or less, or orders with no employee, are left out of
        // every row.
        var dailyByEmp = daily.Where(d => d.EmployeeId > 0).GroupBy(d => d.EmployeeId).ToDictionary(g => g.Key, g => g.ToList());
        var ordersByEmp = orders.Where(o => o.EmployeeId is > 0).GroupBy(o => o.EmployeeId!.Value).ToDictionary(g => g.Key, g => g.ToList());
        // The union also picks up ids that have clock or sale records but no employee entry, so
        // their work still appears.
        var ids = employees.Select(e => e.Id).Concat(dailyByEmp.Keys).Concat(ordersByEmp.Keys).Distinct().ToList();
        var byId = employees.ToDictionary(e => e.Id);

        var staff = new List<LaborPrintStaffRow>();
        // Rows are sorted by full name, and ids with no employee entry sort by their number as
        // text.
        foreach (var id in ids.OrderBy(x => byId.TryGetValue(x, out var e) ? e.FullName : x.ToString()))
        {
            Employee? emp; byId.TryGetValue(id, out emp);
            var days = dailyByEmp.GetValueOrDefault(id) ?? new List<EmployeeDailyStatus>();
            var staffOrders = ordersByEmp.GetValueOrDefault(id) ?? new List<SaleOrder>();
            // A row is skipped only when the employee is missing or inactive and has no days and
            // no orders, so active staff with no activity still get a zero row.
            if (emp is not { IsActive: true } && days.Count == 0 && staffOrders.Count == 0) continue;

            var dayRows = days.OrderBy(d => d.Date).Select(d => ToDayRow(d, now, storeClose)).ToList();
            var hours = dayRows.Sum(d => d.Hours);
            // The overtime split works week by week from each day's hours, using the salon's
            // configured first day of the week.
            var (weekReg, weekOt) = ShiftHours.SplitWeeks(dayRows.Select(d => (d.Date, d.Hours)), defaultWeekStart);
            var salesTotal = staffOrders.Sum(SaleAmount);
            // Commission is the sales total times the percent over 100, rounded to cents, so
            // 1250.00 in sales at 40 percent gives 500.00.
            var comPct = emp?.CommissionPercent ?? 0m;
            staff.Add(new LaborPrintStaffRow
            {
                EmployeeId = id,
                Name = emp?.FullName ?? staffOrders.FirstOrDefault()?.Employee?.FullName ?? $"Staff {id}",
                Phone = emp?.Phone?.Trim() ?? string.Empty, Role = emp?.RoleLabel ?? string.Empty,
                TaxForm = emp?.TaxForm == TaxForm.Form1099 ? "1099" : "W-2",
                Hours = Math.Round(hours, 2), RegularHours = weekReg, OvertimeHours = weekOt,
                HourlyRate = emp?.HourlyRate ?? 0m, MonthlySalary = emp?.MonthlySalary ?? 0m, PayType = emp?.SalaryType.ToString() ?? string.Empty,
                Sales = Math.Round(salesTotal, 2), CommissionPercent = comPct, Commission = Math.Round(salesTotal * comPct / 100m, 2),
                Tickets = staffOrders.Count, Days = dayRows,
            });
        }

        // Board totals add up row values that are already rounded, so they match the sum of the
        // printed rows.
        return new LaborPrintBoard
        {
            From = from, To = to,
            StoreName = string.IsNullOrWhiteSpace(storeName) ? "iRalbelor POS" : storeName.Trim(),
            TotalHours = staff.Sum(r => r.Hours), TotalSales = staff.Sum(r => r.Sales), TotalCommission = staff.Sum(r => r.Commission),
            PeopleCount = staff.Count, Staff = staff,
        };
    }

    /// <summary>
    /// Builds one day row and a status text, treating a shift with a clock-in but no clock-out as
    /// still open.
    /// </summary>
    private static LaborPrintDayRow ToDayRow(EmployeeDailyStatus row, DateTime asOf, TimeSpan? storeClose)
    {
        var isOpen = row.LoginTime is not null && row.LogoutTime is null;
        var hours = ShiftHours.Hours(row, asOf, storeClose);
        // An open shift is marked capped when the capped end from CapOpen falls before the current
        // time, meaning the store close time has already passed.
        var capped = isOpen && row.LoginTime is { } login && ShiftHours.CapOpen(login, asOf, storeClose) < asOf;
        return new LaborPrintDayRow
        {
            EmployeeId = row.EmployeeId, Date = row.Date.Date,
            ClockIn = row.LoginTime, ClockOut = row.LogoutTime,
            Hours = hours, BreakMinutes = row.BreakMinutes,
            Status = isOpen ? (capped ? "Open · capped at close" : "Still clocked in")
                            : (row.WorkedMinutes > 0 ? "Closed · extra punches kept" : "Closed"),
        };
    }

    // Net when present; otherwise falls back to Total.
    private static decimal SaleAmount(SaleOrder o) => o.Subtotal > 0 ? o.Subtotal : o.Total;
}
