using dalsaNo.Models;

namespace dalsaNo.Repositories.Interfaces;

/// <summary>
/// Everything the admin Dashboard needs, in ONE round trip. The heavy aggregation (sums and
/// bucketing) runs in the database; only tiny result sets cross the network.
/// </summary>
public sealed record DeskSnapshot(
    decimal TodayTotal,
    int TodayTickets,
    decimal WeekTotal,
    decimal[] HourlyTotals,
    IReadOnlyList<SaleOrder> Recent);
