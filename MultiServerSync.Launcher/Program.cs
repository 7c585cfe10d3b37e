using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Wpf.Ui.Markup;

namespace MultiServerSync.Launcher;

/// <summary>
/// Лаунчер MultiServerSync: один-единственный файл с известным именем
/// (<c>MultiServerSync.exe</c>) стоит поверх зелёной папки, запускает программу
/// из <c>Data\</c> и обновляет её между запусками.
/// Терминал не открывает.<para/>
/// Обновление: рядом с данными лежит папка <c>Update\staged\</c> (готовый
/// <c>update.json</c>, новая <c>Data\</c> и, если он меняется, новый
/// <c>MultiServerSync.exe</c>). Лаунчер ждёт закрытия программы, переносит
/// прежнюю <c>Data\</c> в <c>Data.old\</c>, ставит на её место новую и удаляет
/// старые файлы. <c>UserData\</c> он не трогает.
/// </summary>
internal static class Program
{
    private const string Product = "MultiServerSync";

    private const string LauncherName = "MultiServerSync.exe";

    private const string AppExeName = "MultiServerSync.App.exe";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    [STAThread]
    private static int Main(string[] args)
    {
        string root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string dataDir = Path.Combine(root, "Data");

        // Два следа прерванного обновления: Data.old — при падении до сборки
        // новой Data, MultiServerSync.exe.old — при падении до самозамены.
        CleanLeftovers(root);

        // Свою командную строку лаунчер передаёт в программу как есть; флаг
        // --apply-update (так лаунчер перезапускается после обновления) отделяется.
        var (appliedPid, programArgs) = SplitArgs(args);

        // Свежескачанное обновление — сначала ставим его, потом запускаем программу.
        string staged = Path.Combine(root, "Update", "staged");
        // Set only when the launcher renamed itself and the new copy was put in place; holds the
        // path of the old copy, which is deleted after this process exits.
        string? oldLauncher = null;

        // update.json is the marker of a finished download; without it the install window is never
        // shown and the program starts right away.
        if (File.Exists(Path.Combine(staged, "update.json")))
        {
            var app = new Application
            {
                ShutdownMode = ShutdownMode.OnMainWindowClose // программу лаунчер запустит сам
            };
            app.Resources.MergedDictionaries.Add(new ThemesDictionary { Theme = ApplicationTheme.Dark });
            app.Resources.MergedDictionaries.Add(new ControlsDictionary());
            ApplyTheme(root); // тема берётся из настроек приложения, они в UserData\

            // Окно установки показывает этапы и прогресс; само обновление
            // работает в его фоновом потоке (Run) и только перерисовывает шаги.
            var install = new InstallWindow(window => ApplyUpdate(window, root, staged, appliedPid, out oldLauncher));
            // Blocks until the install window closes; the program is started afterwards whether
            // the update succeeded or failed.
            app.Run(install);
        }

        string appExe = Path.Combine(dataDir, AppExeName);
        if (!File.Exists(appExe))
        {
            Message("Не найден файл программы:\n" + appExe +
                    "\n\nПроверьте, что рядом с этим лаунчером есть папка Data с содержимым программы.");
            return 2;
        }

        try
        {
            var info = new ProcessStartInfo(appExe) { WorkingDirectory = dataDir, UseShellExecute = false };
            foreach (string arg in programArgs)
                info.ArgumentList.Add(arg);
            // The process is not awaited: the launcher exits right after starting it.
            Process.Start(info);
        }
        catch (Exception ex)
        {
            Message("Не удалось запустить программу:\n" + ex.Message);
            return 1;
        }

        // Старый лаунчер ещё выполняется, как и любой загруженный .NET-файл,
        // с диска — удалить его можно только после выхода.
        if (oldLauncher is not null)
            DeleteAfterExit(oldLauncher);
        return 0;
    }

    private static void ApplyTheme(string root)
    {
        string theme = "Dark";
        try
        {
            string settings = Path.Combine(root, "UserData", "settings.json");
            // A missing or broken settings.json throws here and the catch below keeps the Dark
            // default.
            using var doc = JsonDocument.Parse(File.ReadAllText(settings));
            if (doc.RootElement.TryGetProperty("Theme", out var node) && node.ValueKind == JsonValueKind.String)
                theme = node.GetString() ?? theme;
        }
        catch
        {
            // Тема по умолчанию; нечитаемый settings.json не мешает обновлению.
        }

        switch (theme)
        {
            case "Light": ApplicationThemeManager.Apply(ApplicationTheme.Light, WindowBackdropType.Mica, updateAccent: true); break;
            case "System": ApplicationThemeManager.ApplySystemTheme(); break;
            // Any value other than "Light" or "System", including a missing one, gives the dark
            // theme.
            default: ApplicationThemeManager.Apply(ApplicationTheme.Dark, WindowBackdropType.Mica, updateAccent: true); break;
        }
    }

    /// <summary>
    /// Ставит staged-обновление. Каждый шаг виден в окне (<paramref name="window"/>).
    /// При ошибке программа запустится в прежней версии: rollback переносом папок
    /// только в начале, а при ошибке самозамены стоит программа уже новая.
    /// </summary>
    private static bool ApplyUpdate(InstallWindow window, string root, string staged,
                                    int pid, out string? oldLauncher)
    {
        oldLauncher = null;
        string dataDir = Path.Combine(root, "Data");
        string newDir = Path.Combine(staged, "Data");
        string backup = Path.Combine(root, "Data.old");
        string self = Path.Combine(root, LauncherName);
        string newSelf = Path.Combine(staged, LauncherName);

        window.Step(3);  // скачано, распаковано, проверено
        window.Progress("Ждём, пока программа закроется…");

        // 1. Ждём, пока программа выйдет: иначе часть прежних файлов мы не сможем удалить.
        if (pid > 0) WaitForExit(pid);
        if (!WaitUntilFree(Path.Combine(dataDir, AppExeName), TimeSpan.FromSeconds(30)))
            return Fail(window, "программа не закрылась за 30 секунд — папка Data занята");

        // 2. Проверяем готовую подпапку, только после этого трогаем текущую.
        if (!File.Exists(Path.Combine(newDir, AppExeName)))
            return Fail(window, "в подготовленной папке Data нет " + AppExeName);

        // 3. Освобождаем путь Data: переносим текущую папку рядом, потом вернём в случае неудачи.
        window.Step(4, "Убираем старую папку Data…");
        // A Data.old left from an earlier run would block the move below.
        DeleteDirectory(backup);
        if (Directory.Exists(dataDir))
        {
            try
            {
                ClearReadOnly(new DirectoryInfo(dataDir));
                // A move rather than a delete, so Rollback can put the old folder back if the new
                // one fails to go in.
                Directory.Move(dataDir, backup);
            }
            catch (Exception ex)
            {
                return Fail(window, "не удалось убрать прежнюю папку Data: " + ex.Message);
            }
        }

        // 4. Лаунчер сам — единственный файл верхнего уровня: заменяем, если в архиве он другой.
        bool selfReplace = File.Exists(newSelf) && !SameFile(newSelf, self);
        if (selfReplace)
        {
            window.Progress("Убираем старый " + LauncherName + "…");
            try
            {
                string stale = self + ".old";
                if (File.Exists(stale))
                    File.Delete(stale);
                // A running executable can usually be renamed but not overwritten, so the old copy
                // is moved aside first to free the name.
                File.Move(self, stale);
                oldLauncher = stale;
            }
            catch
            {
                // Старый лаунчер занят (антивирус, перезапуск встал на паузу) —
                // обновим его в другой раз; программа всё равно запустится.
                selfReplace = false;
            }
        }

        // 5. Переносим новую Data (раз в пределах одного устройства перенос выполняется как переименование, то файлы не копируются).
        window.Step(5, "Ставим новую папку Data…");
        try
        {
            Directory.Move(newDir, dataDir);
        }
        catch (Exception ex)
        {
            // Only this failure restores the old Data; after this point the new Data stays even if
            // later steps fail.
            Rollback(dataDir, backup, self, oldLauncher);
            oldLauncher = null;
            return Fail(window, "не удалось поставить новую папку Data: " + ex.Message);
        }

        // 6. Заменяем лаунчер и сносим Data.old.
        if (selfReplace)
        {
            window.Progress("Ставим новый " + LauncherName + "…");
            try { File.Copy(newSelf, self, overwrite: true); }
            catch
            {
                // Non-fatal: data is already new; the old launcher is put back.
                try
                {
                    // Puts the old launcher back under its name; if this also fails, no file stays
                    // under the launcher name until a later update replaces it.
                    File.Move(oldLauncher!, self);
                }
                catch { }
                // Cleared so Main doesn't schedule deletion of a file that is now the live
                // launcher again.
                oldLauncher = null;
            }
        }

        window.Step(6, "Удаляем старые файлы…");
        // Runs only after the new Data is in place; a failed delete is ignored and CleanLeftovers
        // retries on the next start.
        DeleteWithProgress(backup, window);

        window.Progress("Удаляем временную папку Update…");
        // Removing Update also removes update.json, so the next start doesn't apply the same
        // update again.
        DeleteDirectory(Path.Combine(root, "Update"));

        window.Step(7, "Запускаем " + Product + "…");
        // Keeps the last step visible for a moment before the window closes.
        Thread.Sleep(600);
        return true;
    }

    /// <summary>Показывает причину в окне (оно закрывается кнопкой «Запустить») и возвращает false.</summary>
    private static bool Fail(InstallWindow window, string reason)
    {
        window.Fail("Обновление не установилось: " + reason +
                  ".\n\nПрограмма запустится в прежней версии, скачанное обновление " +
                  "осталось в папке Update и установится при следующем запуске.");
        return false;
    }

    private static void Rollback(string dataDir, string backup, string self, string? selfOld)
    {
        try
        {
            if (!Directory.Exists(dataDir) && Directory.Exists(backup))
                Directory.Move(backup, dataDir);
        }
        catch
        {
        }

        if (selfOld is not null)
        {
            try
            {
                // A launcher already at the path is never overwritten with the old one.
                if (!File.Exists(self)) File.Move(selfOld, self);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Удаление крупной папки с отображением прогресса: каждый файл — шаг в окне.
    /// (<see cref="DeleteDirectory"/> всё равно сносит папку целиком.)
    /// </summary>
    private static void DeleteWithProgress(string path, InstallWindow window)
    {
        if (!Directory.Exists(path)) return;
        try
        {
            ClearReadOnly(new DirectoryInfo(path));
            string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            for (int n = 0; n < files.Length; n++)
            {
                // A locked file is skipped; the final DeleteDirectory and the next start's
                // CleanLeftovers get another chance at it.
                try { File.Delete(files[n]); } catch { }
                // The window is refreshed every 10 files and on the last one: with 25 files at n =
                // 0, 10, 20 and 24, showing 1, 11, 21 and 25 of 25.
                if (n % 10 == 0 || n == files.Length - 1)
                    window.Progress($"Удаляем старые файлы: {n + 1} из {files.Length}", (n + 1) * 100.0 / files.Length);
            }
        }
        catch
        {
        }
        DeleteDirectory(path);
    }

    /// <summary>
    /// Удаляет уже выгруженный файл после завершения текущего лаунчера:
    /// до этого он загружен в процесс как обычный .NET-файл.
    /// </summary>
    private static void DeleteAfterExit(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo("cmd.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + path + "\""
            });
        }
        catch
        {
            // Останется обычный файл (MultiServerSync.exe.old); CleanLeftovers
            // удалит его при следующем запуске.
        }
    }

    /// <summary>
    /// Ждёт, пока пропадёт блокировка на exe программы: <c>WaitForExit</c> срабатывает
    /// до того, как Windows полностью освободит загруженный файл.
    /// </summary>
    private static bool WaitUntilFree(string probe, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        // A file that doesn't exist counts as free, so a Data folder without the exe doesn't block
        // the update.
        while (File.Exists(probe))
        {
            try
            {
                // Opening with FileShare.None succeeds only when no other process holds the file
                // open.
                using (File.Open(probe, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return true;
            }
            catch
            {
                // The deadline is checked only after a failed open, so one more attempt is always
                // made after the timeout is reached.
                if (DateTime.UtcNow >= deadline) return false;
                Thread.Sleep(300);
            }
        }
        return true;
    }

    private static void WaitForExit(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // Waits at most 30 seconds; if the process is still running, WaitUntilFree decides
            // through its own timeout.
            process.WaitForExit(30_000);
        }
        catch
        {
            // Процесс уже завершился.
        }
    }

    /// <summary>
    /// Отделяет технические аргументы лаунчера (<c>--apply-update &lt;pid&gt;</c> —
    /// так он перезапускается после обновления) от аргументов программы, которые
    /// тот передаёт как есть.
    /// </summary>
    private static (int AppliedPid, List<string> Remaining) SplitArgs(string[] args)
    {
        int appliedPid = 0;
        var rest = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--apply-update", StringComparison.OrdinalIgnoreCase))
            {
                // When no number follows the flag, the flag is dropped, the next argument stays
                // with the program arguments, and the pid stays 0.
                if (i + 1 < args.Length && int.TryParse(args[i + 1], out int parsed))
                {
                    appliedPid = parsed;
                    i++;
                }
            }
            else
            {
                rest.Add(args[i]);
            }
        }
        return (appliedPid, rest);
    }

    /// <summary>Следы прерванного обновления: старые Data и лаунчер (после самозамены).</summary>
    private static void CleanLeftovers(string root)
    {
        DeleteDirectory(Path.Combine(root, "Data.old"));
        try
        {
            // Top level only: removes every *.old file beside the launcher, not just
            // MultiServerSync.exe.old.
            foreach (string file in Directory.GetFiles(root, "*.old"))
            {
                try { File.Delete(file); } catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// true, если <paramref name="first"/> и <paramref name="second"/> — один и тот же файл.
    /// </summary>
    private static bool SameFile(string first, string second)
    {
        try
        {
            if (!File.Exists(first) || !File.Exists(second)) return false;
            // Comparing lengths first avoids reading both files in full when the sizes differ.
            if (new FileInfo(first).Length != new FileInfo(second).Length) return false;
            return File.ReadAllBytes(first).AsSpan().SequenceEqual(File.ReadAllBytes(second));
        }
        catch
        {
            // An unreadable file counts as different, so the replacement is still tried.
            return false;
        }
    }

    private static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                ClearReadOnly(new DirectoryInfo(path));
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }

    private static void ClearReadOnly(DirectoryInfo dir)
    {
        // Sets the folder's attributes to Directory alone, dropping read-only and any other flags.
        dir.Attributes = FileAttributes.Directory;
        foreach (var f in dir.GetFiles())
            f.Attributes = FileAttributes.Normal;
        foreach (var d in dir.GetDirectories())
            ClearReadOnly(d);
    }

    /// <summary>
    /// 0x10 is MB_ICONERROR with a single OK button; this runs outside WPF, so it also works when
    /// no Application exists.
    /// </summary>
    private static void Message(string text) => MessageBoxW(0, text, Product, 0x10);
}
