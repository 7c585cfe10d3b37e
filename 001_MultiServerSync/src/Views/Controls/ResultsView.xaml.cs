/*
 * Copy and select actions for the results grid, turning OperationResult rows into clipboard text
 * through ClipboardText.Copy.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;

using MultiServerSync.Models;
using MultiServerSync.Services;

namespace MultiServerSync.Views.Controls;

public partial class ResultsView : UserControl
{
    private void CopyMessageClick(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not OperationResult first)
            return;

        // One selected row copies its Message. With several rows selected, the first row's
        // GroupProblems is copied instead, and whitespace-only text copies nothing.
        string text = grid.SelectedItems.Count <= 1
            ? first.Message
            : first.GroupProblems;
        if (!string.IsNullOrWhiteSpace(text))
            ClipboardText.Copy(text);
    }

    private void CopyResultsClick(object sender, RoutedEventArgs e)
    {
        if (grid.Items.Count == 0)
            return;

        StringBuilder text = new();
        if (result.UsedSudo)
            text.AppendLine("Started with sudo");

        // Each result adds a name line with its host key, a status line and a blank line. A
        // failure with problems lists those; otherwise a non-empty message is added. The loop
        // reads result.Results, not the grid rows.
        foreach (OperationResult one in result.Results)
        {
            text.AppendLine($"{one.ServerName} <{one.HostKey}>");
            text.AppendLine(one.Succeeded ? "✓ Done" : "✗ Error");
            text.AppendLine();
            if (!one.Succeeded && one.GroupProblems.Length > 0)
                text.AppendLine(one.GroupProblems);
            else if (one.Message.Length > 0)
                text.AppendLine(one.Message);
        }

        // Copied as it is: names and messages keep their ampersands.
        ClipboardText.Copy(text.ToString());
    }

    private void SelectAllResultsClick(object sender, RoutedEventArgs e)
    {
        if (grid.Items.Count > 0)
            grid.SelectAll();
    }
}
