using System.Windows;
using Wpf.Ui.Controls;

namespace MultiServerSync.Views.Dialogs;

/// <summary>
/// A small FluentWindow for naming a saved snippet and writing its code.
/// </summary>
public partial class SnippetEditDialog : FluentWindow
{
    /// <summary>
    /// Trimmed so that stray spaces around the name never reach the saved snippet; the code text is
    /// returned exactly as typed.
    /// </summary>
    public string SnippetName => NameBox.Text.Trim();
    public string Code => CodeBox.Text;

    public SnippetEditDialog() => InitializeComponent();
}
