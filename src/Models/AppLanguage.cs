namespace dalsaNo.Models;

/// <summary>UI display language.</summary>
public enum AppLanguage
{
    English = 0,

    Vietnamese = 1,

    Spanish = 2
}
