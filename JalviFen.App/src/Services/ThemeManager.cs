/*
 * Chooses the light or dark palette and writes it into the application resources as frozen
 * brushes. The palette comes from the stored choice or, in System mode, from the Windows app
 * theme. Initialize restores the stored mode and SetMode saves a new one, and both end in Apply.
 * Apply replaces every key of one palette, so both palettes must hold the same keys, or a brush
 * set by one would stay behind after a switch. StyleWindow ties a window's background and text to
 * those keys.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace JalviFen.App.Services;

/// <summary>
/// Puts the light or dark palette into the application's resources; the views take their colours
/// from it through DynamicResource, so a change shows at once.
/// </summary>
public sealed class ThemeManager
{
    private const string PreferenceKey = "theme";
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static readonly Dictionary<string, Color> Light = new()
    {
        ["BackgroundBrush"] = Color.FromRgb(0xF4, 0xF6, 0xF8),
        ["SurfaceBrush"] = Colors.White,
        ["TextBrush"] = Color.FromRgb(0x1B, 0x1F, 0x24),
        ["MutedTextBrush"] = Color.FromRgb(0x5E, 0x67, 0x72),
        ["AccentBrush"] = Color.FromRgb(0x3F, 0xC7, 0xBC),
        ["LineBrush"] = Color.FromRgb(0xD5, 0xDA, 0xE0),
        ["MapDotBrush"] = Color.FromRgb(0xC3, 0xCA, 0xD2),
    };

    private static readonly Dictionary<string, Color> Dark = new()
    {
        ["BackgroundBrush"] = Color.FromRgb(0x12, 0x16, 0x1C),
        ["SurfaceBrush"] = Color.FromRgb(0x1E, 0x24, 0x2C),
        ["TextBrush"] = Color.FromRgb(0xEE, 0xF1, 0xF4),
        ["MutedTextBrush"] = Color.FromRgb(0x9A, 0xA4, 0xAF),
        ["AccentBrush"] = Color.FromRgb(0x3F, 0xC7, 0xBC),
        ["LineBrush"] = Color.FromRgb(0x33, 0x3B, 0x45),
        ["MapDotBrush"] = Color.FromRgb(0x3A, 0x43, 0x4E),
    };

    public ThemeMode Mode { get; private set; }

    public void Initialize()
    {
        // Enum.TryParse fails on a missing (null) or unrecognised stored value, and that case
        // falls back to System.
        Mode = Enum.TryParse<ThemeMode>(AppPreferences.GetString(PreferenceKey), out var stored) ? stored : ThemeMode.System;
        Apply();
    }

    public void SetMode(ThemeMode mode)
    {
        Mode = mode;
        AppPreferences.SetString(PreferenceKey, mode.ToString());
        Apply();
    }

    public void StyleWindow(Window window)
    {
        // A resource reference follows the key, so the window repaints when Apply later puts a new
        // brush under it.
        window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
        window.SetResourceReference(Control.ForegroundProperty, "TextBrush");
    }

    private void Apply()
    {
        // Dark applies when Dark is chosen, or when System is chosen and Windows reports that apps
        // don't use the light theme.
        var dark = Mode == ThemeMode.Dark || (Mode == ThemeMode.System && !WindowsAppsUseLightTheme());
        var resources = Application.Current.Resources;
        foreach (var (key, color) in dark ? Dark : Light)
        {
            var brush = new SolidColorBrush(color);
            // A frozen brush can't change, so WPF can share it without watching it; a new brush
            // per key is what makes DynamicResource users repaint.
            brush.Freeze();
            resources[key] = brush;
        }
    }

    // Windows stores 0 for dark apps; light is its default when the value is missing.
    private static bool WindowsAppsUseLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // A missing key, a missing value or a value that isn't an int all count as light; only
            // an int 0 means dark.
            return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "ThemeManager: couldn't read the Windows theme");
            // Light is assumed when the registry can't be read, after the failure is logged.
            return true;
        }
    }
}
