// Stand-in for the service's logging library (Evritra.VantageService.Utilities.LogUtil): appends
// "time level [thread] message" lines to %ProgramData%\Evritra\Vantage\Logs\<name>.log.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Evritra.VantageService.Utilities
{
    public static class LogUtil
    {
        public static class Logger
        {
            private static readonly object Sync = new object();
            private static string logFile;

            public static void Setup(string name)
            {
                var folder = VantageConfigUtil.VantageRoot + "\\Logs";
                Directory.CreateDirectory(folder);
                logFile = folder + "\\" + name + ".log";
            }

            public static void Trace(string message) => Write("TRACE", message);

            public static void Debug(string message) => Write("DEBUG", message);

            public static void Warn(string message) => Write("WARN", message);

            public static void Fatal(string message) => Write("FATAL", message);

            private static void Write(string level, string message)
            {
                var thread = Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString();
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{thread}] {message}{Environment.NewLine}";
                lock (Sync)
                {
                    if (logFile == null)
                    {
                        Console.Error.Write(line);
                        return;
                    }

                    var bytes = Encoding.UTF8.GetBytes(line);
                    using (var stream = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // a lock on the first byte keeps the program's child processes from writing at once
                        while (true)
                        {
                            try
                            {
                                stream.Lock(0, 1);
                                break;
                            }
                            catch (IOException)
                            {
                                Thread.Sleep(5);
                            }
                        }

                        stream.Seek(0, SeekOrigin.End);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush();
                        stream.Unlock(0, 1);
                    }
                }
            }
        }
    }
}
