using System;
using System.Drawing;
using WinForms = System.Windows.Forms;

namespace JalviFen.App.Services;

/// <summary>
/// Shows a Windows notification (a balloon from a tray icon) when something happens while the
/// app is not on screen. The tray icon is hidden again once the balloon has had time to show.
/// </summary>
internal static class TrayNotifier
{
    private static WinForms.NotifyIcon? _icon;
    private static System.Windows.Threading.DispatcherTimer? _hideTimer;

    /// <summary>
    /// Shows <paramref name="title"/> and <paramref name="text"/> verbatim in a warning balloon.
    /// </summary>
    public static void Show(string title, string text)
    {
        try
        {
            // Null outside a running WPF application; the balloon is then skipped without an
            // error.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                return; // not running under WPF — nothing to notify through
            }

            // BeginInvoke queues the work on the UI thread, so Show can be called from any thread
            // and returns before the balloon appears.
            dispatcher.BeginInvoke(() =>
            {
                // Created once on the UI thread and reused, so repeated notifications share one
                // tray entry.
                _icon ??= new WinForms.NotifyIcon
                {
                    // The app's own icon, not a generic one: it is what identifies the balloon
                    // as ours. The process's path, not the assembly's: that is the .dll, or empty
                    // in a single-file build.
                    Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
                    Text = "JalviFen",
                };
                _icon.Visible = true;
                // Warning, not Error: a drop is something to act on, not a crash.
                _icon.ShowBalloonTip(BalloonTimeoutMilliseconds, title, text, WinForms.ToolTipIcon.Warning);

                // Hide the icon again after the balloon has had its time: otherwise the app
                // keeps a permanent, useless tray entry.
                _hideTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(BalloonTimeoutMilliseconds / 1000.0 + 4) };
                // Unhooking before hooking keeps exactly one HideIcon handler on the shared timer
                // however many balloons are shown.
                _hideTimer.Tick -= HideIcon;
                _hideTimer.Tick += HideIcon;
                // Stopping before starting restarts the countdown, so a second balloon inside the
                // window gets its full time before the icon hides.
                _hideTimer.Stop();
                _hideTimer.Start();
            });
        }
        catch (Exception ex)
        {
            // This only catches failures from reaching the dispatcher; anything thrown inside the
            // queued work is raised on the UI thread instead.
            DiagnosticLog.Write(ex, "TrayNotifier: couldn't show the notification");
        }
    }

    private static void HideIcon(object? sender, EventArgs e)
    {
        _hideTimer?.Stop();
        if (_icon != null)
        {
            _icon.Visible = false;
        }
    }

    /// <summary>
    /// Milliseconds the balloon is asked to stay; the hide timer waits this plus four seconds, 6000
    /// giving 10 seconds.
    /// </summary>
    private const int BalloonTimeoutMilliseconds = 6000;
}
