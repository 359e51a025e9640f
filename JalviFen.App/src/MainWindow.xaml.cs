/*
 * Main window that binds to the injected shell view model and has the theme manager style it.
 */
using System.Windows;
using JalviFen.App.Services;
using JalviFen.App.ViewModels;

namespace JalviFen.App;

public partial class MainWindow : Window
{
    public MainWindow(ShellViewModel viewModel, ThemeManager theme)
    {
        InitializeComponent();
        DataContext = viewModel;
        theme.StyleWindow(this);
    }
}
