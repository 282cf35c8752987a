using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class DesktopWindowTests
{
    // Mono's Windows Forms drives every window from the first thread that shows one, so all the
    // windows of these tests are shown on this one thread, as Application.Run would.
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        BlockingCollection<Action> work = new BlockingCollection<Action>();
        Thread thread = new Thread(delegate ()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (Action action in work.GetConsumingEnumerable())
            {
                action();
            }
        });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    // Shows a DesktopWindow in the given state, waits until its first navigation has loaded, and
    // hands it to the check.
    private static void WithWindow(string endpoint, FormWindowState shownAs, Action<DesktopWindow, WebView2> check)
    {
        Exception failure = null;
        using (ManualResetEvent done = new ManualResetEvent(false))
        {
            UiWork.Add(delegate ()
            {
                try
                {
                    using (DesktopWindow window = new DesktopWindow(endpoint))
                    {
                        window.WindowState = shownAs;
                        window.Show();
                        WebView2 view = window.Controls.OfType<WebView2>().Single();
                        Assert.True(PumpUntil(delegate { return view.Visible && view.Text.Length > 0; }), "the window never navigated");
                        check(window, view);
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                done.Set();
            });
            done.WaitOne();
        }
        if (failure != null)
        {
            throw new Exception("window test failed", failure);
        }
    }

    private static bool PumpUntil(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(15))
            {
                return false;
            }
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    [Fact]
    public void Shown_window_opens_the_endpoint_and_keeps_navigation_on_its_origin()
    {
        using (TestPages pages = new TestPages())
        {
            WithWindow(pages.Endpoint + "console", FormWindowState.Maximized, delegate (DesktopWindow window, WebView2 view)
            {
                Assert.Equal(new[] { "/console" }, pages.Requests);
                Assert.Contains("页面 /console", view.Text);

                string elsewhere = "http://127.0.0.1:" + TestPages.FreePort() + "/outside";
                view.CoreWebView2.Navigate(elsewhere);
                Assert.DoesNotContain("outside", view.Text);

                view.CoreWebView2.Navigate(pages.Endpoint + "settings");
                Assert.Contains("页面 /settings", view.Text);
                Assert.Equal(new[] { "/console", "/settings" }, pages.Requests);
            });
        }
    }

    [Fact]
    public void New_window_requests_and_a_crashed_browser_reuse_the_main_view()
    {
        using (TestPages pages = new TestPages())
        {
            WithWindow(pages.Endpoint, FormWindowState.Maximized, delegate (DesktopWindow window, WebView2 view)
            {
                CoreWebView2NewWindowRequestedEventArgs request = view.CoreWebView2.RaiseNewWindowRequested(pages.Endpoint + "report");
                Assert.True(request.Handled);
                Assert.Contains("页面 /report", view.Text);

                request = view.CoreWebView2.RaiseNewWindowRequested("file:///etc/passwd");
                Assert.True(request.Handled);
                Assert.Contains("页面 /report", view.Text);

                // The reload is queued on the window's message loop.
                view.CoreWebView2.RaiseProcessFailed();
                Assert.True(PumpUntil(delegate { return pages.Requests.Length == 3; }));
                Assert.Equal("/report", pages.Requests[2]);
            });
        }
    }

    [Fact]
    public void Window_messages_maximize_minimize_and_close()
    {
        using (TestPages pages = new TestPages())
        {
            // Shown restored, as after the user left maximized. Mono reads a maximized window back
            // as Normal, so maximized is told by the window filling the work area; restoring one
            // cannot be seen here. The window manager applies each change, so it is awaited.
            WithWindow(pages.Endpoint, FormWindowState.Normal, delegate (DesktopWindow window, WebView2 view)
            {
                Assert.NotEqual(Screen.PrimaryScreen.WorkingArea, window.Bounds);
                // The control under a point takes its hit tests, so the rim must show the form.
                Assert.Null(window.GetChildAtPoint(new System.Drawing.Point(0, window.ClientSize.Height / 2), GetChildAtPointSkip.Invisible));
                view.CoreWebView2.RaiseWebMessageReceived("window-toggle-maximize");
                Assert.True(PumpUntil(delegate { return window.Bounds == Screen.PrimaryScreen.WorkingArea; }), "not maximized");
                view.CoreWebView2.RaiseWebMessageReceived("window-minimize");
                Assert.True(PumpUntil(delegate { return window.WindowState == FormWindowState.Minimized; }), "not minimized");
                view.CoreWebView2.RaiseWebMessageReceived("something-else");
                Assert.Equal(FormWindowState.Minimized, window.WindowState);

                bool closed = false;
                window.FormClosed += delegate { closed = true; };
                view.CoreWebView2.RaiseWebMessageReceived("window-close");
                Assert.True(closed);
            });
        }
    }
}
