/*
 * Writes timestamped log lines to a file and mirrors each message to a BepInEx ManualLogSource,
 * with one lock guarding the writer, path, level and BepInEx source. Initialize sets the path and
 * source and opens the file. If opening fails, Write retries on later calls as long as a path is
 * set. Messages below the minimum level go to neither target. The file is moved to a single .1
 * backup once it reaches 4 MiB, and Shutdown flushes and closes the writer, after which the next
 * Write reopens it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace SoundReplacer.Logging
{
    /// <summary>
    /// Лог мода: параллельно в <c>SoundReplacer.log</c> рядом с модом и в <c>ManualLogSource</c> BepInEx.
    /// </summary>
    public static class ModLog
    {
        /// <summary>
        /// 4 MiB, i.e. 4,194,304 bytes. It is checked before each line, so a file can end slightly
        /// above it.
        /// </summary>
        private const long MaxFileBytes = 4 * 1024 * 1024;

        private static readonly object Sync = new object();
        private static string _filePath;
        private static StreamWriter _writer;
        /// <summary>
        /// Info by default, so Debug calls are dropped until SetMinimumLevel lowers the level.
        /// </summary>
        private static ModLogLevel _minimumLevel = ModLogLevel.Info;
        private static ManualLogSource _bepInEx;

        public static void Initialize(string filePath, ManualLogSource bepInExLogger)
        {
            lock (Sync)
            {
                _filePath = filePath;
                _bepInEx = bepInExLogger;
                try
                {
                    string dir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    OpenWriterLocked();
                }
                catch (Exception e)
                {
                    // Leaves the writer null. Write then tries OpenWriterLocked again on each
                    // call.
                    _writer = null;
                    if (_bepInEx != null) _bepInEx.LogWarning("[SoundReplacer] не удалось открыть SoundReplacer.log: " + e.Message);
                }
            }
        }

        public static void SetMinimumLevel(ModLogLevel level) { lock (Sync) { _minimumLevel = level; } }

        public static void Debug(string message) { Write(ModLogLevel.Debug, message, null); }
        public static void Info(string message, Exception exception = null) { Write(ModLogLevel.Info, message, exception); }
        public static void Warn(string message, Exception exception = null) { Write(ModLogLevel.Warn, message, exception); }
        public static void Error(string message, Exception exception = null) { Write(ModLogLevel.Error, message, exception); }

        public static void Shutdown()
        {
            lock (Sync)
            {
                try { if (_writer != null) { _writer.Flush(); _writer.Dispose(); } }
                catch { }
                finally { _writer = null; }
            }
        }

        private static void Write(ModLogLevel level, string message, Exception exception)
        {
            // Строка без текста и без исключения ничего не сообщает — отсекаем до записи.
            if (string.IsNullOrEmpty(message) && exception == null) return;
            // Formatting happens outside the lock. The line holds a local timestamp with
            // milliseconds, the level name upper-cased and left-aligned to five characters, and
            // the message.
            string line = string.Format(CultureInfo.InvariantCulture, "{0} [{1,-5}] {2}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                level.ToString().ToUpperInvariant(),
                message ?? string.Empty);
            // Exception type, message and stack trace go only into the file line. BepInEx receives
            // the bare message.
            if (exception != null) line += Environment.NewLine + "    " + exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception.StackTrace;

            lock (Sync)
            {
                // Filtering is done under the lock, so it sees the latest SetMinimumLevel value,
                // and it blocks both the file and the BepInEx output.
                if (level < _minimumLevel) return;
                try
                {
                    if (_writer == null && !string.IsNullOrEmpty(_filePath)) OpenWriterLocked();
                    // Rotation is checked before writing, so the line that crosses the limit stays
                    // in the old file and the next line triggers the move.
                    if (_writer != null) { RotateIfNeededLocked(); _writer.WriteLine(line); }
                }
                catch { }
                // Reached even when the file write threw, because that exception is swallowed
                // above.
                WriteToBepInExLocked(level, message ?? string.Empty);
            }
        }

        private static void WriteToBepInExLocked(ModLogLevel level, string message)
        {
            if (_bepInEx == null) return;
            try
            {
                switch (level)
                {
                    case ModLogLevel.Debug: _bepInEx.Log(LogLevel.Debug, message); break;
                    case ModLogLevel.Warn: _bepInEx.Log(LogLevel.Warning, message); break;
                    case ModLogLevel.Error: _bepInEx.Log(LogLevel.Error, message); break;
                    // Info and any other level map to BepInEx Info.
                    default: _bepInEx.Log(LogLevel.Info, message); break;
                }
            }
            catch { }
        }

        private static void OpenWriterLocked()
        {
            // Disposes any existing writer first, so reopening after rotation leaves only one open
            // handle.
            if (_writer != null) { try { _writer.Dispose(); } catch { } _writer = null; }
            // Общий доступ на чтение и запись: другие могут открывать файл, пока мод пишет.
            var stream = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // AutoFlush pushes each line to the stream immediately. The encoding is UTF-8 without
            // a byte order mark.
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        /// <summary>Ротация: по достижении потолка текущий файл уходит в <c>.1</c>, запись продолжается в новый.</summary>
        private static void RotateIfNeededLocked()
        {
            if (_writer == null) return;
            if (_writer.BaseStream.Length < MaxFileBytes) return;
            try { _writer.Dispose(); } catch { }
            _writer = null;
            string previous = _filePath + ".1";
            try
            {
                if (File.Exists(previous)) File.Delete(previous);
                // If the delete or move throws, the file stays in place, and the reopened writer
                // appends to the same oversized file, so rotation is attempted again on the next
                // line.
                File.Move(_filePath, previous);
            }
            catch { }
            OpenWriterLocked();
        }
    }
}
