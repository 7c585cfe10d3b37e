using System.Windows;

namespace MultiServerSync.Services;

public static class ClipboardText
{
    public static bool Copy(string text)
    {
        // The clipboard can be held by another process; failure is logged and reported as false
        // instead of thrown.
        try { Clipboard.SetText(text); return true; }
        catch (Exception ex) { AppLog.Error($"Не удалось скопировать в буфер обмена — {ex.Message}"); return false; }
    }
}
