/*
 * Writes timestamped debug lines to one fixed UTF-8 log file. Start recreates the file with a
 * header line, and Write appends to it. Both run under one lock, so lines from different threads
 * don't interleave. Every I/O error is swallowed, so logging never throws to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace PromptDictionary
{
    /// <summary>
    /// 一時デバッグ用のファイルログ。
    /// </summary>
    internal static class DbgLog
    {
        private static readonly object _lock = new object();
        private static readonly string PATH =
            @"D:\MyTool\_dbg\PromptDictionary_thumb.log";

        public static void Write(string msg)
        {
            try
            {
                lock (_lock)
                {
                    // Each line looks like "12:34:56.789 [t5] message", where the number after t
                    // is the managed thread id.
                    File.AppendAllText(PATH,
                        DateTime.Now.ToString("HH:mm:ss.fff") +
                        " [t" + Thread.CurrentThread.ManagedThreadId + "] " + msg + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch { }
        }

        public static void Start()
        {
            try
            {
                lock (_lock)
                {
                    // Only Start creates the log directory. If Write runs first while the
                    // directory is missing, its failure is dropped silently.
                    Directory.CreateDirectory(Path.GetDirectoryName(PATH));
                    File.WriteAllText(PATH,
                        "==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 起動 ====" + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
