namespace dalsaNo.Helpers;

/// <summary>The day-close drawer count: what the drawer should hold, and how far the count is off.</summary>
public static class DrawerExpected
{
    /// <summary>Opening float + cash sales + paid in − paid out.</summary>
    public static decimal Cash(decimal openingFloat, decimal cashSales, decimal paidIn, decimal paidOut) =>
        openingFloat + cashSales + paidIn - paidOut;

    /// <summary>Counted − expected: positive is over, negative is short.</summary>
    public static decimal Variance(decimal counted, decimal expected) => counted - expected;
}
