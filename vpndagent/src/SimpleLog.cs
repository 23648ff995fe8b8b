using System;
using System.IO;

namespace vpndagent
{
    /// <summary>
    /// Each call opens, appends to and closes vpndagent.log, so no file handle stays open between
    /// calls.
    /// </summary>
    public static class LogWrapper
    {
        private static readonly object _syncObject = new object();

        /// <summary>
        /// Plain concatenation with the file name, so FolderPath must end with a path separator; if
        /// it is unset, the log goes to the current directory.
        /// </summary>
        public static string FolderPath;

        public static void WriteLine(string msg)
        {
            // Opening and writing happen under a single lock, so log lines from different threads
            // are never interleaved.
            lock (_syncObject)
            {
                var sl = new SimpleLog(FolderPath + "vpndagent.log");
                sl.WriteLine(msg);
                sl.Close();
            }
        }
        /// <summary>
        /// Записывает в лог без указания даты в сообщении
        /// </summary>
        /// <param name="msg"></param>
        public static void WriteWithoutDateLine(string msg)
        {
            lock (_syncObject)
            {
                var sl = new SimpleLog(FolderPath + "vpndagent.log");
                sl.WriteWithoutDateLine(msg);
                sl.Close();
            }
        }
    }
    // Обертка для логирования
    public class SimpleLog
    {
        private readonly TextWriter _file;
        private string _pathToLog;

        #region Конструктор, метод для записи в лог

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="pathToLog">Путь к файлу лога (если файла лога нет, он будет создан)</param>
        public SimpleLog(string pathToLog)
        {
            _pathToLog = pathToLog;

            // AppendText creates the file if it is missing and never truncates it.
            _file = TextWriter.Synchronized(File.AppendText(_pathToLog));
        }

        /// <summary>
        /// Записывает строку в лог
        /// </summary>
        /// <param name="msg">строка, которую хотим записать в лог</param>
        public void WriteLine(string msg)
        {
            // "HH" is the 24-hour clock; the added "\n" leaves an extra blank line after each entry.
            _file.WriteLine(DateTime.Now.ToString("yyyy.MM.dd_HH.mm.ss") + ": " + msg + "\n");
            _file.Flush();
        }
        /// <summary>
        /// Записывает строку в лог без даты
        /// </summary>
        /// <param name="msg"></param>
        public void WriteWithoutDateLine(string msg)
        {
            _file.WriteLine(msg + "\n");
            _file.Flush();
        }

        public void Close()
        {
            _file.Close();
        }
        #endregion
    }
}
