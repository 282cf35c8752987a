/*
 * Hosts a local web application in a borderless, normally maximized WinForms window that embeds a
 * WebView2 browser. A loading panel stays on screen until the browser is ready, then the page is
 * opened with a token read from disk. The page drives minimize, maximize, close and dragging
 * through web messages. WndProc turns a thin rim of the window into resize edges, since there is
 * no system frame. Links that leave the application's own origin go to the system's default
 * handler instead of the embedded view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class DesktopWindow : Form
{
    /// <summary>
    /// Serves both as the padding width kept clear of the web view and as the width of the band
    /// WndProc reports as resize edges; the two must stay equal.
    /// </summary>
    private const int ResizeBorderWidth = 8;
    /// <summary>
    /// Windows message ids; the second is sent by hand to start a native window drag.
    /// </summary>
    private const int WmNcHitTest = 0x0084;
    private const int WmNcLeftButtonDown = 0x00A1;
    /// <summary>
    /// Hit-test result codes returned from WM_NCHITTEST to tell Windows which part of the frame
    /// lies under the cursor.
    /// </summary>
    private const int HtClient = 1;
    private const int HtCaption = 2;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;

    /// <summary>
    /// The base address for the first navigation, and the origin that decides which URIs stay
    /// inside the window.
    /// </summary>
    private readonly string endpoint;
    private readonly WebView2 webView;
    private readonly Panel loadingPanel;
    private readonly Label loadingLabel;

    internal DesktopWindow(string endpoint)
    {
        // Null or empty falls back to the loopback address, so later Uri parsing of endpoint
        // always has a value.
        if (string.IsNullOrEmpty(endpoint))
        {
            endpoint = "http://127.0.0.1:2022/";
        }

        this.endpoint = endpoint;
        Text = "校园广播";
        StartPosition = FormStartPosition.CenterScreen;
        // The web view's own window takes the hit tests of all it covers, so a normal window keeps
        // a rim of ResizeBorderWidth uncovered, where WndProc turns hit tests into resize edges.
        Resize += delegate
        {
            Padding = WindowState == FormWindowState.Normal ? new Padding(ResizeBorderWidth) : Padding.Empty;
        };
        // Must run before Size is set, because the starting size is clamped up to this minimum;
        // e.g. with a 1920x1040 working area the minimum is 1024x700, so the size becomes
        // 1440x900.
        MinimumSize = ComputeMinimumSize();
        Size = new System.Drawing.Size(Math.Max(1440, MinimumSize.Width), Math.Max(900, MinimumSize.Height));
        BackColor = System.Drawing.Color.FromArgb(245, 248, 247);
        FormBorderStyle = FormBorderStyle.None;
        // Limits the maximized borderless window to the working area of the current screen, so it
        // does not cover the taskbar.
        ApplyMaximizedBounds();
        WindowState = FormWindowState.Maximized;
        // SystemEvents is static and keeps its subscribers alive, which is why FormClosed detaches
        // this handler.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        try
        {
            // ES_CONTINUOUS | ES_SYSTEM_REQUIRED
            NativeMethods.SetThreadExecutionState(0x80000001u);
        }
        catch
        {
        }
        FormClosed += delegate(object sender, FormClosedEventArgs e)
        {
            try
            {
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            }
            catch
            {
            }
            try
            {
                // ES_CONTINUOUS
                NativeMethods.SetThreadExecutionState(0x80000000u);
            }
            catch
            {
            }
        };

        try
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // The executable still starts with the default system icon.
        }

        // Starts hidden and is shown only after initialization. The browser arguments stop
        // throttling of timers and rendering when the window is hidden or covered, and allow audio
        // to play without a user gesture.
        webView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(245, 248, 247),
            Visible = false,
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "校园广播",
                    "WebView2"
                ),
                AdditionalBrowserArguments =
                    "--disable-background-timer-throttling " +
                    "--disable-renderer-backgrounding " +
                    "--disable-backgrounding-occluded-windows " +
                    "--disable-features=CalculateNativeWinOcclusion,IntensiveWakeUpThrottling " +
                    "--autoplay-policy=no-user-gesture-required"
            }
        };

        loadingLabel = new Label
        {
            AutoSize = true,
            Font = new System.Drawing.Font("Microsoft YaHei UI", 11F, System.Drawing.FontStyle.Regular),
            ForeColor = System.Drawing.Color.FromArgb(58, 75, 73),
            Text = "正在启动校园广播…"
        };

        // Fills the form with the background colour and the loading text while the web view is
        // still hidden.
        loadingPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.FromArgb(245, 248, 247)
        };
        loadingPanel.Controls.Add(loadingLabel);
        loadingPanel.Resize += delegate { CenterLoadingLabel(); };

        Controls.Add(webView);
        Controls.Add(loadingPanel);

        // Initialization starts only after the window is on screen, so the loading text can be
        // seen during the wait.
        Shown += async delegate
        {
            CenterLoadingLabel();
            await InitializeWebViewAsync();
        };
    }

    /// <summary>
    /// Uses the screen under the cursor, falling back to the primary screen; any error leaves
    /// MaximizedBounds as it was.
    /// </summary>
    private void ApplyMaximizedBounds()
    {
        try
        {
            Screen screen = Screen.FromPoint(Cursor.Position);
            if (screen == null || screen.WorkingArea.IsEmpty)
            {
                screen = Screen.PrimaryScreen;
            }

            if (screen != null)
            {
                MaximizedBounds = screen.WorkingArea;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Three quarters of the working area, clamped to 640..1024 by 480..700; e.g. 1366x728 gives
    /// 1024x546. Without a usable primary screen it returns 1024x700.
    /// </summary>
    private System.Drawing.Size ComputeMinimumSize()
    {
        try
        {
            System.Drawing.Rectangle area = Screen.PrimaryScreen != null
                ? Screen.PrimaryScreen.WorkingArea
                : System.Drawing.Rectangle.Empty;
            if (!area.IsEmpty)
            {
                return new System.Drawing.Size(
                    Math.Min(1024, Math.Max(640, area.Width * 3 / 4)),
                    Math.Min(700, Math.Max(480, area.Height * 3 / 4))
                );
            }
        }
        catch
        {
        }

        return new System.Drawing.Size(1024, 700);
    }

    private void OnDisplaySettingsChanged(object sender, EventArgs e)
    {
        try
        {
            ApplyMaximizedBounds();
            if (WindowState == FormWindowState.Maximized)
            {
                // Force a refresh after monitor or resolution changes.
                WindowState = FormWindowState.Minimized;
                WindowState = FormWindowState.Maximized;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Math.Max keeps the label's top-left corner inside the panel when the panel is smaller than
    /// the label.
    /// </summary>
    private void CenterLoadingLabel()
    {
        loadingLabel.Left = Math.Max(0, (loadingPanel.ClientSize.Width - loadingLabel.Width) / 2);
        loadingLabel.Top = Math.Max(0, (loadingPanel.ClientSize.Height - loadingLabel.Height) / 2);
    }

    /// <summary>
    /// Event handlers are attached before Navigate so that even the first navigation passes
    /// OnNavigationStarting. The view is revealed right after Navigate is called, without waiting
    /// for the page to load. Any failure shows an error and closes the window.
    /// </summary>
    private async System.Threading.Tasks.Task InitializeWebViewAsync()
    {
        try
        {
            await webView.EnsureCoreWebView2Async();
            CoreWebView2Settings settings = webView.CoreWebView2.Settings;
            // Browser shortcuts, context menus, developer tools and the status bar are turned off,
            // while zoom stays enabled.
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = true;

            webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            webView.CoreWebView2.ProcessFailed += OnProcessFailed;
            webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            webView.CoreWebView2.Navigate(await BuildNavigateUriAsync());
            webView.Visible = true;
            webView.BringToFront();
            loadingPanel.Visible = false;
        }
        catch (Exception ex)
        {
            Launcher.ShowError("无法初始化应用窗口，请重新安装程序。\r\n\r\n" + ex.Message);
            Close();
        }
    }

    private async System.Threading.Tasks.Task<string> BuildNavigateUriAsync()
    {
        try
        {
            string tokenPath = Path.Combine(
                Path.GetDirectoryName(Application.ExecutablePath),
                "logs",
                "window_token"
            );
            string token = null;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    if (File.Exists(tokenPath))
                    {
                        string candidate = File.ReadAllText(tokenPath).Trim();
                        // Content of any other length counts as not ready yet, and the loop waits
                        // for the next attempt.
                        if (candidate.Length == 64)
                        {
                            token = candidate;
                            break;
                        }
                    }
                }
                catch
                {
                }
                await System.Threading.Tasks.Task.Delay(300);
            }
            if (token == null)
            {
                return endpoint;
            }
            UriBuilder builder = new UriBuilder(endpoint);
            string query = builder.Query;
            // UriBuilder.Query returns the existing query with a leading '?', which is trimmed
            // before appending; e.g. "?a=1" becomes "a=1&wt=<token>".
            builder.Query = string.IsNullOrEmpty(query)
                ? "wt=" + token
                : query.TrimStart('?') + "&wt=" + token;
            return builder.Uri.AbsoluteUri;
        }
        catch
        {
            return endpoint;
        }
    }

    /// <summary>
    /// Non-string messages are ignored, and so is any string that none of the cases below matches.
    /// </summary>
    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string message;
        try
        {
            message = e.TryGetWebMessageAsString();
        }
        catch
        {
            return;
        }

        switch (message)
        {
            case "window-minimize":
                WindowState = FormWindowState.Minimized;
                break;
            case "window-toggle-maximize":
                // Bounds are taken again before maximizing, so the window fills whichever screen
                // the cursor is on now.
                if (WindowState != FormWindowState.Maximized)
                {
                    ApplyMaximizedBounds();
                }
                WindowState = WindowState == FormWindowState.Maximized
                    ? FormWindowState.Normal
                    : FormWindowState.Maximized;
                break;
            case "window-close":
                Close();
                break;
            case "window-drag":
                // Releasing the mouse capture and faking a left press on the caption makes Windows
                // run its own move loop, as if the missing title bar had been dragged.
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(Handle, WmNcLeftButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
                break;
        }
    }

    /// <summary>
    /// Only a Normal window gets resize edges. The base hit test runs first and only HtClient
    /// results are changed, with corners checked before sides; e.g. at client width 1440, X=1435
    /// and Y=3 give HtTopRight.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if (message.Msg == WmNcHitTest && WindowState == FormWindowState.Normal)
        {
            base.WndProc(ref message);
            if ((int)message.Result == HtClient)
            {
                System.Drawing.Point position = PointToClient(Cursor.Position);
                bool left = position.X <= ResizeBorderWidth;
                bool right = position.X >= ClientSize.Width - ResizeBorderWidth;
                bool top = position.Y <= ResizeBorderWidth;
                bool bottom = position.Y >= ClientSize.Height - ResizeBorderWidth;

                if (left && top) message.Result = new IntPtr(HtTopLeft);
                else if (right && top) message.Result = new IntPtr(HtTopRight);
                else if (left && bottom) message.Result = new IntPtr(HtBottomLeft);
                else if (right && bottom) message.Result = new IntPtr(HtBottomRight);
                else if (left) message.Result = new IntPtr(HtLeft);
                else if (right) message.Result = new IntPtr(HtRight);
                else if (top) message.Result = new IntPtr(HtTop);
                else if (bottom) message.Result = new IntPtr(HtBottom);
            }
            return;
        }

        base.WndProc(ref message);
    }

    /// <summary>
    /// Navigation to the application's own origin goes ahead; anything else is cancelled inside the
    /// view and passed to OpenExternalUri.
    /// </summary>
    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (IsLocalApplicationUri(e.Uri))
        {
            return;
        }

        e.Cancel = true;
        OpenExternalUri(e.Uri);
    }

    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // No popup window is ever created; local targets load in this view instead.
        e.Handled = true;
        if (IsLocalApplicationUri(e.Uri))
        {
            webView.CoreWebView2.Navigate(e.Uri);
            return;
        }

        OpenExternalUri(e.Uri);
    }

    private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // The reload is queued through BeginInvoke to run on the UI thread after the event
        // returns; if it throws, the user is told and the window closes.
        BeginInvoke(new Action(delegate
        {
            try
            {
                webView.Reload();
            }
            catch
            {
                Launcher.ShowError("应用窗口异常退出，请重新启动系统。");
                Close();
            }
        }));
    }

    private bool IsLocalApplicationUri(string value)
    {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
        {
            return false;
        }

        Uri expected;
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out expected))
        {
            return false;
        }

        return string.Equals(uri.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, expected.Host, StringComparison.OrdinalIgnoreCase)
            && uri.Port == expected.Port;
    }

    /// <summary>
    /// Only absolute http and https URIs go to the shell's default handler; other schemes, and any
    /// launch failure, are dropped without notice.
    /// </summary>
    private static void OpenExternalUri(string value)
    {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
    }

}
