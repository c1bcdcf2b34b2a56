/*
 * Checks the Aozora Bunko catalogue and import: opening and closing the catalogue, which addresses
 * stay in the view, what an import stores, and how the charset of a fetched page is chosen. The
 * import test runs SiteServer on a free loopback port and sends HTTP through it via http_proxy, so
 * the work page and its images come from the local site folder. Its finally block clears the
 * variable and stops the listener even when an assertion fails. The charset test calls MainForm's
 * non-public static DetectCharset through reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using AozoraSite;
using Xunit;

namespace AozoraMeta3.Windows.Tests;

public class AozoraTests
{
    private const string Catalogue = "https://appassets.local/aozora_index.html";
    private const string WorkPage = "http://www.aozora.gr.jp/cards/000081/files/stars.html";
    private static readonly string SavedBook = Path.Combine(Ui.DataDir, "saved-book.html");

    [Fact]
    public void Import_stores_the_work_page_with_its_images_embedded_and_reopens_the_reader()
    {
        // Port 0 lets the system choose a free port; the probe stops at once so SiteServer can
        // listen on that same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var site = SiteServer.Start(port);
        // Mono's HttpClient takes its proxy from http_proxy when it first sends.
        Environment.SetEnvironmentVariable("http_proxy", $"http://127.0.0.1:{port}/");
        try
        {
            Ui.Run((form, core) =>
            {
                Ui.Post(core, "openAozoraTop");
                core.Navigate(WorkPage);
                Ui.Button(form, "ここを取り込む").PerformClick();
                Ui.Pump(() => core.Source.EndsWith("viewer_runtime.html"));

                var book = Ui.Saved("saved-book.html");
                Assert.Contains("夜になると、少年は屋根にのぼって星を数えた。", book);
                // Three image forms are expected: a PNG embedded as a data URI, an image whose alt
                // attribute is kept ahead of its embedded src, and missing.png, which stays as its
                // absolute aozora.gr.jp address.
                Assert.Contains("<img src=\"data:image/png;base64,", book);
                Assert.Contains("<img alt=\"fig2.png\" src=\"data:image/png;base64,", book);
                Assert.Contains("<img src=\"http://www.aozora.gr.jp/cards/000081/files/missing.png\"", book);
                Assert.Contains("localStorage.setItem('pochi_POS','0')", Ui.Runtime("viewer_runtime.html"));
                // Before the start the state held "en" for the book language; after the import it
                // reads "ja" again.
                Assert.Contains("\"BookLanguageTag\":\"ja\"", Ui.Saved("appstate.json"));
            }, beforeStart: () =>
            {
                // An old book and English settings are written first, so the test can see that the
                // import replaces both.
                File.WriteAllText(SavedBook, "<p>old</p>");
                File.WriteAllText(Path.Combine(Ui.DataDir, "appstate.json"), "{\"LanguageTag\":\"en\",\"BookLanguageTag\":\"en\"}");
            });
        }
        finally
        {
            // Clearing the variable here keeps a failed run from leaving later tests in the
            // process pointed at a stopped listener.
            Environment.SetEnvironmentVariable("http_proxy", null);
            site.Stop();
        }
    }

    [Fact]
    public void Import_elsewhere_than_aozora_shows_its_message_and_stores_nothing() => Ui.Run((form, core) =>
    {
        Ui.Post(core, "openAozoraTop");
        var import = Ui.Button(form, "ここを取り込む");
        Assert.False(import.Enabled);
        // As in the moment between the view's address change and the toolbar's update.
        import.Enabled = true;
        // The click on a non-Aozora page ends in a dialog captioned Import, with no book written
        // and the view left on the catalogue.
        Assert.Equal("Import", Ui.Modal(import.PerformClick));
        Assert.False(File.Exists(SavedBook));
        Assert.Equal(Catalogue, core.Source);
    });

    [Fact]
    public void Catalogue_opens_with_the_toolbar_and_closes_back_to_the_reader() => Ui.Run((form, core) =>
    {
        var toolbar = Ui.All<ToolStrip>(form).Single();
        Assert.False(toolbar.Visible);
        Ui.Post(core, "openAozoraPopular");
        // The popular list is the catalogue page at its #popular fragment; the Home button returns
        // to the address without the fragment.
        Assert.Equal(Catalogue + "#popular", core.Source);
        Assert.True(toolbar.Visible);
        Ui.Button(form, "ホーム").PerformClick();
        Assert.Equal(Catalogue, core.Source);

        Ui.Post(core, "closeAozoraIndex");
        Ui.Pump(() => core.Source.EndsWith("viewer_runtime.html"));
        Assert.False(toolbar.Visible);
    });

    [Fact]
    public void Browsing_keeps_aozora_pages_in_the_view_and_hands_others_to_the_system_browser() => Ui.Run((form, core) =>
    {
        Ui.Post(core, "openAozoraTop");
        core.Navigate(WorkPage);
        var import = Ui.Button(form, "ここを取り込む");
        // The import button turns dark orange once a work page is showing; going back to the
        // catalogue disables it and restores the plain text color.
        Ui.Pump(() => import.ForeColor == Color.DarkOrange);

        // Mono here cannot shell-execute an address, so each hand-off ends in its error message.
        Assert.Equal("外部ブラウザ起動失敗", Ui.Modal(() => core.Navigate("https://example.com/")));
        // The outside address was refused, so the view still shows the work page.
        Assert.Equal(WorkPage, core.Source);
        Assert.Equal("Browser 起動失敗", Ui.Modal(Ui.Button(form, "ブラウザーで開く").PerformClick));

        Ui.Button(form, "←").PerformClick();
        Assert.Equal(Catalogue, core.Source);
        Assert.False(import.Enabled);
        Assert.Equal(SystemColors.ControlText, import.ForeColor);
        Ui.Button(form, "→").PerformClick();
        Assert.Equal(WorkPage, core.Source);
    });

    /// <summary>
    /// Cases in order: a header charset wins over the page's meta (UTF-8 over Shift_JIS);
    /// windows-31j and cp932 both come out as shift_jis; with no header and no meta the result is
    /// utf-8.
    /// </summary>
    [Theory]
    [InlineData("text/html; charset=UTF-8", "Shift_JIS", "utf-8")]
    [InlineData("text/html; charset=windows-31j", null, "shift_jis")]
    [InlineData("text/html", "cp932", "shift_jis")]
    [InlineData(null, null, "utf-8")]
    public void Charset_comes_from_the_header_then_the_page_else_utf8(string? contentType, string? meta, string expected)
    {
        var page = Encoding.ASCII.GetBytes($"<html><head><meta charset=\"{meta}\"></head></html>");
        var detect = typeof(MainForm).GetMethod("DetectCharset", BindingFlags.NonPublic | BindingFlags.Static)!;
        // WebName gives the lower-case names, which is why the expected values are written in
        // lower case.
        Assert.Equal(expected, ((Encoding)detect.Invoke(null, new object?[] { contentType, page })!).WebName);
    }
}
