namespace dalsaNo.Models;

/// <summary>
/// Wallet methods were added at 7–9; keep existing numbers unchanged.
/// </summary>
public enum PaymentMethod
{
    Cash = 0,
    Card = 1,
    GiftCard = 2,
    StoreCredit = 3,
    Other = 4,
    Check = 5,
    HouseAccount = 6,
    /// <summary>US P2P wallet — Zelle.</summary>
    Zelle = 7,
    /// <summary>US P2P wallet — Cash App Pay.</summary>
    CashApp = 8,
    /// <summary>US P2P wallet — Venmo.</summary>
    Venmo = 9
}
