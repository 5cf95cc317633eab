using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using dalsaNo.ViewModels;

namespace dalsaNo.Views;

public partial class CustomerDisplayWindow : Window
{
    public CustomerDisplayWindow(CustomerDisplayViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The cart list jumps back to the top whenever the Lines collection is replaced. This is
        // queued on the dispatcher so it runs after the list has re-rendered.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CustomerDisplayViewModel.Lines))
                Dispatcher.BeginInvoke(() => CartListScroller.ScrollToHome());
        };
        // Swallow Alt combinations, F4 and Escape so the customer cannot close the display.
        PreviewKeyDown += (_, e) =>
        {
            // Key.System covers any key pressed while Alt is held, so Alt+F4 is blocked here as
            // well as by OnClosing.
            if (e.Key is Key.System or Key.F4 or Key.Escape)
                e.Handled = true;
        };
    }

    /// <summary>True only from program code (sale reset / hide).</summary>
    public bool AllowClose { get; set; }

    public event EventHandler? CloseRequested;

    /// <summary>Preview window keeps a Close control; real second-monitor kiosk stays chrome-free.</summary>
    public void SetPreviewChrome(bool showClose)
    {
        ClosePreviewButton.Visibility = showClose ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnClosePreviewClick(object sender, RoutedEventArgs e)
    {
        // The window does not close itself here; the owner decides and sets AllowClose before
        // closing.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// This is the last guard, since closing from the taskbar or the system menu skips
    /// PreviewKeyDown.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true; // block Alt+F4 and Escape until a sale reset closes us
            return;
        }

        base.OnClosing(e);
    }
}
