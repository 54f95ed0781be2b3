/*
 * Appends exception reports to one log file per day under a "logs" folder, and lets callers find
 * the newest file and read or overwrite a file. Log writes under a lock and then raises
 * ErrorLogged with the file path and context. Any failure in that sequence, including a throwing
 * handler, is swallowed, so Log never throws to its caller.
 */
using System.IO;
using ProjectManager.Models;

namespace ProjectManager.Services;

public static class ErrorLogService
{
    /// <summary>
    /// Serialises appends from concurrent Log calls so their entries do not interleave within a
    /// file.
    /// </summary>
    private static readonly Lock SyncRoot = new();

    public static event EventHandler<ErrorLogWrittenEventArgs>? ErrorLogged;

    public static void Log(Exception exception, string context, string? rootPath = null)
    {
        try
        {
            var logsPath = GetLogsPath(rootPath);
            Directory.CreateDirectory(logsPath);
            // The file name uses the local date, while the entry header uses UTC in ISO 8601
            // round-trip form, so near midnight the two dates can differ.
            var path = Path.Combine(logsPath, $"{DateTime.Today:yyyy-MM-dd}.log");
            var entry = new System.Text.StringBuilder()
                .AppendLine($"[{DateTime.UtcNow:O}] {context}")
                .AppendLine(exception.ToString())
                .AppendLine();

            using (SyncRoot.EnterScope())
            {
                File.AppendAllText(path, entry.ToString());
            }

            // Raised after the lock is released, with a null sender because the class is static.
            ErrorLogged?.Invoke(null, new ErrorLogWrittenEventArgs(path, context));
        }
        catch
        {
            // Logging is best-effort only.
        }
    }

    public static string GetLogsPath(string? rootPath = null)
    {
        var effectiveRootPath = rootPath ?? Parameters.GetDefaultSavePath();
        return Path.Combine(effectiveRootPath, "logs");
    }

    public static string? GetLatestLogPath(string? rootPath = null)
    {
        var logsPath = GetLogsPath(rootPath);
        if (!Directory.Exists(logsPath))
        {
            return null;
        }

        // "Latest" means the most recently written file, not the date in the file name.
        return Directory.EnumerateFiles(logsPath, "*.log")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    public static string ReadLog(string path)
    {
        return File.ReadAllText(path);
    }

    public static void WriteLog(string path, string content)
    {
        File.WriteAllText(path, content);
    }
}

public sealed class ErrorLogWrittenEventArgs(string path, string context) : EventArgs
{
    public string Path { get; } = path;

    public string Context { get; } = context;
}
