/*
 * Upper-case string codes for business day kinds; C# string equality is case-sensitive.
 */
namespace dalsaNo.Models;

public static class BusinessDayTypes
{
    public const string Open = "OPEN";
    public const string Closed = "CLOSED";
    public const string Holiday = "HOLIDAY";
    public const string Special = "SPECIAL";
    public const string ClosedDay = "CLOSED_DAY";
}
