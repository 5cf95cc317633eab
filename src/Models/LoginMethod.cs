namespace dalsaNo.Models;

/// <summary>How a staff clock-in was verified.</summary>
public enum LoginMethod
{
    /// <summary>Passcode.</summary>
    Passcode = 0,

    /// <summary>QR code scan.</summary>
    QrCode = 1,

    /// <summary>Camera face recognition.</summary>
    Face = 2
}
