// Stand-in for the WebView2 core types, which need Windows and the Edge runtime. It renders nothing
// and runs no script: it keeps the navigation history, raises the events in their order, and lets a
// test act as the page (PostWebMessageFromPage, ExecutedScripts, RequestContextMenu, Select).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Allow }

public enum CoreWebView2ContextMenuItemKind { Command }

public class CoreWebView2Environment
{
    /// <summary>
    /// Both folders are ignored and the task is already complete; WebView2's own CreateAsync loads
    /// the installed Edge runtime and fails when none is found.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        => Task.FromResult(new CoreWebView2Environment());

    /// <summary>
    /// The icon stream and the kind are dropped and only the label is kept, whereas WebView2 builds
    /// the item from all three.
    /// </summary>
    public CoreWebView2ContextMenuItem CreateContextMenuItem(string label, Stream? iconStream, CoreWebView2ContextMenuItemKind kind)
        => new(label);
}

public class CoreWebView2Settings
{
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public class CoreWebView2
{
    private readonly List<string> _history = new();
    private readonly List<string> _documentScripts = new();
    private int _index = -1;

    internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<object>? HistoryChanged;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public string Source => _index >= 0 ? _history[_index] : "about:blank";
    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index < _history.Count - 1;

    /// <summary>Every script run in the page so far, document-created scripts included.</summary>
    public List<string> ExecutedScripts { get; } = new();

    /// <summary>
    /// The starting and completed events are raised, and the history updated, before Navigate
    /// returns; in WebView2 navigation carries on after the call and these events arrive later.
    /// </summary>
    public void Navigate(string uri) => Go(uri, -1);
    public void GoBack() { if (CanGoBack) Go(_history[_index - 1], _index - 1); }
    public void GoForward() { if (CanGoForward) Go(_history[_index + 1], _index + 1); }

    /// <summary>
    /// The body is empty, so no host name is mapped; in WebView2 requests to that host are served
    /// from the folder.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        _documentScripts.Add(javaScript);
        return Task.FromResult(_documentScripts.Count.ToString());
    }

    /// <summary>No page runs here, so every script answers the JSON null.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        ExecutedScripts.Add(javaScript);
        return Task.FromResult("null");
    }

    /// <summary>Acts as the current page's chrome.webview.postMessage with an object already in JSON.</summary>
    public void PostWebMessageFromPage(string webMessageAsJson)
        => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson));

    /// <summary>Acts as a right click on the page with the given text selected; returns the menu to be shown.</summary>
    public IList<CoreWebView2ContextMenuItem> RequestContextMenu(string selectionText)
    {
        var e = new CoreWebView2ContextMenuRequestedEventArgs(selectionText,
            new List<CoreWebView2ContextMenuItem> { new("copy") });
        ContextMenuRequested?.Invoke(this, e);
        return e.MenuItems;
    }

    private void Go(string uri, int historyIndex)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;

        if (historyIndex < 0)
        {
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add(uri);
            historyIndex = _history.Count - 1;
        }
        _index = historyIndex;
        ExecutedScripts.AddRange(_documentScripts);
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
    {
        Source = source;
        WebMessageAsJson = webMessageAsJson;
    }

    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public class CoreWebView2ContextMenuTarget
{
    internal CoreWebView2ContextMenuTarget(string selectionText) => SelectionText = selectionText;
    public string SelectionText { get; }
}

public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
{
    internal CoreWebView2ContextMenuRequestedEventArgs(string selectionText, IList<CoreWebView2ContextMenuItem> menuItems)
    {
        ContextMenuTarget = new CoreWebView2ContextMenuTarget(selectionText);
        MenuItems = menuItems;
    }

    public CoreWebView2ContextMenuTarget ContextMenuTarget { get; }
    public IList<CoreWebView2ContextMenuItem> MenuItems { get; }
}

public class CoreWebView2ContextMenuItem
{
    internal CoreWebView2ContextMenuItem(string label) => Label = label;

    public event EventHandler<object>? CustomItemSelected;
    public string Label { get; }

    /// <summary>Acts as the user picking this item from the shown menu.</summary>
    public void Select() => CustomItemSelected?.Invoke(this, EventArgs.Empty);
}
