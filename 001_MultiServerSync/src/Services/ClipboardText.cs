using System.Windows;
using System.Windows.Threading;

namespace MultiServerSync.Services;

public static partial class ClipboardText
{
    // Copies the text as it is (ampersands included); returns
    // whether it reached the clipboard.
    public static bool Copy(string text)
    {
        // Nothing is copied once the application is shutting down.
        if (Application.Current.Dispatcher.HasShutdownStarted)
            return false;

        // The clipboard is used from the UI thread only; from any
        // other thread, wait for it in a dispatcher frame.
        if (Application.Current.Dispatcher.CheckAccess())
            return Copy(text, MainWindow.Instance);

        // Runs a nested dispatcher frame until the copy finishes, so the caller gets the real
        // result.
        bool copied = false;
        DispatcherFrame frame = new();
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                copied = Copy(text, MainWindow.Instance);
            }
            finally
            {
                // Ends the frame even if the copy throws, so the waiting thread is never left
                // stuck.
                frame.Continue = false;
            }
        });

        Dispatcher.PushFrame(frame);
        return copied;
    }
}
