using Microsoft.Web.WebView2.Core;
using static Norrivex.Windows.Tests.Shell;

namespace Norrivex.Windows.Tests;

public class MainFormTests
{
    private const string HomeUrl = "https://attendance-portal.example/";
    private const string Reports = "https://attendance-portal.example/reports";
    private const string SiteOpen = "حضورینو باز است · اطلاعات همیشه از نسخهٔ آنلاین سایت خوانده می‌شود.";
    private const string Encrypted = "اتصال رمزگذاری‌شده به attendance-portal.example";
    private const string Blocked = "برای امنیت، این نشانی مسدود شد.";
    private const string DownloadBlocked = "دریافت فایل از نشانی خارج از حضورینو مسدود شد.";
    private const string ConnectionFailed = "اتصال کامل نشد؛ اینترنت را بررسی کنید و «بازآوری» را بزنید.";
    private const string ProcessStopped = "بخشی از مرورگر متوقف شد؛ با «بازآوری» دوباره تلاش کنید.";
    private const string RuntimeNeeded = "برای اجرای برنامه، مؤلفهٔ رسمی Microsoft Edge WebView2 لازم است.";
    private const string RuntimeLink = "صفحهٔ رسمی دریافت Microsoft Edge WebView2";

    [Fact]
    public void StartOpensTheSiteInALockedDownBrowser()
    {
        using var shell = new Shell();
        var settings = shell.Core.Settings;

        Assert.True(Directory.Exists(Path.Combine(shell.DataHome, "Norrivex", "WebView2")));
        Assert.Equal(
            (false, false, false, false, false, false, true),
            (settings.AreDevToolsEnabled, settings.AreDefaultContextMenusEnabled, settings.AreBrowserAcceleratorKeysEnabled,
             settings.IsStatusBarEnabled, settings.IsPasswordAutosaveEnabled, settings.IsGeneralAutofillEnabled, settings.IsZoomControlEnabled));
        Assert.Equal(HomeUrl, shell.Core.Source);
        Assert.Equal(SiteOpen, shell.Status);
    }

    [Fact]
    public void MissingRuntimeShowsTheHelpInTheBrowsersPlace()
    {
        var dataHome = NewFolder();
        File.WriteAllText(Path.Combine(dataHome, "Norrivex"), "");
        using var shell = new Shell(dataHome, shown: false);
        var browser = shell.WebView;
        shell.Show();
        var help = shell.Table.GetControlFromPosition(0, 1);

        Assert.False(browser.Visible);
        Assert.Equal(RuntimeNeeded, shell.Status);
        Assert.Equal(RuntimeLink, help.Controls.OfType<LinkLabel>().Single().Text);
    }
}
