using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using JalviFen.App.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace JalviFen.App.Views;

/// <summary>
/// Shows the WebsiteViewModel's Url. The page can post "logout" (the Account page does when you
/// log out there), which logs the app out too.
/// </summary>
public partial class WebsiteView : UserControl
{
    public WebsiteView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Browser.WebMessageReceived += OnWebMessageReceived;
    }

    private WebsiteViewModel? Page => DataContext as WebsiteViewModel;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is WebsiteViewModel old)
        {
            old.PropertyChanged -= OnPagePropertyChanged;
        }
        if (e.NewValue is WebsiteViewModel page)
        {
            page.PropertyChanged += OnPagePropertyChanged;
            BackButton.Visibility = page.OnClose is null ? Visibility.Collapsed : Visibility.Visible;
            Navigate(page.Url);
        }
    }

    private void OnPagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WebsiteViewModel.Url) && Page is { } page)
        {
            Navigate(page.Url);
        }
    }

    // An empty Url means the page is not loaded yet; the browser keeps what it shows.
    private void Navigate(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var address))
        {
            Browser.Source = address;
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Page?.OnClose?.Invoke();

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? message;
        try
        {
            message = e.TryGetWebMessageAsString();
        }
        catch (ArgumentException)
        {
            // A JSON object rather than a string: not a message this app knows.
            return;
        }
        if (message == "logout")
        {
            Page?.OnAppLogout?.Invoke();
        }
    }
}
