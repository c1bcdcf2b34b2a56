using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AozoraMeta3.Windows;

/// <summary>
/// Single form of the app. Its fields hold the reader content (_currentBookHtml, _state), the
/// toolbar and timers, and the window geometry saved before fullscreen, and they are read and
/// written from handlers that run on the UI thread.
/// </summary>
public sealed class MainForm : Form
{
    private const string VirtualHost = "appassets.local";

    private readonly ToolStrip _toolStrip;
    private readonly ToolStripButton _btnAozora = new() { Text = "ホーム" };
    private readonly ToolStripButton _btnBack = new() { Text = "←" };
    private readonly ToolStripButton _btnForward = new() { Text = "→" };
    private readonly ToolStripButton _btnImport = new() { Text = "ここを取り込む" };
    private readonly ToolStripButton _btnOpenExternal = new() { Text = "ブラウザーで開く" };
    /// <summary>
    /// Flips the import button colour every 600 ms while a remote page is open in browse mode.
    /// UpdateImportAttention starts and stops it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _importBlinkTimer = new() { Interval = 600 };
    /// <summary>
    /// Every 250 ms asks the reader page whether its auto mode is on and mirrors the answer into
    /// fullscreen. It is started only after the WebView2 core exists.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoFullscreenPollTimer = new() { Interval = 250 };
    private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// One client serves the page download and every image fetch. Automatic decompression hands
    /// back plain bytes for gzip or deflate responses, so charset detection sees the real body.
    /// </summary>
    private readonly HttpClient _httpClient = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });

    private readonly string _appDataDir;
    private readonly string _runtimeDir;
    private readonly string _settingsPath;
    private readonly string _savedBookPath;
    private readonly string _sourceAssetsDir;
    private readonly string _webViewUserDataDir;

    /// <summary>
    /// Loaded once in the constructor and written back to appstate.json after each change of UI
    /// language or book language.
    /// </summary>
    private AppState _state;
    /// <summary>
    /// HTML of the book being read. It is written to saved-book.html whenever import or translation
    /// replaces it, and LoadReaderAsync embeds it again into the viewer page.
    /// </summary>
    private string _currentBookHtml = string.Empty;
    /// <summary>
    /// True while the index page or a remote site is shown with the toolbar visible; false while
    /// the reader page is shown.
    /// </summary>
    private bool _inAozoraMode;
    private bool _importBlinkOn;
    /// <summary>
    /// True while the window is borderless fullscreen. The _restore fields below are read only when
    /// leaving that state.
    /// </summary>
    private bool _autoFullscreenApplied;
    /// <summary>
    /// Skips a tick while the previous tick's awaited script call is still running, so polls never
    /// overlap.
    /// </summary>
    private bool _autoFullscreenPollBusy;
    private FormBorderStyle _restoreBorderStyle = FormBorderStyle.Sizable;
    private FormWindowState _restoreWindowState = FormWindowState.Maximized;
    private Rectangle _restoreBounds;
    private bool _restoreTopMost;

    public MainForm()
    {
        _toolStrip = new ToolStrip();
        Text = "青空文庫 大きい文字";
        // A failed icon extraction is ignored, so the window still opens with the default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        WindowState = FormWindowState.Maximized;

        // All writable data lives in a data folder beside the executable, so that folder must be
        // writable for settings, the saved book and the WebView2 profile.
        _appDataDir = Path.Combine(AppContext.BaseDirectory, "data");
        _runtimeDir = Path.Combine(_appDataDir, "runtime");
        _settingsPath = Path.Combine(_appDataDir, "appstate.json");
        _savedBookPath = Path.Combine(_appDataDir, "saved-book.html");
        _sourceAssetsDir = Path.Combine(AppContext.BaseDirectory, "assets");
        _webViewUserDataDir = Path.Combine(_appDataDir, "userData");

        _state = AppState.Load(_settingsPath);

        var panel = new Panel { Dock = DockStyle.Fill };
        panel.Controls.Add(_webView);

        _toolStrip.Items.AddRange(new ToolStripItem[] { _btnBack, _btnForward, _btnImport, _btnOpenExternal, _btnAozora });
        _toolStrip.GripStyle = ToolStripGripStyle.Hidden;
        _toolStrip.Dock = DockStyle.Top;
        // Hidden at start; UpdateToolbarVisibility ties it to _inAozoraMode from then on.
        _toolStrip.Visible = false;
        _btnImport.Font = new Font(_btnImport.Font, FontStyle.Bold);
        _importBlinkTimer.Tick += (_, _) => ToggleImportBlink();
        _autoFullscreenPollTimer.Tick += async (_, _) => await PollAutoFullscreenAsync();

        Controls.Add(panel);
        // WinForms docks the control added last first, so the toolbar claims its top strip and the
        // fill panel takes the remaining space.
        Controls.Add(_toolStrip);

        // All async setup starts on Load, and InitializeAsync catches and shows its own errors.
        Load += async (_, _) => await InitializeAsync();
        FormClosed += (_, _) =>
        {
            _importBlinkTimer.Stop();
            _autoFullscreenPollTimer.Stop();
            _importBlinkTimer.Dispose();
            _autoFullscreenPollTimer.Dispose();
            _httpClient.Dispose();
        };
        _btnAozora.Click += async (_, _) => await OpenAozoraTopAsync();
        // Back and forward do nothing until the core exists, because CoreWebView2 is null before
        // InitializeAsync finishes.
        _btnBack.Click += (_, _) => { if (_webView.CoreWebView2?.CanGoBack == true) _webView.CoreWebView2.GoBack(); };
        _btnForward.Click += (_, _) => { if (_webView.CoreWebView2?.CanGoForward == true) _webView.CoreWebView2.GoForward(); };
        _btnImport.Click += async (_, _) => await ImportCurrentPageAsync();
        _btnOpenExternal.Click += (_, _) => OpenCurrentInBrowser();
    }

    /// <summary>
    /// Order matters here. Assets are copied before the virtual host mapping serves them, the
    /// bridge script is registered before the first navigation so window.Android exists on the
    /// viewer page, and the book is read before LoadReaderAsync embeds it.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            Directory.CreateDirectory(_appDataDir);
            Directory.CreateDirectory(_webViewUserDataDir);

            await EnsureRuntimeAssetsAsync();

            // The explicit user-data folder keeps the WebView2 profile, including the viewer's
            // localStorage, under the app's data folder.
            var env = await CoreWebView2Environment.CreateAsync(null, _webViewUserDataDir);
            await _webView.EnsureCoreWebView2Async(env);
            // Maps the virtual host to the runtime copy, so the viewer and index pages load over
            // https from the origin that the message handler accepts.
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(VirtualHost, _runtimeDir, CoreWebView2HostResourceAccessKind.Allow);
            _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            _webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            // Toolbar state is refreshed after every completed navigation and every history
            // change.
            _webView.CoreWebView2.NavigationCompleted += (_, _) => UpdateStatus();
            _webView.CoreWebView2.HistoryChanged += (_, _) => UpdateStatus();
            _webView.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
            _webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = true;

            await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildBridgeScript());
            _autoFullscreenPollTimer.Start();

            // A previously imported or translated book takes precedence. Otherwise the bundled
            // BOOK_LINES.html is used and the book language is set to ja.
            if (File.Exists(_savedBookPath))
            {
                _currentBookHtml = await File.ReadAllTextAsync(_savedBookPath, Encoding.UTF8);
            }
            else
            {
                _currentBookHtml = await File.ReadAllTextAsync(Path.Combine(_runtimeDir, "BOOK_LINES.html"), Encoding.UTF8);
                _state.BookLanguageTag = "ja";
                _state.Save(_settingsPath);
            }

            // resetPosition false leaves any stored pochi_POS untouched.
            await LoadReaderAsync(resetPosition: false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "初期化失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Mirrors every file under assets into data/runtime, keeps the subfolder layout and overwrites
    /// existing copies on each start, so edits made to runtime copies are lost on restart. Files
    /// that exist only in runtime are kept. The IO runs synchronously; the awaited completed task
    /// only fits the async call site.
    /// </summary>
    private async Task EnsureRuntimeAssetsAsync()
    {
        Directory.CreateDirectory(_runtimeDir);
        foreach (var src in Directory.EnumerateFiles(_sourceAssetsDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(_sourceAssetsDir, src);
            var dst = Path.Combine(_runtimeDir, rel);
            // Creates nested target folders before copying a file into them.
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, overwrite: true);
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds viewer_runtime.html from the viewer.html template and the inject.html fragment,
    /// then navigates to it. Fullscreen is dropped and reader mode set before the navigation, so
    /// the poll and the toolbar match the new page. resetPosition true writes pochi_POS as 0 so
    /// that a freshly imported book starts at the top.
    /// </summary>
    private async Task LoadReaderAsync(bool resetPosition)
    {
        SetAutoFullscreen(false);
        _inAozoraMode = false;
        var viewerPath = Path.Combine(_runtimeDir, "viewer.html");
        var injectPath = Path.Combine(_runtimeDir, "inject.html");

        var viewer = await File.ReadAllTextAsync(viewerPath, Encoding.UTF8);
        var inject = await File.ReadAllTextAsync(injectPath, Encoding.UTF8);

        // Removes every script whose id is AUTO_START, in either quote style. The lazy match stops
        // at the first closing script tag after it.
        viewer = Regex.Replace(viewer,
            "<script\\s+id=[\"']AUTO_START[\"'][\\s\\S]*?</script>",
            string.Empty,
            RegexOptions.IgnoreCase);
        viewer = viewer.Replace("__PRICE__", "Windows版");

        // Built as one inline script for the head marker. JsonSerializer.Serialize turns each tag
        // into a quoted JS string literal, so ja becomes "ja" and the setItem calls stay valid
        // JavaScript. The surrounding try/catch keeps a storage error from stopping the page.
        var localStorageScript = new StringBuilder();
        localStorageScript.Append("<script>(function(){try{");
        localStorageScript.Append("localStorage.setItem('pochi_SYS_TAG',").Append(JsonSerializer.Serialize(_state.LanguageTag)).Append(");");
        localStorageScript.Append("localStorage.setItem('pochi_BOOK_LANG',").Append(JsonSerializer.Serialize(_state.BookLanguageTag)).Append(");");
        localStorageScript.Append("localStorage.setItem('pochi_HASBOOK','1');");
        localStorageScript.Append("localStorage.setItem('pochi_ADFREE','1');");
        localStorageScript.Append("localStorage.setItem('pochi_IAP_PRICE','Windows版');");
        if (resetPosition)
        {
            localStorageScript.Append("localStorage.setItem('pochi_POS','0');");
        }
        localStorageScript.Append("document.documentElement.setAttribute('data-adfree','1');");
        localStorageScript.Append("}catch(e){}})();</script>");

        // The book is Base64-encoded from UTF-8, so its markup and quotes can sit inside the
        // inject fragment without escaping. Each 3 bytes become 4 characters; a single Japanese
        // character of 3 UTF-8 bytes, for example, becomes 4 Base64 characters.
        var injected = inject.Replace("__BOOK_B64__", Convert.ToBase64String(Encoding.UTF8.GetBytes(_currentBookHtml)));
        var merged = viewer.Replace("<!--POCHI_HEAD_INJECT-->", localStorageScript.ToString())
            .Replace("<!--POCHI_BODY_INJECT-->", injected + Environment.NewLine);

        // Written into the mapped folder so the page is served from the virtual host origin that
        // WebMessageReceived requires.
        var mergedPath = Path.Combine(_runtimeDir, "viewer_runtime.html");
        await File.WriteAllTextAsync(mergedPath, merged, Encoding.UTF8);
        _webView.Source = new Uri($"https://{VirtualHost}/viewer_runtime.html");
        UpdateToolbarVisibility();
        UpdateStatus();
    }

    /// <summary>
    /// Switches to browse mode and shows the bundled index page. It returns a completed task so
    /// callers can await it like the other handlers.
    /// </summary>
    private Task OpenAozoraTopAsync()
    {
        SetAutoFullscreen(false);
        _inAozoraMode = true;
        _webView.Source = new Uri($"https://{VirtualHost}/aozora_index.html");
        UpdateToolbarVisibility();
        UpdateStatus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same as OpenAozoraTopAsync, but opens the index at its popular fragment.
    /// </summary>
    private Task OpenAozoraPopularAsync()
    {
        SetAutoFullscreen(false);
        _inAozoraMode = true;
        _webView.Source = new Uri($"https://{VirtualHost}/aozora_index.html#popular");
        UpdateToolbarVisibility();
        UpdateStatus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancelling the dialog changes nothing. On OK the tag is saved and the active view is
    /// reopened; in reader mode LoadReaderAsync writes the new tag into localStorage.
    /// </summary>
    private async Task ShowLanguagePickerAsync()
    {
        using var dlg = new LanguagePickerForm(_state.LanguageTag);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        _state.LanguageTag = dlg.SelectedTag;
        _state.Save(_settingsPath);

        if (_inAozoraMode)
            await OpenAozoraTopAsync();
        else
            await LoadReaderAsync(resetPosition: false);
    }

    private async Task ImportCurrentPageAsync()
    {
        try
        {
            var currentUrl = _webView.Source?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(currentUrl))
            {
                MessageBox.Show(this, "URL がありません。", "Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A malformed URL throws here and ends in the catch below.
            var uri = new Uri(currentUrl);
            if (!uri.Host.Equals("www.aozora.gr.jp", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "青空文庫のページを開いてから Import を押してください。", "Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The page is fetched again over HTTP instead of being read from the view, so the
            // bytes arrive in the server's own encoding.
            var (bytes, contentType) = await HttpGetBytesAsync(uri.ToString());
            var charset = DetectCharset(contentType, bytes);
            var decoded = charset.GetString(bytes);

            // Images are resolved against the page URL and turned into data URIs, so the saved
            // book shows them without network access.
            var embedded = await EmbedImagesAsDataUriAsync(uri.ToString(), decoded);
            _currentBookHtml = embedded;
            _state.BookLanguageTag = "ja";
            _state.Save(_settingsPath);
            await File.WriteAllTextAsync(_savedBookPath, _currentBookHtml, Encoding.UTF8);

            await LoadReaderAsync(resetPosition: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Import 失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Buffers the whole body and throws on a non-2xx status through EnsureSuccessStatusCode;
    /// callers catch that. The content type comes back raw, including parameters such as charset.
    /// </summary>
    private async Task<(byte[] bytes, string? contentType)> HttpGetBytesAsync(string url)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("User-Agent", "LookReader/1.0 (Windows)");
        req.Headers.TryAddWithoutValidation("Accept", "text/html,*/*");
        using var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseContentRead);
        resp.EnsureSuccessStatusCode();
        var contentType = resp.Content.Headers.ContentType?.ToString();
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        return (bytes, contentType);
    }

    /// <summary>
    /// Tries the charset parameter of the Content-Type header first, then a charset declaration in
    /// the first 4096 body bytes, and falls back to UTF-8. Each failed step, such as an unknown
    /// encoding name, falls through to the next one. A header of text/html; charset=x-sjis, for
    /// example, yields Shift_JIS.
    /// </summary>
    private static Encoding DetectCharset(string? contentType, byte[] bytes)
    {
        try
        {
            var m = Regex.Match(contentType ?? string.Empty, @"charset=([A-Za-z0-9_\-]+)", RegexOptions.IgnoreCase);
            if (m.Success)
                return Encoding.GetEncoding(NormalizeCharsetName(m.Groups[1].Value));
        }
        catch { }

        try
        {
            var sampleLen = Math.Min(4096, bytes.Length);
            // ISO-8859-1 maps each byte to exactly one character, so an ASCII meta declaration
            // stays readable whatever the real encoding is.
            var ascii = Encoding.GetEncoding("ISO-8859-1").GetString(bytes, 0, sampleLen);
            // Matches both the meta charset form and the http-equiv form, where content reads
            // text/html; charset=..., with optional spaces and a quote before the name.
            var m = Regex.Match(ascii, @"charset\s*=\s*['""]?([A-Za-z0-9_\-]+)", RegexOptions.IgnoreCase);
            if (m.Success)
                return Encoding.GetEncoding(NormalizeCharsetName(m.Groups[1].Value));
        }
        catch { }

        return Encoding.UTF8;
    }

    /// <summary>
    /// Folds Japanese variant names into Shift_JIS and utf8 into UTF-8. Other names pass through
    /// trimmed with their original case, and an empty name becomes UTF-8. For example, ' "SJIS" '
    /// trims to SJIS, lowers to sjis and returns Shift_JIS.
    /// </summary>
    private static string NormalizeCharsetName(string? name)
    {
        var n = (name ?? string.Empty).Trim().Trim('\"', '\'');
        var lower = n.ToLowerInvariant();
        return lower switch
        {
            "shift_jis" or "shift-jis" or "sjis" or "x-sjis" => "Shift_JIS",
            "windows-31j" or "cp932" or "ms932" => "Shift_JIS",
            "utf8" => "UTF-8",
            _ => string.IsNullOrWhiteSpace(n) ? "UTF-8" : n
        };
    }

    /// <summary>
    /// Rewrites the src of each img tag to a data URI and copies the HTML between matches
    /// unchanged. Downloads run one after another and are cached per absolute URL, ignoring case,
    /// so a repeated image is fetched once. A failed fetch caches the absolute URL itself, so it is
    /// not retried and the tag points at the remote image. Empty sources and data:, javascript: and
    /// about: sources are left as they are.
    /// </summary>
    private async Task<string> EmbedImagesAsDataUriAsync(string pageUrl, string html)
    {
        Uri baseUri;
        // Without a parsable page URL relative sources cannot be resolved, so the HTML is returned
        // unchanged.
        try { baseUri = new Uri(pageUrl); }
        catch { return html; }

        var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Group 1 captures the opening quote and \1 requires the same quote to close, so group 2
        // is the bare src value; src attributes without quotes do not match.
        var regex = new Regex("<img\\b[^>]*?\\bsrc\\s*=\\s*([\"'])(.*?)\\1", RegexOptions.IgnoreCase);
        var matches = regex.Matches(html);
        if (matches.Count == 0) return html;

        var sb = new StringBuilder(html.Length + 1024);
        var lastIndex = 0;
        foreach (Match mr in matches)
        {
            // Copies the text between the end of the previous match and the start of this one.
            sb.Append(html, lastIndex, mr.Index - lastIndex);
            var whole = mr.Value;
            var src = mr.Groups.Count > 2 ? mr.Groups[2].Value : string.Empty;
            var replacedWhole = whole;

            if (!string.IsNullOrWhiteSpace(src))
            {
                var lower = src.ToLowerInvariant();
                if (!(lower.StartsWith("data:") || lower.StartsWith("javascript:") || lower.StartsWith("about:")))
                {
                    string abs;
                    // A relative source such as ../img/a.png resolves against the page URL. A
                    // parse failure leaves the tag as it is.
                    try { abs = new Uri(baseUri, src).ToString(); }
                    catch { abs = string.Empty; }

                    if (!string.IsNullOrWhiteSpace(abs))
                    {
                        if (!cache.TryGetValue(abs, out var dataUri))
                        {
                            try
                            {
                                var (bytes, ct) = await HttpGetBytesAsync(abs);
                                var mime = GuessImageMime(ct, abs);
                                dataUri = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
                            }
                            catch
                            {
                                dataUri = abs;
                            }
                            cache[abs] = dataUri;
                        }

                        // The src value is replaced at its own position in the tag, so the same
                        // text in another attribute, such as alt, is left as it is.
                        var srcIndex = mr.Groups[2].Index - mr.Index;
                        // srcIndex is the value's offset inside the matched text. For <img
                        // src="a.png"> matched at index 100, group 2 sits at 110, giving 10, so
                        // characters 10 to 14 are replaced.
                        if (srcIndex >= 0)
                        {
                            replacedWhole = whole.Substring(0, srcIndex)
                                + cache[abs]
                                + whole.Substring(srcIndex + src.Length);
                        }
                    }
                }
            }

            sb.Append(replacedWhole);
            // Moves past the whole match, so the next copy starts right after this tag's closing
            // quote.
            lastIndex = mr.Index + mr.Length;
        }
        // Appends the tail after the last match.
        sb.Append(html, lastIndex, html.Length - lastIndex);
        return sb.ToString();
    }

    /// <summary>
    /// Uses the response media type, without parameters, when it starts with image/. Otherwise it
    /// guesses from the URL ending and defaults to image/jpeg. For example, text/plain for
    /// .../A.GIF gives image/gif.
    /// </summary>
    private static string GuessImageMime(string? contentType, string url)
    {
        var ct = (contentType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
        if (ct.StartsWith("image/")) return ct;
        var lower = url.ToLowerInvariant();
        if (lower.EndsWith(".png")) return "image/png";
        if (lower.EndsWith(".gif")) return "image/gif";
        if (lower.EndsWith(".svg")) return "image/svg+xml";
        if (lower.EndsWith(".webp")) return "image/webp";
        return "image/jpeg";
    }

    /// <summary>
    /// Hands the current remote URL to the shell's default handler. IsLocalUrl makes it skip
    /// virtual-host, file, blank and unparsable URLs.
    /// </summary>
    private void OpenCurrentInBrowser()
    {
        try
        {
            var currentUrl = GetCurrentUrl();
            if (string.IsNullOrWhiteSpace(currentUrl)) return;
            if (IsLocalUrl(currentUrl)) return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = currentUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Browser 起動失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        try
        {
            var url = e.Uri ?? string.Empty;
            if (string.IsNullOrWhiteSpace(url)) return;
            if (IsLocalUrl(url)) return;
            if (IsAozoraRemoteUrl(url)) return;

            e.Cancel = true;
            // The form may already be closing, and BeginInvoke on a disposed form would throw.
            if (IsDisposed) return;
            BeginInvoke(new Action(() => OpenExternalUrl(url)));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// In reader mode with text selected, replaces the whole default menu with copy, web search and
    /// word lookup items. In browse mode, or with nothing selected, the default menu is left alone.
    /// The selection is captured now, so each item acts on the text that was selected when the menu
    /// opened.
    /// </summary>
    private void CoreWebView2_ContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        try
        {
            if (_inAozoraMode)
                return;

            var selected = e.ContextMenuTarget?.SelectionText ?? string.Empty;
            if (string.IsNullOrWhiteSpace(selected))
                return;

            e.MenuItems.Clear();

            var copyItem = _webView.CoreWebView2.Environment.CreateContextMenuItem(
                "コピー",
                null,
                CoreWebView2ContextMenuItemKind.Command);
            copyItem.CustomItemSelected += (_, _) =>
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(selected))
                        Clipboard.SetText(selected);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "コピー失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            var searchItem = _webView.CoreWebView2.Environment.CreateContextMenuItem(
                "検索",
                null,
                CoreWebView2ContextMenuItemKind.Command);
            searchItem.CustomItemSelected += async (_, _) =>
            {
                // Waits 120 ms and then posts to the UI thread, so the browser starts after the
                // menu item handler has returned.
                var query = (selected ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(query)) return;
                await Task.Delay(120);
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    // Percent-encodes the query so any text forms a single query value; a space,
                    // for example, becomes %20.
                    OpenExternalUrl("https://www.google.com/search?q=" + Uri.EscapeDataString(query));
                }));
            };

            var wordItem = _webView.CoreWebView2.Environment.CreateContextMenuItem(
                "単語検索",
                null,
                CoreWebView2ContextMenuItemKind.Command);
            wordItem.CustomItemSelected += async (_, _) =>
            {
                var word = (selected ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(word)) return;
                await Task.Delay(120);
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    OpenExternalUrl("https://www.weblio.jp/content/" + Uri.EscapeDataString(word));
                }));
            };

            e.MenuItems.Add(copyItem);
            e.MenuItems.Add(searchItem);
            e.MenuItems.Add(wordItem);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// async void because it is an event handler. Every exception is swallowed, so a bad message
    /// cannot end the process. Messages are JSON objects of the form {method, args} posted by the
    /// window.Android bridge. Method names must match exactly; any other name falls through the
    /// switch.
    /// </summary>
    private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Only the app's own pages may drive it; a remote page shown in the view is ignored.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var origin)
                || !string.Equals(origin.Host, VirtualHost, StringComparison.OrdinalIgnoreCase)) return;
            var json = e.WebMessageAsJson;
            // Case-insensitive binding lets the bridge's lowercase method and args keys fill
            // Method and Args.
            var msg = JsonSerializer.Deserialize<BridgeMessage>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A JSON null or an empty method is ignored.
            if (msg is null || string.IsNullOrWhiteSpace(msg.Method)) return;

            switch (msg.Method)
            {
                case "openLanguagePicker":
                    await ShowLanguagePickerAsync();
                    break;

                case "openAozoraTop":
                    await OpenAozoraTopAsync();
                    break;

                case "openAozoraPopular":
                    await OpenAozoraPopularAsync();
                    break;

                case "requestRemoveAdsPurchase":
                    MessageBox.Show(this, "Windows 版では広告・課金処理を外しています。", "情報", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;

                case "closeAozoraIndex":
                    await LoadReaderAsync(resetPosition: false);
                    break;

                case "openExternalUrl":
                {
                    // A missing argument becomes an empty string, which OpenExternalUrl ignores.
                    var url = msg.Args.Count > 0 ? msg.Args[0] : string.Empty;
                    // Runs on the thread pool after a 120 ms delay and is marshalled back with
                    // BeginInvoke, so this handler returns before the launch.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(120);
                        if (IsDisposed) return;
                        BeginInvoke(new Action(() => OpenExternalUrl(url)));
                    });
                    break;
                }

                case "setAutoFullscreen":
                {
                    var on = false;
                    if (msg.Args.Count > 0)
                    {
                        var v = msg.Args[0] ?? string.Empty;
                        // The bridge sends String(!!on), that is "true" or "false". "1" is also
                        // accepted, and anything else means off.
                        on = string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || v == "1";
                    }
                    SetAutoFullscreen(on);
                    break;
                }

                case "translateOne":
                {
                    // reqId goes back unchanged so the page can pair the reply with its request.
                    var reqId = msg.Args.Count > 0 ? msg.Args[0] : string.Empty;
                    var text = msg.Args.Count > 1 ? msg.Args[1] : string.Empty;
                    await TranslateOneAsync(reqId, text);
                    break;
                }

                case "saveTranslatedBook":
                {
                    var b64 = msg.Args.Count > 0 ? msg.Args[0] : string.Empty;
                    // A missing tag defaults to ja here, and an empty one defaults to ja again in
                    // SaveTranslatedBookAsync.
                    var tag = msg.Args.Count > 1 ? msg.Args[1] : "ja";
                    await SaveTranslatedBookAsync(b64, tag);
                    break;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only absolute http, https and mailto URLs reach the shell; anything else returns without a
    /// message. Launch errors are shown to the user, not thrown.
    /// </summary>
    private void OpenExternalUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target)
            || !(target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeMailto))
            return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception e)
        {
            MessageBox.Show(this, e.Message, "外部ブラウザ起動失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs on each 250 ms tick. In browse mode or on a non-local page it leaves fullscreen.
    /// Otherwise it reads window.P.state.auto from the page and enters or leaves fullscreen when
    /// that value differs from the current state. The busy flag, cleared in finally, skips ticks
    /// while a script call is pending.
    /// </summary>
    private async Task PollAutoFullscreenAsync()
    {
        if (_autoFullscreenPollBusy) return;
        if (IsDisposed || Disposing) return;
        var core = _webView.CoreWebView2;
        if (core == null) return;
        if (_inAozoraMode)
        {
            if (_autoFullscreenApplied) SetAutoFullscreen(false);
            return;
        }

        var url = GetCurrentUrl();
        if (string.IsNullOrWhiteSpace(url) || !IsLocalUrl(url))
        {
            if (_autoFullscreenApplied) SetAutoFullscreen(false);
            return;
        }

        _autoFullscreenPollBusy = true;
        try
        {
            // ExecuteScriptAsync returns the result as JSON text, and the double negation makes it
            // true or false.
            var result = await core.ExecuteScriptAsync("(() => { try { return !!(window.P && P.state && P.state.auto); } catch (e) { return false; } })();");
            bool auto = false;
            try
            {
                auto = JsonSerializer.Deserialize<bool>(result);
            }
            catch
            {
                // Fallback for a result that is not a plain JSON boolean, such as the quoted
                // string "true".
                auto = string.Equals((result ?? string.Empty).Trim('"'), "true", StringComparison.OrdinalIgnoreCase);
            }

            if (auto != _autoFullscreenApplied)
                SetAutoFullscreen(auto);
        }
        catch
        {
        }
        finally
        {
            _autoFullscreenPollBusy = false;
        }
    }

    /// <summary>
    /// Posts itself to the UI thread when called from another thread. Entering fullscreen saves the
    /// border style, window state, bounds and TopMost, then covers the current screen's full bounds
    /// with a borderless topmost window; leaving restores them. Both directions return early when
    /// already in the requested state, so the values are saved once per entry.
    /// </summary>
    private void SetAutoFullscreen(bool on)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetAutoFullscreen(on)));
            return;
        }

        if (on)
        {
            if (_autoFullscreenApplied) return;
            _restoreBorderStyle = FormBorderStyle;
            _restoreWindowState = WindowState;
            _restoreBounds = Bounds;
            _restoreTopMost = TopMost;
            _autoFullscreenApplied = true;

            SuspendLayout();
            FormBorderStyle = FormBorderStyle.None;
            // The window goes to Normal before Bounds is assigned, so the screen-sized bounds
            // apply to the window itself and not to its restore bounds.
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
            TopMost = true;
            ResumeLayout();
        }
        else
        {
            if (!_autoFullscreenApplied) return;
            _autoFullscreenApplied = false;
            SuspendLayout();
            TopMost = _restoreTopMost;
            FormBorderStyle = _restoreBorderStyle;
            WindowState = FormWindowState.Normal;
            // Bounds of zero size are not applied. The saved window state is applied last, so a
            // window that was maximized maximizes again.
            if (_restoreBounds.Width > 0 && _restoreBounds.Height > 0)
                Bounds = _restoreBounds;
            WindowState = _restoreWindowState;
            ResumeLayout();
        }
    }

    /// <summary>
    /// Sends the given text back to the page's window.__pochi_onTranslateOne without changing it,
    /// Base64-encoded from UTF-8 and with the request id as a JSON string.
    /// </summary>
    private async Task TranslateOneAsync(string reqId, string text)
    {
        // For example, "ab" becomes "YWI=".
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty));
        var script = $"window.__pochi_onTranslateOne({JsonSerializer.Serialize(reqId)}, {JsonSerializer.Serialize(b64)});";
        await _webView.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Replaces the current book with Base64 UTF-8 HTML from the page, then saves it together with
    /// its language; the reader is not reloaded. Invalid Base64 throws FormatException before any
    /// state changes, and the catch reports it.
    /// </summary>
    private async Task SaveTranslatedBookAsync(string bookB64, string langTag)
    {
        try
        {
            var bytes = Convert.FromBase64String(bookB64);
            _currentBookHtml = Encoding.UTF8.GetString(bytes);
            _state.BookLanguageTag = string.IsNullOrWhiteSpace(langTag) ? "ja" : langTag;
            _state.Save(_settingsPath);
            await File.WriteAllTextAsync(_savedBookPath, _currentBookHtml, Encoding.UTF8);
            MessageBox.Show(this, "本文を保存しました。", "保存完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "保存失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Defines window.Android once per document, skipping documents where it already exists, with
    /// one function per host method. Each function forwards its name and its string-converted
    /// arguments through chrome.webview.postMessage as {method, args}, the shape BridgeMessage
    /// reads. Forcing the arguments to strings lets Args bind as a list of strings.
    /// </summary>
    private string BuildBridgeScript()
    {
        return "(function(){\n  if(window.Android){ return; }\n  function send(method){\n    var args = Array.prototype.slice.call(arguments, 1);\n    try{ window.chrome.webview.postMessage({ method: method, args: args }); }catch(e){}\n  }\n  window.Android = {\n    openLanguagePicker: function(){ send('openLanguagePicker'); },\n    openAozoraTop: function(){ send('openAozoraTop'); },\n    openAozoraPopular: function(){ send('openAozoraPopular'); },\n    requestRemoveAdsPurchase: function(){ send('requestRemoveAdsPurchase'); },\n    closeAozoraIndex: function(){ send('closeAozoraIndex'); },\n    openExternalUrl: function(url){ send('openExternalUrl', String(url || '')); },\n    setAutoFullscreen: function(on){ send('setAutoFullscreen', String(!!on)); },\n    debugLog: function(s){ send('debugLog', String(s || '')); },\n    translateOne: function(reqId, text){ send('translateOne', String(reqId || ''), String(text || '')); },\n    saveTranslatedBook: function(bookB64, langTag){ send('saveTranslatedBook', String(bookB64 || ''), String(langTag || '')); }\n  };\n})();";
    }

    /// <summary>
    /// Prefers the core's Source and falls back to the control's Source when the core is missing or
    /// its Source is empty.
    /// </summary>
    private string GetCurrentUrl()
    {
        var core = _webView.CoreWebView2?.Source;
        if (!string.IsNullOrWhiteSpace(core)) return core;
        return _webView.Source?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// True for the virtual host and for file URLs. Blank or unparsable URLs also count as local,
    /// so callers skip them.
    /// </summary>
    private static bool IsLocalUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return true;
        try
        {
            var uri = new Uri(url);
            return string.Equals(uri.Host, VirtualHost, StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// False for blank or unparsable input, so it never throws.
    /// </summary>
    private static bool IsAozoraRemoteUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        try
        {
            var uri = new Uri(url);
            return string.Equals(uri.Host, "www.aozora.gr.jp", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private void UpdateToolbarVisibility()
    {
        _toolStrip.Visible = _inAozoraMode;
    }

    private void UpdateToolbarButtons()
    {
        var core = _webView.CoreWebView2;
        var currentUrl = GetCurrentUrl();
        var aozoraRemote = _inAozoraMode && IsAozoraRemoteUrl(currentUrl);

        _btnBack.Enabled = core?.CanGoBack == true;
        _btnForward.Enabled = core?.CanGoForward == true;
        _btnImport.Enabled = aozoraRemote;
        _btnOpenExternal.Enabled = _inAozoraMode && !IsLocalUrl(currentUrl);
        _btnAozora.Enabled = _inAozoraMode;
        UpdateImportAttention(aozoraRemote);
    }

    /// <summary>
    /// A running timer is not restarted, so the blink phase does not reset on every navigation
    /// event.
    /// </summary>
    private void UpdateImportAttention(bool active)
    {
        if (active)
        {
            if (!_importBlinkTimer.Enabled)
            {
                _importBlinkOn = true;
                _btnImport.ForeColor = Color.OrangeRed;
                _importBlinkTimer.Start();
            }
        }
        else
        {
            _importBlinkTimer.Stop();
            _importBlinkOn = false;
            _btnImport.ForeColor = SystemColors.ControlText;
        }
    }

    /// <summary>
    /// Alternates between two orange shades on each tick. If the button has been disabled
    /// meanwhile, it stops the timer and resets the colour.
    /// </summary>
    private void ToggleImportBlink()
    {
        if (!_btnImport.Enabled)
        {
            _importBlinkTimer.Stop();
            _importBlinkOn = false;
            _btnImport.ForeColor = SystemColors.ControlText;
            return;
        }

        _importBlinkOn = !_importBlinkOn;
        _btnImport.ForeColor = _importBlinkOn ? Color.OrangeRed : Color.DarkOrange;
    }

    /// <summary>
    /// Sets toolbar visibility first, then the button states.
    /// </summary>
    private void UpdateStatus()
    {
        UpdateToolbarVisibility();
        UpdateToolbarButtons();
    }

    /// <summary>
    /// Deserialization target for bridge messages. The defaults keep Method and Args non-null when
    /// a key is absent from the JSON.
    /// </summary>
    private sealed class BridgeMessage
    {
        public string Method { get; set; } = string.Empty;
        public List<string> Args { get; set; } = new();
    }
}
