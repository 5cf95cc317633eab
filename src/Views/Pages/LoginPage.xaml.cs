/*
 * Code-behind for a login page that calls Leave on its LoginViewModel data context when unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using dalsaNo.ViewModels;

namespace dalsaNo.Views.Pages;

public partial class LoginPage : UserControl
{
    public LoginPage() => InitializeComponent();

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        (DataContext as LoginViewModel)?.Leave();
    }
}
