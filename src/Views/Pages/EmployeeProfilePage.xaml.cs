/*
 * Code-behind that only loads this page's XAML layout.
 */
using System.Windows.Controls;

namespace dalsaNo.Views.Pages;

public partial class EmployeeProfilePage : UserControl
{
    public EmployeeProfilePage()
    {
        InitializeComponent();
    }
}
