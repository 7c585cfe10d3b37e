/*
 * Shows the update check and runs the update. Open keeps a single instance, and CheckAsync asks
 * UpdateService, fills the version text, badge and note, and enables Update only for a runnable
 * newer version. UpdateClick checks again and runs the update. It then either saves everything and
 * shuts the app down for a restart, or shows the returned message. SetBusy and SetNote drive the
 * progress indicator and the note panel.
 */
using System.Windows;
using System.Windows.Media;

using MultiServerSync.Services;

using Wpf.Ui.Controls;

namespace MultiServerSync.Views.Dialogs;

public partial class UpdateWindow : FluentWindow
{
    public static void Open(Window owner)
    {
        // An UpdateWindow that is already open is brought forward instead of opening a second one.
        UpdateWindow existing = Application.Current.Windows.OfType<UpdateWindow>().FirstOrDefault();
        existing?.Activate();
        if (existing != null)
            return;

        new UpdateWindow
        {
            Owner = owner,
        }.Show();
    }

    private async void CheckWindowClick(object sender, RoutedEventArgs e)
    {
        await CheckAsync();
    }

    private async Task CheckAsync()
    {
        // The current version text is computed before the try, so the catch can show it too.
        string current = UpdateService.FormatVersion(UpdateService.CurrentVersion());
        try
        {
            ct.Text = "Checking the update server…";
            ParseResult info = await UpdateService.CheckAsync();
            // When nothing is published, the publish panel is hidden and only the current version
            // is shown.
            if (!info.Found)
            {
                stPublish.Visibility = Visibility.Collapsed;
                version.Text = "Current: " + current;
                ct.Text = "No update is published on the server.";
            }
            else
            {
                stPublish.Visibility = Visibility.Visible;
                ReadyUpdate ready =
                    UpdateService.CheckReady(info);

                string publish = info.Date;
                // The server's date is reformatted as "dd.MM.yyyy HH:mm" when DateTime.TryParse in
                // the current culture accepts it; otherwise the raw text is shown.
                if (DateTime.TryParse(info.Date, out DateTime when))
                    publish = when.ToString("dd.MM.yyyy HH:mm");

                version.Text = "Current: " + current
                    + "\nOn the server: " + info.Version
                    + "  (" + info.Title + ", " + publish + ")";

                // There are three outcomes: not runnable (amber badge, reason in the note),
                // already current (green badge, note cleared), or ready (amber badge, note asks to
                // press Update).
                if (!ready.Ok)
                {
                    ShowBadge(false);
                    ct.Text = "There is an update, but it cannot be run.";
                    SetNote(DataService.SelfUpdater + " "
                        + ready.Reason);
                }
                else if (ready.Current)
                {
                    ShowBadge(true);
                    ct.Text = "This is the latest version.";
                    SetNote(string.Empty);
                }
                else
                {
                    ShowBadge(false);
                    ct.Text = TopicLang.Tr(info);
                    SetNote(DataService.SelfUpdater
                        + " is ready — press Update");
                }

                // Update is enabled only when the update is runnable and newer than this version.
                btUpdate.IsEnabled = ready.Ok
                    && !ready.Current;
            }

            return;
        }
        catch (Exception exception)
        {
            // On failure the current version and the error are shown, while the badge and publish
            // panel keep their earlier state.
            version.Text = "Current: " + current;
            ct.Text = "Could not contact the update server: "
                + exception.Message;
        }
    }

    private async void UpdateClick(object sender, RoutedEventArgs e)
    {
        // The object WindowLifetime.Track returns is disposed when the handler ends.
        using var lifetime = WindowLifetime.Track(this);
        SetBusy(true);
        try
        {
            SetNote(DataService.SelfUpdater + " is downloading "
                + DataService.SelfUpdater + ".");
            // The server is checked again here rather than reusing the earlier result, and
            // UpdateAsync gets this fresh result.
            ParseResult info =
                await UpdateService.CheckAsync();
            DataService.RestartOrder order =
                await UpdateService.UpdateAsync(info);

            if (order.Restart)
            {
                // Servers, workspaces and settings are all written before shutdown, whether or not
                // anything was marked dirty.
                AppState.Current.SaveAll();
                AppLog.Info(DataService.AppName
                    + " closes so the update can run.");
                SetNote("Restarting now so the update can run.");
                // The note stays visible for 1.2 seconds before Application.Shutdown is called.
                await Task.Delay(1200);
                Application.Current.Shutdown();
                return;
            }

            Wpf.Ui.Controls.MessageBox dialog = new()
            {
                Owner = this,
                Title = "Update",
                Content = UiText.Block(order.Message),
                PrimaryButtonText = "OK",
            };
            await dialog.ShowDialogAsync();
            SetNote(order.Message);
        }
        catch (Exception exception)
        {
            SetNote(exception.Message);
            // Errors go to the note and to AppLog as a warning.
            AppLog.Warn(exception.Message);
        }
        finally
        {
            // SetBusy(false) hides the indicator but leaves btUpdate disabled; only CheckAsync
            // enables it again.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        if (busy)
        {
            btUpdate.IsEnabled = false;
            indicator.Visibility = Visibility.Visible;
            Indeterminate.Start(indicator);
            return;
        }

        indicator.Visibility = Visibility.Collapsed;
        Indeterminate.Stop(indicator);
    }

    private void SetNote(string text)
    {
        note.Text = text;
        // Whitespace-only text hides the note panel.
        stNote.Visibility = text.Trim().Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }

    // Stamps the check result clearly at the top: a bordered
    // + green capsule with a check mark when the app is up to
    // date, or an amber exclamation when there is an update.
    // Uses plain-language wording so nothing has to be decoded.
    private void ShowBadge(bool current)
    {
        // Only the amber branch sets FontSize and FontWeight; the green branch changes the font
        // family, glyph, caption and colors.
        if (current)
        {
            stamp.BorderBrush = (Brush)Application.Current.Resources[
                "SystemFillColorSuccessBrush"];
            mark.FontFamily = new FontFamily("Segoe MDL2 Assets");
            mark.Text = "\uE73E";
            mark.Foreground = (Brush)Application.Current.Resources[
                "SystemFillColorSuccessBrush"];
            caption.Text = "Up to date";
            caption.Foreground = (Brush)Application.Current.Resources[
                "SystemFillColorSuccessBrush"];
        }
        else
        {
            stamp.BorderBrush = (Brush)Application.Current.Resources[
                "SystemFillColorCautionBrush"];
            mark.FontFamily = new FontFamily("Segoe UI Variable");
            mark.FontSize = 12;
            mark.FontWeight = FontWeights.Black;
            mark.Text = "!";
            mark.Foreground = (Brush)Application.Current.Resources[
                "SystemFillColorCautionBrush"];
            caption.Text = "Update available";
            caption.Foreground = (Brush)Application.Current.Resources[
                "SystemFillColorCautionBrush"];
        }
    }
}
