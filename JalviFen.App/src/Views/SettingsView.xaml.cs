/*
 * Code-behind that only loads the settings layout defined in XAML.
 */
using System.Windows.Controls;

namespace JalviFen.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
