// A stand-in for the WebView2 renderer's Windows Forms control: a text box at its top shows the current address.
// The user acts on the page through it, as on a link: Enter navigates to the typed address, Shift+Enter asks
// for it in a new window; both are user-initiated.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox address = new TextBox { Dock = DockStyle.Top };

        public WebView2()
        {
            Controls.Add(address);
            address.KeyDown += OnAddressKey;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.SourceChanged += (sender, args) => address.Text = CoreWebView2.Source;
            }
            return Task.CompletedTask;
        }

        private void OnAddressKey(object sender, KeyEventArgs key)
        {
            if (key.KeyCode != Keys.Enter || CoreWebView2 == null)
                return;
            key.SuppressKeyPress = true;
            string typed = address.Text;
            // The shown address stays until a navigation goes through.
            address.Text = CoreWebView2.Source;
            if (key.Shift)
                CoreWebView2.RequestNewWindow(typed);
            else
                CoreWebView2.Navigate(typed, true);
        }
    }
}
