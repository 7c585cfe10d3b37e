/*
 * Shows a prompt with a prefilled text box and reports through DialogResult whether the user
 * confirmed, so the caller can then read the entered text.
 */
using System.Windows;

namespace MultiServerSync.Views.Dialogs;

public partial class InputDialog : Wpf.Ui.Controls.FluentWindow
{
    public InputDialog(string title, string prompt, string initialValue = "")
    {
        InitializeComponent();

        Title = title;
        PromptText.Text = prompt;
        ValueBox.Text = initialValue;

        // Focus and select-all wait for Loaded, so that typing right away replaces the prefilled
        // value.
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    /// <summary>
    /// Trims surrounding whitespace, so input of only spaces comes back as an empty string.
    /// </summary>
    public string Value => ValueBox.Text.Trim();

    private void OnOk(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
