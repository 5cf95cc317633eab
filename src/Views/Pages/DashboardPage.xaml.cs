/*
 * Code-behind that only loads this page's XAML layout.
 */
using System.Windows.Controls;

namespace dalsaNo.Views.Pages;

public partial class DashboardPage : UserControl
{
    public DashboardPage()
    {
        InitializeComponent();
    }
}
