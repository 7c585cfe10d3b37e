// Новый/изменённый фрагмент команд: краткое имя и сама команда.

using System;
using System.Windows;
using System.Windows.Controls;
using MultiServerSync.Models;

namespace MultiServerSync.Views.Dialogs;

/// <summary>
/// Имя и код фрагмента. Показывает, сколько фрагмент весит: на сервере сотня строк
/// занятого вывода забивает экран, и это видно заранее.
/// </summary>
public partial class SnippetEditDialog
{
    public SnippetEditDialog(string title, string name, string code)
    {
        InitializeComponent();
        Title = title;

        NameBox.Text = name;
        CodeBox.Text = code;

        // Recounted on every edit, so the size line stays current while typing; the call below
        // fills it before the first edit.
        CodeBox.TextChanged += (_, _) => ShowSize();
        ShowSize();

        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>Краткое имя фрагмента без лишних пробелов по краям.</summary>
    public string SnippetName => NameBox.Text.Trim();

    /// <summary>
    /// Команда целиком. Пробелы по краям убираем: лишний перевод строки иначе уходил бы
    /// в каждое выполнение отдельной пустой командой.
    /// </summary>
    public string Code => CodeBox.Text.Trim();

    /// <summary>
    /// Строка размера под кодом: число символов и строк. Пересчитывается на каждую букву.
    /// </summary>
    private void ShowSize()
    {
        var code = CodeBox.Text ?? string.Empty;
        // Lines are counted by '\n', so "a\nb\n" gives 3: a trailing newline counts as an extra
        // empty line. An empty box shows nothing rather than zeros.
        SizeText.Text = code.Length == 0 ? string.Empty : $"символов: {code.Length} · строк: {code.Split('\n').Length}";
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Validation runs on the trimmed values, so a name or command of only spaces is refused
        // and focus goes to the field to fix.
        if (string.IsNullOrWhiteSpace(SnippetName))
        {
            NameBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(Code))
        {
            CodeBox.Focus();
            return;
        }

        // Setting DialogResult only works for a window shown with ShowDialog; the caller reads
        // SnippetName and Code after true.
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
