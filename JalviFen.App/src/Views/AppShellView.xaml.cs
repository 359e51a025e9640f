/*
 * User control defined by its XAML; the constructor only loads that markup.
 */
using System.Windows.Controls;

namespace JalviFen.App.Views;

public partial class AppShellView : UserControl
{
    public AppShellView()
    {
        InitializeComponent();
    }
}
