/*
 * Hosts one web portal in a WebView2 control inside a right-to-left Windows Forms window, with a
 * header bar, a browser area and a status line. When the form is first shown, OnShown creates the
 * browser with a per-user data folder, calls ConfigureBrowser to attach settings and event
 * handlers, sets _runtimeReady and navigates to HomeUrl. If any of those steps throws,
 * ShowRuntimeHelp replaces the browser with a help panel. Navigation is limited to HTTPS on
 * AllowedHost at port 443, and other HTTPS links go to the system's default handler. Downloads,
 * permission prompts and browser failures are reported in the status label.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Norrivex.Windows;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Start page for the first navigation and for the Home button; IsTrustedDownloadUrl also puts
    /// blob: in front of it to recognise exports made by the page.
    /// </summary>
    private const string HomeUrl = "https://attendance-portal.example/";
    /// <summary>
    /// The only host the browser may stay on; it is compared ignoring case, both for trust checks
    /// and for adding the client header.
    /// </summary>
    private const string AllowedHost = "attendance-portal.example";
    /// <summary>
    /// Opened in the default browser from the help panel when the runtime cannot start.
    /// </summary>
    private const string WebViewRuntimeUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";
    private readonly WebView2 _webView;
    private readonly Label _statusLabel;
    /// <summary>
    /// Set only after EnsureCoreWebView2Async and ConfigureBrowser succeed, so buttons and
    /// shortcuts do nothing before startup ends or after it fails.
    /// </summary>
    private bool _runtimeReady;
    /// <summary>
    /// Permission kinds the user accepted during this run; later requests of the same kind are
    /// allowed without a prompt.
    /// </summary>
    private readonly HashSet<CoreWebView2PermissionKind> _approvedPermissions = [];

    public MainForm()
    {
        Text = "حضورینو | سامانهٔ نمونه";
        Name = "NorrivexDesktop";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(720, 480);
        Size = new Size(1280, 820);
        BackColor = Color.FromArgb(247, 245, 244);
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        // Lets OnKeyDown receive key events before the focused child control does.
        KeyPreview = true;
        // Reuses the icon embedded in the running executable.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = BackColor,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // Fixed 62-pixel header, the browser taking all remaining height, and a fixed 28-pixel
        // status row; the two fixed rows always take 90 pixels of the client height.
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        var header = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(141, 28, 36),
            Padding = new Padding(18, 7, 16, 7)
        };
        var title = new Label
        {
            Dock = DockStyle.Right,
            Width = 250,
            Text = "حضورینو\nسامانهٔ جامع نمونه",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleRight
        };
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            AutoSize = false,
            Width = 240,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 4, 0, 0)
        };

        // Its CoreWebView2 stays null until OnShown awaits EnsureCoreWebView2Async.
        _webView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.White
        };

        var reload = MakeButton("بازآوری", Color.White, Color.FromArgb(141, 28, 36));
        reload.Click += (_, _) =>
        {
            var core = _webView.CoreWebView2;
            // Both checks are needed, because the button can be clicked before initialisation
            // finishes or after it failed.
            if (_runtimeReady && core is not null)
            {
                core.Reload();
            }
        };
        var home = MakeButton("خانه", Color.White, Color.FromArgb(141, 28, 36));
        home.Click += (_, _) =>
        {
            var core = _webView.CoreWebView2;
            if (_runtimeReady && core is not null)
            {
                core.Navigate(HomeUrl);
            }
        };
        actions.Controls.Add(reload);
        actions.Controls.Add(home);
        header.Controls.Add(title);
        header.Controls.Add(actions);

        _statusLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "آمادهٔ اتصال امن به attendance-portal.example",
            ForeColor = Color.FromArgb(100, 93, 90),
            BackColor = Color.White,
            Font = new Font("Segoe UI", 8.5f),
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(12, 0, 12, 0)
        };

        shell.Controls.Add(header, 0, 0);
        shell.Controls.Add(_webView, 0, 1);
        shell.Controls.Add(_statusLabel, 0, 2);
        Controls.Add(shell);

        // Browser setup waits for Shown so the window is already visible while the runtime starts
        // asynchronously.
        Shown += OnShown;
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Builds a flat 94 by 34 pixel header button with an 8-pixel gap to its right; the callers
    /// pass white as the background and the header red as the text colour.
    /// </summary>
    private static Button MakeButton(string text, Color backColor, Color foreColor)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = false,
            Width = 94,
            Height = 34,
            Margin = new Padding(0, 0, 8, 0)
        };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = backColor;
        button.ForeColor = foreColor;
        button.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        return button;
    }

    /// <summary>
    /// This is an async void event handler, so it catches every exception itself and none reaches
    /// the message loop.
    /// </summary>
    private async void OnShown(object? sender, EventArgs e)
    {
        _statusLabel.Text = "در حال آماده‌سازی مرورگر امن…";
        try
        {
            // Cookies and site data go to a per-user folder under local application data, which is
            // created first if it does not exist.
            var dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Norrivex",
                "WebView2");
            Directory.CreateDirectory(dataFolder);
            // Creation properties must be set before EnsureCoreWebView2Async, which reads them
            // when it creates the environment.
            _webView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = dataFolder };
            await _webView.EnsureCoreWebView2Async();
            ConfigureBrowser(_webView.CoreWebView2);
            // The flag is raised only after configuration, so the first navigation already passes
            // through the NavigationStarting filter.
            _runtimeReady = true;
            _webView.CoreWebView2.Navigate(HomeUrl);
        }
        catch
        {
            // Any failure ends here, whether from a missing runtime or from folder creation, and
            // the browser is replaced by the help panel.
            ShowRuntimeHelp();
        }
    }

    /// <summary>
    /// Runs once, before any navigation, so the settings and filters apply from the first page on.
    /// </summary>
    private void ConfigureBrowser(CoreWebView2 core)
    {
        // The wildcard filter fires WebResourceRequested for every request of every resource type,
        // so the handler can pick which requests get the header.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) =>
        {
            // This header is visible to the site so it can distinguish the native app if needed.
            if (Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri) &&
                string.Equals(uri.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
            {
                args.Request.Headers.SetHeader("X-Presenceino-Client", "windows-v1");
            }
        };

        // Keep the app quiet and controlled; external pages cannot silently open inside the management shell.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        // Zoom stays available even though the browser accelerator keys are turned off.
        core.Settings.IsZoomControlEnabled = true;
        core.NavigationStarting += (_, args) =>
        {
            // A top-level navigation off the trusted site is cancelled. If it is HTTPS, it opens
            // in the default browser; otherwise it is only reported as blocked. For example, plain
            // http to the allowed host fails the scheme check and is blocked.
            if (!IsTrustedSiteUrl(args.Uri))
            {
                args.Cancel = true;
                if (TryOpenExternalHttps(args.Uri))
                {
                    _statusLabel.Text = "پیوند بیرونی در مرورگر پیش‌فرض باز شد.";
                }
                else
                {
                    _statusLabel.Text = "برای امنیت، این نشانی مسدود شد.";
                }
            }
            else
            {
                _statusLabel.Text = "اتصال رمزگذاری‌شده به attendance-portal.example";
            }
        };
        core.NewWindowRequested += (_, args) =>
        {
            // Marking the request handled means no popup window opens. A trusted URL loads in the
            // main view, and any other URL follows the same open-externally-or-block rule as
            // navigation.
            args.Handled = true;
            if (!IsTrustedSiteUrl(args.Uri) && TryOpenExternalHttps(args.Uri))
            {
                _statusLabel.Text = "پیوند بیرونی در مرورگر پیش‌فرض باز شد.";
            }
            else if (IsTrustedSiteUrl(args.Uri))
            {
                core.Navigate(args.Uri);
            }
            else
            {
                _statusLabel.Text = "برای امنیت، این نشانی مسدود شد.";
            }
        };
        core.PermissionRequested += OnPermissionRequested;
        core.DownloadStarting += (_, args) =>
        {
            // Only downloads from the trusted site or from blob URLs it created may start; every
            // other download is cancelled.
            if (!IsTrustedDownloadUrl(args.DownloadOperation.Uri))
            {
                args.Cancel = true;
                _statusLabel.Text = "دریافت فایل از نشانی خارج از حضورینو مسدود شد.";
            }
        };
        core.NavigationCompleted += (_, args) => _statusLabel.Text = args.IsSuccess
            ? "حضورینو باز است · اطلاعات همیشه از نسخهٔ آنلاین سایت خوانده می‌شود."
            : "اتصال کامل نشد؛ اینترنت را بررسی کنید و «بازآوری» را بزنید.";
        // This only updates the status text; recovery is left to the user pressing Reload.
        core.ProcessFailed += (_, _) => _statusLabel.Text = "بخشی از مرورگر متوقف شد؛ با «بازآوری» دوباره تلاش کنید.";
    }

    /// <summary>
    /// Kinds approved earlier in this run are allowed silently. Geolocation, notifications and
    /// microphone get a Yes/No dialog. Any other kind returns with args unchanged.
    /// </summary>
    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs args)
    {
        if (_approvedPermissions.Contains(args.PermissionKind))
        {
            args.State = CoreWebView2PermissionState.Allow;
            args.Handled = true;
            // SavesInProfile false keeps the answer out of the stored profile, so the in-memory
            // set is the only record and is empty at the next start.
            args.SavesInProfile = false;
            return;
        }

        var (title, message) = args.PermissionKind switch
        {
            CoreWebView2PermissionKind.Geolocation => (
                "دسترسی به موقعیت مکانی",
                "حضورینو برای ثبت مکان ورود و خروج، موقعیت این دستگاه را درخواست کرده است. فقط در صورت تمایل خودتان اجازه دهید."),
            CoreWebView2PermissionKind.Notifications => (
                "اعلان‌های حضورینو",
                "حضورینو می‌خواهد اعلان‌های سازمانی را روی این دستگاه نشان دهد."),
            CoreWebView2PermissionKind.Microphone => (
                "دسترسی به میکروفون",
                "این صفحه برای قابلیت تماس صوتی درخواست میکروفون کرده است."),
            _ => (string.Empty, string.Empty)
        };

        if (string.IsNullOrEmpty(title))
        {
            return;
        }

        // The default button is No, so pressing Enter denies the request.
        var decision = MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        args.State = decision == DialogResult.Yes ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        args.Handled = true;
        args.SavesInProfile = false;
        if (decision == DialogResult.Yes)
        {
            // Only approvals are remembered; after a denial, the next request of that kind prompts
            // again.
            _approvedPermissions.Add(args.PermissionKind);
        }
    }

    /// <summary>
    /// Accepts only absolute URLs with the https scheme, a host equal to AllowedHost ignoring case,
    /// and port 443; null or relative input fails TryCreate. For example, the allowed host on port
    /// 8443 fails the port check, and a subdomain fails the exact host match.
    /// </summary>
    private static bool IsTrustedSiteUrl(string? raw)
    {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
               uri.Host.Equals(AllowedHost, StringComparison.OrdinalIgnoreCase) &&
               uri.Port == 443;
    }

    private static bool IsTrustedDownloadUrl(string? raw)
    {
        // Browser-created blob exports from the site itself are allowed.
        if (raw?.StartsWith("blob:" + HomeUrl, StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        // Besides blob URLs that start with HomeUrl, including its trailing slash, a download must
        // pass the same rule as navigation.
        return IsTrustedSiteUrl(raw);
    }

    /// <summary>
    /// Hands an absolute HTTPS URL with a non-empty host to the shell, which opens it in the
    /// default browser. It returns false for any other input or when the launch throws, so callers
    /// can report the link as blocked.
    /// </summary>
    private static bool TryOpenExternalHttps(string? raw)
    {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        try
        {
            // UseShellExecute makes the shell open the URL through its registered handler instead
            // of treating it as an executable.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// F5 reloads and Alt+Left or Alt+Right move through history. F5 is marked handled even before
    /// the browser is ready, but the arrow keys are handled only when there is history in that
    /// direction.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.KeyCode == Keys.F5)
        {
            if (_runtimeReady)
            {
                _webView.CoreWebView2.Reload();
            }
            args.Handled = true;
        }
        else if (args.Alt && args.KeyCode == Keys.Left && _runtimeReady && _webView.CoreWebView2.CanGoBack)
        {
            _webView.CoreWebView2.GoBack();
            args.Handled = true;
        }
        else if (args.Alt && args.KeyCode == Keys.Right && _runtimeReady && _webView.CoreWebView2.CanGoForward)
        {
            _webView.CoreWebView2.GoForward();
            args.Handled = true;
        }
    }

    /// <summary>
    /// Replaces the browser cell with an explanation and a link to the runtime download page;
    /// _runtimeReady stays false, so buttons and shortcuts remain inactive.
    /// </summary>
    private void ShowRuntimeHelp()
    {
        _webView.Visible = false;
        _statusLabel.Text = "برای اجرای برنامه، مؤلفهٔ رسمی Microsoft Edge WebView2 لازم است.";
        var help = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var text = new Label
        {
            Dock = DockStyle.Top,
            Height = 115,
            Text = "برنامه نتوانست WebView2 را پیدا یا راه‌اندازی کند.\nاین مؤلفه را فقط از وب‌سایت رسمی مایکروسافت دریافت و نصب کنید؛ سپس حضورینو را دوباره باز کنید.",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11f),
            ForeColor = Color.FromArgb(60, 50, 48)
        };
        var link = new LinkLabel
        {
            Dock = DockStyle.Top,
            Height = 35,
            Text = "صفحهٔ رسمی دریافت Microsoft Edge WebView2",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            LinkColor = Color.FromArgb(141, 28, 36)
        };
        // The result is ignored; a failed launch leaves the panel as it is.
        link.LinkClicked += (_, _) => TryOpenExternalHttps(WebViewRuntimeUrl);
        // Both labels are docked Top, and the control added last is docked first, so the text
        // appears above the link.
        help.Controls.Add(link);
        help.Controls.Add(text);
        // This relies on the layout table being the form's first control, as added in the
        // constructor. The hidden browser leaves the table first, so the panel takes its cell.
        var shell = Controls[0] as TableLayoutPanel;
        shell?.Controls.Remove(_webView);
        shell?.Controls.Add(help, 0, 1);
    }
}
