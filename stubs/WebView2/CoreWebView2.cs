// Stand-in for the browser core of Microsoft.Web.WebView2.Core, compiled into non-Windows builds.
// Navigate raises NavigationStarting and, unless a handler cancels it, loads the address with a
// plain HTTP GET into the WebView2 stand-in as text. What only a page or the browser process can
// start (a posted web message, a new-window request, a crashed process) is raised by the Raise
// methods, which tests call.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        private readonly CoreWebView2Settings settings = new CoreWebView2Settings();
        private string source;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public CoreWebView2Settings Settings
        {
            get { return settings; }
        }

        /// <summary>
        /// Unlike WebView2, whose Navigate returns at once and loads the page later, this stub
        /// raises NavigationStarting, fetches the page and fills the control's text before it
        /// returns.
        /// </summary>
        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs args = new CoreWebView2NavigationStartingEventArgs(uri);
            if (NavigationStarting != null)
            {
                NavigationStarting(this, args);
            }
            if (args.Cancel)
            {
                return;
            }
            source = uri;
            view.Text = uri + "\r\n\r\n" + Fetch(uri);
        }

        /// <summary>
        /// Internal in this stub, while the real CoreWebView2.Reload is public.
        /// </summary>
        internal void Reload()
        {
            Navigate(source);
        }

        public void RaiseWebMessageReceived(string message)
        {
            if (WebMessageReceived != null)
            {
                WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(message));
            }
        }

        public CoreWebView2NewWindowRequestedEventArgs RaiseNewWindowRequested(string uri)
        {
            CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            if (NewWindowRequested != null)
            {
                NewWindowRequested(this, args);
            }
            return args;
        }

        public void RaiseProcessFailed()
        {
            if (ProcessFailed != null)
            {
                ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs());
            }
        }

        private static string Fetch(string uri)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Proxy = null;
                request.Timeout = 10000;
                using (WebResponse response = request.GetResponse())
                {
                    return ReadBody(response);
                }
            }
            catch (WebException ex)
            {
                // An error status still carries the page the server sent.
                if (ex.Response != null)
                {
                    using (WebResponse response = ex.Response)
                    {
                        return ReadBody(response);
                    }
                }
                return "无法访问此页面：" + ex.Message;
            }
            catch (Exception ex)
            {
                return "无法访问此页面：" + ex.Message;
            }
        }

        private static string ReadBody(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }

        public bool AreDefaultContextMenusEnabled { get; set; }

        public bool AreDevToolsEnabled { get; set; }

        public bool IsStatusBarEnabled { get; set; }

        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }

        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            this.message = message;
        }

        /// <summary>
        /// Returns the stored string as it is, whereas the real method throws when the posted
        /// message was not a string.
        /// </summary>
        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }
}
