/*
 * A fixed-size dialog lists four languages as "name (tag)", starts on the caller's current tag,
 * and after it closes SelectedTag maps the chosen row back to its tag.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AozoraMeta3.Windows;

/// <summary>Lets the reader pick the language the book is shown and translated in.</summary>
public sealed class LanguagePickerForm : Form
{
    private static readonly (string Tag, string Name)[] Languages =
    {
        ("ja", "日本語"), ("en", "English"), ("zh", "中文"), ("ko", "한국어"),
    };

    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };

    public LanguagePickerForm(string currentTag)
    {
        Text = "言語";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(320, 240);
        Font = new Font(Font.FontFamily, 12f);

        _list.Items.AddRange(Languages.Select(l => $"{l.Name} ({l.Tag})").ToArray());
        // FindIndex gives -1 for a tag not in the table, such as "fr", so Math.Max starts the list
        // on the first entry, Japanese.
        _list.SelectedIndex = Math.Max(0, Array.FindIndex(Languages, l => l.Tag == currentTag));

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 100 };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 100 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        // With right-to-left flow the first control added sits at the right edge, so Cancel ends
        // up rightmost with OK to its left.
        buttons.Controls.AddRange(new Control[] { cancel, ok });

        Controls.Add(_list);
        Controls.Add(buttons);
        // Enter and Esc close the dialog through these buttons, and their DialogResult values are
        // what it returns.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// A ListBox reports -1 when nothing is selected; Math.Max turns that into row 0, so the result
    /// is then "ja".
    /// </summary>
    public string SelectedTag => Languages[Math.Max(0, _list.SelectedIndex)].Tag;
}
