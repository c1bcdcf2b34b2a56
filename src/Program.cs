/*
 * Starts the Windows Forms message loop on an STA thread with MainForm as its window.
 */
using System;
using System.Windows.Forms;

namespace AozoraMeta3.Windows;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}
