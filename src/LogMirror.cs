/*
 * Mirrors every BepInEx log event into a timestamped file, and starts only when the parent of the
 * fixed development folder exists on this machine. Start runs the check, opens the file, writes a
 * header line, trims old files and registers the instance as a listener. After that, LogEvent and
 * Mark append through the shared writer, and Dispose unregisters the listener and closes the
 * writer. A write failure sets the writer to null, which quietly ends mirroring for the rest of
 * the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;

namespace RepoMapFix;

// BepInEx のログをファイルへ書き写す開発用の仕掛け。開発用フォルダの親がある機械でだけ動く。
internal sealed class LogMirror : ILogListener, IDisposable
{
    private const string DevelopmentFolder = @"C:\repo_mod\logs";
    /// <summary>
    /// Prune keeps this many of the newest mirror files, and the file just created counts among
    /// them.
    /// </summary>
    private const int KeepFiles = 15;
    private StreamWriter _writer;

    internal string Path { get; private set; }

    /// <summary>
    /// All levels pass, so the file receives every event this listener is handed.
    /// </summary>
    public LogLevel LogLevelFilter => LogLevel.All;

    internal bool Start(string configuredFolder)
    {
        // The check always looks at the development folder's parent, even when a configured folder
        // is given.
        if (!IsDevelopmentMachine())
        {
            return false;
        }

        try
        {
            var folder = ResolveFolder(configuredFolder);
            Directory.CreateDirectory(folder);
            Path = System.IO.Path.Combine(folder, $"MiniMapAndMapPlus-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            // FileShare.ReadWrite lets the file be opened elsewhere while it is being written, and
            // AutoFlush pushes each line to the stream at once.
            _writer = new StreamWriter(new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            _writer.WriteLine($"=== {"Mini Map & Map+"} {"3.19.0"} / {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
            Prune(folder);
            Logger.Listeners.Add(this);
            return true;
        }
        catch (Exception e)
        {
            // 開発用の道具が本体を止めない
            Plugin.Log?.LogWarning($"ログの書き写しを始められませんでした: {e.Message}");
            _writer = null;
            return false;
        }
    }

    private static string ResolveFolder(string configuredFolder)
        => string.IsNullOrEmpty(configuredFolder) ? DevelopmentFolder : configuredFolder;

    private static bool IsDevelopmentMachine()
    {
        try
        {
            var parent = Directory.GetParent(DevelopmentFolder)?.FullName;
            return !string.IsNullOrEmpty(parent) && Directory.Exists(parent);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void Prune(string folder)
    {
        try
        {
            var files = new List<FileInfo>(new DirectoryInfo(folder).GetFiles("MiniMapAndMapPlus-*.log"));
            if (files.Count <= KeepFiles)
            {
                return;
            }

            // The newest come first, so indexes from KeepFiles onward are the oldest. With 18
            // files, indexes 15 to 17 are deleted.
            files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            for (var i = KeepFiles; i < files.Count; i++)
            {
                files[i].Delete();
            }
        }
        catch (Exception)
        {
            // 古いログが消せないだけで動作に効かない
        }
    }

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        // The field is read into a local so that the null check and the write use the same writer
        // even if a failure clears the field in between.
        var writer = _writer;
        if (writer == null)
        {
            return;
        }

        try
        {
            writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{eventArgs.Level,-7}:{eventArgs.Source.SourceName}] {eventArgs.Data}");
        }
        catch (Exception)
        {
            // 書き込み失敗は書き写しを止めるだけに留め、BepInEx 本体のログ処理へ届かせない
            _writer = null;
        }
    }

    internal void Mark(string reason)
    {
        var writer = _writer;
        if (writer == null)
        {
            return;
        }

        try
        {
            writer.WriteLine($"--- {DateTime.Now:HH:mm:ss.fff} {reason} ---");
            // Environment.StackTrace records the call path that led to Mark.
            writer.WriteLine(Environment.StackTrace);
        }
        catch (Exception)
        {
            _writer = null;
        }
    }

    public void Dispose()
    {
        try
        {
            Logger.Listeners.Remove(this);
        }
        catch (Exception)
        {
        }

        // The field is cleared before disposing so that later LogEvent and Mark calls return early
        // instead of writing to a closed writer.
        var writer = _writer;
        _writer = null;
        try
        {
            writer?.Dispose();
        }
        catch (Exception)
        {
        }
    }
}
