/*
 * Sets up the window with its view model, touch input and services, and hands itself to the kiosk
 * shell once loaded. Closing is only hooked after load, and a close goes ahead only when the
 * catalog work session confirms leaving. The barcode camera is then stopped, and any exception
 * from that is discarded so the close still completes.
 */
using System.ComponentModel;
using System.Windows;
using dalsaNo.Helpers;
using dalsaNo.Services;
using dalsaNo.Services.Interfaces;
using dalsaNo.ViewModels;

namespace dalsaNo;

public partial class MainWindow : Window
{
    private readonly IKioskShellService _kioskShell;
    private readonly CatalogWorkSession _catalogWork;
    private readonly IBarcodeCameraService _camera;

    public MainWindow(MainViewModel viewModel, IKioskShellService kioskShell, CatalogWorkSession catalogWork,
        IBarcodeCameraService camera)
    {
        _kioskShell = kioskShell;
        _catalogWork = catalogWork;
        _camera = camera;

        InitializeComponent();
        TouchInput.Install(this);
        DataContext = viewModel;

        Loaded += (_, _) =>
        {
            _kioskShell.Attach(this);
            Closing += OnAppClosing;
        };
    }

    private void OnAppClosing(object? sender, CancelEventArgs e)
    {
        // A close already cancelled by another handler is left as is, and ConfirmLeave is not
        // asked.
        if (e.Cancel) return;
        if (!_catalogWork.ConfirmLeave())
        {
            e.Cancel = true;
            return;
        }

        try
        {
            _camera.Stop();
        }
        catch
        {
        }
    }

    private void OnUserActivity(object? sender, EventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.RecordKioskActivity();
    }
}
