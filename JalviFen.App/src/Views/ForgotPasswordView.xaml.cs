/*
 * Code-behind that only loads the forgot-password layout defined in XAML.
 */
using System.Windows.Controls;

namespace JalviFen.App.Views;

public partial class ForgotPasswordView : UserControl
{
    public ForgotPasswordView()
    {
        InitializeComponent();
    }
}
