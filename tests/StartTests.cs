/*
 * Checks what a start produces: the assets copied into the runtime folder, and viewer_runtime.html
 * built from the book and the language settings. A saved book and its language from appstate.json
 * take the place of the sample book when they are present.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace AozoraMeta3.Windows.Tests;

public class StartTests
{
    [Fact]
    public void Start_copies_assets_and_shows_the_sample_book_in_japanese() => Ui.Run((form, core) =>
    {
        Assert.True(form.Visible);
        foreach (var asset in new[] { "viewer.html", "inject.html", "BOOK_LINES.html", "aozora_index.html" })
            Assert.True(File.Exists(Path.Combine(Ui.RuntimeDir, asset)), asset);
        var page = Ui.Runtime("viewer_runtime.html");
        // The page carries the book as base64 of its UTF-8 text, so the check encodes
        // BOOK_LINES.html the same way.
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes(Ui.Runtime("BOOK_LINES.html"))), page);
        Assert.Contains("localStorage.setItem('pochi_SYS_TAG',\"ja\")", page);
        Assert.Contains("localStorage.setItem('pochi_BOOK_LANG',\"ja\")", page);
        // The __PRICE__ marker must not be left anywhere in the built page.
        Assert.DoesNotContain("__PRICE__", page);
        Assert.Equal("https://appassets.local/viewer_runtime.html", core.Source);
        Assert.Contains("\"BookLanguageTag\":\"ja\"", Ui.Saved("appstate.json"));
    });

    [Fact]
    public void Start_prefers_the_saved_book_over_the_sample() => Ui.Run((_, _) =>
    {
        var page = Ui.Runtime("viewer_runtime.html");
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>保存した本</p>")), page);
        // The book language comes from BookLanguageTag in appstate.json, "en" here, while
        // LanguageTag stays "ja".
        Assert.Contains("localStorage.setItem('pochi_BOOK_LANG',\"en\")", page);
    }, beforeStart: () =>
    {
        File.WriteAllText(Path.Combine(Ui.DataDir, "saved-book.html"), "<p>保存した本</p>");
        File.WriteAllText(Path.Combine(Ui.DataDir, "appstate.json"), "{\"LanguageTag\":\"ja\",\"BookLanguageTag\":\"en\"}");
    });
}
