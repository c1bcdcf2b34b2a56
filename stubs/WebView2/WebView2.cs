// Stand-in for the WebView2 WinForms control, which needs Windows and the Edge runtime. It is not a
// browser: it renders nothing and runs no script; navigation goes through its CoreWebView2.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Uri? Source
    {
        get => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);
        set { if (value != null) CoreWebView2?.Navigate(value.AbsoluteUri); }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment());
        return Task.CompletedTask;
    }
}
