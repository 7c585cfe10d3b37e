namespace MultiServerSync.Services;

/// <summary>
/// Параметры заливки.
/// <para>
/// <see cref="Overwrite"/> — заменить файлы на сервере.
/// </para>
/// <para>
/// <see cref="PreserveTimestamps"/> — передать исходное «изменён» и «доступ».
/// </para>
/// <para>
/// <see cref="MatchByDate"/> / <see cref="MatchByHash"/> — не лить файл, который <i>уже есть и
/// совпадает</i>: по дате последнего изменения и/или по содержимому.
/// </para>
/// </summary>
public sealed record UploadOptions(
    bool Overwrite,
    bool PreserveTimestamps,
    bool MatchByDate,
    bool MatchByHash)
{
    /// <summary>Сверять хоть каким-то признаком (дата или хэш) — и лить только то, что отличается.</summary>
    public bool Matching => MatchByDate || MatchByHash;
}

/// <summary>Итог заливки набора файлов.</summary>
public sealed record UploadStats(
    int FilesSent,
    int FilesSkipped,
    int FilesUpToDate,
    int DirsCreated,
    long BytesSent,
    IReadOnlyList<UploadedFile> Files);

/// <summary>Один файл, который отправили на сервер.</summary>
public sealed record UploadedFile(string LocalPath, string RemotePath, long Size);

/// <summary>
/// Исход команды, выполненной на сервере.
/// </summary>
public sealed record CommandOutcome(
    int? ExitCode,
    string StdOut,
    string StdErr,
    bool TimedOut,
    string? ExitSignal)
{
    /// <summary>
    /// Почему команда не успела штатно завершиться. <c>null</c>, если она не была прервана:
    /// ни таймаута, ни сигнала.
    /// </summary>
    public string? Interruption
        => TimedOut
            ? "команда не успела завершиться — ждать перестали"
            : string.IsNullOrWhiteSpace(ExitSignal)
                ? null
                : $"команду оборвало на сервере (сигнал {ExitSignal})";
}
