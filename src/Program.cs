/*
 * Starts the app: sets per-monitor DPI awareness, initialises configuration, then runs MainForm
 * until it closes.
 */
namespace Norrivex.Windows;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
