namespace JalviFen.App.Services;

/// <summary>
/// How the person wants the looks of the app to be decided.
/// </summary>
public enum ThemeMode
{
    System,
    Light,
    Dark
}
