using System.Collections.ObjectModel;

namespace MultiServerSync.Models;

/// Сохранённая запись списка выгрузки.
public sealed class SavedTransferItem
{
    /// Путь к файлу или папке.
    public string Path { get; set; } = string.Empty;

    /// Отмечен ли к выгрузке.
    public bool IsSelected { get; set; } = true;
}

/// Настройки приложения: тема, лимиты, история, размеры окон. То, что переживает перезапуск.
public sealed class AppSettings
{
    /// Проверить контрольные суммы файлов после копирования.
    public bool VerifyChecksums { get; set; }

    /// Писать вывод в файл лога - по умолчанию выключено.
    public bool KeepOutputLog { get; set; }

    /// <summary>
    /// Moves value to the front of list with exact, case-sensitive matching, then trims to limit.
    /// For example, pushing "ls" onto ["a","ls","b"] gives ["ls","a","b"].
    /// </summary>
    public void PushHistory(ObservableCollection<string> list, string value, int limit = 25)
    {
        // Blank or whitespace input leaves the list unchanged, so empty entries never reach the
        // history.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Walks backwards so RemoveAt does not shift the indexes still to be checked, and every
        // earlier copy is removed.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (string.Equals(list[i], value, StringComparison.Ordinal))
            {
                list.RemoveAt(i);
            }
        }

        list.Insert(0, value);
        // A limit of zero or less empties the list, including the value that was just inserted.
        while (list.Count > limit)
        {
            list.RemoveAt(list.Count - 1);
        }
    }

    /// "Dark" или "Light".
    public string Theme { get; set; } = "Dark";

    /// Сколько серверов обрабатываются одновременно.
    public int MaxParallel { get; set; } = 8;

    /// Таймаут подключения, секунд.
    public int ConnectTimeoutSeconds { get; set; } = 20;

    /// Таймаут выполнения команды, секунд.
    public int CommandTimeoutSeconds { get; set; } = 600;

    /// Перезаписывать файлы на серверах без спроса.
    public bool OverwriteFiles { get; set; } = true;

    /// Сохранять даты файлов при копировании.
    public bool PreserveTimestamps { get; set; } = true;

    /// Добавленные к выгрузке файлы и папки.
    public List<SavedTransferItem> CopyList { get; set; } = new();

    /// Куда копировали последний раз.
    public string LastRemotePath { get; set; } = "/";

    /// Все вводившиеся пути.
    public ObservableCollection<string> RemotePathHistory { get; set; } = new();

    /// Все вводившиеся команды.
    public ObservableCollection<string> CommandHistory { get; set; } = new();

    /// Справочник команд.
    public ObservableCollection<CommandSnippet> CommandBook { get; set; } = new();

    /// С какого сервера открывать обозреватель файлов.
    public string BrowseServerId { get; set; } = string.Empty;

    /// Запомненный размер окна.
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 820;

    /// Запомненный размер обозревателя.
    public double BoardWidth { get; set; } = 760;
    public double BoardHeight { get; set; } = 560;

    /// Запомненная высота панели лога.
    public double LogPanelHeight { get; set; } = 220;

    /// Был ли лог открыт. По умолчанию открыт.
    public bool LogPanelVisible { get; set; } = true;

    /// Сортировка списков, запоминается между запусками: ключ - грид, значение - "ИмяПоля:направление".
    public Dictionary<string, string> GridSort { get; set; } = new();

    /// Размер окна вывода.
    public double OutputWidth { get; set; } = 900;
    public double OutputHeight { get; set; } = 620;
}
