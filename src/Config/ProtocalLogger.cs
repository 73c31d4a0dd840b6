/*
 * Writes leveled, timestamped lines through one shared instance; the first write creates the logs
 * folder and opens the file, and a lock keeps lines from concurrent callers from interleaving.
 */
using System;
using System.IO;

namespace Lordario.Protocal.Config
{
    /// <summary>
    /// Appends timestamped lines to logs/Lordario.Protocal.log beside the application; nothing
    /// goes to standard output.
    /// </summary>
    public class ProtocalLogger
    {
        private static readonly ProtocalLogger instance = new ProtocalLogger();

        private readonly object lockWrite = new object();

        private StreamWriter _writer;

        public static ProtocalLogger Instance
        {
            get { return instance; }
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            lock (lockWrite)
            {
                // The writer opens lazily inside the lock, so only one thread creates it; the true
                // argument appends to an existing file instead of truncating it.
                if (_writer == null)
                {
                    string directory = Path.Combine(AppContext.BaseDirectory, "logs");
                    Directory.CreateDirectory(directory);
                    // AutoFlush pushes each line out as it is written, so no line waits in a
                    // buffer.
                    _writer = new StreamWriter(Path.Combine(directory, "Lordario.Protocal.log"), true) { AutoFlush = true };
                }
                _writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message);
            }
        }
    }
}
