/*
 * Appends lines to a log file through a synchronized writer, stamping each with local time unless
 * told not to, and flushing after every write.
 */
using System;
using System.IO;

namespace InstallerExtractor
{
    /// <summary>
    /// Log
    /// </summary>
    internal sealed class ExtractorLog
    {
        private readonly TextWriter _file;

        public ExtractorLog(string pathToLog)
        {
            // AppendText creates the file if it is missing and keeps existing text.
            _file = TextWriter.Synchronized(File.AppendText(pathToLog));
        }
        
        public void WriteLine(string msg)
        {
            _file.WriteLine($"{DateTime.Now:yyyy.MM.dd_HH.mm.ss}: {msg}");
            _file.Flush();
        }

        public void WriteWithoutDateLine(string msg)
        {
            // A null message writes an empty line.
            _file.WriteLine(msg ?? "");
            _file.Flush();
        }

        public void Close()
        {
            _file.Close();
        }
    }
}
