namespace dalsaNo.Models;

/// <summary>What a wallet line does to points or store credit.</summary>
public enum CustomerLedgerKind
{
    /// <summary>Change to loyalty points.</summary>
    Points = 0,

    /// <summary>Adds store credit.</summary>
    Credit = 1,

    /// <summary>Reduces store credit.</summary>
    Debit = 2
}
