using CommunityToolkit.Mvvm.ComponentModel;

namespace JalviFen.App.ViewModels
{
    public sealed partial class WebsiteViewModel : ObservableObject
    {
        public WebsiteViewModel(string url = "", System.Action? onClose = null)
        {
            _url = url;
            OnClose = onClose;
        }

        // Back to where the user opened the website from - in the app, not the browser.
        public System.Action? OnClose { get; }

        /// <summary>
        /// Settable after construction; this view model never invokes it itself.
        /// </summary>
        public System.Action? OnAppLogout { get; set; }

        [ObservableProperty]
        private string _url;
    }
}
