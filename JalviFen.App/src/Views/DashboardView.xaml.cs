/*
 * Code-behind that only loads the dashboard layout defined in XAML.
 */
using System.Windows.Controls;

namespace JalviFen.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
