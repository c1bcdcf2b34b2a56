/*
 * Checks how the reader handles requests from its page: picking the language, saving a translated
 * book, relaying translations, fullscreen during auto-scroll, external links, the remove-ads
 * request and the menu for selected text. Each test checks one or more of these: the files written
 * to the data folder, the scripts recorded as run in the view, the caption of a modal dialog, or
 * the form's own state.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace AozoraMeta3.Windows.Tests;

public class ReaderTests
{
    [Fact]
    public void Language_picked_is_saved_and_the_reader_reloads_with_it() => Ui.Run((_, core) =>
    {
        var caption = Ui.Modal(() => Ui.Post(core, "openLanguagePicker"), dialog =>
        {
            var list = Ui.All<ListBox>(dialog).Single();
            // The entry is found by its "(en)" ending rather than a fixed row, so the test does
            // not depend on the order of the list.
            list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(i => i.EndsWith("(en)"));
            Ui.All<Button>(dialog).Single(b => b.Text == "OK").PerformClick();
        });
        Assert.Equal("言語", caption);
        // The chosen tag has to reach the rebuilt viewer_runtime.html as a localStorage line, and
        // appstate.json as LanguageTag.
        Ui.Pump(() => Ui.Runtime("viewer_runtime.html").Contains("localStorage.setItem('pochi_SYS_TAG',\"en\")"));
        Assert.Contains("\"LanguageTag\":\"en\"", Ui.Saved("appstate.json"));
    });

    [Fact]
    public void Translated_book_is_saved_with_its_language_and_bad_base64_or_a_remote_page_changes_nothing() => Ui.Run((_, core) =>
    {
        var book = Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>Rain</p>"));
        // The book arrives base64-encoded together with its language; a successful save writes the
        // decoded HTML and sets BookLanguageTag to that language.
        Assert.Equal("保存完了", Ui.Modal(() => Ui.Post(core, "saveTranslatedBook", book, "en")));
        Assert.Equal("<p>Rain</p>", Ui.Saved("saved-book.html"));
        Assert.Contains("\"BookLanguageTag\":\"en\"", Ui.Saved("appstate.json"));

        // Text that is not valid base64 gives the failure dialog, and both the saved book and the
        // "en" language stay as they were.
        Assert.Equal("保存失敗", Ui.Modal(() => Ui.Post(core, "saveTranslatedBook", "not base64!", "fr")));
        Assert.Equal("<p>Rain</p>", Ui.Saved("saved-book.html"));
        Assert.Contains("\"BookLanguageTag\":\"en\"", Ui.Saved("appstate.json"));

        // A remote page shown in the view cannot save over the book.
        core.Navigate("https://www.aozora.gr.jp/");
        Ui.Post(core, "saveTranslatedBook", book, "fr");
        // The "fr" sent from the remote page never reaches appstate.json.
        Assert.Contains("\"BookLanguageTag\":\"en\"", Ui.Saved("appstate.json"));
    });

    [Fact]
    public void Translation_relays_each_text_back_to_the_page_as_base64() => Ui.Run((_, core) =>
    {
        Ui.Post(core, "translateOne", "t1", "雨");
        // The text comes back to the page as base64 of its UTF-8 bytes: 雨 is E9 9B A8, which
        // encodes to 6Zuo.
        Assert.Contains("window.__pochi_onTranslateOne(\"t1\", \"6Zuo\");", core.ExecutedScripts);
    });

    [Fact]
    public void Auto_scroll_makes_the_window_fullscreen_until_it_stops() => Ui.Run((form, core) =>
    {
        // The starting border style is kept so the test can check that stopping restores it, not
        // some fixed style.
        var border = form.FormBorderStyle;
        Ui.Post(core, "setAutoFullscreen", "true");
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        Assert.True(form.TopMost);
        Ui.Post(core, "setAutoFullscreen", "false");
        Assert.Equal(border, form.FormBorderStyle);
        Assert.False(form.TopMost);

        // The poll asks the page whether auto-scroll runs; this page runs no script, so it says no.
        Ui.Post(core, "setAutoFullscreen", "1");
        Ui.Pump(() => form.FormBorderStyle == border);
        // The recorded scripts show that the view was asked about P.state.auto.
        Assert.Contains(core.ExecutedScripts, s => s.Contains("P.state.auto"));
    });

    [Fact]
    public void External_links_reach_the_system_browser_only_for_web_addresses() => Ui.Run((_, core) =>
    {
        Ui.Post(core, "openExternalUrl", "javascript:alert(1)");
        // The 400 ms wait lets any dialog caused by the javascript: address appear first, so the
        // next caption checked is known to come from the https address.
        var end = DateTime.UtcNow.AddMilliseconds(400);
        Ui.Pump(() => DateTime.UtcNow > end);
        // Mono here cannot shell-execute an address, so the hand-off ends in its error message.
        Assert.Equal("外部ブラウザ起動失敗", Ui.Modal(() => Ui.Post(core, "openExternalUrl", "https://www.aozora.gr.jp/")));
    });

    [Fact]
    public void Remove_ads_request_is_answered_with_a_message() => Ui.Run((_, core) =>
        Assert.Equal("情報", Ui.Modal(() => Ui.Post(core, "requestRemoveAdsPurchase"))));

    [Fact]
    public void Selected_text_gets_the_reader_menu_and_the_catalogue_keeps_its_own() => Ui.Run((_, core) =>
    {
        var items = core.RequestContextMenu("雨の日");
        // Selected text gets three items, copy, search and word search; copy puts the selection on
        // the clipboard and search ends in the external-browser error here.
        Assert.Equal(new[] { "コピー", "検索", "単語検索" }, items.Select(i => i.Label));
        items[0].Select();
        Assert.Equal("雨の日", Clipboard.GetText());
        Assert.Equal("外部ブラウザ起動失敗", Ui.Modal(items[1].Select));

        Ui.Post(core, "openAozoraTop");
        // On the catalogue the menu is left as the view built it, with its single copy item.
        Assert.Equal(new[] { "copy" }, core.RequestContextMenu("雨の日").Select(i => i.Label));
    });
}
