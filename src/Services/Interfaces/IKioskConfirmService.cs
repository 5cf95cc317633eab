/*
 * Kiosk dialogs: a yes/no confirm that returns bool, a three-way choice with a cancel button, and
 * a plain acknowledge whose button defaults to OK.
 */
namespace dalsaNo.Services.Interfaces;

public interface IKioskConfirmService
{
    Task<bool> ConfirmAsync(
        string title,
        string message,
        string yesText,
        string noText,
        CancellationToken cancellationToken = default);

    Task<KioskConfirmResult> ChooseAsync(
        string title,
        string message,
        string yesText,
        string noText,
        string cancelText,
        CancellationToken cancellationToken = default);

    Task AcknowledgeAsync(string title, string message, string okText = "OK", CancellationToken cancellationToken = default);
}

/// <summary>
/// Dismissed is pinned to 0, so a default-initialized result reads as Dismissed, never as No or
/// Yes.
/// </summary>
public enum KioskConfirmResult
{
    Dismissed = 0,
    No,
    Yes,
}
