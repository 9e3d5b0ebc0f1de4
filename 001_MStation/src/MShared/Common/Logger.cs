/*
 * Writes timestamped lines to the console and to a .log file named after the process, next to its
 * executable. Each public method hands a level to PrintLine, which builds the prefix and prints a
 * coloured copy. It then takes a static lock to append a plain copy. Once the file passes 512000
 * bytes, it is moved to a single .~log backup. Read returns the last lines of the current file.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MShared.Common
{
    public class Logger
    {
        enum Level
        {
            None,
            Error,
            Warning,
            Info
        }

        /// <summary>
        /// For a process at /app/MStation this gives /app/MStation.log.
        /// </summary>
        static readonly string path = Path.GetDirectoryName(Environment.ProcessPath) + "/" + Path.GetFileNameWithoutExtension(Environment.ProcessPath) + ".log";

        // One writer at a time, so appends and the rotation never overlap.
        static readonly object locker = new();

        public static void Error(object sender, string msg)
        {
            PrintLine(Level.Error, sender, msg);
        }

        public static void Error(object sender, Exception ex)
        {
            // Only the message is logged; the stack trace and inner exceptions are dropped.
            PrintLine(Level.Error, sender, ex.Message);
        }

        public static void Warning(object sender, string msg)
        {
            PrintLine(Level.Warning, sender, msg);
        }

        public static void Info(object sender, string msg)
        {
            PrintLine(Level.Info, sender, msg);
        }

        public static string Read(int limit = 200)
        {
            using var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new StreamReader(file);
            // Each entry ends in \r\n, so the split leaves an empty final element that counts
            // toward limit, and Trim strips the leftover \r. A missing file makes File.Open throw.
            var list = reader.ReadToEnd().Split('\n').ToList().TakeLast(limit).ToList();
            StringBuilder sb = new StringBuilder(8192);
            list.ForEach(s => sb.AppendLine(s.Trim()));
            reader.Close();
            file.Close();
            return sb.ToString();
        }

        private static void PrintLine(Level level, object? sender, string msg)
        {
            var head = DateTime.Now.ToString("yyMMdd HH:mm:ss.fff");
            // Cuts each dotted name part to its first letter, so MStation.Services.Poller becomes
            // M.S.Poller; a null sender gives an empty caller.
            var caller = new Regex(@"\b([_a-zA-Z])\w+\.").Replace(sender?.ToString() ?? "", "$1.");
            var l = level switch
            {
                Level.Error => "E " + caller,
                Level.Warning => "W " + caller,
                Level.Info => "I " + caller,
                _ => " "
            };
            // ANSI colour codes go only to the console; the file gets the plain prefix l.
            var lc = level switch
            {
                Level.Error => $"\u001b[1;31m{l}\u001b[37m",
                Level.Warning => $"\u001b[1;33m{l}\u001b[37m",
                _ => l
            };

            Console.WriteLine($"{head} {lc}: {msg}\r\n");
            // The console write sits outside the lock, so threads may reach the console and the
            // file in different orders.
            lock (locker) Append($"{head} {l}: {msg}\r\n");
        }

        private static void Append(string msg)
        {
            if (!File.Exists(path))
            {
                File.Create(path).Close();
            }
            SafeWrite(msg);
            // The size check runs after each write, so the file can exceed the limit by one
            // message before it moves.
            BackupAndDeleteWhenOversize(512000);
        }

        private static void SafeWrite(string msg)
        {
            using var file = File.Open(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(file);
            writer.Write(msg);
            writer.Close();
            file.Close();
        }

        private static void BackupAndDeleteWhenOversize(int size)
        {
            var info = new FileInfo(path);
            if (info.Length > size)
            {
                var backup = path.Replace(".log", ".~log");
                // The old backup is deleted first, so File.Move has a free target and only one
                // older file is kept.
                File.Delete(backup);
                File.Move(path, backup);
                File.Create(path).Close();
            }
        }


    }
}
