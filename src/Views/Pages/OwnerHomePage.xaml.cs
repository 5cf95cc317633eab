/*
 * Code-behind for a page that only loads its XAML content.
 */
using System.Windows.Controls;

namespace dalsaNo.Views.Pages;

public partial class OwnerHomePage : UserControl
{
    public OwnerHomePage() => InitializeComponent();
}
