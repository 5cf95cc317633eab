/*
 * Turns a LaborPrintBoard into two text forms. One is an HTML page: a summary line, then for each
 * staff row a details line and a table of clock days. The other is a CSV with one line per staff
 * row. The HTML formats dates and money in the current culture and encodes free-text fields. The
 * CSV uses invariant dates and passes each cell through DayBatchBuilder.CsvCell.
 */
using System.Globalization;
using System.Net;
using System.Text;
using dalsaNo.Helpers;

namespace dalsaNo.Services.Payroll;

/// <summary>The labor sheet as a printable HTML page (one table per staff member) and as payroll CSV.</summary>
public static class LaborPrintDocument
{
    public static string ToHtml(LaborPrintBoard board)
    {
        // Null becomes empty. The value is formatted in the current culture, then HTML-encoded so
        // a name containing < or & cannot break the markup.
        static string H(object? value) => WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty);
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{H(board.StoreName)} labor {board.From:yyyy-MM-dd} to {board.To:yyyy-MM-dd}</title>");
        sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;font-size:12px}table{border-collapse:collapse;width:100%;margin-bottom:16px}td,th{border:1px solid #999;padding:3px 6px;text-align:left}.n{text-align:right}h2{margin:16px 0 4px}</style>");
        sb.AppendLine("</head><body>");
        sb.AppendLine($"<h1>{H(board.StoreName)} · Labor</h1>");
        // Numbers and dates are formatted directly; only text fields go through H.
        sb.AppendLine($"<p>{board.From:D} – {board.To:D} · {board.PeopleCount} people · {board.TotalHours:0.00} h · sales {board.TotalSales:C} · commission {board.TotalCommission:C}</p>");
        foreach (var row in board.Staff)
        {
            sb.AppendLine($"<h2>{H(row.Name)}</h2>");
            sb.AppendLine($"<p>{H(row.Role)} · {H(row.TaxForm)} · {H(row.PayType)} · rate {row.HourlyRate:C} · {row.Hours:0.00} h (regular {row.RegularHours:0.00}, overtime {row.OvertimeHours:0.00}) · {row.Tickets} tickets · sales {row.Sales:C} · commission {row.CommissionPercent:0.##}% = {row.Commission:C}</p>");
            sb.AppendLine("<table><tr><th>Date</th><th>In</th><th>Out</th><th class=\"n\">Break (min)</th><th class=\"n\">Hours</th><th>Status</th></tr>");
            foreach (var day in row.Days)
            {
                // A null clock-in or clock-out formats as an empty cell.
                sb.AppendLine($"<tr><td>{day.Date:ddd M/d}</td><td>{day.ClockIn:t}</td><td>{day.ClockOut:t}</td><td class=\"n\">{day.BreakMinutes}</td><td class=\"n\">{day.Hours:0.00}</td><td>{H(day.Status)}</td></tr>");
            }

            sb.AppendLine("</table>");
        }

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>One row per staff member, the columns payroll needs.</summary>
    public static string ToCsv(LaborPrintBoard board)
    {
        var sb = new StringBuilder();
        // The header order must match the cell order below; changing one without the other shifts
        // every column.
        sb.AppendLine("Period start,Period end,Employee id,Name,Phone,Role,Tax form,Pay type,Hours,Regular hours,Overtime hours,Hourly rate,Monthly salary,Tickets,Sales,Commission %,Commission");
        foreach (var row in board.Staff)
        {
            // The period dates repeat on every row in yyyy-MM-dd, so they read the same under any
            // culture.
            sb.AppendLine(string.Join(",", new object?[]
            {
                board.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), board.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                row.EmployeeId, row.Name, row.Phone, row.Role, row.TaxForm, row.PayType,
                row.Hours, row.RegularHours, row.OvertimeHours, row.HourlyRate, row.MonthlySalary,
                row.Tickets, row.Sales, row.CommissionPercent, row.Commission,
            }.Select(DayBatchBuilder.CsvCell)));
        }

        return sb.ToString();
    }
}
