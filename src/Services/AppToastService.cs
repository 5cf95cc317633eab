using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>Relays toasts to the shell (MainViewModel shows them over whatever screen is current).</summary>
public sealed class AppToastService : IAppToastService
{
    public event Action<string>? ToastRequested;
    public event Action<string>? StickyToastRequested;
    public event Action? StickyToastCleared;

    public void Show(string message)
    {
        if (!string.IsNullOrWhiteSpace(message)) ToastRequested?.Invoke(message);
    }

    public void ShowSticky(string message) => StickyToastRequested?.Invoke(message);

    public void ClearSticky() => StickyToastCleared?.Invoke();
}
