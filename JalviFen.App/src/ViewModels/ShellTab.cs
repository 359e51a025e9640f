namespace JalviFen.App.ViewModels;

/// <summary>
/// The bottom-bar destinations.
/// </summary>
public enum ShellTab
{
    Connect,
    SpeedTest,
    AddOns,
    Help,
    Account
}
