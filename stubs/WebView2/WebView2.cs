// Stand-in for the WebView2 control of Microsoft.Web.WebView2.WinForms, compiled into non-Windows
// builds, where the WebView2 runtime (Edge's browser engine) cannot be had. It renders nothing: each
// page it loads is shown as plain text, the address and then the response body or the error.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : TextBox
    {
        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Vertical;
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
            }
            return Task.FromResult(true);
        }

        public void Reload()
        {
            CoreWebView2.Reload();
        }
    }

    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }

        public string AdditionalBrowserArguments { get; set; }
    }
}
