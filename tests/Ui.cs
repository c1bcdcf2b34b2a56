/*
 * Runs MainForm tests on one STA thread that takes queued actions. Run queues an action that
 * recreates the data folder, applies optional setup, shows MainForm and waits until its web view
 * reaches viewer_runtime.html. It then hands the form and its CoreWebView2 to the test. A WinForms
 * timer answers modal windows: Modal registers a one-shot handler before its action, and a modal
 * with no handler is closed and recorded so that Run and Pump fail. The other helpers find
 * controls, read files under the data folder and send JSON messages to the core.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AozoraMeta3.Windows.Tests;

/// <summary>Starts MainForm as the program does, on one UI thread, with a fresh data folder.</summary>
internal static class Ui
{
    /// <summary>
    /// Deleted and recreated at the start of each Run, so no test sees files from an earlier one.
    /// </summary>
    public static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "data");
    public static readonly string RuntimeDir = Path.Combine(DataDir, "runtime");

    // Mono's WindowsFormsSynchronizationContext posts to the first thread that used it, so every
    // test runs on this one thread.
    private static readonly BlockingCollection<Action> Work = new();
    /// <summary>
    /// A one-shot handler set by Modal. The timer clears it on use, so a second modal falls back to
    /// the unexpected-dialog path.
    /// </summary>
    private static Action<Form>? _onDialog;
    /// <summary>
    /// Remembers the last modal answered, because the timer keeps finding that modal on every 50 ms
    /// tick while it stays open.
    /// </summary>
    private static Form? _seenDialog;
    private static string? _unexpectedDialog;

    static Ui()
    {
        // Runs queued actions one at a time, in order, for the life of the process. As a
        // background thread it does not keep the test run alive.
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action<MainForm, CoreWebView2> test, Action? beforeStart = null)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
                Directory.CreateDirectory(DataDir);
                // Runs after the folder is fresh but before MainForm is built, so it can place
                // files there first.
                beforeStart?.Invoke();
                _onDialog = null;
                _unexpectedDialog = null;
                // Modal windows block the test, so they are answered from this timer: by the
                // test's handler, or closed and reported as unexpected.
                using var dialogs = new System.Windows.Forms.Timer { Interval = 50 };
                dialogs.Tick += (_, _) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                    if (dialog == null || dialog == _seenDialog) return;
                    _seenDialog = dialog;
                    var handle = _onDialog ?? (d => { _unexpectedDialog = d.Text; d.Close(); });
                    _onDialog = null;
                    handle(dialog);
                };
                dialogs.Start();
                using var form = new MainForm();
                form.Show();
                var view = All<WebView2>(form).Single();
                Pump(() => view.CoreWebView2?.Source.EndsWith("viewer_runtime.html") == true);
                test(form, view.CoreWebView2!);
                // Checked again after the test, because a modal can be closed by the timer after
                // the test's last Pump.
                Assert.True(_unexpectedDialog == null, $"unexpected dialog {_unexpectedDialog}");
                form.Close();
            }
            catch (Exception e)
            {
                error = e;
            }
            done.Set();
        });
        done.Wait();
        // Rethrows on the calling thread but keeps the stack trace from the UI thread.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Pumps the UI thread until the condition holds, failing after ten seconds.</summary>
    public static void Pump(Func<bool> until)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!until())
        {
            Assert.True(_unexpectedDialog == null, $"unexpected dialog {_unexpectedDialog}");
            Assert.True(DateTime.UtcNow < end, "timed out waiting on the UI");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs the action and answers the next modal window: handle acts on it, or it is
    /// closed. Returns the window's caption.</summary>
    public static string Modal(Action action, Action<Form>? handle = null)
    {
        string? caption = null;
        // Caption stays null until a modal is handled, so Pump fails after ten seconds if none
        // appears.
        _onDialog = dialog =>
        {
            caption = dialog.Text;
            if (handle != null) handle(dialog);
            else dialog.Close();
        };
        action();
        Pump(() => caption != null);
        return caption!;
    }

    public static T[] All<T>(Control root) where T : Control
        => root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c))).ToArray();

    public static ToolStripItem Button(MainForm form, string text)
        => All<ToolStrip>(form).Single().Items.Cast<ToolStripItem>().Single(i => i.Text == text);

    public static string Runtime(string name) => File.ReadAllText(Path.Combine(RuntimeDir, name));

    public static string Saved(string name) => File.ReadAllText(Path.Combine(DataDir, name));

    public static void Post(CoreWebView2 core, string method, params string[] args)
        => core.PostWebMessageFromPage(System.Text.Json.JsonSerializer.Serialize(new { method, args }));
}
