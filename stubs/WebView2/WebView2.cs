// A stand-in for the Microsoft Edge WebView2 control and runtime, which exist only on Windows.
// It renders and loads nothing: it keeps the address and history, raises the runtime's events
// in their order, and paints the current address. The members marked "stand-in" play what a page
// or the browser process would start.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string? UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public CoreWebView2CreationProperties? CreationProperties { get; set; }

        // Null until started; left unannotated, as in the real package.
#nullable disable
        public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore

        /// <summary>
        /// Unlike the real control, which starts the browser process asynchronously with the user
        /// data folder from CreationProperties and throws when the runtime is missing, this stub
        /// ignores CreationProperties, never throws and has a core ready before the returned task
        /// is awaited.
        /// </summary>
        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.NavigationCompleted += (_, _) => Invalidate();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The real control shows the page here, while this stub only writes the current address in
        /// gray and repaints after each completed load.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source, Font, ClientRectangle, Color.Gray);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { Microphone, Camera, Geolocation, Notifications }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly List<Regex> _filters = new List<Regex>();
        private readonly List<string> _history = new List<string>();
        private int _index = -1;

        internal CoreWebView2()
        {
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public string Source => _index < 0 ? "about:blank" : _history[_index];

        public bool CanGoBack => _index > 0;

        public bool CanGoForward => _index < _history.Count - 1;

        /// <summary>Stand-in: while set, every load completes without success.</summary>
        public bool IsOffline { get; set; }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
            _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));

        /// <summary>
        /// The real control raises the navigation events later, on the UI message loop. This stub
        /// raises NavigationStarting and then NavigationCompleted before Navigate returns.
        /// </summary>
        public void Navigate(string uri) => Load(uri, null);

        public void Reload() => Load(Source, _index);

        public void GoBack()
        {
            if (CanGoBack)
            {
                Load(_history[_index - 1], _index - 1);
            }
        }

        public void GoForward()
        {
            if (CanGoForward)
            {
                Load(_history[_index + 1], _index + 1);
            }
        }

        /// <summary>Stand-in: the page asks for a new window.</summary>
        public CoreWebView2NewWindowRequestedEventArgs RequestNewWindow(string uri) =>
            Raise(NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });

        /// <summary>Stand-in: the page asks for a permission.</summary>
        public CoreWebView2PermissionRequestedEventArgs RequestPermission(CoreWebView2PermissionKind kind) =>
            Raise(PermissionRequested, new CoreWebView2PermissionRequestedEventArgs { PermissionKind = kind });

        /// <summary>Stand-in: the page starts a download.</summary>
        public CoreWebView2DownloadStartingEventArgs StartDownload(string uri) =>
            Raise(DownloadStarting, new CoreWebView2DownloadStartingEventArgs { DownloadOperation = { Uri = uri } });

        /// <summary>Stand-in: the page sends a request; it passes the handlers when a filter matches.</summary>
        public CoreWebView2WebResourceRequest SendRequest(string uri)
        {
            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = { Uri = uri } };
            if (_filters.Exists(filter => filter.IsMatch(uri)))
            {
                Raise(WebResourceRequested, args);
            }
            return args.Request;
        }

        /// <summary>Stand-in: a browser process fails.</summary>
        public void FailProcess() => Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs());

        // A null index is a new address, which takes the place of any forward history.
        private void Load(string uri, int? index)
        {
            if (Raise(NavigationStarting, new CoreWebView2NavigationStartingEventArgs { Uri = uri }).Cancel)
            {
                return;
            }
            SendRequest(uri);
            if (index is null)
            {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add(uri);
            }
            _index = index ?? _index + 1;
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = !IsOffline });
        }

        private T Raise<T>(EventHandler<T>? handler, T args)
        {
            handler?.Invoke(this, args);
            return args;
        }
    }

    public class CoreWebView2NavigationStartingEventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
        public bool SavesInProfile { get; set; } = true;
    }

    public class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; } = "";
    }

    public class CoreWebView2DownloadStartingEventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; } = new CoreWebView2DownloadOperation();
        public bool Cancel { get; set; }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetHeader(string name, string value) => _headers[name] = value;

        /// <summary>The header's value, or null where the request has none.</summary>
        public string? GetHeader(string name) => _headers.TryGetValue(name, out var value) ? value : null;
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; } = "";
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2WebResourceRequestedEventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new CoreWebView2WebResourceRequest();
    }

    public class CoreWebView2ProcessFailedEventArgs
    {
    }
}
