/*
 * Backs the settings screen, exposing theme, kill switch, local network, auto-connect and
 * start-with-Windows as bindable properties. Getters read live from ThemeManager,
 * KillSwitchPreference and AppPreferences rather than caching, so each reflects the stored value.
 * Setters write through and raise their own change notifications, including those of derived
 * texts. The dashboard's IsConnected drives the two "next time you connect" notices.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalviFen.App.Services;

namespace JalviFen.App.ViewModels
{
    public sealed class SettingsViewModel : ObservableObject
    {
        private readonly ThemeManager _theme;

        public SettingsViewModel(ThemeManager theme, DashboardViewModel connect)
        {
            _theme = theme;
            Connect = connect;
            // Both notices show only while connected, so they follow the connection up and down.
            Connect.PropertyChanged += (_, args) =>
            {
                // Only IsConnected changes matter here; other dashboard notifications are ignored.
                if (args.PropertyName == nameof(DashboardViewModel.IsConnected))
                {
                    OnPropertyChanged(nameof(KillSwitchNotice));
                    OnPropertyChanged(nameof(LocalNetworkNotice));
                }
            };
        }

        public DashboardViewModel Connect { get; }

        /// <summary>
        /// These three booleans act as one radio group over a single ThemeMode, so exactly one of
        /// them reads true at any time.
        /// </summary>
        public bool IsSystemTheme
        {
            get => _theme.Mode == ThemeMode.System;
            // A radio group also sets false on the button being unchecked; SetTheme ignores false,
            // so only the newly checked mode is applied.
            set => SetTheme(value, ThemeMode.System);
        }

        public bool IsLightTheme
        {
            get => _theme.Mode == ThemeMode.Light;
            set => SetTheme(value, ThemeMode.Light);
        }

        public bool IsDarkTheme
        {
            get => _theme.Mode == ThemeMode.Dark;
            set => SetTheme(value, ThemeMode.Dark);
        }

        public bool IsKillSwitchOn
        {
            get => KillSwitchPreference.Enabled;
            set
            {
                // Skipping an unchanged value avoids a needless write and three notifications when
                // the binding pushes back the current value.
                if (value == KillSwitchPreference.Enabled)
                {
                    return;
                }

                KillSwitchPreference.Enabled = value;
                OnPropertyChanged(nameof(IsKillSwitchOn));
                // KillSwitchDescription and KillSwitchNotice are computed from IsKillSwitchOn, so
                // they need their own notifications to refresh.
                OnPropertyChanged(nameof(KillSwitchDescription));
                OnPropertyChanged(nameof(KillSwitchNotice));
            }
        }

        public string KillSwitchDescription => IsKillSwitchOn
            ? "Internet traffic is blocked if the VPN connection drops unexpectedly, so nothing leaks. When you disconnect yourself, the internet works normally."
            : "Off: if the VPN connection drops, your internet keeps working but is no longer protected. We recommend keeping this on.";

        /// <summary>
        /// Only while connected; the new setting is not applied to a live connection.
        /// </summary>
        public string? KillSwitchNotice => Connect.IsConnected ? "Applies the next time you connect." : null;

        public bool AllowLocalNetwork
        {
            // Reads false until the user has saved a choice.
            get => AppPreferences.GetBool(AppPreferences.AllowLocalNetwork, false);
            set
            {
                // Unlike the kill switch, there is no equality check, so every set rewrites the
                // preferences file.
                AppPreferences.SetBool(AppPreferences.AllowLocalNetwork, value);
                OnPropertyChanged(nameof(AllowLocalNetwork));
                OnPropertyChanged(nameof(LocalNetworkNotice));
            }
        }

        public string? LocalNetworkNotice => Connect.IsConnected ? "Applies the next time you connect." : null;

        public bool AutoConnectOnStart
        {
            get => AppPreferences.GetBool(AppPreferences.AutoConnectOnStart, false);
            set
            {
                AppPreferences.SetBool(AppPreferences.AutoConnectOnStart, value);
                OnPropertyChanged(nameof(AutoConnectOnStart));
            }
        }

        // Start with Windows - registers/unregisters the app to launch when Windows starts.
        public bool StartWithWindows
        {
            get => AppPreferences.GetBool(AppPreferences.StartWithWindows, false);
            set
            {
                AppPreferences.SetBool(AppPreferences.StartWithWindows, value);
                // The preference is saved before the Run entry changes. If the registry write
                // fails, StartupRegistration only logs it, and the checkbox still shows the saved
                // value.
                StartupRegistration.Apply(value);
                OnPropertyChanged(nameof(StartWithWindows));
            }
        }

        private void SetTheme(bool selected, ThemeMode mode)
        {
            // Without this guard, the unchecked button's false would run and could override the
            // mode just chosen.
            if (!selected)
            {
                return;
            }

            _theme.SetMode(mode);
            // All three are raised because selecting one mode changes what the other two report.
            OnPropertyChanged(nameof(IsSystemTheme));
            OnPropertyChanged(nameof(IsLightTheme));
            OnPropertyChanged(nameof(IsDarkTheme));
        }
    }
}
