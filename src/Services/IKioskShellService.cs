/*
 * Kiosk shell lock state for a WPF Window: attach, refresh, enable.
 */
using System.Windows;

namespace dalsaNo.Services;

public interface IKioskShellService
{
    bool IsLocked { get; }

    void Attach(Window window);

    Task RefreshAsync();

    void ApplyEnabled(bool enabled);
}
