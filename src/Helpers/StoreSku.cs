namespace dalsaNo.Helpers;

/// <summary>
/// Internal SKU: <c>NS</c> + <c>yyMMdd</c> (UTC date) + <c>000000</c>-<c>999999</c> serial.
/// </summary>
public static class StoreSku
{
    public static string Format(DateTime utcNow, int serial)
    {
        // Unspecified or local kinds are converted to UTC before the date part is taken.
        var date = utcNow.ToUniversalTime().ToString("yyMMdd");
        // Only the last six digits are kept, so serial 1234567 becomes "234567"; a negative serial
        // keeps its minus sign.
        var pool = (serial % 1_000_000).ToString("D6");
        return "NS" + date + pool;
    }
}
