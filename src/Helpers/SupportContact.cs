namespace dalsaNo.Helpers;

/// <summary>Single support phone for all users.</summary>
public static class SupportContact
{
    public const string Phone = "555 010 0199";

    /// <summary>
    /// Built from Phone at compile time, so changing Phone changes this text too.
    /// </summary>
    public const string Line = $"Need help? Call {Phone}";
}
