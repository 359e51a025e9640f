using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using JalviFen.App.ViewModels;

namespace JalviFen.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    // A PasswordBox can't be bound, so its text is copied to the view model here.
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel login)
        {
            login.Password = PasswordInput.Password;
        }
    }

    // Hiding the password again hands what was typed in the plain box back to the PasswordBox.
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is LoginViewModel login)
        {
            login.PropertyChanged += OnLoginPropertyChanged;
        }
    }

    private void OnLoginPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is LoginViewModel { IsPasswordVisible: false } login
            && e.PropertyName == nameof(LoginViewModel.IsPasswordVisible)
            && PasswordInput.Password != login.Password)
        {
            PasswordInput.Password = login.Password;
        }
    }
}
