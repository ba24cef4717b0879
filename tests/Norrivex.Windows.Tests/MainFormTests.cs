using Microsoft.Web.WebView2.Core;
using static Norrivex.Windows.Tests.Shell;

namespace Norrivex.Windows.Tests;

public class MainFormTests
{
    /// <summary>
    /// Source is compared as an exact string, so the form must navigate to this text character for
    /// character.
    /// </summary>
    private const string HomeUrl = "https://attendance-portal.example/";
    private const string Reports = "https://attendance-portal.example/reports";
    /// <summary>
    /// Status messages are compared whole, so any change to the form's wording must be copied here.
    /// </summary>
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
        // The tuple follows the order of the settings named below. Zoom is the only one the form
        // leaves on.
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
        // A file takes the name that the app folder needs, so no folder can be created beneath it.
        // The test expects the form to treat this as a missing runtime.
        File.WriteAllText(Path.Combine(dataHome, "Norrivex"), "");
        using var shell = new Shell(dataHome, shown: false);
        var browser = shell.WebView;
        shell.Show();
        // The browser is captured before Show, and after Show the table cell at column 0, row 1
        // must hold the help. Single fails unless that help has exactly one LinkLabel.
        var help = shell.Table.GetControlFromPosition(0, 1);

        Assert.False(browser.Visible);
        Assert.Equal(RuntimeNeeded, shell.Status);
        Assert.Equal(RuntimeLink, help.Controls.OfType<LinkLabel>().Single().Text);
    }

    [Fact]
    public void ReloadAndF5ReloadOnlyOnceTheRuntimeIsReady()
    {
        using (var created = new Shell(shown: false))
        {
            // Press must report F5 as handled even when no core exists. The clicks below must not
            // throw, and Core stays null.
            Assert.True(Press(created.Form, Keys.F5));
            Raise(created.Reload, "OnClick", EventArgs.Empty);
            Raise(created.Home, "OnClick", EventArgs.Empty);
            Assert.Null(created.Core);
        }

        using var shell = new Shell();
        var starts = new List<string>();
        shell.Core.NavigationStarting += (_, args) => starts.Add(args.Uri);
        shell.Reload.PerformClick();
        Assert.True(Press(shell.Form, Keys.F5));
        // The button and F5 each start exactly one load of the current address. The stub's Reload
        // reloads Source.
        Assert.Equal([HomeUrl, HomeUrl], starts);
    }

    [Fact]
    public void HomeGoesBackToTheSiteHome()
    {
        using var shell = new Shell();
        shell.Core.Navigate(Reports);
        shell.Home.PerformClick();
        Assert.Equal(HomeUrl, shell.Core.Source);
    }

    [Fact]
    public void AltArrowsWalkTheHistoryWhereItAllows()
    {
        using var shell = new Shell();
        shell.Core.Navigate(Reports);

        // History is home then reports, at index 1, so Alt+Right cannot move and returns false.
        // Alt+Left moves to index 0, where a further Left returns false.
        Assert.False(Press(shell.Form, Keys.Alt | Keys.Right));
        Assert.True(Press(shell.Form, Keys.Alt | Keys.Left));
        Assert.Equal(HomeUrl, shell.Core.Source);
        Assert.False(Press(shell.Form, Keys.Alt | Keys.Left));
        Assert.True(Press(shell.Form, Keys.Alt | Keys.Right));
        Assert.Equal(Reports, shell.Core.Source);
    }

    [Fact]
    public void OnlySiteAddressesLoad()
    {
        using var shell = new Shell();
        var starts = new List<(string Uri, bool Cancel, string Status)>();
        shell.Core.NavigationStarting += (_, args) => starts.Add((args.Uri, args.Cancel, shell.Status));

        // Mixed-case scheme and host with the explicit default port must pass, so matching cannot
        // be a plain string comparison.
        shell.Core.Navigate("HTTPS://Attendance-Portal.EXAMPLE:443/shifts");
        Assert.Equal(("HTTPS://Attendance-Portal.EXAMPLE:443/shifts", false, Encrypted), starts.Last());
        foreach (var address in new[] { "http://attendance-portal.example/", "mailto:hr@attendance-portal.example" })
        {
            shell.Core.Navigate(address);
            Assert.Equal((address, true, Blocked), starts.Last());
        }
        foreach (var address in new[] { "https://attendance-portal.example:8443/", "https://elsewhere.example/" })
        {
            shell.Core.Navigate(address);
            Assert.True(starts.Last().Cancel);
        }
        // The stub returns on Cancel before touching history, so Source stays at the last accepted
        // address.
        Assert.Equal("HTTPS://Attendance-Portal.EXAMPLE:443/shifts", shell.Core.Source);
    }

    [Fact]
    public void NewWindowsNeverOpen()
    {
        using var shell = new Shell();

        // A site address requested as a new window opens in the same view. Any other address is
        // also marked handled, with the blocked message and Source left unchanged.
        Assert.True(shell.Core.RequestNewWindow(Reports).Handled);
        Assert.Equal(Reports, shell.Core.Source);
        Assert.True(shell.Core.RequestNewWindow("http://elsewhere.example/").Handled);
        Assert.Equal(Blocked, shell.Status);
        Assert.Equal(Reports, shell.Core.Source);
    }

    [Fact]
    public void SitePermissionsAreAskedWithNoAsDefaultAndAYesLastsTheRun()
    {
        using var shell = new Shell();
        var captions = new List<string>();
        // AnswerBoxes answers the form's message boxes in the order given and records their
        // captions. Each kind therefore gets No and then Yes, and its third request is allowed
        // without a box: six answers, six captions.
        using var boxes = AnswerBoxes(captions, false, true, false, true, false, true);

        foreach (var kind in new[] { CoreWebView2PermissionKind.Geolocation, CoreWebView2PermissionKind.Notifications, CoreWebView2PermissionKind.Microphone })
        {
            var refused = shell.Core.RequestPermission(kind);
            Assert.Equal((CoreWebView2PermissionState.Deny, true, false), (refused.State, refused.Handled, refused.SavesInProfile));
            for (var i = 0; i < 2; i++)
            {
                var allowed = shell.Core.RequestPermission(kind);
                Assert.Equal((CoreWebView2PermissionState.Allow, true, false), (allowed.State, allowed.Handled, allowed.SavesInProfile));
            }
        }
        // Camera is never answered, so the request stays with the browser's default handling.
        Assert.False(shell.Core.RequestPermission(CoreWebView2PermissionKind.Camera).Handled);
        Assert.Equal(["دسترسی به موقعیت مکانی", "دسترسی به موقعیت مکانی", "اعلان‌های حضورینو", "اعلان‌های حضورینو", "دسترسی به میکروفون", "دسترسی به میکروفون"], captions);
    }

    [Fact]
    public void DownloadsComeOnlyFromTheSite()
    {
        using var shell = new Shell();

        Assert.False(shell.Core.StartDownload("https://attendance-portal.example/report.xlsx").Cancel);
        // A blob address whose inner origin is the site counts as the site.
        Assert.False(shell.Core.StartDownload("blob:https://attendance-portal.example/4f1c").Cancel);
        Assert.True(shell.Core.StartDownload("https://files.example/report.xlsx").Cancel);
        Assert.Equal(DownloadBlocked, shell.Status);
    }

    [Fact]
    public void OnlyRequestsToTheSiteCarryTheClientHeader()
    {
        using var shell = new Shell();

        // SendRequest raises handlers only where a registered filter matches. The form must
        // therefore add a filter covering the site and set the header there, while the other
        // host's request keeps no header and GetHeader gives null.
        Assert.Equal("windows-v1", shell.Core.SendRequest("https://attendance-portal.example/api/me").Headers.GetHeader("X-Presenceino-Client"));
        Assert.Null(shell.Core.SendRequest("https://cdn.example/app.js").Headers.GetHeader("X-Presenceino-Client"));
    }

    [Fact]
    public void StatusTellsTheLoadResultAndCrashes()
    {
        using var shell = new Shell();
        // While IsOffline is set, the reload completes with IsSuccess false. FailProcess then
        // raises ProcessFailed, whose message must replace the connection message.
        shell.Core.IsOffline = true;
        shell.Reload.PerformClick();
        Assert.Equal(ConnectionFailed, shell.Status);
        shell.Core.FailProcess();
        Assert.Equal(ProcessStopped, shell.Status);
    }
}
