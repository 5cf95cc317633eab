/*
 * Window that binds to a PosImportMapViewModel and awaits its LoadAsync once the window has
 * loaded.
 */
using dalsaNo.ViewModels;
using System.Windows;

namespace dalsaNo.Views.Dialogs;

public partial class PosImportMapDialog : Window
{
    public PosImportMapDialog(PosImportMapViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
