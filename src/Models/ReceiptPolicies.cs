/*
 * Default receipt footer and return policy text. The policy's lines are separated by newline
 * characters, so a renderer must keep line breaks to show one rule per line.
 */
namespace dalsaNo.Models;

/// <summary>Default receipt footer and refund policy copy.</summary>
public static class ReceiptPolicies
{
    public const string DefaultThankYou = "Thank you for shopping with us!";

    public const string Default =
        "RETURNS & EXCHANGES\nBring this receipt within 14 days.\nUnused items in original packaging may be returned for store credit or exchanged. Pay any price difference on exchange.\nOpen cosmetics, used tools, and clearance items are final sale.\nNo cash refund without this receipt. Manager approval required for exceptions.";
}
