/*
 * Code-behind that only loads the locations layout defined in XAML.
 */
using System.Windows.Controls;

namespace JalviFen.App.Views;

public partial class LocationsView : UserControl
{
    public LocationsView()
    {
        InitializeComponent();
    }
}
