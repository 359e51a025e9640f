/*
 * Drives a password-reset screen through its Email, Code and Done steps by calling the backend
 * client. RequestCodeAsync sends the email and moves to Code, and ConfirmAsync checks that the two
 * password fields match before sending the trimmed code and new password and moving to Done. Both
 * share IsBusy and ErrorMessage, and show the server's message or fixed text when an ApiException
 * is thrown.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalviFen.Core.Contracts;
using JalviFen.Core.Http;

namespace JalviFen.App.ViewModels;

/// <summary>Two-step reset: request a code by email, then confirm with the code and a new password.</summary>
public sealed partial class ForgotPasswordViewModel : ObservableObject
{
    private readonly IBackendApiClient _api;

    public ForgotPasswordViewModel(IBackendApiClient api, Action onBackToLogin)
    {
        _api = api;
        OnBackToLogin = onBackToLogin;
    }

    private Action OnBackToLogin { get; }

    /// <summary>Which step is shown: <c>"Email"</c>, <c>"Code"</c>, or <c>"Done"</c>.</summary>
    [ObservableProperty] private string _step = "Email";

    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _newPassword = string.Empty;
    [ObservableProperty] private string _confirmNewPassword = string.Empty;

    [ObservableProperty] private string? _infoMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    [RelayCommand]
    private async Task RequestCodeAsync()
    {
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the properties set after
            // the await raise their change notifications there.
            await _api.RequestPasswordResetAsync(Email).ConfigureAwait(true);
            InfoMessage = "If that email has an account, a reset code is on its way. Enter it below along with your new password.";
            Step = "Code";
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here; other exceptions propagate, but finally still
            // clears IsBusy.
            ErrorMessage = ex.Error.Message ?? "Could not send the reset code.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        ErrorMessage = null;

        // A mismatch returns before IsBusy is set, so no request is sent.
        if (NewPassword != ConfirmNewPassword)
        {
            ErrorMessage = "Passwords do not match.";
            return;
        }

        IsBusy = true;
        try
        {
            await _api.ConfirmPasswordResetAsync(Code.Trim(), NewPassword).ConfigureAwait(true);
            // Both password fields are cleared only after the server accepts the reset.
            NewPassword = string.Empty;
            ConfirmNewPassword = string.Empty;
            Step = "Done";
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Error.Message ?? "Could not reset your password. The code may be wrong or expired.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BackToLogin() => OnBackToLogin();
}
