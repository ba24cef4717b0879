namespace Norrivex.Windows;

/// <summary>
/// What the .NET Windows Forms build generates for a default project, for .NET Framework.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal enum HighDpiMode
{
    PerMonitorV2
}

internal static class ApplicationExtensions
{
    extension(Application)
    {
        // .NET Framework and Mono have no run-time DPI switch, so the mode is never set, and
        // false reports that as .NET does when it cannot set it.
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
